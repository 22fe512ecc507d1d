/*
 * Stores a road as a flat polyline in the XZ plane and answers geometry questions about it. Each
 * point also carries its running distance from the start, and most queries are built on that.
 * Curve builds a bowed line by sampling a quadratic curve densely and then resampling it at even
 * spacing. The distance and box queries let callers find which part of a road lies near a grid
 * cell. Post helpers place paired markers along the edges or around a ring. Static helpers shape a
 * height profile sampled along the road: smoothing, grade limiting, measuring and interpolation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// Three parallel lists hold one entry per point. Only Add grows them, and it grows all three
    /// together, so index i names the same point in each.
    /// </summary>
    internal sealed class RoadLine
    {
        private readonly List<float> _x = new List<float>();
        private readonly List<float> _z = new List<float>();
        /// <summary>
        /// Running length from the first point: 0 for point 0, then the previous value plus the
        /// straight distance to the previous point, so it never decreases.
        /// </summary>
        private readonly List<float> _along = new List<float>();

        internal int Count => _x.Count;

        /// <summary>
        /// Total length is the last running value; it is 0 for an empty or single-point line.
        /// </summary>
        internal float Length => _along.Count > 0 ? _along[_along.Count - 1] : 0f;

        internal float XAt(int i) => _x[i];

        internal float ZAt(int i) => _z[i];

        internal float AlongAt(int i) => _along[i];

        internal void Add(float x, float z)
        {
            // A repeated point adds a zero-length segment with the same running value as the point
            // before it; PostsAt and SegmentSq guard against such spans.
            float along = 0f;
            if (_x.Count > 0)
            {
                int last = _x.Count - 1;
                along = _along[last] + Distance(x, z, _x[last], _z[last]);
            }
            _x.Add(x);
            _z.Add(z);
            _along.Add(along);
        }

        /// <summary>
        /// A one-point line has Length 0, and the distance queries fall back to measuring from that
        /// point.
        /// </summary>
        internal static RoadLine Point(float x, float z)
        {
            RoadLine line = new RoadLine();
            line.Add(x, z);
            return line;
        }

        /// <summary>
        /// The sideways bow grows with the chord; for example, bend 1 on a 20 m chord gives 1 m. A
        /// negative bend bows to the other side.
        /// </summary>
        internal static float Sagitta(float bend, float chord) => bend * chord * 0.05f;

        /// <summary>
        /// The result runs from the start to the end point, bowed sideways by Sagitta, with points
        /// about step metres apart along the curve itself.
        /// </summary>
        internal static RoadLine Curve(float fromX, float fromZ, float toX, float toZ, float bend, float step)
        {
            RoadLine line = new RoadLine();
            float dx = toX - fromX;
            float dz = toZ - fromZ;
            float chord = (float)Math.Sqrt((double)(dx * dx + dz * dz));
            // Ends less than 1 cm apart give a single-point line holding only the start point,
            // which also avoids dividing by chord below.
            if (chord < 0.01f)
            {
                line.Add(fromX, fromZ);
                return line;
            }

            // The control point is pushed twice the sagitta sideways; a quadratic only reaches half of it.
            float sag = Sagitta(bend, chord);
            // (-dz, dx) / chord is the unit perpendicular to the chord; a positive sag moves the
            // control point towards it.
            float cx = (fromX + toX) * 0.5f - dz / chord * sag * 2f;
            float cz = (fromZ + toZ) * 0.5f + dx / chord * sag * 2f;

            // Flooring the spacing at 0.1 m keeps the sample counts below finite; a zero or
            // negative step would divide by zero.
            step = Math.Max(step, 0.1f);

            // Arc length is taken from the true curve, so `step` is really a spacing in metres.
            RoadLine draft = new RoadLine();
            // Four draft samples per step over an estimate of the curve length, never fewer than
            // 8. For example, chord 20, sag 1 and step 2 give ceil(22 / 2) = 11, so 44 periods and
            // 45 draft points.
            int periods = Math.Max(8, 4 * (int)Math.Ceiling((chord + 2f * Math.Abs(sag)) / step));
            for (int k = 0; k <= periods; k++)
            {
                float t = (float)k / periods;
                float mt = 1f - t;
                // Standard quadratic form: (1-t)² times the start, plus 2(1-t)t times the control
                // point, plus t² times the end.
                draft.Add(mt * mt * fromX + 2f * mt * t * cx + t * t * toX,
                          mt * mt * fromZ + 2f * mt * t * cz + t * t * toZ);
            }

            // The small epsilon stops an exact multiple from rounding up: a draft length of 20
            // with step 2 gives 10 pieces, not 11.
            int stations = Math.Max(1, (int)Math.Ceiling(draft.Length / step - 0.0001));
            // The spacing is shrunk to divide the length exactly, so it is never more than step:
            // 21 m with step 2 gives 11 pieces of about 1.91 m.
            float spacing = draft.Length / stations;
            int seg = 0;
            for (int k = 0; k < stations; k++)
            {
                // want only grows, so seg only moves forward and the whole walk over the draft is
                // linear. The walk stops at draft.Count - 2 so that seg + 1 stays in range.
                float want = k * spacing;
                while (seg < draft.Count - 2 && draft._along[seg + 1] < want) seg++;
                float span = draft._along[seg + 1] - draft._along[seg];
                // f is the fraction into the draft segment, clamped to 0..1; a zero-length draft
                // segment takes its start point.
                float f = span > 1e-6f ? Math.Max(0f, Math.Min(1f, (want - draft._along[seg]) / span)) : 0f;
                line.Add(draft._x[seg] + (draft._x[seg + 1] - draft._x[seg]) * f,
                         draft._z[seg] + (draft._z[seg + 1] - draft._z[seg]) * f);
            }
            // The loop emits stations 0 to stations - 1. The exact end point is then appended
            // rather than interpolated, so rounding in spacing never leaves the line short of the
            // target.
            line.Add(toX, toZ);
            return line;
        }

        internal void Bounds(out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // An empty line leaves min at float.MaxValue and max at float.MinValue, an inverted
            // box.
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            for (int i = 0; i < _x.Count; i++)
            {
                minX = Math.Min(minX, _x[i]); maxX = Math.Max(maxX, _x[i]);
                minZ = Math.Min(minZ, _z[i]); maxZ = Math.Max(maxZ, _z[i]);
            }
        }

        /// <summary>
        /// Shortest distance from the point to the segments joining points first through last.
        /// Squared distances are compared and only one square root is taken at the end.
        /// </summary>
        internal float DistanceTo(float x, float z, int first, int last)
        {
            if (_x.Count == 0) return float.MaxValue;
            first = Math.Max(0, first);
            last = Math.Min(_x.Count - 1, last);
            // If the clamped range holds one point or is inverted, only point first is measured.
            if (last <= first) return Distance(x, z, _x[first], _z[first]);
            float best = float.MaxValue;
            for (int k = first; k < last; k++)
            {
                float t;
                best = Math.Min(best, SegmentSq(x, z, k, out t));
            }
            return (float)Math.Sqrt(best);
        }

        // Position along the road: the nearest segment's index plus how far into it.
        internal float Nearest(float x, float z, List<int> segments, out float distance)
        {
            distance = float.MaxValue;
            if (_x.Count == 0) return 0f;
            if (_x.Count == 1) { distance = Distance(x, z, _x[0], _z[0]); return 0f; }

            float best = float.MaxValue;
            float along = 0f;
            // When segments is given, only those segment indices are searched, such as the list
            // SegmentsNear fills; null searches every segment.
            int count = segments != null ? segments.Count : _x.Count - 1;
            for (int n = 0; n < count; n++)
            {
                int k = segments != null ? segments[n] : n;
                float t;
                float sq = SegmentSq(x, z, k, out t);
                // Only a strictly smaller distance replaces best, so on a tie the earlier listed
                // segment wins. The result is a fractional index, not metres: 40% into segment 3
                // gives 3.4.
                if (sq >= best) continue;
                best = sq;
                along = k + t;
            }
            // An empty segments list leaves distance at float.MaxValue and returns 0.
            if (best < float.MaxValue) distance = (float)Math.Sqrt(best);
            return along;
        }

        // Segments that could come within `reach` of the given box.
        internal void SegmentsNear(float minX, float minZ, float maxX, float maxZ, float reach,
                                   List<int> into)
        {
            // Each segment's own bounding box is grown by reach and tested against the query box.
            // No segment within reach is missed, but a listed segment may still lie farther away
            // than reach.
            into.Clear();
            for (int i = 0; i < _x.Count - 1; i++)
            {
                float x0 = Math.Min(_x[i], _x[i + 1]) - reach, x1 = Math.Max(_x[i], _x[i + 1]) + reach;
                float z0 = Math.Min(_z[i], _z[i + 1]) - reach, z1 = Math.Max(_z[i], _z[i + 1]) + reach;
                if (x1 < minX || x0 > maxX || z1 < minZ || z0 > maxZ) continue;
                into.Add(i);
            }
        }

        // How close the polyline comes to the box: 0 if it crosses it.
        internal float DistanceToBox(float minX, float minZ, float maxX, float maxZ)
        {
            // A null list means every segment is checked.
            return DistanceToBox(minX, minZ, maxX, maxZ, null);
        }

        /// <summary>
        /// Six checks cover every case between a segment and a box that do not overlap: both ends
        /// against the box and all four corners against the segment.
        /// </summary>
        internal float DistanceToBox(float minX, float minZ, float maxX, float maxZ, List<int> segments)
        {
            if (_x.Count == 0) return float.MaxValue;
            if (_x.Count == 1) return PointToBox(_x[0], _z[0], minX, minZ, maxX, maxZ);
            float best = float.MaxValue;
            int count = segments != null ? segments.Count : _x.Count - 1;
            for (int n = 0; n < count; n++)
            {
                int i = segments != null ? segments[n] : n;
                // A segment that enters the box ends the search at once with 0.
                if (Crosses(_x[i], _z[i], _x[i + 1], _z[i + 1], minX, minZ, maxX, maxZ)) return 0f;
                best = Math.Min(best, PointToBox(_x[i], _z[i], minX, minZ, maxX, maxZ));
                best = Math.Min(best, PointToBox(_x[i + 1], _z[i + 1], minX, minZ, maxX, maxZ));
                float t;
                // The t out value is not needed for the corner checks.
                best = Math.Min(best, (float)Math.Sqrt(SegmentSq(minX, minZ, i, out t)));
                best = Math.Min(best, (float)Math.Sqrt(SegmentSq(maxX, minZ, i, out t)));
                best = Math.Min(best, (float)Math.Sqrt(SegmentSq(minX, maxZ, i, out t)));
                best = Math.Min(best, (float)Math.Sqrt(SegmentSq(maxX, maxZ, i, out t)));
            }
            return best;
        }

        // Widens the reach by half the longest sample spacing.
        internal float Cover(float reach)
        {
            float longest = 0f;
            // This is the longest gap between neighbouring points; for example, reach 2 with
            // points up to 3 m apart gives 3.5.
            for (int i = 1; i < _x.Count; i++) longest = Math.Max(longest, _along[i] - _along[i - 1]);
            return reach + longest * 0.5f;
        }

        /// <summary>
        /// A position plus the unit direction of the line at that place.
        /// </summary>
        internal struct Post
        {
            internal readonly float X, Z;

            // Along the path, so whatever is built here can be turned to follow it.
            internal readonly float AlongX, AlongZ;

            internal Post(float x, float z, float alongX, float alongZ)
            {
                X = x; Z = z; AlongX = alongX; AlongZ = alongZ;
            }
        }

        /// <summary>
        /// Places pairs of posts on both sides, with the stations centred so the leftover length is
        /// split evenly between the two ends. For example, length 23 with spacing 10 gives
        /// floor(2.3) + 1 = 3 stations, at 1.5, 11.5 and 21.5.
        /// </summary>
        internal List<Post> EdgePosts(float spacing, float offset)
        {
            List<Post> posts = new List<Post>();
            if (_x.Count < 2 || Length <= 0f) return posts;
            spacing = Math.Max(spacing, 0.5f);
            // The epsilon keeps an exact multiple: length 20 with spacing 10 gives 3 stations, at
            // 0, 10 and 20.
            int stations = (int)Math.Floor(Length / spacing + 0.0001) + 1;
            return PostsAt((Length - (stations - 1) * spacing) * 0.5f, stations, spacing, offset, posts);
        }

        // `first` metres along the line and every `spacing` from there, for as long as the road lasts;
        // `next` is where the next one is to be measured from, carried into the next stretch.
        internal List<Post> EdgePostsFrom(float first, float spacing, float offset, out float next)
        {
            List<Post> posts = new List<Post>();
            spacing = Math.Max(spacing, 0.5f);
            first = Math.Max(0f, first);
            // If the line ends before first, there are no posts and next carries the rest forward:
            // first 12 on an 8 m line gives next 4.
            if (_x.Count < 2 || Length <= 0f || first > Length) { next = first - Math.Max(0f, Length); return posts; }
            int stations = (int)Math.Floor((Length - first) / spacing + 0.0001) + 1;
            // For example, length 23, first 4 and spacing 10 give 2 stations, at 4 and 14; the
            // following station would fall at 24, so next = 1.
            next = first + stations * spacing - Length;
            return PostsAt(first, stations, spacing, offset, posts);
        }

        /// <summary>
        /// Walks the segments once, forward, as at grows. For each station it adds two posts offset
        /// sideways, first at (-nz, nx) times offset from the centre line and then mirrored. A
        /// station that falls past the end is clamped to the last point.
        /// </summary>
        private List<Post> PostsAt(float at, int stations, float spacing, float offset, List<Post> posts)
        {
            int seg = 0;
            for (int k = 0; k < stations; k++)
            {
                while (seg < _x.Count - 2 && (_along[seg + 1] < at || _along[seg + 1] - _along[seg] < 0.0001f)) seg++;
                float span = _along[seg + 1] - _along[seg];
                if (span >= 0.0001f)
                {
                    float f = Math.Max(0f, Math.Min(1f, (at - _along[seg]) / span));
                    float nx = (_x[seg + 1] - _x[seg]) / span;   // unit along the line
                    float nz = (_z[seg + 1] - _z[seg]) / span;
                    float cx = _x[seg] + (_x[seg + 1] - _x[seg]) * f;
                    float cz = _z[seg] + (_z[seg + 1] - _z[seg]) * f;
                    posts.Add(new Post(cx - nz * offset, cz + nx * offset, nx, nz));
                    posts.Add(new Post(cx + nz * offset, cz - nx * offset, nx, nz));
                }
                at += spacing;
            }
            return posts;
        }

        internal static List<Post> RingPosts(float centreX, float centreZ, float radius, float spacing)
        {
            List<Post> posts = new List<Post>();
            if (radius <= 0f) return posts;
            // The count is the circumference divided by the spacing, rounded, with at least 3
            // posts; radius 5 with spacing 10 gives 3.14, so 3 posts.
            int n = Math.Max(3, (int)Math.Round(2.0 * Math.PI * radius / Math.Max(spacing, 0.5f)));
            for (int k = 0; k < n; k++)
            {
                double angle = 2.0 * Math.PI * k / n;
                float x = (float)Math.Cos(angle), z = (float)Math.Sin(angle);
                // (-sin, cos) is the unit tangent in the direction of increasing angle.
                posts.Add(new Post(centreX + x * radius, centreZ + z * radius, -z, x));
            }
            return posts;
        }

        // Two passes of a moving mean, the window narrowing towards the ends.
        internal static float[] Smooth(IList<float> heights, int halfWindow)
        {
            int n = heights.Count;
            float[] smoothed = new float[n];
            for (int i = 0; i < n; i++) smoothed[i] = heights[i];
            // The input is never modified; fewer than 3 heights or a half window under 1 returns
            // an unchanged copy.
            if (n < 3 || halfWindow < 1) return smoothed;
            float[] source = new float[n];
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass reads only the previous pass's values, kept in source, so the order of
                // updates within a pass does not matter.
                Array.Copy(smoothed, source, n);
                for (int i = 0; i < n; i++)
                {
                    // The window shrinks to the distance from the nearer end, so both end values
                    // stay fixed. With halfWindow 2, i = 1 averages three values.
                    int r = Math.Min(halfWindow, Math.Min(i, n - 1 - i));
                    double sum = 0;
                    for (int k = i - r; k <= i + r; k++) sum += source[k];
                    smoothed[i] = (float)(sum / (2 * r + 1));
                }
            }
            return smoothed;
        }

        // Eases points steeper than the allowed grade towards their neighbours, never more than maxCut off the ground.
        internal static float[] HoldGrade(IList<float> heights, float step, float maxGrade, float maxCut)
        {
            int n = heights.Count;
            float[] profile = new float[n];
            for (int i = 0; i < n; i++) profile[i] = heights[i];
            if (n < 3 || step <= 0f || maxGrade <= 0f || maxCut <= 0f) return profile;
            // climb is the largest height change allowed between neighbours one step apart: grade
            // 0.1 with step 2 gives 0.2.
            float climb = maxGrade * step;
            // Relaxation passes alternate direction, up to 20 per point and at most 2000 in all,
            // and stop once no point moves by 0.0001.
            int laps = Math.Min(2000, 20 * n);
            for (int lap = 0; lap < laps; lap++)
            {
                float moved = 0f;
                bool forward = (lap & 1) == 0;
                for (int n2 = 1; n2 < n - 1; n2++)
                {
                    // The first and last points are never moved.
                    int i = forward ? n2 : n - 1 - n2;
                    float prev = profile[i - 1], next = profile[i + 1];
                    if (Math.Abs(profile[i] - prev) <= climb && Math.Abs(next - profile[i]) <= climb) continue;
                    // The target is the mean of the two neighbours, held within maxCut of the
                    // original height; for example, height 10, maxCut 1 and mean 12.5 give 11. A
                    // point held back this way can stay steeper than maxGrade, and Steepest
                    // measures what remains.
                    float target = Math.Max(heights[i] - maxCut, Math.Min(heights[i] + maxCut, (prev + next) * 0.5f));
                    moved = Math.Max(moved, Math.Abs(target - profile[i]));
                    profile[i] = target;
                }
                if (moved < 0.0001f) break;
            }
            return profile;
        }

        internal static float Steepest(IList<float> profile, float step)
        {
            // The result is the largest rise over run between neighbouring samples, or 0 for fewer
            // than two samples or a non-positive step.
            if (profile.Count < 2 || step <= 0f) return 0f;
            float worst = 0f;
            for (int i = 1; i < profile.Count; i++)
                worst = Math.Max(worst, Math.Abs(profile[i] - profile[i - 1]) / step);
            return worst;
        }

        /// <summary>
        /// Linear interpolation at a fractional index, clamped to the ends: 2.25 gives profile[2]
        /// plus a quarter of the way to profile[3]. This suits the k + t index that Nearest returns
        /// when the profile has one value per point.
        /// </summary>
        internal static float At(IList<float> profile, float index)
        {
            if (profile.Count == 0) return 0f;
            int last = profile.Count - 1;
            if (index <= 0f) return profile[0];
            if (index >= last) return profile[last];
            int i = (int)Math.Floor((double)index);
            return profile[i] + (profile[i + 1] - profile[i]) * (index - i);
        }

        /// <summary>
        /// Returns 1 at the centre and 0 at or beyond radius. The 0.1 power keeps the value near
        /// full until close to the edge: half the radius gives about 0.93, and 99% of it about
        /// 0.63.
        /// </summary>
        internal static float Falloff(float distance, float radius)
        {
            if (radius <= 0f) return 0f;
            float u = 1f - distance / radius;
            if (u <= 0f) return 0f;
            return (float)Math.Pow(Math.Min(u, 1f), 0.1);
        }

        private static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Squared distance to segment k, which joins points k and k + 1. t is the projection along
        /// it, clamped to 0..1; a segment shorter than 1e-4 counts as its start point. k must be
        /// below Count - 1.
        /// </summary>
        private float SegmentSq(float x, float z, int k, out float t)
        {
            float ax = _x[k], az = _z[k];
            float dx = _x[k + 1] - ax, dz = _z[k + 1] - az;
            float lenSq = dx * dx + dz * dz;
            t = 0f;
            if (lenSq > 1e-8f)
                t = Math.Max(0f, Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / lenSq));
            float ex = x - (ax + dx * t), ez = z - (az + dz * t);
            return ex * ex + ez * ez;
        }

        private static float PointToBox(float x, float z, float minX, float minZ, float maxX, float maxZ)
        {
            // Each axis gap is 0 when the point lies between the box edges, so a point inside
            // gives 0.
            float dx = Math.Max(Math.Max(minX - x, x - maxX), 0f);
            float dz = Math.Max(Math.Max(minZ - z, z - maxZ), 0f);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // Liang–Barsky: does the segment enter the box at all?
        private static bool Crosses(float ax, float az, float bx, float bz, float minX, float minZ, float maxX, float maxZ)
        {
            float t0 = 0f, t1 = 1f, dx = bx - ax, dz = bz - az;
            return Clip(-dx, ax - minX, ref t0, ref t1)
                && Clip(dx, maxX - ax, ref t0, ref t1)
                && Clip(-dz, az - minZ, ref t0, ref t1)
                && Clip(dz, maxZ - az, ref t0, ref t1);
        }

        private static bool Clip(float towards, float room, ref float enter, ref float leave)
        {
            // A segment parallel to this edge overlaps only if its start is on the inner side;
            // touching the edge counts.
            if (Math.Abs(towards) < 1e-9f) return room >= 0f;
            float t = room / towards;
            // A negative towards means the segment is heading into this edge's side, so t can only
            // raise enter; otherwise t can only lower leave. If enter passes leave, the segment
            // misses the box.
            if (towards < 0f)
            {
                if (t > leave) return false;
                if (t > enter) enter = t;
            }
            else
            {
                if (t < enter) return false;
                if (t < leave) leave = t;
            }
            return true;
        }
    }
}
