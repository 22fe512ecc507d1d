using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Briledex.Core.Builds;

namespace Briledex.Players.Building;

/// <summary>A template: the pieces of one build, each with the prefab it was placed with and where it sits.</summary>
internal static class Blueprint
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Matched as substrings ignoring case, so any prefab name containing one of these counts as a
    /// leg.
    /// </summary>
    private static readonly string[] Legs = { "pole", "pillar", "column", "stake" };

    private const float YawGrid = 22.5f; // pieces sit on 22.5 degree steps
    private const float Grid = 0.5f; // every axis is a multiple of 0.5 m
    /// <summary>
    /// Values within 0.02 of a grid line are snapped; anything further is left as it is.
    /// </summary>
    private const float Tolerance = 0.02f;

    /// <summary>
    /// Cap on how far GroundRise lifts a template, in metres.
    /// </summary>
    internal const float MostRise = 1f;

    /// <summary>Writes a template as text: header lines, then one line per part.</summary>
    internal static string Write(IList<Part> parts, string name, string category, string author)
    {
        var text = new StringBuilder();
        text.Append("# briledex template\n");
        text.Append("#name ").Append(BuildText.OneLine(name, "Без имени")).Append('\n');
        text.Append("#category ").Append(BuildText.OneLine(category, "Разное")).Append('\n');
        var who = BuildText.OneLine(author, "");
        // The author line is written only when there is one.
        if (who.Length > 0) text.Append("#author ").Append(who).Append('\n');
        text.Append("# prefab;posX;posY;posZ;rotX;rotY;rotZ;rotW\n");
        foreach (var part in parts)
        {
            text.Append(part.Prefab).Append(';')
                .Append(Number(part.X)).Append(';').Append(Number(part.Y)).Append(';').Append(Number(part.Z)).Append(';')
                .Append(Number(part.Qx)).Append(';').Append(Number(part.Qy)).Append(';').Append(Number(part.Qz))
                .Append(';').Append(Number(part.Qw));
            // An empty ninth field is left off entirely, giving eight fields, which Read also
            // accepts.
            var ninth = BuildText.Ninth(part.Extra, part.Marks);
            if (ninth.Length > 0) text.Append(';').Append(ninth);
            text.Append('\n');
        }

        return text.ToString();
    }

    /// <summary>
    /// Round-trip format with the invariant culture, so floats read back exactly and never with a
    /// comma decimal.
    /// </summary>
    private static string Number(float value) => value.ToString("R", Invariant);

    /// <summary>
    ///     Reads a template. Lines it cannot read are skipped, not fatal, and counted.
    /// </summary>
    internal static List<Part> Read(string text, out Dictionary<string, string> headers, out int skipped)
    {
        headers = new Dictionary<string, string>();
        skipped = 0;
        var parts = new List<Part>();
        // Null text reads as no parts; \r is trimmed per line so CRLF files parse too.
        var lines = (text ?? "").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            // Any line starting with # is a header or comment, never a part.
            if (line[0] == '#')
            {
                BuildText.Header(line, headers);
                continue;
            }

            var part = ParseLine(line);
            if (part == null)
                skipped++;
            else
                parts.Add(part);
        }

        // Parts come back lowest first, not in file order.
        return BottomFirst(parts);
    }

    /// <summary>
    ///     Lowest pieces first.
    ///     The sort is stable, so rows that share a height keep their order in the file.
    /// </summary>
    internal static List<Part> BottomFirst(IEnumerable<Part> parts)
    {
        // The index tiebreak keeps rows of equal height in their file order.
        return parts.Select((part, index) => new { part, index }).OrderBy(x => x.part.Y).ThenBy(x => x.index)
            .Select(x => x.part).ToList();
    }

    /// <summary>How far the sheet would have to come up so that nothing on it sits below grade.</summary>
    internal static float GroundRise(IList<Part> parts)
    {
        var lowest = float.MaxValue;
        foreach (var part in parts)
            if (part.Y < lowest && !IsLeg(part.Prefab))
                lowest = part.Y;
        // Pieces less than 0.1 below grade, or an empty list, need no rise.
        if (lowest > -LeastRise) return 0f;
        // The lowest piece at -0.4 gives 0.4; anything deeper than -1 is still capped at 1.
        return Math.Min(MostRise, -lowest);
    }

    private const float LeastRise = 0.1f;

    /// <summary>
    ///     A post planted in the ground, matched by name only.
    /// </summary>
    internal static bool IsLeg(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return false;
        return Legs.Any(leg => prefab.IndexOf(leg, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Returns copies; the input parts are left untouched.
    /// </summary>
    internal static List<Part> Raised(IList<Part> parts, float rise)
    {
        var raised = new List<Part>(parts.Count);
        foreach (var part in parts)
            raised.Add(new Part
            {
                Prefab = part.Prefab,
                X = part.X,
                Y = part.Y + rise,
                Z = part.Z,
                Qx = part.Qx,
                Qy = part.Qy,
                Qz = part.Qz,
                Qw = part.Qw,
                Extra = part.Extra,
                Marks = part.Marks,
                Skip = part.Skip
            });
        return raised;
    }

    private static Part ParseLine(string line)
    {
        var f = line.Split(';');
        // Exactly eight or nine fields; anything else, including a prefab with a ';' in it, is
        // skipped.
        if (f.Length != 8 && f.Length != 9) return null;
        if (f[0].Length == 0) return null;
        var v = new float[7];
        for (var i = 0; i < 7; i++)
            if (!float.TryParse(f[i + 1], NumberStyles.Float, Invariant, out v[i]))
                return null;
        return new Part
        {
            Prefab = f[0],
            X = v[0],
            Y = v[1],
            Z = v[2],
            Qx = v[3],
            Qy = v[4],
            Qz = v[5],
            Qw = v[6],
            Extra = f.Length == 9 ? BuildText.ContentsOf(f[8]) : null,
            Marks = f.Length == 9 ? BuildText.MarksOf(f[8]) : null
        };
    }

    /// <summary>
    ///     Straightens a template: finds the heading that puts every yaw as close to the 22.5 degree grid as the
    ///     whole set allows, turns the build back by it, puts positions back on the half metre grid and centres the
    ///     span on the origin. Every piece is left turned about the y axis only.
    /// </summary>
    internal static List<Part> Align(IList<Part> parts, out string report)
    {
        var yaws = new float[parts.Count];
        for (var i = 0; i < parts.Count; i++) yaws[i] = YawOf(parts[i].Qy, parts[i].Qw);
        // The search runs 11.25 degrees either way, half of the 22.5 step, which covers every
        // distinct heading.
        var turn = BestBaseYaw(yaws, YawGrid, 11.25f);

        var worst = 0f;
        foreach (var yaw in yaws) worst = Math.Max(worst, OffGrid(yaw, turn, YawGrid));

        var xs = new float[parts.Count];
        var ys = new float[parts.Count];
        var zs = new float[parts.Count];
        for (var i = 0; i < parts.Count; i++)
        {
            // Positions are turned back by the same heading so they line up with the grid axes.
            RotateXZ(parts[i].X, parts[i].Z, -turn, out xs[i], out var z);
            zs[i] = z;
            ys[i] = parts[i].Y;
        }

        // Each axis is slid by the offset that puts the most of it back on the grid.
        var shiftX = BestGridShift(xs, Grid);
        var shiftY = BestGridShift(ys, Grid);
        var shiftZ = BestGridShift(zs, Grid);
        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minZ = float.MaxValue;
        var maxZ = float.MinValue;
        for (var i = 0; i < parts.Count; i++)
        {
            xs[i] = OnGrid(xs[i] + shiftX);
            ys[i] = OnGrid(ys[i] + shiftY);
            zs[i] = OnGrid(zs[i] + shiftZ);
            minX = Math.Min(minX, xs[i]);
            maxX = Math.Max(maxX, xs[i]);
            minZ = Math.Min(minZ, zs[i]);
            maxZ = Math.Max(maxZ, zs[i]);
        }

        // The middle of the span, on the grid, becomes the origin.
        var cx = parts.Count == 0 ? 0f : (float)Math.Round((minX + maxX) * 0.5f / Grid) * Grid;
        var cz = parts.Count == 0 ? 0f : (float)Math.Round((minZ + maxZ) * 0.5f / Grid) * Grid;

        var fixedParts = new List<Part>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            // Divided by 360, not 180, because a quaternion about y uses half the angle.
            var angle = SnapYaw(yaws[i], turn, YawGrid) * Math.PI / 360.0;
            fixedParts.Add(new Part
            {
                Prefab = parts[i].Prefab,
                X = xs[i] - cx,
                Y = ys[i],
                Z = zs[i] - cz,
                Qx = 0f,
                Qy = (float)Math.Sin(angle),
                Qz = 0f,
                Qw = (float)Math.Cos(angle),
                Extra = parts[i].Extra,
                Marks = parts[i].Marks
            });
        }

        report = string.Format(Invariant, "turned {0:F3}°, worst piece {1:F4}° off, shifted {2:F3}/{3:F3}/{4:F3} m",
            turn, worst, shiftX, shiftY, shiftZ);
        return fixedParts;
    }

    /// <summary>Snaps a value to the grid when it is within tolerance of it.</summary>
    private static float OnGrid(float value)
    {
        var snapped = (float)Math.Round(value / Grid) * Grid;
        return Math.Abs(snapped - value) < Tolerance ? snapped : value;
    }

    /// <summary>Rotation about the world y axis, in degrees, normalised to [0, 360).</summary>
    internal static float YawOf(float qy, float qw)
    {
        // Assumes a turn about y only; x and z of the quaternion are ignored.
        var yaw = (float)(2.0 * Math.Atan2(qy, qw) * 180.0 / Math.PI) % 360f;
        return yaw < 0f ? yaw + 360f : yaw;
    }

    /// <summary>How far a yaw sits from the nearest line of a grid that starts at <paramref name="turn" />.</summary>
    private static float OffGrid(float yaw, float turn, float grid)
    {
        // For example a yaw of 47 with turn 2 is 45 past the turn, 0 off the grid.
        var rel = (yaw - turn) % grid;
        if (rel < 0) rel += grid;
        // Distance to the nearer grid line, so never more than half the grid.
        return (float)Math.Min(rel, grid - rel);
    }

    /// <summary>
    ///     The heading a build was made with, by its yaws. Searched 0.01 degrees at a time across
    ///     <paramref name="search" /> degrees either way.
    /// </summary>
    internal static float BestBaseYaw(IList<float> yaws, float grid, float search)
    {
        var best = 0f;
        var bestCost = float.MaxValue;
        var steps = (int)Math.Round(search * 100f);
        for (var step = -steps; step <= steps; step++)
        {
            // Ties keep the first heading found, the most negative one.
            var turn = step / 100f;
            var cost = 0f;
            foreach (var yaw in yaws) cost += OffGrid(yaw, turn, grid);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = turn;
            }
        }

        return best;
    }

    /// <summary>Nearest grid yaw, measured from <paramref name="turn" />, in [0, 360).</summary>
    internal static float SnapYaw(float yaw, float turn, float grid)
    {
        var rel = (yaw - turn) % 360f;
        if (rel < 0) rel += 360f;
        // A snap landing on 360 wraps to 0.
        var snapped = (float)Math.Round(rel / grid) * grid % 360f;
        return snapped < 0 ? snapped + 360f : snapped;
    }

    /// <summary>
    ///     Rotates a point about the y axis by the given degrees: rx = x cos + z sin, rz = -x sin + z cos.
    /// </summary>
    internal static void RotateXZ(float x, float z, float degrees, out float rx, out float rz)
    {
        var angle = degrees * Math.PI / 180.0;
        var c = (float)Math.Cos(angle);
        var s = (float)Math.Sin(angle);
        rx = x * c + z * s;
        rz = -x * s + z * c;
    }

    /// <summary>
    ///     How far to slide the whole build along one axis: each value's remainder is tried as the offset, and the
    ///     one that leaves the least total distance off the grid is kept.
    /// </summary>
    internal static float BestGridShift(IList<float> values, float grid)
    {
        if (values.Count == 0) return 0f;
        var best = 0f;
        var bestCost = float.MaxValue;
        foreach (var anchor in values)
        {
            // Only the values' own remainders are tried, so the shift puts at least one value
            // exactly on the grid.
            var shift = Remainder(anchor, grid);
            var cost = 0f;
            foreach (var value in values)
            {
                var offGrid = Math.Abs(Remainder(value, grid) - shift);
                // Distance wraps around, so remainders 0.49 and 0.01 are 0.02 apart on a 0.5 grid.
                cost += Math.Min(offGrid, grid - offGrid);
            }

            if (cost < bestCost)
            {
                bestCost = cost;
                best = shift;
            }
        }

        // Negated so that adding it moves the chosen remainder onto the grid.
        return -best;
    }

    private static float Remainder(float value, float grid)
    {
        var rem = value % grid;
        return rem < 0 ? rem + grid : rem;
    }
}
