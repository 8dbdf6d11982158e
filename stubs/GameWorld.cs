// Stand-in for the game's pieces and world (Valheim, global namespace): Piece (+Requirement,
// PieceCategory), PieceTable, WearNTear, PrivateArea (wards), Door, Container, Smelter, Plant,
// Pickable, Destructible, TreeBase, TreeLog, MineRock, MineRock5, CraftingStation, Sign, the
// Interactable and Hoverable interfaces, the terrain (WorldGenerator, ZoneSystem, Heightmap,
// TerrainComp, ClutterSystem), SpawnSystem, HitData and DamageTypes.
// Written from the plug-in's calls. Plain but working: a piece's creator, health, a ward's enabled
// flag and permitted players, a door's state, a smelter's start time, a plant's planting time and
// a terrain compiler's deltas live in the object's ZDO; heights are held in each zone's heightmap
// grid (the world generator's ground plus the compiler's deltas).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// ============================================================== interfaces

/// <summary>Something the player can use (E; alt = with shift).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something that shows a text while the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// ============================================================== damage

/// <summary>Amounts of each kind of damage.</summary>
public struct DamageTypes
{
    public float m_damage;
    public float m_blunt;
    public float m_slash;
    public float m_pierce;
    public float m_chop;
    public float m_pickaxe;
    public float m_fire;
    public float m_frost;
    public float m_lightning;
    public float m_poison;
    public float m_spirit;

    /// <summary>Scales every kind by the multiplier.</summary>
    public void Modify(float multiplier)
    {
        m_damage *= multiplier;
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
        m_chop *= multiplier;
        m_pickaxe *= multiplier;
        m_fire *= multiplier;
        m_frost *= multiplier;
        m_lightning *= multiplier;
        m_poison *= multiplier;
        m_spirit *= multiplier;
    }

    /// <summary>The damage done to creatures (tool damage, chop and pickaxe, not counted).</summary>
    public float GetTotalDamage()
    {
        return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public override string ToString()
    {
        return (GetTotalDamage() + m_chop + m_pickaxe).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>One hit: its damage, where it landed and who dealt it.</summary>
public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public HitData() { }

    /// <summary>A hit of plain damage.</summary>
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public override string ToString() { return "HitData(" + m_damage + ")"; }
}

// ============================================================== pieces

/// <summary>A buildable piece: its recipe, its creator (a player id in the ZDO) and the pieces near a point.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    /// <summary>One ingredient of the recipe.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Given back when the piece is removed or destroyed.</summary>
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public int m_comfort;

    // placement rules (kept as set; the stand-in's hammer places anywhere)
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowRotatedOverlap;
    public bool m_clipGround;
    public bool m_clipEverything;

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private ZNetView m_nview;
    /// <summary>The creator while there is no ZDO to keep it.</summary>
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    private ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    /// <summary>Every live piece within radius of the point.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        s_allPieces.RemoveAll(x => x == null);
        foreach (Piece piece in s_allPieces)
        {
            if (!piece.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }

    /// <summary>The player id of the one who placed the piece (0: none).</summary>
    public long GetCreator()
    {
        ZNetView nv = View();
        if (nv != null && nv.IsValid()) return nv.GetZDO().GetLong(ZDOVars.s_creator, m_creator);
        return m_creator;
    }

    public void SetCreator(long uid, PlatformUserID platformUserID = default(PlatformUserID))
    {
        m_creator = uid;
        ZNetView nv = View();
        if (nv != null && nv.IsValid())
        {
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(ZDOVars.s_creator, uid);
            if (platformUserID.IsValid) nv.GetZDO().Set("creatorPlatform", platformUserID.ToString());
        }
    }

    /// <summary>Whether the local player placed this piece.</summary>
    public bool IsCreator()
    {
        long me = LocalPlayerID();
        return me != 0L && GetCreator() == me;
    }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    public bool CanBeRemoved() { return m_canBeRemoved; }

    internal static long LocalPlayerID()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerID();
        if (Game.instance != null && Game.instance.GetPlayerProfile() != null) return Game.instance.GetPlayerProfile().GetPlayerID();
        return 0L;
    }

    /// <summary>Drops the recoverable part of the recipe as items in the world, in stacks the items allow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        if (m_resources == null) return;
        Vector3 pos = transform.position + Vector3.up * 0.5f;
        foreach (Requirement r in m_resources)
        {
            if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop.ItemData template = r.m_resItem.m_itemData;
            if (template == null) continue;
            int max = Math.Max(1, template.m_shared != null ? template.m_shared.m_maxStackSize : 1);
            int left = r.m_amount;
            while (left > 0)
            {
                int n = Math.Min(left, max);
                ItemDrop.ItemData d = template.Clone();
                d.m_dropPrefab = r.m_resItem.gameObject;
                d.m_stack = n;
                ItemDrop.DropItem(d, n, pos, Quaternion.identity);
                left -= n;
            }
        }
    }
}

