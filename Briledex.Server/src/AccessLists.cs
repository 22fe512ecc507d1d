using System;
using System.Collections;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace Briledex.Server;

/// <summary>
///     Спрашивает у сайта [Сайт] списки: кого в игру пускать и кто в игре
///     админ — и пишет их в permittedlist.txt и adminlist.txt, файлы,
///     которые игра читает сама. Так списки ведутся на сайте, а не руками
///     в файлах.
///
///     Ходит в сайт раз в заданное в настройках число секунд (от 5 до 600),
///     и только когда игра стала сервером. Список не менялся — сайт отвечает
///     304 без тела, и файлы не трогаются. Сайт не отвечает или токен пуст —
///     беда пишется в журнал один раз, пока не сменится, а сервер живёт по
///     тому, что лежит в файлах.
/// </summary>
internal sealed class AccessLists
{
    /// <summary>
    /// Takes the config entries themselves, not their values, so every fetch reads the current url,
    /// token and interval.
    /// </summary>
    internal AccessLists(
        ConfigEntry<string> url, ConfigEntry<string> token, ConfigEntry<int> seconds
    )
    {
        _url = url;
        _token = token;
        _seconds = seconds;
    }

    /// <summary>
    /// Coroutine that never ends; it must be started once, and it fetches, then waits, in turn, so
    /// two fetches never overlap.
    /// </summary>
    internal IEnumerator Run()
    {
        WaitForSecondsRealtime second = new WaitForSecondsRealtime(1f);

        // Ждём, пока игра станет сервером: клиенту в чужом мире списки
        // не нужны, и ходить за ними незачем.
        while (ZNet.instance == null || !ZNet.instance.IsServer())
            yield return second;

        Plugin.Log.LogInfo(
            "Access lists: from " + _url.Value + " every " + Interval + " s, into " + Folder + "."
        );

        // The interval is read again on every pass, so a changed setting applies from the next
        // wait.
        while (true)
        {
            // ZNet пропал — мир выгружается: сайт не спрашиваем, только ждём.
            if (ZNet.instance != null)
                yield return Fetch();

            yield return new WaitForSecondsRealtime(Interval);
        }
    }

    private IEnumerator Fetch()
    {
        // A null or blank token counts as empty; trimming also keeps a stray space out of the
        // header.
        string token = (_token.Value ?? "").Trim();
        if (token.Length == 0)
        {
            Trouble(
                "no token: [Сайт] Токен in briledex.server.cfg is empty, so the lists are left as they are."
            );
            yield break;
        }

        using UnityWebRequest request = UnityWebRequest.Get(_url.Value);
        request.timeout = 10;
        request.SetRequestHeader("Authorization", "Bearer " + token);
        // With the last ETag sent, an unchanged list comes back as 304 and the files are not
        // rewritten.
        if (_etag != null)
            request.SetRequestHeader("If-None-Match", _etag);

        yield return request.SendWebRequest();

        // Only a connection error stops here; HTTP errors carry a response code and are sorted by
        // the checks below.
        if (request.result == UnityWebRequest.Result.ConnectionError)
        {
            Trouble("the site would not answer (" + request.error + "); the lists are left as they are.");
            yield break;
        }

        long code = request.responseCode;
        // 304 counts as a good answer: it clears any earlier trouble and keeps the files as they
        // are.
        if (code == 304)
        {
            Settled();
            yield break;
        }

        if (code == 401)
        {
            Trouble("the site turned the token down (401): [Сайт] Токен is not the site's GAME_TOKEN.");
            yield break;
        }

        if (code == 404)
        {
            Trouble("404: the address is wrong, or the site has no GAME_TOKEN of its own and so no route.");
            yield break;
        }

        // Any code other than 200 leaves the files and the ETag as they were.
        if (code != 200)
        {
            Trouble("the site answered " + code + "; the lists are left as they are.");
            yield break;
        }

        Answer answer;
        try
        {
            answer = JsonUtility.FromJson<Answer>(request.downloadHandler.text);
        }
        catch (Exception e)
        {
            Trouble("the site's answer is not JSON: " + e.Message);
            yield break;
        }

        // Missing arrays are refused here, not taken as empty, so a half-formed answer never
        // closes the server or strips every admin.
        if (answer == null || answer.format != Format || answer.permitted == null || answer.admins == null)
        {
            Trouble(
                "the site's answer has a form this mod does not know (format "
                + (answer == null ? "none" : answer.format.ToString())
                + ", this mod knows " + Format + ")."
            );
            yield break;
        }

        // ETag запоминаем, только когда файлы на диске — ровно то, что
        // прислал сайт: иначе следующий 304 оставил бы их несведёнными.
        if (Apply(answer))
            _etag = request.GetResponseHeader("ETag");
    }

