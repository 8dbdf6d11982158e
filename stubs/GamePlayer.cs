// Stand-in for the game's (Valheim's) players, items, HUD, chat and console (global namespace):
// Character, Humanoid, Player, Game, PlayerProfile, PlayerStatType, ObjectDB, ItemDrop (+ItemData,
// SharedData, ItemType), Inventory, SEMan, StatusEffect, SE_Stats, SE_Rested, Chat, Terminal,
// Console, Minimap (+PinData, PinType), MessageHud, Hud, EnemyHud, InventoryGui, Menu, TextInput,
// StoreGui, Talker, Vector2i. Written from the plug-in's calls; plain but working: the inventory
// holds stacks in a grid, what a player sees is printed to standard output ("[Center] text",
// "[TopLeft] text", "[Chat] text", "[Console] text"), patched methods are NoInlining with the
// parameter names the patches bind to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A grid position (inventory slots).</summary>
public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

// ============================================================== characters

/// <summary>Any living thing: status effects, death, messages.</summary>
public class Character : MonoBehaviour
{
    /// <summary>Display name (a $ token for creatures).</summary>
    public string m_name = "";
    protected bool m_dead;
    protected SEMan m_seman;

    protected virtual void Awake() { GetSEMan(); }

    protected virtual void Update()
    {
        if (m_seman != null) m_seman.Update(Time.deltaTime);
    }

    public SEMan GetSEMan()
    {
        if (m_seman == null) m_seman = new SEMan(this);
        return m_seman;
    }

    public bool IsDead() { return m_dead; }

    public virtual bool IsTeleporting() { return false; }

    /// <summary>A message to this character; only the local player's reach the screen.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInHud = true)
    {
    }
}

/// <summary>A character with an inventory and equipment.</summary>
public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        GetInventory();
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        return m_inventory;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && item.m_equipped && GetInventory().ContainsItem(item);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !GetInventory().ContainsItem(item)) return false;
        item.m_equipped = true;
        GetInventory().Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        GetInventory().Changed();
    }
}

