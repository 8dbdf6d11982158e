/*
 * Holds the static progression tables and the math around them. It sets which player stats count
 * and their per-stat caps and XP rates, three-number achievement entries, a geometric level curve,
 * boss-name matching against a config list, and guild upgrade definitions. BindUpgrades must run
 * before FindUpgrade, Value or MaxTier can find anything, because it fills the shared Upgrades
 * list from config entries. Parse turns upgrade cost strings into one UpgradeCost per level, and
 * MaxTier combines that count with each upgrade's fixed value array. Many results read Plugin
 * config entries, so they follow the current config.
 */
using System;
using System.Collections.Generic;

// Progress leveling, achievement, boss and upgrade definitions.
namespace Guilds
{
    internal static class Progress
    {
        /// <summary>
        /// StatsTracker uses this array as its filter, so a stat missing here is never buffered or
        /// sent.
        /// </summary>
        public static readonly PlayerStatType[] Tracked = new PlayerStatType[]
        {
            PlayerStatType.EnemyKills, PlayerStatType.EnemyKillsLastHits, PlayerStatType.BossKills, PlayerStatType.BossLastHits,
            PlayerStatType.ArrowsShot, PlayerStatType.Crafts, PlayerStatType.Cookings, PlayerStatType.ArmorCrafts,
            PlayerStatType.WeaponCrafts, PlayerStatType.Tree, PlayerStatType.Mines, PlayerStatType.Pickable,
            PlayerStatType.ItemsPickedUp, PlayerStatType.Fish, PlayerStatType.PiecesPlaced, PlayerStatType.CreatureTamed,
            PlayerStatType.DistanceTraveled, PlayerStatType.DistanceSail, PlayerStatType.FoodEaten
        };

        public static bool IsTracked(PlayerStatType s) => Array.IndexOf(Tracked, s) >= 0;

        /// <summary>
        /// Any stat not listed gets 250, so for example EnemyKills and Fish share that ceiling,
        /// while both distance stats get 4000.
        /// </summary>
        public static float Cap(PlayerStatType s)
        {
            switch (s)
            {
                case PlayerStatType.ItemsPickedUp: return 600f;
                case PlayerStatType.DistanceTraveled:
                case PlayerStatType.DistanceSail: return 4000f;
                case PlayerStatType.CreatureTamed: return 10f;
                case PlayerStatType.ArrowsShot: return 200f;
                case PlayerStatType.PiecesPlaced: return 300f;
                case PlayerStatType.BossKills:
                case PlayerStatType.BossLastHits: return 3f;
            }
            return 250f;
        }

