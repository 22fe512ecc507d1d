using System;
using System.Collections.Generic;
using Briledex.Core.Terrain;

namespace Briledex.Server
{
    /// <summary>
    /// The road net's arithmetic: the tree over the marks and the links added to it, the priced
    /// field and the cheapest way over it, the shaping of a found way, and the order of laying.
    /// </summary>
    internal static class RoadNetPlan
    {
        // A point on the ground in x and z.
        internal struct Spot
        {
            internal readonly float X, Z;

            internal Spot(float x, float z)
            {
                X = x;
                Z = z;
            }

            internal float To(Spot other) => MathF.Sqrt((X - other.X) * (X - other.X) + (Z - other.Z) * (Z - other.Z));
        }

        // A road between two marks, by their indices.
        internal struct Link
        {
            internal readonly int A, B;

            internal Link(int a, int b)
            {
                A = a;
                B = b;
            }
        }

        // One piece of the laying: a mark's circle (Mark) or a link's road (Edge); the other is -1.
        internal struct Stage
        {
            internal int Mark, Edge;
        }

        // The land's price per metre, cell by cell; float.MaxValue is shut ground.
        internal sealed class Field
        {
            internal readonly int Wide, High;
            internal readonly float Step;
            internal readonly float[] Cost;
            private readonly float _west, _south;

            internal Field(int wide, int high, float step, float west, float south)
            {
                Wide = wide;
                High = high;
                Step = step;
                _west = west;
                _south = south;
                Cost = new float[wide * high];
            }

            internal int At(int column, int row) => row * Wide + column;

            internal bool Inside(int column, int row) => column >= 0 && row >= 0 && column < Wide && row < High;

            internal Spot Middle(int column, int row) =>
                new Spot(_west + (column + 0.5f) * Step, _south + (row + 0.5f) * Step);

            // The cell under a point; the indices are set even off the field, for the caller's loops.
            internal bool Cell(float x, float z, out int column, out int row)
            {
                column = (int)MathF.Floor((x - _west) / Step);
                row = (int)MathF.Floor((z - _south) / Step);
                return Inside(column, row);
            }

            // Lays a cost on the cells whose middles are within radius. Shut cells take it only when
            // over is set, so a road's own paint never opens water or a ward.
            internal void Disc(float x, float z, float radius, float cost, bool over)
            {
                Cell(x, z, out var column, out var row);
                var spread = (int)MathF.Ceiling(radius / Step) + 1;
                for (var up = row - spread; up <= row + spread; up++)
                {
                    for (var across = column - spread; across <= column + spread; across++)
                    {
                        if (!Inside(across, up)) { continue; }

                        var middle = Middle(across, up);
                        var deltaX = middle.X - x;
                        var deltaZ = middle.Z - z;
                        // The centre's own cell always, so a road narrower than a cell still marks
                        // every cell it runs through.
                        if ((across != column || up != row) && deltaX * deltaX + deltaZ * deltaZ > radius * radius) { continue; }

                        var cell = At(across, up);
                        if (over || Cost[cell] < float.MaxValue) { Cost[cell] = cost; }
                    }
                }
            }
        }

        // What a search found: the way over the cells' middles, or why there is none.
        internal sealed class Way
        {
            internal bool Found;
            // Cells settled; 0 when an end itself is shut or off the field.
            internal int Reached;
            internal List<Spot> Path = new List<Spot>();
            internal string Why;
            internal float Metres;
            internal float Cost;
        }

        // A* over the field, eight ways from each cell. A step costs its length times the mean price
        // of the two cells, so the search reads the field as it stands at each Find.
        internal sealed class Search
        {
            private readonly Field _field;
            private readonly float[] _spent;
            private readonly int[] _from;
            private readonly bool[] _done;

            internal Search(Field field)
            {
                _field = field;
                _spent = new float[field.Cost.Length];
                _from = new int[field.Cost.Length];
                _done = new bool[field.Cost.Length];
            }

