// Stand-in for the game's (Valheim's) networking and data classes, global namespace:
// ZNet (the world session: this peer, its remote peers, the admin list), ZNetPeer, ZRoutedRpc,
// ZPackage (real binary serialisation), ZDO / ZDOID / ZDOMan (the world's network objects, kept by
// id and by sector), ZDOVars, ZNetView / ZNetScene / ZSyncTransform (GameObjects bound to ZDOs),
// UserInfo, PlatformUserID, Localization, StringExtensionMethods, Utils, ZInput and ZLog.
// This peer is always the server: a host-mode world (one local player) or a dedicated server.
// Remote players are peers the host adds; what is sent to them is printed, not delivered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// ---------------------------------------------------------------------------------------------
// Strings, users, localisation, logging, small helpers
// ---------------------------------------------------------------------------------------------

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit hash of a string (FNV-1a over its UTF-16 code units), the same
    /// in every run and on every machine, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint hash = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                hash ^= (byte)(c & 0xFF);
                hash *= 16777619u;
                hash ^= (byte)(c >> 8);
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>A player's account on a platform, e.g. Steam_76561198000001001.</summary>
public struct PlatformUserID : IEquatable<PlatformUserID>
{
    public readonly string m_platform;
    public readonly string m_userID;

    public PlatformUserID(string platform, string userID)
    {
        m_platform = platform ?? "";
        m_userID = userID ?? "";
    }

    /// <summary>From the combined form "Platform_id"; a bare id counts as Steam.</summary>
    public PlatformUserID(string platformAndUserID)
    {
        string s = platformAndUserID ?? "";
        int at = s.IndexOf('_');
        if (at > 0) { m_platform = s.Substring(0, at); m_userID = s.Substring(at + 1); }
        else { m_platform = "Steam"; m_userID = s; }
    }

    public bool IsValid { get { return !string.IsNullOrEmpty(m_userID); } }

    public bool Equals(PlatformUserID other) { return (m_platform ?? "") == (other.m_platform ?? "") && (m_userID ?? "") == (other.m_userID ?? ""); }
    public override bool Equals(object obj) { return obj is PlatformUserID && Equals((PlatformUserID)obj); }
    public override int GetHashCode() { return ToString().GetHashCode(); }
    public static bool operator ==(PlatformUserID a, PlatformUserID b) { return a.Equals(b); }
    public static bool operator !=(PlatformUserID a, PlatformUserID b) { return !a.Equals(b); }
    public override string ToString() { return (m_platform ?? "") + "_" + (m_userID ?? ""); }
}

/// <summary>A player's account name and platform id.</summary>
public class UserInfo
{
    public string Name = "";
    public PlatformUserID UserId;

    public string GetDisplayName() { return Name; }

    /// <summary>The local player's account: the name of the local character (or "Player") and
    /// ZNet.LocalHostName as its platform id.</summary>
    public static UserInfo GetLocalUser()
    {
        string name = "Player";
        try
        {
            if (Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
        }
        catch { }
        return new UserInfo { Name = name, UserId = new PlatformUserID(ZNet.LocalHostName) };
    }

    public override string ToString() { return Name + " (" + UserId + ")"; }
}

/// <summary>The game's text localisation: replaces $tokens with words from a table. A token with
/// no entry is left as it is.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance
    {
        get { if (s_instance == null) s_instance = new Localization(); return s_instance; }
    }

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Adds or replaces a word; the key is given without the leading '$'.</summary>
    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (key.StartsWith("$")) key = key.Substring(1);
        m_translations[key] = value ?? "";
    }

    /// <summary>Removes every word of the table.</summary>
    public void Clear() { m_translations.Clear(); }

    public bool TryTranslate(string word, out string translated)
    {
        translated = null;
        if (string.IsNullOrEmpty(word)) return false;
        if (word.StartsWith("$")) word = word.Substring(1);
        return m_translations.TryGetValue(word, out translated);
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0 || m_translations.Count == 0) return text;
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$')
            {
                int j = i + 1;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                if (j > i + 1)
                {
                    string token = text.Substring(i + 1, j - i - 1);
                    string word;
                    if (m_translations.TryGetValue(token, out word)) sb.Append(word);
                    else sb.Append(text, i, j - i);
                    i = j;
                    continue;
                }
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Localises the text, then fills {0}, {1}... with the (localised) words.</summary>
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        if (words == null || words.Length == 0 || s == null) return s;
        for (int i = 0; i < words.Length; i++) s = s.Replace("{" + i + "}", Localize(words[i] ?? ""));
        return s;
    }
}

/// <summary>The game's log, written to standard output as BepInEx shows Unity's log.</summary>
public static class ZLog
{
    public static void Log(object o) { System.Console.WriteLine("[Info   : Unity Log] " + o); }
    public static void DevLog(object o) { Log(o); }
    public static void LogWarning(object o) { System.Console.WriteLine("[Warning: Unity Log] " + o); }
    public static void LogError(object o) { System.Console.WriteLine("[Error  : Unity Log] " + o); }
}

