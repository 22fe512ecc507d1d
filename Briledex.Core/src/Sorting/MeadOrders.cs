using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briledex.Core.Sorting;

// What the brewing shelves are asked for: names and a number each, stored as
// name=count pairs separated by spaces.
internal static class MeadOrders
{
    // The most of one drink an order asks for.
    internal const int MostKeep = 9999;

    // How many kinds one order list keeps at once.
    internal const int MostKinds = 64;

    // How many characters a name keeps before it is cut.
    internal const int MostName = 48;

    /// <summary>
    /// Negative counts become 0, which Pack and Read treat as no order; for example 12000 becomes
    /// 9999.
    /// </summary>
    internal static int Clamp(int keep)
        => keep < 0 ? 0 : keep > MostKeep ? MostKeep : keep;

    // A name reduced to ASCII letters, digits and `_`, so the separators (spaces and `=`)
    // and every other character leave it, then cut to the most a name may hold. Nothing
    // left is an answer with no name.
    internal static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        var result = new StringBuilder(Math.Min(name.Length, MostName));
        foreach (var c in name)
        {
            // Only ASCII passes; letters from other alphabets are dropped, not kept.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
            {
                // Characters past the cap are dropped after the first 48 that pass, so a 60-letter
                // name keeps its first 48.
                if (result.Length == MostName)
                    break;
                result.Append(c);
            }
        }
        return result.ToString();
    }

    // The orders written the way a shelf holds them, or "" for none, with the empty ones left
    // out; what comes back in is read through Read, so the tag is cleaned at both ends.
    internal static string Pack(IDictionary<string, int> orders)
    {
        // A null dictionary packs the same as an empty one.
        if (orders == null || orders.Count == 0)
            return "";
        // Sorted, so the same set reads the same wherever it is packed from. The comparison is
        // ordinal so that the order does not move under it.
        var names = new List<string>(orders.Keys);
        // Two names can clean to the same text; both are then written and Read keeps the later
        // one.
        names.Sort(StringComparer.Ordinal);
        var sb = new StringBuilder();
        var kinds = 0;
        foreach (var raw in names)
        {
            var name = CleanName(raw);
            var keep = Clamp(orders[raw]);
            if (name.Length == 0 || keep == 0)
                continue;
            // The cap counts only entries that were written, so skipped ones do not use up the 64
            // places.
            if (kinds == MostKinds)
                break;
            if (sb.Length > 0)
                sb.Append(' ');
            // Invariant culture keeps the number free of group separators that Read could not
            // parse.
            sb.Append(name).Append('=').Append(keep.ToString(CultureInfo.InvariantCulture));
            kinds++;
        }
        return sb.ToString();
    }

    // The stored text into a dictionary the caller owns, names cleaned again on the way in. A
    // tag carrying the same name twice keeps the last of them, a count of zero removes the
    // name, a number that will not parse is skipped, and what would take more kinds than a
    // shelf keeps is left out.
    internal static void Read(string text, IDictionary<string, int> into)
    {
        // The dictionary is emptied even when the text is null or empty.
        into.Clear();
        if (string.IsNullOrEmpty(text))
            return;
        foreach (var entry in text.Split(' '))
        {
            var eq = entry.IndexOf('=');
            // An entry starting with '=' or lacking one, which includes the blank entries from
            // double spaces, is skipped.
            if (eq <= 0)
                continue;
            var name = CleanName(entry.Substring(0, eq));
            if (name.Length == 0
                || !int.TryParse(entry.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var keep))
                continue;
            keep = Clamp(keep);
            if (keep == 0)
            {
                // A later zero removes an earlier entry with the same name in the same text.
                into.Remove(name);
                continue;
            }
            // Once 64 names are held, only names already present can be updated.
            if (!into.ContainsKey(name) && into.Count == MostKinds)
                continue;
            into[name] = keep;
        }
    }

    // For the status lines, "none" when there are no orders, and "name count" pairs
    // otherwise, in the dictionary's order.
    internal static string Say(IDictionary<string, int> orders)
    {
        // A null dictionary reads as "none".
        if (orders == null || orders.Count == 0)
            return "none";
        var kinds = new List<string>(orders.Count);
        foreach (var kv in orders)
            kinds.Add(kv.Key + " " + kv.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(", ", kinds.ToArray());
    }
}
