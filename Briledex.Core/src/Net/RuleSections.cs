namespace Briledex.Core.Net
{
    /// <summary>
    /// The names of the groups the server's rules fall into.
    /// </summary>
    internal static class RuleSections
    {
        /// <summary>
        /// Shown to players, so these are in Russian like the notices.
        /// </summary>
        internal const string Builds = "Постройки";

        internal const string Chests = "Сундуки";

        internal const string Sorting = "Зоны сортировки";

        internal const string Terrain = "Рельеф";

        internal const string Functions = "Функции";

        internal const string Runes = "Руны";

        internal const string World = "Мир";

        /// <summary>
        /// Every group, in order.
        /// </summary>
        internal static readonly string[] Order = { Builds, Chests, Sorting, Terrain, Functions, Runes, World };
    }
}