public static class Utils
{
    /// <summary>Distance on the ground plane, ignoring height.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab name of an object: its name without "(Clone)" or a " (1)" suffix.</summary>
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int at = name.IndexOf('(');
        if (at >= 0) name = name.Substring(0, at);
        return name.Trim();
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject == null ? "" : GetPrefabName(gameObject.name);
    }
}

/// <summary>The game's input layer. The host presses keys (Press: down during the next frame, then
/// ClearFrame after it) or holds them (Hold); buttons are named actions mapped to keys.</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    private static readonly Dictionary<string, string[]> s_buttonKeys = new Dictionary<string, string[]>
    {
        { "Use", new[] { "E" } },
        { "AltPlace", new[] { "LeftShift", "RightShift" } },
        { "Map", new[] { "M" } },
        { "Inventory", new[] { "Tab" } },
        { "Chat", new[] { "Return" } },
        { "Console", new[] { "F5" } },
        { "Remove", new[] { "Mouse2" } },
        { "Attack", new[] { "Mouse0" } },
    };

    // ---- host side ----

    /// <summary>Marks a key as pressed for the coming frame (and held during it).</summary>
    public static void Press(KeyCode key) { s_down.Add(key); }

    /// <summary>Holds a key down (true) or lets it go (false), e.g. shift for the alternative use.</summary>
    public static void Hold(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }

    /// <summary>Presses a named button for the coming frame.</summary>
    public static void PressButton(string name) { if (name != null) s_buttonsDown.Add(name); }

    /// <summary>Called after a frame: pressed keys and buttons are no longer down (held keys stay).</summary>
    public static void ClearFrame() { s_down.Clear(); s_buttonsDown.Clear(); }

    // ---- game side ----

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return s_down.Contains(key); }

    public static bool GetKey(KeyCode key, bool logWarning = true) { return s_down.Contains(key) || s_held.Contains(key); }

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) { return false; }

    public static bool GetButtonDown(string name)
    {
        if (name == null) return false;
        if (s_buttonsDown.Contains(name)) return true;
        foreach (KeyCode k in KeysOf(name)) if (s_down.Contains(k)) return true;
        return false;
    }

    public static bool GetButton(string name)
    {
        if (GetButtonDown(name)) return true;
        foreach (KeyCode k in KeysOf(name)) if (s_held.Contains(k)) return true;
        return false;
    }

    public static bool GetButtonUp(string name) { return false; }

    public static bool IsGamepadActive() { return false; }

    private static IEnumerable<KeyCode> KeysOf(string button)
    {
        string[] names;
        if (!s_buttonKeys.TryGetValue(button, out names)) yield break;
        foreach (string n in names)
        {
            KeyCode k;
            if (Enum.TryParse(n, out k)) yield return k;
        }
    }
}

// ---------------------------------------------------------------------------------------------
// ZPackage: binary serialisation
// ---------------------------------------------------------------------------------------------

