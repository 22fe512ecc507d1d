using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briledex.Server;

/// <summary>
///     Кого сайт впустил в игру и кто в игре админ — переведено в текст
///     permittedlist.txt и adminlist.txt, файлов, которые игра читает сама.
///     Живёт отдельно от того, кто их пишет, чтобы проверить без игры.
/// </summary>
internal static class AccessText
{
    /// <summary>
    ///     Номер, которого нет ни у кого: аккаунт 0.
    /// </summary>
    internal const string Nobody = "76561197960265728";

    // SteamID64 обычного аккаунта: 76561197960265728 плюс его 32-битный
    // номер. Номер 0 — не аккаунт, поэтому First в проверку не входит.
    private const ulong First = 76561197960265728UL;
    /// <summary>
    /// First plus 2^32 − 1: 76561197960265728 + 4294967295 = 76561202255233023, the largest 32-bit
    /// account number.
    /// </summary>
    private const ulong Last = 76561202255233023UL;

    private const string Header =
        "// Этот файл пишет Briledex.Server по списку с сайта. Правка руками пропадёт,\n"
        + "// как только он перепишет файл: при старте сервера или когда список на сайте изменится.\n";

    /// <summary>
    /// Digits are checked one by one first, so signs, spaces and non-ASCII digits are refused
    /// before parsing.
    /// </summary>
    internal static bool IsSteamId(string id)
    {
        // Ровно 17 цифр, и число — обычный аккаунт.
        if (id == null || id.Length != 17)
            return false;

        foreach (char c in id)
        {
            if (c < '0' || c > '9')
                return false;
        }

        // The range check uses > First, so account 0 (the Nobody id) is refused as input even
        // though it is written as a filler.
        return ulong.TryParse(
                   id,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out ulong number
               )
            && number > First
            && number <= Last;
    }

    /// <summary>
    ///     Кто в игру пускается. Пустая — никто: файл без номеров игра
    ///     читает как «пускать всех», так что в него кладётся номер,
    ///     которого нет ни у кого.
    /// </summary>
    internal static string Permitted(IEnumerable<string> ids, out int kept, out int skipped)
    {
        StringBuilder text = new StringBuilder(Header);
        // Permitted entries get only the V_ prefix; Admins also writes a Steam_ line for each id.
        kept = Lines(text, ids, out skipped, "V_");

        // An empty list must not leave the file without ids, because the game would then let
        // everyone in.
        if (kept == 0)
        {
            text.Append("// На сайте не пущен никто. Файл без номеров игра читает как «пускать всех»,\n");
            text.Append("// поэтому здесь номер, которого нет ни у кого: аккаунт 0.\n");
            text.Append("V_").Append(Nobody).Append('\n');
        }

        return text.ToString();
    }

    /// <summary>
    ///     Кто в игре админ. Пустая — в файле лишь пометка, что админов нет.
    /// </summary>
    internal static string Admins(IEnumerable<string> ids, out int kept, out int skipped)
    {
        StringBuilder text = new StringBuilder(Header);
        // Each admin gets two lines, one per prefix, but counts as one in kept.
        kept = Lines(text, ids, out skipped, "V_", "Steam_");

        if (kept == 0)
            text.Append("// Админов в игре на сайте нет.\n");

        return text.ToString();
    }

    /// <summary>
    ///     Кладёт каждый годный номер, без повторов, по строке на каждую
    ///     приставку; негодные считает в <paramref name="skipped"/>.
    ///     Возвращает, сколько номеров легло.
    /// </summary>
    private static int Lines(
        StringBuilder text,
        IEnumerable<string> ids,
        out int skipped,
        params string[] prefixes
    )
    {
        HashSet<string> seen = new HashSet<string>();
        int kept = 0;
        skipped = 0;

        // A null list counts as empty: nothing kept and nothing skipped.
        if (ids == null)
            return kept;

        foreach (string id in ids)
        {
            if (!IsSteamId(id))
            {
                skipped++;
                continue;
            }

            // Duplicates are neither written nor counted as skipped.
            if (!seen.Add(id))
                continue;

            kept++;
            foreach (string prefix in prefixes)
                text.Append(prefix).Append(id).Append('\n');
        }

        return kept;
    }
}
