/*
 * Drives the game fixture through scripted command lines and checks the guild's social side: ward
 * binding, guildmates on the map, shared pins, guild chat, tags in chat and on nameplates, and the
 * guild bar. P hands its lines to GameFixture.Play and returns the captured output, which the
 * assertions search as text. A line beginning "as Name" acts as that joined player. Output lines
 * shaped "-> Name: Call {...}" show a call sent to that player. Every test starts with NewWorld,
 * so guild ids, invitation ids and pin ids begin at 1. The helpers rely on that, because they pass
 * those ids as literal numbers.
 */
using Xunit;

namespace Guilds.Tests
{
    /// <summary>Jobs 32–37: guild wards, guildmates on the map, shared pins, guild chat, tags in chat
    /// and on nameplates, the guild bar.</summary>
    [Collection("game")]
    public class SocialTests
    {
        static string P(params string[] lines) { return GameFixture.Play(lines); }

        /// <summary>Ragnar founds [WLF] Wolves (guild 1 of a fresh world).</summary>
        static void FoundWolves()
        {
            GameFixture.Found("Wolves", "WLF");
        }

        /// <summary>Bob comes online at X Z and joins Ragnar's guild by the invitation with this id (a Recruit).</summary>
        static string BobJoinsWolves(string at = "10 10", int invite = 1)
        {
            // Ragnar invites through the Members tab of the window. Bob then answers the
            // invitation with this id with b:true. The default id 1 is right only when this is the
            // first invitation of the world.
            return P("join Bob " + at, "key F9", "click MEMBERS", "fill 1 Bob", "click Invite",
                "as Bob Guilds_Respond l:" + invite + " b:true", "key Escape", "wait 3");
        }

        /// <summary>Bob comes online at 3 3 and founds [BRS] Bears.</summary>
        static string BobFoundsBears()
        {
            // In a fresh world Bears is guild 1, with colour 5DA9FF and the TrophyWolf emblem,
            // which later assertions look for.
            return P("join Bob 3 3", "as Bob Guilds_Create s:Bears s:BRS s:5DA9FF s:TrophyWolf i:1000", "wait 1");
        }

        /// <summary>Bob invites Ragnar to Bears and Ragnar accepts in the Invitations tab (a Recruit).</summary>
        static string RagnarJoinsBears()
        {
            // Ragnar accepts from the Invitations tab, so he joins at the lowest rank.
            return P("as Bob Guilds_Invite s:Ragnar", "key F9", "click INVITATIONS", "click Bears", "click Accept", "key Escape", "wait 1");
        }

        static string Ward(string x, string z)
        {
            // Spawns the materials for the guard stone just before Ragnar builds it, so the build
            // is paid for.
            return P("spawn FineWood 5", "spawn Stone 5", "spawn SurtlingCore 1", "build guard_stone " + x + " " + z);
        }

        // ------------------------------------------------------------------ one test per job

        [Fact]
        public void Job32_CreatorBindsAndUnbindsTheWardWithShiftE()
        {
            GameFixture.NewWorld();
            FoundWolves();
            Ward("2", "2");
            // Standing at 2 1, next to the ward, puts it under the cursor so its hover text
            // appears in the output.
            Assert.Contains("Bind to guild", P("goto 2 1"));
            // Shift+E toggles the binding: the first press binds, the second unbinds.
            Assert.Contains("[Center] Ward bound to the guild Wolves.", P("key E shift"));
            string bound = P("goto 2 1");
            Assert.Contains("Guild ward: [WLF] Wolves", bound);
            Assert.Contains("Unbind from guild", bound);
            Assert.Contains("[Center] Ward unbound from the guild.", P("key E shift"));
            string unbound = P("goto 2 1");
            // Once unbound, the guild line is gone and binding is offered again.
            Assert.DoesNotContain("Guild ward", unbound);
            Assert.Contains("Bind to guild", unbound);
        }

        [Fact]
        public void Job33_GuildmatesShowOnTheMapWhileOnline()
        {
            GameFixture.NewWorld();
            FoundWolves();
            // Online but not a member, Bob does not appear on Ragnar's map.
            Assert.DoesNotContain("Bob", P("join Bob 10 10", "wait 3", "map"));
            // Bob parts so that the join helper can bring him in afresh.
            P("part Bob");
            BobJoinsWolves("10 10", 1);
            Assert.Contains("map: Player \"Bob\" at 10 10", P("wait 1", "map"));
            // After he parts and ten seconds pass, his marker is gone again.
            Assert.DoesNotContain("Bob", P("part Bob", "wait 10", "map"));
        }

