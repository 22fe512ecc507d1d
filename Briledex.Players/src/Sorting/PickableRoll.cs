using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Briledex.Players.Sorting
{
    // The pickables as the world made them, in the order they were made, so the
    // garden's passes over them reach no further than what still exists. Destroyed
    // ones are dropped from the list when it is walked or swept.
    internal static class PickableRoll
    {
        /// <summary>
        /// The floor for the sweep threshold, so a small list is not swept on every wake.
        /// </summary>
        private const int LeastSweep = 1024;

        private static readonly List<Pickable> All = new List<Pickable>(1024);

        // The list is swept of destroyed ones once it grows to this size.
        private static int _sweepAt = LeastSweep;

        // The live, active ones, in the order the world made them.
        internal static void Live(List<Pickable> into)
        {
            // Compacts the list in place while reading it; order is kept, and inactive ones stay
            // listed but are not handed out.
            int kept = 0;
            for (int i = 0; i < All.Count; i++)
            {
                var pickable = All[i];
                // Unity's == treats destroyed objects as null, so this drops them.
                if (pickable == null) continue;

                All[kept++] = pickable;
                if (pickable.gameObject.activeInHierarchy) into.Add(pickable);
            }
            Shorten(kept);
        }

        private static void Sweep()
        {
            int kept = 0;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null) All[kept++] = All[i];
            Shorten(kept);
        }

        private static void Shorten(int kept)
        {
            All.RemoveRange(kept, All.Count - kept);
            // The next sweep waits until the list has doubled, so sweeps stay rare as it grows:
            // 3000 kept sets the next at 6000.
            _sweepAt = Mathf.Max(LeastSweep, kept * 2);
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class Woken
        {
            private static void Postfix(Pickable __instance)
            {
                // Swept before adding, so the list never grows far past its threshold with dead
                // entries.
                if (All.Count >= _sweepAt) Sweep();
                All.Add(__instance);
            }
        }
    }
}