            internal Way Find(Spot start, Spot finish)
            {
                var way = new Way();
                var field = _field;
                var cost = field.Cost;
                if (!field.Cell(start.X, start.Z, out var startX, out var startY) ||
                    !field.Cell(finish.X, finish.Z, out var endX, out var endY))
                {
                    way.Why = "an end lies off the field";
                    return way;
                }

                var first = field.At(startX, startY);
                var last = field.At(endX, endY);
                if (cost[first] == float.MaxValue || cost[last] == float.MaxValue)
                {
                    way.Why = "an end stands on shut ground";
                    return way;
                }

                // The cheapest cell times the straight distance never overestimates, so the way is
                // the cheapest one.
                var lowest = float.MaxValue;
                foreach (var price in cost) { lowest = MathF.Min(lowest, price); }

                Array.Fill(_spent, float.MaxValue);
                Array.Clear(_done, 0, _done.Length);
                var end = field.Middle(endX, endY);
                var open = new SortedSet<(float, int)>();
                _spent[first] = 0f;
                open.Add((0f, first));
                while (open.Count > 0 && !_done[last])
                {
                    var top = open.Min;
                    open.Remove(top);
                    var cell = top.Item2;
                    if (_done[cell]) { continue; }

                    _done[cell] = true;
                    way.Reached++;
                    int x = cell % field.Wide, y = cell / field.Wide;
                    for (var deltaY = -1; deltaY <= 1; deltaY++)
                    {
                        for (var deltaX = -1; deltaX <= 1; deltaX++)
                        {
                            if (!field.Inside(x + deltaX, y + deltaY)) { continue; }

                            var next = field.At(x + deltaX, y + deltaY);
                            if (_done[next] || cost[next] == float.MaxValue) { continue; }

                            var slant = deltaX != 0 && deltaY != 0;
                            // A diagonal passes only between two open cells, so no way slips
                            // between two shut corners.
                            if (slant && (cost[field.At(x + deltaX, y)] == float.MaxValue ||
                                cost[field.At(x, y + deltaY)] == float.MaxValue)) { continue; }

                            var spent = _spent[cell] + (slant ? 1.4142136f : 1f) * field.Step * (cost[cell] + cost[next]) * 0.5f;
                            if (spent >= _spent[next]) { continue; }

                            _spent[next] = spent;
                            _from[next] = cell;
                            open.Add((spent + lowest * field.Middle(x + deltaX, y + deltaY).To(end), next));
                        }
                    }
                }

                if (!_done[last])
                {
                    way.Why = "no way over the land from " + way.Reached + " cells reached";
                    return way;
                }

                for (var cell = last; ; cell = _from[cell])
                {
                    way.Path.Add(field.Middle(cell % field.Wide, cell / field.Wide));
                    if (cell == first) { break; }
                }

                way.Path.Reverse();
                for (var index = 1; index < way.Path.Count; index++) { way.Metres += way.Path[index - 1].To(way.Path[index]); }

                way.Found = true;
                way.Cost = _spent[last];
                return way;
            }
        }

        // The shortest spanning tree over the spots (Prim's, every pair a candidate).
        internal static List<Link> Tree(List<Spot> spots)
        {
            var links = new List<Link>();
            var count = spots.Count;
            var nearest = new float[count];
            var by = new int[count];
            var joined = new bool[count];
            Array.Fill(nearest, float.MaxValue);
            var last = 0;
            for (var added = 1; added < count; added++)
            {
                joined[last] = true;
                var next = -1;
                for (var index = 0; index < count; index++)
                {
                    if (joined[index]) { continue; }

                    var distance = spots[index].To(spots[last]);
                    if (distance < nearest[index]) { nearest[index] = distance; by[index] = last; }
                    if (next < 0 || nearest[index] < nearest[next]) { next = index; }
                }

                links.Add(new Link(by[next], next));
                last = next;
            }

            return links;
        }

