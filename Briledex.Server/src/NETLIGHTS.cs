using System;
using System.Collections.Generic;

namespace Briledex.Server
{
    /// <summary>
    /// Lamps and the ground laid under them — roads and the paving around one — kept by where they stand, to be found in a few squares no matter how many pieces players have put up. Generic over what a lamp is known by.
    /// </summary>
    internal sealed class NetLights<TKey>
    {
        /// <summary>One cell of the index, in metres.</summary>
        private const float Cell = 32f;

        /// <summary>How far beyond a paving's width a point may lie and still count as on it.</summary>
        internal const float MostSlack = 1f;

        /// <summary>The stretches of road and paving laid by net pieces — each held by its ends and its half-width.</summary>
        private readonly List<Paving> _pavings = new List<Paving>();

        /// <summary>The pavings by the squares they cross, so a point is checked only against the pavings near it.</summary>
        private readonly Dictionary<long, List<int>> _pavingCells = new Dictionary<long, List<int>>();

        /// <summary>The lamps themselves, by their place in the list.</summary>
        private readonly List<Lamp> _lamps = new List<Lamp>();

        /// <summary>The lamps by the square they stand in.</summary>
        private readonly Dictionary<long, List<int>> _lampCells = new Dictionary<long, List<int>>();

        /// <summary>How many lamps are still standing.</summary>
        internal int Standing { get; private set; }

        /// <summary>Lays down a road from one centreline, or a patch of ground around a single point when the piece saved no route.</summary>
        internal void AddRoad(int piece, IList<float> xs, IList<float> zs, float half)
        {
            // Mismatched lists are cut to the shorter one, so a trailing unpaired coordinate is
            // ignored.
            int count = Math.Min(xs.Count, zs.Count);
            if (count == 0) return;
            // A route of one point becomes a disc rather than a segment of zero length.
            if (count == 1) { AddDisc(piece, xs[0], zs[0], half); return; }
            for (int i = 0; i + 1 < count; i++)
                AddPaving(piece, xs[i], zs[i], xs[i + 1], zs[i + 1], half);
        }

        /// <summary>Lays down a patch of ground around one point.</summary>
        internal void AddDisc(int piece, float x, float z, float radius)
        {
            AddPaving(piece, x, z, x, z, radius);
        }

        /// <summary>Remembers one lamp and the place it stands, known to the caller by <c>TKey</c>.</summary>
        internal void AddLamp(int piece, bool road, float x, float z, TKey key)
        {
            int id = _lamps.Count;
            _lamps.Add(new Lamp { Piece = piece, Road = road, X = x, Z = z, Key = key });
            Into(_lampCells, KeyOf(CellOf(x), CellOf(z)), id);
            // Standing counts lamps not yet taken; lamps are never removed from the list, only
            // marked Gone, so ids stay valid.
            Standing++;
        }

        /// <summary>Whether a point lies on paving laid by a piece other than this one, within the paving's width and the given slack.</summary>
        internal bool OnPaving(int piece, float x, float z, float slack)
        {
            // Slack is held between 0 and MostSlack, because pavings were filed in cells only out
            // to half plus MostSlack, and a wider reach could miss them.
            slack = Math.Max(0f, Math.Min(slack, MostSlack));
            List<int> near;
            // Only the point's own cell is read; every paving that could reach the point within
            // MostSlack was filed in that cell when it was added.
            if (!_pavingCells.TryGetValue(KeyOf(CellOf(x), CellOf(z)), out near)) return false;
            foreach (int id in near)
            {
                Paving paving = _pavings[id];
                // A piece's own paving never counts, so a piece does not find itself on its own
                // road.
                if (paving.Piece == piece) continue;
                float reach = paving.Half + slack;
                // The distances are compared squared, which avoids taking square roots.
                if (SegmentSq(x, z, paving.Ax, paving.Az, paving.Bx, paving.Bz) < reach * reach)
                    return true;
            }
            return false;
        }

        /// <summary>Whether a standing lamp of a piece other than this one stands within <paramref name="reach"/> of the point.</summary>
        internal bool NearLamp(int piece, float x, float z, float reach)
        {
            // The cells scanned cover the square of side 2·reach around the point, e.g. reach 40
            // at x 10 gives cells -1 to 1.
            int from = CellOf(x - reach), to = CellOf(x + reach);
            int low = CellOf(z - reach), high = CellOf(z + reach);
            for (int cz = low; cz <= high; cz++)
                for (int cx = from; cx <= to; cx++)
                {
                    List<int> near;
                    if (!_lampCells.TryGetValue(KeyOf(cx, cz), out near)) continue;
                    foreach (int id in near)
                    {
                        Lamp lamp = _lamps[id];
                        if (lamp.Gone || lamp.Piece == piece) continue;
                        float dx = lamp.X - x, dz = lamp.Z - z;
                        if (dx * dx + dz * dz < reach * reach) return true;
                    }
                }
            return false;
        }

