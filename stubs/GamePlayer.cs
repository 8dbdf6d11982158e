// Stand-in for the game's (Valheim's) players, items, HUD, chat and console (global namespace):
// Humanoid, Player, Talker, Game, PlayerProfile, PlayerStatType, ObjectDB, ItemDrop, Inventory,
// status effects, Terminal/Chat/Console, MessageHud, Hud, EnemyHud, Minimap, InventoryGui, Menu,
// TextInput, StoreGui, Vector2i. Plain but working: the inventory holds stacks in a grid; what a
// player sees is printed ("[Center] text", "[TopLeft] text", "[Chat] text", "[Console] text");
// patched methods are NoInlining with the parameter names the patches bind to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Vector2i and the Player, Game, item, status-effect, chat and HUD classes are small working
/// copies of the game's classes that run in a plain Unity scene. A local player's death goes
/// through Game.RequestRespawn and a one-second wait, then FindSpawnPoint and SpawnPlayer, which
/// puts the same Player back at the spawn point. Player.Update picks up nearby ItemDrop instances
/// into its grid Inventory and advances its SEMan timers, which Hud lists each frame.
/// Chat.InputText sends "/" lines to Terminal.TryRunCommand and other lines to AddString. Stat
/// calls end in PlayerProfile methods with empty bodies.
/// </summary>
public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// ============================================================== characters

public class Humanoid : MonoBehaviour
{
    protected bool m_dead;
    private readonly SEMan m_seman = new SEMan();
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public SEMan GetSEMan() { return m_seman; }
    public bool IsDead() { return m_dead; }
    public Inventory GetInventory() { return m_inventory; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item.m_equipped; }

    // Only the local player's messages reach the screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInHud = true)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private long m_playerID;
    private string m_playerName;
    private GameObject m_placementGhost; // read by the plug-in's placement guard

    public static List<Player> GetAllPlayers() { return new List<Player>(UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None)); }

    // Host: a player character on a new GameObject.
    public static Player Create(string name, long playerID, Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        Player p = go.AddComponent<Player>();
        p.m_playerID = playerID;
        p.m_playerName = name;
        return p;
    }

    private void OnDestroy() { if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost); }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_dead = false; }

    // Host: the hammer is out (build mode) or put away.
    internal bool m_inPlaceMode;

    // Nothing teleports here; the host places pieces directly (PlaceAt), with the hammer out or not.
    public bool IsTeleporting() { return false; }
    public bool InPlaceMode() { return m_inPlaceMode; }

    private void Update()
    {
        GetSEMan().Update(Time.deltaTime);
        if (this != m_localPlayer || m_dead) return;
        // Items lying within 2 m are picked up where the inventory has room.
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (!drop.m_autoPickup || Vector3.Distance(drop.transform.position, transform.position) > 2f) continue;
            ItemDrop.ItemData item = drop.m_itemData;
            int stack = item.m_stack;
            if (!GetInventory().AddItem(item)) continue;
            drop.m_autoPickup = false;
            UnityEngine.Object.Destroy(drop.gameObject);
            Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack);
        }
    }

    // Host: the local player dies; Game respawns them.
    public void Die()
    {
        if (m_dead) return;
        m_dead = true;
        Message(MessageHud.MessageType.Center, "You died");
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        Game.instance.RequestRespawn();
    }

    // Host: this player landed the last hit on a creature (prefab name).
    public void OnKilledEnemy(string prefabName, bool boss)
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        profile.IncrementStat(PlayerStatType.EnemyKills);
        profile.IncrementStat(PlayerStatType.EnemyKillsLastHits);
        if (boss)
        {
            profile.IncrementStat(PlayerStatType.BossKills);
            profile.IncrementStat(PlayerStatType.BossLastHits);
        }
        profile.IncrementStatEnemy(prefabName);
    }

    // The nearest usable or hoverable object within 3 m.
    public GameObject GetHoverObject()
    {
        GameObject best = null;
        float bestD = 3f;
        foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(transform.position, mb.transform.position);
            if ((mb is Interactable || mb is Hoverable) && d <= bestD) { bestD = d; best = mb.gameObject; }
        }
        return best;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = m_dead ? null : go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    // Host: place with the hammer (the ghost stands there first).
    public bool PlaceAt(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (m_dead) return false;
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = rot;
        return PrivateArea.CheckAccess(pos, 0f, true, false) && PlacePiece(piece, pos, rot, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Inventory inv = GetInventory();
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount) continue;
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        foreach (Piece.Requirement r in piece.m_resources) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        UnityEngine.Object.Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID());
        Game.instance.IncrementPlayerStat(PlayerStatType.PiecesPlaced);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece) { return piece.CanBeRemoved(); }

    // Host: remove with the hammer.
    public bool RemovePiece(Piece piece)
    {
        if (piece == null || m_dead) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false) || !CheckCanRemovePiece(piece)) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }
}

