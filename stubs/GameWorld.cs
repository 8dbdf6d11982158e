// Stand-in for the game's pieces and world (Valheim, global namespace): Piece (+Requirement,
// PieceCategory), PieceTable, CraftingStation, WearNTear, PrivateArea (wards), Door, Container,
// Smelter, Plant, the trees, rocks and pickables the plug-in clears, the Interactable and Hoverable
// interfaces, the terrain (WorldGenerator, ZoneSystem, Heightmap, TerrainComp, ClutterSystem),
// SpawnSystem, HitData and DamageTypes.
// Plain but working: a piece's creator and health, a ward's enabled flag and permitted players, a
// door's state and a smelter's last update time live in the object's ZDO; heights are held in each
// zone's heightmap grid (the world generator's ground plus the zone's terrain compiler's deltas,
// which it keeps in its ZDO, so they are saved with the world).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something the player can use (E; alt = with shift).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>Something that shows a text while the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();
}

// ============================================================== damage

public struct DamageTypes
{
    public float m_blunt;

    public void Modify(float multiplier) { m_blunt *= multiplier; }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
}

// ============================================================== pieces

/// <summary>A buildable piece: its recipe and its creator (a player id in the ZDO).</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Max = 8 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>Given back when the piece is removed or destroyed.</summary>
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public int m_comfort;
    // placement rules (kept as set; the stand-in's hammer places anywhere)
    public bool m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_waterPiece, m_noInWater, m_notOnWood,
        m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor, m_noClipping, m_onlyInTeleportArea,
        m_allowRotatedOverlap, m_clipGround, m_clipEverything;

    /// <summary>Every live piece within radius of the point.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    /// <summary>The player id of the one who placed the piece (0: none).</summary>
    public long GetCreator()
    {
        ZNetView nv = GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public void SetCreator(long uid, PlatformUserID platformUserID = default(PlatformUserID))
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        nv.ClaimOwnership();
        nv.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    /// <summary>Whether the local player placed this piece.</summary>
    public bool IsCreator()
    {
        long me = LocalPlayerID();
        return me != 0L && GetCreator() == me;
    }

    public bool CanBeRemoved() { return m_canBeRemoved; }

    internal static long LocalPlayerID()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null ? profile.GetPlayerID() : 0L;
    }

    /// <summary>Drops the recoverable part of the recipe as items, in stacks the items allow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            if (!r.m_recover) continue;
            ItemDrop.ItemData template = r.m_resItem.m_itemData;
            for (int left = r.m_amount; left > 0; left -= template.m_shared.m_maxStackSize)
            {
                ItemDrop.ItemData d = template.Clone();
                d.m_dropPrefab = r.m_resItem.gameObject;
                d.m_stack = Math.Min(left, template.m_shared.m_maxStackSize);
                ItemDrop.DropItem(d, d.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
}

/// <summary>The pieces a building tool offers (the hammer's table).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }

// ============================================================== structure

/// <summary>A piece's health (in the ZDO; at zero the piece is destroyed and its resources drop)
/// and support. The stand-in has no structural wear: a piece is always fully supported.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public MaterialType m_materialType = MaterialType.Wood;

    private ZNetView m_nview;
    private float m_support;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateSupport();
    }

    public float GetHealth() { return m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health; }

    public void Damage(HitData hit) { RPC_Damage(ZDOMan.GetSessionID(), hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        float health = GetHealth() - hit.m_damage.m_blunt;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f) Destroy(hit, false);
    }

    /// <summary>Takes the piece down (the hammer's remove); its resources drop unless blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false) { Destroy(null, blockDrop); }

    /// <summary>The piece is gone: its resources drop (unless blocked) and the object leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool blockDrop)
    {
        Piece piece = GetComponent<Piece>();
        if (piece != null && !blockDrop) piece.DropResources(hitData);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        GetMaterialProperties(out m_support, out _, out _, out _);
    }

    /// <summary>The most support the material has, the least it needs, and what it loses per metre
    /// sideways and upwards.</summary>
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        bool stone = m_materialType == MaterialType.Stone;
        maxSupport = stone ? 1000f : 100f;
        minSupport = stone ? 100f : 10f;
        horizontalLoss = stone ? 0.5f : 0.2f;
        verticalLoss = 0.125f;
    }
}

// ============================================================== ward

