// Stands in for Valheim's network and session: ZPackage (a byte buffer), ZNet with its peers, ZRpc and the
// socket, ZRoutedRpc (routed calls by method hash), World, Game, PlayerProfile, Utils, FileHelpers,
// ZSteamMatchmaking and the server join data. One server process and its clients talk over TCP on loopback:
// each frame is a length and a ZPackage; a thread per socket reads, another writes, and ZNet handles the
// frames on the main thread in its Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);

    public void Write(long data) => _writer.Write(data);

    public void Write(float data) => _writer.Write(data);

    public void Write(double data) => _writer.Write(data);

    public void Write(bool data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public int ReadInt() => _reader.ReadInt32();

    public long ReadLong() => _reader.ReadInt64();

    public float ReadSingle() => _reader.ReadSingle();

    public double ReadDouble() => _reader.ReadDouble();

    public bool ReadBool() => _reader.ReadBoolean();

    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        byte[] data = _reader.ReadBytes(length);
        if (data.Length != length)
        {
            throw new EndOfStreamException();
        }
        return data;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public byte[] GetArray() => _stream.ToArray();

    public int GetPos() => (int)_stream.Position;

    public void SetPos(int pos) => _stream.Position = pos;

    public int Size() => (int)_stream.Length;

    /// <summary>An RPC argument, by its own type.</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            case Vector3 v: Write(v); break;
            case ZDOID z: Write(z); break;
            default: throw new ArgumentException("ZPackage: an RPC can't carry " + (o?.GetType().Name ?? "null"));
        }
    }

    /// <summary>An RPC argument, by the type its handler takes.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZDOID)) return ReadZDOID();
        throw new ArgumentException("ZPackage: an RPC can't carry " + type.Name);
    }
}

/// <summary>A registered RPC handler: the sender's uid first, then the arguments read by the types it takes.</summary>
internal sealed class RpcMethod
{
    private readonly Delegate _action;
    private readonly Type[] _types;

    internal RpcMethod(Delegate action)
    {
        _action = action;
        _types = action.GetType().GetMethod("Invoke").GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
    }

    internal static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            pkg.WriteObject(p);
        }
        pkg.SetPos(0);
        return pkg;
    }

    internal void Invoke(long sender, ZPackage pkg)
    {
        var args = new object[_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < _types.Length; i++)
        {
            args[i + 1] = pkg.ReadObject(_types[i]);
        }
        try
        {
            _action.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
    }
}