/// <summary>The pieces a building tool offers (the hammer's table).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
}

/// <summary>A crafting station: pieces needing it are built within its range.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();

    private void Awake() { if (!s_stations.Contains(this)) s_stations.Add(this); }

    private void OnDestroy() { s_stations.Remove(this); }

    /// <summary>A station of that name whose build range covers the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in s_stations)
        {
            if (s == null || s.m_name != name) continue;
            if (Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        }
        return null;
    }
}

// ============================================================== structure

/// <summary>A piece's health and support. Health is kept in the ZDO; a piece at zero health is
/// destroyed (its resources drop). Support comes from the ground or from supporting neighbours
/// and fades with distance; a piece that cares about support and has too little takes damage.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    /// <summary>Whether this piece carries others.</summary>
    public bool m_supports = true;
    public MaterialType m_materialType = MaterialType.Wood;

    /// <summary>Distance within which pieces carry each other.</summary>
    public const float SupportRange = 4f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    private ZNetView m_nview;
    private Piece m_piece;
    private float m_support;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        float max, min, h, v;
        GetMaterialProperties(out max, out min, out h, out v);
        m_support = max;
        if (!s_allInstances.Contains(this)) s_allInstances.Add(this);
        // Registered whatever the order of the components' Awake (the view keeps its handlers
        // from the start).
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        }
    }

    private void Start()
    {
        InvokeRepeating("UpdateWear", 1f, 1f);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    private bool Valid()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid();
    }

    public float GetHealth()
    {
        return Valid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    }

    public float GetSupport() { return m_support; }

    /// <summary>A hit on the piece (handled by the piece's owner).</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || !Valid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !Valid() || !m_nview.IsOwner()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        float damage = hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f) Destroy(hit, false);
    }

    /// <summary>Takes the piece down (the hammer's remove); its resources drop unless blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (!Valid()) return;
        m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (!Valid() || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    /// <summary>The piece is gone: resources drop (unless blocked) and the object leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!Valid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        if (!blockDrop && m_piece != null) m_piece.DropResources(hitData);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    private void UpdateWear()
    {
        if (!Valid() || !m_nview.IsOwner()) return;
        UpdateSupport();
        if (m_noSupportWear) return;
        float max, min, h, v;
        GetMaterialProperties(out max, out min, out h, out v);
        if (m_support >= min) return;
        // Without enough support the piece breaks apart over a few seconds.
        HitData hit = new HitData(m_health * 0.34f);
        hit.m_point = transform.position;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>Full support on the ground; otherwise the best a supporting neighbour passes on,
    /// less the loss over the distance (horizontal and upward).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        float max, min, hLoss, vLoss;
        GetMaterialProperties(out max, out min, out hLoss, out vLoss);
        if (IsGrounded())
        {
            m_support = max;
            return;
        }
        Vector3 me = transform.position;
        float best = 0f;
        foreach (WearNTear o in s_allInstances)
        {
            if (o == null || o == this || !o.m_supports || !o.gameObject.activeInHierarchy) continue;
            Vector3 d = me - o.transform.position;
            if (d.sqrMagnitude > SupportRange * SupportRange) continue;
            float horizontal = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            float up = Mathf.Max(0f, d.y);
            float s = Mathf.Min(o.m_support, max) - max * (hLoss * horizontal + vLoss * up);
            if (s > best) best = s;
        }
        m_support = Mathf.Clamp(best, 0f, max);
    }

    private bool IsGrounded()
    {
        if (ZoneSystem.instance == null) return true;
        Vector3 p = transform.position;
        return p.y - ZoneSystem.instance.GetGroundHeight(p) < 1f;
    }

    /// <summary>Support of the material: the most it has, the least it needs, and what it loses
    /// per metre sideways and upwards (as fractions of the most).</summary>
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone:
                maxSupport = 1000f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.125f; break;
            case MaterialType.Iron:
                maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07f; verticalLoss = 0.07f; break;
            case MaterialType.HardWood:
                maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.14f; verticalLoss = 0.1f; break;
            case MaterialType.Marble:
            case MaterialType.Ashstone:
                maxSupport = 1500f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.125f; break;
            case MaterialType.Ancient:
                maxSupport = 5000f; minSupport = 10f; horizontalLoss = 0.1f; verticalLoss = 0.1f; break;
            default:
                maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.2f; verticalLoss = 0.125f; break;
        }
    }
}

// ============================================================== ward

