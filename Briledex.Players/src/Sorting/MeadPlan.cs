using System;

namespace Briledex.Players.Sorting
{
    // What the brewer still owes, and what share of an order is short.
    internal static class MeadPlan
    {
        // How many barrels of perBarrel bottles must still be brewed to reach keep,
        // given what is in stock and what is already in barrels.
        internal static int BarrelsWanted(int keep, int inStock, int coming, int perBarrel)
        {
            // Without an order or a barrel size nothing is owed, and the size cannot be divided
            // by.
            if (keep <= 0 || perBarrel <= 0) return 0;

            long missing = (long)keep - Math.Max(0, inStock) - Math.Max(0, coming);
            // Rounds up: keep 30, stock 8, coming 6, perBarrel 6 gives 16 missing, 3 barrels.
            return missing > 0 ? (int)((missing + perBarrel - 1L) / perBarrel) : 0;
        }

        // The missing share of keep, from 0 to 1; a keep already met is 0.
        internal static float Short(int keep, int have)
        {
            if (keep <= 0) return 0f;
            // keep 10, have 4 gives 0.6; have above keep is clamped to 0.
            return (float)Math.Max(0, keep - Math.Max(0, have)) / keep;
        }
    }
}