/// <summary>Calls by name hash between peers, as the routed package: long msgId, long sender, long target,
/// ZDOID, int method hash, then a package of the arguments. Target 0 is everybody.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, RpcMethod> _methods = new Dictionary<int, RpcMethod>();
    private long _nextId;

    public void Register(string name, Action<long> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T>(string name, Action<long, T> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T, U>(string name, Action<long, T, U> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => _methods[name.GetStableHashCode()] = new RpcMethod(f);

    /// <summary>To the server (on the server, to itself).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance != null ? ZNet.instance.m_serverUid : ZDOMan.GetSessionID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(++_nextId);
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(targetPeerID);
        pkg.Write(ZDOID.None);
        pkg.Write(methodName.GetStableHashCode());
        pkg.Write(RpcMethod.Pack(parameters));
        Route(pkg, null);
    }

    /// <summary>Where every routed call that arrives from a connection goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg, ZNet.instance?.PeerOf(rpc));

    internal void Arrived(ZRpc rpc, ZPackage pkg) => RPC_RoutedRPC(rpc, pkg);

    private void Route(ZPackage pkg, ZNetPeer from)
    {
        pkg.SetPos(0);
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        ZNet net = ZNet.instance;
        if (net != null && target != ZDOMan.GetSessionID())
        {
            // The server passes a call on to its target, or to all but the one it came from; a client hands
            // all that is not its own to the server.
            foreach (ZNetPeer peer in net.GetConnectedPeers())
            {
                if (peer != from && (!net.IsServer() || target == Everybody || peer.m_uid == target))
                {
                    net.Send(peer, ZNet.Routed, pkg);
                }
            }
        }
        if ((target == Everybody || target == ZDOMan.GetSessionID()) && _methods.TryGetValue(method, out RpcMethod handler))
        {
            handler.Invoke(sender, args);
        }
    }
}

/// <summary>The game's RPC channel of one connection; a routed call is only told which one it came in on.</summary>
public class ZRpc
{
}

/// <summary>Stands in for the game's ISocket: one TCP connection, frames of a length and the bytes.</summary>
public class ZSocket
{
    private readonly TcpClient _tcp;
    private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
    private readonly BlockingCollection<byte[]> _outbox = new BlockingCollection<byte[]>();
    private int _queued;
    private volatile bool _closed;
    internal string m_hostName = "";

    internal ZSocket(TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        var stream = tcp.GetStream();
        new Thread(() => Reading(stream)) { IsBackground = true, Name = "ZSocket read" }.Start();
        new Thread(() => Writing(stream)) { IsBackground = true, Name = "ZSocket write" }.Start();
    }

    public string GetHostName() => m_hostName;

    /// <summary>Bytes handed to Send that are not on the wire yet.</summary>
    public int GetSendQueueSize() => Volatile.Read(ref _queued);

    internal bool IsConnected() => !_closed;

    internal void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        Interlocked.Add(ref _queued, data.Length);
        try
        {
            _outbox.Add(data);
        }
        catch (InvalidOperationException)
        {
            // closed meanwhile: nothing goes out any more
        }
    }

    internal ZPackage Recv() => _inbox.TryDequeue(out byte[] data) ? new ZPackage(data) : null;

    /// <summary>What is queued still goes out, then the connection closes.</summary>
    internal void Close() => _outbox.CompleteAdding();

    private void Reading(NetworkStream stream)
    {
        try
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                if (data.Length != length)
                {
                    break;
                }
                _inbox.Enqueue(data);
            }
        }
        catch (Exception)
        {
            // the other side went away
        }
        _closed = true;
        Close();
    }

    private void Writing(NetworkStream stream)
    {
        try
        {
            var writer = new BinaryWriter(stream);
            foreach (byte[] data in _outbox.GetConsumingEnumerable())
            {
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
                Interlocked.Add(ref _queued, -data.Length);
            }
        }
        catch (Exception)
        {
            // the other side went away
        }
        _closed = true;
        _tcp.Close();
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZSocket m_socket;
    public ZRpc m_rpc = new ZRpc();
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

/// <summary>The session: a server listening on loopback or a client joined to one; peers, world time, the
/// player list and the access lists in the save folder.</summary>
public class ZNet : MonoBehaviour
{
    // Frame kinds: the first int of every frame.
    private const int Hello = 1, Welcome = 2, Where = 3, State = 5, Refused = 6;
    internal const int Routed = 4;

    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
    }

    private World m_world;
    internal long m_serverUid;
    private bool m_isServer;
    private double m_netTime;
    private TcpListener _listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly Dictionary<string, (DateTime stamp, HashSet<string> ids)> _lists = new Dictionary<string, (DateTime, HashSet<string>)>();
    private float _stateAt;

    public static World World => instance?.m_world;

    /// <summary>Host hook: the dedicated server — loads or makes the world in the save folder and listens on
    /// 127.0.0.1:port (0 picks a free one). Returns the port.</summary>
    public static int Serve(int port, string worldName = "Dedicated", bool publicServer = false)
    {
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_isServer = true;
        net.m_serverUid = ZDOMan.GetSessionID();
        net.m_world = World.LoadOrCreate(worldName);
        net._listener = new TcpListener(IPAddress.Loopback, port);
        net._listener.Start();
        ZSteamMatchmaking.instance.RegisterServer(worldName, false, "briledex-standin", publicServer, worldName);
        port = ((IPEndPoint)net._listener.LocalEndpoint).Port;
        Debug.Log("ZNet: world «" + worldName + "» (seed " + net.m_world.m_seedName + "), listening on 127.0.0.1:" + port);
        return port;
    }

    /// <summary>Host hook: a client — connects, says who it is (hostName: the platform id, e.g. a SteamID64),
    /// and waits for the server's welcome; throws if the server refuses it. Makes the Game with the player's
    /// profile and sets the local platform user.</summary>
    public static void Join(string host, int port, string playerName, string hostName)
    {
        var peer = new ZNetPeer { m_socket = new ZSocket(new TcpClient(host, port)), m_ready = true };
        var hello = Frame(Hello);
        hello.Write(ZDOMan.GetSessionID());
        hello.Write(playerName);
        hello.Write(hostName);
        peer.m_socket.Send(hello);
        ZPackage answer;
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while ((answer = peer.m_socket.Recv()) == null)
        {
            if (!peer.m_socket.IsConnected() || waited.ElapsedMilliseconds > 10000)
            {
                throw new IOException("ZNet: no answer from " + host + ":" + port);
            }
            Thread.Sleep(5);
        }
        if (answer.ReadInt() != Welcome)
        {
            throw new IOException("ZNet: the server refused: " + answer.ReadString());
        }
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        peer.m_uid = net.m_serverUid = answer.ReadLong();
        net.m_world = new World(answer.ReadString(), answer.ReadString());
        net.m_peers.Add(peer);
        Splatform.PlatformManager.DistributionPlatform.LocalUser = new Splatform.User(new Splatform.PlatformUserID("Steam_" + hostName));
        var game = new GameObject("_GameMain").AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(playerName, ((hostName + "/" + playerName).GetStableHashCode() & int.MaxValue) + 1L);
        Debug.Log("ZNet: joined " + host + ":" + port + " as «" + playerName + "» (" + hostName + ")");
    }

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_socket.Close();
        }
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (_listener != null && _listener.Pending())
        {
            m_peers.Add(new ZNetPeer { m_socket = new ZSocket(_listener.AcceptTcpClient()) });
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            ZPackage frame;
            while (m_peers.Contains(peer) && (frame = peer.m_socket.Recv()) != null)
            {
                Take(peer, frame);
            }
            if (!peer.m_socket.IsConnected() && m_peers.Remove(peer) && peer.m_ready)
            {
                Debug.Log("ZNet: «" + peer.m_playerName + "» (" + peer.m_socket.GetHostName() + ") left");
            }
        }
        if (m_isServer && Time.time >= _stateAt)
        {
            SendState();
        }
        // A client tells the server where its player is, five times a second.
        if (!m_isServer && Time.frameCount % 10 == 0 && Player.m_localPlayer != null)
        {
            var where = Frame(Where);
            where.Write(Player.m_localPlayer.transform.position);
            ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
            where.Write(view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None);
            foreach (ZNetPeer peer in m_peers)
            {
                peer.m_socket.Send(where);
            }
        }
    }

    private void Take(ZNetPeer peer, ZPackage frame)
    {
        switch (frame.ReadInt())
        {
            case Hello:
                peer.m_uid = frame.ReadLong();
                peer.m_playerName = frame.ReadString();
                peer.m_socket.m_hostName = frame.ReadString();
                HashSet<string> permitted = ReadList("permittedlist.txt");
                if (permitted.Count > 0 && !permitted.Contains(Bare(peer.m_socket.m_hostName)))
                {
                    var no = Frame(Refused);
                    no.Write("not on the permitted list");
                    peer.m_socket.Send(no);
                    peer.m_socket.Close();
                    m_peers.Remove(peer);
                    Debug.Log("ZNet: «" + peer.m_playerName + "» (" + peer.m_socket.m_hostName + ") refused: not permitted");
                    return;
                }
                var welcome = Frame(Welcome);
                welcome.Write(m_serverUid);
                welcome.Write(m_world.m_name);
                welcome.Write(m_world.m_seedName);
                peer.m_socket.Send(welcome);
                peer.m_ready = true;
                Debug.Log("ZNet: «" + peer.m_playerName + "» (" + peer.m_socket.m_hostName + ") joined");
                SendState();
                break;
            case Where:
                peer.m_refPos = frame.ReadVector3();
                peer.m_characterID = frame.ReadZDOID();
                break;
            case Routed:
                ZRoutedRpc.instance.Arrived(peer.m_rpc, frame.ReadPackage());
                break;
            case State:
                m_netTime = frame.ReadDouble();
                int count = frame.ReadInt();
                m_players = new List<PlayerInfo>();
                for (int i = 0; i < count; i++)
                {
                    m_players.Add(new PlayerInfo { m_name = frame.ReadString() });
                }
                var keys = ZoneSystem.instance?._globalKeys;
                keys?.Clear();
                for (int i = frame.ReadInt(); i > 0; i--)
                {
                    var key = (GlobalKeys)frame.ReadInt();
                    float value = frame.ReadSingle();
                    if (keys != null) keys[key] = value;
                }
                break;
        }
    }

    /// <summary>The world time, who is in and the global keys, to every client, each second and when the time is set.</summary>
    private void SendState()
    {
        _stateAt = Time.time + 1f;
        List<ZNetPeer> ready = GetConnectedPeers();
        var state = Frame(State);
        state.Write(m_netTime);
        state.Write(ready.Count);
        foreach (ZNetPeer peer in ready)
        {
            state.Write(peer.m_playerName);
        }
        // The world's global keys go along, as the game sends them to every client.
        var keys = ZoneSystem.instance?._globalKeys ?? new Dictionary<GlobalKeys, float>();
        state.Write(keys.Count);
        foreach (var key in keys)
        {
            state.Write((int)key.Key);
            state.Write(key.Value);
        }
        foreach (ZNetPeer peer in ready)
        {
            peer.m_socket.Send(state);
        }
    }

    private static ZPackage Frame(int kind)
    {
        var pkg = new ZPackage();
        pkg.Write(kind);
        return pkg;
    }

    internal void Send(ZNetPeer peer, int kind, ZPackage body)
    {
        var frame = Frame(kind);
        frame.Write(body);
        peer.m_socket.Send(frame);
    }

    internal ZNetPeer PeerOf(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.m_ready).ToList();

    public int GetNrOfPlayers() => GetPlayerList().Count;

    /// <summary>Who is in: the server's own peers, or on a client the list the server last sent.</summary>
    public List<PlayerInfo> GetPlayerList()
        => m_isServer ? GetConnectedPeers().Select(p => new PlayerInfo { m_name = p.m_playerName }).ToList() : m_players;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public void SetNetTime(double time)
    {
        m_netTime = time;
        if (m_isServer)
        {
            SendState();
        }
    }

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(2, 4, true);

    /// <summary>Whether adminlist.txt in the save folder names this host (with or without a platform prefix).</summary>
    public bool IsAdmin(string hostName) => ReadList("adminlist.txt").Contains(Bare(hostName));

    // "Steam_7656…", "V_7656…" and "7656…" are one id.
    private static string Bare(string id) => id.Substring(id.IndexOf('_') + 1);

    /// <summary>The ids in a list file; read again when the file's time changes.</summary>
    private HashSet<string> ReadList(string file)
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), file);
        DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        if (!_lists.TryGetValue(file, out var held) || held.stamp != stamp)
        {
            var ids = new HashSet<string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string id = line.Trim();
                    if (id.Length > 0 && !id.StartsWith("//"))
                    {
                        ids.Add(Bare(id));
                    }
                }
            }
            _lists[file] = held = (stamp, ids);
        }
        return held.ids;
    }
}

