using System;
using System.Collections.Generic;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// Levels the ground along a road.
    ///
    /// <para>Ground is read under each point of the line, smoothed along it, and held to a
    /// grade. Each vertex near the line is set to the profile's height, and the sides blend back
    /// into the ground. Clamped to +/-8, the same limit every other level shift is held to.</para>
    /// </summary>
    internal static class RoadLevel
    {
        /// <summary>How far the side blend runs per metre of height difference.</summary>
        internal const float SideSlope = 1.5f;

        /// <summary>How steep the road may be, as rise over run.</summary>
        internal const float MaxGrade = 0.35f;

        /// <summary>How far the road may be cut into a hillside, and how far it will rise.</summary>
        internal const float MaxCut = 6f;

        /// <summary>Clear of the waterline by at least this, so the deck does not sit awash where the land dips.</summary>
        internal const float AboveWater = 1f;

        /// <summary>How far the ground around a road blends back into what was there.</summary>
        internal static float BlendFor(float radius) { return Math.Min(Math.Max(radius * SideSlope, 8f), 24f); }

        /// <summary>The half width, in points, of the window the profile is smoothed over.</summary>
        internal static int HalfWindow(float radius)
        {
            // 2r + 2 points each side, rounded, held to 4..10; radius 2 gives 6.
            return Math.Max(4, Math.Min(10, (int)Math.Round(radius * 2f + 2f)));
        }

        /// <summary>The heights the road is laid at: the ground, raised to the floor if one is
        /// given, smoothed along the line and held to the grade.</summary>
        internal static float[] Profile(IList<float> ground, float step, float radius, float floor = float.MinValue)
        {
            IList<float> source = ground;
            // float.MinValue means no floor.
            if (floor > float.MinValue)
            {
                var raised = new float[ground.Count];
                for (int i = 0; i < raised.Length; i++)
                    raised[i] = Math.Max(ground[i], floor);
                source = raised;
            }

            var smoothed = RoadLine.Smooth(source, HalfWindow(radius));
            // A step that is zero, negative or NaN skips the grade hold.
            if (!(step > 0f)) return smoothed;
            return RoadLine.HoldGrade(smoothed, step, MaxGrade, MaxCut);
        }

        /// <summary>Move the delta fields so the ground along the line sits at the profile, and
        /// the sides blend back into the ground. The blend grows with the height difference, from
        /// 2 m up to <paramref name="blend"/>. Returns how many vertices under the road had to be
        /// clamped.</summary>
        internal static int Along(Pad.Zone zone, float originX, float originY, float originZ, RoadLine line,
                                  List<int> segments, float[] profile, float radius, float blend, Pad.Before before)
        {
            // A profile that does not give one height per line point writes nothing.
            if (line.Count == 0 || profile.Length != line.Count) return 0;

            // Vertex indices count from the zone's middle, where the heightmap's origin lies.
            int half = (zone.Size - 1) / 2;
            float reach = radius + blend;
            line.Bounds(out float minX, out float minZ, out float maxX, out float maxZ);

            int lowX = Math.Max(0, Vertex(minX - reach, originX, zone.Scale, half));
            int highX = Math.Min(zone.Size - 1, Vertex(maxX + reach, originX, zone.Scale, half));
            int lowZ = Math.Max(0, Vertex(minZ - reach, originZ, zone.Scale, half));
            int highZ = Math.Min(zone.Size - 1, Vertex(maxZ + reach, originZ, zone.Scale, half));

            int changed = 0;
            for (int z = lowZ; z <= highZ; z++)
            {
                float worldZ = originZ + (z - half) * zone.Scale;
                for (int x = lowX; x <= highX; x++)
                {
                    float worldX = originX + (x - half) * zone.Scale;
                    // Segments are only passed when the line has a segment to look in.
                    float at = line.Nearest(worldX, worldZ, line.Count > 1 ? segments : null, out float distance);
                    if (distance > reach) continue;

                    int index = z * zone.Size + x;
                    float target = RoadLine.At(profile, at) - originY;
                    float ground = zone.Heights[index];
                    // The side blend grows with the height gap: a 4 m gap gives 6 m, held between
                    // 2 and the blend.
                    float side = Math.Max(2f, Math.Min(blend, Math.Abs(ground - target) * SideSlope));
                    // Vertices past this point's own blend are not touched, though they lie within
                    // the widest reach.
                    if (distance > radius + side) continue;

                    float wanted = distance <= radius
                        ? target
                        : target + (ground - target) * Pad.SmoothStep((distance - radius) / side);

                    before?.Add(index, zone.Touched[index], zone.Level[index], zone.Smooth[index]);

                    float shift = zone.Level[index] + zone.Smooth[index] + (wanted - ground);
                    float clamped = Math.Max(-Pad.MaxShift, Math.Min(Pad.MaxShift, shift));
                    if (distance <= radius && Math.Abs(clamped - shift) > 0.01f) changed++;

                    zone.Level[index] = clamped;
                    zone.Smooth[index] = 0f;
                    zone.Touched[index] = true;
                }
            }

            return changed;
        }

        /// <summary>The vertex index nearest a world coordinate, counted from the zone's middle.</summary>
        internal static int Vertex(float world, float origin, float scale, int half)
        {
            // Rounding to the nearest vertex: 0.5 is added before the floor, so 2.5 steps gives
            // vertex 3 past the middle.
            return (int)Math.Floor((world - origin) / scale + 0.5) + half;
        }
    }
}
