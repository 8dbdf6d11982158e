// Stand-in for the game's (Valheim's) networking and data classes, global namespace:
// ZNet (the world session: this peer, its remote peers, the admin list), ZNetPeer, ZRoutedRpc,
// ZPackage (real binary serialisation), ZDO / ZDOID / ZDOMan (the world's network objects, kept by
// id and by sector), ZDOVars, ZNetView / ZNetScene (GameObjects bound to ZDOs, and the world's
// save: its objects with their ZDOs, written when the world closes and brought back), UserInfo,
// PlatformUserID, Localization, StringExtensionMethods, Utils and ZInput.
// This peer is always the server: a host-mode world (one local player) or a dedicated server.
// Remote players are peers the host adds; what is sent to them is printed, not delivered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)(c & 0xFF)) * 16777619u;
                hash = (hash ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>A player's account on a platform, e.g. Steam_76561198000001001.</summary>
public readonly record struct PlatformUserID
{
    public readonly string m_platform;
    public readonly string m_userID;

    /// <summary>From the combined form "Platform_id"; a bare id counts as Steam.</summary>
    public PlatformUserID(string platformAndUserID)
    {
        string s = platformAndUserID ?? "";
        int at = s.IndexOf('_');
        m_platform = at > 0 ? s.Substring(0, at) : "Steam";
        m_userID = at > 0 ? s.Substring(at + 1) : s;
    }

    public override string ToString() { return m_platform + "_" + m_userID; }
}

public class UserInfo
{
    public string Name = "";
    public PlatformUserID UserId;

    /// <summary>The local character's name (or "Player") with ZNet.LocalHostName as platform id.</summary>
    public static UserInfo GetLocalUser()
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player";
        return new UserInfo { Name = name, UserId = new PlatformUserID(ZNet.LocalHostName) };
    }
}

/// <summary>Replaces $tokens with words from a table; a token with no entry stays as it is.</summary>
public class Localization
{
    public static readonly Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) { m_words[key.TrimStart('$')] = value ?? ""; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The object's name without "(Clone)" or a " (1)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int at = name.IndexOf('(');
        return (at >= 0 ? name.Substring(0, at) : name).Trim();
    }
}

/// <summary>The host presses keys for the coming frame (Press) and clears them after it (ClearFrame).</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    public static void Press(KeyCode key) { s_down.Add(key); }
    public static void ClearFrame() { s_down.Clear(); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return s_down.Contains(key); }
}

/// <summary>A binary package with one read/write position. A package built by writing also keeps
/// the values written, so a routed call can be printed readably.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    private List<object> m_written = new List<object>();

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_written = null;
    }

    /// <summary>A copy with the same bytes, positioned at the start.</summary>
    public ZPackage Clone()
    {
        return new ZPackage(GetArray()) { m_written = m_written != null ? new List<object>(m_written) : null };
    }

    public byte[] GetArray() { return m_stream.ToArray(); }

    private void Note(object v) { if (m_written != null) m_written.Add(v); }

    public void Write(int data) { m_writer.Write(data); Note(data); }
    public void Write(long data) { m_writer.Write(data); Note(data); }
    public void Write(float data) { m_writer.Write(data); Note(data); }
    public void Write(double data) { m_writer.Write(data); Note(data); }
    public void Write(bool data) { m_writer.Write(data); Note(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); Note(data ?? ""); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); Note(array); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); Note(v3); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); Note(id); }

    /// <summary>Writes one of the values a host-made call carries.</summary>
    public void WriteObject(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            default: throw new ArgumentException("a package cannot carry " + value);
        }
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        byte[] bytes = m_reader.ReadBytes(n);
        if (bytes.Length != n) throw new EndOfStreamException("bad byte array length " + n);
        return bytes;
    }

    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }

    /// <summary>The values written, e.g. {true "s_created" 3}; a package loaded from bytes shows its size.</summary>
    public override string ToString()
    {
        if (m_written == null) return "{" + m_stream.Length + " bytes}";
        const int Max = 24;
        StringBuilder sb = new StringBuilder("{");
        for (int i = 0; i < m_written.Count && i < Max; i++) sb.Append(i > 0 ? " " : "").Append(Show(m_written[i]));
        if (m_written.Count > Max) sb.Append(" ... +" + (m_written.Count - Max) + " more, " + m_stream.Length + " bytes");
        return sb.Append('}').ToString();
    }

    /// <summary>One value as a routed call prints it.</summary>
    public static string Show(object v)
    {
        switch (v)
        {
            case null: return "null";
            case string s: return "\"" + s.Replace("\"", "\\\"") + "\"";
            case bool b: return b ? "true" : "false";
            case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
            case double d: return d.ToString("0.###", CultureInfo.InvariantCulture);
            case byte[] a: return "bytes[" + a.Length + "]";
            case Vector3 p: return "(" + Show(p.x) + ", " + Show(p.y) + ", " + Show(p.z) + ")";
            case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
            default: return v.ToString();
        }
    }
}