public class Talker : MonoBehaviour
{
    /// <summary>
    /// Only Normal is defined in this stub, while the game's Talker.Type also has whisper, shout
    /// and ping values, so any other number cast back in RPC_ChatMessage gives an unnamed value.
    /// </summary>
    public enum Type { Normal = 1 } // sent as a number
}

// ============================================================== game and profile

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile; // null on a dedicated server
    private bool m_respawnAfterDeath; // read by the plug-in
    private bool m_requestRespawn;
    private float m_respawnWait;

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        if (m_playerProfile != null) m_playerProfile.IncrementStat(stat, amount);
    }

    public void RequestRespawn()
    {
        m_requestRespawn = m_respawnAfterDeath = true;
        m_respawnWait = 1f;
    }

    private void Update()
    {
        if (!m_requestRespawn || (m_respawnWait -= Time.deltaTime) > 0f) return;
        Vector3 point;
        bool usedLogoutPoint;
        // Asked every frame until it has an answer (the area may still be loading).
        if (FindSpawnPoint(out point, out usedLogoutPoint, Time.deltaTime)) SpawnPlayer(point);
    }

    // The world's start point on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // The dt argument is ignored and no logout, bed or home point is tried, unlike the game's
        // version, which looks for those first; here the answer is always the world origin at
        // ground height, found on the first call.
        usedLogoutPoint = false;
        point = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        return true;
    }

    // The local player: made from the profile the first time, moved after a death.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            p = Player.m_localPlayer = Player.Create(m_playerProfile.GetName(), m_playerProfile.GetPlayerID(), spawnPoint);
            p.gameObject.AddComponent<ZNetView>(); // a network object: it goes with the world
        }
        else p.transform.position = spawnPoint;
        m_requestRespawn = m_respawnAfterDeath = false;
        p.OnSpawned();
        return p;
    }
}

// The game's numbers (the plug-in sends them as ints).
public enum PlayerStatType
{
    Deaths, EnemyKills, EnemyKillsLastHits, ItemsPickedUp, Crafts, DistanceTraveled, DistanceSail, Cookings, ArmorCrafts,
    WeaponCrafts, ArrowsShot, Tree, Mines, Pickable, Fish, PiecesPlaced, CreatureTamed, FoodEaten, BossKills,
    // GuildServer counts stat 86 without the activity multiplier: the boss's last hits.
    BossLastHits = 86,
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;

    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }

    public string GetName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }

    // Where the game counts; nothing here reads the counts back, the plug-in's patches do the tracking.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool cheated = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatEnemy(string name, bool cheated = false) { }
}