/// <summary>A player character: the local one (m_localPlayer) or another player in the world.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private long m_playerID;
    private string m_playerName = "";
    /// <summary>Where the piece being placed would land (read by the placement guard).</summary>
    private GameObject m_placementGhost;
    /// <summary>The hammer's piece table while building (place mode), else null.</summary>
    public PieceTable m_buildPieces;
    /// <summary>Build without paying the recipe (the game's devcommand "nocost").</summary>
    public bool m_noPlacementCost;
    private bool m_teleporting;

    /// <summary>Range within which the nearest interactable object is the hovered one.</summary>
    public const float HoverRange = 3f;

    protected override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in GetAllPlayers())
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    // ---- host side: creating players ----

    /// <summary>Host: a player character on a new GameObject at the position.</summary>
    public static Player Create(string name, long playerID, Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        Player p = go.AddComponent<Player>();
        if (!s_players.Contains(p)) s_players.Add(p);
        p.SetPlayerID(playerID, name);
        return p;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        m_name = m_playerName;
    }

    public long GetPlayerID() { return m_playerID; }

    public string GetPlayerName() { return m_playerName; }

    /// <summary>Called once the player has spawned (after login and after each respawn).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        m_teleporting = false;
    }

    public override bool IsTeleporting() { return m_teleporting; }

    public bool InPlaceMode() { return m_buildPieces != null; }

    /// <summary>Items lying this close are picked up by themselves (where the inventory has room).</summary>
    public float m_autoPickupRange = 2f;

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer && !m_dead) AutoPickup();
    }

    private void AutoPickup()
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            ItemDrop.ItemData item = drop.m_itemData;
            int stack = item.m_stack;
            if (!GetInventory().CanAddItem(item) || !GetInventory().AddItem(item)) continue;
            drop.m_autoPickup = false;
            UnityEngine.Object.Destroy(drop.gameObject);
            Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInHud = true)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- death ----

    /// <summary>Host: the player dies; the local player respawns through Game after a short wait.</summary>
    public void Die()
    {
        if (m_dead) return;
        m_dead = true;
        if (this != m_localPlayer) return;
        Message(MessageHud.MessageType.Center, "You died");
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            Game.instance.RequestRespawn(Game.RespawnDelay, true);
        }
    }

    /// <summary>Host: this player landed the last hit on a creature (prefab name); counts the kill.</summary>
    public void OnKilledEnemy(string prefabName, bool boss)
    {
        if (Game.instance == null) return;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        if (profile == null) return;
        profile.IncrementStat(PlayerStatType.EnemyKills);
        profile.IncrementStat(PlayerStatType.EnemyKillsLastHits);
        if (boss)
        {
            profile.IncrementStat(PlayerStatType.BossKills);
            profile.IncrementStat(PlayerStatType.BossLastHits);
        }
        profile.IncrementStatEnemy(prefabName);
    }

    // ---- hover and use ----

    /// <summary>The nearest object within HoverRange that can be used or hovered, or null.</summary>
    public GameObject GetHoverObject()
    {
        Vector3 me = transform.position;
        GameObject best = null;
        float bestD = HoverRange;
        foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (mb == null || !(mb is Interactable || mb is Hoverable)) continue;
            if (!mb.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(me, mb.transform.position);
            if (d <= bestD) { bestD = d; best = mb.gameObject; }
        }
        return best;
    }

    /// <summary>Uses an object (the E key; alt = with shift): its Interactable's Interact.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || m_dead) return false;
        Interactable target = FindInParents<Interactable>(go.transform);
        if (target == null) return false;
        return target.Interact(this, hold, alt);
    }

    private static T FindInParents<T>(Transform t) where T : class
    {
        for (; t != null; t = t.parent)
            foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                if (mb is T found) return found;
        return null;
    }

    // ---- building ----

    /// <summary>Host: place a piece with the hammer at a point (the ghost stands there first).</summary>
    public bool PlaceAt(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null || m_dead) return false;
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = rot;
        if (!PrivateArea.CheckAccess(pos, 0f, true, false)) return false;
        return PlacePiece(piece, pos, rot, true);
    }

    /// <summary>Places the piece: builds the prefab, marks the creator and pays the recipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources);
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PiecesPlaced);
        return true;
    }

    public bool HaveRequirements(Piece piece)
    {
        if (piece == null) return false;
        if (piece.m_resources == null) return true;
        Inventory inv = GetInventory();
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
            if (inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        }
        return true;
    }

    private void ConsumeResources(Piece.Requirement[] requirements)
    {
        if (requirements == null) return;
        Inventory inv = GetInventory();
        foreach (Piece.Requirement r in requirements)
        {
            if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
            inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }
    }

    /// <summary>Whether this player may take the piece down (asked before every removal).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece == null) return false;
        return piece.CanBeRemoved();
    }

    /// <summary>Host: remove a piece with the hammer (ward and removal checks, then the piece's removal).</summary>
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || m_dead) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        if (!CheckCanRemovePiece(piece)) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null)
        {
            wnt.Remove();
        }
        else
        {
            piece.DropResources();
            ZNetView nv = piece.GetComponent<ZNetView>();
            if (nv != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
            else UnityEngine.Object.Destroy(piece.gameObject);
        }
        return true;
    }
}

/// <summary>Speech: only the kinds of chat line.</summary>
public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

// ============================================================== game and profile

/// <summary>The running game: the local player's profile, spawning and respawning.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>Seconds from death to respawn.</summary>
    public const float RespawnDelay = 1f;

    public PlayerProfile m_playerProfile = new PlayerProfile();
    /// <summary>Where players spawn when nothing else decides (the world's start).</summary>
    public Vector3 m_spawnPoint = Vector3.zero;

    private bool m_respawnAfterDeath;
    private bool m_requestRespawn;
    private float m_respawnWait;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        if (m_playerProfile != null) m_playerProfile.IncrementStat(stat, amount);
    }

    /// <summary>Asks for the local player to be spawned after the delay (afterDeath: a respawn).</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
        m_respawnAfterDeath = afterDeath;
    }

    private void Update()
    {
        if (!m_requestRespawn) return;
        float dt = Time.deltaTime;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        Vector3 point;
        bool usedLogoutPoint;
        // Asked every frame until it has an answer (the area may still be loading).
        if (!FindSpawnPoint(out point, out usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
    }

    /// <summary>Where to spawn: the world's start point on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        point = m_spawnPoint;
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    /// <summary>Spawns the local player at the point: made from the profile the first time, revived and moved after a death.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            p = Player.Create(m_playerProfile.GetName(), m_playerProfile.GetPlayerID(), spawnPoint);
            p.SetLocalPlayer();
            // The local character is a network object: its ZDO carries the player's id and name.
            ZNetView nv = p.gameObject.AddComponent<ZNetView>();
            if (nv.GetZDO() != null)
            {
                nv.GetZDO().Set(ZDOVars.s_playerID, p.GetPlayerID());
                nv.GetZDO().Set(ZDOVars.s_playerName, p.GetPlayerName());
            }
        }
        else
        {
            p.transform.position = spawnPoint;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = spawnPoint; rb.linearVelocity = Vector3.zero; }
        }
        m_respawnAfterDeath = false;
        m_requestRespawn = false;
        p.OnSpawned();
        return p;
    }
}