/// <summary>Id of a ZDO: the session (peer) that made it and a running number.</summary>
public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public bool IsNone() { return this == None; }
    public override string ToString() { return UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture); }
}

/// <summary>Keys of the ZDO values the game itself uses.</summary>
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>One network object: id, prefab, position, owner and typed values by key (a name is
/// stored under its stable hash; a bool as an int).</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal ZDOMan m_man;        // null once destroyed
    internal int m_sector = -1;   // index into ZDOMan.m_objectsBySector, -1 outside the grid
    internal int m_prefab;
    internal long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() { return m_man != null; }

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_man != null) m_man.UpdateSector(this);
    }

    public int GetPrefab() { return m_prefab; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    private T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue; }

    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value ?? ""; }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }

    public void Set(string name, int value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name, value ? 1 : 0); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetInt(name, defaultValue ? 1 : 0) != 0; }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }

    /// <summary>The world's save of this ZDO: id, prefab, owner, position, the object's rotation and the values.</summary>
    internal void Save(BinaryWriter w, Quaternion rotation)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(m_prefab); w.Write(m_owner);
        w.Write(m_position.x); w.Write(m_position.y); w.Write(m_position.z);
        w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
        w.Write(m_values.Count);
        foreach (KeyValuePair<int, object> kv in m_values)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: w.Write('i'); w.Write(i); break;
                case long l: w.Write('l'); w.Write(l); break;
                case float f: w.Write('f'); w.Write(f); break;
                default: w.Write('s'); w.Write((string)kv.Value); break;
            }
        }
    }

    /// <summary>A saved ZDO back in the world under its own id; later ids of this peer follow it.</summary>
    internal static ZDO Load(BinaryReader r, out Quaternion rotation)
    {
        ZDOID uid = new ZDOID(r.ReadInt64(), r.ReadUInt32());
        int prefab = r.ReadInt32();
        long owner = r.ReadInt64();
        Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        ZDO zdo = ZDOMan.instance.CreateNewZDO(uid, pos, prefab);
        zdo.m_owner = owner;
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            char type = r.ReadChar();
            zdo.m_values[key] = type == 'i' ? r.ReadInt32() : type == 'l' ? r.ReadInt64() : type == 'f' ? r.ReadSingle() : (object)r.ReadString();
        }
        ZDOMan.Follow(uid);
        return zdo;
    }
}