// ============================================================== items

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private GameObject m_prefabRoot;

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.Find(go => go.name == name); }

    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(se => se.NameHash() == nameHash); }

    // Host: an item prefab (under an inactive holder) with its shared data and an icon.
    public GameObject CreateItem(string prefabName, string token, ItemDrop.ItemData.ItemType type, int maxStackSize,
                                 float weight = 1f, int value = 0, int maxQuality = 1)
    {
        if (m_prefabRoot == null)
        {
            m_prefabRoot = new GameObject("_ItemPrefabs");
            m_prefabRoot.SetActive(false);
        }
        GameObject go = new GameObject(prefabName);
        go.transform.SetParent(m_prefabRoot.transform, false);
        ItemDrop.SharedData shared = new ItemDrop.SharedData
        {
            m_name = token, m_itemType = type, m_maxStackSize = maxStackSize, m_maxQuality = maxQuality,
            m_weight = weight, m_value = value, m_icons = new[] { MakeIcon(prefabName) }
        };
        go.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
        {
            m_shared = shared, m_stack = 1, m_quality = 1, m_durability = shared.m_maxDurability, m_dropPrefab = go
        };
        m_items.Add(go);
        return go;
    }

    // 32x32, named like the item: a disc in a colour of its own, transparent around it.
    private static Sprite MakeIcon(string name)
    {
        int h = name.GetStableHashCode();
        Color c = new Color(0.35f + (h & 0xFF) / 400f, 0.35f + ((h >> 8) & 0xFF) / 400f, 0.35f + ((h >> 16) & 0xFF) / 400f, 1f);
        Color[] px = new Color[32 * 32];
        for (int i = 0; i < px.Length; i++)
        {
            float x = i % 32 - 15.5f, y = i / 32 - 15.5f;
            px[i] = x * x + y * y <= 169f ? c : new Color(0f, 0f, 0f, 0f);
        }
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        tex.SetPixels(px);
        tex.Apply();
        Sprite icon = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        icon.name = name;
        return icon;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;
    public bool m_autoPickup = true;
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>(); // lying in the world

    private void Awake() { s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }

    public class SharedData
    {
        public string m_name;
        public string m_description = "";
        public ItemData.ItemType m_itemType;
        public Sprite[] m_icons;
        public int m_maxStackSize;
        public int m_maxQuality;
        public float m_weight;
        public int m_value;
        public float m_maxDurability = 100f;
        public PieceTable m_buildPieces; // the hammer's
    }

    public class ItemData
    {
        // Those the host gives items, and the gear types the plug-in compares by name (VaultCat).
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, Trinket
        }

        public SharedData m_shared;
        public int m_stack;
        public int m_quality;
        public int m_variant;
        public float m_durability;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // Own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        /// <summary>
        /// This stub always returns the first icon and ignores m_variant, while the game's ItemData
        /// picks the icon that matches the item's variant.
        /// </summary>
        public Sprite GetIcon() { return m_shared.m_icons[0]; }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride, bool compact)
        {
            SharedData s = item.m_shared;
            string tip = s.m_description + "\n";
            if (s.m_maxQuality > 1) tip += "\n$item_quality: <color=orange>" + qualityLevel + "</color>";
            if (s.m_maxStackSize > 1) tip += "\n$item_stack: <color=orange>" + stackOverride + "/" + s.m_maxStackSize + "</color>";
            tip += "\n$item_weight: <color=orange>" + (s.m_weight * stackOverride).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "</color>";
            if (s.m_value > 0) tip += "\n$item_value: <color=orange>" + s.m_value * stackOverride + "</color>";
            return tip;
        }
    }

    // A copy of the item's prefab in the world, holding that item and amount.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>(m_inventory);
        list.Sort((a, b) => (a.m_gridPos.y * m_width + a.m_gridPos.x).CompareTo(b.m_gridPos.y * m_width + b.m_gridPos.x));
        return list;
    }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    // Room on matching stacks plus empty slots.
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        long room = (long)GetEmptySlots() * max;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (Stackable(it, item)) room += Math.Max(0, max - it.m_stack);
        return room >= item.m_stack;
    }

    // The whole stack or nothing: tops up matching stacks, then fills the first empty slots (top row first).
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            int add = Stackable(it, item) ? Math.Min(left, max - it.m_stack) : 0;
            if (add > 0) { it.m_stack += add; left -= add; }
        }
        for (int slot = 0; left > 0; slot++)
        {
            Vector2i pos = new Vector2i(slot % m_width, slot / m_width);
            if (m_inventory.Exists(it => it.m_gridPos.x == pos.x && it.m_gridPos.y == pos.y)) continue;
            ItemDrop.ItemData part = m_inventory.Contains(item) ? item.Clone() : item;
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = pos;
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        return true;
    }

    // Up to an amount of the named items ($ token), smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        List<ItemDrop.ItemData> match = m_inventory.FindAll(it => it.m_shared.m_name == name);
        match.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in match)
        {
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_shared.m_name == name) n += it.m_stack;
        return n;
    }
}

// ============================================================== status effects

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl; // seconds; 0 = until removed
    internal float m_time;

    public int NameHash() { return name.GetStableHashCode(); }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public class SE_Rested : SE_Stats
{
    // 1, one more under a roof, plus the comfort of the pieces within 10 m (each kind once, at its best).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, 10f, pieces);
        Dictionary<string, int> best = new Dictionary<string, int>();
        foreach (Piece p in pieces)
        {
            int have;
            if (p.m_comfort > 0 && (!best.TryGetValue(p.m_name, out have) || p.m_comfort > have)) best[p.m_name] = p.m_comfort;
        }
        int comfort = inShelter ? 2 : 1;
        foreach (int c in best.Values) comfort += c;
        return comfort;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    // A copy of the effect registered in ObjectDB (renewed when already there and resetTime).
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime)
    {
        StatusEffect se = m_statusEffects.Find(s => s.NameHash() == nameHash);
        if (se != null)
        {
            if (resetTime) se.m_time = 0f;
            return se;
        }
        StatusEffect proto = ObjectDB.instance.GetStatusEffect(nameHash);
        if (proto == null) return null;
        se = UnityEngine.Object.Instantiate(proto);
        se.name = proto.name;
        m_statusEffects.Add(se);
        return se;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time > se.m_ttl);
    }
}