/// <summary>A ward: while enabled, only its creator and the permitted players may build, remove and
/// open things within its radius. The enabled flag and the permitted list live in the ZDO.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ward";
    public float m_radius = 32f;

    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    private Piece m_piece;
    private ZNetView m_nview;

    private const string EnabledKey = "enabled";
    private const string InitKey = "wardInit";
    private const string CreatorNameKey = "creatorName";
    private const string PermittedKey = "permitted";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null) return;
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
    }

    private void Start()
    {
        // A ward placed by a player starts enabled.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(InitKey, false)) return;
        zdo.Set(InitKey, true);
        if (m_piece != null && m_piece.IsPlacedByPlayer())
        {
            zdo.Set(EnabledKey, true);
            if (zdo.GetString(CreatorNameKey, "") == "") zdo.Set(CreatorNameKey, PlayerName(m_piece.GetCreator()));
        }
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    /// <summary>Records the creator's name (when placed).</summary>
    public void Setup(string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(CreatorNameKey, name ?? "");
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(EnabledKey, false);
    }

    public void SetEnabled(bool enabled)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(EnabledKey, enabled);
    }

    public string GetCreatorName()
    {
        string n = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(CreatorNameKey, "") : "";
        if (n == "" && m_piece != null) n = PlayerName(m_piece.GetCreator());
        return n;
    }

    private static string PlayerName(long playerID)
    {
        if (playerID == 0L) return "";
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetPlayerID() == playerID) return p.GetPlayerName();
        return "";
    }

    /// <summary>Whether the point (with a margin) lies within the ward's radius, on the ground plane.</summary>
    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    /// <summary>The players on the ward's own list, with their names.</summary>
    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
        if (m_nview == null || !m_nview.IsValid()) return list;
        ZDO zdo = m_nview.GetZDO();
        int n = zdo.GetInt(PermittedKey, 0);
        for (int i = 0; i < n; i++)
            list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
        return list;
    }

    private void SetPermittedPlayers(List<KeyValuePair<long, string>> list)
    {
        ZDO zdo = m_nview.GetZDO();
        int old = zdo.GetInt(PermittedKey, 0);
        for (int i = 0; i < list.Count; i++)
        {
            zdo.Set("pu_id" + i, list[i].Key);
            zdo.Set("pu_name" + i, list[i].Value ?? "");
        }
        for (int i = list.Count; i < old; i++)
        {
            zdo.Set("pu_id" + i, 0L);
            zdo.Set("pu_name" + i, "");
        }
        zdo.Set(PermittedKey, list.Count);
    }

    public void AddPermitted(long playerID, string playerName)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        foreach (KeyValuePair<long, string> kv in list) if (kv.Key == playerID) return;
        list.Add(new KeyValuePair<long, string>(playerID, playerName ?? ""));
        SetPermittedPlayers(list);
    }

    public void RemovePermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<KeyValuePair<long, string>> list = GetPermittedPlayers();
        if (list.RemoveAll(kv => kv.Key == playerID) > 0) SetPermittedPlayers(list);
    }

    /// <summary>Whether the player is on the ward's list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPermitted(long playerID)
    {
        foreach (KeyValuePair<long, string> kv in GetPermittedPlayers())
            if (kv.Key == playerID) return true;
        return false;
    }

    /// <summary>Whether the local player may act here: the creator or a permitted player.</summary>
    public bool HaveLocalAccess()
    {
        if (m_piece != null && m_piece.IsCreator()) return true;
        long me = Piece.LocalPlayerID();
        return me != 0L && IsPermitted(me);
    }

    private void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_piece == null || m_piece.GetCreator() != playerID) return;
        m_nview.GetZDO().Set(EnabledKey, !IsEnabled());
    }

    /// <summary>Adds the player to the list, or takes them off it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsEnabled()) return;
        if (IsPermitted(playerID)) RemovePermitted(playerID);
        else AddPermitted(playerID, name);
    }

    /// <summary>The creator switches the ward on or off; others put themselves on or off the list
    /// while it is off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = human as Player;
        if (player == null || m_nview == null || !m_nview.IsValid() || m_piece == null) return false;
        if (m_piece.IsCreator())
        {
            bool was = IsEnabled();
            m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
            player.Message(MessageHud.MessageType.Center, m_name + (was ? " deactivated" : " activated"));
            return true;
        }
        if (IsEnabled())
        {
            player.Message(MessageHud.MessageType.Center, m_name + " is active");
            return false;
        }
        bool listed = IsPermitted(player.GetPlayerID());
        m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        player.Message(MessageHud.MessageType.Center, listed ? "Removed from " + m_name : "Added to " + m_name);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_piece == null) return "";
        bool on = IsEnabled();
        string text = m_name + " ( " + (on ? "Active" : "Inactive") + " )";
        string owner = GetCreatorName();
        if (owner != "") text += "\nOwner: " + owner;
        List<KeyValuePair<long, string>> permitted = GetPermittedPlayers();
        if (permitted.Count > 0)
        {
            List<string> names = new List<string>();
            foreach (KeyValuePair<long, string> kv in permitted) names.Add(kv.Value);
            text += "\nPermitted: " + string.Join(", ", names.ToArray());
        }
        if (m_piece.IsCreator())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (on ? "Deactivate" : "Activate");
        else if (!on)
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsPermitted(Piece.LocalPlayerID()) ? "Remove me" : "Add me");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Whether the local player may act at the point: not when an enabled ward covering it
    /// (with wardCheck: any ward) denies them and none grants them access. flash: say so.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool denied = false;
        bool granted = false;
        m_allAreas.RemoveAll(a => a == null);
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsInside(point, radius)) continue;
            if (!area.IsEnabled() && !wardCheck) continue;
            if (area.HaveLocalAccess()) granted = true;
            else denied = true;
        }
        if (denied && !granted)
        {
            if (flash && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This area is protected by a ward");
            return false;
        }
        return true;
    }
}