        /// <summary>Takes from the index every lamp of another piece standing within <paramref name="reach"/> of a piece's route — all of them when <paramref name="roadsOnly"/> is false, otherwise the roads alone — and hands back the key of each that was still standing.</summary>
        internal List<TKey> Take(int piece, IList<float> xs, IList<float> zs, float reach, bool roadsOnly)
        {
            List<TKey> keys = new List<TKey>();
            int count = Math.Min(xs.Count, zs.Count);
            for (int i = 0; i < count; i++)
            {
                float x2 = i + 1 < count ? xs[i + 1] : xs[i];
                float z2 = i + 1 < count ? zs[i + 1] : zs[i];
                // A route of one point is checked as a single point; for longer routes the last
                // point only closes the previous segment and is not checked again.
                if (i + 1 >= count && count > 1) break;
                int from = CellOf(Math.Min(xs[i], x2) - reach), to = CellOf(Math.Max(xs[i], x2) + reach);
                int low = CellOf(Math.Min(zs[i], z2) - reach), high = CellOf(Math.Max(zs[i], z2) + reach);
                for (int cz = low; cz <= high; cz++)
                    for (int cx = from; cx <= to; cx++)
                    {
                        List<int> near;
                        if (!_lampCells.TryGetValue(KeyOf(cx, cz), out near)) continue;
                        foreach (int id in near)
                        {
                            Lamp lamp = _lamps[id];
                            if (lamp.Gone || lamp.Piece == piece) continue;
                            if (roadsOnly && !lamp.Road) continue;
                            if (SegmentSq(lamp.X, lamp.Z, xs[i], zs[i], x2, z2) >= reach * reach) continue;
                            // Lamps are marked Gone rather than removed, so a lamp is taken at
                            // most once even when two segments' boxes overlap.
                            lamp.Gone = true;
                            Standing--;
                            keys.Add(lamp.Key);
                        }
                    }
            }
            return keys;
        }

        /// <summary>Lays down one stretch of ground and puts its squares in mind of it.</summary>
        private void AddPaving(int piece, float ax, float az, float bx, float bz, float half)
        {
            int id = _pavings.Count;
            _pavings.Add(new Paving { Piece = piece, Ax = ax, Az = az, Bx = bx, Bz = bz, Half = half });
            float reach = half + MostSlack;
            // The box is widened by MostSlack so that OnPaving, which looks in a single cell,
            // still finds every paving within reach.
            int from = CellOf(Math.Min(ax, bx) - reach), to = CellOf(Math.Max(ax, bx) + reach);
            int low = CellOf(Math.Min(az, bz) - reach), high = CellOf(Math.Max(az, bz) + reach);
            for (int cz = low; cz <= high; cz++)
                for (int cx = from; cx <= to; cx++)
                    Into(_pavingCells, KeyOf(cx, cz), id);
        }

        /// <summary>A lamp on the ground and the place it keeps while it stands.</summary>
        private sealed class Lamp
        {
            internal int Piece;
            internal bool Road;
            internal float X, Z;
            internal TKey Key;
            internal bool Gone;
        }

        /// <summary>One stretch of road or paving, from one end to the other, and its half-width.</summary>
        private struct Paving
        {
            internal int Piece;
            internal float Ax, Az;
            internal float Bx, Bz;
            internal float Half;
        }

        private static void Into(Dictionary<long, List<int>> cells, long key, int index)
        {
            List<int> list;
            if (!cells.TryGetValue(key, out list)) { list = new List<int>(); cells[key] = list; }
            list.Add(index);
        }

        private static int CellOf(float value) { return (int)Math.Floor(value / Cell); }

        /// <summary>
        /// Two 32-bit cell numbers are packed into one key; the uint cast keeps a negative cz from
        /// filling the upper half with sign bits.
        /// </summary>
        private static long KeyOf(int cx, int cz) { return ((long)cx << 32) | (uint)cz; }

        private static float SegmentSq(float x, float z, float ax, float az, float bx, float bz)
        {
            float sx = bx - ax, sz = bz - az;
            float length = sx * sx + sz * sz;
            // Along is the projection onto the segment held between 0 and 1, so ends are measured
            // to the nearest endpoint; a segment of near-zero length is treated as its start
            // point.
            float along = length > 1e-8f ? Math.Max(0f, Math.Min(1f, ((x - ax) * sx + (z - az) * sz) / length)) : 0f;
            float dx = x - (ax + sx * along), dz = z - (az + sz * along);
            return dx * dx + dz * dz;
        }
    }
}
