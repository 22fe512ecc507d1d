using System;

namespace Briledex.Players.Sorting
{
    // How many beds the garden still owes, and whose turn it is next.
    internal static class GardenPlan
    {
        // What BedsWanted answers with when the garden has no limit at all.
        internal const int Unbounded = int.MaxValue;

        // Beds still to plant so the store reaches the limit: each bed yields perBed
        // and takes selfCost back as its own seed.
        internal static int BedsWanted(int limit, int store, int perBed, int selfCost)
        {
            // With no limit, every bed is owed; callers get int.MaxValue rather than a count.
            if (limit <= 0) return Unbounded;

            // Counted in long, so a negative store cannot overflow the difference.
            long missing = (long)limit - store;
            if (missing <= 0) return 0;

            int net = perBed - selfCost;
            // A bed that eats as much seed as it yields can never fill the store, so none is asked
            // for.
            if (net <= 0) return 0;

            // Rounds up: limit 100, store 40, perBed 5, selfCost 1 gives 60 missing, net 4, 15
            // beds.
            long beds = (missing + net - 1L) / net;
            return beds < int.MaxValue ? (int)beds : Unbounded;
        }

        // The same, counting what is already in the ground as if it were in store.
        internal static int BedsLeft(int limit, int store, int inGround, int perBed, int selfCost)
        {
            // Each planted bed counts as perBed already in store; negative counts count as zero,
            // and a sum past int.MaxValue is clamped.
            long total = store + (long)Math.Max(0, inGround) * Math.Max(0, perBed);
            return BedsWanted(limit, total > int.MaxValue ? Unbounded : (int)total, perBed, selfCost);
        }

        // The next index after the last one that wants a turn, wrapping around; -1 if none does.
        internal static int NextTurn(int count, int last, Func<int, bool> wants)
        {
            if (count <= 0) return -1;

            // An out-of-range last starts the search at index 0.
            int from = last < 0 || last >= count ? -1 : last;
            for (int step = 1; step <= count; step++)
            {
                // Each index, last included, is tried once; count 5 and last 3 try 4, 0, 1, 2, 3.
                int index = (from + step) % count;
                if (wants(index)) return index;
            }
            return -1;
        }
    }
}
