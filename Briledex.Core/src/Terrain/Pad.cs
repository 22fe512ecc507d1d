using System;
using System.Collections.Generic;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// The arithmetic behind the ground tools, with no Valheim types in it.
    ///
    /// <para>A pad holds a piece of ground at a target height. The area inside the radius is
    /// flat, and a ring around it blends back into the ground that was there. Each change is
    /// clamped to +/-8.</para>
    /// </summary>
    internal static class Pad
    {
        /// <summary>The furthest a vertex may be moved.</summary>
        internal const float MaxShift = 8f;

        /// <summary>How far the settable ground fades out around a pad.</summary>
        internal static float BlendFor(float radius)
        {
            // Three quarters of the radius, held between 4 and 24; radius 10 gives 7.5, radius 2
            // gives 4, radius 40 gives 24.
            return Clamp(radius * 0.75f, 4f, 24f);
        }

        /// <summary>Move the delta fields so the ground inside the reach sits at <paramref name="target"/>, and the ring
        /// around it into what it was before.
        ///
        /// <para>Each vertex written is recorded in <paramref name="before"/> first, and is
        /// marked Touched. The number of vertices inside the radius that had to be clamped is
        /// returned.</para></summary>
        internal static int Level(Zone zone, int cx, int cz, float target, float radius, float blend, bool square, float yaw, Before before)
        {
            float reach = radius + blend;
            Turned(yaw, out float cos, out float sin);
            // The vertex box is the footprint's extent over the spacing, rounded up; reach 12 at
            // scale 1 scans 12 vertices each side.
            int vertices = (int)Math.Ceiling(Extent(reach, square, yaw) / zone.Scale);

            int changed = 0;
            for (int z = Math.Max(0, cz - vertices); z <= Math.Min(zone.Size - 1, cz + vertices); z++)
            for (int x = Math.Max(0, cx - vertices); x <= Math.Min(zone.Size - 1, cx + vertices); x++)
            {
                var distance = Distance((x - cx) * zone.Scale, (z - cz) * zone.Scale, square, cos, sin);
                if (distance > reach) continue;

                int index = z * zone.Size + x;
                float ground = zone.Heights[index];
                // Inside the radius the ground is flat at the target. In the ring it eases back:
                // halfway out, SmoothStep(0.5) = 0.5 gives the midpoint.
                float wanted = distance <= radius
                    ? target
                    : target + (ground - target) * SmoothStep((distance - radius) / blend);

                // The old values are recorded before any write, so Restore can put back what was
                // there, not what is computed.
                before?.Add(index, zone.Touched[index], zone.Level[index], zone.Smooth[index]);

                // The new delta adds the wanted change to the shift already carried, with smooth
                // folded into level. That is why Smooth is zeroed below.
                float shift = zone.Level[index] + zone.Smooth[index] + (wanted - ground);
                float clamped = Clamp(shift, -MaxShift, MaxShift);
                // Only clamps inside the flat area are counted; clamping in the blend ring is not
                // reported.
                if (distance <= radius && Math.Abs(clamped - shift) > 0.01f) changed++;

                zone.Level[index] = clamped;
                zone.Smooth[index] = 0f;
                zone.Touched[index] = true;
            }

            return changed;
        }

        /// <summary>Undo Level exactly, vertex by vertex — the values as they were, not recomputed.
        ///
        /// <para>The entries are restored in reverse order, so a vertex recorded twice ends at its
        /// first value. Touched goes back too.</para></summary>
        internal static void Restore(Zone zone, Before before)
        {
            // Backwards so that a vertex recorded twice ends at its earliest saved value.
            for (int i = before.Count - 1; i >= 0; i--)
            {
                int index = before.Index[i];
                zone.Touched[index] = before.Touched[i];
                zone.Level[index] = before.Level[i];
                zone.Smooth[index] = before.Smooth[i];
            }
        }

        /// <summary>How far a point is from the centre of a pad, by its footprint.</summary>
        internal static float Distance(float dx, float dz, bool square, float cos, float sin)
        {
            // Doubles are used under the square root, so large offsets do not lose precision when
            // squared.
            if (!square) return (float)Math.Sqrt((double)dx * dx + (double)dz * dz);

            Along(dx, dz, cos, sin, out float across, out float ahead);
            // Chebyshev distance in the pad's own axes gives a square footprint whose half side is
            // the reach.
            return Math.Max(Math.Abs(across), Math.Abs(ahead));
        }

        /// <summary>World offsets turned into the pad's own axes — along it and across it.</summary>
        internal static void Along(float dx, float dz, float cos, float sin, out float across, out float ahead)
        {
            // Back is the inverse of this rotation, so Along then Back returns the same offset.
            across = dx * cos - dz * sin;
            ahead = dx * sin + dz * cos;
        }

        /// <summary>Back the other way: along and across into a world offset.</summary>
        internal static void Back(float across, float ahead, float cos, float sin, out float dx, out float dz)
        {
            dx = across * cos + ahead * sin;
            dz = ahead * cos - across * sin;
        }

        /// <summary>How far a footprint reaches along the ground, whatever way it is turned.
        ///
        /// <para>A turned square reaches half * (|cos| + |sin|) along each axis.</para></summary>
        internal static float Extent(float reach, bool square, float yaw)
        {
            if (!square) return reach;

            Turned(yaw, out float cos, out float sin);
            // At 45 degrees this is reach * 1.414; at 0 or 90 it is reach.
            return reach * (Math.Abs(cos) + Math.Abs(sin));
        }

        internal static void Turned(float yaw, out float cos, out float sin)
        {
            double radians = yaw * Math.PI / 180.0;
            cos = (float)Math.Cos(radians);
            sin = (float)Math.Sin(radians);
        }

        /// <summary>Whether a footprint can touch a zone's ground. The reach is widened by one
        /// scale step so that a neighbouring vertex counts.
        ///
        /// <para>A circle is tested against the zone's square directly. A square footprint is
        /// first tested against its turned bounds, then against the zone in the footprint's own
        /// axes.</para></summary>
        internal static bool Reaches(float x, float z, float reach, bool square, float yaw,
            float zoneX, float zoneZ, float half, float scale)
        {
            // The reach is widened before both tests.
            reach += scale;

            var dx = x - zoneX;
            var dz = z - zoneZ;

            if (!square)
            {
                // Gap from the point to the zone square on each axis, zero when inside, so the
                // test is the nearest-point distance.
                var gx = Math.Max(0f, Math.Abs(dx) - half);
                var gz = Math.Max(0f, Math.Abs(dz) - half);
                return gx * gx + gz * gz <= reach * reach;
            }

            Turned(yaw, out float cos, out float sin);

            var spanX = reach * (Math.Abs(cos) + Math.Abs(sin));
            // A cheap box test first; anything further than the turned span plus half a zone
            // cannot touch.
            if (Math.Abs(dx) > half + spanX || Math.Abs(dz) > half + spanX) return false;

            Along(dx, dz, cos, sin, out float across, out float ahead);
            var halfSpan = half * (Math.Abs(cos) + Math.Abs(sin));
            // The zone square's half side, turned into the pad's axes, is over-estimated, so this
            // errs toward including a zone.
            return Math.Abs(across) <= reach + halfSpan && Math.Abs(ahead) <= reach + halfSpan;
        }

        /// <summary>How many pads make a platform <paramref name="half"/> metres each way between grid
        /// lines that are <paramref name="cell"/> apart, and how wide each must be.
        ///
        /// <para>Each pad covers a square cell of <paramref name="side"/>, so its radius is half
        /// the cell's diagonal.</para></summary>
        internal static int Cover(float half, float cell, out float side, out float radius)
        {
            half = Math.Max(half, 0f);
            // Cells at least 0.1 wide, at least one pad. A half of 5 with cell 4 gives ceil(2.5) =
            // 3 pads.
            int n = Math.Max(1, (int)Math.Ceiling(2.0 * half / Math.Max(cell, 0.1f)));
            side = 2f * half / n;
            // Half the diagonal, side / sqrt(2), so a round pad covers the cell's corners; a side
            // of 3.33 gives a radius of about 2.36.
            radius = side * (float)Math.Sqrt(0.5);
            return n;
        }

        internal static float SmoothStep(float t)
        {
            t = Clamp(t, 0f, 1f);
            // Hermite ease: 0 at 0, 1 at 1, with a flat slope at both ends, so the blend meets the
            // flat pad and the far ground without a crease.
            return t * t * (3f - 2f * t);
        }

        private static float Clamp(float value, float low, float high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        /// <summary>The height fields of one zone, and the deltas each vertex is shifted by.</summary>
        internal sealed class Zone
        {
            internal int Size;
            internal float Scale;
            internal float[] Heights;
            internal bool[] Touched;
            internal float[] Level;
            internal float[] Smooth;
        }

        /// <summary>What an edit changed, taken before anything is written.</summary>
        internal sealed class Before
        {
            /// <summary>Record one vertex as it was.</summary>
            internal void Add(int index, bool touched, float level, float smooth)
            {
                Index.Add(index);
                Touched.Add(touched);
                Level.Add(level);
                Smooth.Add(smooth);
            }
            internal int Count { get { return Index.Count; } }

            internal readonly List<int> Index = new List<int>();
            internal readonly List<bool> Touched = new List<bool>();
            internal readonly List<float> Level = new List<float>();
            internal readonly List<float> Smooth = new List<float>();
        }
    }
}
