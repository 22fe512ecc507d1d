namespace Briledex.Players.Building;

using System.Collections.Generic;
using UnityEngine;

// A wooden ring laid out around a centre: its walls, stakes, panels and corners.
// None of this is drawing.
internal sealed class FenceRing
{
    // The fewest walls a ring takes.
    internal const int LeastSides = 16;

    /// <summary>
    /// No wall holds more stakes than this.
    /// </summary>
    internal const int MostPerSide = 6;

    // A stake and a panel are both two metres wide.
    internal const float StakeWidth = 2f;
    internal const float PanelWidth = 2f;

    internal struct Stake
    {
        internal float X;
        internal float Z;
        internal float Yaw;
    }

    internal int Sides;
    internal int PerSide;
    internal float Spacing;
    internal float Length;
    internal float Radius;
    internal readonly List<Stake> Stakes = new List<Stake>();
    internal readonly List<float> CornerX = new List<float>();
    internal readonly List<float> CornerZ = new List<float>();

    // The panels' offsets along one wall, from its middle.
    internal float[] Panels = new float[0];

    // The posts' offsets along one wall, from its middle: a short wall has one, in its middle.
    internal float[] Posts = new float[0];

    // `radius` is the distance from the centre to the middle of every wall. There are enough
    // walls that none is longer than twelve metres, and never fewer than LeastSides; each wall
    // holds as many stakes as fit at a stake's width apiece.
    internal static FenceRing Round(float radius)
    {
        FenceRing ring = new FenceRing { Radius = radius };
        if (radius <= 0f)
        {
            return ring;
        }

        const double mostHalfWall = 6.0;
        // Enough walls that each is at most twelve metres long: a wall's half-length is
        // radius·tan(π/sides), so it stays at most six metres once π/sides ≤ atan(6/radius). The
        // small epsilon keeps an exact fit from rounding up to one wall more. With radius 30,
        // π/atan(0.2) ≈ 15.92, which gives 16 walls.
        int sides = System.Math.Max(LeastSides, (int)System.Math.Ceiling(System.Math.PI / System.Math.Atan(mostHalfWall / radius) - 1e-6));
        double half = System.Math.PI / sides;

        // The wall's length is the chord of the polygon with the walls at `radius`. With radius 30
        // and 16 walls, it is 60·tan(11.25°) ≈ 11.93 m.
        float length = (float)(2.0 * radius * System.Math.Tan(half));
        // Enough stakes to cover the wall at two metres each, and never fewer than one. The
        // epsilon keeps a wall of exactly 8.0001 m from taking a fifth stake. For an 11.93 m wall,
        // that is 6 stakes.
        int perSide = System.Math.Max(1, (int)System.Math.Ceiling(length / StakeWidth - 1e-4));
        ring.Sides = sides;
        ring.PerSide = perSide;
        ring.Length = length;
        // Spacing stretches the stakes to fill the wall exactly, so it is at most StakeWidth and
        // never below it by more than one stake's share.
        ring.Spacing = length / perSide;

        // Corners lie farther out than the wall middles, at radius / cos(half).
        double cornerRadius = radius / System.Math.Cos(half);
        for (int side = 0; side < sides; side++)
        {
            double middle = (2.0 * System.Math.PI) * side / sides;
            float outwardX = (float)System.Math.Sin(middle);
            float outwardZ = (float)System.Math.Cos(middle);
            float yaw = (float)(360.0 * side / sides);

            for (int stake = 0; stake < perSide; stake++)
            {
                // Stake centres run from one end of the wall to the other, measured from its
                // middle: for 6 stakes at 2 m, −5, −3, … 5.
                float along = (stake + 0.5f) * ring.Spacing - length * 0.5f;
                // The along direction is (outwardZ, −outwardX), the same as Along() gives, so
                // stakes run clockwise seen from above.
                ring.Stakes.Add(new Stake { X = (outwardX * radius) + (outwardZ * along), Z = (outwardZ * radius) - (outwardX * along), Yaw = yaw });
            }

            // The corner at the end of this wall.
            ring.CornerX.Add((float)(System.Math.Sin(middle + half) * cornerRadius));
            ring.CornerZ.Add((float)(System.Math.Cos(middle + half) * cornerRadius));
        }

        ring.Panels = new float[perSide];
        for (int panel = 0; panel < perSide; panel++)
        {
            // Panels are laid at their fixed two-metre width, centred on the wall, whatever
            // Spacing is.
            ring.Panels[panel] = ((panel + 0.5f) * PanelWidth) - (perSide * PanelWidth * 0.5f);
        }

        // Posts stand one panel in from each end. With two panels or fewer, that distance is zero
        // or less, and a single post at 0 is used.
        float toStanchion = (perSide - 2) * PanelWidth * 0.5f;
        ring.Posts = toStanchion > 0f
            ? new[] { -toStanchion, toStanchion }
            : new float[1];

        return ring;
    }

