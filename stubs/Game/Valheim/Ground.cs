// Stands in for Valheim's ground: WorldGenerator (the world as made), Heightmap (one per 64 m zone),
// TerrainComp (the zone's edits as level/smooth/paint deltas, kept in the zone's ZDO), TerrainOp,
// TerrainModifier, ClutterSystem and the zone coordinate Vector2s. Nothing is drawn: heights are
// read straight from the world's function plus the compiler's deltas.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A zone's coordinates: zone (x, y) is the 64 m square centred on (64x, 64y).</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);

    public override int GetHashCode() => x * 73856093 ^ y * 19349663;

    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>
/// The world as generated: gentle hills of a few metres around 32 m (so the 30 m water lies in the
/// hollows), the sea past 10 km, and biomes in rings by distance from the centre.
/// </summary>
public class WorldGenerator
{
    private const float Edge = 10000f;

    public static WorldGenerator instance { get; internal set; }

    public float GetHeight(float wx, float wy) => Ground(wx, wy);

    public Heightmap.Biome GetBiome(float wx, float wy) => BiomeAt(wx, wy);

    internal static float Ground(float x, float z)
    {
        float hills = 32f + 3f * Mathf.Sin(x / 37f) * Mathf.Cos(z / 53f) + 1.5f * Mathf.Sin((x + z) / 23f);
        // Past the edge the land slopes down into the sea.
        float off = Mathf.Sqrt(x * x + z * z) - (Edge - 200f);
        return off > 0f ? hills - off * 0.1f : hills;
    }

    internal static Heightmap.Biome BiomeAt(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        if (d < 2000f) return Heightmap.Biome.Meadows;
        if (d < 4000f) return Heightmap.Biome.BlackForest;
        if (d < 5000f) return Heightmap.Biome.Mountain;
        if (d < 8000f) return Heightmap.Biome.Plains;
        if (d < Edge) return z >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        return Heightmap.Biome.Ocean;
    }
}

/// <summary>
/// A zone's ground: a grid of (m_width + 1)² vertices m_scale apart, centred on the zone's centre.
/// Heights are local to transform.position (which sits at y 0).
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
    }

    // Paint channels: red is dirt, green cultivated, blue paved.
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);

    private static readonly Dictionary<Vector2s, Heightmap> _byZone = new Dictionary<Vector2s, Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    /// <summary>The zone's compiler, set by it when it wakes.</summary>
    internal TerrainComp _compiler;

    // Made where it stands (ZoneSystem places the object first), so its zone is known on waking.
    private void Awake()
    {
        _byZone[ZoneSystem.GetZone(transform.position)] = this;
    }

    private void OnDestroy()
    {
        _byZone.Remove(ZoneSystem.GetZone(transform.position));
    }

    public static List<Heightmap> GetAllHeightmaps() => new List<Heightmap>(_byZone.Values);

    /// <summary>The loaded heightmap of the zone the point is in, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        return _byZone.TryGetValue(ZoneSystem.GetZone(point), out var map) ? map : null;
    }

    /// <summary>The ground's height at a point, where its zone is loaded.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        var map = FindHeightmap(worldPos);
        height = map != null ? map.HeightAt(worldPos) : 0f;
        return map != null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        var map = FindHeightmap(point);
        return map != null ? map.GetBiome(point) : Biome.None;
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.BiomeAt(point.x, point.z);

    public bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f;
        var at = transform.position;
        return Mathf.Abs(point.x - at.x) <= half + radius && Mathf.Abs(point.z - at.z) <= half + radius;
    }

    /// <summary>The nearest vertex to a point (may lie off the grid).</summary>
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        var at = transform.position;
        x = Mathf.FloorToInt((worldPos.x - at.x) / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt((worldPos.z - at.z) / m_scale + 0.5f) + m_width / 2;
    }

    /// <summary>A vertex's height: the world's ground there plus the compiler's deltas.</summary>
    public float GetHeight(int x, int y)
    {
        var at = transform.position;
        float h = WorldGenerator.Ground(at.x + (x - m_width / 2) * m_scale, at.z + (y - m_width / 2) * m_scale) - at.y;
        return _compiler != null ? h + _compiler.Shift(y * (m_width + 1) + x) : h;
    }

    /// <summary>A vertex's paint: the compiler's where painted, else bare ground.</summary>
    public Color GetPaintMask(int x, int y)
    {
        return _compiler != null ? _compiler.Paint(y * (m_width + 1) + x) : Color.black;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return x >= 0 && y >= 0 && x <= m_width && y <= m_width && GetPaintMask(x, y).g > 0.5f;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (_compiler != null) return _compiler;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }

    /// <summary>Would rebuild the mesh; heights are read live here, so there is nothing to redo.</summary>
    public void Poke(bool delayed, bool clutter)
    {
    }

    /// <summary>Bilinear over the four vertices around the point, in world height.</summary>
    internal float HeightAt(Vector3 worldPos)
    {
        var at = transform.position;
        float fx = Mathf.Clamp((worldPos.x - at.x) / m_scale + m_width / 2, 0f, m_width);
        float fz = Mathf.Clamp((worldPos.z - at.z) / m_scale + m_width / 2, 0f, m_width);
        int x = Mathf.Min((int)fx, m_width - 1), z = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x, tz = fz - z;
        float low = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx);
        float high = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        return at.y + Mathf.Lerp(low, high, tz);
    }
}