        [Fact]
        public void Job34_BangPinBecomesAGuildPinAndUnpinRemovesItForAll()
        {
            GameFixture.NewWorld();
            FoundWolves();
            // A leading "!" makes a shared pin: the "!" is stripped and the text is prefixed with
            // the guild tag.
            string added = P("pin 20 30 !Copper here", "pin 40 50 !Tin", "map");
            Assert.Contains("map: Icon0 \"[WLF] Copper here\" at 20 30", added);
            Assert.DoesNotContain("!Copper", added);
            // A pin without "!" stays personal and unchanged.
            Assert.Contains("map: Icon0 \"plain\"", P("pin 6 6 plain", "map"));
            // a joiner gets the guild's pins at once
            Assert.Contains("-> Bob: Guilds_Pins {\"WLF\" 2 1 20 30 0 \"Copper here\" \"Ragnar\" 2 40 50 0 \"Tin\" \"Ragnar\"}", BobJoinsWolves());

            // Unpinning by the tagged label removes the shared pin for every member, not just
            // locally.
            string removed = P("unpin [WLF] Copper here", "map");
            // The payload is the tag, the pin count and then id, x, z, type, text and author for
            // each pin. With Copper gone it holds one pin, id 2.
            Assert.Contains("-> Bob: Guilds_Pins {\"WLF\" 1 2 40 50 0 \"Tin\" \"Ragnar\"}", removed);
            Assert.DoesNotContain("Copper", removed);

            // Second half: in a new world Bob's guild owns pins added by direct calls, and Ragnar,
            // joining later, sees both with the [BRS] prefix.
            GameFixture.NewWorld();
            BobFoundsBears();
            P("as Bob Guilds_AddPin f:20 f:30 i:0 s:Copper", "as Bob Guilds_AddPin f:40 f:50 i:0 s:Tin");
            RagnarJoinsBears();
            string map = P("map");
            Assert.Contains("map: Icon0 \"[BRS] Copper\" at 20 30", map);
            Assert.Contains("map: Icon0 \"[BRS] Tin\" at 40 50", map);
        }

        [Fact]
        public void Job35_SlashGReachesMembersOnlyWithSystemLines()
        {
            // The world name is kept so the test can reopen it at the end.
            string world = GameFixture.NewWorld();
            FoundWolves();
            // Cid is online but never joins, so he must receive no guild chat.
            P("join Cid 40 40");
            Assert.Contains("<i>Bob joined the guild.</i>", BobJoinsWolves());
            string said = P("chat /g hello guild");
            Assert.Contains("[Chat] <color=#FFD27A>", said);
            Assert.Contains("[WLF]</color> <color=#FFD27A><size=85%>Leader</size> Ragnar</color>: <color=#E8F0D8>hello guild</color>", said);
            // The call to Bob carries tag, colour, sender, rank name and text. Members get it, and
            // the check below shows Cid gets nothing.
            Assert.Contains("-> Bob: Guilds_ChatMsg {0 \"WLF\" \"FFD27A\" \"Ragnar\" \"Leader\" \"hello guild\" 0}", said);
            Assert.DoesNotContain("-> Cid:", said);
            Assert.Contains("Recruit</size> Bob</color>: <color=#E8F0D8>hi from bob</color>", P("as Bob Guilds_Chat \"s:hi from bob\""));
            // A bare /g only prints the usage line locally.
            Assert.Contains("[Chat] <color=#C9C2B0>Guild chat: /g <message></color>", P("chat /g"));

            // Killing Eikthyr and waiting gives the guild enough experience for level 2, and the
            // level-up arrives as a system line.
            Assert.Contains("<i>The guild reached level 2! Free guild points: 2.</i>", P("kill Eikthyr", "wait 31"));

            // Field 1 of the Overview tab holds the message of the day.
            P("key F9", "click OVERVIEW", "fill 1 Meet at the lake", "click Save", "key Escape");
            // Reopening the world shows the message of the day on arrival.
            Assert.Contains("<i>Message of the day: Meet at the lake</i>", P("world " + world, "wait 3"));
        }