    // The height the ring's stakes are set at: one within `reach` of as many of the ground
    // heights as possible, and of those the closest to `prefer`. `off` counts the heights
    // left out.
    internal static float BestLevel(IList<float> grounds, float prefer, float reach, out int off)
    {
        off = 0;
        int n = grounds.Count;
        // With no ground heights, the preferred height is returned and `off` stays 0.
        if (n == 0)
        {
            return prefer;
        }

        float[] ys = new float[n];
        grounds.CopyTo(ys, 0);
        System.Array.Sort(ys);

        int best = 0;
        float bestY = prefer;
        float bestMiss = float.MaxValue;
        int hi = 0;
        for (int lo = 0; lo < n; lo++)
        {
            if (hi < lo)
            {
                hi = lo;
            }
            // A two-pointer sweep over the sorted heights: every height from lo to hi lies within
            // 2·reach of ys[lo], so one level covers all of them.
            while (hi + 1 < n && ys[hi + 1] - ys[lo] <= 2f * reach)
            {
                hi++;
            }
            float top = ys[hi] - reach;
            float foot = ys[lo] + reach;
            // The level is clamped into [ys[hi] − reach, ys[lo] + reach], the band that reaches
            // every kept height, as near to `prefer` as it allows. Heights 0, 1 and 5 with reach 1
            // keep 0 and 1, and give a level of 1 for prefer 3.
            float y = prefer < top ? top : (prefer > foot ? foot : prefer);
            float miss = System.Math.Abs(y - prefer);
            int kept = hi - lo + 1;
            // More heights kept always wins. On a tie, only a strictly smaller miss replaces the
            // earlier choice.
            if (kept < best || (kept == best && miss >= bestMiss))
            {
                continue;
            }
            best = kept;
            bestY = y;
            bestMiss = miss;
        }

        off = n - best;
        return bestY;
    }

    // Out from a wall's middle, and along it.
    internal void Outward(int side, out float x, out float z)
    {
        // Max(1, Sides) guards an empty ring from dividing by zero.
        double middle = (2.0 * System.Math.PI) * side / System.Math.Max(1, Sides);
        x = (float)System.Math.Sin(middle);
        z = (float)System.Math.Cos(middle);
    }

    internal void Along(int side, out float x, out float z)
    {
        Outward(side, out float ox, out float oz);
        x = oz;
        z = -ox;
    }

    // Points from corner to corner around the ring, at most `step` apart, closed back on the
    // first one.
    internal void Line(float step, List<float> xs, List<float> zs)
    {
        xs.Clear();
        zs.Clear();
        int n = CornerX.Count;
        if (n == 0)
        {
            return;
        }

        for (int side = 0; side < n; side++)
        {
            // A wall runs from the previous corner to this one, because each corner is stored at
            // the end of its wall.
            float x0 = CornerX[(side + n - 1) % n];
            float z0 = CornerZ[(side + n - 1) % n];
            float dx = CornerX[side] - x0;
            float dz = CornerZ[side] - z0;
            // A step is never taken below 0.1, so a zero or negative `step` can't make endless
            // points.
            int steps = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Sqrt(dx * dx + dz * dz) / System.Math.Max(step, 0.1f)));
            for (int i = 0; i < steps; i++)
            {
                float t = i / (float)steps;
                xs.Add(x0 + (dx * t));
                zs.Add(z0 + (dz * t));
            }
        }
        // The first point is repeated so the line closes. With n corners, that is Σsteps + 1
        // points.
        xs.Add(xs[0]);
        zs.Add(zs[0]);
    }
}
