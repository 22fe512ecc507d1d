// Stands in for Valheim's object records: ZDOID, ZDO (values by key hash), ZDOMan (the records by id and by
// zone), ZDOVars, SimulationDistance, ZNetView (an object's link to its record, and instance RPCs) and
// ZNetScene's scene part (which record has which object). Each process keeps its own records; an object
// that goes away takes its record with it, as nothing is unloaded here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every process (FNV-1a over the chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The numbers differ from the game's own GetStableHashCode, which runs two djb2-style
        // hashes over alternating chars and combines them with a multiplier, so a key hash taken
        // from real game data or saves matches nothing stored by this stub.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0 && ID == 0;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    // One store per type, as the game's: the same key may hold a string and a float. Bools are ints.
    private readonly Dictionary<(int key, Type type), object> _values = new Dictionary<(int, Type), object>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private readonly int _prefab;
    private long _owner;
    private bool _valid = true;
    internal ZNetView View;
    internal Vector2s Sector;

    internal ZDO(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        _position = position;
        _prefab = prefab;
        _owner = id.UserID;
    }

    /// <summary>Goes up with every change of a value or of the position.</summary>
    public uint DataRevision { get; private set; }

    /// <summary>Whether the scene has made its object.</summary>
    public bool Created => View != null;

    public bool IsValid() => _valid;

    internal void Invalidate() => _valid = false;

    public int GetPrefab() => _prefab;

    public Vector3 GetPosition() => _position;

    public void SetPosition(Vector3 position)
    {
        if (position != _position)
        {
            _position = position;
            DataRevision++;
            ZDOMan.instance?.Sort(this);
        }
    }

    public Quaternion GetRotation() => _rotation;

    public void SetRotation(Quaternion rotation) => _rotation = rotation;

    public void SetOwner(long uid) => _owner = uid;

    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    private void Put<T>(int hash, T value)
    {
        _values[(hash, typeof(T))] = value;
        DataRevision++;
    }

    private T Take<T>(int hash, T defaultValue) => _values.TryGetValue((hash, typeof(T)), out object v) ? (T)v : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);

    public void Set(int hash, float value) => Put(hash, value);

    public void Set(int hash, long value) => Put(hash, value);

    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);

    public void Set(int hash, string value) => Put(hash, value);

    public void Set(int hash, byte[] value) => Put(hash, value);

    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Put(hashes.Key, id.UserID);
        Put(hashes.Value, (long)id.ID);
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;

    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes) => new ZDOID(GetLong(hashes.Key), (uint)GetLong(hashes.Value));

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly long s_sessionID = (long)(new System.Random().NextDouble() * (1L << 52)) + 1;
    private uint _nextId;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> _sectors = new Dictionary<Vector2s, List<ZDO>>();

    /// <summary>This process's id: the owner of the records it makes, and its peer uid.</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++_nextId), position, prefab);
        _objects.Add(zdo.m_uid, zdo);
        zdo.Sector = ZoneSystem.GetZone(position);
        SectorList(zdo.Sector).Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (_objects.Remove(zdo.m_uid))
        {
            SectorList(zdo.Sector).Remove(zdo);
        }
        zdo.Invalidate();
    }

    /// <summary>Keeps a moved record under its zone.</summary>
    internal void Sort(ZDO zdo)
    {
        Vector2s now = ZoneSystem.GetZone(zdo.GetPosition());
        if (!now.Equals(zdo.Sector) && _objects.ContainsKey(zdo.m_uid))
        {
            SectorList(zdo.Sector).Remove(zdo);
            SectorList(now).Add(zdo);
        }
        zdo.Sector = now;
    }

    private List<ZDO> SectorList(Vector2s sector)
    {
        if (!_sectors.TryGetValue(sector, out List<ZDO> list))
        {
            _sectors[sector] = list = new List<ZDO>();
        }
        return list;
    }

    /// <summary>The records of the zones within the near distance of a zone (a square), and of those
    /// further out within the distant one.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = area.NearSimulationDistance, far = Math.Max(near, area.DistantSimulationDistance);
        for (int x = -far; x <= far; x++)
        {
            for (int y = -far; y <= far; y++)
            {
                List<ZDO> into = Math.Max(Math.Abs(x), Math.Abs(y)) <= near ? sectorObjects : distantSectorObjects;
                if (into != null && _sectors.TryGetValue(new Vector2s(sector.x + x, sector.y + y), out List<ZDO> found))
                {
                    into.AddRange(found);
                }
            }
        }
    }

    /// <summary>Every record of the prefab, in one pass: returns true (done) at once.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in _objects.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index = _objects.Count;
        return true;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>How many zones round a player are kept near (and further, distant); classic is a square.</summary>
