// Stands in for Valheim's ZoneSystem (zones, ground height, water level, placed locations, global
// keys), its Location / CreatureSpawner / SpawnArea / LocationProxy components, GlobalKeys, and
// EnvMan with EnvSetup (weather, wind, day and time of day).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    NoBuildCost,
    ResourceRate,
}

/// <summary>
/// The world's zones. A zone is loaded (its Heightmap and TerrainComp made) when it comes within
/// ActiveArea zones of a reference position — this machine's, and on a server each peer's — or when
/// PokeLocalZone asks for it; loaded zones stay loaded, so their edits stay in memory.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    /// <summary>A kind of place the world has, as placed.</summary>
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public string m_name = "";
        public float m_exteriorRadius = 20f;
    }

    /// <summary>One location placed in the world (one per zone).</summary>
    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;

    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    /// <summary>The world's keys: set on the server, sent to its clients with ZNet's state.</summary>
    internal readonly Dictionary<GlobalKeys, float> _globalKeys = new Dictionary<GlobalKeys, float>();

    /// <summary>The server lays its locations out on waking (GenerateLocations); nothing is left to generate.</summary>
    public bool LocationsGenerated => true;

    // The kinds of place the generator lays out: prefab, exterior radius, how many, and the ring
    // of distances from the middle they are put in.
    private static readonly (string, float, int, float, float)[] Kinds =
    {
        ("Eikthyrnir", 12f, 1, 150f, 300f),
        ("Runestone_Meadows", 6f, 3, 100f, 300f),
    };

    private void Awake()
    {
        instance = this;
        WorldGenerator.instance = new WorldGenerator();
        // Every world has its spawn, the start temple; here it stands at the centre.
        m_locationInstances[new Vector2s(0, 0)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = "StartTemple" }, m_position = new Vector3(0f, WorldGenerator.Ground(0f, 0f), 0f) };
        if (ZNet.instance != null && ZNet.instance.IsServer()) GenerateLocations();
    }

    /// <summary>The server lays out the world's other places once, from its seed: each kind on dry
    /// land in its ring, one place to a zone.</summary>
    private void GenerateLocations()
    {
        var random = new System.Random(ZNet.World.m_seed);
        foreach (var (name, radius, count, near, far) in Kinds)
        {
            for (int placed = 0, tries = 0; placed < count && tries < 1000; tries++)
            {
                float angle = (float)random.NextDouble() * 2f * Mathf.PI, distance = near + (float)random.NextDouble() * (far - near);
                var at = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                at.y = WorldGenerator.Ground(at.x, at.z);
                if (at.y < m_waterLevel + 1f || m_locationInstances.ContainsKey(GetZone(at))) continue;
                Place(name, radius, at);
                placed++;
            }
        }
    }

    private void Place(string prefab, float radius, Vector3 at)
    {
        m_locationInstances[GetZone(at)] = new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefab, m_exteriorRadius = radius },
            m_position = at,
        };
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        WorldGenerator.instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var net = ZNet.instance;
        if (net == null) return;
        LoadAround(net.GetReferencePosition());
        if (!net.IsServer()) return;
        foreach (var peer in net.GetConnectedPeers()) LoadAround(peer.m_refPos);
    }

    private void LoadAround(Vector3 point)
    {
        var centre = GetZone(point);
        for (int x = centre.x - ActiveArea; x <= centre.x + ActiveArea; x++)
        for (int y = centre.y - ActiveArea; y <= centre.y + ActiveArea; y++)
            PokeLocalZone(new Vector2s(x, y));
    }

    /// <summary>Loads the zone if it is not yet; true once it is loaded.</summary>
    private bool PokeLocalZone(Vector2s zone)
    {
        if (IsZoneLoaded(zone)) return true;
        var go = new GameObject("Heightmap " + zone);
        go.transform.position = GetZonePos(zone);
        go.AddComponent<Heightmap>().GetAndCreateTerrainCompiler();
        return true;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);
    }

    public bool IsZoneLoaded(Vector2s zoneID) => Heightmap.FindHeightmap(GetZonePos(zoneID)) != null;

    /// <summary>Whether a zone lies within <paramref name="radius"/> zones of the centre: a square when asked, else a circle.</summary>
    public bool ZonesWithinRadius(Vector2s centre, Vector2s zone, int radius, bool square)
    {
        int dx = zone.x - centre.x, dy = zone.y - centre.y;
        if (square) return Math.Abs(dx) <= radius && Math.Abs(dy) <= radius;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>The ground's height where its zone is loaded, else the world's ground as generated.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        return Heightmap.GetHeight(p, out float height) ? height : WorldGenerator.Ground(p.x, p.z);
    }

    /// <summary>The ground's height; false where its zone is not loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

    /// <summary>Where the first placed location of that prefab stands.</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var placed in m_locationInstances.Values)
        {
            if (placed.m_location == null || placed.m_location.m_prefabName != name) continue;
            pos = placed.m_position;
            return true;
        }
        pos = Vector3.zero;
        return false;
    }

    public bool GetGlobalKey(GlobalKeys key) => _globalKeys.ContainsKey(key);

    public bool GetGlobalKey(GlobalKeys key, out float value) => _globalKeys.TryGetValue(key, out value);

    public void SetGlobalKey(GlobalKeys key, float value) => _globalKeys[key] = value;

    public void RemoveGlobalKey(GlobalKeys key) => _globalKeys.Remove(key);
}