// ============================================================== doors, chests, signs

/// <summary>A door: E opens or closes it (ward permitting). The state (0 closed, 1 or -1 open to
/// either side) is in the ZDO.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    public bool m_checkGuardStone = true;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private bool Valid()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid();
    }

    public int GetState() { return Valid() ? m_nview.GetZDO().GetInt("state", 0) : 0; }

    public bool IsOpen() { return GetState() != 0; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !Valid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        int state = GetState();
        int next = 0;
        if (state == 0)
        {
            // Opens away from the one who pushes it.
            Vector3 from = character != null ? character.transform.position : transform.position - transform.forward;
            next = Vector3.Dot(transform.forward, from - transform.position) >= 0f ? -1 : 1;
        }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("state", next);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        if (!Valid()) return "";
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsOpen() ? "Close" : "Open");
    }
}

/// <summary>A chest: holds an inventory; E opens it (ward permitting).</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, null, m_width, m_height);
        return m_inventory;
    }

    public bool IsInUse() { return m_inUse; }

    public void SetInUse(bool inUse) { m_inUse = inUse; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        m_inUse = true;
        if (InventoryGui.instance != null) InventoryGui.instance.Show();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        int n = GetInventory().GetAllItems().Count;
        return m_name + (n == 0 ? " ( Empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Open";
    }
}

/// <summary>A sign: its text is in the ZDO.</summary>
public class Sign : MonoBehaviour, Hoverable
{
    public string m_name = "Sign";
    public string m_defaultText = "";
    public int m_characterLimit = 50;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("text", m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        text = text ?? "";
        if (text.Length > m_characterLimit) text = text.Substring(0, m_characterLimit);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("text", text);
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText() { return "\"" + GetText() + "\""; }
}

// ============================================================== production

/// <summary>A smelter: ore put in is turned into its product, one piece per m_secPerProduct of
/// time. The time since the last update is measured from the start time in the ZDO.</summary>
public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public float m_secPerProduct = 30f;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    private ZNetView m_nview;
    /// <summary>The start time while there is no ZDO to keep it.</summary>
    private long m_startTicks = -1L;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private static DateTime Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime((long)(Time.time * TimeSpan.TicksPerSecond));
    }

    /// <summary>Seconds since the last call (or since the start time), and the start time moves to now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private double GetDeltaTime()
    {
        DateTime now = Now();
        long start;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            start = zdo.GetLong("StartTime", now.Ticks);
            zdo.Set("StartTime", now.Ticks);
        }
        else
        {
            start = m_startTicks >= 0L ? m_startTicks : now.Ticks;
            m_startTicks = now.Ticks;
        }
        return (now - new DateTime(start)).TotalSeconds;
    }

    private ZDO Zdo() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; }

    public int GetQueueSize() { ZDO z = Zdo(); return z != null ? z.GetInt("queued", 0) : 0; }

    private ItemConversion GetConversion(string oreName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == oreName) return c;
        return null;
    }

    /// <summary>Puts one ore (item prefab name) in; false when it is not smelted here or the smelter is full.</summary>
    public bool AddOre(string oreName)
    {
        ZDO zdo = Zdo();
        if (zdo == null || GetConversion(oreName) == null) return false;
        int n = zdo.GetInt("queued", 0);
        if (n >= m_maxOre) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        // An idle smelter starts counting when the first ore goes in.
        if (n == 0) { zdo.Set("StartTime", Now().Ticks); zdo.Set("accTime", 0f); }
        zdo.Set("item" + n, oreName);
        zdo.Set("queued", n + 1);
        return true;
    }

    private void UpdateSmelter()
    {
        ZDO zdo = Zdo();
        if (zdo == null || !m_nview.IsOwner()) return;
        int n = zdo.GetInt("queued", 0);
        if (n == 0) return;
        double acc = zdo.GetFloat("accTime", 0f) + GetDeltaTime();
        while (n > 0 && acc >= m_secPerProduct)
        {
            acc -= m_secPerProduct;
            string ore = zdo.GetString("item0", "");
            for (int i = 1; i < n; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
            n--;
            zdo.Set("item" + n, "");
            zdo.Set("queued", n);
            Produce(ore);
        }
        zdo.Set("accTime", n == 0 ? 0f : (float)acc);
    }

    private void Produce(string oreName)
    {
        ItemConversion c = GetConversion(oreName);
        if (c == null || c.m_to == null || c.m_to.m_itemData == null) return;
        ItemDrop.ItemData d = c.m_to.m_itemData.Clone();
        d.m_dropPrefab = c.m_to.gameObject;
        d.m_stack = 1;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        ItemDrop.DropItem(d, 1, at.position + Vector3.up * 0.5f, Quaternion.identity);
    }

    /// <summary>E puts in one ore the user carries.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || Zdo() == null) return false;
        Inventory inv = user.GetInventory();
        foreach (ItemConversion c in m_conversion)
        {
            if (c == null || c.m_from == null || c.m_from.m_itemData == null) continue;
            string itemName = c.m_from.m_itemData.m_shared.m_name;
            if (inv.CountItems(itemName) <= 0) continue;
            if (!AddOre(c.m_from.gameObject.name))
            {
                user.Message(MessageHud.MessageType.Center, m_name + " is full");
                return false;
            }
            inv.RemoveItem(itemName, 1);
            user.Message(MessageHud.MessageType.Center, "Added " + itemName);
            return true;
        }
        user.Message(MessageHud.MessageType.Center, "Nothing to smelt");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || item.m_dropPrefab == null) return false;
        if (!AddOre(item.m_dropPrefab.name)) return false;
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        return m_name + " ( " + GetQueueSize() + "/" + m_maxOre + " )\n[<color=yellow><b>$KEY_Use</b></color>] Add ore";
    }
}

