/*
 * Paints a road from a RoadLine into a terrain component's paint mask. Of fetches the heightmap,
 * painted flags and mask through Ground.Paint, and returns null when that fails. Stretch can then
 * be called many times on the same instance. Every grid point keeps the colour it had before its
 * first stroke, so overlapping strokes all blend from the same ground. The first-touch values
 * gathered in Was can later be handed to Restore.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Briledex.Core.Terrain
{
    // Paints a road into a terrain component's paint mask and remembers what it covered.
    internal sealed class RoadPaint
    {
        internal readonly TerrainComp Comp;
        private readonly Heightmap _heightmap;
        /// <summary>
        /// Both arrays are indexed j * _size + i, with _size grid points per side.
        /// </summary>
        private readonly bool[] _painted;
        private readonly Color[] _mask;
        private readonly int _size;
        private readonly float _scale;
        private readonly Vector3 _origin;
        internal readonly Before Was = new Before();
        /// <summary>
        /// Maps a grid index to its slot in _ground and _strongest; a point gets a slot on its
        /// first touch only.
        /// </summary>
        private readonly Dictionary<int, int> _slot = new Dictionary<int, int>();
        private readonly List<Color> _ground = new List<Color>();
        /// <summary>
        /// The strongest strength applied so far at each slot.
        /// </summary>
        private readonly List<float> _strongest = new List<float>();

        private RoadPaint(TerrainComp comp, Heightmap heightmap, bool[] painted, Color[] mask)
        {
            Comp = comp;
            _heightmap = heightmap;
            _painted = painted;
            _mask = mask;
            _size = heightmap.m_width + 1;
            _scale = heightmap.m_scale;
            _origin = heightmap.transform.position;
        }

        internal static RoadPaint Of(TerrainComp comp)
        {
            if (!Ground.Paint(comp, out Heightmap heightmap, out bool[] painted, out Color[] mask))
                return null;
            return new RoadPaint(comp, heightmap, painted, mask);
        }

        // Paints every grid point within `radius` of the segments from `first` to `last`;
        // returns how many points changed.
        internal int Stretch(RoadLine line, int first, int last, float radius, Color paint)
        {
            // The bounding box of points first through last, later grown by radius.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int k = first; k <= last; k++)
            {
                minX = Mathf.Min(minX, line.XAt(k)); maxX = Mathf.Max(maxX, line.XAt(k));
                minZ = Mathf.Min(minZ, line.ZAt(k)); maxZ = Mathf.Max(maxZ, line.ZAt(k));
            }
            // PlaceAt floors the low edge and ceils the high edge, so the column range covers the
            // whole radius before it is clamped to the grid.
            int x0 = Mathf.Max(0, PlaceAt(minX - radius, _origin.x, true));
            int x1 = Mathf.Min(_size - 1, PlaceAt(maxX + radius, _origin.x, false));
            int z0 = Mathf.Max(0, PlaceAt(minZ - radius, _origin.z, true));
            int z1 = Mathf.Min(_size - 1, PlaceAt(maxZ + radius, _origin.z, false));

            int changed = 0;
            for (int j = z0; j <= z1; j++)
            {
                float wz = WorldAt(j, _origin.z);
                for (int i = x0; i <= x1; i++)
                {
                    float wx = WorldAt(i, _origin.x);
                    float d = line.DistanceTo(wx, wz, first, last);
                    if (d > radius) continue;
                    float strength = RoadLine.Falloff(d, radius);
                    int index = j * _size + i;
                    if (!_slot.TryGetValue(index, out int slot))
                    {
                        slot = _ground.Count;
                        _slot[index] = slot;
                        // Only the first touch is recorded, so Was holds the state from before
                        // this instance painted anything.
                        Was.Add(index, _painted[index], _mask[index]);
                        // The ground to blend from: the mask already painted, else the heightmap's own.
                        _ground.Add(_painted[index] ? _mask[index] : _heightmap.GetPaintMask(i, j));
                        _strongest.Add(0f);
                    }
                    if (strength <= _strongest[slot]) continue;     // a shallower pass never undoes a deeper one
                    _strongest[slot] = strength;
                    Color ground = _ground[slot];
                    Color wanted = Color.Lerp(ground, paint, strength);
                    wanted.a = ground.a;                             // alpha is kept from the ground
                    _mask[index] = wanted;
                    _painted[index] = true;
                    // A point is counted again whenever a later, stronger stroke repaints it.
                    changed++;
                }
            }
            return changed;
        }

        // Puts back what a paint overwrote, newest first.
        internal static void Restore(TerrainComp comp, Before before)
        {
            // If Ground.Paint fails, nothing is written back.
            if (!Ground.Paint(comp, out Heightmap heightmap, out bool[] painted, out Color[] mask)) return;
            for (int n = before.Count - 1; n >= 0; n--)
            {
                int i = before.Index[n];
                painted[i] = before.Painted[n];
                mask[i] = before.Colour[n];
            }
        }

        internal sealed class Before
        {
            internal int Count => Index.Count;
            internal readonly List<int> Index = new List<int>();
            internal readonly List<bool> Painted = new List<bool>();
            internal readonly List<Color> Colour = new List<Color>();

            internal void Add(int index, bool painted, Color colour)
            {
                Index.Add(index);
                Painted.Add(painted);
                Colour.Add(colour);
            }
        }

        private float WorldAt(int column, float origin)
        {
            int last = _size - 1;
            // Turns a grid column into a world coordinate. The columns span (_size - 1) * _scale
            // metres centred on origin, shifted by half a cell; with size 65 and scale 1, column 0
            // lies about 31.51 m before origin.
            return origin + ((column + 0.5f) * last / _size - last * 0.5f) * _scale;
        }

        private int PlaceAt(float world, float origin, bool down)
        {
            int last = _size - 1;
            // This is the exact inverse of WorldAt before rounding, mapping a world coordinate
            // back to a fractional column.
            float at = ((world - origin) / _scale + last * 0.5f) * _size / last - 0.5f;
            return down ? Mathf.FloorToInt(at) : Mathf.CeilToInt(at);
        }
    }
}