public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
    }

    /// <summary>A new world's seed: ten letters and digits at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GenerateSeed()
    {
        const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var random = new System.Random();
        return new string(Enumerable.Range(0, 10).Select(_ => letters[random.Next(letters.Length)]).ToArray());
    }

    /// <summary>The world of that name in the save folder (its seed kept in worlds_local/NAME.fwl), made if new.</summary>
    internal static World LoadOrCreate(string name)
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", name + ".fwl");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, GenerateSeed());
        }
        return new World(name, File.ReadAllText(path).Trim());
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile;
    public string m_StartLocation = "StartTemple";

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public int ScaleDrops(GameObject drop, int amount) => Scaled(amount);

    public int ScaleDrops(ItemDrop.ItemData drop, int amount) => Scaled(amount);

    // The world's resource rate key is a percentage.
    private static int Scaled(int amount)
        => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.ResourceRate, out float rate) && rate > 0f
            ? Mathf.RoundToInt(amount * rate / 100f)
            : amount;
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    private readonly string _name;
    private readonly long _playerID;
    private Vector3? _spawnPoint;

    public PlayerProfile(string name, long playerID)
    {
        _name = name;
        _playerID = playerID;
    }

    public string GetName() => _name;

    public long GetPlayerID() => _playerID;

    public void SetCustomSpawnPoint(Vector3 point) => _spawnPoint = point;

    public bool HaveCustomSpawnPoint() => _spawnPoint.HasValue;

    public Vector3 GetCustomSpawnPoint() => _spawnPoint ?? Vector3.zero;
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
    }
}