// ============================================================== chat and console

public class Terminal : MonoBehaviour
{
    public TMPro.TMP_Text m_output;

    /// <summary>
    /// The text only goes to the process's standard output and m_output is never filled, unlike the
    /// game's Terminal, which appends the line to its buffer and output window.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        System.Console.WriteLine((this is Chat ? "[Chat] " : "[Console] ") + text);
    }

    // A player's line: "<color=orange>Name</color>: text".
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp)
    {
        string name = "" + user;
        ZNet.PlayerInfo info;
        if (ZNet.TryGetPlayerByPlatformUserID(user, out info) && !string.IsNullOrEmpty(info.m_name)) name = info.m_name;
        else if (user == UserInfo.GetLocalUser().UserId && Player.m_localPlayer != null) name = Player.m_localPlayer.GetPlayerName();
        AddString("<color=orange>" + name + "</color>: " + text);
    }

    // The game's own command (spawn), then the mods' (Jotunn's CommandManager).
    public bool TryRunCommand(string text)
    {
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        // "spawn" is the only built-in command this stub knows, while the game's Terminal
        // registers many commands of its own, so every other word falls through to the
        // CommandManager.
        if (parts[0].ToLowerInvariant() == "spawn") { Spawn(parts); return true; }
        if (Jotunn.Managers.CommandManager.TryRun(text.Trim())) return true;
        AddString("Unknown command: " + parts[0]);
        return false;
    }

    // "spawn NAME [amount]": items go into the local player's inventory (the rest at their feet),
    // other prefabs stand in front of them.
    private void Spawn(string[] parts)
    {
        string name = parts.Length > 1 ? parts[1] : "";
        int amount;
        if (parts.Length < 3 || !int.TryParse(parts[2], out amount) || amount < 1) amount = 1;
        Player p = Player.m_localPlayer;
        GameObject item = ObjectDB.instance.GetItemPrefab(name);
        GameObject prefab = item != null ? item : ZNetScene.instance.GetPrefab(name);
        if (prefab == null || p == null) { AddString("Missing object " + name); return; }
        AddString("Spawning object " + name);
        Vector3 spot = p.transform.position + p.transform.forward * 2f + Vector3.up;
        if (item == null)
        {
            for (int i = 0; i < amount; i++) UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            return;
        }
        ItemDrop.ItemData template = item.GetComponent<ItemDrop>().m_itemData;
        for (int left = amount; left > 0; left -= template.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData data = template.Clone();
            data.m_stack = Math.Min(left, template.m_shared.m_maxStackSize);
            if (!p.GetInventory().AddItem(data)) ItemDrop.DropItem(data, data.m_stack, spot, Quaternion.identity);
        }
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public static bool s_focus; // host: the chat's input field has the keyboard

    public InputField m_input;
    private float m_hideTimer; // set by the plug-in to show the window
    private ZRoutedRpc m_rpcOn;

    private void Awake()
    {
        instance = this;
        GameObject input = new GameObject("Input", typeof(RectTransform), typeof(InputField));
        input.transform.SetParent(transform, false);
        m_input = input.GetComponent<InputField>();
        GameObject output = new GameObject("Output", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        output.transform.SetParent(transform, false);
        m_output = output.GetComponent<TMPro.TextMeshProUGUI>();
    }

    private void Update()
    {
        // Each world's network gets the routed call for another player's line.
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == m_rpcOn) return;
        m_rpcOn = ZRoutedRpc.instance;
        m_rpcOn.Register<int, string>("ChatMessage", RPC_ChatMessage);
    }

    private void RPC_ChatMessage(long sender, int type, string text)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        AddString(peer != null ? new PlatformUserID(peer.m_socket.GetHostName()) : UserInfo.GetLocalUser().UserId, text, (Talker.Type)type, false);
    }

    public bool HasFocus() { return s_focus; }

    // Host: the player types a line into the chat box and presses Enter.
    public void Submit(string text)
    {
        m_input.text = text;
        InputText();
        m_input.text = "";
    }

    // "/" lines are commands, the rest is said.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input.text.Trim();
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else if (text.Length > 0) AddString(UserInfo.GetLocalUser().UserId, text, Talker.Type.Normal, false);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool s_visible; // host: the console is open

    private void Awake() { instance = this; }

    public static bool IsVisible() { return s_visible && instance != null; }

    public void Print(string text) { AddString(text); }
}

