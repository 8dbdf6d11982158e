/*
 * Drives a scripted game session through GameFixture and checks the guild vault, treasury,
 * donations, experience, achievements, upgrades, shared keys and GuildsApi by searching the text
 * each script returns and the world's guild log. Every test starts a fresh world, mostly through
 * Found, which leaves the host Ragnar leading [VIK] with the guild window open, so tests close it
 * with key Escape at the end. Store, Joins and Reopen wrap the clicks for storing a stack, adding
 * a member and redrawing a tab, all acting on the same running session, so the order of script
 * lines matters. GameFixture.With runs a body with the listed config entries given other values.
 * The class sits in the xunit collection "game", so its tests run one after another with the
 * others of that collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace Guilds.Tests
{
    /// <summary>Jobs 15–22: the vault, the treasury, donations, experience, achievements, upgrades,
    /// shared progression and the API for other mods; then the rules they rest on.</summary>
    [Collection("game")]
    public class EconomyTests
    {
        /// <summary>
        /// Returns the output of these script lines; asserts search it with Contains, so text
        /// printed anywhere during the run counts.
        /// </summary>
        static string P(params string[] lines) { return GameFixture.Play(lines); }

        /// <summary>A new world where Ragnar founds [VIK] Vikings carrying this many coins (1000 go on the
        /// founding); the window stays open.</summary>
        static string Found(int coins = 1000, params string[] first)
        {
            // The world name returned here is what Log uses to find this world's log file.
            string w = GameFixture.NewWorld();
            // These lines run before any guild exists; StatsAreCappedPerReportAndWeighedPerUnit
            // passes a stat here that must not count.
            P(first);
            // Field 1 takes the guild name and field 2 the tag. With the 1000 founding cost,
            // Found(1500) leaves 500 coins carried, and depositing 300 of them leaves the Coins
            // x200 the treasury test expects.
            P("key Escape", "spawn Coins " + coins, "key F9", "click FOUND", "fill 1 Vikings", "fill 2 VIK", "click Found the guild");
            return w;
        }

        /// <summary>
        /// Reads the whole log kept under ConfigDir/Guilds for this world, where the VAULT OUT,
        /// COINS IN, UPGRADE and XP lines are searched; if no log was written, File.ReadAllText
        /// throws and the test fails.
        /// </summary>
        static string Log(string world) { return File.ReadAllText(Path.Combine(GameFixture.ConfigDir, "Guilds", world + ".log")); }

        /// <summary>
        /// Builds the banner at 5 5 from spawned materials; tests stand at 5 6 and press E to use
        /// it.
        /// </summary>
        static void Banner() { P("spawn Wood 20", "spawn LeatherScraps 8", "spawn DeerHide 4", "spawn Resin 4", "build Guilds_Banner 5 5", "wait 3"); }

        /// <summary>Stores the first inventory stack of an item in the vault.</summary>
        static string Store(string item, int amount = 0)
        {
            // With no amount, the "#" line takes the place of the fill step, and the tests expect
            // the whole first stack to go in; the closing show puts the vault view into the
            // returned text.
            return P("click VAULT", "click My inventory", "click " + item, amount > 0 ? "fill 1 " + amount : "#", "click Store", "show");
        }

        /// <summary>Another player (coming online unless already there) accepts Ragnar's invitation (the n-th of the world).</summary>
        static void Joins(string name, int invite, float x = 3, float z = 3, bool arrives = true)
        {
            // With arrives false no one comes online and only the invitation runs, for a player
            // already present, such as Kari in the shared-keys test.
            P(arrives ? "join " + name + " " + x + " " + z : "#", "click MEMBERS", "fill 1 " + name, "click Invite", "as " + name + " Guilds_Respond l:" + invite + " b:true");
        }

        /// <summary>The window afresh (the player closes and reopens it).</summary>
        static string Reopen(string tab) { return P("key Escape", "key F9", "click " + tab, "show"); }

        static double Num(string text, string pattern)
        {
            // Group 1 is parsed with the invariant culture, so a dot is always the decimal point;
            // if the pattern does not match, the empty group makes double.Parse throw
            // FormatException and the test fails.
            return double.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ 15. vault items

        [Fact]
        public void VaultStoresAndHandsBackItemsDroppingWhatDoesNotFit()
        {
            string w = Found();
            P("spawn Wood 50");
            string stored = Store("Wood", 50);
            Assert.Contains("Stored Wood x50.", stored);
            Assert.Contains("[Warehouse (1/40)]", stored);
            Assert.DoesNotContain("inv: Wood", P("inv"));

            // A full inventory: what is taken lands at the feet, and is picked up once there is room.
            P("spawn Stone 1600");
            // Stone x1600 leaves no room in the inventory for the 30 Wood taken.
            string took = P("click Warehouse", "click Wood", "fill 1 30", "click Take");
            Assert.Contains("Your inventory is full", took);
            Assert.DoesNotContain("inv: Wood", P("inv"));
            Assert.Contains("around: Wood at 0 1", P("around 5"));
            // Storing the first Stone stack frees room, so the dropped Wood x30 is picked up; the
            // vault keeps the 20 left of the 50 stored.
            string picked = Store("Stone");
            Assert.Contains("[TopLeft] Added Wood x30", picked);
            Assert.Contains("inv: Wood x30", P("inv"));
            Assert.Contains("[Wood | x20]", P("click Warehouse", "show"));
            Assert.Contains("VAULT OUT [VIK] Wood x30", Log(w));
            P("key Escape");
        }

        // ------------------------------------------------------------------ 16. treasury

        [Fact]
        public void TreasuryTakesAndGivesCoinsCarriedOrThroughTheBank()
        {
            string w = Found(1500);
            // The bank balance is set through the Marketplace API rather than the script, so the
            // finally returns it to 0 even when an assert fails.
            Marketplace.MarketplaceApi.SetBalance(Host.PlayerId, 400);
            try
            {
                // Trace: 500 carried; depositing 300 leaves 200 carried and a treasury of 300; 100
                // from the bank makes 400 and leaves the bank 300; withdrawing 150 makes 250 with
                // 350 carried; 50 to the bank leaves 200 in the treasury and 350 in the bank.
                P("click VAULT", "click Treasury");
                Assert.Contains("Deposited 300 coins. Treasury: 300.", P("fill 1 300", "click Deposit", "show"));
                Assert.Contains("inv: Coins x200", P("inv"));
                string bank = P("fill 1 100", "click Deposit from bank", "show");
                Assert.Contains("Treasury: 400.", bank);
                Assert.Contains("Bank: 300", bank);
                Assert.Contains("Withdrew 150 coins. Treasury: 250.", P("fill 1 150", "click Withdraw", "show"));
                Assert.Contains("inv: Coins x350", P("inv"));
                P("fill 1 50", "click Withdraw to bank");
                Assert.Equal(350, Marketplace.MarketplaceApi.GetBalance(Host.PlayerId));
                Assert.Contains("COINS IN [VIK] 100 from bank | guild 400", Log(w));
                P("key Escape");
            }
            finally { Marketplace.MarketplaceApi.SetBalance(Host.PlayerId, 0); }
        }

        // ------------------------------------------------------------------ 17. donations

        [Fact]
        public void DonationTurnsTreasuryCoinsIntoExperience()
        {
            Found(1500);
            P("click VAULT", "click Treasury", "fill 1 300", "click Deposit");
            // At 10 coins per XP, 45 buys 4 XP, so only 40 are taken and the treasury falls from
            // 300 to 260; the second click confirms.
            string donated = P("fill 1 45", "click Donate for 4 XP", "click Click again to confirm", "show");
            Assert.Contains("Donated 40 coins — the guild gained 4 XP.", donated);
            string ov = Reopen("OVERVIEW");
            Assert.Contains("Treasury: 260 coins", ov);
            Assert.Contains("Level: 1  (XP 4 / 1000)", ov);
            P("key Escape");
        }

        // ------------------------------------------------------------------ 18. activity experience

        [Fact]
        public void ActivityBecomesExperienceLevelsAndPoints()
        {
            Found();
            P("wait 31"); // whatever an earlier world left unsent goes now
            string seen = P("stat Tree 300", "stat Cookings 99", "stat Pickable 250", "stat Fish 20", "stat CreatureTamed 9",
                "stat EnemyKillsLastHits 60", "stat Deaths 5", "wait 31");
            // 250 (capped) x 2 + 99 + 250 x 0.5 + 20 x 5 + 9 x 15 + 60 x 2 = 1079; deaths count for nothing.
            Assert.Contains("The guild reached level 2! Free guild points: 2.", seen);
            // 1079 XP passes the 1000 needed at level 1 and leaves 79 toward level 2's 1250; Tree
            // 300 also counts as only 250 in Lumberjacks.
            string ov = Reopen("OVERVIEW");
            Assert.Contains("Level: 2  (XP 79 / 1250)", ov);
            Assert.Contains("Guild points: 2 free of 2", ov);
            Assert.Contains("[Lumberjacks | Gathering  ·  250 / 300]", Reopen("ACHIEVEMENTS"));
            P("key Escape");
        }

        // ------------------------------------------------------------------ 19. achievements and bosses

        [Fact]
        public void AchievementTiersAndFirstBossKills()
        {
            Found();
            P("wait 31");
            // Fish 300 counts as 250 in this report, which is enough for both Bronze and Silver.
            string seen = P("stat Fish 300", "kill Eikthyr", "wait 31");
            Assert.Contains("Ragnar defeated Eikthyr for the first time in the guild's history! +1500 XP.", seen);
            Assert.Contains("Achievement unlocked: Fishers — Bronze (+300 XP).", seen);
            Assert.Contains("Achievement unlocked: Fishers — Silver (+1000 XP).", seen);
            // A second Eikthyr kill brings no first-kill bonus, yet the boss achievement below
            // counts it: 2 / 5.
            Assert.DoesNotContain("first time", P("kill Eikthyr", "wait 31"));
            string ach = Reopen("ACHIEVEMENTS");
            Assert.Contains("Bane of the Forsaken | Combat  ·  2 / 5", ach);
            Assert.Contains("2 / 51 tiers", ach);
            // 1250 + 300 + 1000 + 1500 + 2 x (150 + 2) = 4354 = level 4 (1000 + 1250 + 1562) + 542
            Assert.Contains("Level: 4  (XP 542 / 1953)", Reopen("OVERVIEW"));
            P("key Escape");
        }

        // ------------------------------------------------------------------ 20. upgrades

        [Fact]
        public void UpgradesAreBoughtAtTheBannerWithPointsCoinsAndVaultItems()
        {
            string w = Found(1500);
            Banner();
            P("spawn Wood 100", "spawn Resin 50");
            // Store takes one stack per call, so Wood is stored twice, then Resin.
            Store("Wood"); Store("Wood"); Store("Resin");
            P("click Treasury", "fill 1 500", "click Deposit");
            // From the window opened anywhere, the banner is asked for.
            Assert.Contains("[(Use the guild banner (E) to buy upgrades)]", P("click BANNER", "click Vault | Level", "show"));
            P("key Escape", "goto 5 6", "key E");
            Assert.Contains("Ragnar upgraded Vault to level 1.", P("click Vault | Level", "click Buy level 1"));
            Assert.Contains("Ragnar upgraded Regeneration to level 1.", P("click Regeneration", "click Buy level 1"));
            string vault = P("key Escape", "wait 1", "key F9", "click VAULT", "click Treasury", "show");
            // Vault level 1 raises the warehouse from 40 to 50 slots; regeneration's price, 500
            // coins and stored items, empties both the treasury and the warehouse.
            Assert.Contains("[Warehouse (0/50)]", vault);
            Assert.Contains("Treasury: 0 coins", vault);
            Assert.Contains("Guild blessing", vault); // the regeneration effect on the HUD
            Assert.Contains("UPGRADE [VIK] regen -> 1 (P0 C500 items 2)", Log(w));
            P("key Escape");
        }

        [Fact]
        public void UpgradeEffectsAreFeltWhereTheGameUsesThem()
        {
            var specs = new List<(ConfigEntryBase, object)>();
            foreach (string id in new[] { "territory", "vault", "members", "comfort", "monsterward", "resilience", "production", "growth", "respawn" })
                specs.Add((Progress.FindUpgrade(id).Spec, id == "territory" || id == "vault" || id == "members" ? "P0" : "C0"));
            GameFixture.With(() =>
            {
                Found(1000);
                Banner();
                P("spawn Wood 2", "spawn Stone 20", "spawn SurtlingCore 5", "spawn CarrotSeeds 1",
                  "build woodwall 8 8", "build smelter 12 12", "build sapling_carrot 14 14", "smelt 12 12", "key Escape");
                // Baseline readings: comfort 1, a free spawn point, the wall at 50 / 100 after one
                // hit, a delta time near 10 over the wait of 10, and a grow time.
                string before = P("rest", "spawnok 10 10", "hit 8 8 50", "wait 10", "smelt 12 12", "grow 14 14");
                Assert.Contains("comfort: 1", before);
                Assert.Contains("spawn point good: True", before);
                Assert.Contains("woodwall health: 50 / 100", before);
                Assert.InRange(Num(before, @"delta time: ([\d.]+)"), 9.9, 10.2);

                P("goto 5 6", "key E");
                foreach (string row in new[] { "Territory | Level", "Vault | Level", "Members | Level", "Comfort", "Monster ward", "Sturdy walls", "Workshops", "Fertile soil", "Respawn at the banner" })
                    P("click " + row, "click Buy level 1");
                // Shift+E at the banner turns on respawning there, which the respawn upgrade now
                // allows.
                Assert.Contains("You will respawn at the guild banner.", P("key Escape", "key E shift"));

                // The wall enters this run at 50 / 100; Sturdy walls makes the second 50-point hit
                // cost 40, leaving 10.
                string after = P("smelt 12 12", "rest", "spawnok 10 10", "spawnok 100 100", "hit 8 8 50", "wait 10", "smelt 12 12", "grow 14 14", "goto 5 6");
                Assert.Contains("comfort: 2", after);
                Assert.Contains("spawn point good: False", after);   // inside the claim
                Assert.Contains("spawn point good: True", after);    // outside it
                Assert.Contains("woodwall health: 10 / 100", after); // 50 damage less 20 %
                // after contains two delta time lines; the greedy (?s).* makes group 1 capture the
                // last one, the one read after the wait of 10.
                Assert.InRange(Num(after, @"(?s).*delta time: ([\d.]+)"), 10.4, 10.8);
                // Precision 3 compares the ratio rounded to three decimals: the grow time before
                // Fertile soil is 1.1 times the grow time after.
                Assert.Equal(1.1, Num(before, @"grow time: ([\d.]+)") / Num(after, @"grow time: ([\d.]+)"), 3);
                Assert.Contains("territory 80×80 m", after);
                string win = P("key F9", "click OVERVIEW", "show", "click VAULT", "show");
                Assert.Contains("Members: 1 / 20", win);
                Assert.Contains("[Armory (0/20)]", win);
                // Dying away from the claim brings the player back at 8 8, near the banner at 5 5.
                Assert.Contains("Respawned at 8 8", P("key Escape", "goto 30 -20", "die", "wait 3"));
                P("goto 5 6", "key E shift"); // the player's choice is kept between worlds: put it back
            }, specs.ToArray());
        }

        // ------------------------------------------------------------------ 21. shared progression

        [Fact]
        public void SharedProgressionHandsKeysToEligibleMembers()
        {
            GameFixture.With(() =>
            {
                Found();
                Joins("Bjorn", 1);
                P("join Kari 40 40");
                // Of Bjorn's two keys, defeated_eikthyr is shared with the guild and killed_troll
                // is not; Kari is online but not yet a member.
                string shared = P("as Bjorn VV_SetServerKey s:defeated_eikthyr", "as Bjorn VV_SetServerKey s:killed_troll");
                Assert.Contains("Bjorn brought new knowledge to the guild (defeated_eikthyr).", shared);
                Assert.Contains("Private key defeated_eikthyr added.", shared); // Ragnar's own game
                Assert.DoesNotContain("killed_troll added", shared);              // not a shared key
                Assert.DoesNotContain("-> Kari: VV_SetPrivateKey", shared);       // not a member
                Joins("Kari", 2, arrives: false);
                // Once she has joined, Kari is sent the earlier key after 62 seconds, with no new
                // key set.
                Assert.Contains("-> Kari: VV_SetPrivateKey \"defeated_eikthyr\"", P("wait 62"));
            }, (Plugin.SharedProgression, true), (Plugin.SharedProgressionMinHours, 0));
            // Inside the grace time a joiner gets nothing.
            GameFixture.With(() =>
            {
                // This run keeps SharedProgressionMinHours at its configured value, so a key Bjorn
                // sets just after joining reaches neither Ragnar nor Kari.
                Found();
                Joins("Bjorn", 1);
                Assert.DoesNotContain("Private key", P("as Bjorn VV_SetServerKey s:defeated_elder"));
                Joins("Kari", 2);
                Assert.DoesNotContain("VV_SetPrivateKey", P("wait 62"));
            }, (Plugin.SharedProgression, true));
        }

        // ------------------------------------------------------------------ 22. GuildsApi

        [Fact]
        public void GuildsApiAnswersOtherMods()
        {
            GameFixture.NewWorld();
            Assert.False(GuildsApi.LocalInGuild());
            // Before any guild exists, AddGuildXp returns 0.
            Assert.Equal(0L, GuildsApi.AddGuildXp(Host.PlayerId, 50, "quest"));
            string w = Found();
            Assert.True(GuildsApi.LocalInGuild());
            Assert.Equal("VIK", GuildsApi.GetGuildTag(Host.PlayerId));
            // An unknown player id gives an empty tag rather than null.
            Assert.Equal("", GuildsApi.GetGuildTag(4242));
            // For a fresh guild, 1200 is both the amount and the new total; 1200 minus the 1000 of
            // level 1 leaves XP 200 toward 1250.
            Assert.Equal(1200L, GuildsApi.AddGuildXp(Host.PlayerId, 1200, "quest"));
            Assert.Contains("+1200 xp from quest", Log(w));
            Assert.Contains("Level: 2  (XP 200 / 1250)", Reopen("OVERVIEW"));
            P("key Escape");
        }

        // ------------------------------------------------------------------ the rules

        [Fact]
        public void SlotCapsAreKeptPerCategoryAndBlockedItemsStayOut()
        {
            GameFixture.With(() =>
            {
                Found();
                // SwordIron x2 arrives as two stacks, so the second store finds the one gear slot
                // taken.
                P("spawn Wood 50", "spawn SwordIron 2", "spawn DragonEgg");
                Assert.Contains("Stored Sword Iron x1.", Store("Sword Iron"));
                Assert.Contains("The armory is full (1 stacks).", Store("Sword Iron"));
                Assert.Contains("Stored Wood x30.", Store("Wood", 30));  // a gear slot used takes no material slot
                P("spawn Wood 50");                                       // Wood x50 first, then x20
                string partial = Store("Wood");
                // The warehouse's only stack already holds Wood x30, so 20 fill it to 50 and the
                // other 30 come back.
                Assert.Contains("Stored Wood x20. 30 pcs did not fit and were returned.", partial);
                Assert.Contains("[Armory (1/1)]", partial);
                Assert.Contains("[Warehouse (1/1)]", partial);
                Assert.Contains("The warehouse is full (1 stacks).", Store("Wood"));
                // The blocked list spells dragonegg in lower case, and DragonEgg is still refused.
                Assert.Contains("This item cannot be put in the guild vault.", Store("Dragon Egg"));
                string inv = P("inv");
                Assert.Contains("inv: SwordIron x1", inv);
                // Wood x50 is the 30 returned plus the 20 left over from the first 50 spawned.
                Assert.Contains("inv: Wood x50", inv);
                Assert.Contains("inv: DragonEgg x1", inv);

                // An armory and a warehouse add their slots.
                Banner();
                P("spawn Stone 216", "spawn Wood 439", "spawn RoundLog 32", "spawn FineWood 70", "spawn BlackMetal 2", "spawn Resin 10", "spawn Iron 4",
                  "build Guilds_B_armory 15 -10", "wait 3", "build Guilds_B_warehouse -15 20", "wait 3");
                string more = P("key Escape", "key F9", "click VAULT", "show");
                // The armory adds 40 gear slots and the warehouse adds 60 material slots to the
                // single slot each allowed by the config: 1/41 and 1/61.
                Assert.Contains("[Armory (1/41)]", more);
                Assert.Contains("[Warehouse (1/61)]", more);
            }, (Plugin.GearSlots, 1), (Plugin.VaultSlots, 1), (Plugin.BlockedVaultItems, "Wishbone, dragonegg"));
        }

        [Fact]
        public void CoinWithdrawalsKeepTheDailyLimitOfTheRankButNotTheLeaders()
        {
            Found(3000);
            P("click VAULT", "click Treasury", "fill 1 2000", "click Deposit");
            Joins("Bjorn", 1);
            // A newly joined member may neither withdraw nor donate.
            Assert.Contains("\"@s_no_perm\"", P("as Bjorn Guilds_CoinsWithdraw i:80 b:false", "as Bjorn Guilds_Donate i:50"));
            P("click MEMBERS", "click Bjorn", "click Promote");   // Member: 100 coins a day
            string first = P("as Bjorn Guilds_CoinsWithdraw i:80 b:false");
            Assert.Contains("-> Bjorn: Guilds_Deliver", first);
            // The reply carries the amount and the treasury left: 2000 - 80 = 1920.
            Assert.Contains("\"s_coins_out\" 2 \"80\" \"1920\"", first);
            // 30 more would pass the day's 100, and the reply says 20 remain; exactly 20 then goes
            // through, leaving 1900.
            Assert.Contains("\"@s_daily_limit|100|20\"", P("as Bjorn Guilds_CoinsWithdraw i:30 b:false"));
            Assert.Contains("\"s_coins_out\" 2 \"20\" \"1900\"", P("as Bjorn Guilds_CoinsWithdraw i:20 b:false"));
            // The leader has no limit.
            Assert.Contains("Withdrew 1500 coins. Treasury: 400.", P("click VAULT", "click Treasury", "fill 1 1500", "click Withdraw", "show"));
            // Donations: at least the rate, not more than the treasury, and not at all when off.
            Assert.Contains("\"@s_donation_min|10\"", P("as Bjorn Guilds_Donate i:9"));
            // After the leader's withdrawal the treasury holds 400, so a donation of 500 is
            // refused with that balance.
            Assert.Contains("\"@s_guild_poor|400\"", P("as Bjorn Guilds_Donate i:500"));
            GameFixture.With(() => Assert.Contains("\"@s_donations_off\"", P("as Bjorn Guilds_Donate i:50")), (Plugin.DonationCoinsPerXp, 0));
        }

        [Fact]
        public void StatsAreCappedPerReportAndWeighedPerUnit()
        {
            GameFixture.With(() =>
            {
                Found(1000, "stat Tree 100");           // not counted: no guild yet
                P("wait 31");
                P("stat ItemsPickedUp 700", "stat DistanceTraveled 5000", "stat PiecesPlaced 400", "stat ArrowsShot 300",
                  "stat EnemyKills 100", "stat BossLastHits 5", "stat Deaths 4", "wait 31");
                // (600 x 0.05 + 4000 x 0.002 + 300 x 0.2) x 2 + 3 boss hits x 150 (not multiplied) = 646
                Assert.Contains("Level: 1  (XP 646 / 1000)", Reopen("OVERVIEW"));
                string ach = Reopen("ACHIEVEMENTS");
                // Arrows are capped at 200 and enemy kills show in Slayers, yet neither adds to
                // the 646 XP; the Tree 100 reported before founding leaves Lumberjacks at 0.
                Assert.Contains("Hail of Arrows | Combat  ·  200 / 1 000", ach);
                Assert.Contains("Slayers | Combat  ·  100 / 250", ach);
                Assert.Contains("Lumberjacks | Gathering  ·  0 / 300", ach);
            }, (Plugin.ActivityXpMultiplier, 2f));
        }

        [Fact]
        public void AchievementsClimbBronzeSilverGoldOnce()
        {
            Found();
            P("wait 31");
            // Fish 300 counts as 250, reaching Silver, with Bronze, in one report.
            Assert.Contains("Fishers — Silver", P("stat Fish 300", "wait 31"));
            Assert.DoesNotContain("Achievement", P("stat Fish 250", "wait 31", "stat Fish 250", "wait 31"));
            // Reports of 250 add up: at 750 nothing new unlocks, the fourth report reaches 1000
            // and Gold, and a fifth unlocks nothing because each tier is given once.
            Assert.Contains("Achievement unlocked: Fishers — Gold (+3000 XP).", P("stat Fish 250", "wait 31"));
            Assert.DoesNotContain("Achievement", P("stat Fish 250", "wait 31"));
            // Fishers' Bronze, Silver and Gold make 3 of the 51 tiers.
            Assert.Contains("3 / 51 tiers", Reopen("ACHIEVEMENTS"));
            P("key Escape");
        }

        [Fact]
        public void UpgradesAskForPermissionBannerLevelPointsCoinsItemsAndPlace()
        {
            Found(1500);
            Joins("Bjorn", 1);
            // Kari stands at 40 40, away from the banner built later at 5 5, while Bjorn stands at
            // the default 3 3 near it.
            Joins("Kari", 2, 40, 40);
            string U(string who, string id) { return P("as " + who + " Guilds_Upgrade s:" + id); }
            Assert.Contains("\"@s_no_perm\"", U("Bjorn", "vault"));
            // Two promotions make Bjorn an officer, enough to attempt upgrades.
            P("click MEMBERS", "click Bjorn", "click Promote", "click Promote");   // Officer
            P("click MEMBERS", "click Kari", "click Promote", "click Promote");
            Assert.Contains("\"@s_need_banner\"", U("Bjorn", "vault"));
            P("key Escape");
            Banner();
            // Each call below fails on one check while the ones before it pass: the id, the place,
            // the banner level, coins, items, points.
            Assert.Contains("\"@s_unknown_upgrade\"", U("Bjorn", "wings"));
            Assert.Contains("\"@s_upgrade_at_banner\"", U("Kari", "vault"));
            Assert.Contains("\"@s_upgrade_level|3\"", U("Bjorn", "monsterward"));
            // Regen lacks both coins and Wood here, and the answer is about coins, so coins are
            // checked before items.
            Assert.Contains("\"@s_guild_poor|0\"", U("Bjorn", "regen"));
            P("spawn Wood 60", "key F9", "click VAULT", "click Treasury", "fill 1 500", "click Deposit");
            Store("Wood");
            // The 60 Wood stored fall short of the 100 regen needs.
            Assert.Contains("\"@s_upgrade_items|$item_wood x100\"", U("Bjorn", "regen"));
            Assert.Contains("\"s_upgraded\"", U("Bjorn", "vault"));
            // The vault upgrade went through, but territory needs a guild point the guild does not
            // have.
            Assert.Contains("\"@s_upgrade_points|1\"", U("Bjorn", "territory"));
            // Anywhere, when the server allows it.
            GameFixture.With(() =>
            {
                // With the members price set to P0 and the territory rule off, Kari buys from 40
                // 40; Bjorn repeating the purchase then gets s_upgrade_max.
                Assert.Contains("\"s_upgraded\"", U("Kari", "members"));
                Assert.Contains("\"@s_upgrade_max\"", U("Bjorn", "members"));
            }, (Progress.FindUpgrade("members").Spec, "P0"), (Plugin.UpgradeOnlyInTerritory, false));
        }
    }
}