/// <summary>A binary package with one read/write position, as the game's. Also keeps the values
/// written to it (when built by Write) so a routed call can be printed readably.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;
    private List<object> m_written = new List<object>();

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_written = null;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
        m_written = new List<object>();
    }

    /// <summary>A copy with the same bytes, positioned at the start.</summary>
    public ZPackage Clone()
    {
        ZPackage p = new ZPackage(GetArray());
        p.m_written = m_written != null ? new List<object>(m_written) : null;
        return p;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() { return Convert.ToBase64String(GetArray()); }

    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    private void Note(object v) { if (m_written != null) m_written.Add(v); }

    // ---- writing ----
    public void Write(int data) { m_writer.Write(data); Note(data); }
    public void Write(uint data) { m_writer.Write(data); Note(data); }
    public void Write(long data) { m_writer.Write(data); Note(data); }
    public void Write(ulong data) { m_writer.Write(data); Note(data); }
    public void Write(float data) { m_writer.Write(data); Note(data); }
    public void Write(double data) { m_writer.Write(data); Note(data); }
    public void Write(bool data) { m_writer.Write(data); Note(data); }
    public void Write(byte data) { m_writer.Write(data); Note(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); Note(data ?? ""); }

    public void Write(byte[] array)
    {
        if (array == null) array = new byte[0];
        m_writer.Write(array.Length);
        m_writer.Write(array);
        Note(array);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z);
        Note(v3);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w);
        Note(q);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
        Note(id);
    }

    /// <summary>A nested package, written as its bytes.</summary>
    public void Write(ZPackage pkg)
    {
        byte[] bytes = pkg != null ? pkg.GetArray() : new byte[0];
        m_writer.Write(bytes.Length);
        m_writer.Write(bytes);
        Note(pkg != null ? pkg.Clone() : new ZPackage());
    }

    /// <summary>Writes a value by its runtime type (one of the types a package carries; an enum as
    /// its int).</summary>
    public void WriteObject(object value)
    {
        if (value == null) throw new ArgumentNullException("value", "a package cannot carry null");
        if (value is int) Write((int)value);
        else if (value is uint) Write((uint)value);
        else if (value is long) Write((long)value);
        else if (value is ulong) Write((ulong)value);
        else if (value is float) Write((float)value);
        else if (value is double) Write((double)value);
        else if (value is bool) Write((bool)value);
        else if (value is byte) Write((byte)value);
        else if (value is string) Write((string)value);
        else if (value is byte[]) Write((byte[])value);
        else if (value is Vector3) Write((Vector3)value);
        else if (value is Quaternion) Write((Quaternion)value);
        else if (value is ZDOID) Write((ZDOID)value);
        else if (value is ZPackage) Write((ZPackage)value);
        else if (value is Enum) Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
        else throw new ArgumentException("a package cannot carry a " + value.GetType().Name);
    }

    // ---- reading ----
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("bad byte array length " + n);
        return m_reader.ReadBytes(n);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    /// <summary>Reads a value of the given type (the types Write takes).</summary>
    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new ArgumentException("a package cannot carry a " + t.Name);
    }

    /// <summary>The values written, e.g. {true "s_created" 3}; a package loaded from bytes shows
    /// its size.</summary>
    public override string ToString()
    {
        if (m_written == null) return "{" + Size() + " bytes}";
        const int Max = 24;
        StringBuilder sb = new StringBuilder("{");
        for (int i = 0; i < m_written.Count && i < Max; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(Show(m_written[i]));
        }
        if (m_written.Count > Max) sb.Append(" ... +" + (m_written.Count - Max) + " more, " + Size() + " bytes");
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>One value as a routed call prints it.</summary>
    public static string Show(object v)
    {
        if (v == null) return "null";
        if (v is string) return "\"" + ((string)v).Replace("\"", "\\\"") + "\"";
        if (v is bool) return (bool)v ? "true" : "false";
        if (v is float) return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
        if (v is double) return ((double)v).ToString("0.###", CultureInfo.InvariantCulture);
        if (v is byte[]) return "bytes[" + ((byte[])v).Length + "]";
        if (v is Vector3) { Vector3 p = (Vector3)v; return "(" + Show(p.x) + ", " + Show(p.y) + ", " + Show(p.z) + ")"; }
        if (v is Quaternion) { Quaternion q = (Quaternion)v; return "(" + Show(q.x) + ", " + Show(q.y) + ", " + Show(q.z) + ", " + Show(q.w) + ")"; }
        if (v is IFormattable) return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
        return v.ToString();
    }
}

// ---------------------------------------------------------------------------------------------
// ZDO: the world's network objects
// ---------------------------------------------------------------------------------------------

/// <summary>Id of a ZDO: the session (peer) that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID { get { return m_userID; } }
    public uint ID { get { return m_id; } }

    public bool IsNone() { return m_userID == 0L && m_id == 0u; }

    public bool Equals(ZDOID other) { return m_userID == other.m_userID && m_id == other.m_id; }
    public override bool Equals(object obj) { return obj is ZDOID && Equals((ZDOID)obj); }
    public override int GetHashCode() { return m_userID.GetHashCode() ^ ((int)m_id * 397); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return m_userID.ToString(CultureInfo.InvariantCulture) + ":" + m_id.ToString(CultureInfo.InvariantCulture); }
}

/// <summary>Names of the ZDO values the game itself uses, as hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>One network object: id, prefab, position, rotation, owner and typed values by key.
/// A string key is stored under its stable hash, so Set("x", v) and Get(hash of "x") meet.
/// A bool is kept as an int (1 / 0).</summary>
public class ZDO
{
    public ZDOID m_uid;

    internal ZDOMan m_man;
    internal int m_sector = -1;          // index into ZDOMan.m_objectsBySector, or -1
    internal long m_outsideSector;       // key in the outside map when m_sector is -1
    internal bool m_placed;              // listed in a sector of m_man
    internal bool m_destroyed;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;

    public bool Persistent;
    public bool Distant;

    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, Vector3> m_vecs;
    private Dictionary<int, Quaternion> m_quats;
    private Dictionary<int, byte[]> m_bytes;
    private Dictionary<int, ZDOID> m_zdoids;

    /// <summary>A free-standing ZDO (not in any ZDOMan); ZDOMan.CreateNewZDO makes world ones.</summary>
    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() { return !m_destroyed; }