/// <summary>The statistics the game counts for a player.</summary>
public enum PlayerStatType
{
    Deaths = 0,
    Builds = 1,
    Jumps = 2,
    EnemyHits = 3,
    EnemyKills = 4,
    EnemyKillsLastHits = 5,
    PlayerKills = 6,
    ItemsPickedUp = 7,
    Crafts = 8,
    Upgrades = 9,
    DistanceTraveled = 10,
    DistanceWalk = 11,
    DistanceRun = 12,
    DistanceSail = 13,
    Cookings = 14,
    ArmorCrafts = 15,
    WeaponCrafts = 16,
    ArrowsShot = 17,
    Tree = 18,
    Mines = 19,
    Pickable = 20,
    Fish = 21,
    PiecesPlaced = 22,
    CreatureTamed = 23,
    FoodEaten = 24,
    BossKills = 85,
    BossLastHits = 86,
}

/// <summary>The local player's saved character: name, id and statistics.</summary>
public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

        public float this[PlayerStatType type]
        {
            get { float v; return m_stats.TryGetValue(type, out v) ? v : 0f; }
            set { m_stats[type] = value; }
        }
    }

    private string m_playerName = "";
    private long m_playerID;
    public PlayerStats m_playerStats = new PlayerStats();
    /// <summary>Kills per creature name.</summary>
    public Dictionary<string, float> m_enemyStats = new Dictionary<string, float>();

    public PlayerProfile() { }

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name ?? "";
        m_playerID = playerID;
    }

    public string GetName() { return m_playerName; }
    public void SetName(string name) { m_playerName = name ?? ""; }
    public long GetPlayerID() { return m_playerID; }
    public void SetPlayerID(long playerID) { m_playerID = playerID; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool cheated = false)
    {
        m_playerStats[stat] = m_playerStats[stat] + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatEnemy(string name, bool cheated = false)
    {
        if (string.IsNullOrEmpty(name)) return;
        float v;
        m_enemyStats.TryGetValue(name, out v);
        m_enemyStats[name] = v + 1f;
    }
}

// ============================================================== items

/// <summary>The item database: every item prefab and status effect by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private static GameObject s_prefabRoot;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    /// <summary>Host: makes an item prefab (ItemDrop with its shared data and a plain icon) and lists it.</summary>
    public GameObject CreateItem(string prefabName, string token, ItemDrop.ItemData.ItemType type, int maxStackSize,
                                 float weight = 1f, int value = 0, int maxQuality = 1, string description = "")
    {
        GameObject existing = GetItemPrefab(prefabName);
        if (existing != null) return existing;
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_ItemPrefabs");
            s_prefabRoot.SetActive(false);
        }
        GameObject go = new GameObject(prefabName);
        go.transform.SetParent(s_prefabRoot.transform, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.SharedData shared = new ItemDrop.SharedData
        {
            m_name = token,
            m_description = description ?? "",
            m_itemType = type,
            m_maxStackSize = Math.Max(1, maxStackSize),
            m_maxQuality = Math.Max(1, maxQuality),
            m_weight = weight,
            m_value = value,
            m_icons = new Sprite[] { MakeIcon(prefabName) }
        };
        drop.m_itemData = new ItemDrop.ItemData
        {
            m_shared = shared,
            m_stack = 1,
            m_quality = 1,
            m_durability = shared.m_maxDurability,
            m_dropPrefab = go
        };
        m_items.Add(go);
        return go;
    }

    /// <summary>A 32x32 icon: a disc in a colour of its own for each name, transparent around it.</summary>
    private static Sprite MakeIcon(string name)
    {
        const int size = 32;
        int h = name.GetStableHashCode();
        Color c = new Color(0.35f + (h & 0xFF) / 400f, 0.35f + ((h >> 8) & 0xFF) / 400f, 0.35f + ((h >> 16) & 0xFF) / 400f, 1f);
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - size / 2f + 0.5f, dy = y - size / 2f + 0.5f;
                px[y * size + x] = dx * dx + dy * dy <= 13f * 13f ? c : new Color(0f, 0f, 0f, 0f);
            }
        tex.SetPixels(px);
        tex.Apply();
        tex.name = name + "_icon";
        // Named like the game's icon assets.
        Sprite icon = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        icon.name = name;
        return icon;
    }
}

