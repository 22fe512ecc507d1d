using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briledex.Core.Sorting;

// The player's own shelves, numbered from 64 up, and the shelf chosen for each item,
// packed into a package so they can be shared.

internal static class ShelfBook
{
    /// <summary>
    /// Written first in every package; Unpack refuses any other value.
    /// </summary>
    private const int Format = 1;

    // The longest a shelf name may be, and the longest an item key may be; a player's own
    // shelf number starts at MostKey.
    internal const int MostName = 24;
    /// <summary>
    /// Also the first number of a player's own shelf, the same value as Shelves.FirstOwn.
    /// </summary>
    internal const int MostKey = 64;

    /// <summary>
    /// Sorted by shelf number, so Pack writes the shelves in a fixed order.
    /// </summary>
    private static SortedDictionary<int, string> _own = new SortedDictionary<int, string>();

    // Item key to chosen shelf. The cap bounds memory against a garbage list.
    private static Dictionary<string, int> _choices = new Dictionary<string, int>(StringComparer.Ordinal);
    internal const int MostChoices = 8192;

    // Bumps on every change that reached the book, so an owner such as the chest state
    // can re-ask the easy way without parsing our data strings from the outside.
    internal static int Version { get; private set; }

    /// <summary>
    /// These expose the live collections; Set replaces them instead of changing them in place.
    /// </summary>
    internal static IEnumerable<KeyValuePair<int, string>> Own => _own;
    internal static int OwnCount => _own.Count;

    internal static IEnumerable<KeyValuePair<string, int>> Choices => _choices;
    internal static int ChoiceCount => _choices.Count;

    /// <summary>
    /// Null for built-in shelves and for unknown numbers; Shelves.Name uses that to fall back.
    /// </summary>
    internal static string NameOf(int shelf)
        => _own.TryGetValue(shelf, out var name) ? name : null;

    // The player's own pick for an item, by its key, or -1 when there is none.
    internal static int ChosenFor(string key)
        => _choices.Count > 0 && key != null && _choices.TryGetValue(key, out var shelf) ? shelf : -1;

    // Takes the player's shelves and picks; everything is bounded and cleaned here, so the
    // lists never carry an oversized name or key. Bad entries are dropped and the good ones
    // are kept. Returns whether the book changed, so the caller can update its owners.
    internal static bool Set(IEnumerable<KeyValuePair<int, string>> own,
        IEnumerable<KeyValuePair<string, int>> choices)
    {
        var fresh = new SortedDictionary<int, string>();
        if (own != null)
            foreach (var kv in own)
                if (kv.Key >= MostKey && kv.Key < Shelves.Most && !fresh.ContainsKey(kv.Key))
                    if (CleanName(kv.Value) is { Length: > 0 } name)
                        fresh[kv.Key] = name;

        var pick = new Dictionary<string, int>(StringComparer.Ordinal);
        if (choices != null)
            foreach (var kv in choices)
            {
                if (pick.Count == MostChoices) break;
                // Keys that clean to the same text keep the first; keys that fail cleaning are
                // dropped.
                var key = CleanKey(kv.Key);
                if (key.Length == 0 || pick.ContainsKey(key)) continue;
                // A choice must name a built in shelf or one of the player's own.
                if (!Shelves.IsBuiltIn(kv.Value) && !fresh.ContainsKey(kv.Value))
                    continue;
                pick[key] = kv.Value;
            }

        // Nothing changes when the content is the same.
        if (Same(fresh, pick)) return false;
        // Both lists are replaced together, so the choices always name a shelf that exists.
        _own = fresh;
        _choices = pick;
        Version++;
        return true;
    }

    // Equality by content, so an unchanged re-send does not bump the version.
    private static bool Same(SortedDictionary<int, string> shelves, Dictionary<string, int> chosen)
    {
        // Compared against the current lists before they are replaced.
        if (shelves.Count != _own.Count || chosen.Count != _choices.Count) return false;
        foreach (var kv in shelves)
            if (!_own.TryGetValue(kv.Key, out var name) || name != kv.Value) return false;
        foreach (var kv in chosen)
            if (!_choices.TryGetValue(kv.Key, out var shelf) || shelf != kv.Value) return false;
        return true;
    }

    // A displayable name: control and format characters become spaces (a ZWJ or a
    // bell must not pass for it), and it is cut to the most a tag holds. Cutting
    // can strand a space at the end, so the cut ends are trimmed; the cap is measured
    // before that, so a long name costs its tail. Empty means no name.
    internal static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var chars = new StringBuilder(name.Length);
        foreach (var c in name)
            chars.Append(char.IsControl(c)
                || char.GetUnicodeCategory(c) == UnicodeCategory.Format ? ' ' : c);
        // Format and control characters become spaces before trimming; a name made only of them
        // ends up empty.
        var cleaned = chars.ToString().Trim();
        // For example a 30-character name keeps its first 24, and a space left at the cut is
        // trimmed off.
        return cleaned.Length <= MostName
            ? cleaned
            : cleaned.Substring(0, MostName).Trim();
    }

    // The key, taken as it arrives: empty, over the cap, or holding any blank is
    // nothing. An item tag never carries padding of its own, so a key that is not
    // itself is not a key.
    internal static string CleanKey(string key)
    {
        // Unlike names, keys are refused rather than repaired.
        if (string.IsNullOrEmpty(key) || key.Length > MostKey) return "";
        foreach (var c in key)
            if (char.IsWhiteSpace(c) || char.IsControl(c)) return "";
        return key;
    }

    internal static ZPackage Pack()
    {
        var pkg = new ZPackage();
        // The write order here must match the read order in Unpack exactly.
        pkg.Write(Format);
        pkg.Write(_own.Count);
        foreach (var kv in _own)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(_choices.Count);
        foreach (var kv in _choices)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        return pkg;
    }

    // Reads lists out of a package. The counts are bounded as they are read, so a short
    // or crafted package cannot make the reader walk off its end: any read that fails
    // ends the whole thing and reports nothing.
    internal static bool Unpack(ZPackage pkg,
        List<KeyValuePair<int, string>> own, List<KeyValuePair<string, int>> choices)
    {
        // The lists come back empty on every failed path, not only on an exception.
        own.Clear();
        choices.Clear();
        try
        {
            if (pkg.ReadInt() != Format) return false;

            var ownCount = pkg.ReadInt();
            // The shelf count is bounded by Shelves.Most and not by the number of own shelves; Set
            // filters the entries afterwards.
            if (ownCount < 0 || ownCount > Shelves.Most) return false;
            for (var i = 0; i < ownCount; i++)
            {
                var shelf = pkg.ReadInt();
                // Entries are passed on raw; ShelfBook.Set cleans and bounds them.
                own.Add(new KeyValuePair<int, string>(shelf, pkg.ReadString()));
            }

            var count = pkg.ReadInt();
            if (count < 0 || count > MostChoices) return false;
            for (var i = 0; i < count; i++)
            {
                var key = pkg.ReadString();
                choices.Add(new KeyValuePair<string, int>(key, pkg.ReadInt()));
            }
            return true;
        }
        catch (Exception)
        {
            // The caller's buffers may hold partial content; nothing comes back from a
            // package that does not read through.
            own.Clear();
            choices.Clear();
            return false;
        }
    }
}
