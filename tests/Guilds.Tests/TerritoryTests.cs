/*
 * Plays territory scenarios through the game fixture: the banner and its claim, refusals to
 * outsiders, the barrier, ground levelling, intruder alerts, guild buildings and their limits, and
 * respawn points. Cost turns a piece's resource list into spawn lines. Build spawns exactly that
 * cost, places the piece and runs any further lines, so every placement is paid for and nothing
 * extra remains. BearLand sets up land of a guild Ragnar can later be kicked from. Log reads the
 * server's per-world log for lines the play output does not show. Many coordinates follow from the
 * 70 m side of a level 0 claim, which reaches 35 m from the banner on each axis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Guilds.Tests
{
    /// <summary>Jobs 23–31: the guild banner, the claim, the barrier, levelling, intruder alerts and the
    /// guild buildings; then the rules they rest on.</summary>
    [Collection("game")]
    public class TerritoryTests
    {
        static string P(params string[] lines) { return GameFixture.Play(lines); }

        /// <summary>
        /// The server writes this log under config/Guilds, one file per world.
        /// </summary>
        static string Log(string world) { return File.ReadAllText(Path.Combine(GameFixture.ConfigDir, "Guilds", world + ".log")); }

        /// <summary>Ragnar founds [WOLF] Wolves (guild id 1 in a new world unless another came first).</summary>
        static string Found(string tag = "WOLF")
        {
            return GameFixture.Found("Wolves", tag);
        }

        /// <summary>The items a hammer piece costs, spawned into the inventory.</summary>
        static string[] Cost(string piece)
        {
            // Pieces registered through Jotunn are looked up first. Vanilla pieces fall back to
            // ZNetScene.
            GameObject prefab = PieceManager.Instance.GetPiece(piece)?.PiecePrefab ?? ZNetScene.instance.GetPrefab(piece);
            return prefab.GetComponent<Piece>().m_resources.Select(r => "spawn " + r.m_resItem.name + " " + r.m_amount).ToArray();
        }

        static string Build(string piece, float x, float z, params string[] after)
        {
            // Spawning comes first, so the items are in the inventory when the build runs.
            return P(Cost(piece).Concat(new[] { "build " + piece + " " + x + " " + z }).Concat(after).ToArray());
        }

        /// <summary>Bob founds [BEAR] Bears; Ragnar joins it, leads it for a while (raising its banner at
        /// 10 10 and building what is given), then Bob leads again and Ragnar is an Officer.</summary>
        static string BearLand(params string[] build)
        {
            // The admin console makes Ragnar leader before anything is built, so the banner and
            // the given pieces go up under full permissions.
            P("join Bob 100 100", "as Bob Guilds_Create s:Bears s:BEAR s:5DA9FF s:TrophyWolf i:1000", "as Bob Guilds_Invite s:Ragnar",
                "key F9", "click INVITATIONS", "click Invited by Bob", "click Accept", "key Escape", "console guildadmin leader BEAR Ragnar");
            string seen = Build("Guilds_Banner", 10, 10, new[] { "wait 3" }.Concat(build).ToArray());
            // The leadership goes back to Bob at the end.
            return seen + P("wait 3", "console guildadmin leader BEAR Bob");
        }

        static Vector3 Me() { return Player.m_localPlayer.transform.position; }

        /// <summary>How many of these stand in the world, as the player sees around.</summary>
        static int Count(string prefab)
        {
            // Scans 1000 m around the player. The " at " after the prefab name keeps longer names,
            // such as Guilds_B_palisade, from counting as Guilds_Banner.
            return System.Text.RegularExpressions.Regex.Matches(P("around 1000"), "around: " + prefab + " at ").Count;
        }

        // ------------------------------------------------------------------ one test per job

        [Fact]
        public void Job23_GuildBanner()
        {
            string w = GameFixture.NewWorld();
            // Refused before founding. The spawned cost stays in the inventory, and the next build
            // spends it.
            Assert.Contains("Only guild members can place a guild banner.", Build("Guilds_Banner", 10, 10));
            Found();
            string placed = P("build Guilds_Banner 10 10", "wait 3", "inv");
            Assert.Contains("Ragnar raised the guild banner — territory 70×70 m.", placed);
            Assert.Contains("Territory of the guild <color=#FFD27A>[WOLF] Wolves</color>", placed);
            Assert.Contains("Guild banner at (10, 33, 10): [WOLF] colour FFD27A, emblem TrophyBoar", placed);
            // Everything spawned at the refused build went into the banner.
            Assert.DoesNotContain("inv: ", placed);
            // The log keeps the exact height that the chat line rounds to 33.
            Assert.Contains("BANNER [WOLF] at (10.00, 32.94, 10.00)", Log(w));

            string hover = P("goto 10 8", "wait 1");
            Assert.Contains("[Hover] <color=#FFD27A>[WOLF] Wolves</color>\nLevel 1  ·  territory 70×70 m\n", hover);
            Assert.Contains("] Guild hall (upgrades)", hover);
            string drawn = P("around 60");
            Assert.Contains("around: Guilds_Border_1 at 10 10", drawn);
            Assert.Contains("around: Guilds_Posts_1 at 10 10", drawn);
            // E on the banner opens the window with the banner's line.
            Assert.Contains("Banner at 10, 10 — territory 70×70 m", P("key E", "show"));
            // The cloth follows the guild's colour.
            Assert.Contains("Guild banner at (10, 33, 10): [WOLF] colour FF8C42", P("click OVERVIEW", "click >", "click Save", "wait 3"));
            Assert.Contains("Unlock the \"Respawn at the banner\" upgrade first.", P("key Escape", "key E shift"));
            Assert.Contains("[Hover] <color=#FF8C42>[WOLF] Wolves", P("hit 10 10 5000", "goto 10 8"));
            // One banner per guild. This refused build again leaves its spawned cost in the
            // inventory.
            Assert.Contains("Your guild already has a banner (at 10, 10). Remove it first.", Build("Guilds_Banner", 30, 30));

            string removed = P("inv", "remove 10 10", "goto 10 10", "inv");
            Assert.Contains("Added Leather Scraps x8", removed);
            // Wood 40 is the 20 left from the refused build plus the 20 the removed banner gives
            // back.
            Assert.Contains("inv: Wood x40", removed);
        }

        [Fact]
        public void Job24_ClaimRefusesOutsiders()
        {
            GameFixture.NewWorld();
            // The door and chest stand at x 43.5, just inside the claim's edge at 10 + 35 = 45.
            BearLand("spawn Wood 20", "build wood_door 43.5 10 90", "build piece_chest_wood 43.5 14");
            // Once kicked, Ragnar is an outsider to Bears.
            P("console guildadmin kick BEAR Ragnar", "wait 1");
            string denied = "[Center] Territory of the guild [BEAR] Bears.";
            Assert.Contains(denied, Build("woodwall", 20, 20));
            Assert.Contains(denied, P("remove 43.5 10"));
            string door = P("goto 45.5 10", "key E", "goto 45.5 10");
            Assert.Contains(denied, door);
            // The door still offers Open, so it stayed shut.
            Assert.EndsWith("Open\n", door);
            Assert.Contains(denied, P("goto 45.5 14", "key E"));
            // Both pieces still stand, because the removal was refused.
            Assert.Equal(2, Count("wood_door") + Count("piece_chest_wood"));
            string drawn = P("around 60");
            Assert.Contains("around: Guilds_Posts_1 at 10 10", drawn);
            // The border line shows while the hammer is out.
            Assert.DoesNotContain("Guilds_Border_1", drawn);
            Assert.Contains("around: Guilds_Border_1 at 10 10", P("hammer out", "wait 1", "around 60", "hammer away"));
        }

        [Fact]
        public void Job25_Barrier()
        {
            GameFixture.NewWorld();
            BearLand();
            // Four seconds after the kick, stepping to 20 10 inside the claim gets Ragnar pushed
            // out.
            string kicked = P("console guildadmin kick BEAR Ragnar", "wait 4", "goto 20 10", "wait 1");
            Assert.Contains("[Center] The territory of <color=#5DA9FF>[BEAR] Bears</color> is closed to outsiders.", kicked);
            // Outside means more than 35 m from the banner at 10 10 on at least one axis.
            Assert.True(Mathf.Abs(Me().x - 10f) > 35f || Mathf.Abs(Me().z - 10f) > 35f);
            Assert.Contains("around: Guilds_Barrier_BEAR at 10 10", P("around 100"));
            // The curtain's mesh is kept to check later that it is destroyed with the barrier.
            Mesh curtain = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).First(f => f.name == "Guilds_Barrier_BEAR").sharedMesh;

            Found();
            // Ragnar founds guild 2, and Bob's diplomacy call puts the two at war, after which the
            // barrier lets Ragnar in.
            string war = P("as Bob Guilds_Diplomacy l:2 i:5", "goto 20 10", "wait 1");
            Assert.Contains("[Center] Enemy territory: <color=#5DA9FF>[BEAR] Bears</color>! Your guilds are at war.", war);
            // He stays at x 20, inside the claim.
            Assert.Equal(20f, Me().x, 2);
            Assert.DoesNotContain("Guilds_Barrier_BEAR", P("around 100"));
            // Unity's == reports a destroyed object as null, which a plain null check would miss.
            Assert.True(curtain == null); // the curtain's mesh goes with it
            Assert.Contains("[TopLeft] You leave the territory of <color=#5DA9FF>[BEAR] Bears</color>", P("goto 100 10"));
        }

        [Fact]
        public void Job26_ClaimGroundLevelled()
        {
            GameFixture.NewWorld();
            Found();
            // A tree at 30 30 and a rock at -15 20 both lie inside the coming claim.
            P("goto 30 30", "spawn Beech1", "goto -15 20", "spawn Rock_3", "goto 10 5");
            string levelled = Build("Guilds_Banner", 10, 10, "wait 5");
            Assert.Contains("Cleared 2 trees, rocks and bushes in the guild territory.", levelled);
            Assert.DoesNotContain("Beech1", P("around 100"));
            // 32.9 is the banner's height, 32.94 in the log.
            Assert.Contains("Levelling the territory of [WOLF] (70 m) at height 32.9.", levelled);
            Assert.Contains("[Center] The ground of the guild territory has been levelled.", levelled);
            float h = ZoneSystem.instance.GetGroundHeight(new Vector3(10f, 0f, 10f));
            // x 44 and z -24 lie inside the claim's span of -25 to 45, so these points now share
            // the banner's height.
            foreach (Vector3 p in new[] { new Vector3(44f, 0f, 44f), new Vector3(-24f, 0f, 30f), new Vector3(30f, 0f, -24f) })
                Assert.Equal(h, ZoneSystem.instance.GetGroundHeight(p), 2);
            // x 49 lies outside that span, so its ground was not levelled.
            Assert.NotEqual(h, ZoneSystem.instance.GetGroundHeight(new Vector3(49f, 0f, 49f)), 1);

            // The claim grows with the territory upgrade: its new ground is levelled too.
            string grown = P("goto 10 8", "key E", "click Territory", "click Buy level 1", "key Escape", "wait 5");
            Assert.Contains("Levelling the territory of [WOLF] (80 m) at height 32.9.", grown);
            Assert.Equal(h, ZoneSystem.instance.GetGroundHeight(new Vector3(49f, 0f, 49f)), 2);
        }

        [Fact]
        public void Job27_IntruderAlerts()
        {
            GameFixture.NewWorld();
            Found();
            Build("Guilds_Banner", 10, 10, "wait 3");
            // Bob stands inside the claim, but no alert comes without a watchtower.
            Assert.DoesNotContain("Outsider", P("join Bob 20 20", "wait 6"));
            // The 60 s wait lets an alert pass run once the watchtower stands.
            string alert = Build("Guilds_B_watchtower", 30, 30, "wait 60");
            Assert.Contains("Outsider in our territory: Bob (at 20, 20)!", alert);
            // The outsider is told too, with the owning guild's name.
            Assert.Contains("-> Bob: Guilds_Result {false \"s_entered_territory\" 1 \"[WOLF] Wolves\"}", alert);
            // No second alert follows within the next 8 s.
            Assert.DoesNotContain("Outsider", P("wait 8"));
        }

        [Fact]
        public void Job28_BuildingsAssembled()
        {
            var defs = Buildings.Defs;
            Assert.Equal(22, defs.Count);
            // Start-up logs one cost line per building definition.
            foreach (BuildingDef d in defs) Assert.Contains("Guild building " + d.Id + ": cost ", GameFixture.Boot);
            // A palisade is two stake walls (RoundLog 4 each) and the access sign (Wood 1).
            Assert.Contains("Guild building palisade: cost RoundLog:8,Wood:1, pieces 2", GameFixture.Boot);
            // The piece's cost is the sum over its parts, the same as in the boot line.
            Assert.Equal(new[] { "spawn RoundLog 8", "spawn Wood 1" }, Cost("Guilds_B_palisade"));

            // After a restart with CostOverride and RenderPreviews set: the override replaces the sum
            // (entries that are no item or no amount are left out), and each building has four PNG renders.
            string dir = Path.Combine(GameFixture.Root, "restart");
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", Plugin.PluginGUID + ".cfg"),
                "[8 - Buildings]\npalisade.CostOverride = Stone:5,Nothing:2,Wood:x,Coins:12\n[9 - Debug]\nRenderPreviews = true\n");
            // The overrides drop Nothing, which is no item, and Wood:x, which has no amount.
            Assert.Contains("Guild building palisade: cost Stone:5,Coins:12, pieces 2", GameFixture.Start(dir, "", "--server"));
            for (int i = 0; i < 4; i++)
            {
                // Previews go under config/Guilds/previews, four per building, named after its id
                // and the index.
                byte[] png = File.ReadAllBytes(Path.Combine(dir, "config", "Guilds", "previews", "well_" + i + ".png"));
                // The first four bytes of the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                // PNG stores the width big-endian in bytes 16 to 19. Its low two bytes read 768.
                Assert.Equal(768, (png[18] << 8) | png[19]);
            }
        }

        [Fact]
        public void Job29_PlacingBuildings()
        {
            GameFixture.NewWorld();
            Found();
            // Guild buildings need the banner first.
            Assert.Contains("Place the guild banner first", Build("Guilds_B_signpost", 20, 10));
            Build("Guilds_Banner", 10, 10, "wait 3");
            // x 60 is beyond the claim's edge at 45.
            Assert.Contains("Guild buildings can only be built inside your guild territory.", P("build Guilds_B_signpost 60 10"));
            string gate = Build("Guilds_B_gate", 10, 30, "wait 3");
            Assert.Contains("Guild building gate built from 16 pieces.", gate);
            Assert.Contains("Ragnar built: Guild gate.", gate);
            // The gate brings two wall torches as its furniture.
            Assert.Equal(2, Count("piece_walltorch"));

            // Furniture gives nothing back; the building takes its furniture along and pays back its cost.
            string torch = P("remove 12.5 30.75", "goto 12.5 30.75", "inv");
            Assert.DoesNotContain("Added", torch);
            Assert.Equal(1, Count("piece_walltorch"));
            // Removing the gate takes the remaining torch and its other parts along and pays back
            // the gate's cost.
            string down = P("remove 10 30", "goto 10 30", "wait 1", "inv");
            Assert.Contains("inv: Stone x50\ninv: Stone x7", down);
            Assert.Equal(0, Count("piece_walltorch") + Count("wood_gate") + Count("stone_pillar"));
        }

        [Fact]
        public void Job30_UsingBuildings()
        {
            GameFixture.NewWorld();
            Found();
            Build("Guilds_Banner", 10, 10, "wait 3");
            Build("Guilds_B_armory", 30, 10, "wait 3");
            Assert.Contains("[Hover] <color=#FFD27A>[WOLF] Wolves</color>\nGuild armory\n", P("goto 30 10"));
            // The armory opens the vault on its own view, and adds its slots.
            Assert.Contains("[Armory (0/50)]", P("key E", "show", "key Escape"));
            Build("Guilds_B_warehouse", 30, -10, "wait 3");
            Assert.Contains("The warehouse is empty.", P("goto 30 -10", "key E", "show", "key Escape"));
            Build("Guilds_B_signpost", 0, 30, "wait 3");
            // Field 2 of the Overview tab is the text the signpost shows.
            P("key F9", "click OVERVIEW", "fill 2 We hunt at dusk", "click Save", "key Escape");
            Assert.Contains("Guild signpost\n<color=#C9C2B0>We hunt at dusk</color>\nLeader: Ragnar · members: 1 · level 1", P("goto 0 30"));
            Build("Guilds_B_gate", -10, 0, "wait 3");
            // For a member the gate opens, so its hover then offers Close.
            Assert.EndsWith("Close\n", P("goto -8.5 0.5", "key E", "goto -8.5 0.5"));
            Build("Guilds_B_longhouse", -10, 30, "wait 3");
            // The last word of "rest" is the comfort value, with the default longhouse bonus
            // already in it.
            int comfort = int.Parse(P("goto -14 30", "rest").Trim().Split(' ').Last());
            // The expected rise of 3 is the setting of 5 minus the default bonus already in the
            // baseline.
            GameFixture.With(() => Assert.Contains("comfort: " + (comfort + 3), P("rest")), (Plugin.LonghouseComfort, 5));
            Build("Guilds_B_barracks", 30, 30, "wait 3");
            Assert.Contains("You will respawn at these barracks.", P("goto 30 30", "key E"));
            // A second E on the barracks hands respawning back to the bed.
            Assert.Contains("You will respawn at your bed again.", P("key E"));
        }

        [Fact]
        public void GateDoorsOpenForMembersOnly()
        {
            GameFixture.NewWorld();
            Found();
            Build("Guilds_Banner", 10, 10, "wait 3");
            Build("Guilds_B_gate", -10, 0, "wait 3");
            // Ragnar hands the guild to Bob, who kicks him: the gate no longer opens for him (no barrier
            // keeps him out here).
            GameFixture.With(() =>
            {
                // Bob is invited and made leader by the console, then kicks Ragnar by his player
                // id.
                P("join Bob 5 5", "key F9", "click MEMBERS", "fill 1 Bob", "click Invite", "as Bob Guilds_Respond l:1 b:true", "key Escape",
                    "console guildadmin leader WOLF Bob", "as Bob Guilds_Kick l:" + Host.PlayerId, "wait 1");
                Assert.Contains("[Center] Only members of [WOLF] Wolves can open this gate.", P("goto -8.5 0.5", "key E"));
            }, (Plugin.TerritoryBarrier, false));
        }

        [Fact]
        public void Job31_RespawnAtBarracksOrBanner()
        {
            GameFixture.NewWorld();
            // The respawn upgrade costs one point at tier 1 here ("P1"), so Ragnar can buy it at
            // once.
            GameFixture.With(() =>
            {
                Found();
                Build("Guilds_Banner", 10, 10, "wait 3");
                // Before the upgrade he respawns at 0 0.
                Assert.Contains("Respawned at 0 0", P("die", "wait 3"));
                P("goto 10 8", "key E", "click Respawn at the banner", "click Buy level 1", "key Escape");
                Assert.Contains("You will respawn at the guild banner.", P("key E shift"));
                // The banner stands at 10 10, but the player respawns at 12 12 beside it.
                Assert.Contains("Respawned at 12 12", P("die", "wait 3"));
                Build("Guilds_B_barracks", 30, 30, "wait 3");
                Assert.Contains("You will respawn at these barracks.", P("goto 30 30", "key E"));
                // The barracks at 30 30 put him at 30 34.
                Assert.Contains("Respawned at 30 34", P("die", "wait 3"));
                Assert.Contains("You will respawn at your bed again.", P("goto 30 30", "key E"));
            }, (Progress.FindUpgrade("respawn").Spec, "P1"));
        }

        // ------------------------------------------------------------------ the rules

        [Fact]
        public void ClaimsKeepTheirGap()
        {
            string w = GameFixture.NewWorld();
            // Bob places Bears' banner by a direct call at x 200, z 10. The last float is the z
            // coordinate.
            string bear = P("join Bob 300 300", "as Bob Guilds_Create s:Bears s:BEAR s:5DA9FF s:TrophyWolf i:1000",
                "as Bob Guilds_RegisterBanner l:0 i:0 f:200 f:35 f:10");
            // The banner call is announced to the guild with the 70 m side.
            Assert.Contains("-> Bob: Guilds_ChatMsg {1 \"BEAR\" \"5DA9FF\" \"\" \"\" \"g_banner_placed\" 2 \"Bob\" \"70\"}", bear);
            Found();
            // Two 70 m claims and the 20 m gap: banners must stand 90 m apart on x or on z.
            Assert.Contains("Too close to the territory of [BEAR] Bears.", Build("Guilds_Banner", 111, 10));
            // The server checks again with its own setting: the piece goes and its cost comes back.
            string rejected = "";
            // At x 110 the distance is exactly 90, enough on the client. Under the server's gap of
            // 30 it needs 100.
            GameFixture.With(() => rejected = P("build Guilds_Banner 110 10", "wait 1"), (Plugin.TerritoryGap, 30));
            Assert.Contains("[Center] Removed: Too close to the territory of [BEAR] Bears.", rejected);
            // Nothing stands and the cost comes back on revisit.
            Assert.Equal(0, Count("Guilds_Banner"));
            Assert.Contains("Added Wood x20", P("goto 110 10"));
            // With the default gap restored, 110 10 is accepted.
            Assert.Contains("Ragnar raised the guild banner", P("build Guilds_Banner 110 10", "wait 1"));
            Assert.Contains("BANNER [WOLF] at (110.00", Log(w));

            P("join Carl 300 350", "as Carl Guilds_Create s:Crows s:CROW s:FF5A4E s:TrophyDeer i:1000");
            // Carl at 150 sits 50 from Bears on x, so z must differ by 90. z 99 gives 89 and is
            // refused.
            Assert.Contains("-> Carl: Guilds_BannerRejected", P("as Carl Guilds_RegisterBanner l:0 i:0 f:150 f:35 f:99"));
            // z 100 gives exactly 90 and is accepted. Against Wolves at 110 10 it is also 90 on z.
            Assert.Contains("\"g_banner_placed\" 2 \"Carl\"", P("as Carl Guilds_RegisterBanner l:0 i:0 f:150 f:35 f:100"));
        }

        [Fact]
        public void BannerGraceRestoreAndExtraBanners()
        {
            string w = GameFixture.NewWorld();
            Found();
            P("join Bob 60 60", "key F9", "click MEMBERS", "fill 1 Bob", "click Invite", "as Bob Guilds_Respond l:1 b:true", "key Escape");
            // The banner is placed and then removed at once.
            Build("Guilds_Banner", 10, 10, "wait 3", "remove 10 10");
            // Within the grace time the removed banner still counts.
            string grace = P("build Guilds_Banner 30 30", "wait 6");
            Assert.Contains("Your guild already has a banner (at 10, 10).", grace);
            Assert.DoesNotContain("banner was destroyed", grace);

            // Three minutes later the next pass notices the loss.
            using (new Later(0.05)) Assert.Contains("The guild banner was destroyed! The territory is lost", P("wait 30"));
            Assert.Contains("[WOLF] (0) | BANNER LOST", Log(w));

            // Bob's game raises banners for the guild: it marks them itself (as the placer's game does)
            // and its word to the server is lost here. The pass finds the first: the banner is back.
            Marked("as Bob build Guilds_Banner 50 50", 50, 50);
            Assert.Contains("BANNER RESTORED at (50.00", Log(w));
            Assert.DoesNotContain("Inactive", P("goto 50 48"));
            // A second one loses its mark: one banner per guild.
            Marked("as Bob build Guilds_Banner 100 100", 100, 100);
            Assert.Contains("EXTRA BANNER at (100.00", Log(w));
            Assert.Contains("[Hover] Guild banner\n<color=#9A9A9A>Abandoned banner</color>", P("goto 100 98"));
        }

        /// <summary>
        /// Runs the line, sets the banner ZDO key on the banner nearest x z, then waits 60 s so a
        /// server pass sees it.
        /// </summary>
        static void Marked(string line, float x, float z)
        {
            P(line);
            GuildBanner b = UnityEngine.Object.FindObjectsByType<GuildBanner>(FindObjectsSortMode.None)
                .OrderBy(g => (g.transform.position - new Vector3(x, g.transform.position.y, z)).sqrMagnitude).First();
            b.GetComponent<ZNetView>().GetZDO().Set(Banner.ZdoKey, 1L);
            P("wait 60");
        }

        [Fact]
        public void BuildingLimitsFollowTheLevel()
        {
            GameFixture.NewWorld();
            GameFixture.With(() =>
            {
                Found();
                Build("Guilds_Banner", 10, 10, "wait 3");
                Assert.Contains("Guild building signpost built", Build("Guilds_B_signpost", 20, 10, "wait 3"));
                // Under "1+1/2" level 1 allows 1 + 1/2 = 1 signpost.
                Assert.Contains("Limit reached: Guild signpost 1/1. Higher guild levels allow more.", Build("Guilds_B_signpost", 20, 20));
                Assert.Contains("The guild reached level 2!", P("kill Eikthyr", "wait 60"));
                Assert.Contains("Guild building signpost built", Build("Guilds_B_signpost", 20, 20, "wait 3"));
                // Level 2 allows 1 + 2/2 = 2.
                Assert.Contains("Limit reached: Guild signpost 2/2.", Build("Guilds_B_signpost", 20, 30));
            }, (Buildings.Find("signpost").Limit, "1+1/2"));
        }

        [Fact]
        public void RanksWithoutThePermissionKeepOff()
        {
            GameFixture.NewWorld();
            BearLand("spawn Wood 2", "build Guilds_B_signpost 20 10");
            // Rank index 2 is Member, which lacks the Banner and Buildings permissions but, as
            // below, holds ward access.
            P("as Bob Guilds_SetRank l:1001 i:2", "wait 1");
            Assert.Contains("Only guild members with the Banner permission can remove this banner.", P("remove 10 10"));
            Assert.Contains("Only guild members with the Buildings permission can remove this.", P("remove 20 10"));
            Assert.Contains("Your rank cannot build guild buildings.", Build("Guilds_B_signpost", 20, 20));
            // Both refused removals leave their pieces standing.
            Assert.Equal(1, Count("Guilds_Banner"));
            Assert.Equal(1, Count("Guilds_B_signpost"));
            // Members hold ward access: plain building on their land is open to them.
            Assert.DoesNotContain("Territory of the guild", Build("wood_door", 0, 20));
            Assert.Equal(1, Count("wood_door"));
        }

        [Fact]
        public void FurnitureBelongsToItsBuilding()
        {
            GameFixture.NewWorld();
            Found();
            Build("Guilds_Banner", 10, 10, "wait 3");
            Build("Guilds_B_palisade", 0, 20, "wait 3");
            Build("Guilds_B_palisade", 0, 26, "wait 3");
            // Each palisade is two stake walls, so two palisades make four.
            Assert.Equal(4, Count("stake_wall"));
            string down = P("remove 0 20", "goto 0 20", "inv");
            // Removing one palisade takes its two walls and gives back its 8 RoundLog.
            Assert.Contains("inv: RoundLog x8", down);
            Assert.Equal(2, Count("stake_wall"));
            Assert.Equal(1, Count("Guilds_B_palisade"));
        }

        [Fact]
        public void BarrierWayOutAndAllies()
        {
            GameFixture.NewWorld();
            BearLand();
            // Once kicked, Ragnar waits at 100 10, outside the claim.
            P("console guildadmin kick BEAR Ragnar", "goto 100 10", "wait 4");
            // Back to where the player last stood outside, when that is close ...
            P("goto 48 10", "goto 42 12", "wait 1");
            // 48 10 lies just outside the edge at 45. After the jump inside, he is put back there.
            Assert.Equal((48f, 10f), (Me().x, Me().z));
            // ... else just past the nearest edge.
            P("goto 20 100", "goto 20 40", "wait 1");
            // His last outside spot, 20 100, is far away, so he lands just past the nearest edge:
            // z 45 + 1.5 = 46.5.
            Assert.Equal((20f, 46.5f), (Me().x, Me().z));

            Found();
            // Bob offers an alliance and Ragnar accepts it in the Diplomacy tab.
            P("as Bob Guilds_Diplomacy l:2 i:0", "key F9", "click DIPLOMACY", "click Alliance offer", "click Accept alliance", "key Escape");
            Assert.Contains("Territory of the guild <color=#5DA9FF>[BEAR] Bears</color>", P("goto 20 10", "wait 1"));
            Assert.Equal(20f, Me().x, 2);
            GameFixture.With(() =>
            {
                // With AlliesCanEnter off, the same ally is pushed out again.
                Assert.Contains("is closed to outsiders", P("goto 100 10", "key F9", "key Escape", "goto 20 10", "wait 1"));
                Assert.NotEqual(20f, Me().x, 2);
            }, (Plugin.AlliesCanEnter, false));
        }
    }
}