/// <summary>An item lying in the world; its ItemData is what an inventory holds.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    /// <summary>Whether a player walking by picks it up by itself.</summary>
    public bool m_autoPickup = true;
    /// <summary>The items lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void Awake()
    {
        // A copy of a prefab gets an item of its own (the engine's copy shares plain objects).
        if (m_itemData == null) m_itemData = new ItemData();
        else m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>What every item of one kind shares.</summary>
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public Sprite[] m_icons = new Sprite[0];
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public int m_value;
        public float m_maxDurability = 100f;
        public bool m_teleportable = true;
        /// <summary>A building tool's piece table (the hammer's), else null.</summary>
        public PieceTable m_buildPieces;
    }

    /// <summary>One stack of items.</summary>
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return c;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet:
                case ItemType.Chest: case ItemType.Ammo: case ItemType.Customization: case ItemType.Legs:
                case ItemType.Hands: case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Tool: case ItemType.Attach_Atgeir: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1, bool compact = false)
        {
            if (item == null) return "";
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            StringBuilder sb = new StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (item.m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: <color=orange>").Append(stack).Append("/").Append(item.m_shared.m_maxStackSize).Append("</color>");
            if (item.IsEquipable()) sb.Append("\n$item_durability: <color=orange>").Append(Mathf.RoundToInt(item.m_durability)).Append("</color>");
            sb.Append("\n$item_weight: <color=orange>").Append((item.m_shared.m_weight * Math.Max(1, stack)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>");
            if (item.m_shared.m_value > 0) sb.Append("\n$item_value: <color=orange>").Append(item.m_shared.m_value * Math.Max(1, stack)).Append("</color>");
            return sb.ToString();
        }
    }

    /// <summary>Drops an item into the world (a copy of its prefab, holding that item and amount).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null) return null;
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) drop = go.AddComponent<ItemDrop>();
        ItemData data = item.Clone();
        data.m_stack = amount > 0 ? amount : item.m_stack;
        data.m_equipped = false;
        data.m_dropPrefab = prefab;
        drop.m_itemData = data;
        return drop;
    }
}