/// <summary>Keeps the world's ZDOs by id and by sector (64 m squares on a grid around the origin
/// that covers the whole world, 10 km in radius; ZDOs beyond it are kept by id only).</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private static uint s_nextUid = 1u;  // ids never repeat within a run, across worlds

    private const float SectorSize = 64f;
    private const int SectorWidth = 314;

    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; }

    /// <summary>This peer's uid, the first half of the ZDOIDs it makes.</summary>
    public static long GetSessionID() { return s_sessionID; }

    /// <summary>A new ZDO made and owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        return CreateNewZDO(new ZDOID(s_sessionID, s_nextUid++), position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = uid, m_man = this, m_prefab = prefabHash, m_owner = s_sessionID };
        m_objectsByID[uid] = zdo;
        zdo.SetPosition(position);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    /// <summary>New ids of this peer come after a loaded one.</summary>
    internal static void Follow(ZDOID id) { if (id.UserID == s_sessionID && id.ID >= s_nextUid) s_nextUid = id.ID + 1; }

    /// <summary>A ZDO of the prefab at the point that no object is bound to (one loaded with the world), or null.</summary>
    internal ZDO FindUnbound(int prefab, Vector3 pos)
    {
        foreach (ZDO z in m_objectsByID.Values)
            if (z.m_prefab == prefab && (z.GetPosition() - pos).sqrMagnitude < 0.01f && !ZNetScene.s_instances.ContainsKey(z)) return z;
        return null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.m_man != this) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector].Remove(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_man = null;
    }

    /// <summary>The world closes: every ZDO goes.</summary>
    public void ShutDown()
    {
        foreach (ZDO z in m_objectsByID.Values) z.m_man = null;
        m_objectsByID.Clear();
        Array.Clear(m_objectsBySector);
    }

    internal void UpdateSector(ZDO zdo)
    {
        Vector3 p = zdo.GetPosition();
        int x = (int)Math.Floor(p.x / SectorSize) + SectorWidth / 2;
        int z = (int)Math.Floor(p.z / SectorSize) + SectorWidth / 2;
        int index = x >= 0 && x < SectorWidth && z >= 0 && z < SectorWidth ? z * SectorWidth + x : -1;
        if (zdo.m_sector == index) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector].Remove(zdo);
        if (index >= 0) (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sector = index;
    }
}

/// <summary>A registered RPC handler: the delegate and the types it takes after the sender id.</summary>
internal class ZRpcHandler
{
    private readonly Delegate m_method;
    private readonly Type[] m_types;

    public ZRpcHandler(Delegate method)
    {
        m_method = method;
        var ps = method.GetType().GetMethod("Invoke").GetParameters();
        m_types = new Type[ps.Length - 1];
        for (int i = 1; i < ps.Length; i++) m_types[i - 1] = ps[i].ParameterType;
    }

    /// <summary>Calls the handler, the arguments turned into its parameter types: a package is
    /// handed over as a fresh copy; plain values for a handler that takes one package are packed
    /// into one. False when the arguments do not fit; an error in the handler is printed.</summary>
    public bool Invoke(string name, long sender, object[] args)
    {
        if (m_types.Length == 1 && m_types[0] == typeof(ZPackage) && !(args.Length == 1 && args[0] is ZPackage))
        {
            ZPackage pkg = new ZPackage();
            foreach (object a in args) pkg.WriteObject(a);
            args = new object[] { pkg };
        }
        object[] call = new object[args.Length + 1];
        call[0] = sender;
        try
        {
            if (args.Length != m_types.Length) throw new ArgumentException("takes " + m_types.Length + " argument(s), got " + args.Length);
            for (int i = 0; i < args.Length; i++)
                call[i + 1] = args[i] is ZPackage p ? p.Clone()
                    : args[i] == null || m_types[i].IsInstanceOfType(args[i]) ? args[i]
                    : Convert.ChangeType(args[i], m_types[i], CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            System.Console.WriteLine("[Error  : Unity Log] RPC " + name + ": bad arguments: " + e.Message);
            return false;
        }
        try { m_method.DynamicInvoke(call); }
        catch (System.Reflection.TargetInvocationException e) { System.Console.WriteLine("[Error  : Unity Log] RPC " + name + " failed: " + e.InnerException); }
        return true;
    }

    /// <summary>A call for a remote peer, printed: "-> NAME: method args".</summary>
    internal static void Print(ZNetPeer peer, string method, object[] args)
    {
        StringBuilder sb = new StringBuilder("-> " + peer.m_playerName + ": " + method);
        foreach (object a in args) sb.Append(' ').Append(ZPackage.Show(a));
        System.Console.WriteLine(sb);
    }
}

/// <summary>Calls routed between peers by method name. A call for this peer (the server) is
/// handled at once with this peer's id as sender; Everybody is handled here and printed for each
/// remote peer; a call for a remote peer is printed.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, ZRpcHandler> m_functions = new Dictionary<string, ZRpcHandler>();

    public void Register(string name, Action<long> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = new ZRpcHandler(f); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (ZNet.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (targetPeerID == Everybody || targetPeerID == peer.m_uid) ZRpcHandler.Print(peer, methodName, parameters);
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID()) Deliver(ZDOMan.GetSessionID(), methodName, parameters);
    }