/// <summary>A ward: once placed it is enabled, and then only its creator and the permitted players
/// may build, remove and open things within its radius.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ward";
    public float m_radius = 32f;

    private Piece m_piece;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_nview.Register<long>("TogglePermitted", RPC_TogglePermitted);
    }

    public bool IsEnabled()
    {
        return m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", m_piece.GetCreator() != 0L);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    private List<long> Permitted()
    {
        List<long> ids = new List<long>();
        foreach (string s in m_nview.GetZDO().GetString("permitted", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            ids.Add(long.Parse(s));
        return ids;
    }

    /// <summary>Whether the player is on the ward's list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPermitted(long playerID)
    {
        return m_nview.IsValid() && Permitted().Contains(playerID);
    }

    /// <summary>Adds the player to the list, or takes them off it (while the ward is off).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TogglePermitted(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        List<long> ids = Permitted();
        if (IsPermitted(playerID)) ids.Remove(playerID);
        else ids.Add(playerID);
        m_nview.GetZDO().Set("permitted", string.Join(",", ids));
    }

    /// <summary>The creator switches the ward on or off; others put themselves on or off the list
    /// while it is off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null) return false;
        if (m_piece.IsCreator())
        {
            bool on = IsEnabled();
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set("enabled", !on);
            return true;
        }
        if (IsEnabled())
        {
            player.Message(MessageHud.MessageType.Center, m_name + " is active");
            return false;
        }
        m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + (IsEnabled() ? " ( Active )" : " ( Inactive )");
    }

    /// <summary>Whether the local player may act at the point: not when an enabled ward covering it
    /// (with wardCheck: any ward) denies them and none grants them access. flash: say so.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        bool denied = false, granted = false;
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            if (!area.IsInside(point, radius) || (!wardCheck && !area.IsEnabled())) continue;
            if (area.m_piece.IsCreator() || area.IsPermitted(Piece.LocalPlayerID())) granted = true;
            else denied = true;
        }
        if (!denied || granted) return true;
        if (flash && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This area is protected by a ward");
        return false;
    }
}

// ============================================================== doors, chests

/// <summary>A door: E opens or closes it (ward permitting); its state is in the ZDO.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";

    private ZDO Zdo() { return GetComponent<ZNetView>().GetZDO(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        GetComponent<ZNetView>().ClaimOwnership();
        Zdo().Set("state", Zdo().GetInt("state", 0) == 0 ? 1 : 0);
        return true;
    }

    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Zdo().GetInt("state", 0) != 0 ? "Close" : "Open");
    }
}

/// <summary>A chest: E opens it (ward permitting).</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (PrivateArea.CheckAccess(transform.position, 0f, true, false) && InventoryGui.instance != null) InventoryGui.instance.Show();
        return true;
    }

    public string GetHoverText() { return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open"; }
}

// ============================================================== production

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>Seconds since the last call (whose time is kept in the ZDO).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private double GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        long last = zdo.GetLong("StartTime", now.Ticks);
        zdo.Set("StartTime", now.Ticks);
        return (now - new DateTime(last)).TotalSeconds;
    }
}

public class Plant : MonoBehaviour
{
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    /// <summary>Seconds this plant needs to grow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetGrowTime() { return m_growTime; }
}

// ============================================================== vegetation and rocks (the plug-in only asks their type)

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }

// ============================================================== terrain

/// <summary>The natural ground of the world: a fixed, gentle rolling height field.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(int seed)
    {
        System.Random r = new System.Random(seed);
        m_offsetX = (float)(r.NextDouble() * 1000.0);
        m_offsetZ = (float)(r.NextDouble() * 1000.0);
    }

    /// <summary>The natural ground height at a world x/z: 35 (the sea is at 30), hills of ±4.</summary>
    public float GetHeight(float wx, float wy)
    {
        float x = wx + m_offsetX, z = wy + m_offsetZ;
        float hills = Mathf.Sin(x * 0.031f) * Mathf.Cos(z * 0.027f) * 0.75f
                    + Mathf.Sin((x + z) * 0.073f) * 0.25f;
        return 35f + 4f * hills;
    }
}

/// <summary>The ground of one zone: a grid of (m_width+1)² heights m_scale apart, centred on the
/// object: the world generator's height plus the zone's terrain compiler's changes.</summary>
public class Heightmap : MonoBehaviour
{
    public int m_width = 64;
    public float m_scale = 1f;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private const string CompilerName = "_TerrainCompiler";

    private TerrainComp m_comp;
    /// <summary>null: rebuilt when next read.</summary>
    private float[] m_heights;

    /// <summary>The stand-in has no distant (low detail) heightmaps.</summary>
    public bool IsDistantLod { get { return false; } }

    private void Awake()
    {
        s_heightmaps.Add(this);
        // The zone's terrain changes saved with the world come back with it.
        ZDO saved = ZDOMan.instance != null ? ZDOMan.instance.FindUnbound(CompilerName.GetStableHashCode(), transform.position) : null;
        if (saved == null) return;
        ZNetView.s_loadedZDO = saved;
        GetAndCreateTerrainCompiler();
    }

    private void OnDestroy() { s_heightmaps.Remove(this); }