/// <summary>A grid of item stacks (a player's inventory, a chest).</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = Math.Max(1, w);
        m_height = Math.Max(1, h);
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>The items row by row, left to right.</summary>
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>(m_inventory);
        list.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return list;
    }

    public int NrOfItems() { return m_inventory.Count; }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    public bool ContainsItem(ItemDrop.ItemData item) { return item != null && m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItem(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    /// <summary>The first stack by item name ($ token), or by prefab name.</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (NameMatches(it, name, isPrefabName) && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }

    private static bool NameMatches(ItemDrop.ItemData it, string name, bool isPrefabName)
    {
        if (isPrefabName) return it.m_dropPrefab != null && it.m_dropPrefab.name == name;
        return it.m_shared.m_name == name;
    }

    /// <summary>The first free slot, from the top row down (or from the bottom row up); (-1,-1) when full.</summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItem(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
               && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    }

    /// <summary>Room for the whole stack (or the given amount): free space on matching stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        int amount = stack < 0 ? item.m_stack : stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        long room = (long)GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData it in m_inventory)
                if (Stackable(it, item) && it.m_stack < max) room += max - it.m_stack;
        return room >= amount;
    }

    /// <summary>Adds the whole stack: tops up matching stacks, then fills empty slots. False (and nothing added) when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack < 1 || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData it in m_inventory)
            {
                if (left <= 0) break;
                if (!Stackable(it, item) || it.m_stack >= max) continue;
                int add = Math.Min(left, max - it.m_stack);
                it.m_stack += add;
                left -= add;
            }
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = slot;
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Adds items made from a prefab (as the game does when spawning or picking up).</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount < 1) return false;
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        return AddItem(data);
    }

    /// <summary>Adds items by prefab name; returns the new stack, or null when unknown or full.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
                                     bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack < 1) return null;
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = stack;
        data.m_quality = quality;
        data.m_variant = variant;
        data.m_crafterID = crafterID;
        data.m_crafterName = crafterName ?? "";
        data.m_pickedUp = pickedUp;
        data.m_worldLevel = worldLevel;
        return AddItem(data) ? data : null;
    }

    /// <summary>Takes the whole stack out.</summary>
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes an amount off the stack (the whole stack when it's all of it).</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount < 1 || !m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>Takes up to an amount of the named items ($ token), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        if (amount < 1) return;
        List<ItemDrop.ItemData> match = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality)) match.Add(it);
        match.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in match)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    /// <summary>How many of the named items ($ token) there are.</summary>
    public int CountItems(string name, int quality = -1)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }
}

// ============================================================== status effects

/// <summary>A timed effect on a character.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Lifetime in seconds; 0 = until removed.</summary>
    public float m_ttl;
    protected float m_time;
    protected Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy of its own for one character, under the same name.</summary>
    public StatusEffect Clone()
    {
        StatusEffect copy = UnityEngine.Object.Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }

    public void ResetTime() { m_time = 0f; }

    public float GetRemaningTime() { return m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f; }
}

/// <summary>A status effect that changes a character's numbers (regeneration ...).</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

/// <summary>Rested: its length comes from the comfort around the player.</summary>
public class SE_Rested : SE_Stats
{
    /// <summary>Pieces within this range add their comfort.</summary>
    public const float ComfortRange = 10f;

    public static int CalculateComfortLevel(Player player)
    {
        if (player == null) return 0;
        return CalculateComfortLevel(false, player.transform.position);
    }

    /// <summary>The comfort level at a place: 1, one more under a roof, plus the comfort of the pieces
    /// nearby (each kind of piece counts once, at its best).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (inShelter) comfort++;
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, ComfortRange, pieces);
        Dictionary<string, int> best = new Dictionary<string, int>();
        foreach (Piece p in pieces)
        {
            if (p == null || p.m_comfort <= 0) continue;
            string kind = string.IsNullOrEmpty(p.m_name) ? p.gameObject.name : p.m_name;
            int have;
            if (!best.TryGetValue(kind, out have) || p.m_comfort > have) best[kind] = p.m_comfort;
        }
        foreach (int c in best.Values) comfort += c;
        return comfort;
    }
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    /// <summary>Adds the effect registered in ObjectDB under that name hash (or renews it when resetTime).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return proto != null ? AddStatusEffect(proto, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && m_statusEffects.Remove(se);
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }
}

// ============================================================== chat and console

/// <summary>A text window with a command line: the chat and the console.</summary>
public class Terminal : MonoBehaviour
{
    public TMPro.TMP_Text m_output;
    protected readonly List<string> m_chatBuffer = new List<string>();
    protected const int MaxBufferLength = 30;

    /// <summary>The tag its printed lines carry ("Chat", "Console").</summary>
    protected virtual string OutputTag { get { return "Terminal"; } }

    public List<string> GetChatBuffer() { return m_chatBuffer; }