        [Fact]
        public void Job36_GuildTagBeforeNamesInChatAndGuildLineOnNameplates()
        {
            GameFixture.NewWorld();
            BobFoundsBears();
            // A plain chat message from Bob gets his guild colour, emblem sprite and tag in front
            // of his name.
            Assert.Contains("[Chat] <color=#5DA9FF><sprite name=\"gem_TrophyWolf\"> [BRS]</color> <color=orange>Bob</color>: hi there",
                P("as Bob ChatMessage i:1 \"s:hi there\""));
            // Ragnar is in no guild yet, so his line stays plain.
            Assert.Contains("[Chat] <color=orange>Ragnar</color>: hello", P("chat hello"));
            // The nameplate shows the guild name on the line under the player name. Carriage
            // returns are removed so the newlines match on any platform.
            Assert.Contains("Bob\nBears\n", P("show").Replace("\r", ""));

            RagnarJoinsBears();
            // After joining Bears, Ragnar's own lines gain the tag as well.
            Assert.Contains("[BRS]</color> <color=orange>Ragnar</color>: hello again", P("chat hello again"));
        }

        [Fact]
        public void Job37_GuildBarShowsEmblemTagLevelXpAndOnline()
        {
            GameFixture.NewWorld();
            // Without a guild no bar is drawn.
            Assert.DoesNotContain("Level", P("wait 1", "show"));
            FoundWolves();
            BobJoinsWolves();
            string bar = P("wait 1", "show").Replace("\r", "");
            // Bar lines in order: emblem, tag and level, progress bar, experience, online count. A
            // new guild shows 0 of the 1000 needed for level 2.
            Assert.Contains("(icon: TrophyBoar)\n[WLF] Level 1\n(bar: 0%)\n0 / 1000 XP\nOnline 2/2", bar);
            // Level 2 begins at 1000 and needs 1250 more. 652 / 1250 is 52.16 %, shown as 52 %, so
            // the total is 1652.
            Assert.Contains("[WLF] Level 2\n(bar: 52%)\n652 / 1250 XP\nOnline 2/2", P("kill Eikthyr", "wait 31", "show").Replace("\r", ""));

            // ShowGuildHud is off only inside With, so the next line finds the bar back.
            GameFixture.With(() => Assert.DoesNotContain("Level", P("wait 1", "show")), (Plugin.ShowGuildHud, false));
            Assert.Contains("[WLF] Level 2", P("wait 1", "show"));
        }

        // ------------------------------------------------------------------ the rules they rest on

        [Fact]
        public void WardAdmitsMembersWithWardAccessUntilItsCreatorLeaves()
        {
            GameFixture.NewWorld();
            BobFoundsBears();
            // Bob's ward at 10 10 covers 12 12, so Ragnar, still an outsider, is refused.
            P("as Bob build guard_stone 10 10", "spawn Wood 10", "goto 10 9");
            Assert.Contains("This area is protected by a ward", P("build woodwall 12 12"));
            RagnarJoinsBears();
            // l: is the guild id here: Bob binds his ward into Bears, guild 1.
            P("as Bob Guilds_BindWard l:1");
            Assert.Contains("Guild ward: [BRS] Bears", P("goto 10 9"));
            // A Recruit has no Ward access; a Member has.
            Assert.Contains("This area is protected by a ward", P("build woodwall 12 12"));
            // Rank index 2 is Member in the default order Leader, Officer, Member, Recruit.
            P("as Bob Guilds_SetRank l:1001 i:2", "wait 1");
            Assert.DoesNotContain("protected", P("build woodwall 12 12"));
            // One wall was built from the ten Wood spawned earlier, which leaves eight.
            Assert.Contains("inv: Wood x8", P("inv"));

            // The creator leaves the guild: the binding lapses.
            P("as Bob Guilds_TransferLeader l:1001", "as Bob Guilds_Leave", "wait 1");
            // The ward still shows as a guild ward but marked inactive, and it keeps Ragnar out
            // again.
            Assert.Contains("Guild ward (inactive", P("goto 10 9"));
            Assert.Contains("This area is protected by a ward", P("build woodwall 12 13"));
        }