/// <summary>A growing plant: planted at the time in its ZDO, it grows into one of its grown
/// prefabs once its grow time (between m_growTime and m_growTimeMax, fixed per plant) has passed.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Sapling";
    public float m_growTime = 4000f;
    public float m_growTimeMax = 5000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
            m_nview.GetZDO().Set("plantTime", Now().Ticks);
        InvokeRepeating("SUpdate", 1f, 10f);
    }

    private static DateTime Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime((long)(Time.time * TimeSpan.TicksPerSecond));
    }

    /// <summary>A number in [0, 1) fixed for this plant.</summary>
    private float GrowFraction()
    {
        int seed;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDOID id = m_nview.GetZDO().m_uid;
            seed = (int)(id.ID + id.UserID);
        }
        else
        {
            Vector3 p = transform.position;
            seed = Mathf.RoundToInt(p.x * 73.0f) ^ Mathf.RoundToInt(p.z * 151.0f);
        }
        return (float)new System.Random(seed).NextDouble();
    }

    /// <summary>Seconds this plant needs to grow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetGrowTime()
    {
        return Mathf.Lerp(m_growTime, m_growTimeMax, GrowFraction());
    }

    /// <summary>Seconds since it was planted.</summary>
    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid()) return 0.0;
        DateTime now = Now();
        long planted = m_nview.GetZDO().GetLong("plantTime", now.Ticks);
        return (now - new DateTime(planted)).TotalSeconds;
    }

    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (TimeSincePlanted() > GetGrowTime()) Grow();
    }

    /// <summary>Turns into the grown plant.</summary>
    public void Grow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_grownPrefabs != null && m_grownPrefabs.Length > 0)
        {
            GameObject prefab = m_grownPrefabs[(int)(GrowFraction() * m_grownPrefabs.Length) % m_grownPrefabs.Length];
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public string GetHoverName() { return m_name; }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_name;
        return m_name + " ( Healthy )";
    }
}

// ============================================================== vegetation and rocks

/// <summary>Health kept in a ZDO; at zero the object leaves the world.</summary>
internal static class WorldObjectHealth
{
    /// <summary>Applies the hit; true when it brought the object down (and it is destroyed).</summary>
    public static bool Damage(MonoBehaviour owner, ZNetView nview, float maxHealth, float damage)
    {
        if (nview == null || !nview.IsValid() || damage <= 0f) return false;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        ZDO zdo = nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, maxHealth) - damage;
        zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health > 0f) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(owner.gameObject);
        else UnityEngine.Object.Destroy(owner.gameObject);
        return true;
    }

    public static float TotalOf(HitData hit)
    {
        return hit == null ? 0f : hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
    }
}

/// <summary>A standing tree: chopped down it leaves its log.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_logPrefab;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;
        if (!WorldObjectHealth.Damage(this, m_nview, m_health, WorldObjectHealth.TotalOf(hit))) return;
        if (m_logPrefab != null) UnityEngine.Object.Instantiate(m_logPrefab, pos + Vector3.up, rot);
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Tree);
    }
}

/// <summary>A fallen log.</summary>
public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit) { WorldObjectHealth.Damage(this, m_nview, m_health, WorldObjectHealth.TotalOf(hit)); }
}

/// <summary>A bush, stump or other breakable thing.</summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit) { WorldObjectHealth.Damage(this, m_nview, m_health, WorldObjectHealth.TotalOf(hit)); }
}