    // ---- placement ----
    public Vector3 GetPosition() { return m_position; }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_man != null && !m_destroyed) m_man.UpdateSector(this);
    }

    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }

    // ---- ownership ----
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    // ---- values by hash ----
    public void Set(int hash, int value) { (m_ints ?? (m_ints = new Dictionary<int, int>()))[hash] = value; }
    public void Set(int hash, long value) { (m_longs ?? (m_longs = new Dictionary<int, long>()))[hash] = value; }
    public void Set(int hash, float value) { (m_floats ?? (m_floats = new Dictionary<int, float>()))[hash] = value; }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(int hash, string value) { (m_strings ?? (m_strings = new Dictionary<int, string>()))[hash] = value ?? ""; }
    public void Set(int hash, Vector3 value) { (m_vecs ?? (m_vecs = new Dictionary<int, Vector3>()))[hash] = value; }
    public void Set(int hash, Quaternion value) { (m_quats ?? (m_quats = new Dictionary<int, Quaternion>()))[hash] = value; }
    public void Set(int hash, byte[] value) { (m_bytes ?? (m_bytes = new Dictionary<int, byte[]>()))[hash] = value; }
    public void Set(int hash, ZDOID value) { (m_zdoids ?? (m_zdoids = new Dictionary<int, ZDOID>()))[hash] = value; }

    public int GetInt(int hash, int defaultValue = 0) { int v; return m_ints != null && m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { long v; return m_longs != null && m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { float v; return m_floats != null && m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { int v; return m_ints != null && m_ints.TryGetValue(hash, out v) ? v != 0 : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { string v; return m_strings != null && m_strings.TryGetValue(hash, out v) ? v : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { Vector3 v; return m_vecs != null && m_vecs.TryGetValue(hash, out v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { Quaternion v; return m_quats != null && m_quats.TryGetValue(hash, out v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { byte[] v; return m_bytes != null && m_bytes.TryGetValue(hash, out v) ? v : defaultValue; }
    public ZDOID GetZDOID(int hash) { ZDOID v; return m_zdoids != null && m_zdoids.TryGetValue(hash, out v) ? v : ZDOID.None; }

    // ---- values by name ----
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Set(name.GetStableHashCode(), value); }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(name.GetStableHashCode()); }

    public override string ToString() { return m_uid.ToString(); }
}

/// <summary>Keeps the world's ZDOs by id and by sector (64 m squares on a grid of 80 x 80 around
/// the origin; ZDOs beyond it are kept apart, as the game keeps them outside its sector grid).</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    public const float SectorSize = 64f;
    public const int SectorWidth = 80;

    private List<ZDO>[] m_objectsBySector;
    private readonly Dictionary<long, List<ZDO>> m_objectsByOutsideSector = new Dictionary<long, List<ZDO>>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private static uint s_nextUid = 1u;  // ids never repeat within a run, across worlds

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    }

    /// <summary>This peer's session id (its peer uid; the first half of the ZDOIDs it makes).</summary>
    public static long GetSessionID() { return s_sessionID; }

    /// <summary>A new ZDO made and owned by this peer.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do { id = new ZDOID(s_sessionID, s_nextUid++); } while (m_objectsByID.ContainsKey(id));
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    /// <summary>A new ZDO with the given id (e.g. a remote peer's character); no owner yet.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO old;
        if (m_objectsByID.TryGetValue(uid, out old)) DestroyZDO(old);
        ZDO zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        zdo.m_man = this;
        m_objectsByID[uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed || zdo.m_man != this) return;
        RemoveFromSector(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_destroyed = true;
        zdo.m_man = null;
    }

    /// <summary>Every live ZDO (a copy of the list).</summary>
    public List<ZDO> GetAllZDOs() { return new List<ZDO>(m_objectsByID.Values); }

    public int NrOfObjects() { return m_objectsByID.Count; }

    /// <summary>The world closes: every ZDO goes.</summary>
    public void ShutDown()
    {
        foreach (ZDO z in new List<ZDO>(m_objectsByID.Values)) DestroyZDO(z);
        m_objectsByID.Clear();
        m_objectsByOutsideSector.Clear();
        m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
        if (instance == this) instance = null;
    }

    internal void UpdateSector(ZDO zdo)
    {
        Vector3 p = zdo.GetPosition();
        int sx = (int)Math.Floor(p.x / SectorSize);
        int sz = (int)Math.Floor(p.z / SectorSize);
        int x = sx + SectorWidth / 2, z = sz + SectorWidth / 2;
        int index = -1;
        long outside = 0L;
        if (x >= 0 && x < SectorWidth && z >= 0 && z < SectorWidth) index = z * SectorWidth + x;
        else outside = ((long)sx << 32) ^ (uint)sz;

        if (zdo.m_placed && zdo.m_sector == index && zdo.m_outsideSector == outside) return;
        RemoveFromSector(zdo);
        List<ZDO> list;
        if (index >= 0)
        {
            list = m_objectsBySector[index];
            if (list == null) m_objectsBySector[index] = list = new List<ZDO>();
        }
        else if (!m_objectsByOutsideSector.TryGetValue(outside, out list))
        {
            m_objectsByOutsideSector[outside] = list = new List<ZDO>();
        }
        list.Add(zdo);
        zdo.m_sector = index;
        zdo.m_outsideSector = outside;
        zdo.m_placed = true;
    }

    private void RemoveFromSector(ZDO zdo)
    {
        if (!zdo.m_placed) return;
        List<ZDO> list;
        if (zdo.m_sector >= 0)
        {
            list = m_objectsBySector[zdo.m_sector];
            if (list != null) list.Remove(zdo);
        }
        else if (m_objectsByOutsideSector.TryGetValue(zdo.m_outsideSector, out list))
        {
            list.Remove(zdo);
            if (list.Count == 0) m_objectsByOutsideSector.Remove(zdo.m_outsideSector);
        }
        zdo.m_sector = -1;
        zdo.m_outsideSector = 0L;
        zdo.m_placed = false;
    }
}

// ---------------------------------------------------------------------------------------------
// Routed calls
// ---------------------------------------------------------------------------------------------

/// <summary>A registered RPC handler: the delegate and the types it takes after the sender id.</summary>
internal class ZRpcHandler
{
    public readonly Delegate Method;
    public readonly Type[] Parameters;

    public ZRpcHandler(Delegate method)
    {
        Method = method;
        // The handler's parameters are those of its delegate type's Invoke (the first is the sender).
        ParameterInfo[] ip = method.GetType().GetMethod("Invoke").GetParameters();
        Parameters = new Type[Math.Max(0, ip.Length - 1)];
        for (int i = 1; i < ip.Length; i++) Parameters[i - 1] = ip[i].ParameterType;
    }

    /// <summary>Calls the handler with the arguments turned into its parameter types (a package
    /// argument is handed over as a fresh copy, read from the start). Errors are logged; false
    /// when the arguments do not fit the handler.</summary>
    public bool Invoke(string name, long sender, object[] args, bool packIntoPackage)
    {
        object[] call;
        try
        {
            call = Arguments(sender, args, packIntoPackage);
        }
        catch (Exception e)
        {
            ZLog.LogError("RPC " + name + ": bad arguments: " + e.Message);
            return false;
        }
        try
        {
            Method.DynamicInvoke(call);
        }
        catch (TargetInvocationException e)
        {
            ZLog.LogError("RPC " + name + " failed: " + (e.InnerException ?? e));
        }
        return true;
    }

    private object[] Arguments(long sender, object[] args, bool packIntoPackage)
    {
        if (args == null) args = new object[0];
        if (packIntoPackage && Parameters.Length == 1 && Parameters[0] == typeof(ZPackage)
            && !(args.Length == 1 && args[0] is ZPackage))
        {
            ZPackage pkg = new ZPackage();
            foreach (object a in args) pkg.WriteObject(a);
            args = new object[] { pkg };
        }
        if (args.Length != Parameters.Length)
            throw new ArgumentException("takes " + Parameters.Length + " argument(s), got " + args.Length);
        object[] call = new object[Parameters.Length + 1];
        call[0] = sender;
        for (int i = 0; i < Parameters.Length; i++) call[i + 1] = ConvertArg(args[i], Parameters[i]);
        return call;
    }

    internal static object ConvertArg(object arg, Type t)
    {
        if (arg is ZPackage)
        {
            ZPackage copy = ((ZPackage)arg).Clone();
            if (t.IsAssignableFrom(typeof(ZPackage))) return copy;
            // A package handed to a typed parameter is read as that type.
            return copy.ReadObject(t);
        }
        if (arg == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(arg)) return arg;
        if (t == typeof(ZPackage))
        {
            ZPackage pkg = new ZPackage();
            pkg.WriteObject(arg);
            return pkg;
        }
        if (t.IsEnum)
        {
            if (arg is string) return Enum.Parse(t, (string)arg, true);
            return Enum.ToObject(t, Convert.ToInt64(arg, CultureInfo.InvariantCulture));
        }
        if (t == typeof(bool) && arg is string) return bool.Parse((string)arg);
        if (t == typeof(string)) return Convert.ToString(arg, CultureInfo.InvariantCulture);
        return Convert.ChangeType(arg, t, CultureInfo.InvariantCulture);
    }

    internal static string Describe(object[] args)
    {
        StringBuilder sb = new StringBuilder();
        if (args != null)
            foreach (object a in args) sb.Append(' ').Append(ZPackage.Show(a));
        return sb.ToString();
    }
}

/// <summary>Calls routed between peers by method name. This peer is the server: a call for itself
/// (or for the server) is handled at once with this peer's id as sender; Everybody is handled here
/// and printed for each remote peer; a call for a remote peer is printed as
/// "-> NAME: method args" and not delivered.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_id;
    private readonly Dictionary<string, ZRpcHandler> m_functions = new Dictionary<string, ZRpcHandler>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZDOMan.GetSessionID();
    }

    public void SetUID(long uid) { m_id = uid; }
    public long GetUID() { return m_id; }

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return peer != null ? peer.m_uid : 0L;
    }

    // ---- registering (a second registration of a name replaces the first) ----
    public void Register(string name, Action<long> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name] = new ZRpcHandler(f); }

    public bool IsRegistered(string name) { return name != null && m_functions.ContainsKey(name); }

    // ---- calling ----

    /// <summary>A call to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (parameters == null) parameters = new object[0];
        if (targetPeerID == Everybody)
        {
            if (ZNet.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
                    PrintRemote(peer, methodName, parameters);
            HandleLocal(m_id, methodName, parameters, false);
            return;
        }
        if (targetPeerID == m_id)
        {
            HandleLocal(m_id, methodName, parameters, false);
            return;
        }
        ZNetPeer target = ZNet.instance != null ? ZNet.instance.GetPeer(targetPeerID) : null;
        if (target != null) PrintRemote(target, methodName, parameters);
    }

    /// <summary>Host side: a remote player's game sends this call (from peer "sender") to this
    /// peer. The typed arguments are turned into the handler's parameter types, or packed in
    /// order into a ZPackage when the handler takes one. Returns false when no handler exists or
    /// the arguments do not fit it.</summary>
    public bool Deliver(long sender, string method, params object[] args)
    {
        return HandleLocal(sender, method, args ?? new object[0], true);
    }

    private bool HandleLocal(long sender, string method, object[] args, bool packIntoPackage)
    {
        ZRpcHandler h;
        if (method == null || !m_functions.TryGetValue(method, out h)) return false;
        return h.Invoke(method, sender, args, packIntoPackage);
    }

    private static void PrintRemote(ZNetPeer peer, string method, object[] args)
    {
        System.Console.WriteLine("-> " + peer.m_playerName + ": " + method + ZRpcHandler.Describe(args));
    }
}

