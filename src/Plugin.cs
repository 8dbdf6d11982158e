/*
 * Starts the guild mod under BepInEx and Jotunn. Awake binds client, server, integration,
 * progression, territory, building, map and debug settings into public static ConfigEntry fields,
 * then applies Harmony patches, registers the banner and buildings, and adds an admin console
 * command. Update runs every frame: on a server it calls the guild tick about every two seconds,
 * and on any instance with graphics it updates the UI, HUD, territory, barrier, levelling and map
 * modules before handling the window hotkey. GuildAdminCommand sends console arguments to the
 * server as one routed call. The small classes at the end hold achievement tiers, upgrade specs
 * and upgrade costs.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Guilds;

/// <summary>
/// EveryoneMustHaveMod with Minor strictness makes Jotunn refuse a peer that lacks the mod or whose
/// major or minor version differs. The two soft dependencies only affect load order when those
/// plugins are installed; the plugin still loads without them.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("jalvazo.valheim.marketplace", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.orianaventure.mod.WorldAdvancementProgression", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made under
    /// this id.
    /// </summary>
    public const string PluginGUID = "jalvazo.valheim.guilds";
    public const string PluginName = "Guilds";
    /// <summary>
    /// Under Minor strictness, peers on any 1.5.x version can connect to each other, while a 1.6
    /// peer would be refused.
    /// </summary>
    public const string PluginVersion = "1.5.1";
    public const string DiscordUrl = "https://chat.example/invite/guild-mod";
    /// <summary>
    /// Assigned at the start of Awake and null before then.
    /// </summary>
    public static Plugin Instance;
    public static BepInEx.Logging.ManualLogSource Log;

    // ---- client settings ----
    public static ConfigEntry<KeyCode> Hotkey;
    public static ConfigEntry<GuildLanguage> Language;
    public static ConfigEntry<bool> ShowNameplateEmblems;
    public static ConfigEntry<bool> ShowChatEmblems;
    // ---- server settings: foundation ----
    public static ConfigEntry<int> CreateCost;
    public static ConfigEntry<int> MaxMembers;
    public static ConfigEntry<int> MaxRanks;
    public static ConfigEntry<int> VaultSlots;
    public static ConfigEntry<int> InviteExpireHours;
    public static ConfigEntry<int> RejoinCooldownHours;
    public static ConfigEntry<bool> AllowApplications;
    public static ConfigEntry<string> BlockedVaultItems;
    public static ConfigEntry<string> Emblems;
    public static ConfigEntry<bool> GuildWards;
    public static ConfigEntry<bool> GuildChat;
    public static ConfigEntry<bool> SharedProgression;
    public static ConfigEntry<string> SharedProgressionKeys;
    public static ConfigEntry<int> SharedProgressionMinHours;
    public static ConfigEntry<bool> ShowGuildmatesOnMap;
    public static ConfigEntry<bool> ShowGuildHud;
    public static ConfigEntry<int> GuildHudOffsetY;
    // ---- server settings: guild level ----
    public static ConfigEntry<int> LevelXpBase;
    public static ConfigEntry<float> LevelXpGrowth;
    public static ConfigEntry<int> MaxLevel;
    public static ConfigEntry<int> PointsPerLevel;
    public static ConfigEntry<int> StartingPoints;
    public static ConfigEntry<float> ActivityXpMultiplier;
    public static ConfigEntry<int> XpBossFirstKill;
    public static ConfigEntry<int> XpBossKill;
    public static ConfigEntry<int> XpAchievementBronze;
    public static ConfigEntry<int> XpAchievementSilver;
    public static ConfigEntry<int> XpAchievementGold;
    public static ConfigEntry<int> DonationCoinsPerXp;
    public static ConfigEntry<string> BossNames;
    public static ConfigEntry<bool> TerritoryClaim;
    public static ConfigEntry<int> TerritoryBaseSize;
    public static ConfigEntry<int> TerritorySizePerUpgrade;
    public static ConfigEntry<int> TerritoryGap;
    public static ConfigEntry<bool> TerritoryBarrier;
    public static ConfigEntry<bool> AlliesCanEnter;
    public static ConfigEntry<bool> TerritoryLevelling;
    public static ConfigEntry<bool> UpgradeOnlyInTerritory;
    public static ConfigEntry<int> VaultSlotsPerUpgrade;
    public static ConfigEntry<int> MembersPerUpgrade;
    public static ConfigEntry<string> BannerRecipe;
    public static ConfigEntry<bool> ShareMemberPositions;
    public static ConfigEntry<int> MaxGuildPins;
    public static ConfigEntry<int> GearSlots;
    public static ConfigEntry<int> ArmorySlots;
    public static ConfigEntry<int> WarehouseSlots;
    public static ConfigEntry<int> LonghouseComfort;
    public static ConfigEntry<float> LonghouseRadius;
    public static ConfigEntry<bool> IntruderAlerts;
    public static ConfigEntry<bool> RenderPreviews;

    /// <summary>
    /// Created in Awake and handed to every module that patches. OnDestroy checks it for null
    /// because Awake may not have reached its creation.
    /// </summary>
    private Harmony _harmony;
    /// <summary>
    /// Seconds since the last server tick. Only changes while this instance is the server.
    /// </summary>
    float _serverTick;

    void Awake()
    {
        // Set before any binding or patching, so code that runs later in Awake can already use
        // Instance and Log.
        Instance = this; Log = Logger;
        Hotkey = Config.Bind("1 - Client", "Hotkey", KeyCode.F9, "Key that opens and closes the guild window.");
        Language = Config.Bind("1 - Client", "Language", GuildLanguage.English,
            "Language of the guild window: English or Polish. On a dedicated server it also sets the names of the default ranks of new guilds.");
        // Rebuilds the window whenever the value changes during play, so a new language shows
        // without reopening or restarting.
        Language.SettingChanged += (_, __) => GuildUI.Rebuild();
        ShowNameplateEmblems = Config.Bind("1 - Client", "ShowNameplateEmblems", true, "Show the guild emblem and tag next to the names of players above their heads.");
        ShowChatEmblems = Config.Bind("1 - Client", "ShowChatEmblems", true, "Show the guild emblem and tag before player names in chat.");
        ShowGuildmatesOnMap = Config.Bind("1 - Client", "ShowGuildmatesOnMap", true, "Show the positions of online guild members on your map (in the guild colour).");
        ShowGuildHud = Config.Bind("1 - Client", "ShowGuildHud", true,
            "Guild bar at the bottom of the screen: emblem, tag, level, experience bar and members online.");
        // An AcceptableValueRange makes BepInEx clamp a value that is out of range, so an offset
        // of 900 in the file is read as 600.
        GuildHudOffsetY = Config.Bind("1 - Client", "GuildHudOffsetY", 4,
            new ConfigDescription("Distance of the guild bar from the bottom edge of the screen (pixels).", new AcceptableValueRange<int>(0, 600)));

        CreateCost = Config.Bind("2 - Server", "CreateCost", 1000, new ConfigDescription("Coins needed to found a guild. Taken from the Marketplace bank first (if installed), then from the inventory. The coins leave the economy.", new AcceptableValueRange<int>(0, 1000000)));
        MaxMembers = Config.Bind("2 - Server", "MaxMembers", 15, new ConfigDescription("Members a new guild can have. The banner upgrade \"members\" raises it.", new AcceptableValueRange<int>(2, 500)));
        MaxRanks = Config.Bind("2 - Server", "MaxRanks", 8, new ConfigDescription("Most ranks one guild can have (including the leader).", new AcceptableValueRange<int>(2, 12)));
        VaultSlots = Config.Bind("2 - Server", "VaultSlots", 40, new ConfigDescription("Stacks in the vault of a new guild. The banner upgrade \"vault\" raises it.", new AcceptableValueRange<int>(0, 500)));
        // Range 1 to 720 hours means an invitation lasts at most 30 days and never expires
        // instantly.
        InviteExpireHours = Config.Bind("2 - Server", "InviteExpireHours", 48, new ConfigDescription("Real-time hours after which unanswered invitations and applications disappear.", new AcceptableValueRange<int>(1, 720)));
        RejoinCooldownHours = Config.Bind("2 - Server", "RejoinCooldownHours", 12,
            new ConfigDescription("After leaving or being kicked from a guild, a player cannot join or found another guild for this many real-time hours (stops vault hopping). 0 = off.", new AcceptableValueRange<int>(0, 720)));
        AllowApplications = Config.Bind("2 - Server", "AllowApplications", true, "Players may apply to a guild from the guild list; members with the Invite permission accept or decline.");
        // The plain-string overload has no AcceptableValueRange, so any text is stored as written;
        // the same holds for the other string entries.
        BlockedVaultItems = Config.Bind("2 - Server", "BlockedVaultItems", "",
            "Comma-separated prefab names that cannot be put in a guild vault, e.g. \"DragonEgg,Wishbone\". Coins are always handled separately.");
        // Per its description, names that match no item are skipped, so a list that mentions items
        // from uninstalled mods still loads.
        Emblems = Config.Bind("2 - Server", "Emblems", "TrophyBoar,TrophyDeer,TrophyNeck,TrophyGreydwarf,TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader,TrophyWolf,TrophyLox,TrophySerpent,TrophyTroll,TrophyDraugr,TrophySkeleton,TrophyFenring,TrophyHatchling,TrophyDeathsquito,TrophyGoblin,TrophyAbomination,TrophyWraith,TrophyLeech,TrophyBlob,TrophyCultist,TrophyGjall,TrophyTick,TrophySeeker,TrophyDvergr,TrophyHare,TrophyBjorn,TrophyAsksvin,TrophyMorgen,TrophyCharredMelee,TrophyFallenValkyrie,Wishbone,DragonEgg,Thunderstone,YmirRemains,SurtlingCore,Crystal,AmberPearl,Ruby,SilverNecklace,Feathers",
            "Prefab names of items whose icons can be chosen as guild emblems. Items from mods work too (e.g. Monstrum trophies). Unknown names are skipped.");

        GuildWards = Config.Bind("3 - Integrations", "GuildWards", true,
            "Ward owners may bind their ward to their guild ([Shift] + [E] on the ward). Members whose rank has the Ward access permission are then treated as permitted on it.");
        GuildChat = Config.Bind("3 - Integrations", "GuildChat", true,
            "Guild chat: messages starting with /g in the chat go only to guild members.");
        SharedProgression = Config.Bind("3 - Integrations", "SharedProgression", false,
            "World Advancement Progression (private keys): a boss key earned by a member is shared with the whole guild. Off by default — it changes progression balance.");
        // Entries are full key names or prefixes. With the default "defeated_", every key whose
        // name starts with it is shared.
        SharedProgressionKeys = Config.Bind("3 - Integrations", "SharedProgressionKeys", "defeated_",
            "Comma-separated key names or prefixes that are shared (\"defeated_\" = all boss kills).");
        SharedProgressionMinHours = Config.Bind("3 - Integrations", "SharedProgressionMinHours", 24,
            new ConfigDescription("A member receives shared keys only after being in the guild this many real-time hours (stops joining a strong guild just to unlock everything).", new AcceptableValueRange<int>(0, 720)));

        LevelXpBase = Config.Bind("4 - Progression", "LevelXpBase", 1000, new ConfigDescription("Experience needed for guild level 2.", new AcceptableValueRange<int>(10, 1000000)));
        // Per the descriptions and with the defaults, level 2 needs 1000 experience and each later
        // level needs 1.25 times the one before, so level 3 needs 1250 and level 4 about 1563.
        LevelXpGrowth = Config.Bind("4 - Progression", "LevelXpGrowth", 1.25f, new ConfigDescription("Each next level needs this many times more experience.", new AcceptableValueRange<float>(1f, 3f)));
        MaxLevel = Config.Bind("4 - Progression", "MaxLevel", 30, new ConfigDescription("Highest guild level.", new AcceptableValueRange<int>(2, 200)));
        PointsPerLevel = Config.Bind("4 - Progression", "PointsPerLevel", 1, new ConfigDescription("Guild points gained with every level (spent on banner upgrades).", new AcceptableValueRange<int>(0, 20)));
        StartingPoints = Config.Bind("4 - Progression", "StartingPoints", 1, new ConfigDescription("Guild points of a new guild.", new AcceptableValueRange<int>(0, 100)));
        ActivityXpMultiplier = Config.Bind("4 - Progression", "ActivityXpMultiplier", 1f,
            new ConfigDescription("Multiplier for experience from members' activity (kills, crafting, trees, ore, crops, fish, building, taming, travel).", new AcceptableValueRange<float>(0f, 100f)));
        XpBossFirstKill = Config.Bind("4 - Progression", "XpBossFirstKill", 1500, new ConfigDescription("Experience when a guild member kills a boss for the first time in the guild's history.", new AcceptableValueRange<int>(0, 1000000)));
        XpBossKill = Config.Bind("4 - Progression", "XpBossKill", 150, new ConfigDescription("Experience for every boss kill (last hit).", new AcceptableValueRange<int>(0, 1000000)));
        // The three achievement rewards use the plain overload and have no range, so BepInEx does
        // not clamp them.
        XpAchievementBronze = Config.Bind("4 - Progression", "XpAchievementBronze", 300, "Experience for a bronze achievement tier.");
        XpAchievementSilver = Config.Bind("4 - Progression", "XpAchievementSilver", 1000, "Experience for a silver achievement tier.");
        XpAchievementGold = Config.Bind("4 - Progression", "XpAchievementGold", 3000, "Experience for a gold achievement tier.");
        // Per the description, the default of 10 turns a 250-coin donation into 25 experience, and
        // 0 turns donations off.
        DonationCoinsPerXp = Config.Bind("4 - Progression", "DonationCoinsPerXp", 10,
            new ConfigDescription("Coins from the treasury that a donation turns into 1 experience point (the coins leave the economy). 0 = donations off.", new AcceptableValueRange<int>(0, 100000)));
        // Both prefab names and $enemy tokens are listed, so a boss counts whichever of the two
        // forms it is known by.
        BossNames = Config.Bind("4 - Progression", "BossNames",
            "Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,$enemy_eikthyr,$enemy_gdking,$enemy_bonemass,$enemy_dragon,$enemy_goblinking,$enemy_seekerqueen,$enemy_fader",
            "Creature names (prefab or $enemy token) that count as bosses for the first-kill bonus. Add bosses from mods here.");

        TerritoryClaim = Config.Bind("5 - Territory", "TerritoryClaim", true, "The guild banner claims a square territory: only members with Ward access may build, remove pieces, open doors and use containers there.");
        // Per the two descriptions, the territory side is the base plus the per-upgrade metres for
        // each level: with 70 and 10, three upgrade levels give a 100 m square.
        TerritoryBaseSize = Config.Bind("5 - Territory", "TerritoryBaseSize", 70, new ConfigDescription("Side of the territory square (metres) of a new banner.", new AcceptableValueRange<int>(10, 500)));
        TerritorySizePerUpgrade = Config.Bind("5 - Territory", "TerritorySizePerUpgrade", 10, new ConfigDescription("Metres added to the side with every level of the \"territory\" upgrade.", new AcceptableValueRange<int>(1, 200)));
        TerritoryGap = Config.Bind("5 - Territory", "TerritoryGap", 20, new ConfigDescription("Minimum distance (metres) between territories of different guilds.", new AcceptableValueRange<int>(0, 500)));
        TerritoryBarrier = Config.Bind("5 - Territory", "TerritoryBarrier", true,
            "A barrier keeps outsiders out of guild territories. Members always pass; members of a guild at war with the owner pass too.");
        AlliesCanEnter = Config.Bind("5 - Territory", "AlliesCanEnter", true,
            "Members of allied guilds may pass the territory barrier.");
        TerritoryLevelling = Config.Bind("5 - Territory", "TerritoryLevelling", true,
            "Level the ground of a guild territory to the banner's height (with a gentle slope around it) when the banner is placed and when the territory grows. Trees, rocks and bushes standing where the ground changes are removed.");
        // The key in the file is "UpgradeOnlyAtBanner" even though the field is
        // UpgradeOnlyInTerritory. Renaming the key would make BepInEx treat it as a new entry and
        // drop existing users' values back to the default.
        UpgradeOnlyInTerritory = Config.Bind("5 - Territory", "UpgradeOnlyAtBanner", true,
            "Banner upgrades can only be bought by interacting with the guild banner (E on the banner). Off = from the guild window anywhere.");
        VaultSlotsPerUpgrade = Config.Bind("5 - Territory", "VaultSlotsPerUpgrade", 10, new ConfigDescription("Vault stacks added by each level of the \"vault\" upgrade.", new AcceptableValueRange<int>(1, 200)));
        MembersPerUpgrade = Config.Bind("5 - Territory", "MembersPerUpgrade", 5, new ConfigDescription("Members added by each level of the \"members\" upgrade.", new AcceptableValueRange<int>(1, 100)));
        BannerRecipe = Config.Bind("5 - Territory", "BannerRecipe", "Wood:20,LeatherScraps:8,DeerHide:4,Resin:4", "Build cost of the guild banner (Prefab:amount, comma separated). Restart needed.");
        // Upgrade entries are bound by Progress into the same config file, in the middle of the
        // bindings here, because the file is shared.
        Progress.BindUpgrades(Config);

        GearSlots = Config.Bind("8 - Buildings", "GearSlots", 10,
            new ConfigDescription("Equipment stacks the vault holds without an armory (VaultSlots is the same for materials without a warehouse).", new AcceptableValueRange<int>(0, 500)));
        ArmorySlots = Config.Bind("8 - Buildings", "ArmorySlots", 40, new ConfigDescription("Extra equipment stacks while the guild has an armory.", new AcceptableValueRange<int>(0, 1000)));
        WarehouseSlots = Config.Bind("8 - Buildings", "WarehouseSlots", 60, new ConfigDescription("Extra material stacks while the guild has a warehouse.", new AcceptableValueRange<int>(0, 1000)));
        LonghouseComfort = Config.Bind("8 - Buildings", "LonghouseComfort", 2, new ConfigDescription("Extra comfort for members near their guild longhouse.", new AcceptableValueRange<int>(0, 10)));
        LonghouseRadius = Config.Bind("8 - Buildings", "LonghouseRadius", 15f, new ConfigDescription("Radius (metres) of the longhouse comfort bonus.", new AcceptableValueRange<float>(1f, 60f)));
        IntruderAlerts = Config.Bind("8 - Buildings", "IntruderAlerts", true,
            "Guilds with a stone tower or watchtower are warned in guild chat when an outsider enters their territory.");
        // Building-specific entries are bound by Buildings into the same file.
        Buildings.Bind(Config);
        RenderPreviews = Config.Bind("9 - Debug", "RenderPreviews", false, "Diagnostics: at start-up save renders of all guild buildings to BepInEx/config/Guilds/previews.");

        // Bound after the debug section, but BepInEx writes sections sorted by name, so the
        // numeric prefixes still put "7 - Map" before "8 - Buildings" and "9 - Debug" in the saved
        // file.
        ShareMemberPositions = Config.Bind("7 - Map", "ShareMemberPositions", true, "Online guild members see each other on the map, even with a private position.");
        MaxGuildPins = Config.Bind("7 - Map", "MaxGuildPins", 100, new ConfigDescription("Shared map pins per guild (a pin named with a leading ! is shared).", new AcceptableValueRange<int>(0, 1000)));

        _harmony = new Harmony(PluginGUID);
        // PatchAll with a type applies only the Harmony patches declared in that class, not those
        // of the whole assembly.
        _harmony.PatchAll(typeof(Patches));
        _harmony.PatchAll(typeof(WardPatches));
        _harmony.PatchAll(typeof(TerritoryPatches));
        _harmony.PatchAll(typeof(StatsTracker));
        _harmony.PatchAll(typeof(BuildingPatches));
        // These modules get the same Harmony instance, so their patches share the plugin id and
        // are removed together by UnpatchSelf.
        MapSync.Apply(_harmony);
        Territory.ApplyOptionalPatches(_harmony);
        Banner.Register();
        Buildings.Register();
        ChatPatches.Apply(_harmony);
        Progression.TryPatch(_harmony);
        // Registers "guildadmin" with Jotunn's console.
        CommandManager.Instance.AddConsoleCommand(new GuildAdminCommand());
        Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    void Update()
    {
        // IsServer is true on a dedicated server and on a client hosting the world, so both run
        // the guild tick.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            _serverTick += Time.deltaTime;
            // Resetting to zero rather than subtracting 2 drops the overshoot. At 60 fps the sum
            // first exceeds 2 after about 121 frames, so the tick period is slightly over two
            // seconds.
            if (_serverTick > 2f) { _serverTick = 0f; GuildServer.Tick(); }
        }
        // A headless dedicated server stops here, so none of the client modules or input handling
        // runs there.
        if (GUIManager.IsHeadless()) return;
        GuildUI.Update();
        Visuals.Update();
        StatsTracker.Update();
        GuildHud.Update();
        Territory.Update();
        Barrier.Update();
        Levelling.Update();
        MapSync.Update();
        // With no local player, for example in the main menu or while loading, the window is
        // closed and the hotkey is ignored. This also lets CanOpen use Player.m_localPlayer
        // without a null check.
        if (Player.m_localPlayer == null) { if (GuildUI.IsOpen) GuildUI.Close(); return; }
        bool toggle = ZInput.GetKeyDown(Hotkey.Value, false);
        bool escape = ZInput.GetKeyDown(KeyCode.Escape, false);
        if (GuildUI.IsOpen)
        {
            // Escape always closes the window. The hotkey closes it only while the player is not
            // typing, so a hotkey letter typed into a text field stays in the field.
            if (escape || (toggle && !GuildUI.IsTyping)) GuildUI.Close();
            // Returning here keeps the press that closed the window from reopening it in the same
            // frame.
            return;
        }
        if (toggle && CanOpen()) GuildUI.Open();
    }

    /// <summary>
    /// Refuses to open while chat has focus, while the console, text input, menu, map or store is
    /// shown, or while the player is dead.
    /// </summary>
    static bool CanOpen()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (global::Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
        if (Minimap.IsOpen() || StoreGui.IsVisible()) return false;
        if (Player.m_localPlayer.IsDead()) return false;
        // The only side effect in the method: an open inventory is hidden, and only after every
        // other check has passed, so the two windows never open together.
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        return true;
    }

    void OnDestroy()
    {
        // Removes every patch registered under the plugin GUID, including those applied by the
        // modules given the shared instance.
        if (_harmony != null) _harmony.UnpatchSelf();
    }
}

// Admin escape hatch: "guildadmin" in the console.
class GuildAdminCommand : ConsoleCommand
{
    public override string Name => "guildadmin";
    /// <summary>
    /// Lists the subcommands the server side is expected to parse.
    /// </summary>
    public override string Help => "Guild admin (server admins only): list | disband <TAG> | leader <TAG> <player> | kick <TAG> <player> | rename <TAG> <NEWTAG> <new name>";

    public override void Run(string[] args)
    {
        // A server id of 0 is treated as not connected, the same as having no routed RPC instance.
        if (ZRoutedRpc.instance == null || Rpc.ServerId() == 0L) { global::Console.instance.Print("Not connected to a world."); return; }
        // The arguments are joined with single spaces into one string, so "rename ABC XYZ New
        // Name" reaches the server as that exact line and any repeated spaces are lost.
        ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerId(), "Guilds_Admin", string.Join(" ", args));
    }
}

/// <summary>
/// Describes one achievement: the player statistic it tracks and three thresholds on that
/// statistic.
/// </summary>
class AchievementDef
{
    public string Id;
    public string Category;
    public PlayerStatType Stat;
    /// <summary>
    /// Always three entries in tier order: index 0 bronze, 1 silver, 2 gold.
    /// </summary>
    public double[] Tiers;
    public AchievementDef(string id, string category, PlayerStatType stat, double bronze, double silver, double gold)
    { Id = id; Category = category; Stat = stat; Tiers = new[] { bronze, silver, gold }; }
}


/// <summary>
/// Describes one banner upgrade. Spec is the live config entry, so reading Spec.Value gives the
/// text currently in the config file.
/// </summary>
class UpgradeDef
{
    public string Id;
    public bool PointsBased;
    public ConfigEntry<string> Spec;
    public float[] Values;
}

/// <summary>
/// The price of one upgrade step in points, coins and items.
/// </summary>
class UpgradeCost
{
    public int Points;
    public int Coins;
    public int Level;
    /// <summary>
    /// Readonly and created with the object, so it is never null. It is a list rather than a
    /// dictionary, so it keeps the items in order and allows the same prefab to appear more than
    /// once.
    /// </summary>
    public readonly List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
}
