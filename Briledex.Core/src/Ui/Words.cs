using UnityEngine;

namespace Briledex.Core.Ui
{
    // A count written with the word that goes with it. Valheim has no single
    // pluralisation helper — each item composes its own string — so this does
    // the same thing once, rather than each call site inventing its own suffix.
    internal static class Words
    {
        public static string Pieces(int n) { return n + " " + Plural(n, "деталь", "детали", "деталей"); }
        public static string Runes(int n) { return n + " " + Plural(n, "руна", "руны", "рун"); }

        // The form that goes with a number — 1, 2-4 and the rest, and 11-14,
        // which take the last form whatever their last digit.
        public static string Plural(int n, string one, string few, string many)
        {
            // Example: 21 gives "one", 112 gives "many" (its last two digits are 12), 104 gives
            // "few", and 0 gives "many". A negative count goes by its size.
            int tens = System.Math.Abs(n) % 100;
            int units = tens % 10;

            if (tens >= 11 && tens <= 14) return many;
            if (units == 1) return one;
            if (units >= 2 && units <= 4) return few;
            return many;
        }
    }
}