// ---------------------------------------------------------------------------------------------
// The session: ZNet and its peers
// ---------------------------------------------------------------------------------------------

/// <summary>The connection of a remote peer; its host name is the player's platform id.</summary>
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public bool m_connected = true;
    public ZSocket(string hostName) { m_hostName = hostName ?? ""; }
    public string GetHostName() { return m_hostName; }
    public bool IsConnected() { return m_connected; }
}

/// <summary>A remote peer (another player's game) connected to this server.</summary>
public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public bool m_server;
    public ISocket m_socket;

    public bool IsReady() { return true; }
    public Vector3 GetRefPos() { return m_refPos; }

    public override string ToString() { return m_playerName + " (" + m_uid + ")"; }
}

/// <summary>The world session. This peer is the server: a host-mode world with the local player
/// or (ZNet.Dedicated) a dedicated server. Set the static host fields before the component is
/// added; remote peers come and go with AddPeer / RemovePeer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // ---- host-side settings, read at Awake ----
    /// <summary>Name of the world the next ZNet opens.</summary>
    public static string WorldName = "world";
    /// <summary>A dedicated (headless) server with no local player.</summary>
    public static bool Dedicated;
    /// <summary>This peer's uid (session id), nonzero.</summary>
    public static long LocalUid = 1000L;
    /// <summary>The local player's platform id (its host name).</summary>
    public static string LocalHostName = "Steam_76561198000001000";
    /// <summary>The admin list: host names (platform ids) of the server's admins.</summary>
    public static readonly List<string> Admins = new List<string>();

    /// <summary>What the game tells about each player online.</summary>
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public string m_serverAssignedDisplayName;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private string m_worldName = "";
    private bool m_isServer;
    private bool m_isDedicated;
    private bool m_shutDown;
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private long m_nextPeerUid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = true;
        m_isDedicated = Dedicated;
        m_worldName = WorldName ?? "";
        long uid = LocalUid != 0L ? LocalUid : 1000L;
        m_nextPeerUid = uid + 1;
        ZDOMan.instance = new ZDOMan(uid);
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
        ZRoutedRpc.instance.SetUID(uid);
        ZLog.Log("ZNet: world \"" + m_worldName + "\" opened" + (m_isDedicated ? " (dedicated server)" : ""));
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The world closes: networked objects go, the peers and the world's ZDOs are dropped,
    /// ZRoutedRpc.instance and ZDOMan.instance are cleared and the ZNet object is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shutDown) return;
        m_shutDown = true;
        ZLog.Log("ZNet Shutdown");
        ZNetScene.ShutdownInstances();
        m_peers.Clear();
        m_players.Clear();
        if (ZDOMan.instance != null) ZDOMan.instance.ShutDown();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
        UnityEngine.Object.Destroy(gameObject);
    }

    // ---- this peer ----
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public long GetUID() { return ZDOMan.GetSessionID(); }
    public string GetWorldName() { return m_worldName; }
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || IsAdmin(LocalHostName); }

    public bool IsAdmin(string hostName)
    {
        if (string.IsNullOrEmpty(hostName)) return false;
        string bare = new PlatformUserID(hostName).m_userID;
        foreach (string a in Admins)
        {
            if (string.IsNullOrEmpty(a)) continue;
            // "Steam_123" and a bare "123" name the same account.
            if (a == hostName || new PlatformUserID(a).m_userID == bare) return true;
        }
        return false;
    }

    public double GetTimeSeconds() { return m_netTime; }
    public DateTime GetTime() { return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond)); }

    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public void SetPublicReferencePosition(bool pub) { m_publicReferencePosition = pub; }
    public bool IsReferencePositionPublic() { return m_publicReferencePosition; }

    // ---- peers ----
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_playerName == name) return p;
        return null;
    }

    public ZNetPeer GetPeerByHostName(string hostName)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_socket != null && p.m_socket.GetHostName() == hostName) return p;
        return null;
    }

    /// <summary>The server's peer; none here, since this peer is the server.</summary>
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p;
        return null;
    }

    public int GetNrOfPlayers() { return GetPlayerList().Count; }

    /// <summary>Everyone online: the local player (host mode) and every remote peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated && Player.m_localPlayer != null)
        {
            Player local = Player.m_localPlayer;
            ZNetView nv = local.GetComponent<ZNetView>();
            UserInfo user = UserInfo.GetLocalUser();
            m_players.Add(new PlayerInfo
            {
                m_name = user.Name,
                m_host = LocalHostName,
                m_characterID = nv != null && nv.GetZDO() != null ? nv.GetZDO().m_uid : ZDOID.None,
                m_userInfo = user,
                m_serverAssignedDisplayName = user.Name,
                m_publicPosition = m_publicReferencePosition,
                m_position = local.transform.position,
            });
        }
        foreach (ZNetPeer p in m_peers)
        {
            string host = p.m_socket != null ? p.m_socket.GetHostName() : "";
            ZDO character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            m_players.Add(new PlayerInfo
            {
                m_name = p.m_playerName,
                m_host = host,
                m_characterID = p.m_characterID,
                m_userInfo = new UserInfo { Name = p.m_playerName, UserId = new PlatformUserID(host) },
                m_serverAssignedDisplayName = p.m_playerName,
                m_publicPosition = p.m_publicRefPos,
                m_position = character != null ? character.GetPosition() : p.m_refPos,
            });
        }
        return m_players;
    }

    /// <summary>The online player with this platform id.</summary>
    public static bool TryGetPlayerByPlatformUserID(PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        playerInfo = default(PlayerInfo);
        if (instance == null) return false;
        foreach (PlayerInfo p in instance.GetPlayerList())
        {
            if (p.m_userInfo != null && p.m_userInfo.UserId == platformUserID)
            {
                playerInfo = p;
                return true;
            }
        }
        return false;
    }

    /// <summary>Host side: another player comes online. The peer gets a uid (the next free one
    /// unless given), a host name (platform id; made from the uid unless given) and a character ZDO
    /// owned by that peer, at the position, holding ZDOVars.s_playerID and s_playerName.</summary>
    public ZNetPeer AddPeer(string name, long playerID, Vector3 position, string hostName = null, long uid = 0L)
    {
        if (uid == 0L)
        {
            while (GetPeer(m_nextPeerUid) != null || m_nextPeerUid == GetUID()) m_nextPeerUid++;
            uid = m_nextPeerUid++;
        }
        else RemovePeer(uid);
        if (string.IsNullOrEmpty(hostName)) hostName = "Steam_" + (76561198000000000L + uid).ToString(CultureInfo.InvariantCulture);
        ZNetPeer peer = new ZNetPeer
        {
            m_uid = uid,
            m_playerID = playerID,
            m_playerName = name ?? "",
            m_refPos = position,
            m_socket = new ZSocket(hostName),
        };
        if (ZDOMan.instance != null)
        {
            ZDO character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position, "Player".GetStableHashCode());
            character.SetOwner(uid);
            character.Set(ZDOVars.s_playerID, playerID);
            character.Set(ZDOVars.s_playerName, peer.m_playerName);
            peer.m_characterID = character.m_uid;
        }
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Host side: a remote player leaves; its character ZDO goes with it.</summary>
    public bool RemovePeer(long uid)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null) return false;
        m_peers.Remove(peer);
        if (peer.m_socket is ZSocket) ((ZSocket)peer.m_socket).m_connected = false;
        if (ZDOMan.instance != null)
        {
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null) ZDOMan.instance.DestroyZDO(character);
        }
        return true;
    }
}