public struct SimulationDistance
{
    public SimulationDistance(int near, int distant, bool classic)
    {
        NearSimulationDistance = near;
        DistantSimulationDistance = distant;
        IsClassic = classic;
    }

    public int NearSimulationDistance { get; }

    public int DistantSimulationDistance { get; }

    public bool IsClassic { get; }
}

/// <summary>An object's link to its record (made on Awake, unless m_forceDisableInit) and its instance RPCs,
/// which run on the object in this process.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;

    /// <summary>The record the scene is making this object for.</summary>
    internal static ZDO s_initZDO;

    private ZDO _zdo;
    private readonly Dictionary<int, RpcMethod> _methods = new Dictionary<int, RpcMethod>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        _zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        _zdo.SetRotation(transform.rotation);
        _zdo.View = this;
    }

    // The owner's object moves its record along.
    private void LateUpdate()
    {
        if (_zdo == null)
        {
            return;
        }
        if (!_zdo.IsValid())
        {
            Destroy(gameObject);
        }
        else if (_zdo.IsOwner())
        {
            _zdo.SetPosition(transform.position);
            _zdo.SetRotation(transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (_zdo != null)
        {
            _zdo.View = null;
            if (_zdo.IsValid())
            {
                ZDOMan.instance?.DestroyZDO(_zdo);
            }
        }
    }

    public ZDO GetZDO() => _zdo;

    public bool IsValid() => _zdo != null && _zdo.IsValid();

    public bool IsOwner() => IsValid() && _zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            _zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, Action<long> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T>(string name, Action<long, T> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T, U>(string name, Action<long, T, U> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Runs the handler here: each process has its own world, so the target is this object.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (_methods.TryGetValue(method.GetStableHashCode(), out RpcMethod handler))
        {
            handler.Invoke(ZDOMan.GetSessionID(), RpcMethod.Pack(parameters));
        }
    }
}

/// <summary>The scene part of ZNetScene (its prefab table is in another file): makes the objects of records
/// near the players that have none, finds an object by record, destroys object and record together.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private readonly List<ZDO> _near = new List<ZDO>();
    private readonly List<ZDO> _distant = new List<ZDO>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        ZNet net = ZNet.instance;
        if (net == null || ZDOMan.instance == null)
        {
            return;
        }
        _near.Clear();
        _distant.Clear();
        SimulationDistance area = net.GetSyncedSimulationDistance();
        var places = new List<Vector3> { net.GetReferencePosition() };
        if (net.IsServer())
        {
            places.Clear();
            net.GetConnectedPeers().ForEach(p => places.Add(p.m_refPos));
        }
        foreach (Vector3 place in places)
        {
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place), area, _near, _distant);
        }
        CreateObjects(_near, _distant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (List<ZDO> list in new[] { currentNearObjects, currentDistantObjects })
        {
            foreach (ZDO zdo in list)
            {
                GameObject prefab = zdo.IsValid() && !zdo.Created ? GetPrefab(zdo.GetPrefab()) : null;
                if (prefab != null)
                {
                    ZNetView.s_initZDO = zdo;
                    Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                    ZNetView.s_initZDO = null;
                }
            }
        }
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance?.GetZDO(id)?.View;
        return view != null ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => zdo.Created;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
