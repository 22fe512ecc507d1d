using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    /// <summary>
    /// <para>Sets the ground.</para>
    ///
    /// <para>TerrainComp keeps every change as an offset from the terrain as it was. Levelling
    /// through it is asked in terms of a point and a radius. This class needs a flat pad at an
    /// exact height. So it works out the offsets itself and writes the delta fields directly.</para>
    /// </summary>
    internal static class Ground
    {
        /// <summary>
        /// Instance and non-public only: every member reached through it is a private instance
        /// member of TerrainComp, so a static or public one would come back null.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Half the side of a zone in metres; zones are taken as 64 m squares around their centre.
        /// </summary>
        private const float ZoneHalf = 32f;

        /// <summary>
        /// Any of these lookups may come back null. Nothing may use them until Ready has been
        /// checked.
        /// </summary>
        private static readonly FieldInfo HeightmapField = typeof(TerrainComp).GetField("m_hmap", Private);
        private static readonly FieldInfo TouchedField = typeof(TerrainComp).GetField("m_modifiedHeight", Private);
        private static readonly FieldInfo LevelField = typeof(TerrainComp).GetField("m_levelDelta", Private);
        private static readonly FieldInfo SmoothField = typeof(TerrainComp).GetField("m_smoothDelta", Private);
        private static readonly FieldInfo PaintedField = typeof(TerrainComp).GetField("m_modifiedPaint", Private);
        private static readonly FieldInfo MaskField = typeof(TerrainComp).GetField("m_paintMask", Private);
        private static readonly FieldInfo OperationsField = typeof(TerrainComp).GetField("m_operations", Private);
        private static readonly FieldInfo LastPointField = typeof(TerrainComp).GetField("m_lastOpPoint", Private);
        private static readonly FieldInfo LastRadiusField = typeof(TerrainComp).GetField("m_lastOpRadius", Private);
        /// <summary>
        /// Save is matched by its single bool parameter, so an overload with other parameters is
        /// not picked up.
        /// </summary>
        private static readonly MethodInfo SaveMethod = typeof(TerrainComp).GetMethod("Save", Private, null, new[] { typeof(bool) }, null);

        /// <summary>
        /// Stable hashes are used because these are compared with ZDO prefab hashes, which must be
        /// the same across sessions and machines.
        /// </summary>
        private static readonly int CompilerPrefab = "_TerrainCompiler".GetStableHashCode();
        private static readonly int ZoneControlPrefab = "_ZoneCtrl".GetStableHashCode();

        /// <summary>
        /// Null until first asked; after that the answer is kept for the rest of the session.
        /// </summary>
        private static bool? _ready;

        /// <summary>
        /// True when TerrainComp is still the shape these tools were written against.
        ///
        /// <para>Checked once, by name, when first asked. If a field is missing, the error is
        /// logged and the ground tools do nothing. Other features are not affected.</para>
        /// </summary>
        internal static bool Ready
        {
            get
            {
                if (_ready.HasValue) return _ready.Value;

                var missing = new List<string>();
                if (HeightmapField == null) missing.Add("m_hmap");
                if (TouchedField == null) missing.Add("m_modifiedHeight");
                if (LevelField == null) missing.Add("m_levelDelta");
                if (SmoothField == null) missing.Add("m_smoothDelta");
                if (PaintedField == null) missing.Add("m_modifiedPaint");
                if (MaskField == null) missing.Add("m_paintMask");
                if (OperationsField == null) missing.Add("m_operations");
                if (LastPointField == null) missing.Add("m_lastOpPoint");
                if (LastRadiusField == null) missing.Add("m_lastOpRadius");
                if (SaveMethod == null) missing.Add("Save(bool)");

                // Cached before logging, so the error is written only once, however often Ready is
                // asked.
                _ready = missing.Count == 0;
                if (missing.Count > 0)
                    Plugin.Log.LogError("TerrainComp has changed — no " + string.Join(", ", missing)
                        + "; the ground tools do nothing until the mod is updated.");
                return _ready.Value;
            }
        }

        /// <summary>The compilers the work may use — loaded, made where it may, or nothing.</summary>
        internal static List<TerrainComp> Compilers(Vector3 centre, float reach, bool square, float yaw, out bool unloaded)
        {
            // The square's turned extent bounds the zone scan. Each zone in that box is then
            // tested exactly with Reaches.
            float extent = Pad.Extent(reach, square, yaw);
            return Gather(
                centre.x - extent, centre.z - extent, centre.x + extent, centre.z + extent,
                middle => Pad.Reaches(centre.x, centre.z, reach, square, yaw, middle.x, middle.z, ZoneHalf, 1f),
                make: true, out unloaded);
        }

        /// <summary>
        /// With make false, only compilers that already exist are returned, though unloaded or
        /// unready zones still refuse the whole call.
        /// </summary>
        internal static List<TerrainComp> CompilersAlong(RoadLine line, float reach, bool make, out bool unloaded)
        {
            line.Bounds(out float minX, out float minZ, out float maxX, out float maxZ);
            return Gather(minX - reach, minZ - reach, maxX + reach, maxZ + reach,
                middle => line.DistanceToBox(middle.x - ZoneHalf, middle.z - ZoneHalf, middle.x + ZoneHalf, middle.z + ZoneHalf) <= reach + 0.01f,
                make: make, out unloaded);
        }

        private static List<TerrainComp> Gather(float minX, float minZ, float maxX, float maxZ,
                                                 Func<Vector3, bool> reaches, bool make, out bool unloaded)
        {
            // Work is all or nothing. Every zone is checked before any compiler is made, so a
            // refusal part way leaves nothing created.
            unloaded = false;
            var compilers = new List<TerrainComp>();
            var uncovered = new List<Heightmap>();

            var low = ZoneSystem.GetZone(new Vector3(minX, 0f, minZ));
            var high = ZoneSystem.GetZone(new Vector3(maxX, 0f, maxZ));

            for (int zx = low.x; zx <= high.x; zx++)
            for (int zy = low.y; zy <= high.y; zy++)
            {
                var zone = new Vector2s(zx, zy);
                var middle = ZoneSystem.GetZonePos(zone);
                if (!reaches(middle)) continue;

                var compiler = TerrainComp.FindTerrainCompiler(middle);
                if (compiler != null) { compilers.Add(compiler); continue; }

                var heightmap = Heightmap.FindHeightmap(middle);
                if (heightmap == null)
                {
                    // Null, not an empty list, is returned so callers can tell a refusal from a
                    // footprint that touches no zone.
                    unloaded = true;
                    Plugin.Log.LogInfo("Ground work turned down: zone " + zx + "," + zy + " is not loaded here.");
                    return null;
                }
                if (!MayMakeCompiler(zone))
                {
                    Plugin.Log.LogInfo("Ground work turned down: zone " + zx + "," + zy + " may have a compiler still on its way.");
                    return null;
                }
                uncovered.Add(heightmap);
            }

            // Compilers found so far are returned without claiming ownership when make is false.
            if (!make) return compilers;

            foreach (var heightmap in uncovered)
            {
                // Creation may still fail; that zone is skipped, and the result then covers less
                // than the footprint.
                var made = heightmap.GetAndCreateTerrainCompiler();
                if (made == null) continue;
                compilers.Add(made);
                Plugin.Log.LogInfo("Made a terrain compiler for the zone at " + heightmap.transform.position + ".");
            }

            // Ownership is claimed so that writes to the deltas are this peer's to save and send.
            foreach (var compiler in compilers) Claim(compiler);
            return compilers;
        }

        /// <summary>
        /// Whether a compiler may be made for this zone.
        ///
        /// <para>Not if the sector already holds a terrain-compiler object that has not shown up
        /// yet, because a second one would be made. Only if the zone's own control object is
        /// there, which means the zone has arrived. Otherwise the edit is turned down, and a
        /// retry catches it.</para>
        /// </summary>
        private static bool MayMakeCompiler(Vector2s zone)
        {
            // Without a ZDO manager nothing can be proven, so making a compiler is refused.
            if (ZDOMan.instance == null) return false;

            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), found, null);

            bool zoneArrived = false;
            foreach (var z in found)
            {
                int prefab = z.GetPrefab();
                // A compiler object already in the sector means one will arrive; making another
                // would leave two for one zone.
                if (prefab == CompilerPrefab) return false;
                if (prefab == ZoneControlPrefab) zoneArrived = true;
            }
            // True only when the zone control object was found and no compiler was.
            return zoneArrived;
        }

        internal static void Claim(TerrainComp comp)
        {
            var view = comp.GetComponent<ZNetView>();
            // Ownership is only claimed when the view is valid and owned by someone else; an
            // invalid view is left alone.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        }

        /// <summary>The zone a compiler stands in.</summary>
        internal static Vector2s ZoneOf(TerrainComp comp)
        {
            return ZoneSystem.GetZone(comp.transform.position);
        }

        // ------------------------------------------------------------------
        // Editing the delta fields directly, rather than calling LevelTerrain
        // ------------------------------------------------------------------

        internal static int Level(TerrainComp comp, Vector3 target, float radius, float blend, bool square, float yaw, Pad.Before before)
        {
            var zone = Read(comp, heights: true, out var heightmap);
            if (zone == null) return 0;

            // The target is turned into vertex coordinates, and its height into one relative to
            // the heightmap's origin, because the deltas are relative to it.
            heightmap.WorldToVertex(target, out int cx, out int cz);
            int changed = Pad.Level(zone, cx, cz, target.y - heightmap.transform.position.y,
                                    radius, blend, square, yaw, before);
            // Operations, point and radius are noted after the write so the compiler sees a change
            // over the whole blended reach.
            Note(comp, target, radius + blend);
            return changed;
        }

        internal static Pad.Zone Heights(TerrainComp comp, out Heightmap heightmap)
        {
            return Read(comp, heights: true, out heightmap);
        }

        /// <summary>
        /// The paint deltas, or refuses if they cannot be read whole.
        ///
        /// <para>Both arrays must match the heightmap's vertex count before anything is
        /// written.</para>
        /// </summary>
        internal static bool Paint(TerrainComp comp, out Heightmap heightmap, out bool[] painted, out Color[] mask)
        {
            heightmap = HeightmapField.GetValue(comp) as Heightmap;
            painted = PaintedField.GetValue(comp) as bool[];
            mask = MaskField.GetValue(comp) as Color[];
            if (heightmap == null || painted == null || mask == null) return false;

            int side = heightmap.m_width + 1;
            // A vertex count of side * side, for example width 64 gives 65 * 65 = 4225 entries.
            return painted.Length == side * side && mask.Length == side * side;
        }

        /// <summary>
        /// Put the edited vertices back the way they were, and record the change on the compiler.
        /// </summary>
        internal static void Restore(TerrainComp comp, Pad.Before before, Vector3 centre, float reach)
        {
            // Heights are not read: restoring only copies saved deltas back and never needs the
            // ground.
            var zone = Read(comp, heights: false, out var heightmap);
            if (zone == null) return;

            // Claimed again because ownership may have moved since the edit was made.
            Claim(comp);
            Pad.Restore(zone, before);
            Note(comp, centre, reach);
        }

        internal static void Save(TerrainComp comp)
        {
            // false is passed as Save's only argument.
            SaveMethod.Invoke(comp, new object[] { false });
        }

        /// <summary>
        /// Make a new height show everywhere it is already drawn: every heightmap touching the
        /// reach is poked, and the grass there is reset.
        /// </summary>
        internal static void Refresh(Vector3 centre, float reach)
        {
            foreach (var heightmap in Heightmap.GetAllHeightmaps())
            {
                if (heightmap == null || !heightmap.IsPointInside(centre, reach)) continue;
                heightmap.Poke(false, false);
            }

            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(centre, reach);
        }

        internal static void Note(TerrainComp comp, Vector3 at, float radius)
        {
            // The counter is raised by one; the cast assumes the field is an int.
            OperationsField.SetValue(comp, (int)OperationsField.GetValue(comp) + 1);
            LastPointField.SetValue(comp, at);
            LastRadiusField.SetValue(comp, radius);
        }

        // ------------------------------------------------------------------

        /// <summary>The height deltas, or refuses.
        ///
        /// <para>A zone whose arrays do not match its heightmap's vertex count is refused
        /// rather than written.</para>
        /// </summary>
        private static Pad.Zone Read(TerrainComp comp, bool heights, out Heightmap heightmap)
        {
            // Null is returned for a missing array or a touched array of the wrong length. Level
            // and smooth lengths are not checked here.
            heightmap = HeightmapField.GetValue(comp) as Heightmap;
            var touched = TouchedField.GetValue(comp) as bool[];
            var level = LevelField.GetValue(comp) as float[];
            var smooth = SmoothField.GetValue(comp) as float[];

            if (heightmap == null || touched == null || level == null || smooth == null) return null;
            int side = heightmap.m_width + 1;
            if (touched.Length != side * side) return null;

            var zone = new Pad.Zone
            {
                Size = side,
                Scale = heightmap.m_scale,
                Touched = touched,
                Level = level,
                Smooth = smooth,
            };

            if (heights)
            {
                // Heights are copied from the heightmap one vertex at a time, row by row, as z *
                // side + x, the same layout as the delta arrays.
                zone.Heights = new float[side * side];
                for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++)
                    zone.Heights[z * side + x] = heightmap.GetHeight(x, z);
            }

            return zone;
        }

        /// <summary>
        /// The shift the ground already carries at a point. It is level + smooth from the
        /// zone's compiler, clamped to the bound of a terrain edit. The last zone looked up is
        /// kept for the next call.
        /// </summary>
        internal sealed class Shifts
        {
            private bool _asked;
            private int _zoneX;
            private int _zoneY;
            private Heightmap _heightmap;
            private float[] _level;
            private float[] _smooth;
            private int _size;

            internal float At(float x, float z)
            {
                if (!Ready) return 0f;
                var position = new Vector3(x, 0f, z);
                var zone = ZoneSystem.GetZone(position);

                // A zone is looked up once and reused while calls stay in it. A failed lookup is
                // also kept, so a zone with no compiler costs one search.
                if (!_asked || zone.x != _zoneX || zone.y != _zoneY)
                {
                    _asked = true;
                    _zoneX = zone.x;
                    _zoneY = zone.y;
                    _heightmap = null;

                    var compiler = TerrainComp.FindTerrainCompiler(ZoneSystem.GetZonePos(zone));
                    var heightmap = compiler != null ? HeightmapField.GetValue(compiler) as Heightmap : null;
                    var level = compiler != null ? LevelField.GetValue(compiler) as float[] : null;
                    var smooth = compiler != null ? SmoothField.GetValue(compiler) as float[] : null;
                    if (heightmap != null && level != null && smooth != null)
                    {
                        int side = heightmap.m_width + 1;
                        if (level.Length == side * side && smooth.Length == side * side)
                        {
                            _heightmap = heightmap;
                            _level = level;
                            _smooth = smooth;
                            _size = side;
                        }
                    }
                }

                if (_heightmap == null) return 0f;

                _heightmap.WorldToVertex(position, out int cx, out int cz);
                // A point outside the cached heightmap's vertices gives no shift rather than
                // reading off the array.
                if (cx < 0 || cz < 0 || cx >= _size || cz >= _size) return 0f;

                // Clamped to what a terrain edit can carry.
                int i = cz * _size + cx;
                // For example, level 7 and smooth 3 give 10, which is returned as 8.
                return Mathf.Clamp(_level[i] + _smooth[i], -Pad.MaxShift, Pad.MaxShift);
            }
        }
    }
}