/// <summary>A placed location's root; listed while it exists.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public string m_discoverLabel = "";
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public float GetMaxRadius() => m_exteriorRadius;

    /// <summary>Whether a circle of that radius touches any location.</summary>
    public static bool IsInsideLocation(Vector3 point, float distance)
    {
        foreach (var place in s_allLocations)
        {
            if (Flat(place, point) <= place.GetMaxRadius() + distance) return true;
        }
        return false;
    }

    /// <summary>Whether the point is inside a location where building is not allowed.</summary>
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var place in s_allLocations)
        {
            if (!place.m_noBuild) continue;
            float radius = place.m_noBuildRadiusOverride > 0f ? place.m_noBuildRadiusOverride : place.GetMaxRadius();
            if (Flat(place, point) <= radius) return true;
        }
        return false;
    }

    /// <summary>The location standing in the point's zone, or null.</summary>
    public static Location GetZoneLocation(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        foreach (var place in s_allLocations)
        {
            if (ZoneSystem.GetZone(place.transform.position).Equals(zone)) return place;
        }
        return null;
    }

    private static float Flat(Location place, Vector3 point)
    {
        var at = place.transform.position;
        float dx = at.x - point.x, dz = at.z - point.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>Marks a location's stand-in object in its zone.</summary>
public class LocationProxy : MonoBehaviour
{
}

/// <summary>A single creature's spawn point (as in a location); listed while it exists.</summary>
public class CreatureSpawner : MonoBehaviour
{
    private static readonly List<CreatureSpawner> m_creatureSpawners = new List<CreatureSpawner>();

    public GameObject m_creaturePrefab;

    private void Awake()
    {
        m_creatureSpawners.Add(this);
    }

    private void OnDestroy()
    {
        m_creatureSpawners.Remove(this);
    }
}

/// <summary>A nest that raises creatures from a list of prefabs.</summary>
public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
}

/// <summary>One kind of weather, by the game's name.</summary>
public class EnvSetup
{
    public string m_name = "";
}

/// <summary>
/// Weather, wind and the day. The weather is the override when there is one the list knows (the
/// game's own override is m_debugEnv), else clear; the day runs from ZNet's clock.
/// </summary>
public class EnvMan : MonoBehaviour
{
    private static readonly string[] Weathers = { "Clear", "LightRain", "Rain", "ThunderStorm", "Misty", "Snow", "SnowStorm", "Darklands_dark" };

    public static EnvMan instance { get; private set; }

    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity = 1f;

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            foreach (var name in Weathers) m_environments.Add(new EnvSetup { m_name = name });
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The weather forced over the world's own, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        return string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = intensity;
    }

    public void ResetDebugWind()
    {
        m_debugWind = false;
    }

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public int GetDay() => GetDay(Now());

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    /// <summary>From the evening on, through the night.</summary>
    public static bool CanSleep()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f >= 0.7f;
    }

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
}