    private bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    /// <summary>The heightmap under the point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h.IsPointInside(point, 0f)) return h;
        return null;
    }

    /// <summary>Every heightmap that reaches within radius of the point.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h.IsPointInside(point, radius)) heightmaps.Add(h);
    }

    private float[] Heights()
    {
        if (m_heights != null) return m_heights;
        int n = m_width + 1, half = m_width / 2;
        m_heights = new float[n * n];
        Vector3 o = transform.position;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                m_heights[z * n + x] = WorldGenerator.instance.GetHeight(o.x + (x - half) * m_scale, o.z + (z - half) * m_scale)
                    + (m_comp != null ? m_comp.GetHeightDelta(z * n + x) : 0f);
        return m_heights;
    }

    /// <summary>The height of grid vertex (x, y).</summary>
    public float GetHeight(int x, int y)
    {
        return Heights()[Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width)];
    }

    /// <summary>The ground height at a world point on this heightmap (between the vertices).</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos, 0f)) return false;
        float[] h = Heights();
        Vector3 local = worldPos - transform.position;
        float fx = Mathf.Clamp(local.x / m_scale + m_width / 2, 0f, m_width);
        float fz = Mathf.Clamp(local.z / m_scale + m_width / 2, 0f, m_width);
        int x0 = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1);
        int z0 = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        int n = m_width + 1;
        float a = Mathf.Lerp(h[z0 * n + x0], h[z0 * n + x0 + 1], tx);
        float b = Mathf.Lerp(h[(z0 + 1) * n + x0], h[(z0 + 1) * n + x0 + 1], tx);
        height = Mathf.Lerp(a, b, tz);
        return true;
    }

    /// <summary>This zone's terrain compiler, made when there is none yet.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_comp != null) return m_comp;
        GameObject go = new GameObject(CompilerName);
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        m_comp = go.AddComponent<TerrainComp>();
        return m_comp;
    }

    /// <summary>The heights are rebuilt (here always when next read).</summary>
    public void Poke(int priority, bool delayed) { m_heights = null; }
}

/// <summary>A zone's terrain changes: per grid vertex a level delta, a smooth delta and whether it
/// is modified.</summary>
public class TerrainComp : MonoBehaviour
{
    private const string DataKey = "terrain";
    private Heightmap m_hmap;
    private bool m_initialized;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;

    private void Awake()
    {
        m_hmap = Heightmap.FindHeightmap(transform.position);
        int n = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        string saved = GetComponent<ZNetView>().GetZDO().GetString(DataKey);
        if (saved.Length > 0)
            using (BinaryReader r = new BinaryReader(new MemoryStream(Convert.FromBase64String(saved))))
                for (int i = 0; i < n; i++) { m_levelDelta[i] = r.ReadSingle(); m_smoothDelta[i] = r.ReadSingle(); m_modifiedHeight[i] = r.ReadBoolean(); }
        m_initialized = true;
    }

    /// <summary>How much the compiler moves vertex i (0 where unmodified).</summary>
    public float GetHeightDelta(int i) { return m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f; }

    /// <summary>The changes take effect: they are kept in the ZDO and the heightmap is rebuilt from them.</summary>
    private void Save(bool pokeHeightmap)
    {
        MemoryStream data = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(data))
            for (int i = 0; i < m_levelDelta.Length; i++) { w.Write(m_levelDelta[i]); w.Write(m_smoothDelta[i]); w.Write(m_modifiedHeight[i]); }
        GetComponent<ZNetView>().GetZDO().Set(DataKey, Convert.ToBase64String(data.ToArray()));
        m_hmap.Poke(0, !pokeHeightmap);
    }
}

/// <summary>The grass: only drawn, so there is nothing to rebuild.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) { }
}

/// <summary>The world's zones (64 m square): those around the local player (or the network
/// reference point) are loaded, each with its heightmap and spawn system; ground heights come
/// from the loaded heightmaps.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private const float ZoneSize = 64f;
    /// <summary>Zones loaded in every direction around the centre zone.</summary>
    private const int ActiveArea = 2;

    private readonly Dictionary<(int, int), GameObject> m_zones = new Dictionary<(int, int), GameObject>();

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator(12345);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (GameObject z in m_zones.Values) Destroy(z);
    }

    // Zones load around the local player and around the network's reference point (where the
    // game is about to put the player, e.g. a respawn point).
    private void Update()
    {
        if (Player.m_localPlayer != null) Load(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null) Load(ZNet.instance.GetReferencePosition());
    }

    private void Load(Vector3 p)
    {
        int cx = Mathf.FloorToInt((p.x + ZoneSize * 0.5f) / ZoneSize);
        int cz = Mathf.FloorToInt((p.z + ZoneSize * 0.5f) / ZoneSize);
        for (int z = cz - ActiveArea; z <= cz + ActiveArea; z++)
            for (int x = cx - ActiveArea; x <= cx + ActiveArea; x++)
            {
                if (m_zones.ContainsKey((x, z))) continue;
                GameObject go = new GameObject("Zone " + x + "," + z);
                go.transform.position = new Vector3(x * ZoneSize, 0f, z * ZoneSize);
                go.AddComponent<Heightmap>();
                go.AddComponent<SpawnSystem>();
                m_zones[(x, z)] = go;
            }
    }

    /// <summary>The ground height at the point (the natural ground where no zone is loaded).</summary>
    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float h);
        return h;
    }

    /// <summary>The ground height at the point; false (with the natural ground height) where no
    /// zone is loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.GetWorldHeight(p, out height)) return true;
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return false;
    }
}

/// <summary>A zone's monster spawning: decides whether a point is good for a spawn.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    private void Awake() { m_instances.Add(this); }

    private void OnDestroy() { m_instances.Remove(this); }

    /// <summary>A point is good outside every enabled ward.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            if (area.IsEnabled() && area.IsInside(spawnPoint, 0f)) return false;
        return true;
    }
}
