using System;
using System.Collections.Generic;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// Pulls a road aside where a piece of the world stands across it.
    ///
    /// <para>Each blocker near the line becomes a group: the stretch of road it reaches and how
    /// far the road must move to either side to clear it. Groups close together are merged. Each
    /// group is then eased in and out along a ramp. A bend that is too wide, or whose ramp runs
    /// off an end of the road, is refused with the reason.</para>
    ///
    /// <para>No game types.</para>
    /// </summary>
    internal static class RoadBends
    {
        /// <summary>Space kept between the road and the thing it is pulled clear of.</summary>
        internal const float Clearance = 1f;

        /// <summary>The shortest ramp a bend is eased in over.</summary>
        internal const float MinRamp = 5f;

        /// <summary>Ramp length per metre of pull.</summary>
        internal const float RampPerStep = 3f;

        /// <summary>Refused once a road would be pulled further than this.</summary>
        internal const float MaxStep = 50f;

        // ------------------------------------------------------------------

        internal struct Blocker
        {
            internal Blocker(float x, float z, float radius) { X = x; Z = z; Radius = radius; }

            internal readonly float X;
            internal readonly float Z;
            internal readonly float Radius;
        }

        internal struct Bend
        {
            internal float From;
            internal float To;
            internal float Step;
            internal Refusal Refused;
        }

        internal enum Refusal
        {
            None = 0,
            TooWide = 1,
            AtAnEnd = 2,
        }

        internal sealed class Plan
        {
            internal RoadLine Line;

            /// <summary>Bends taken.</summary>
            internal int Taken;

            /// <summary>Bends refused.</summary>
            internal int Refused
            {
                get
                {
                    int n = 0;
                    foreach (var bend in Bends) if (bend.Refused != Refusal.None) n++;
                    return n;
                }
            }

            /// <summary>The largest shift taken, signed — the sign is which normal it went along.</summary>
            internal float Widest;

            internal readonly List<Bend> Bends = new List<Bend>();
        }

        private sealed class Group
        {
            internal float From, To;

            /// <summary>How far the road must be pulled each way to clear the blocker.</summary>
            internal float Left, Right;

            internal float Step, Ramp;   // Settle

            internal void Settle()
            {
                // The smaller pull wins; on a tie the left one.
                Step = Math.Abs(Left) <= Math.Abs(Right) ? Left : Right;
                // The ramp grows with the pull, 3 m a metre, at least 5: a pull of 4 gives a ramp
                // of 12.
                Ramp = Math.Max(MinRamp, RampPerStep * Math.Abs(Step));
            }
        }

        // ------------------------------------------------------------------

        internal static Plan Round(RoadLine line, IList<Blocker> blockers, float halfWidth)
        {
            var plan = new Plan { Line = line };

            // Fewer than three points, no blockers or a zero length give the line back unchanged
            // with nothing taken.
            if (line.Count < 3 || blockers == null || blockers.Count == 0 || line.Length <= 0f) return plan;

            // The line's own normal at each vertex, from its neighbours.
            var normalX = new float[line.Count];
            var normalZ = new float[line.Count];
            LeftNormals(line, normalX, normalZ);

            var groups = new List<Group>();
            foreach (var blocker in blockers)
            {
                // The margin is the half width plus clearance, so it is the road's edge that keeps
                // its distance.
                var group = GroupFor(line, normalX, normalZ, blocker, halfWidth + Clearance);
                if (group != null) groups.Add(group);
            }
            if (groups.Count == 0) return plan;

            // Sorting by start is needed because Merge only joins neighbours in the list.
            groups.Sort((a, b) => a.From.CompareTo(b.From));
            Merge(groups);

            var offset = new float[line.Count];
            var length = line.Length;

            foreach (var group in groups)
            {
                // Pulls under 5 cm are dropped and not listed as bends at all.
                if (Math.Abs(group.Step) < 0.05f) continue;

                var bend = new Bend { From = group.From - group.Ramp, To = group.To + group.Ramp, Step = group.Step };

                if (Math.Abs(group.Step) > MaxStep) bend.Refused = Refusal.TooWide;
                else if (Weight(0f, bend.From, bend.To, group.Ramp) > 0f ||
                         Weight(length, bend.From, bend.To, group.Ramp) > 0f) bend.Refused = Refusal.AtAnEnd;

                plan.Bends.Add(bend);
                if (bend.Refused != Refusal.None) continue;

                plan.Taken++;
                if (Math.Abs(group.Step) > Math.Abs(plan.Widest)) plan.Widest = group.Step;
                for (int i = 0; i < line.Count; i++)
                    offset[i] += group.Step * Weight(line.AlongAt(i), bend.From, bend.To, group.Ramp);
            }

            if (plan.Taken == 0) return plan;

            // Every point moves along its own normal.
            var rebent = new RoadLine();
            for (int i = 0; i < line.Count; i++)
                rebent.Add(line.XAt(i) + normalX[i] * offset[i],
                           line.ZAt(i) + normalZ[i] * offset[i]);
            plan.Line = rebent;
            return plan;
        }

        // ------------------------------------------------------------------

        private static void LeftNormals(RoadLine line, float[] normalX, float[] normalZ)
        {
            for (int i = 0; i < line.Count; i++)
            {
                // End points use their single neighbour; inner points use the chord across both
                // neighbours.
                int a = Math.Max(0, i - 1);
                int b = Math.Min(line.Count - 1, i + 1);
                float tx = line.XAt(b) - line.XAt(a);
                float tz = line.ZAt(b) - line.ZAt(a);
                float length = (float)Math.Sqrt(tx * tx + tz * tz);
                if (length < 1e-6f)
                {
                    // No tangent here — keep the previous normal rather than divide by zero.
                    normalX[i] = i > 0 ? normalX[i - 1] : 0f;
                    normalZ[i] = i > 0 ? normalZ[i - 1] : 1f;
                    continue;
                }
                // The tangent turned a quarter left; it is a unit vector.
                normalX[i] = -tz / length;
                normalZ[i] = tx / length;
            }
        }

        private static Group GroupFor(RoadLine line, float[] normalX, float[] normalZ, Blocker blocker, float margin)
        {
            float reach = blocker.Radius + margin;
            if (reach <= 0f) return null;

            float index = line.Nearest(blocker.X, blocker.Z, null, out float distance);
            if (distance > reach) return null;

            int near = Math.Max(0, Math.Min(line.Count - 1, (int)Math.Round(index)));
            // The blocker's signed side of the line, positive along the left normal at the nearest
            // vertex.
            float signed = (blocker.X - line.XAt(near)) * normalX[near] + (blocker.Z - line.ZAt(near)) * normalZ[near];

            var group = new Group { From = float.MaxValue, To = float.MinValue };
            for (int i = 0; i < line.Count; i++)
            {
                float dx = line.XAt(i) - blocker.X;
                float dz = line.ZAt(i) - blocker.Z;
                if (dx * dx + dz * dz > reach * reach) continue;
                group.From = Math.Min(group.From, line.AlongAt(i));
                group.To = Math.Max(group.To, line.AlongAt(i));
            }

            // No vertex inside the reach: the group is the nearest point on the line.
            if (group.From > group.To) { var p = PlaceAt(line, index); group.From = p; group.To = p; }

            // Left is the pull along the normal that puts the road's edge past the far side of the
            // blocker; Right the pull the other way. Each includes the margin.
            group.Left = signed + reach;
            group.Right = signed - reach;
            return group;
        }

        /// <summary>The distance along the line at a fractional vertex index.</summary>
        private static float PlaceAt(RoadLine line, float index)
        {
            int i = Math.Max(0, Math.Min(line.Count - 2, (int)Math.Floor(index)));
            // The fraction is clamped, so an index past the end falls on the last segment's end.
            float t = Math.Max(0f, Math.Min(1f, index - i));
            return line.AlongAt(i) + (line.AlongAt(i + 1) - line.AlongAt(i)) * t;
        }

        /// <summary>Join groups whose ramps would meet, keeping the pull that clears both.</summary>
        private static void Merge(List<Group> groups)
        {
            // The gap that can join two groups is capped at 150 m, whatever their ramps.
            float join = Math.Max(MinRamp, 150f);
            bool merged = true;
            while (merged && groups.Count > 1)
            {
                merged = false;
                int i = 0;
                while (i < groups.Count - 1)
                {
                    var first = groups[i];
                    var next = groups[i + 1];
                    // Settle runs before each comparison because the ramps depend on pulls that
                    // merging changes.
                    first.Settle();
                    next.Settle();
                    if (next.From - first.To > Math.Min(join, first.Ramp + next.Ramp)) { i++; continue; }

                    first.To = Math.Max(first.To, next.To);
                    // The merged group takes the larger left pull and the more negative right
                    // pull, so either choice clears both blockers.
                    first.Left = Math.Max(first.Left, next.Left);
                    first.Right = Math.Min(first.Right, next.Right);
                    groups.RemoveAt(i + 1);
                    merged = true;
                }
            }

            // Settled again so that a group never compared, or the last merge, has its step and
            // ramp.
            foreach (var group in groups) group.Settle();
        }

        /// <summary>How much of a bend applies at a distance along the line, eased in and out over the ramp.</summary>
        private static float Weight(float at, float from, float to, float ramp)
        {
            // Nothing at or past the bend's ends.
            if (at <= from || at >= to) return 0f;
            if (ramp <= 0f) return 1f;
            // Within the first ramp it eases in; 2.5 m into a 5 m ramp gives a weight of 0.5.
            if (at < from + ramp) return Pad.SmoothStep((at - from) / ramp);
            if (at > to - ramp) return Pad.SmoothStep((to - at) / ramp);
            return 1f;
        }
    }
}