/// <summary>A rock that is mined in one piece.</summary>
public class MineRock : MonoBehaviour
{
    public string m_name = "Rock";
    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        if (WorldObjectHealth.Damage(this, m_nview, m_health, WorldObjectHealth.TotalOf(hit)) && Game.instance != null)
            Game.instance.IncrementPlayerStat(PlayerStatType.Mines);
    }
}

/// <summary>A large rock (a deposit) that is mined in one piece here.</summary>
public class MineRock5 : MonoBehaviour
{
    public string m_name = "Rock";
    public float m_health = 300f;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Damage(HitData hit)
    {
        if (WorldObjectHealth.Damage(this, m_nview, m_health, WorldObjectHealth.TotalOf(hit)) && Game.instance != null)
            Game.instance.IncrementPlayerStat(PlayerStatType.Mines);
    }
}

/// <summary>Something picked by hand (berries, mushrooms, flint...): E gives its item; it comes
/// back after m_respawnTimeMinutes (never when 0, then it is gone).</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public string m_overrideName = "";
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Start() { InvokeRepeating("UpdateRespawn", 5f, 5f); }

    private static DateTime Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime((long)(Time.time * TimeSpan.TicksPerSecond));
    }

    public bool IsPicked() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked", false); }

    private void UpdateRespawn()
    {
        if (!IsPicked() || !m_nview.IsOwner() || m_respawnTimeMinutes <= 0f) return;
        long at = m_nview.GetZDO().GetLong("picked_time", 0L);
        if ((Now() - new DateTime(at)).TotalMinutes >= m_respawnTimeMinutes) m_nview.GetZDO().Set("picked", false);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || IsPicked() || m_itemPrefab == null) return false;
        Inventory inv = character != null ? character.GetInventory() : null;
        if (inv == null || !inv.AddItem(m_itemPrefab, m_amount))
        {
            ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
            {
                ItemDrop.ItemData d = drop.m_itemData.Clone();
                d.m_dropPrefab = m_itemPrefab;
                d.m_stack = m_amount;
                ItemDrop.DropItem(d, m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Pickable);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (m_respawnTimeMinutes <= 0f)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
            return true;
        }
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", Now().Ticks);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
    {
        if (IsPicked()) return "";
        return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick";
    }
}

// ============================================================== terrain

/// <summary>The natural ground of the world: a fixed, gentle rolling height field.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Host: the mean ground height (the sea is at 30).</summary>
    public float m_baseHeight = 35f;
    /// <summary>Host: how high the hills rise above and sink below the mean (0: flat).</summary>
    public float m_hillHeight = 4f;

    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(int seed)
    {
        System.Random r = new System.Random(seed);
        m_offsetX = (float)(r.NextDouble() * 1000.0);
        m_offsetZ = (float)(r.NextDouble() * 1000.0);
    }

    /// <summary>Host: makes the world's generator (once per world).</summary>
    public static void Initialize(int seed)
    {
        instance = new WorldGenerator(seed);
    }

    public static void Deitialize() { instance = null; }

    /// <summary>The natural ground height at a world x/z.</summary>
    public float GetHeight(float wx, float wy)
    {
        float x = wx + m_offsetX, z = wy + m_offsetZ;
        float hills = Mathf.Sin(x * 0.031f) * Mathf.Cos(z * 0.027f) * 0.75f
                    + Mathf.Sin((x + z) * 0.073f) * 0.25f;
        return m_baseHeight + m_hillHeight * hills;
    }
}

/// <summary>The ground of one zone: a grid of (m_width+1)² heights m_scale apart, centred on the
/// object: the world generator's height plus the zone's terrain compiler's changes.</summary>
public class Heightmap : MonoBehaviour
{
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private float[] m_heights;
    private bool m_dirty = true;

    public bool IsDistantLod { get { return m_isDistantLod; } }

    private void Awake()
    {
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static List<Heightmap> GetAllHeightmaps()
    {
        s_heightmaps.RemoveAll(h => h == null);
        return s_heightmaps;
    }

    /// <summary>Whether the point lies on this heightmap (in x/z), widened by the margin.</summary>
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    /// <summary>The heightmap under the point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in GetAllHeightmaps())
            if (!h.m_isDistantLod && h.IsPointInside(point)) return h;
        return null;
    }