        // Roads from the hub to its nearest outward marks, as many as given, each one the links
        // do not already hold. No hub (-1), no roads.
        internal static void SpawnLinks(int hub, List<int> outward, List<Spot> spots, List<Link> links, int count)
        {
            if (hub < 0) { return; }

            var near = new List<int>(outward);
            near.Sort((a, b) => spots[hub].To(spots[a]).CompareTo(spots[hub].To(spots[b])));
            for (var index = 0; index < near.Count && index < count; index++)
            {
                if (!links.Exists(link => link.A == hub && link.B == near[index] || link.B == hub && link.A == near[index]))
                {
                    links.Add(new Link(hub, near[index]));
                }
            }
        }

        // Adds, best first, up to most links between spots whose way over the net is at least times
        // their straight distance and longer by at least saves metres; returns how many.
        internal static int Shortcuts(List<Spot> spots, List<Link> links, float times, float saves, int most)
        {
            var count = spots.Count;
            var far = new float[count, count];
            for (var a = 0; a < count; a++)
            {
                for (var b = 0; b < count; b++) { far[a, b] = a == b ? 0f : float.PositiveInfinity; }
            }

            foreach (var link in links)
            {
                far[link.A, link.B] = far[link.B, link.A] = MathF.Min(far[link.A, link.B], spots[link.A].To(spots[link.B]));
            }

            // Floyd–Warshall once; each short cut after it mends the table in one sweep.
            for (var via = 0; via < count; via++)
            {
                for (var a = 0; a < count; a++)
                {
                    for (var b = 0; b < count; b++) { far[a, b] = MathF.Min(far[a, b], far[a, via] + far[via, b]); }
                }
            }

            var added = 0;
            for (; added < most; added++)
            {
                int bestA = -1, bestB = -1;
                var best = 0f;
                for (var a = 0; a < count; a++)
                {
                    for (var b = a + 1; b < count; b++)
                    {
                        var straight = spots[a].To(spots[b]);
                        var saved = far[a, b] - straight;
                        if (far[a, b] >= times * straight && saved >= saves && saved > best) { best = saved; bestA = a; bestB = b; }
                    }
                }

                if (bestA < 0) { break; }

                links.Add(new Link(bestA, bestB));
                var length = spots[bestA].To(spots[bestB]);
                for (var a = 0; a < count; a++)
                {
                    for (var b = 0; b < count; b++)
                    {
                        far[a, b] = MathF.Min(far[a, b], MathF.Min(far[a, bestA] + length + far[bestB, b], far[a, bestB] + length + far[bestA, b]));
                    }
                }
            }

            return added;
        }

        // The first spot outside the starting circle and the last outside the ending one (a radius
        // of 0 keeps that end); false when no spot lies between the two rims.
        internal static bool Span(List<float> x, List<float> z, float fromX, float fromZ, float fromRadius,
            float toX, float toZ, float toRadius, out int first, out int last)
        {
            first = 0;
            last = x.Count - 1;
            while (first <= last && new Spot(x[first], z[first]).To(new Spot(fromX, fromZ)) < fromRadius) { first++; }
            while (last >= first && new Spot(x[last], z[last]).To(new Spot(toX, toZ)) < toRadius) { last--; }
            return first < last;
        }

        // Douglas–Peucker: the spots the line cannot lose without straying more than tolerance.
        internal static List<Spot> Simplify(List<Spot> path, float tolerance)
        {
            var keep = new bool[path.Count];
            keep[0] = keep[path.Count - 1] = true;
            Keep(path, 0, path.Count - 1, tolerance, keep);
            var kept = new List<Spot>();
            for (var index = 0; index < path.Count; index++)
            {
                if (keep[index]) { kept.Add(path[index]); }
            }

            return kept;
        }

        private static void Keep(List<Spot> path, int first, int last, float tolerance, bool[] keep)
        {
            var chord = RoadLine.Point(path[first].X, path[first].Z);
            chord.Add(path[last].X, path[last].Z);
            var worst = tolerance;
            var at = -1;
            for (var index = first + 1; index < last; index++)
            {
                var off = chord.DistanceTo(path[index].X, path[index].Z, 0, 1);
                if (off > worst) { worst = off; at = index; }
            }

            if (at < 0) { return; }

            keep[at] = true;
            Keep(path, first, at, tolerance, keep);
            Keep(path, at, last, tolerance, keep);
        }

