/*
 * Checks start-up and the world lifecycle: the config file and its sections, the hammer pieces of
 * the Guild category, when the guild window may open, and switching language while it is open. It
 * also checks that a guild survives closing and reopening its world, and that each world keeps its
 * own guilds. Guild reads the server's private static guild list through Harmony's Traverse. Tests
 * compare stored state with it directly rather than through the window.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Xunit;

namespace Guilds.Tests
{
    [Collection("game")]
    public class StartTests
    {
        /// <summary>The server's record of the guild with this tag, or null.</summary>
        internal static Guild Guild(string tag)
        {
            // Reads the static field Guilds by reflection. Find gives null when no guild has the
            // tag, which the reopen test relies on after NewWorld.
            return HarmonyLib.Traverse.Create(typeof(GuildServer)).Field("Guilds").GetValue<System.Collections.Generic.List<Guild>>().Find(g => g.Tag == tag);
        }


        [Fact]
        public void LoadWritesConfigAndRegistersPiecesAndCommand()
        {
            // Boot holds the log captured during start-up.
            Assert.Contains("[Info   :Guilds] Guilds 1.5.1 loaded.", GameFixture.Boot);
            string cfg = File.ReadAllText(Path.Combine(GameFixture.ConfigDir, Plugin.PluginGUID + ".cfg"));
            foreach (string s in new[] { "1 - Client", "2 - Server", "3 - Integrations", "4 - Progression", "5 - Territory", "6 - Upgrades", "7 - Map", "8 - Buildings", "9 - Debug" })
                Assert.Contains("[" + s + "]", cfg);
            // AddPieceCategory is used here to look up the Guild category value, and hammer pieces
            // are kept when their category equals it.
            var guild = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.GetComponent<Piece>())
                .Where(p => p.m_category == PieceManager.Instance.AddPieceCategory("Hammer", "Guild")).ToList();
            Assert.Equal(23, guild.Count);
            Assert.Contains(guild, p => p.name == Banner.PrefabName && p.m_resources.Any(r => r.m_resItem.name == "DeerHide" && r.m_amount == 4));
            // Every guild piece must cost something.
            Assert.All(guild, p => Assert.NotEmpty(p.m_resources));
            GameFixture.NewWorld();
            Assert.Contains("No guilds.", GameFixture.Play("console guildadmin list"));
        }

        [Fact]
        public void WindowOpensAndClosesOnlyWhenItMay()
        {
            GameFixture.NewWorld();
            Assert.Contains("FOUND A GUILD", GameFixture.Play("key F9", "show"));
            // A second F9 closes the window, and "show" then prints nothing.
            Assert.Equal("", GameFixture.Play("key F9", "show"));
            GameFixture.Play("key F9");
            Assert.Equal("", GameFixture.Play("key Escape", "show"));

            // With each of these screens open, F9 must not open the guild window.
            foreach (string screen in new[] { "chat", "console", "map", "menu", "text", "store" })
            {
                GameFixture.Play("open " + screen);
                Assert.False(Open());
                GameFixture.Play("close " + screen);
            }
            GameFixture.Play("open inventory");
            Assert.True(Open());
            // Opening the guild window over the inventory hides the inventory.
            Assert.DoesNotContain("inventory", GameFixture.Play("show"));

            // F9 while typing in a field of the window does not close it; Escape does.
            GameFixture.Play("key F9", "click FOUND", "fill 1 Wolves", "key F9");
            Assert.True(GuildUI.IsOpen);
            GameFixture.Play("key Escape");
            Assert.False(GuildUI.IsOpen);

            // A dead player cannot open the window.
            GameFixture.Play("die");
            Assert.False(Open());
            Assert.Contains("Respawned at 0 0", GameFixture.Play("wait 3"));

            // Without a local player (the world closes) the window closes.
            GameFixture.Play("key F9");
            Assert.True(GuildUI.IsOpen);
            // NewWorld removes the local player, which closes the window.
            GameFixture.NewWorld();
            Assert.False(GuildUI.IsOpen);
        }

        /// <summary>
        /// Tries F9 and reports whether the window opened, closing it with Escape so the next check
        /// starts closed.
        /// </summary>
        static bool Open()
        {
            GameFixture.Play("key F9");
            bool open = GuildUI.IsOpen;
            if (open) GameFixture.Play("key Escape");
            return open;
        }

        [Fact]
        public void LanguageChangeRebuildsTheOpenWindow()
        {
            GameFixture.NewWorld();
            // Changing the language setting while the window is open redraws its text at once.
            string pl = GameFixture.Play("key F9", "set \"1 - Client\" Language Polish", "show");
            string en = GameFixture.Play("set \"1 - Client\" Language English", "show", "key Escape");
            Assert.Contains("ZAŁÓŻ GILDIĘ", pl);
            Assert.Contains("FOUND A GUILD", en);
        }

        [Fact]
        public void GuildComesBackWholeAfterTheWorldIsReopened()
        {
            string world = GameFixture.NewWorld();
            GameFixture.Found("Iron Wolves", "IW");
            // A second member, a second guild at war with the first, the vault, the treasury,
            // activity, the banner and a shared pin, all as the players do them.
            GameFixture.Play("join Cara 3 3", "key F9", "click MEMBERS", "fill 1 Cara", "click Invite", "as Cara Guilds_Respond l:1 b:true",
                "join Bob 40 200", "as Bob Guilds_Create \"s:Bear Clan\" s:BOB s:FF8C42 s:TrophyDeer i:1000", "as Bob Guilds_Diplomacy l:1 i:5",
                "spawn Wood 20", "click VAULT", "click My inventory", "click Wood", "fill 1 20", "click Store",
                "spawn Coins 300", "click Treasury", "fill 1 300", "click Deposit", "key Escape",
                "spawn Wood 20", "spawn LeatherScraps 8", "spawn DeerHide 4", "spawn Resin 4", "build Guilds_Banner 5 5",
                "stat Fish 30", "wait 31", "pin 10 20 !Copper");
            // A snapshot before the reopen to compare with afterwards.
            Guild before = Guild("IW");
            Assert.True(before.HasBanner);
            Assert.True(before.Xp > 0);

            // A new world empties the server's list, so the guild is gone.
            GameFixture.NewWorld();
            Assert.Null(Guild("IW"));
            // Reopening the world loads the saved guild back.
            Host.OpenWorld(world);
            Guild back = Guild("IW");
            // Members come back in joining order.
            Assert.Equal(new[] { "Ragnar", "Cara" }, back.Members.Select(m => m.Name));
            Assert.Equal(before.Ranks.Select(r => r.Name + r.Perms), back.Ranks.Select(r => r.Name + r.Perms));
            Assert.Equal(20, back.Vault.Single().Stack);
            Assert.Equal(300, back.Coins);
            Assert.Equal(before.Log.Select(e => e.Kind + e.Text), back.Log.Select(e => e.Kind + e.Text));
            Assert.Equal((before.Xp, before.Stats["Fish"]), (back.Xp, back.Stats["Fish"]));
            Assert.Equal((before.BannerId, before.BannerPos), (back.BannerId, back.BannerPos));
            // The war with Bob's guild is restored by id.
            Assert.Equal(Relation.War, back.RelationWith(Guild("BOB").Id));
            Assert.Equal("Copper", back.Pins.Single().Text);
            // Saving also leaves a .dat.bak copy next to the world file.
            Assert.True(File.Exists(Path.Combine(GameFixture.ConfigDir, "Guilds", world + ".dat.bak")));
        }

        [Fact]
        public void AnotherWorldShowsOnlyItsOwnGuildsAndSpawnBringsTheBar()
        {
            string first = GameFixture.NewWorld();
            GameFixture.Found("Iron Wolves", "IW");
            GameFixture.NewWorld();
            // Leaving the first world saved its guilds to a file named after that world.
            Assert.True(File.Exists(Path.Combine(GameFixture.ConfigDir, "Guilds", first + ".dat")));
            Assert.Contains("There are no guilds yet.", GameFixture.Play("key F9", "show", "key Escape"));

            // Back in the first world the member sees the guild bar without opening the window.
            Host.OpenWorld(first);
            // The bar comes back on arrival, without the window being opened.
            Assert.Contains("[IW] Level 1", GameFixture.Play("wait 1", "show"));
        }
    }
}