    /// <summary>Every heightmap that reaches within radius of the point.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in GetAllHeightmaps())
            if (h.IsPointInside(point, radius)) heightmaps.Add(h);
    }

    private int Stride { get { return m_width + 1; } }

    private void EnsureHeights()
    {
        if (m_heights == null || m_dirty) Regenerate();
    }

    /// <summary>Rebuilds the heights from the world generator and the terrain compiler.</summary>
    public void Regenerate()
    {
        int n = Stride;
        if (m_heights == null || m_heights.Length != n * n) m_heights = new float[n * n];
        Vector3 o = transform.position;
        int half = m_width / 2;
        TerrainComp comp = TerrainComp.FindTerrainCompiler(o);
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                float wx = o.x + (x - half) * m_scale;
                float wz = o.z + (z - half) * m_scale;
                float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(wx, wz) : 0f;
                if (comp != null) h += comp.GetHeightDelta(z * n + x);
                m_heights[z * n + x] = h;
            }
        }
        m_dirty = false;
    }

    /// <summary>The height of grid vertex (x, y).</summary>
    public float GetHeight(int x, int y)
    {
        EnsureHeights();
        int n = Stride;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * n + x];
    }

    /// <summary>The grid vertex nearest to a world point.</summary>
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    /// <summary>The ground height at a world point on this heightmap (between the vertices).</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        EnsureHeights();
        Vector3 local = worldPos - transform.position;
        float fx = Mathf.Clamp(local.x / m_scale + m_width / 2, 0f, m_width);
        float fz = Mathf.Clamp(local.z / m_scale + m_width / 2, 0f, m_width);
        int x0 = Mathf.Min(Mathf.FloorToInt(fx), m_width - 1);
        int z0 = Mathf.Min(Mathf.FloorToInt(fz), m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        int n = Stride;
        float a = Mathf.Lerp(m_heights[z0 * n + x0], m_heights[z0 * n + x0 + 1], tx);
        float b = Mathf.Lerp(m_heights[(z0 + 1) * n + x0], m_heights[(z0 + 1) * n + x0 + 1], tx);
        height = Mathf.Lerp(a, b, tz);
        return true;
    }

    /// <summary>This zone's terrain compiler, made when there is none yet.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) return comp;
        GameObject go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }

    /// <summary>The heights are rebuilt: now, or when next read (delayed).</summary>
    public void Poke(int priority, bool delayed)
    {
        if (delayed) m_dirty = true;
        else Regenerate();
    }
}

/// <summary>A zone's terrain changes: per grid vertex a level delta, a smooth delta and whether it
/// is modified. Kept in the arrays and saved into the ZDO ("TCData").</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width;
    private float m_size;
    private bool m_initialized;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private int m_operations;

    private const string DataKey = "TCData";

    private void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        Initialize();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap != null) m_hmap.Poke(0, true);
    }

    private bool Initialize()
    {
        if (m_initialized) return true;
        if (m_hmap == null) m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return false;
        m_width = m_hmap.m_width;
        m_size = m_width * m_hmap.m_scale;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        Load();
        m_initialized = true;
        m_hmap.Poke(0, true);
        return true;
    }

    /// <summary>The compiler whose zone holds the point, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        s_instances.RemoveAll(c => c == null);
        foreach (TerrainComp c in s_instances)
        {
            float half = (c.m_size > 0f ? c.m_size : 64f) * 0.5f;
            Vector3 p = c.transform.position;
            if (pos.x >= p.x - half && pos.x <= p.x + half && pos.z >= p.z - half && pos.z <= p.z + half) return c;
        }
        return null;
    }

    public bool IsInitialized() { return m_initialized; }

    /// <summary>How much the compiler moves vertex i (0 where unmodified).</summary>
    public float GetHeightDelta(int i)
    {
        if (!m_initialized || m_modifiedHeight == null || i < 0 || i >= m_modifiedHeight.Length || !m_modifiedHeight[i]) return 0f;
        return m_levelDelta[i] + m_smoothDelta[i];
    }

    /// <summary>Sets every vertex within radius of the point to the height (a levelling operation).</summary>
    public void LevelTerrain(Vector3 worldPos, float radius, float height)
    {
        if (!Initialize() || m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        int n = m_width + 1;
        int half = m_width / 2;
        float scale = m_hmap.m_scale;
        Vector3 o = m_hmap.transform.position;
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                Vector3 w = o + new Vector3((x - half) * scale, 0f, (z - half) * scale);
                if (Utils.DistanceXZ(w, worldPos) > radius) continue;
                int i = z * n + x;
                float natural = m_hmap.GetHeight(x, z) - GetHeightDelta(i);
                m_levelDelta[i] = Mathf.Clamp(height - natural, -8f, 8f);
                m_smoothDelta[i] = 0f;
                m_modifiedHeight[i] = true;
            }
        }
        Save(true);
    }

    /// <summary>Writes the changes into the ZDO; pokeHeightmap: the heights are rebuilt at once
    /// (otherwise when next read).</summary>
    private void Save(bool pokeHeightmap)
    {
        if (!m_initialized) return;
        m_operations++;
        if (m_nview != null && m_nview.IsValid())
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(m_operations);
            pkg.Write(m_modifiedHeight.Length);
            for (int i = 0; i < m_modifiedHeight.Length; i++)
            {
                pkg.Write(m_modifiedHeight[i]);
                if (!m_modifiedHeight[i]) continue;
                pkg.Write(m_levelDelta[i]);
                pkg.Write(m_smoothDelta[i]);
            }
            m_nview.GetZDO().Set(DataKey, pkg.GetArray());
        }
        if (m_hmap != null) m_hmap.Poke(0, !pokeHeightmap);
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray(DataKey, null);
        if (data == null || data.Length == 0) return;
        ZPackage pkg = new ZPackage(data);
        pkg.ReadInt();
        m_operations = pkg.ReadInt();
        int n = pkg.ReadInt();
        for (int i = 0; i < n && i < m_modifiedHeight.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            if (!m_modifiedHeight[i]) continue;
            m_levelDelta[i] = pkg.ReadSingle();
            m_smoothDelta[i] = pkg.ReadSingle();
        }
    }
}