public static class Utils
{
    private static string _saveDataPath = "save";

    /// <summary>Host hook: the save folder (DIR/save), where the lists and worlds are.</summary>
    public static void SetSaveDataPath(string path) => _saveDataPath = path;

    public static string GetSaveDataPath(FileHelpers.FileSource source) => _saveDataPath;

    /// <summary>The prefab an object was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut < 0 ? name : name.Substring(0, cut).TrimEnd();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>Where value lies between low (0) and high (1), clamped.</summary>
    public static float LerpStep(float low, float high, float value) => Mathf.Clamp01((value - low) / (high - low));
}

/// <summary>The game's Steam server listing: the server registers itself when it starts.</summary>
public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking instance { get; } = new ZSteamMatchmaking();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterServer(string name, bool password, string version, bool publicServer, string worldName)
    {
        // Only a public server answers the list; others are asked to with SetAdvertiseServerActive.
        Steamworks.SteamGameServer.SetAdvertiseServerActive(publicServer);
    }
}

public enum ServerJoinDataType
{
    Dedicated,
}

public class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }
}

public class ServerJoinData
{
    public ServerJoinDataType m_type;
    public ServerJoinDataDedicated Dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_type = ServerJoinDataType.Dedicated;
        Dedicated = dedicated;
    }
}