// ---------------------------------------------------------------------------------------------
// GameObjects bound to ZDOs
// ---------------------------------------------------------------------------------------------

/// <summary>Binds a GameObject to a ZDO. In Awake it makes a new ZDO owned by this peer at the
/// object's position, with the prefab's hash (not when m_forceDisableInit is set or there is no
/// ZDOMan, e.g. for prefab templates). Per-object RPCs registered here are delivered locally when
/// this peer owns the object, otherwise printed for the owning peer.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Host side: set while making prefab templates, so their Awake makes no ZDO.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private Dictionary<string, ZRpcHandler> m_functions = new Dictionary<string, ZRpcHandler>();

    private void Awake()
    {
        // A copy made by Instantiate starts unbound, with handlers of its own.
        m_zdo = null;
        m_functions = new Dictionary<string, ZRpcHandler>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        ZNetScene.AddInstance(m_zdo, this);
    }

    private void Start()
    {
        // Placement may set the pose after Awake; the owner's ZDO takes it.
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDO zdo = m_zdo;
        ZNetScene.RemoveInstance(zdo, this);
        m_zdo = null;
        // Nothing here unloads and reloads, so an object of ours that goes takes its ZDO along.
        if (zdo.IsValid() && zdo.IsOwner() && ZDOMan.instance != null && zdo.m_man == ZDOMan.instance)
            ZDOMan.instance.DestroyZDO(zdo);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public bool HasOwner() { return IsValid() && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }
    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }
    public bool IsPersistent() { return m_persistent; }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else ZNetScene.DestroyNetworked(gameObject);
    }

    // ---- per-object RPCs ----
    public void Register(string name, Action<long> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name] = new ZRpcHandler(f); }
    public void Unregister(string name) { if (name != null) m_functions.Remove(name); }

    /// <summary>A call to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        long owner = m_zdo != null ? m_zdo.GetOwner() : 0L;
        InvokeRPC(owner == 0L ? ZDOMan.GetSessionID() : owner, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (parameters == null) parameters = new object[0];
        long me = ZDOMan.GetSessionID();
        if (targetID == Everybody && ZNet.instance != null)
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
                System.Console.WriteLine("-> " + peer.m_playerName + ": " + method + ZRpcHandler.Describe(parameters));
        if (targetID == Everybody || targetID == me)
        {
            ZRpcHandler h;
            if (m_functions.TryGetValue(method, out h)) h.Invoke(method, me, parameters, false);
            return;
        }
        ZNetPeer target = ZNet.instance != null ? ZNet.instance.GetPeer(targetID) : null;
        if (target != null) System.Console.WriteLine("-> " + target.m_playerName + ": " + method + ZRpcHandler.Describe(parameters));
    }

    /// <summary>Host side: a remote peer's call to this object, handled here.</summary>
    public bool Deliver(long sender, string method, params object[] args)
    {
        ZRpcHandler h;
        if (method == null || !m_functions.TryGetValue(method, out h)) return false;
        return h.Invoke(method, sender, args ?? new object[0], true);
    }
}