// ============================================================== HUD

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine((type == MessageType.Center ? "[Center] " : "[TopLeft] ") + text);
    }
}

// m_rootObject holds the HUD's elements: the local player's status effects, one line each.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    private readonly List<Text> m_statusEffects = new List<Text>();

    private void Awake()
    {
        instance = this;
        m_rootObject = Child(gameObject, "hudroot");
    }

    private void Update()
    {
        List<StatusEffect> effects = Player.m_localPlayer != null ? Player.m_localPlayer.GetSEMan().GetStatusEffects() : new List<StatusEffect>();
        while (m_statusEffects.Count < effects.Count) m_statusEffects.Add(Child(m_rootObject, "StatusEffect").AddComponent<Text>());
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            m_statusEffects[i].gameObject.SetActive(i < effects.Count);
            if (i < effects.Count) m_statusEffects[i].text = Localization.instance.Localize(effects[i].m_name);
        }
    }

    // Host: a client's game GUI.
    public static GameObject CreateGui()
    {
        GameObject root = new GameObject("GUI", typeof(RectTransform));
        root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();
        root.AddComponent<EnemyHud>();
        root.AddComponent<InventoryGui>();
        Child(root, "Chat").AddComponent<Chat>();
        Child(root, "Console").AddComponent<Console>();
        Child(root, "Minimap").AddComponent<Minimap>();
        return root;
    }

    internal static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}

// Name plates over other players within 30 m.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    // Read by the plug-in by reflection (m_huds, HudData.m_character, HudData.m_name).
    private class HudData
    {
        public Player m_character;
        public TMPro.TextMeshProUGUI m_name;
    }

    private readonly Dictionary<Player, HudData> m_huds = new Dictionary<Player, HudData>();
    public GameObject m_hudRoot;

    private void Awake()
    {
        instance = this;
        m_hudRoot = Hud.Child(gameObject, "EnemyHudRoot");
    }

    private static bool Shows(Player p, Player local)
    {
        return p != null && p != local && local != null && !p.IsDead() && Vector3.Distance(p.transform.position, local.transform.position) <= 30f;
    }

    private void Update()
    {
        Player local = Player.m_localPlayer;
        foreach (Player p in new List<Player>(m_huds.Keys))
        {
            if (Shows(p, local)) continue;
            UnityEngine.Object.Destroy(m_huds[p].m_name.gameObject);
            m_huds.Remove(p);
        }
        foreach (Player p in Player.GetAllPlayers())
        {
            if (!Shows(p, local) || m_huds.ContainsKey(p)) continue;
            TMPro.TextMeshProUGUI text = Hud.Child(m_hudRoot, "Name").AddComponent<TMPro.TextMeshProUGUI>();
            text.text = p.GetPlayerName();
            m_huds[p] = new HudData { m_character = p, m_name = text };
        }
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0 = 0, Player = 10 } // the game's numbers

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public static bool s_open; // host: the large map is open

    public readonly List<PinData> m_pins = new List<PinData>();
    private PinData m_namePin; // the pin whose name is being typed

    private void Awake() { instance = this; }

    public static bool IsOpen() { return s_open && instance != null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        // The save, isChecked, ownerID and author arguments are ignored in this stub, while the
        // game's PinData keeps them.
        Image icon = Hud.Child(gameObject, "pin").AddComponent<Image>();
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_iconElement = icon };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin.m_iconElement != null) UnityEngine.Object.Destroy(pin.m_iconElement.gameObject);
        pin.m_iconElement = null;
        m_pins.Remove(pin);
    }

    // Host: the player puts a new pin on the map and types its name.
    public PinData NamePin(Vector3 pos, PinType type, string text)
    {
        PinData pin = m_namePin = AddPin(pos, type, "", true, false, 0L, default(PlatformUserID));
        OnPinTextEntered(text);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string t)
    {
        if (m_namePin == null) return;
        m_namePin.m_name = t;
        m_namePin = null;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible; // host: the inventory window is open

    private void Awake() { instance = this; }

    public static bool IsVisible() { return s_visible && instance != null; }
    public void Show() { s_visible = true; }
    public void Hide() { s_visible = false; }
}

public static class Menu
{
    public static bool s_visible; // host: the game menu (Escape) is open

    public static bool IsVisible() { return s_visible; }
}

public static class TextInput
{
    public static bool s_visible; // host: the text input dialog is open

    public static bool IsVisible() { return s_visible; }
}

public static class StoreGui
{
    public static bool s_visible; // host: the trader's store is open

    public static bool IsVisible() { return s_visible; }
}