    /// <summary>
    ///     Раскладывает ответ по двум файлам и пишет в журнал, что вышло.
    ///     Ложь — только если записать файлы не удалось.
    /// </summary>
    private bool Apply(Answer answer)
    {
        // Both texts are built before anything is written, so a bad id cannot leave one file new
        // and the other old.
        string permitted = AccessText.Permitted(answer.permitted, out int allowed, out int permittedSkipped);
        string admins = AccessText.Admins(answer.admins, out int made, out int adminsSkipped);
        bool permittedWritten, adminsWritten;

        try
        {
            // If the first write succeeds and the second throws, permittedlist.txt is new and
            // adminlist.txt old; the ETag is not kept, so the next fetch writes again.
            permittedWritten = Write(PermittedFile, permitted);
            adminsWritten = Write(AdminFile, admins);
        }
        catch (Exception e)
        {
            Trouble("could not write the lists into " + Folder + ": " + e.Message);
            return false;
        }

        Settled();

        // Admin ids are counted too, so one bad id present in both arrays counts twice.
        int skipped = permittedSkipped + adminsSkipped;
        if (skipped > 0)
        {
            Plugin.Log.LogWarning(
                "Access lists: " + skipped + " ids from the site are not SteamID64s and were left out."
            );
        }

        // Nothing changed on disk: no log line, but still true so the ETag is kept.
        if (!permittedWritten && !adminsWritten)
            return true;

        Plugin.Log.LogInfo(
            "Access lists: the site lets in "
            + (allowed == 0 ? "nobody" : allowed.ToString())
            + " and makes " + made + " admin" + (made == 1 ? "" : "s")
            + " — wrote " + (permittedWritten ? PermittedFile : "")
            + (permittedWritten && adminsWritten ? " and " : "") + (adminsWritten ? AdminFile : "") + "."
            + (allowed == 0
                ? " The server is closed to everyone: a list with no ids would open it."
                : "")
        );

        return true;
    }

    private static bool Write(string name, string text)
    {
        string path = Folder + "/" + name;
        // Identical text is skipped, which keeps the .bak from being overwritten by a copy of the
        // same list.
        if (File.Exists(path) && File.ReadAllText(path) == text)
            return false;

        // Сначала в рядом лежащий файл, потом передвигаем: запись прерви —
        // в игре попадётся старый список целиком, а не половина. И без BOM.
        string fresh = path + ".briledex-new";
        File.WriteAllText(fresh, text, NoMark);

        // Предыдущую версию кладём рядом, в .bak, а не выбрасываем.
        if (File.Exists(path))
        {
            File.Replace(fresh, path, path + ".bak");
        }
        else
        {
            File.Move(fresh, path);
        }

        // The write time is set by hand, possibly so the game notices that the file changed even
        // where Replace carries over the old timestamp.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        return true;
    }

    /// <summary>
    /// Logs a warning only when the message differs from the last one, so a site that stays down
    /// does not fill the log every interval.
    /// </summary>
    private void Trouble(string what)
    {
        if (what == _trouble)
            return;

        _trouble = what;
        Plugin.Log.LogWarning("Access lists: " + what);
    }

    /// <summary>
    /// Logs recovery once, and only after a trouble had been reported.
    /// </summary>
    private void Settled()
    {
        if (_trouble == null)
            return;

        _trouble = null;
        Plugin.Log.LogInfo("Access lists: the site answers again.");
    }

    private const int Format = 1;

    private const string PermittedFile = "permittedlist.txt";
    private const string AdminFile = "adminlist.txt";

    private static readonly UTF8Encoding NoMark = new UTF8Encoding(false);

    private readonly ConfigEntry<string> _url;
    private readonly ConfigEntry<string> _token;
    private readonly ConfigEntry<int> _seconds;

    private string _etag;
    private string _trouble;

    /// <summary>
    /// Clamped on every read, so 0 or a negative setting becomes 5 seconds and 3600 becomes 600.
    /// </summary>
    private float Interval => Mathf.Clamp(_seconds.Value, 5, 600);

    private static string Folder => Utils.GetSaveDataPath(FileHelpers.FileSource.Local);

    /// <summary>
    /// Fields are public and lowercase because JsonUtility fills them by name from the site's JSON
    /// keys.
    /// </summary>
    [Serializable]
    private sealed class Answer
    {
        public int format;
        public string[] permitted;
        public string[] admins;
    }
}