    /// <summary>Host side: a call from peer "sender" handled here; false when no handler takes it.</summary>
    public bool Deliver(long sender, string method, params object[] args)
    {
        return m_functions.TryGetValue(method, out ZRpcHandler h) && h.Invoke(method, sender, args);
    }
}

/// <summary>A remote peer's connection; its host name is the player's platform id.</summary>
public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() { return m_hostName; }
}

/// <summary>A remote peer (another player's game) connected to this server.</summary>
public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public ISocket m_socket;
}

/// <summary>The world session, with this peer as the server. The host sets the static fields
/// before the component is added; remote peers come and go with AddPeer / RemovePeer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public static string WorldName = "world";
    /// <summary>A dedicated (headless) server, with no local player.</summary>
    public static bool Dedicated;
    /// <summary>The local player's platform id.</summary>
    public static string LocalHostName = "Steam_76561198000001000";
    /// <summary>Host names (platform ids) of the server's admins.</summary>
    public static readonly List<string> Admins = new List<string>();

    private const long LocalUid = 1000L;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public bool m_publicPosition;
    }

    private string m_worldName;
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition;
    private long m_nextPeerUid = LocalUid + 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_worldName = WorldName;
        ZDOMan.instance = new ZDOMan(LocalUid);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void Update() { m_netTime += Time.deltaTime; }

    /// <summary>The world closes: networked objects, peers and ZDOs go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        ZNetScene.ShutdownInstances();
        m_peers.Clear();
        ZDOMan.instance.ShutDown();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        instance = null;
    }

    public bool IsServer() { return true; }
    public string GetWorldName() { return m_worldName; }
    public bool LocalPlayerIsAdminOrHost() { return true; }
    public bool IsAdmin(string hostName) { return Admins.Contains(hostName); }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }

    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    public ZNetPeer GetPeerByPlayerName(string name) { return m_peers.Find(p => p.m_playerName == name); }

    /// <summary>None: this peer is the server.</summary>
    public ZNetPeer GetServerPeer() { return null; }

    /// <summary>Everyone online: the local player (host mode) and every remote peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> players = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
        {
            ZNetView nv = Player.m_localPlayer.GetComponent<ZNetView>();
            UserInfo user = UserInfo.GetLocalUser();
            players.Add(new PlayerInfo { m_name = user.Name, m_userInfo = user, m_characterID = nv != null && nv.GetZDO() != null ? nv.GetZDO().m_uid : ZDOID.None });
        }
        foreach (ZNetPeer p in m_peers)
            players.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_characterID = p.m_characterID,
                m_userInfo = new UserInfo { Name = p.m_playerName, UserId = new PlatformUserID(p.m_socket.GetHostName()) },
            });
        return players;
    }

    public static bool TryGetPlayerByPlatformUserID(PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        playerInfo = default(PlayerInfo);
        if (instance == null) return false;
        foreach (PlayerInfo p in instance.GetPlayerList())
            if (p.m_userInfo.UserId == platformUserID) { playerInfo = p; return true; }
        return false;
    }

    /// <summary>Host side: another player comes online, with the next free uid, a Steam host name
    /// made from it and a character ZDO owned by that peer holding s_playerID and s_playerName.</summary>
    public ZNetPeer AddPeer(string name, long playerID, Vector3 position)
    {
        long uid = m_nextPeerUid++;
        ZNetPeer peer = new ZNetPeer
        {
            m_uid = uid,
            m_playerID = playerID,
            m_playerName = name,
            m_refPos = position,
            m_socket = new ZSocket("Steam_" + (76561198000000000L + uid).ToString(CultureInfo.InvariantCulture)),
        };
        ZDO character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position, "Player".GetStableHashCode());
        character.m_owner = uid;
        character.Set(ZDOVars.s_playerID, playerID);
        character.Set(ZDOVars.s_playerName, name);
        peer.m_characterID = character.m_uid;
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Host side: a remote player leaves; its character ZDO goes with it.</summary>
    public void RemovePeer(long uid)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null) return;
        m_peers.Remove(peer);
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (character != null) ZDOMan.instance.DestroyZDO(character);
    }
}