/// <summary>
/// A zone's ground edits: per vertex a level and a smooth delta (where m_modifiedHeight) and a paint
/// colour (where m_modifiedPaint). Save packs them into the zone's ZDO; CheckLoad reads them back
/// when the ZDO changed under it (e.g. bytes written back by an undo).
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private const int Format = 1;

    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private uint _revision;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_width = m_hmap != null ? m_hmap.m_width : 64;
        int count = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        if (m_hmap != null) m_hmap._compiler = this;
        CheckLoad();
    }

    private void OnDestroy()
    {
        if (m_hmap != null && m_hmap._compiler == this) m_hmap._compiler = null;
    }

    private void Update()
    {
        CheckLoad();
    }

    /// <summary>The compiler of the zone the point is in, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        var map = Heightmap.FindHeightmap(pos);
        return map != null ? map._compiler : null;
    }

    internal float Shift(int index) => m_modifiedHeight[index] ? m_levelDelta[index] + m_smoothDelta[index] : 0f;

    internal Color Paint(int index) => m_modifiedPaint[index] ? m_paintMask[index] : Color.black;

    /// <summary>Paints the vertices within the radius cultivated (green), and saves.</summary>
    internal void Cultivate(Vector3 at, float radius)
    {
        m_hmap.WorldToVertex(at, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_hmap.m_scale);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_width, cy + r); y++)
        {
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_width, cx + r); x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                m_modifiedPaint[y * (m_width + 1) + x] = true;
                m_paintMask[y * (m_width + 1) + x] = new Color(0f, 1f, 0f, 1f);
            }
        }
        m_operations++;
        Save(true);
    }

    /// <summary>Packs the deltas into the ZDO; with <paramref name="refresh"/> the heightmap is poked too.</summary>
    private void Save(bool refresh)
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_TCData, Pack());
            _revision = zdo.DataRevision;
        }
        if (refresh && m_hmap != null) m_hmap.Poke(false, false);
    }

    /// <summary>Reads the deltas back from the ZDO when it holds bytes this compiler has not seen.</summary>
    private void CheckLoad()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == _revision) return;
        _revision = zdo.DataRevision;
        var bytes = zdo.GetByteArray(ZDOVars.s_TCData, null);
        if (bytes != null) Unpack(bytes);
    }

    private byte[] Pack()
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Format);
        w.Write(m_operations);
        w.Write(m_lastOpPoint.x);
        w.Write(m_lastOpPoint.y);
        w.Write(m_lastOpPoint.z);
        w.Write(m_lastOpRadius);
        w.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            w.Write(m_modifiedHeight[i]);
            if (!m_modifiedHeight[i]) continue;
            w.Write(m_levelDelta[i]);
            w.Write(m_smoothDelta[i]);
        }
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            w.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            var c = m_paintMask[i];
            w.Write(c.r);
            w.Write(c.g);
            w.Write(c.b);
            w.Write(c.a);
        }
        w.Flush();
        return stream.ToArray();
    }

    private void Unpack(byte[] bytes)
    {
        var r = new BinaryReader(new MemoryStream(bytes));
        if (r.ReadInt32() != Format) return;
        m_operations = r.ReadInt32();
        m_lastOpPoint = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        m_lastOpRadius = r.ReadSingle();
        // Bytes from a grid of another size are not ours to read.
        if (r.ReadInt32() != m_modifiedHeight.Length) return;
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            m_modifiedHeight[i] = r.ReadBoolean();
            m_levelDelta[i] = m_modifiedHeight[i] ? r.ReadSingle() : 0f;
            m_smoothDelta[i] = m_modifiedHeight[i] ? r.ReadSingle() : 0f;
        }
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            m_modifiedPaint[i] = r.ReadBoolean();
            m_paintMask[i] = m_modifiedPaint[i] ? new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) : Color.black;
        }
    }
}

/// <summary>A piece's ground edit when placed (here the cultivator's: tilling); ghosts switch them off.</summary>
public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public float m_cultivateRadius = 2f;

    // Laid into its zone's ground where it is placed, then gone.
    private void Start()
    {
        var view = GetComponent<ZNetView>();
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        if (m_forceDisableTerrainOps || view == null || !view.IsValid() || map == null) return;
        map.GetAndCreateTerrainCompiler().Cultivate(transform.position, m_cultivateRadius);
        Things.Remove(gameObject);
    }
}

/// <summary>A piece's lasting ground shape; only switched off or stripped from ghosts.</summary>
public class TerrainModifier : MonoBehaviour
{
}

/// <summary>The grass; none is grown here, so a reset has nothing to clear.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ResetGrass(Vector3 center, float radius)
    {
    }
}
