/*
 * Measures how far a prefab's solid colliders reach around its pivot, and caches the result by
 * prefab name. It makes a temporary copy high above the world origin, with terrain operations and
 * network-view setup suppressed. It then takes the union of the enabled, non-trigger collider
 * bounds and subtracts the spawn point back out. Spans that are implausibly tall or wide are
 * logged and replaced with zeros. PivotAboveBase reduces a span to the pivot's height above the
 * lowest collider.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Briledex.Core.Placement
{
    internal static class Footing
    {
        /// <summary>
        /// Offsets from the pivot in world axes, since the copy is spawned unrotated. Below is
        /// measured downward, so it is positive when colliders hang beneath the pivot.
        /// </summary>
        internal struct Span
        {
            internal float Below;
            internal float Above;
            internal float MinX, MaxX, MinZ, MaxZ;
        }

        /// <summary>
        /// Keyed by name alone, so prefabs sharing a name share one span; entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, Span> Spans
            = new Dictionary<string, Span>();

        /// <summary>
        /// Limits in metres. Below or Above beyond 8 zeroes both, and any side beyond 16 zeroes all
        /// four horizontal extents.
        /// </summary>
        private const float MostTall = 8f;
        private const float MostWide = 16f;

        internal static float PivotAboveBase(GameObject prefab)
        {
            // A negative Below means every collider sits above the pivot; this clamps that case to
            // 0.
            return Mathf.Max(0f, Measure(prefab).Below);
        }

        internal static Span Measure(GameObject prefab)
        {
            if (Spans.TryGetValue(prefab.name, out var cached))
                return cached;

            // Spawned far overhead; each offset below subtracts this point back out.
            Vector3 at = new Vector3(0f, 5000f, 0f);

            GameObject copy = null;
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            float west = float.MaxValue, east = float.MinValue;
            float south = float.MaxValue, north = float.MinValue;

            // The modifier is switched off on the prefab before cloning so the copy inherits it
            // disabled; the finally block restores its earlier state.
            TerrainModifier mod = prefab.GetComponentInChildren<TerrainModifier>();
            bool modWasEnabled = mod != null && mod.enabled;
            if (mod != null)
                mod.enabled = false;

            // These static switches are set only around the clone and are always cleared in
            // finally, even if Instantiate throws.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            try
            {
                copy = Object.Instantiate(prefab, at, Quaternion.identity);
                foreach (var col in copy.GetComponentsInChildren<Collider>())
                {
                    if (col == null || !col.enabled || col.isTrigger) continue;
                    Bounds b = col.bounds;
                    lowest = Mathf.Min(lowest, b.min.y);
                    highest = Mathf.Max(highest, b.max.y);
                    west = Mathf.Min(west, b.min.x);
                    east = Mathf.Max(east, b.max.x);
                    south = Mathf.Min(south, b.min.z);
                    north = Mathf.Max(north, b.max.z);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
                if (mod != null)
                    mod.enabled = modWasEnabled;
                if (copy != null)
                    Object.Destroy(copy);
            }

            Span span = default;
            // If no collider qualified, lowest is still MaxValue and every field stays zero.
            if (lowest < float.MaxValue)
            {
                // Example: lowest collider bottom at 4999.6 gives Below 0.4, so PivotAboveBase
                // returns 0.4.
                span.Below = at.y - lowest;
                span.Above = highest - at.y;
                span.MinX = west - at.x;
                span.MaxX = east - at.x;
                span.MinZ = south - at.z;
                span.MaxZ = north - at.z;
            }
            // Example: Below 9 and Above 1 gives 0 for both.
            if (Mathf.Abs(span.Below) > MostTall || Mathf.Abs(span.Above) > MostTall)
            {
                Plugin.Log.LogWarning($"Footing: {prefab.name} measured " +
                    $"{span.Below:F2} m below its origin and {span.Above:F2} m above it; " +
                    $"taken as nothing either way.");
                span.Below = span.Above = 0f;
            }
            if (span.MinX < -MostWide || span.MaxX > MostWide ||
                span.MinZ < -MostWide || span.MaxZ > MostWide)
            {
                Plugin.Log.LogWarning($"Footing: {prefab.name} measured " +
                    $"{span.MinX:F2}..{span.MaxX:F2} by {span.MinZ:F2}..{span.MaxZ:F2} m " +
                    $"round its origin; taken as a point.");
                span.MinX = span.MaxX = span.MinZ = span.MaxZ = 0f;
            }

            // Zeroed spans are cached too, so each warning appears once per name.
            Spans[prefab.name] = span;
            Plugin.Log.LogInfo($"Footing: {prefab.name} stands {Mathf.Max(0f, span.Below):F3} m under its origin.");
            return span;
        }
    }
}