        // The line resampled at most step apart, keeping every corner.
        internal static List<Spot> Walk(List<Spot> path, float step)
        {
            var walked = new List<Spot> { path[0] };
            for (var index = 1; index < path.Count; index++)
            {
                var line = RoadLine.Curve(path[index - 1].X, path[index - 1].Z, path[index].X, path[index].Z, 0f, step);
                // Each stretch begins where the last one ended, so its first point is already in.
                for (var point = 1; point < line.Count; point++) { walked.Add(new Spot(line.XAt(point), line.ZAt(point))); }
            }

            return walked;
        }

        // Rounds the line's corners: each inner spot pulled towards its neighbours' midpoint, passes
        // times, but never onto shut ground; the ends stay.
        internal static List<Spot> Ease(Field field, List<Spot> path, int passes, float pull)
        {
            for (var pass = 0; pass < passes; pass++)
            {
                for (var index = 1; index < path.Count - 1; index++)
                {
                    var x = path[index].X + ((path[index - 1].X + path[index + 1].X) * 0.5f - path[index].X) * pull;
                    var z = path[index].Z + ((path[index - 1].Z + path[index + 1].Z) * 0.5f - path[index].Z) * pull;
                    if (field.Cell(x, z, out var column, out var row) && field.Cost[field.At(column, row)] < float.MaxValue)
                    {
                        path[index] = new Spot(x, z);
                    }
                }
            }

            return path;
        }

        // The mean over the square reach cells to each side, cut at the grid's edges; rows, then
        // columns, which for a cut square gives the same mean.
        internal static float[] Blur(float[] values, int wide, int high, int reach)
        {
            var rows = new float[values.Length];
            var blurred = new float[values.Length];
            for (var row = 0; row < high; row++)
            {
                for (var column = 0; column < wide; column++) { rows[row * wide + column] = Mean(values, row * wide, 1, column, wide, reach); }
            }

            for (var row = 0; row < high; row++)
            {
                for (var column = 0; column < wide; column++) { blurred[row * wide + column] = Mean(rows, column, wide, row, high, reach); }
            }

            return blurred;
        }

        private static float Mean(float[] values, int origin, int stride, int at, int count, int reach)
        {
            var first = Math.Max(0, at - reach);
            var last = Math.Min(count - 1, at + reach);
            var sum = 0f;
            for (var index = first; index <= last; index++) { sum += values[origin + index * stride]; }

            return sum / (last - first + 1);
        }

        // The laying grows from the hub along the links: the next mark is the one the net reaches
        // soonest, those first names ahead of the rest, its circle laid before the roads joining it
        // to marks already in. So every road comes after both its circles, and a net stopped early
        // is still one piece.
        internal static List<Stage> Order(List<Spot> spots, List<Link> links, int hub, Func<int, bool> first)
        {
            var order = new List<Stage>();
            var far = new float[spots.Count];
            var reached = new bool[spots.Count];
            Array.Fill(far, float.PositiveInfinity);
            far[hub] = 0f;
            while (true)
            {
                var next = -1;
                for (var index = 0; index < spots.Count; index++)
                {
                    if (reached[index] || far[index] == float.PositiveInfinity) { continue; }

                    if (next < 0 || (first(index) != first(next) ? first(index) : far[index] < far[next])) { next = index; }
                }

                if (next < 0) { return order; }

                reached[next] = true;
                order.Add(new Stage { Mark = next, Edge = -1 });
                for (var edge = 0; edge < links.Count; edge++)
                {
                    var other = links[edge].A == next ? links[edge].B : links[edge].B == next ? links[edge].A : -1;
                    if (other < 0) { continue; }

                    if (reached[other]) { order.Add(new Stage { Mark = -1, Edge = edge }); }
                    else { far[other] = MathF.Min(far[other], far[next] + spots[next].To(spots[other])); }
                }
            }
        }
    }
}
