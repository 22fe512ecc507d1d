namespace Briledex.Core.Sorting;

// What the patch over the beds does, each its own job: it gathers what is ripe into a shelf,
// puts the row back where something was lifted off it, sows the empty ground, or lets trees in.
// Flags rather than numbers so that 0 can mean none of them.
internal static class GardenKinds
{
    /// <summary>
    /// Each job is one bit, so a chest's garden setting is their sum.
    /// </summary>
    internal const int Reap = 1 << 0;
    internal const int Replant = 1 << 1;
    internal const int Sow = 1 << 2;
    internal const int Trees = 1 << 3;

    /// <summary>
    /// Say treats a value with none of these bits as no garden.
    /// </summary>
    internal const int All = Reap | Replant | Sow | Trees;

    // How many of one kind to keep back on a bed chest.
    internal const int DefaultKeep = 100;

    /// <summary>
    /// Default number of beds a chest keeps.
    /// </summary>
    internal const int DefaultBeds = 100;

    /// <summary>
    /// Default number of seeds a chest keeps back.
    /// </summary>
    internal const int DefaultSeeds = 100;

    // The most of one kind a chest will say it wants.
    internal const int MostLimit = 100000;

    /// <summary>
    /// The order in which jobs are listed for display.
    /// </summary>
    internal static readonly int[] Order =
        { Reap, Replant, Sow, Trees };

    /// <summary>
    /// Display title for one job; a combined or unknown value gives "?".
    /// </summary>
    internal static string Title(int kind)
    {
        return kind switch
        {
            Reap => "\u0421\u043e\u0431\u0438\u0440\u0430\u0442\u044c \u0443\u0440\u043e\u0436\u0430\u0439",
            Replant => "\u041f\u0435\u0440\u0435\u0441\u0430\u0436\u0438\u0432\u0430\u0442\u044c",
            Sow => "\u0417\u0430\u0441\u0430\u0436\u0438\u0432\u0430\u0442\u044c",
            Trees => "\u0414\u0435\u0440\u0435\u0432\u044c\u044f",
            _ => "?",
        };
    }

    /// <summary>
    /// Longer description for one job; a combined or unknown value gives an empty string.
    /// </summary>
    internal static string Means(int kind)
    {
        return kind switch
        {
            Reap => "\u0441\u043e\u0437\u0440\u0435\u0432\u0448\u0435\u0435 \u0432 \u0437\u043e\u043d\u0435 — \u0432 \u0441\u0443\u043d\u0434\u0443\u043a\u0438 \u0441 \u043f\u043e\u043b\u043a\u0430\u043c\u0438: \u0433\u0440\u044f\u0434\u043a\u0438, \u044f\u0433\u043e\u0434\u044b, \u0433\u0440\u0438\u0431\u044b, \u0432\u0435\u0442\u043a\u0438",
            Replant => "\u043d\u0430 \u043c\u0435\u0441\u0442\u043e \u0441\u043e\u0440\u0432\u0430\u043d\u043d\u043e\u0433\u043e — \u0442\u043e\u0442 \u0436\u0435 \u0441\u0430\u0434\u0436\u0435\u043d\u0435\u0446, \u043a\u043e\u0433\u0434\u0430 \u0435\u0433\u043e \u0441\u043d\u043e\u0432\u0430 \u043d\u0435 \u0445\u0432\u0430\u0442\u0430\u0435\u0442 \u043d\u0430 \u0441\u043a\u043b\u0430\u0434\u0435",
            Sow => "\u043f\u0443\u0441\u0442\u0443\u044e \u0432\u0441\u043a\u043e\u043f\u0430\u043d\u043d\u0443\u044e \u0437\u0435\u043c\u043b\u044e \u0437\u043e\u043d\u044b — \u0442\u0435\u043c, \u0447\u0435\u0433\u043e \u043d\u0430 \u0441\u043a\u043b\u0430\u0434\u0435 \u043c\u0435\u043d\u044c\u0448\u0435 \u043f\u0440\u0435\u0434\u0435\u043b\u0430, \u0441\u0440\u0430\u0437\u0443 \u0432\u0441\u0435\u0439 \u043d\u0435\u0434\u043e\u0441\u0442\u0430\u0447\u0435\u0439",
            Trees => "\u0437\u0430\u0441\u0435\u0432\u0430\u0442\u044c \u0438 \u0434\u0435\u0440\u0435\u0432\u044c\u044f\u043c\u0438 \u2014 \u043d\u0430 \u043d\u0435\u0432\u0441\u043a\u043e\u043f\u0430\u043d\u043d\u043e\u0439 \u0437\u0435\u043c\u043b\u0435, \u043d\u0435 \u0431\u043b\u0438\u0436\u0435 4 \u043c \u043a \u043e\u0433\u043e\u0440\u043e\u0434\u0443 \u0438 \u043f\u043e\u0441\u0442\u0440\u043e\u0439\u043a\u0430\u043c",
            _ => "",
        };
    }

    // Keeps a limit between none (0) and MostLimit.
    internal static int Clamp(int limit) => limit < 0 ? 0 : limit > MostLimit ? MostLimit : limit;

    // Says, for one chest, what its garden does and what it holds back.
    internal static string Say(int garden, int keep, int seeds, int beds)
    {
        // Bits outside All alone count as no garden.
        if ((garden & All) == 0)
            return "no garden";
        var words = new System.Collections.Generic.List<string>();
        if ((garden & Reap) != 0) words.Add("reap");
        if ((garden & Replant) != 0) words.Add("replant");
        if ((garden & Sow) != 0) words.Add("sow");
        if ((garden & Trees) != 0) words.Add("trees");
        // The numbers are printed as given, without clamping; reap with sow and keep 100 reads
        // "garden reap+sow, keep 100, seeds 100, beds 100".
        return "garden " + string.Join("+", words.ToArray()) + ", keep " + keep + ", seeds " + seeds + ", beds " + beds;
    }
}