/// <summary>The networked scene: the named prefabs (m_prefabs, by hash in m_namedPrefabs) and the
/// live objects bound to ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private static readonly Dictionary<ZDO, ZNetView> s_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host side: registers a prefab under its name.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        GameObject go = GetPrefab(name.GetStableHashCode());
        if (go != null) return go;
        foreach (GameObject p in m_prefabs) if (p != null && p.name == name) return p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null && p.name == name) return p;
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject go;
        if (m_namedPrefabs.TryGetValue(hash, out go) && go != null) return go;
        return null;
    }

    public int GetPrefabHash(GameObject go) { return Utils.GetPrefabName(go).GetStableHashCode(); }

    public bool HasPrefab(int hash) { return GetPrefab(hash) != null; }

    /// <summary>Everything here is loaded.</summary>
    public bool IsAreaReady(Vector3 point) { return true; }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo)
    {
        ZNetView nv;
        if (zdo != null && s_instances.TryGetValue(zdo, out nv) && nv != null) return nv.gameObject;
        return null;
    }

    /// <summary>Removes a networked object: its ZDO goes (when this peer owns it) and the object is
    /// destroyed.</summary>
    public void Destroy(GameObject go)
    {
        DestroyNetworked(go);
    }

    internal static void DestroyNetworked(GameObject go)
    {
        if (go == null) return;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDO zdo = nv.GetZDO();
            nv.ResetZDO();
            s_instances.Remove(zdo);
            if (zdo.IsValid() && zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Every live networked object, by its ZDO.</summary>
    public List<ZNetView> GetInstances()
    {
        List<ZNetView> list = new List<ZNetView>();
        foreach (ZNetView nv in s_instances.Values) if (nv != null) list.Add(nv);
        return list;
    }

    internal static void AddInstance(ZDO zdo, ZNetView nv) { s_instances[zdo] = nv; }

    internal static void RemoveInstance(ZDO zdo, ZNetView nv)
    {
        ZNetView cur;
        if (s_instances.TryGetValue(zdo, out cur) && (cur == nv || cur == null)) s_instances.Remove(zdo);
    }

    /// <summary>The world closes: every networked object is unbound and destroyed.</summary>
    internal static void ShutdownInstances()
    {
        List<ZNetView> views = new List<ZNetView>(s_instances.Values);
        s_instances.Clear();
        foreach (ZNetView nv in views)
        {
            if (nv == null) continue;
            nv.ResetZDO();
            UnityEngine.Object.Destroy(nv.gameObject);
        }
    }
}

/// <summary>Keeps a moving object's pose and its ZDO together: the owner writes its transform to
/// the ZDO, others take the ZDO's pose.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}