/// <summary>Binds a GameObject to a ZDO: Awake (on an active object, while a world is open) makes
/// a new ZDO owned by this peer with the prefab's hash. Per-object RPCs are handled here when this
/// peer owns the object, otherwise printed for the owning peer.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while an object is made for a ZDO that already exists: its next Awake binds to it.</summary>
    internal static ZDO s_loadedZDO;

    private ZDO m_zdo;
    private Dictionary<string, ZRpcHandler> m_functions = new Dictionary<string, ZRpcHandler>();

    private void Awake()
    {
        // A copy made by Instantiate starts unbound, with handlers of its own.
        m_zdo = null;
        m_functions = new Dictionary<string, ZRpcHandler>();
        if (ZDOMan.instance == null) return;
        m_zdo = s_loadedZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_loadedZDO = null;
        ZNetScene.s_instances[m_zdo] = this;
    }

    private void Start()
    {
        // Placement may set the position after Awake.
        if (IsOwner()) m_zdo.SetPosition(transform.position);
    }

    private void OnDestroy() { Unbind(); }

    /// <summary>The object goes, and takes its ZDO along when this peer owns it.</summary>
    internal void Unbind()
    {
        if (m_zdo == null) return;
        ZNetScene.s_instances.Remove(m_zdo);
        if (IsOwner()) m_zdo.m_man.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.m_owner = ZDOMan.GetSessionID(); }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = new ZRpcHandler(f); }
    /// <summary>A call to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        ZNetPeer owner = m_zdo != null && ZNet.instance != null ? ZNet.instance.GetPeer(m_zdo.m_owner) : null;
        if (owner != null) ZRpcHandler.Print(owner, method, parameters);
        else Deliver(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Host side: a peer's call to this object, handled here.</summary>
    public bool Deliver(long sender, string method, params object[] args)
    {
        return m_functions.TryGetValue(method, out ZRpcHandler h) && h.Invoke(method, sender, args);
    }
}

/// <summary>The networked scene: the prefabs by name hash and the live objects bound to ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal static readonly Dictionary<ZDO, ZNetView> s_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    /// <summary>Host side: registers a prefab under its name.</summary>
    public void AddPrefab(GameObject prefab) { m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject go) && go != null ? go : null;
    }

    public bool IsAreaReady(Vector3 point) { return Heightmap.FindHeightmap(point) != null; }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && s_instances.TryGetValue(zdo, out ZNetView nv) && nv != null ? nv.gameObject : null;
    }

    /// <summary>Removes a networked object: its ZDO goes at once (when this peer owns it), the
    /// object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null) nv.Unbind();
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>The world's save: each object made from a prefab of the scene and each zone's terrain
    /// changes, as their ZDOs with the object's rotation.</summary>
    internal void SaveWorld(string path)
    {
        List<ZNetView> keep = new List<ZNetView>();
        foreach (ZNetView nv in s_instances.Values)
            if (nv != null && (m_namedPrefabs.ContainsKey(nv.GetZDO().GetPrefab()) || nv.GetComponent<TerrainComp>() != null)) keep.Add(nv);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(keep.Count);
            foreach (ZNetView nv in keep) nv.GetZDO().Save(w, nv.transform.rotation);
        }
    }

    /// <summary>The saved world comes back: each ZDO under its own id, with its object made from its
    /// prefab (terrain changes wait for their zone's heightmap).</summary>
    internal void LoadWorld(string path)
    {
        if (!File.Exists(path)) return;
        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                ZDO zdo = ZDO.Load(r, out Quaternion rotation);
                if (!m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) continue;
                ZNetView.s_loadedZDO = zdo;
                UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), rotation);
                ZNetView.s_loadedZDO = null;
            }
    }

    /// <summary>The world closes: every networked object is unbound and destroyed.</summary>
    internal static void ShutdownInstances()
    {
        foreach (ZNetView nv in new List<ZNetView>(s_instances.Values))
        {
            nv.Unbind();
            if (nv != null) UnityEngine.Object.Destroy(nv.gameObject);
        }
    }
}