        [Fact]
        public void OnlyTheCreatorBindsAndOnlyIntoTheirOwnGuild()
        {
            GameFixture.NewWorld();
            Ward("100", "100");
            // Without a guild Ragnar cannot bind at all.
            Assert.Contains("[Center] Join a guild to bind your ward to it.", P("goto 100 99", "key E shift"));
            BobFoundsBears();                                   // guild 1
            RagnarJoinsBears();
            // As a Recruit, Ragnar's rank lacks the right to bind.
            Assert.Contains("[Center] Your rank cannot bind wards to the guild.", P("goto 100 99", "key E shift"));
            // Bob, not its creator, cannot bind Ragnar's ward.
            P("as Bob Guilds_BindWard l:1");
            Assert.DoesNotContain("Guild ward", P("goto 100 99"));

            // Bob's own ward: not into a guild he is not in, and not by Ragnar's Shift+E.
            P("join Cid 60 60", "as Cid Guilds_Create s:Cats s:CAT s:FF8C42 s:TrophyDeer i:1000",  // guild 2
                "as Bob build guard_stone 40 40", "as Bob Guilds_BindWard l:2");
            Assert.DoesNotContain("Guild ward", P("goto 40 39"));
            // Ragnar's Shift+E on Bob's ward shows only the plain ward state.
            Assert.Contains("[Center] Ward is active", P("key E shift"));
            // Into his own guild, Bears, the bind takes.
            P("as Bob Guilds_BindWard l:1");
            Assert.Contains("Guild ward: [BRS] Bears", P("goto 40 39"));
        }

        [Fact]
        public void SharedPinsNeedTheMapPinsPermission()
        {
            GameFixture.NewWorld();
            // Outside any guild a "!" pin simply stays personal, with its "!" kept.
            Assert.Contains("map: Icon0 \"!Solo\"", P("pin 1 1 !Solo", "map"));
            BobFoundsBears();
            RagnarJoinsBears();
            // A Recruit lacks the map pins permission: he is told so, and the pin stays personal.
            string refused = P("pin 5 5 !Copper", "map");
            Assert.Contains("[Center] Your rank cannot add shared guild pins.", refused);
            Assert.Contains("map: Icon0 \"!Copper\" at 5 5", refused);

            // Cid's invitation is the second of this world, hence l:2.
            P("join Cid 50 50", "as Bob Guilds_Invite s:Cid", "as Cid Guilds_Respond l:2 b:true");
            // The server refuses the direct call as well, not just the client.
            Assert.Contains("-> Cid: Guilds_Result {false \"s_no_perm\" 0}", P("as Cid Guilds_AddPin f:1 f:2 i:0 s:x"));

            // Ragnar may not remove Bob's pin: it comes back, once; Bob's removal takes it off for good.
            P("as Bob Guilds_AddPin f:40 f:50 i:0 s:Iron");
            // Ragnar's removal is refused and the pin is put back. Single shows it comes back
            // once, not doubled.
            string back = P("unpin [BRS] Iron", "map");
            Assert.Contains("[TopLeft] Guild: Your rank does not allow that.", back);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(back, "\\[BRS\\] Iron"));
            // Bob, the author, removes pin 1 for good.
            Assert.DoesNotContain("Iron", P("as Bob Guilds_RemovePin l:1", "map"));
        }

        [Theory]
        [InlineData("/g hi", "You are not in a guild.")]
        [InlineData("/g   ", "Guild chat: /g <message>")]
        [InlineData("/guild", "Unknown command: guild")]
        public void SlashGParsingOutsideAGuild(string line, string seen)
        {
            GameFixture.NewWorld();
            // Capture collects what a direct Submit prints. "/guild" is not taken as guild chat.
            Assert.Contains(seen, GameFixture.Capture(() => Chat.instance.Submit(line)));
        }

        [Fact]
        public void ChatOffAndTagOptions()
        {
            GameFixture.NewWorld();
            // GuildChat is off only for this block.
            GameFixture.With(() =>
            {
                FoundWolves();
                Assert.Contains("Guild chat is disabled on this server.", P("chat /g hi"));
                Assert.Contains("Guild chat is disabled on this server.", P("chat /g"));
                P("join Bob 10 10");
                // The server refuses Bob's direct chat call with s_chat_off.
                Assert.Contains("-> Bob: Guilds_Result {false \"s_chat_off\" 0}", P("as Bob Guilds_Chat s:x"));
            }, (Plugin.GuildChat, false));

            // Both emblem options are off here: chat lines go plain and nameplates lose the guild
            // line.
            GameFixture.With(() =>
            {
                Assert.Contains("[Chat] <color=orange>Ragnar</color>: plain", P("chat plain"));
                BobJoinsWolves("3 3", 1);
                P("wait 1");
                Assert.DoesNotContain("Wolves", P("show"));
            }, (Plugin.ShowChatEmblems, false), (Plugin.ShowNameplateEmblems, false));
            // Once With restores the options, the nameplate shows the guild name again.
            Assert.Contains("Bob\nWolves\n", P("wait 1", "show").Replace("\r", ""));
        }
    }
}