        // XP per unit.
        public static double XpPerUnit(PlayerStatType s)
        {
            switch (s)
            {
                case PlayerStatType.EnemyKillsLastHits: return 2;
                // Boss last hits take their rate from config, so a config change alters boss XP
                // without touching the other fixed rates.
                case PlayerStatType.BossLastHits: return Plugin.XpBossKill.Value;
                case PlayerStatType.Crafts: return 1;
                case PlayerStatType.Cookings: return 1;
                case PlayerStatType.Tree: return 2;
                case PlayerStatType.Mines: return 2;
                case PlayerStatType.Pickable: return 0.5;
                case PlayerStatType.Fish: return 5;
                case PlayerStatType.PiecesPlaced: return 0.2;
                case PlayerStatType.CreatureTamed: return 15;
                case PlayerStatType.DistanceTraveled: return 0.002;
                case PlayerStatType.ItemsPickedUp: return 0.05;
            }
            // Tracked stats without a case, such as EnemyKills, ArrowsShot, BossKills or
            // FoodEaten, give no XP here but still feed the achievement entries below.
            return 0;
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive id match; returns null when nothing matches.
        /// </summary>
        public static AchievementDef FindAchievement(string id)
        {
            foreach (var a in Achievements) if (a.Id == id) return a;
            return null;
        }

        /// <summary>
        /// Only tiers 1 to 3 give XP; 0, negative or higher tiers give 0.
        /// </summary>
        public static long AchievementXp(int tier)
        {
            switch (tier)
            {
                case 1: return Plugin.XpAchievementBronze.Value;
                case 2: return Plugin.XpAchievementSilver.Value;
                case 3: return Plugin.XpAchievementGold.Value;
            }
            return 0;
        }

        /// <summary>
        /// Returns bare hex colour strings with no leading '#'; any tier outside 1 to 3 falls
        /// through to the grey default.
        /// </summary>
        public static string TierColor(int tier)
        {
            switch (tier)
            {
                case 1: return "D08A4E"; // bronze
                case 2: return "D4D8DE"; // silver
                case 3: return "FFD24A"; // gold
            }
            return "8A8A8A"; // locked
        }

        /// <summary>
        /// Each entry pairs an id and a category with one stat and three ascending counts;
        /// FindAchievement looks entries up by the first argument.
        /// </summary>
        public static readonly AchievementDef[] Achievements = new AchievementDef[]
        {
            new AchievementDef("slayer", "combat", PlayerStatType.EnemyKills, 250, 2500, 15000),
            new AchievementDef("bossslayer", "combat", PlayerStatType.BossKills, 5, 25, 100),
            new AchievementDef("archer", "combat", PlayerStatType.ArrowsShot, 1000, 10000, 50000),
            new AchievementDef("artisan", "crafting", PlayerStatType.Crafts, 250, 2500, 10000),
            new AchievementDef("armorer", "crafting", PlayerStatType.ArmorCrafts, 50, 400, 1500),
            new AchievementDef("weaponsmith", "crafting", PlayerStatType.WeaponCrafts, 50, 400, 1500),
            new AchievementDef("cook", "crafting", PlayerStatType.Cookings, 100, 1000, 5000),
            new AchievementDef("lumberjack", "gathering", PlayerStatType.Tree, 300, 3000, 15000),
            new AchievementDef("miner", "gathering", PlayerStatType.Mines, 200, 2000, 10000),
            new AchievementDef("farmer", "gathering", PlayerStatType.Pickable, 300, 3000, 15000),
            new AchievementDef("collector", "gathering", PlayerStatType.ItemsPickedUp, 5000, 50000, 250000),
            new AchievementDef("fisher", "gathering", PlayerStatType.Fish, 25, 250, 1000),
            new AchievementDef("builder", "building", PlayerStatType.PiecesPlaced, 1000, 10000, 50000),
            new AchievementDef("wanderer", "exploration", PlayerStatType.DistanceTraveled, 100000, 1000000, 5000000),
            new AchievementDef("sailor", "exploration", PlayerStatType.DistanceSail, 20000, 200000, 1000000),
            new AchievementDef("tamer", "other", PlayerStatType.CreatureTamed, 10, 50, 200),
            new AchievementDef("gourmet", "other", PlayerStatType.FoodEaten, 500, 5000, 25000)
        };

        // XP needed to advance from this level to the next.
        public static long XpToNext(int level)
        {
            // Geometric curve: base times growth to the power (level - 1), rounded. With base 100
            // and growth 1.5, level 1 needs 100 and level 3 needs 225.
            return (long)Math.Round(Plugin.LevelXpBase.Value * Math.Pow(Plugin.LevelXpGrowth.Value, (level - 1)));
        }

        /// <summary>
        /// Walks up from level 1, taking each level's cost out of the XP until the rest falls short
        /// or the max level is reached. With base 100 and growth 1.5, 260 XP leaves 160 at level 2,
        /// then 10 at level 3, where 225 is needed: it returns 3 with into 10 and need 225.
        /// Negative XP stays at level 1.
        /// </summary>
        public static int LevelOf(long xp, out long into, out long need)
        {
            int level = 1; into = xp; need = XpToNext(1);
            while (level < Plugin.MaxLevel.Value && into >= need)
            {
                into -= need; level++;
                need = XpToNext(level);
            }
            // At the cap, need is forced to 0 so callers see no next target; into keeps any
            // surplus XP.
            if (level >= Plugin.MaxLevel.Value) need = 0;
            return level;
        }

        public static int LevelOf(long xp) { long into, need; return LevelOf(xp, out into, out need); }
        /// <summary>
        /// With 3 starting points and 2 per level, level 5 gives 3 + 4 * 2 = 11.
        /// </summary>
        public static int PointsTotal(int level) { return Plugin.StartingPoints.Value + (level - 1) * Plugin.PointsPerLevel.Value; }

        /// <summary>
        /// The normalised key is written out even when the result is false. A null or blank name is
        /// never a boss, and config entries must equal the key after the same trim and
        /// lower-casing, not just contain it.
        /// </summary>
        public static bool IsBoss(string name, out string key)
        {
            key = (name ?? "").Trim().ToLowerInvariant();
            if (key.Length == 0) return false;
            foreach (string b in Plugin.BossNames.Value.Split(','))
            {
                string t = b.Trim().ToLowerInvariant();
                if (t.Length > 0 && t == key) return true;
            }
            return false;
        }

        // Guild upgrades. Cost spec syntax: Prefab:amount are items from the vault, P<n> are guild points, C<n> coins from the treasury, L<n> required guild level; levels are separated by ';'.
        public static readonly List<UpgradeDef> Upgrades = new List<UpgradeDef>();

        /// <summary>
        /// Appends ten upgrades in a fixed order. A second call would add duplicates, and
        /// FindUpgrade would then return the first copy.
        /// </summary>
        public static void BindUpgrades(BepInEx.Configuration.ConfigFile cfg)
        {
            // Points-based upgrades pass null values, so MaxTier counts only the spec's levels and
            // Value returns 0 for them.
            Add(cfg, "territory", true, null, "P1;P1;P2;P2,L5;P3,L8;P3,L10;P4,L12;P4,L15;P5,L18;P5,L20", "Territory size. Each level adds TerritorySizePerUpgrade metres to the side of the square.");
            Add(cfg, "vault", true, null, "P1;P1,L3;P2,L6;P2,L10;P3,L15", "Vault slots. Each level adds VaultSlotsPerUpgrade stacks.");
            Add(cfg, "members", true, null, "P1;P1,L4;P2,L8;P2,L12;P3,L16", "Member limit. Each level adds MembersPerUpgrade members.");
            // Values line up with the spec levels by index: level 1 costs the first ';' segment
            // and yields values[0], here 1.05.
            Add(cfg, "regen", false, new float[] { 1.05f, 1.1f, 1.15f }, "Wood:100,Resin:50,C500;Iron:30,Guck:20,C1500,L5;BlackMetal:30,Sap:30,C4000,L12",
                "Health, stamina and eitr regeneration of all members, everywhere on the map (+5% / +10% / +15%).");
            Add(cfg, "comfort", false, new float[] { 1, 2 }, "FineWood:50,DeerHide:20,C800;Silver:20,WolfPelt:20,C2500,L8", "Extra comfort for all members when resting anywhere (+1 / +2).");
            Add(cfg, "monsterward", false, new float[] { 1 }, "Bronze:30,TrophyGreydwarfShaman:5,TrophySkeleton:5,C1000,L3", "No monsters spawn inside the claim (natural spawns and raids). Works only in the claim.");
            Add(cfg, "resilience", false, new float[] { 0.8f, 0.65f, 0.5f }, "Stone:200,Bronze:20,C800;Iron:50,Chain:10,C2000,L6;BlackMetal:40,BlackMarble:40,C5000,L15",
                "Structures inside the claim take less damage (-20% / -35% / -50%). Works only in the claim.");
            Add(cfg, "production", false, new float[] { 1.05f, 1.1f, 1.15f }, "Coal:200,Bronze:20,C800;Iron:40,SurtlingCore:10,C2000,L6;BlackMetal:30,Eitr:10,C5000,L13",
                "Smelters, kilns, furnaces and other processing stations built by members work faster, anywhere on the map (+5% / +10% / +15%).");
            Add(cfg, "growth", false, new float[] { 1.1f, 1.2f, 1.3f }, "Raspberry:50,Honey:10,C500;Carrot:50,Turnip:50,C1500,L5;Barley:100,Flax:100,C3500,L10",
                "Crops planted by members grow faster, anywhere on the map (+10% / +20% / +30%).");
            Add(cfg, "respawn", false, new float[] { 1 }, "Bronze:20,SurtlingCore:5,C1000,L2", "Members can choose to respawn at the guild banner ([Shift]+[E] on the banner).");
        }

        /// <summary>
        /// The Spec config entry is bound under section "6 - Upgrades" with the id as key, and def
        /// is only the default, so a user-edited cost string replaces it.
        /// </summary>
        private static void Add(BepInEx.Configuration.ConfigFile cfg, string id, bool points, float[] values, string def, string desc)
        {
            var u = new UpgradeDef
            {
                Id = id,
                PointsBased = points,
                Values = values,
                Spec = cfg.Bind("6 - Upgrades", id, def, desc + " Cost per level, levels separated by ';'. Tokens: P<n> guild points, C<n> coins from the treasury, L<n> required guild level, Prefab:amount items from the guild vault.")
            };
            Upgrades.Add(u);
        }

        public static UpgradeDef FindUpgrade(string id)
        {
            foreach (var u in Upgrades) if (u.Id == id) return u;
            return null;
        }

        // One cost per level: item costs plus points, coins and the level requirement.
        public static List<UpgradeCost> Parse(string spec)
        {
            var list = new List<UpgradeCost>();
            // A null or empty spec gives an empty list, which makes MaxTier 0.
            if (string.IsNullOrEmpty(spec)) return list;
            // Each ';' segment is one level; blank segments are skipped, so "P1;;P2" yields two
            // levels.
            foreach (string part in spec.Split(';'))
            {
                if (part.Trim().Length == 0) continue;
                var c = new UpgradeCost();
                foreach (string token in part.Split(','))
                {
                    string t = token.Trim();
                    // A token needs at least a kind letter and a digit.
                    if (t.Length < 2) continue;
                    int colon = t.IndexOf(':');
                    // A colon after the first character marks an item cost; the amount must parse
                    // as a positive int or the token is dropped, so "Wood:100" adds (Wood, 100)
                    // and "Wood:0" adds nothing.
                    if (colon > 0)
                    {
                        int amount;
                        if (int.TryParse(t.Substring(colon + 1).Trim(), out amount) && amount > 0)
                            c.Items.Add(new KeyValuePair<string, int>(t.Substring(0, colon).Trim(), amount));
                        continue;
                    }
                    int n;
                    // Other tokens are a kind letter plus an int: "L12" sets Level 12, lower case
                    // works too, repeats overwrite earlier ones and unknown letters are ignored.
                    if (!int.TryParse(t.Substring(1), out n)) continue;
                    char kind = char.ToUpperInvariant(t[0]);
                    if (kind == 'P') c.Points = n;
                    else if (kind == 'C') c.Coins = n;
                    else if (kind == 'L') c.Level = n;
                }
                // A segment whose tokens all fail still adds an empty cost and so still counts as
                // a level.
                list.Add(c);
            }
            return list;
        }

        // Maximum level of the upgrade.
        public static int MaxTier(UpgradeDef u, string spec)
        {
            // For value-based upgrades the level count is capped by the value array. If
            // resilience's spec were edited to four levels, its three values would still cap it at
            // 3.
            int tiers = Parse(spec).Count;
            return u.Values == null ? tiers : Math.Min(tiers, u.Values.Length);
        }

        // Value of the upgrade on the tier level.
        public static float Value(string id, int tier)
        {
            UpgradeDef u = FindUpgrade(id);
            // Tiers above the array length clamp to the last value, and tier 0 or below, an
            // unknown id or null values give 0. For example, regen at tier 2 gives 1.1.
            return u == null || u.Values == null || tier <= 0 ? 0 : u.Values[Math.Min(tier, u.Values.Length) - 1];
        }

        // Territory square side in metres.
        public static float TerritorySide(int tier)
        {
            // Linear in tier; tier 0 is the base size.
            return Plugin.TerritoryBaseSize.Value + tier * Plugin.TerritorySizePerUpgrade.Value;
        }
    }
}