/// <summary>The grass: only drawn, so resetting an area just notes it.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    /// <summary>How often the grass was rebuilt, and where last.</summary>
    public int m_resets;
    public Vector3 m_lastResetCenter;
    public float m_lastResetRadius;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The grass within radius is rebuilt on the (changed) ground.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        m_resets++;
        m_lastResetCenter = center;
        m_lastResetRadius = radius;
    }
}

/// <summary>The world's zones (m_zoneSize square): those around the local player (or the network
/// reference point) are loaded, each with its heightmap and spawn system; ground heights come
/// from the loaded heightmaps.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    /// <summary>Zones loaded in every direction around the centre zone.</summary>
    public int m_activeArea = 2;
    public float m_waterLevel = 30f;
    /// <summary>Host: the world generator's seed when this makes one.</summary>
    public int m_seed = 12345;

    private readonly Dictionary<long, GameObject> m_zones = new Dictionary<long, GameObject>();
    private bool m_haveCentre;
    private int m_centreX, m_centreZ;

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(m_seed);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (GameObject z in m_zones.Values) if (z != null) UnityEngine.Object.Destroy(z);
        m_zones.Clear();
    }

    private void Update()
    {
        Vector3 p;
        if (Player.m_localPlayer != null) p = Player.m_localPlayer.transform.position;
        else if (ZNet.instance != null) p = ZNet.instance.GetReferencePosition();
        else return;
        int x, z;
        ZoneOf(p, out x, out z);
        if (m_haveCentre && x == m_centreX && z == m_centreZ) return;
        CreateLocalZones(p);
    }

    private void ZoneOf(Vector3 p, out int x, out int z)
    {
        x = Mathf.FloorToInt((p.x + m_zoneSize * 0.5f) / m_zoneSize);
        z = Mathf.FloorToInt((p.z + m_zoneSize * 0.5f) / m_zoneSize);
    }

    private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

    public Vector2i GetZone(Vector3 point)
    {
        int x, z;
        ZoneOf(point, out x, out z);
        return new Vector2i(x, z);
    }

    public Vector3 GetZonePos(Vector2i id)
    {
        return new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        int x, z;
        ZoneOf(point, out x, out z);
        GameObject go;
        return m_zones.TryGetValue(Key(x, z), out go) && go != null;
    }

    /// <summary>Loads the zones around the point.</summary>
    public void CreateLocalZones(Vector3 point)
    {
        int cx, cz;
        ZoneOf(point, out cx, out cz);
        m_centreX = cx; m_centreZ = cz; m_haveCentre = true;
        for (int dz = -m_activeArea; dz <= m_activeArea; dz++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                LoadZone(cx + dx, cz + dz);
    }

    private void LoadZone(int x, int z)
    {
        long key = Key(x, z);
        GameObject go;
        if (m_zones.TryGetValue(key, out go) && go != null) return;
        go = new GameObject("Zone " + x + "," + z);
        go.transform.position = new Vector3(x * m_zoneSize, 0f, z * m_zoneSize);
        Heightmap hm = go.AddComponent<Heightmap>();
        hm.m_width = Mathf.RoundToInt(m_zoneSize);
        hm.m_scale = 1f;
        go.AddComponent<SpawnSystem>();
        m_zones[key] = go;
    }

    /// <summary>The ground height at the point (the natural ground where no zone is loaded).</summary>
    public float GetGroundHeight(Vector3 p)
    {
        float h;
        GetGroundHeight(p, out h);
        return h;
    }

    /// <summary>The ground height at the point; false (with the natural ground height) where no
    /// zone is loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.GetWorldHeight(p, out height)) return true;
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return false;
    }
}

/// <summary>A zone's monster spawning: decides whether a point is good for a spawn.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_groundOffset = 0.5f;
    }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnData> m_spawners = new List<SpawnData>();

    private void Awake() { if (!m_instances.Contains(this)) m_instances.Add(this); }

    private void OnDestroy() { m_instances.Remove(this); }

    /// <summary>A point is good on the ground (the point is put there), at the spawn's altitude
    /// (above the sea), and outside every enabled ward.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        float ground = spawnPoint.y;
        if (ZoneSystem.instance != null) ground = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        spawnPoint.y = ground + (spawn != null ? spawn.m_groundOffset : 0f);
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float altitude = ground - sea;
        if (spawn != null && (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude)) return false;
        foreach (PrivateArea area in PrivateArea.m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(spawnPoint, 0f)) return false;
        return true;
    }
}