    /// <summary>Shows a line in this window (printed as "[Tag] text").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        if (text == null) return;
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > MaxBufferLength) m_chatBuffer.RemoveAt(0);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer.ToArray());
        System.Console.WriteLine("[" + OutputTag + "] " + text);
    }

    /// <summary>A player's line: "&lt;color=orange&gt;Name&lt;/color&gt;: text".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = "" + user;
        ZNet.PlayerInfo info;
        if (ZNet.TryGetPlayerByPlatformUserID(user, out info) && !string.IsNullOrEmpty(info.m_name)) name = info.m_name;
        else if (user == UserInfo.GetLocalUser().UserId && Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
        if (type == Talker.Type.Shout) text = text.ToUpperInvariant();
        string line = "<color=orange>" + name + "</color>: " + text;
        if (timestamp) line = "[" + DateTime.Now.ToString("HH:mm") + "] " + line;
        AddString(line);
    }

    /// <summary>Runs a command line: the game's own commands (spawn), then the mods' commands (Jotunn's CommandManager).</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return false;
        text = text.Trim();
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0].ToLowerInvariant();
        if (cmd == "spawn") { Spawn(parts); return true; }
        if (Jotunn.Managers.CommandManager.TryRun(text)) return true;
        if (!silentFail) AddString("Unknown command: " + parts[0]);
        return false;
    }

    /// <summary>The devcommand "spawn NAME [amount]": items go into the local player's inventory (the rest at their feet), other prefabs stand in front of them.</summary>
    private void Spawn(string[] parts)
    {
        if (parts.Length < 2) { AddString("Usage: spawn NAME [amount]"); return; }
        string name = parts[1];
        int amount = 1;
        if (parts.Length > 2 && !int.TryParse(parts[2], out amount)) amount = 1;
        amount = Math.Max(1, amount);
        Player p = Player.m_localPlayer;
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        GameObject prefab = item != null ? item : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);
        if (prefab == null || p == null) { AddString("Missing object " + name); return; }
        AddString("Spawning object " + name);
        Vector3 spot = p.transform.position + p.transform.forward * 2f + Vector3.up;
        if (item != null)
        {
            ItemDrop.ItemData template = item.GetComponent<ItemDrop>().m_itemData;
            int max = Math.Max(1, template.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0)
            {
                int n = Math.Min(left, max);
                left -= n;
                ItemDrop.ItemData data = template.Clone();
                data.m_dropPrefab = item;
                data.m_stack = n;
                if (!p.GetInventory().AddItem(data)) ItemDrop.DropItem(data, n, spot, Quaternion.identity);
            }
        }
        else
        {
            for (int i = 0; i < amount; i++) UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
        }
    }
}

/// <summary>The chat window.</summary>
public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Host: whether the chat's input field has the keyboard.</summary>
    public static bool s_focus;

    public InputField m_input;
    private float m_hideTimer = 10f;
    public float m_hideDelay = 10f;

    protected override string OutputTag { get { return "Chat"; } }

    private void Awake()
    {
        instance = this;
        if (m_input == null)
        {
            GameObject input = new GameObject("Input", typeof(RectTransform), typeof(InputField));
            input.transform.SetParent(transform, false);
            m_input = input.GetComponent<InputField>();
        }
        if (m_output == null)
        {
            GameObject output = new GameObject("Output", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            output.transform.SetParent(transform, false);
            m_output = output.GetComponent<TMPro.TextMeshProUGUI>();
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private ZRoutedRpc m_rpcOn;

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        // Each world's network gets the chat's routed call (another player's line).
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != m_rpcOn)
        {
            m_rpcOn = ZRoutedRpc.instance;
            m_rpcOn.Register<int, string>("ChatMessage", RPC_ChatMessage);
        }
    }

    /// <summary>A player's chat line from the peer that sent it (type: Talker.Type as a number).</summary>
    private void RPC_ChatMessage(long sender, int type, string text)
    {
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        PlatformUserID user = peer != null && peer.m_socket != null ? new PlatformUserID(peer.m_socket.GetHostName()) : UserInfo.GetLocalUser().UserId;
        OnNewChatMessage(user, text, (Talker.Type)type);
    }

    public bool HasFocus() { return s_focus; }

    /// <summary>Whether the chat window shows (a line arrived lately, or it has focus).</summary>
    public bool IsChatDialogWindowVisible() { return s_focus || m_hideTimer < m_hideDelay; }

    /// <summary>Host: the player types a line into the chat box and presses Enter.</summary>
    public void Submit(string text)
    {
        if (m_input == null) return;
        m_input.text = text ?? "";
        InputText();
        m_input.text = "";
    }

    /// <summary>Sends what is in the input field: "/s" shouts, "/w" whispers, other "/" lines are commands, the rest is said.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input != null ? m_input.text : "";
        if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
        text = text.Trim();
        string lower = text.ToLowerInvariant();
        if (lower.StartsWith("/s ") || lower.StartsWith("/shout "))
            SendText(Talker.Type.Shout, text.Substring(text.IndexOf(' ') + 1));
        else if (lower.StartsWith("/w ") || lower.StartsWith("/whisper "))
            SendText(Talker.Type.Whisper, text.Substring(text.IndexOf(' ') + 1));
        else if (text.StartsWith("/"))
            TryRunCommand(text.Substring(1));
        else
            SendText(Talker.Type.Normal, text);
    }

    /// <summary>Says a line as the local player.</summary>
    public void SendText(Talker.Type type, string text)
    {
        if (Player.m_localPlayer == null || string.IsNullOrEmpty(text)) return;
        OnNewChatMessage(UserInfo.GetLocalUser().UserId, text, type);
    }

    /// <summary>A player's chat line arrives (host: also for remote players).</summary>
    public void OnNewChatMessage(PlatformUserID user, string text, Talker.Type type)
    {
        AddString(user, text, type, false);
        m_hideTimer = 0f;
    }
}

