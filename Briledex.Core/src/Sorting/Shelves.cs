namespace Briledex.Core.Sorting;

// The built in shelves, numbers 0 to 15, and the player's own from FirstOwn up. A chest
// stores a shelf one past its number, so that 0 means none.
internal static class Shelves
{
    internal const int Misc = 0;
    internal const int Materials = 1;
    internal const int Food = 2;
    internal const int Weapons = 3;
    internal const int Armour = 4;
    internal const int Tools = 5;
    internal const int Trophies = 6;

    // Creature drops.
    internal const int Loot = 7;
    internal const int Ore = 8;
    internal const int Wood = 9;
    internal const int Seeds = 10;
    internal const int Meads = 11;
    internal const int Hides = 12;
    internal const int Valuables = 13;
    internal const int Ingots = 14;
    internal const int Coal = 15;

    // The player's own shelves start here.
    internal const int FirstOwn = 64;
    // One past the highest shelf number.
    internal const int Most = 1024;

    internal const string ShelfKey = "briledex_sort";
    internal const string PrivateKey = "briledex_private";
    internal const string SupplyKey = "briledex_supply";
    internal const string CollectKey = "briledex_collect";
    internal const string HoldKey = "briledex_hold";

    /// <summary>
    /// Adds one so that a stored 0 means no shelf; shelf 0 is stored as 1, and anything out of
    /// range is stored as 0.
    /// </summary>
    internal static int ToStored(int shelf) => shelf < 0 || shelf >= Most ? 0 : shelf + 1;

    /// <summary>
    /// For example a stored 1 reads back as shelf 0 (Misc), and a stored 0 or a value above 1024
    /// reads back as -1.
    /// </summary>
    internal static int FromStored(int stored) => stored <= 0 || stored > Most ? -1 : stored - 1;

    /// <summary>
    /// Built-in means anything within the name table, so adding a shelf means adding its name.
    /// </summary>
    internal static bool IsBuiltIn(int shelf) => shelf >= 0 && shelf < BuiltIn.Length;

    internal static string Name(int shelf) => IsBuiltIn(shelf)
        ? BuiltIn[shelf]
        : ShelfBook.NameOf(shelf) ?? "Полка " + shelf;

    /// <summary>
    /// Indexed by shelf number, so the order here must match the constants above.
    /// </summary>
    internal static readonly string[] BuiltIn =
    {
        "Разное", "Материалы", "Еда", "Оружие", "Броня", "Инструменты", "Трофеи",
        "Добыча", "Руда", "Дерево", "Семена", "Медовухи", "Шкуры", "Ценное", "Слитки", "Уголь",
    };
}
