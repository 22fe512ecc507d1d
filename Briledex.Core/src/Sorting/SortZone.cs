using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Briledex.Core.Sorting
{
    /// <summary>
    /// A round or square zone on the map, with who may see or edit it and its sorting settings;
    /// Pack and Parse carry it as one text record.
    /// </summary>
    internal sealed class SortZone
    {
        internal const float MinRadius = 4f;
        internal const float MaxRadius = 64f;

        internal const int MaxName    = 24;
        internal const int MaxMembers = 32;

        internal const float NearReach = 96f;

        internal const float Headroom = 32f;

        /// <summary>
        /// Multiplies degrees into radians: 90 degrees gives about 1.5708.
        /// </summary>
        const float Degrees = (float)(Math.PI / 180.0);
        static readonly System.Globalization.CultureInfo Invariant
            = System.Globalization.CultureInfo.InvariantCulture;

        internal float X;
        internal float Z;
        /// <summary>
        /// Starts at MinRadius, so a zone never built with a radius is still within range.
        /// </summary>
        float _radius = MinRadius;
        float _angle;
        /// <summary>
        /// Cosine 1 and sine 0 match the default angle of 0, so a zone whose Angle was never set
        /// still turns correctly.
        /// </summary>
        float _cos = 1f;
        float _sin;

        internal float Radius
        {
            get { return _radius; }
            set { _radius = ClampRadius(value); }
        }

        /// <summary>Which way the shape is turned, in degrees.  A round zone
        /// ignores it.  Its cosine and sine are kept beside it so that
        /// <see cref="Inside(float, float)"/> and the others need not work them
        /// out again.</summary>
        internal float Angle
        {
            get { return _angle; }
            set
            {
                // The cosine and sine below must be set whenever the angle is, since Within,
                // EdgePoint and Overlap read only them.
                _angle = NormaliseAngle(value);
                _cos   = (float)Math.Cos(_angle * Degrees);
                _sin   = (float)Math.Sin(_angle * Degrees);
            }
        }
        internal bool   Square;

        internal string Name  = "";
        internal int    Id;       // 0 until the server has it
        internal string Owner = "";
        internal readonly List<string> Members = new List<string>();

        internal bool Drive;
        internal int  Fill;

        internal int Garden;

        internal int CropKeep = GardenKinds.DefaultKeep;
        internal int BedCap   = GardenKinds.DefaultBeds;
        internal int SeedKeep = GardenKinds.DefaultSeeds;

        internal int CoalKeep = FillKinds.DefaultCoal;

        internal readonly SortedDictionary<string, int> Meads
            = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Radius and Angle go through their setters here, so the copy also gets the cosine and
        /// sine; Members and Meads are new collections, not shared ones.
        /// </summary>
        internal SortZone Copy()
        {
            var zone = new SortZone
            {
                X = X, Z = Z, Radius = Radius, Square = Square, Angle = Angle,
                Name = Name, Id = Id, Owner = Owner, Drive = Drive, Fill = Fill,
                Garden = Garden,
                CropKeep   = CropKeep,   BedCap   = BedCap,   SeedKeep   = SeedKeep,
                CoalKeep   = CoalKeep
            };
            zone.Members.AddRange(Members);
            foreach (var order in Meads)
                zone.Meads[order.Key] = order.Value;
            return zone;
        }

        internal bool Inside(float x, float z)
        {
            return Within(x, z, _radius);
        }

        /// <summary>Inside the zone, or within <paramref name="slack"/> metres of
        /// it.</summary>
        internal bool Near(float x, float z, float slack)
        {
            // A negative slack counts as none, so Near never reports less ground than Inside.
            return Within(x, z, _radius + Math.Max(0f, slack));
        }

        bool Within(float x, float z, float reach)
        {
            float dx = x - X, dz = z - Z;
            if (Square)
            {
                // Back round into the zone's own shape, which is square to its own
                // axes whatever way the square sits on the map.
                float outX = dx * _cos + dz * _sin;
                float outZ = -dx * _sin + dz * _cos;

                // Testing each axis separately means the corners count too, and the reach grows
                // the square on all four sides.
                return Math.Abs(outX) <= reach && Math.Abs(outZ) <= reach;
            }

            return dx * dx + dz * dz <= reach * reach;
        }

        /// <summary>A point on the edge.  A circle gets it by angle; a square by
        /// walking its edges.</summary>
        internal void EdgePoint(int i, int count, out float x, out float z)
        {
            float lx, lz;
            if (!Square)
            {
                double angle = i * 2.0 * Math.PI / count;
                lx = (float)Math.Cos(angle) * _radius;
                lz = (float)Math.Sin(angle) * _radius;
            }
            else
            {
                // A quarter of the points on each of the four sides.
                int perSide = Math.Max(1, count / 4);
                float t = ((i % perSide) / (float)perSide) * 2f - 1f;
                // When count is not a multiple of four, the leftover points go past side 3 and
                // fall to the default case.
                int side = i / perSide;
                switch (side) {
                    case 0:  lx = t * _radius; lz = -_radius; break;
                    case 1:  lx = _radius;     lz = t * _radius; break;
                    case 2:  lx = -t * _radius; lz = _radius; break;
                    default: lx = -_radius;    lz = -t * _radius; break;
                }
            }

            // Back round the zone's own facing to the world's
            x = X + lx * _cos - lz * _sin;
            z = Z + lx * _sin + lz * _cos;
        }

        /// <summary>Who may see the zone: the owner and whoever the owner let
        /// in.</summary>
        internal bool Sees(string id)
        {
            // Ids are compared in their cleaned form, so an id with stray characters still
            // matches; one with no digits sees nothing.
            string mine = CleanId(id);
            if (mine.Length == 0)
                return false;

            // This compares against Owner as it is stored, so the match holds only if Owner was
            // stored in its cleaned form, as Parse does.
            if (Owner == mine)
                return true;

            return Members.Contains(mine);
        }

        /// <summary>Who may change the zone: its owner, and an admin at any
        /// time.</summary>
        internal bool MayEdit(string id, bool admin)
        {
            // An admin may edit even with an empty or unreadable id.
            if (admin)
                return true;

            string mine = CleanId(id);
            // An empty id never matches, even against a zone whose Owner is empty.
            return mine.Length > 0 && Owner == mine;
        }

        // ------------------------------------------------------------ overlap

        /// <summary>Whether two zones cover the same ground, on the ground
        /// alone.</summary>
        internal static bool Overlap(SortZone a, SortZone b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;

            // The strict less-than means zones that only touch at the edge do not overlap.
            if (!a.Square && !b.Square)
                return dx * dx + dz * dz < (a._radius + b._radius) * (a._radius + b._radius);

            if (a.Square && b.Square)
                return BoxesMeet(a, b, dx, dz);

            // One of each: how close the round zone's own middle comes to the
            // square's, in the square's own terms.  Closest point of the square to
            // a point is the point clamped to within it.
            SortZone box    = a.Square ? a : b;
            SortZone circle = a.Square ? b : a;
            // dx and dz run from a to b; when the circle is a, the sign is flipped so that they
            // run from the square to the circle.
            if (!a.Square)
            {
                dx = -dx;
                dz = -dz;
            }

            float onX = dx * box._cos + dz * box._sin;
            float onZ = -dx * box._sin + dz * box._cos;
            // The distance from the circle's centre to the nearest point of the square; it is zero
            // when the centre lies inside.
            float reachX = onX - Clamp(onX, -box._radius, box._radius);
            float reachZ = onZ - Clamp(onZ, -box._radius, box._radius);

            return reachX * reachX + reachZ * reachZ < circle._radius * circle._radius;
        }

        /// <summary>Two boxes over the same ground, turned any way, by the usual
        /// separating axes: two of each box.</summary>
        static bool BoxesMeet(SortZone a, SortZone b, float dx, float dz)
        {
            // Two boxes meet only if no axis keeps them apart, so a single separating axis is
            // enough to say they do not.
            return Meet(a._cos, a._sin) && Meet(-a._sin, a._cos)
                && Meet(b._cos, b._sin) && Meet(-b._sin, b._cos);

            bool Meet(float axisX, float axisZ)
            {
                double reach = Spread(a, axisX, axisZ) + Spread(b, axisX, axisZ);
                return Math.Abs(dx * axisX + dz * axisZ) < reach;
            }
        }

        /// <summary>How far a box reaches out along an axis.</summary>
        static float Spread(SortZone box, float axisX, float axisZ)
        {
            // The half-width in world terms: a square of radius 10 turned 45 degrees reaches 10 *
            // (0.707 + 0.707), about 14.1, along the x axis.
            return box._radius * (
                Math.Abs(box._cos * axisX + box._sin * axisZ)
                + Math.Abs(-box._sin * axisX + box._cos * axisZ));
        }

        // ------------------------------------------------------------ cleaning

        /// <summary>A radius held between <see cref="MinRadius"/> and
        /// <see cref="MaxRadius"/>.</summary>
        internal static float ClampRadius(float radius)
        {
            // NaN fails every comparison, so it is caught here on its own and sent to the minimum.
            if (float.IsNaN(radius) || radius < MinRadius)
                return MinRadius;

            return radius > MaxRadius ? MaxRadius : radius;
        }

        /// <summary>An angle brought into 0 to 360 degrees; one that is not a
        /// number gives 0.</summary>
        internal static float NormaliseAngle(float angle)
        {
            if (float.IsNaN(angle) || float.IsInfinity(angle))
                return 0f;

            // The remainder keeps the sign of the angle: -90 becomes -90 here and 270 below.
            angle %= 360f;

            return angle < 0f ? angle + 360f : angle;
        }

        /// <summary>A player's id as decimal digits, at most twenty of them.
        /// An id already in that shape is given back as it is.</summary>
        internal static string CleanId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";

            // An id longer than 20 characters goes to the slower path even when it is all digits,
            // and is cut there to its first 20 digits.
            bool clean = id.Length <= 20;
            for (int i = 0; clean && i < id.Length; i++)
            {
                if (id[i] < '0' || id[i] > '9')
                    clean = false;
            }
            if (clean)
                return id;

            // Non-digits are dropped rather than rejected: "12-34" becomes "1234".
            var sb = new StringBuilder(20);
            foreach (char c in id)
            {
                if (c >= '0' && c <= '9')
                {
                    if (sb.Length >= 20)
                        break;

                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        internal static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";

            // Commas, semicolons and line breaks would split the record or the list in Pack, so
            // they become spaces.
            var s = name.Replace(',', ' ').Replace(';', ' ')
                        .Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ')
                        .Trim();

            // The name is trimmed again after cutting, so one cut just after a space ends without
            // it.
            return s.Length <= MaxName ? s : s.Substring(0, MaxName).Trim();
        }

        // ------------------------------------------------------------- storage

        /// <summary>The zone as one line, the fields comma-separated in a fixed
        /// order: position, radius, the square flag, angle, name, id, owner,
        /// the members' ids space-separated, the drive switch, and then the
        /// fill, garden, keep counts and mead orders, of which those still at
        /// their defaults are left off the end.</summary>
        internal string Pack()
        {
            var sb = new StringBuilder(64);
            // Invariant culture keeps the decimal point a dot; a culture that writes a comma would
            // split the number into two fields.
            sb.Append(X.ToString("F1", Invariant)).Append(',')
              .Append(Z.ToString("F1", Invariant)).Append(',')
              .Append(_radius.ToString("F1", Invariant)).Append(',')
              .Append(Square ? '1' : '0').Append(',')
              .Append(_angle.ToString("F1", Invariant)).Append(',')
              .Append(CleanName(Name)).Append(',')
              .Append(Id.ToString(Invariant)).Append(',')
              .Append(CleanId(Owner)).Append(',');

            bool first = true;
            foreach (string member in Members)
            {
                string mine = CleanId(member);
                if (mine.Length == 0)
                    continue;

                // Members are separated by spaces inside their field because the comma already
                // separates fields.
                if (!first) sb.Append(' ');
                sb.Append(mine);
                first = false;
            }
            // New fields go on the end and never move the rest.
            sb.Append(',')
              .Append(Drive ? '1' : '0');

            // Trailing fields still at their defaults are left off.
            string[] tail = { (Fill & FillKinds.All).ToString(Invariant),
                              (Garden & GardenKinds.All).ToString(Invariant),
                              GardenKinds.Clamp(CropKeep).ToString(Invariant),
                              GardenKinds.Clamp(BedCap).ToString(Invariant),
                              GardenKinds.Clamp(SeedKeep).ToString(Invariant),
                              FillKinds.ClampCoal(CoalKeep).ToString(Invariant),
                              MeadOrders.Pack(Meads) };
            int last = tail.Length - 1;
            // Only a run of defaults at the very end is dropped; a default that sits before a
            // non-default field is still written, so positions hold.
            while (last >= 0 && tail[last] == TailStarts[last])
                last--;
            for (int i = 0; i <= last; i++)
                sb.Append(',').Append(tail[i]);

            return sb.ToString();
        }

        internal static string Pack(IEnumerable<SortZone> zones)
        {
            var sb = new StringBuilder();
            foreach (var zone in zones)
            {
                if (zone == null)
                    continue;

                if (sb.Length > 0)
                    sb.Append(';');
                sb.Append(zone.Pack());
            }
            return sb.ToString();
        }

        internal static List<SortZone> Parse(string text, int most = int.MaxValue)
        {
            var zones = new List<SortZone>();
            if (string.IsNullOrEmpty(text))
                return zones;

            // Blank records are skipped, and a line break separates records just as a semicolon
            // does.
            foreach (var part in text.Split(RecordBreaks, StringSplitOptions.RemoveEmptyEntries))
            {
                var zone = ParseOne(part);
                if (zone == null)
                    continue;

                zones.Add(zone);
                // A "most" of 0 or less still keeps the first good record, because the count is
                // checked after adding.
                if (zones.Count >= most)
                    break;
            }
            return zones;
        }

        static SortZone ParseOne(string record)
        {
            // Each field is read by position; a field the record does not carry
            // keeps its default.
            var f = record.Split(',');
            // Position and radius are the only required fields; anything shorter is skipped.
            if (f.Length < 3)
                return null;

            if (!ReadFloat(f[0], out float x) || !ReadFloat(f[1], out float z) ||
                !ReadFloat(f[2], out float radius))
                return null;

            var zone = new SortZone
            {
                X = x,
                Z = z,
                Radius = radius,
                Square = f.Length > 3 && f[3].Trim() == "1",
                Angle  = f.Length > 4 && ReadFloat(f[4], out float angle) ? angle : 0f,
                Name   = f.Length > 5 ? CleanName(f[5]) : "",
                Owner  = f.Length > 7 ? CleanId(f[7]) : "",
                Drive  = f.Length > 9 && f[9].Trim() == "1"
            };

            // An id of 0 or below is treated as unknown and leaves Id at 0.
            if (f.Length > 6 && int.TryParse(f[6].Trim(), NumberStyles.Integer,
                    Invariant, out int id) && id > 0)
                zone.Id = id;

            if (f.Length > 10 && int.TryParse(f[10].Trim(), NumberStyles.Integer,
                    Invariant, out int fill))
                zone.Fill = fill & FillKinds.All;

            if (f.Length > 11 && int.TryParse(f[11].Trim(), NumberStyles.Integer,
                    Invariant, out int garden))
                zone.Garden = garden & GardenKinds.All;

            if (f.Length > 12 && int.TryParse(f[12].Trim(), NumberStyles.Integer,
                    Invariant, out int keepCrop))
                zone.CropKeep = GardenKinds.Clamp(keepCrop);

            if (f.Length > 13 && int.TryParse(f[13].Trim(), NumberStyles.Integer,
                    Invariant, out int bedCap))
                zone.BedCap = GardenKinds.Clamp(bedCap);

            if (f.Length > 14 && int.TryParse(f[14].Trim(), NumberStyles.Integer,
                    Invariant, out int keepSeed))
                zone.SeedKeep = GardenKinds.Clamp(keepSeed);

            if (f.Length > 15 && int.TryParse(f[15].Trim(), NumberStyles.Integer,
                    Invariant, out int keepCoal))
                zone.CoalKeep = FillKinds.ClampCoal(keepCoal);

            if (f.Length > 16)
                MeadOrders.Read(f[16].Trim(), zone.Meads);

            if (f.Length > 8)
            {
                // Duplicates and ids with no digits are dropped, and the list stops at MaxMembers.
                foreach (var part in f[8].Split(' '))
                {
                    string mine = CleanId(part);
                    if (mine.Length == 0 || zone.Members.Contains(mine))
                        continue;

                    zone.Members.Add(mine);
                    if (zone.Members.Count >= MaxMembers)
                        break;
                }
            }
            return zone;
        }

        static bool ReadFloat(string text, out float value)
        {
            return float.TryParse(text.Trim(), NumberStyles.Float, Invariant, out value)
                   && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static float Clamp(float value, float low, float high)
        {
            return value < low ? low : value > high ? high : value;
        }

        // The tail fields' defaults, as Pack writes them.
        static readonly string[] TailStarts =
            { "0", "0", GardenKinds.DefaultKeep.ToString(Invariant), GardenKinds.DefaultBeds.ToString(Invariant),
              GardenKinds.DefaultSeeds.ToString(Invariant), FillKinds.DefaultCoal.ToString(Invariant), "" };

        static readonly char[] RecordBreaks = { ';', '\n', '\r' };
    }
}