/// <summary>The console (F5).</summary>
public class Console : Terminal
{
    public static Console instance;
    /// <summary>Host: whether the console is open.</summary>
    public static bool s_visible;

    protected override string OutputTag { get { return "Console"; } }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return s_visible && instance != null; }

    public void Print(string text) { AddString(text); }
}

// ============================================================== HUD

/// <summary>Centre and top-left messages.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Prints "[Center] text" or "[TopLeft] text" (localized; " xN" for amounts).</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInHud = true)
    {
        if (text == null) return;
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        System.Console.WriteLine((type == MessageType.Center ? "[Center] " : "[TopLeft] ") + text);
    }
}

/// <summary>The in-game HUD; m_rootObject holds its elements.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // The local player's status effects, one line each (name and seconds left).
    private readonly List<Text> m_statusEffects = new List<Text>();

    private void Update()
    {
        List<StatusEffect> effects = Player.m_localPlayer != null ? Player.m_localPlayer.GetSEMan().GetStatusEffects() : new List<StatusEffect>();
        for (int i = 0; i < Math.Max(effects.Count, m_statusEffects.Count); i++)
        {
            if (i >= m_statusEffects.Count)
            {
                GameObject go = new GameObject("StatusEffect", typeof(RectTransform));
                go.transform.SetParent(m_rootObject.transform, false);
                m_statusEffects.Add(go.AddComponent<Text>());
            }
            Text t = m_statusEffects[i];
            t.gameObject.SetActive(i < effects.Count);
            if (i >= effects.Count) continue;
            float left = effects[i].GetRemaningTime();
            t.text = Localization.instance.Localize(effects[i].m_name) + (left > 0f ? " " + Mathf.CeilToInt(left) + "s" : "");
        }
    }

    /// <summary>Host: the whole game GUI of a client (HUD, messages, chat, console, map, nameplates, inventory, menus).</summary>
    public static GameObject CreateGui()
    {
        GameObject root = new GameObject("GUI", typeof(RectTransform));
        root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();
        root.AddComponent<EnemyHud>();
        root.AddComponent<InventoryGui>();
        root.AddComponent<Menu>();
        root.AddComponent<TextInput>();
        root.AddComponent<StoreGui>();
        GameObject chat = new GameObject("Chat", typeof(RectTransform));
        chat.transform.SetParent(root.transform, false);
        chat.AddComponent<Chat>();
        GameObject console = new GameObject("Console", typeof(RectTransform));
        console.transform.SetParent(root.transform, false);
        console.AddComponent<Console>();
        GameObject map = new GameObject("Minimap", typeof(RectTransform));
        map.transform.SetParent(root.transform, false);
        map.AddComponent<Minimap>();
        return root;
    }
}

