/*
 * Defines nine single-bit flags for what a pulling shelf fetches, combined into one int mask, plus
 * a fixed listing order, a title and a description per flag, and an English summary for status
 * text. Say walks Order, tests each bit against the mask and joins the set ones with commas. Only
 * the kiln entry also reports the coal limit passed in. The coal default and clamp come from
 * GardenKinds, so kiln coal limits share the bed chest's range of 0 to 100000.
 */
namespace Briledex.Core.Sorting;

// What a pulling shelf brings home, flags rather than numbers so 0 can mean nothing.
internal static class FillKinds
{
    /// <summary>
    /// Each constant is a distinct bit, from 1 up to 256, so a mask can hold any mix and 0 holds
    /// none.
    /// </summary>
    internal const int Coal = 1 << 0;
    internal const int Ore = 1 << 1;
    internal const int Food = 1 << 2;
    internal const int Torches = 1 << 3;
    internal const int Kilns = 1 << 4;
    internal const int Fires = 1 << 5;
    internal const int Meads = 1 << 6;
    internal const int Hives = 1 << 7;
    internal const int Tames = 1 << 8;

    /// <summary>
    /// All is 511, the nine low bits; Say ignores any bit above them.
    /// </summary>
    internal const int All = Coal | Ore | Food | Torches | Kilns | Fires | Meads | Hives | Tames;

    /// <summary>
    /// Say lists kinds in this sequence, whatever order the mask was built in. A new flag must be
    /// added here as well, or Say will never mention it.
    /// </summary>
    internal static readonly int[] Order =
        { Coal, Ore, Food, Torches, Kilns, Fires, Meads, Hives, Tames };

    // The default coal limit for the kilns, the same number a bed chest keeps by default.
    internal const int DefaultCoal = GardenKinds.DefaultKeep;

    /// <summary>
    /// Clamps through GardenKinds.Clamp: -5 becomes 0, 200000 becomes 100000, and 300 stays 300.
    /// </summary>
    internal static int ClampCoal(int limit) => GardenKinds.Clamp(limit);

    /// <summary>
    /// Matches exactly one flag. A combined mask such as Coal | Ore (3) matches no case and gets
    /// "?".
    /// </summary>
    internal static string Title(int kind)
    {
        return kind switch
        {
            Coal => "\u0423\u0433\u043e\u043b\u044c",
            Ore => "\u0420\u0443\u0434\u0430",
            Food => "\u0415\u0434\u0430",
            Torches => "\u0424\u0430\u043a\u0435\u043b\u044b",
            Kilns => "\u041f\u0435\u0447\u0438",
            Fires => "\u041a\u043e\u0441\u0442\u0440\u044b",
            Meads => "\u041c\u0435\u0434\u043e\u0432\u0443\u0445\u0438",
            Hives => "\u0423\u043b\u044c\u0438",
            Tames => "\u0417\u0432\u0435\u0440\u0438",
            _ => "?",
        };
    }

    /// <summary>
    /// Like Title, this matches a single flag only; any other value gets an empty string.
    /// </summary>
    internal static string Means(int kind)
    {
        return kind switch
        {
            Coal => "\u0443\u0433\u043e\u043b\u044c \u0432 \u043f\u043b\u0430\u0432\u0438\u043b\u044c\u043d\u0438 \u0438 \u0434\u043e\u043c\u0435\u043d\u043d\u044b\u0435 \u043f\u0435\u0447\u0438",
            Ore => "\u0440\u0443\u0434\u0443 \u0438 \u043b\u043e\u043c \u0442\u0443\u0434\u0430 \u0436\u0435",
            Food => "\u0441\u044b\u0440\u043e\u0435 \u043d\u0430 \u043a\u0443\u0445\u043d\u0438 \u0438 \u0432 \u043f\u0435\u0447\u0438 \u0434\u043b\u044f \u0435\u0434\u044b, \u0433\u043e\u0442\u043e\u0432\u043e\u0435 — \u0432 \u0441\u0443\u043d\u0434\u0443\u043a\u0438",
            Torches => "\u0442\u043e\u043f\u043b\u0438\u0432\u043e \u0432 \u0444\u0430\u043a\u0435\u043b\u044b \u0438 \u0436\u0430\u0440\u043e\u0432\u043d\u0438",
            Kilns => "\u0434\u0440\u043e\u0432\u0430 \u0432 \u0443\u0433\u043e\u043b\u044c\u043d\u044b\u0435 \u043f\u0435\u0447\u0438, \u043f\u043e\u043a\u0430 \u0443\u0433\u043b\u044f \u043d\u0430 \u0441\u043a\u043b\u0430\u0434\u0435 \u043c\u0435\u043d\u044c\u0448\u0435, \u0447\u0435\u043c \u0437\u0430\u0434\u0430\u043d\u043e \u043d\u0438\u0436\u0435",
            Fires => "\u0434\u0440\u043e\u0432\u0430 \u0432 \u043a\u043e\u0441\u0442\u0440\u044b \u0438 \u043e\u0447\u0430\u0433\u0438",
            Meads => "\u0432\u0430\u0440\u0438\u0442\u044c \u043f\u043e \u0437\u0430\u043a\u0430\u0437\u0430\u043c \u0440\u0430\u0437\u0434\u0435\u043b\u0430 \u00ab\u041c\u0435\u0434\u043e\u0432\u0443\u0445\u0438\u00bb, \u0433\u043e\u0442\u043e\u0432\u043e\u0435 — \u0432 \u0441\u0443\u043d\u0434\u0443\u043a\u0438",
            Hives => "\u043c\u0451\u0434 \u0438\u0437 \u0443\u043b\u044c\u0435\u0432 — \u0432 \u0441\u0443\u043d\u0434\u0443\u043a\u0438",
            Tames => "\u0433\u043e\u043b\u043e\u0434\u043d\u044b\u043c \u0437\u0432\u0435\u0440\u044f\u043c \u0432 \u0437\u043e\u043d\u0435, \u0440\u0443\u0447\u043d\u044b\u043c \u0438 \u0434\u0438\u043a\u0438\u043c, — \u043f\u043e\u0434 \u043d\u043e\u0433\u0438 \u0442\u043e, \u0447\u0442\u043e \u043e\u043d\u0438 \u0435\u0434\u044f\u0442; \u0434\u0438\u043a\u043e\u0433\u043e \u044d\u0442\u043e \u043f\u0440\u0438\u0440\u0443\u0447\u0430\u0435\u0442",
            _ => "",
        };
    }

    internal static string Say(int fill, int coal)
    {
        // Masking with All first means a fill holding only unknown high bits, such as 1024, still
        // reads "nothing" instead of an empty list.
        if ((fill & All) == 0)
            return "nothing";
        var words = new System.Collections.Generic.List<string>();
        foreach (var kind in Order)
        {
            if ((fill & kind) == 0)
                continue;
            // Kilns is the only entry that depends on the coal argument. For example, fill = Coal
            // | Kilns (17) with coal 50 gives "coal, kilns to 50 coal". With coal 0 or below, the
            // same fill gives "coal, kilns without a coal limit".
            words.Add(kind == Kilns ? (coal > 0 ? "kilns to " + coal + " coal" : "kilns without a coal limit") : English(kind));
        }
        return string.Join(", ", words.ToArray());
    }

    private static string English(int kind)
    {
        return kind switch
        {
            Coal => "coal",
            Ore => "ore",
            Food => "food",
            Torches => "torches",
            Kilns => "kilns",
            Fires => "fires",
            Meads => "meads",
            Hives => "hives",
            Tames => "tames",
            _ => "?",
        };
    }
}