/// <summary>Name plates over other characters: one entry per character in range.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    /// <summary>Players farther than this get no name plate.</summary>
    public float m_maxShowDistance = 30f;

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMPro.TextMeshProUGUI m_name;
    }

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    /// <summary>The plates' parent.</summary>
    public GameObject m_hudRoot;

    private void Awake()
    {
        instance = this;
        if (m_hudRoot == null)
        {
            m_hudRoot = new GameObject("EnemyHudRoot", typeof(RectTransform));
            m_hudRoot.transform.SetParent(transform, false);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player local = Player.m_localPlayer;
        List<Character> drop = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
            if (kv.Key == null || kv.Key.IsDead() || local == null
                || Vector3.Distance(kv.Key.transform.position, local.transform.position) > m_maxShowDistance)
                drop.Add(kv.Key);
        foreach (Character c in drop)
        {
            HudData d = m_huds[c];
            if (d.m_gui != null) UnityEngine.Object.Destroy(d.m_gui);
            m_huds.Remove(c);
        }
        if (local == null) return;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == local || p.IsDead() || m_huds.ContainsKey(p)) continue;
            if (Vector3.Distance(p.transform.position, local.transform.position) > m_maxShowDistance) continue;
            GameObject gui = new GameObject("PlayerHud", typeof(RectTransform));
            gui.transform.SetParent(m_hudRoot.transform, false);
            GameObject nameGo = new GameObject("Name", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            nameGo.transform.SetParent(gui.transform, false);
            TMPro.TextMeshProUGUI text = nameGo.GetComponent<TMPro.TextMeshProUGUI>();
            text.text = p.GetPlayerName();
            m_huds[p] = new HudData { m_character = p, m_gui = gui, m_name = text };
        }
    }

    /// <summary>Host: the name text over a character, or null when it has no plate.</summary>
    public TMPro.TMP_Text GetNameText(Character c)
    {
        HudData d;
        return c != null && m_huds.TryGetValue(c, out d) ? d.m_name : null;
    }
}

/// <summary>The world map and its pins.</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public Sprite m_icon;
        /// <summary>The pin's image on the map.</summary>
        public Image m_iconElement;
    }

    public static Minimap instance;
    /// <summary>Host: whether the large map is open.</summary>
    public static bool s_open;

    public readonly List<PinData> m_pins = new List<PinData>();
    /// <summary>The pin whose name is being typed.</summary>
    private PinData m_namePin;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return s_open && instance != null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_name = name ?? "",
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        GameObject icon = new GameObject("pin", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(transform, false);
        pin.m_iconElement = icon.GetComponent<Image>();
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        if (pin == m_namePin) m_namePin = null;
        if (pin.m_iconElement != null) UnityEngine.Object.Destroy(pin.m_iconElement.gameObject);
        pin.m_iconElement = null;
        m_pins.Remove(pin);
    }

    /// <summary>Removes the nearest pin within the radius of a point.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestD = radius;
        foreach (PinData p in m_pins)
        {
            float d = Utils.DistanceXZ(p.m_pos, pos);
            if (d <= bestD) { bestD = d; best = p; }
        }
        if (best == null) return false;
        RemovePin(best);
        return true;
    }

    /// <summary>Host: the player puts a new pin on the map and types its name.</summary>
    public PinData NamePin(Vector3 pos, PinType type, string text)
    {
        PinData pin = AddPin(pos, type, "", true, false);
        m_namePin = pin;
        OnPinTextEntered(text);
        return pin;
    }

    /// <summary>The name typed for the pin being named is set on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string t)
    {
        if (m_namePin == null) return;
        m_namePin.m_name = t ?? "";
        m_namePin = null;
    }
}

/// <summary>The inventory and crafting window.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>Host: whether the inventory window is open.</summary>
    public static bool s_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return s_visible && instance != null; }

    public void Show() { s_visible = true; }

    public void Hide() { s_visible = false; }
}

/// <summary>The game menu (Escape).</summary>
public class Menu : MonoBehaviour
{
    /// <summary>Host: whether the menu is open.</summary>
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

/// <summary>The text input dialog (signs, pin names ...).</summary>
public class TextInput : MonoBehaviour
{
    /// <summary>Host: whether the dialog is open.</summary>
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

/// <summary>The trader's store window.</summary>
public class StoreGui : MonoBehaviour
{
    /// <summary>Host: whether the store is open.</summary>
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}
