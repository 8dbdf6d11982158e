/*
 * End-to-end tests that drive the guild feature through one shared game session. The local host
 * player uses scripted input such as key, click and fill. Remote players send typed RPC lines
 * through "as <name> …". Admin commands go through the console, and the tests also read the audit
 * log and data files on disk. Each test starts from GameFixture.NewWorld, so guild and invitation
 * ids count up from 1 in the order things are created, and many assertions rely on that. Play
 * returns the captured output of a script, and assertions search it for window text and for
 * outgoing RPCs written as "-> name: Rpc {…}".
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace Guilds.Tests
{
    /// <summary>Jobs 3–14 (membership, ranks, admin, persistence, diplomacy) as players run them:
    /// Ragnar in the guild window, other players as remote peers, the console, the files.</summary>
    [Collection("game")]
    public class MembershipTests
    {
        // Ragnar founds [IW] Iron Wolves in the window with carried coins (guild 1 in a new world).
        static readonly string[] Wolves = { "spawn Coins 1000", "key F9", "click FOUND", "fill 1 Iron Wolves", "fill 2 IW", "click Found the guild" };
        /// <summary>
        /// Bob founds Bear Clan through the create RPC with a name, tag, colour, emblem and 1000
        /// offered coins. Whichever guild is founded first in a new world gets id 1.
        /// </summary>
        const string Bears = "as Bob Guilds_Create \"s:Bear Clan\" s:BC s:FFD27A s:TrophyBoar i:1000";
        const string Crows = "as Cara Guilds_Create \"s:Crow Clan\" s:CC s:5DA9FF s:TrophyDeer i:1000";

        /// <summary>
        /// Runs the script lines in order and returns everything they produced as one string.
        /// </summary>
        static string Play(params string[] lines) { return GameFixture.Play(lines); }
        /// <summary>
        /// Looks the peer up by its in-game name and dereferences the result directly, so the
        /// player must have joined before this is called.
        /// </summary>
        static long Pid(string name) { return ZNet.instance.GetPeerByPlayerName(name).m_playerID; }
        /// <summary>
        /// Reads the world's audit log at &lt;ConfigDir&gt;/Guilds/&lt;world&gt;.log.
        /// </summary>
        static string Audit(string world) { return File.ReadAllText(Path.Combine(GameFixture.ConfigDir, "Guilds", world + ".log")); }
        /// <summary>
        /// Counts non-overlapping occurrences by how much the string shrinks when they are removed.
        /// For example, s = "ab|ab" and part = "ab" give (5 − 1) / 2 = 2. The part must not be
        /// empty.
        /// </summary>
        static int Count(string s, string part) { return (s.Length - s.Replace(part, "").Length) / part.Length; }
        /// <summary>
        /// Builds the start of an expected Guilds_Result line with no closing brace, so it matches
        /// whatever arguments follow. With the default "0" it expects no arguments: Res("Bob",
        /// false, "s_no_perm") gives -&gt; Bob: Guilds_Result {false "s_no_perm" 0.
        /// </summary>
        static string Res(string who, bool ok, string key, string args = "0") { return "-> " + who + ": Guilds_Result {" + (ok ? "true" : "false") + " \"" + key + "\" " + args; }

        /// <summary>Iron Wolves with Bob and Cara, invited from the members tab (invitations 1, 2).</summary>
        static void WolvesWithBobAndCara()
        {
            // Ragnar's guild is the first in the world, so it is guild 1 and he is the 1001 used
            // in later calls.
            Play(Wolves);
            // Both invitations are the first in the world, so Bob answers id 1 and Cara answers id
            // 2. Both join at the lowest rank, which later tests promote from.
            Play("join Bob 5 5", "join Cara 5 5", "click MEMBERS", "fill 1 Bob", "click Invite", "fill 1 Cara", "click Invite",
                "as Bob Guilds_Respond l:1 b:true", "as Cara Guilds_Respond l:2 b:true");
        }

        // ------------------------------------------------------------------ one test per job

        [Fact]
        public void J03_FoundAGuildWithCarriedCoins()
        {
            // NewWorld returns the world name, which Audit and the data-file paths need.
            string w = GameFixture.NewWorld();
            // Bear Clan is founded first, so Iron Wolves later becomes guild #2, as the audit line
            // below expects.
            Play("join Bob 5 5", Bears);
            // "Ir" has two characters, one short of the minimum, so the founding is refused before
            // anything is paid.
            string o = Play("spawn Coins 1000", "key F9", "click FOUND", "fill 1 Ir", "fill 2 IW", "click Found the guild", "show");
            Assert.Contains("The name must have 3–24 characters.", o);
            // The duplicate check ignores case: "bear clan" collides with Bear Clan, and the 1000
            // carried coins stay in the inventory.
            o = Play("fill 1 bear clan", "click Found the guild", "show");
            Assert.Contains("Could not found the guild: A guild with that name already exists.", o);
            Assert.Contains("Inventory: 1000", o);
            // The second pair of arrows chooses the emblem.
            o = Play("fill 1 Iron Wolves", "click > #2", "click Found the guild", "show");
            // The fee is taken only on success: the inventory falls from 1000 to 0 here.
            Assert.Contains("The guild [IW] Iron Wolves has been founded!", o);
            Assert.Contains("(icon: TrophyDeer)", o);
            Assert.Contains("Inventory: 0", o);
            Assert.Contains("[[BC] Bear Clan | Leader: Bob", Play("click GUILD LIST", "show", "key Escape"));
            // The audit line records who paid, the new guild id and how the 1000 cost was split
            // between bank and inventory.
            Assert.Contains("Ragnar (1001) | CREATE guild #2 [IW] Iron Wolves cost 1000 (bank 0, inventory 1000)", Audit(w));
        }

        [Fact]
        public void J04_ApplyFromTheGuildList()
        {
            GameFixture.NewWorld();
            Play("join Bob 5 5", "join Cara 5 5", "join Dan 5 5", Bears, Crows);
            // Ragnar applies to both clans. Only the last application's toast is checked, but both
            // list rows must show "Applied".
            string o = Play("key F9", "click GUILD LIST", "click Bear Clan", "click Apply to join", "click Crow Clan", "click Apply to join", "show");
            Assert.Contains("Application sent to Crow Clan.", o);
            Assert.Equal(2, Count(o, "| Applied]"));
            // Bob, as leader, is told of the application through a chat RPC carrying his guild's
            // tag, colour and Ragnar's name.
            Assert.Contains("-> Bob: Guilds_ChatMsg {1 \"BC\" \"FFD27A\" \"\" \"\" \"g_applied\" 1 \"Ragnar\"}", o);
            // Ragnar's application to Bear Clan was created first, so it is id 1.
            Assert.Contains("Your application was accepted — welcome to Bear Clan!", Play("as Bob Guilds_Respond l:1 b:true", "show"));
            // Joining one guild withdrew the application to the other.
            Assert.Contains(Res("Cara", false, "s_invite_gone"), Play("as Cara Guilds_Respond l:2 b:true"));
            // With temporarily swaps a config entry while the action runs. Bear Clan now holds Bob
            // and Ragnar, so a limit of 2 makes it full and Dan's application is refused with the
            // limit inside.
            GameFixture.With(() => Assert.Contains(Res("Dan", false, "s_raw", "1 \"@s_guild_full|2\""), Play("as Dan Guilds_Apply l:1")), (Plugin.MaxMembers, 2));
            // With applications switched off, the refusal comes before any member or limit check
            // matters.
            GameFixture.With(() => Assert.Contains(Res("Dan", false, "s_raw", "1 \"@s_applications_off\""), Play("as Dan Guilds_Apply l:1")), (Plugin.AllowApplications, false));
            // A recruit sees Dan's application but may not answer it; the leader declines it.
            o = Play("as Dan Guilds_Apply l:1", "click MEMBERS", "click Dan", "show");
            Assert.Contains("[(Accept)]", o);
            // Bob's decline of id 3 is reported back to Dan with the guild name.
            Assert.Contains(Res("Dan", false, "s_application_declined", "1 \"Bear Clan\""), Play("as Bob Guilds_Respond l:3 b:false", "key Escape"));
        }

        [Fact]
        public void J05_InvitationsAnsweredInTheWindowAndExpiring()
        {
            GameFixture.NewWorld();
            Play("join Bob 5 5", "join Cara 5 5", "join Dan 5 5", Bears, Crows);
            // Invitations go by player name without regard to case ("ragnar"). A name that is not
            // online is refused with that name in the message.
            string o = Play("as Bob Guilds_Invite s:Ragnar", "as Cara Guilds_Invite s:ragnar", "as Bob Guilds_Invite s:Nobody");
            Assert.Contains("[TopLeft] Guild: Cara invites you to the guild [CC] Crow Clan.", o);
            Assert.Contains(Res("Bob", false, "s_raw", "1 \"@s_player_not_online|Nobody\""), o);
            // Declining Crow Clan's invitation leaves one open invitation, which the tab counter
            // shows.
            o = Play("key F9", "click INVITATIONS", "click Crow Clan", "click Decline", "show");
            Assert.Contains("Declined.", o);
            Assert.Contains("[INVITATIONS (1)]", o);
            Assert.Contains("Welcome to Bear Clan!", Play("click Bear Clan", "click Accept", "show"));
            // Once Ragnar is in a guild, a new invitation to him is refused at once.
            Assert.Contains(Res("Bob", false, "s_raw", "1 \"@s_player_in_guild|Ragnar\""), Play("as Bob Guilds_Invite s:Ragnar"));
            // Dan's invitation is listed until InviteExpireHours (48) have passed unanswered.
            Assert.Contains("[Dan | Invited by Bob", Play("as Bob Guilds_Invite s:Dan", "click MEMBERS", "show"));
            // Later(49) moves the clock past the 48-hour limit while the block runs. Waiting and
            // reopening the tab shows the list without Dan, and Dan's late answer to id 3 is
            // refused as gone.
            using (new Later(49)) o = Play("key Escape", "wait 65", "key F9", "click MEMBERS", "show", "as Dan Guilds_Respond l:3 b:true", "key Escape");
            Assert.DoesNotContain("[Dan |", o);
            Assert.Contains(Res("Dan", false, "s_invite_gone"), o);
        }

        [Fact]
        public void J06_LeaveDisbandAloneAndTheRejoinCooldown()
        {
            GameFixture.NewWorld();
            Play(Wolves);
            // Bob joins through invitation 1.
            Play("join Bob 5 5", "click MEMBERS", "fill 1 Bob", "click Invite", "as Bob Guilds_Respond l:1 b:true");
            // Just after leaving, Bob both applies and answers a new invitation (id 2). Both are
            // refused with the remaining cooldown of 11h 59m, hence a count of 2.
            string o = Play("as Bob Guilds_Leave", "as Bob Guilds_Apply l:1", "fill 1 Bob", "click Invite", "as Bob Guilds_Respond l:2 b:true");
            Assert.Contains("Bob left the guild.", o);
            Assert.Equal(2, Count(o, "\"@s_cooldown|11h 59m\""));
            // Under Later(13) the cooldown has run out, so Bob's new application can be accepted
            // from the members tab.
            using (new Later(13)) o = Play("as Bob Guilds_Apply l:1", "click OVERVIEW", "click MEMBERS", "click Bob", "click Accept", "show");
            Assert.Contains("Bob has joined the guild.", o);
            // A leader with members may not leave; once alone, leaving disbands the guild.
            o = Play("click Bob", "click Make leader", "click confirm", "as Bob Guilds_Leave", "click OVERVIEW", "click Leave the guild", "click confirm", "show");
            Assert.Contains(Res("Bob", false, "s_leader_transfer_first"), o);
            Assert.Contains("You left Iron Wolves.", o);
            // Leaving also puts Ragnar under the cooldown, so founding is blocked with the time
            // left.
            Assert.Contains("[(Wait 11 h 59 min)]", Play("click FOUND", "show", "key Escape"));
            // Bob is now alone, so his leave succeeds and disbands the guild.
            Assert.Contains(Res("Bob", true, "s_disbanded", "1 \"Iron Wolves\""), Play("as Bob Guilds_Leave"));
        }

        [Fact]
        public void J07_KickPromoteDemoteAndHandOverLeadership()
        {
            GameFixture.NewWorld();
            WolvesWithBobAndCara();
            string o = Play("click MEMBERS", "click Bob", "click Promote", "click Promote", "click Cara", "click Promote", "click Demote", "show");
            Assert.Contains(Res("Bob", true, "s_you_promoted", "2 \"Officer\" \"Ragnar\""), o);
            Assert.Contains(Res("Cara", false, "s_you_demoted", "2 \"Recruit\" \"Ragnar\""), o);
            Assert.Contains("[Bob | Officer", o);
            o = Play("as Bob Guilds_Kick l:1001", "as Bob Guilds_SetRank l:" + Pid("Cara") + " i:1", "click Cara", "click Kick", "click confirm", "show");
            Assert.Equal(2, Count(o, Res("Bob", false, "s_no_perm")));
            Assert.Contains("Cara was kicked from the guild.", o);
            Assert.Contains(Res("Cara", false, "s_you_were_kicked", "2 \"Iron Wolves\" \"Ragnar\""), o);
            o = Play("click Bob", "click Make leader", "click confirm", "show", "key Escape");
            Assert.Contains("Bob is now the leader.", o);
            Assert.Contains("[Ragnar  (you) | Officer", o);
        }

        [Fact]
        public void J08_DisbandOnlyWithAnEmptyVaultAndTreasury()
        {
            GameFixture.NewWorld();
            // The host's bank balance starts at 0 and is reset to 0 in finally, so the bank
            // payment checked below is exact and later tests start clean.
            Marketplace.MarketplaceApi.SetBalance(Host.PlayerId, 0);
            try
            {
                // Bob stores 50 coins, so his disband is refused while the vault holds them. Cara
                // belongs to no guild and is refused for lack of permission. After Bob takes the
                // 50 back, his disband succeeds.
                string o = Play("join Bob 5 5", "join Cara 5 5", Bears, "as Bob Guilds_CoinsDeposit i:50 b:false", "as Bob Guilds_Disband",
                    "as Cara Guilds_Disband", "as Bob Guilds_CoinsWithdraw i:50 b:false", "as Bob Guilds_Disband");
                Assert.Contains(Res("Bob", false, "s_vault_not_empty"), o);
                Assert.Contains(Res("Cara", false, "s_no_perm"), o);
                Assert.Contains(Res("Bob", true, "s_disbanded", "1 \"Bear Clan\""), o);
                // Ragnar's treasury goes to his Marketplace bank; after disbanding, the bank pays for a new guild.
                Play("spawn Coins 1000");
                Play(Wolves);
                // Depositing 1000 into the treasury turns the disband button into its unavailable
                // form.
                o = Play("click VAULT", "click Treasury", "fill 1 1000", "click Deposit", "click OVERVIEW", "show");
                Assert.Contains("[(Empty the vault to disband)]", o);
                // Withdrawing to the bank moves the 1000 to the Marketplace balance. The FOUND tab
                // then shows the fee coming wholly from the bank.
                o = Play("click VAULT", "click Treasury", "fill 1 1000", "click Withdraw to bank", "click OVERVIEW", "click Leave and disband", "click confirm", "click FOUND", "show");
                Assert.Contains("The guild Iron Wolves has been disbanded.", o);
                Assert.Contains("Paid from your bank: 1000, from your inventory: 0.", o);
                // The second founding takes the 1000 from the bank, leaving it at 0, which proves
                // the bank is charged when the inventory is empty.
                o = Play("fill 1 Stone Crows", "fill 2 SC", "click Found the guild", "show", "key Escape");
                Assert.Contains("The guild [SC] Stone Crows has been founded!", o);
                Assert.Contains("Bank: 0", o);
            }
            finally { Marketplace.MarketplaceApi.SetBalance(Host.PlayerId, 0); }
        }

        [Fact]
        public void J09_EditTheGuildAndTheMessageOfTheDay()
        {
            GameFixture.NewWorld();
            WolvesWithBobAndCara();
            // Shared leading EditInfo arguments: message of the day, description, colour and
            // emblem. Each call appends its own name and tag.
            string info = "\"s:Meet at the mine\" \"s:We dig deep.\" s:FF8C42 s:TrophyWolf ";
            // Bob is still a recruit, so any edit is refused.
            Assert.Contains(Res("Bob", false, "s_no_perm"), Play("as Bob Guilds_EditInfo " + info + "\"s:Iron Wolves\" s:IW"));
            // Two promotions take Bob from recruit to Officer.
            Play("click MEMBERS", "click Bob", "click Promote", "click Promote");
            // "click >" steps the emblem chooser once. The rename to [IH] Iron Hounds is reflected
            // at once in the chat RPC's tag and colour.
            string o = Play("click OVERVIEW", "fill 1 Meet at the mine", "fill 2 We dig deep.", "click >", "fill 3 Iron Hounds", "fill 4 IH", "click Save", "show");
            Assert.Contains("Guild settings saved.", o);
            Assert.Contains("[IH] Iron Hounds", o);
            Assert.Contains("-> Bob: Guilds_ChatMsg {1 \"IH\" \"FF8C42\" \"\" \"\" \"g_motd\" 1 \"Meet at the mine\"}", o);
            // An officer edits the emblem but not the name or tag.
            Assert.Contains(Res("Bob", false, "s_raw", "1 \"@s_leader_only\""), Play("as Bob Guilds_EditInfo " + info + "\"s:Bob Town\" s:IH"));
            // Resending the current name and tag lets the officer's emblem change through.
            o = Play("as Bob Guilds_EditInfo " + info + "\"s:Iron Hounds\" s:IH", "click MEMBERS", "click OVERVIEW", "show", "key Escape");
            Assert.Contains("(icon: TrophyWolf)", o);
            // The message of the day greets a member who logs in.
            Assert.Contains("-> Cara: Guilds_ChatMsg {1 \"IH\" \"FF8C42\" \"\" \"\" \"g_motd\" 1 \"Meet at the mine\"}", Play("part Cara", "join Cara 5 5", "wait 3"));
        }

        [Fact]
        public void J10_RanksAddRenameMoveRemoveUpToTheLimit()
        {
            GameFixture.NewWorld();
            Play(Wolves);
            // Scout and Guard are appended after the built-in ranks. Editing Scout ticks
            // permission 1 (2 → 3 of 16), renames it Ranger and sets field 3 to 250. Move up swaps
            // it with Recruit, so Ranger is #4, Recruit #5 and Guard stays #6.
            string o = Play("click RANKS", "fill 1 Scout", "click Add rank", "fill 1 Guard", "click Add rank",
                "click Scout", "tick 1", "fill 2 Ranger", "fill 3 250", "click Save", "click Ranger", "click Move up", "show");
            Assert.Contains("[Ranger | 0 members  ·  3/16 permissions | #4]", o);
            Assert.Contains("[Recruit | 0 members  ·  2/16 permissions | #5]", o);
            Assert.Contains("[Guard | 0 members  ·  2/16 permissions | #6]", o);
            Assert.Contains("{3: 250}", o);
            // Removing Guard takes the guild back to five ranks.
            o = Play("click Guard", "click Remove", "click confirm", "show");
            Assert.Contains("Rank removed", o);
            Assert.DoesNotContain("Guard", o);
            // A, B and C bring the count to the limit of 8, so D is refused and never listed.
            o = Play("fill 1 Rank A", "click Add rank", "fill 1 Rank B", "click Add rank", "fill 1 Rank C", "click Add rank", "fill 1 Rank D", "click Add rank", "show", "key Escape");
            Assert.Contains("A guild can have at most 8 ranks.", o);
            Assert.Contains("| #8]", o);
            Assert.DoesNotContain("Rank D", o);
        }

        [Fact]
        public void J11_TheLogNeedsViewLogAndKeeps200Events()
        {
            GameFixture.NewWorld();
            Play("join Bob 5 5", Bears, "as Bob Guilds_Invite s:Ragnar");
            // Ragnar joins Bear Clan as a recruit, a rank without the log permission.
            Assert.Contains("Your rank cannot view the guild log.", Play("key F9", "click INVITATIONS", "click Bear Clan", "click Accept", "click LOG", "show"));
            // Rank index 1 is Officer, as the log entry below confirms.
            Play("as Bob Guilds_SetRank l:1001 i:1");
            string o = Play("click OVERVIEW", "click LOG", "show", "key Escape");
            Assert.Contains("[Bob founded the guild \"Bear Clan\"", o);
            Assert.Contains("[Ragnar joined the guild (accepted by Bob)", o);
            Assert.Contains("[Ragnar was promoted to Officer by Bob", o);
            // Each edit logs one entry even when nothing changes. 200 of them push out the older
            // entries, so the founding event is gone and the log holds exactly 200.
            for (int i = 0; i < 200; i++) Play("as Bob Guilds_EditInfo s: s: s:FFD27A s:TrophyBoar \"s:Bear Clan\" s:BC");
            o = Play("key F9", "click LOG", "show", "key Escape");
            Assert.Contains("200 entries", o);
            Assert.DoesNotContain("founded the guild", o);
            Assert.Contains("[Bob changed the guild settings", o);
        }

        [Fact]
        public void J12_GuildAdminForTheHostAndListedAdmins()
        {
            // The server lists the first player to join (Bob) as an admin when the world opens.
            string list = Path.Combine(GameFixture.Root, "adminlist.txt");
            // The admin list must exist when the world opens and is deleted right after, so only
            // the opening read uses it.
            File.WriteAllText(list, "Steam_76561198000001001\n");
            string w;
            try { w = GameFixture.NewWorld(); }
            finally { File.Delete(list); }
            Play(Wolves);
            // Bob founds Bear Clan and Cara joins it, so BC starts with two members.
            Play("key Escape", "join Bob 5 5", "join Cara 5 5", Bears, "as Bob Guilds_Invite s:Cara", "as Cara Guilds_Respond l:1 b:true");
            string o = Play("console guildadmin list");
            // The list line shows tag, name, leader, member count, treasury and vault stacks.
            Assert.Contains("[Console] [IW] Iron Wolves — leader Ragnar, 1 members, 0 coins, 0 stacks", o);
            Assert.Contains("[Console] [BC] Bear Clan — leader Bob, 2 members, 0 coins, 0 stacks", o);
            // Cara becomes leader, so Bob can then be kicked, while an unknown name is refused.
            // Renaming onto Iron Wolves' tag IW is refused with the name-exists message. The
            // rename to BB succeeds, and an unknown subcommand prints the usage.
            o = Play("console guildadmin leader BC Cara", "console guildadmin kick BC Nobody", "console guildadmin kick BC Bob",
                "console guildadmin rename BC IW Iron Again", "console guildadmin rename BC BB Bear Brothers", "console guildadmin list", "console guildadmin frob BB");
            Assert.Contains("No member named 'Nobody' in [BC].", o);
            Assert.Contains("A guild with that name already exists.", o);
            Assert.Contains("[BB] Bear Brothers — leader Cara, 1 members", o);
            Assert.Contains("Unknown command. Use: list | disband <TAG>", o);
            // A remote player may use it only while his host name is on the admin list.
            Assert.Contains(Res("Cara", false, "s_admin_only"), Play("as Cara Guilds_Admin \"s:disband BB\""));
            // Bob's admin disband succeeds. Members are told the disbanding came from "Bob
            // (admin)", and the audit records it under his player id.
            o = Play("as Bob Guilds_Admin \"s:disband BB\"");
            Assert.Contains(Res("Bob", true, "s_disbanded", "1 \"Bear Brothers\""), o);
            Assert.Contains("-> Cara: Guilds_ChatMsg {1 \"BB\" \"FFD27A\" \"\" \"\" \"g_disbanded\" 1 \"Bob (admin)\"}", o);
            Assert.Contains("Bob (admin) (" + Pid("Bob") + ") | ADMIN DISBAND guild #2 [BB] Bear Brothers", Audit(w));
        }

        [Fact]
        public void J13_DataFileSavedOnCloseAndReloaded()
        {
            string w = GameFixture.NewWorld();
            Play(Wolves);
            // Ragnar saves a message of the day, Bob founds Bear Clan and invites Cara (left
            // unanswered), and Ragnar gathers materials to build a banner and a signpost.
            Play("click OVERVIEW", "fill 1 Meet at the mine", "click Save", "key Escape", "join Bob 5 5", "join Cara 5 5", Bears, "as Bob Guilds_Invite s:Cara",
                "spawn Wood 30", "spawn LeatherScraps 8", "spawn DeerHide 4", "spawn Resin 4", "build Guilds_Banner 60 60", "wait 3", "build Guilds_B_signpost 70 60", "wait 3");
            // Bob's id is read now, while he is still online, for the audit check after the
            // reload.
            long bob = Pid("Bob");
            // Switching to another world closes and saves this one. Switching back loads it again
            // from the file.
            string o = Play("world " + w + "x", "world " + w, "wait 3", "key F9", "click GUILD LIST", "show", "key Escape");
            // The pending invitation to Cara survives the reload alongside both guilds.
            Assert.Contains("Guilds loaded: 2 guilds, 1 invitations.", o);
            Assert.Contains("Message of the day: Meet at the mine", o);
            Assert.Contains("[[BC] Bear Clan | Leader: Bob  ·  1 members  ·  0 online]", o);
            // Saving leaves a .dat.bak copy next to the data file.
            Assert.True(File.Exists(Path.Combine(GameFixture.ConfigDir, "Guilds", w + ".dat.bak")));
            Assert.Contains("Bob (" + bob + ") | INVITE Cara", Audit(w));
            // The world's objects came back with it: past the banner's grace time the territory and the building stand.
            using (new Later(0.05)) Assert.Contains("Guild signpost", Play("wait 60", "goto 70 58"));
            Assert.DoesNotContain("BANNER LOST", Audit(w));
        }

        [Fact]
        public void J14_AllianceWarAndPeace()
        {
            GameFixture.NewWorld();
            Play(Wolves);
            Play("join Bob 5 5", "join Cara 5 5", Bears, Crows);
            // Bob proposes an alliance to guild 1 (Iron Wolves), which Ragnar accepts in the
            // diplomacy tab.
            string o = Play("as Bob Guilds_Diplomacy l:1 i:0", "click DIPLOMACY", "click Bear Clan", "click Accept alliance", "show");
            Assert.Contains("Ragnar: alliance with [BC] Bear Clan is sealed!", o);
            Assert.Contains("[[BC] Bear Clan | Alliance", o);
            // War on Crow Clan is announced to the other guild's members with Ragnar's name and
            // guild.
            o = Play("click Crow Clan", "click Declare war", "click Declare war", "show");
            Assert.Contains("[[CC] Crow Clan | War", o);
            Assert.Contains("\"d_g_war_declared_on\" 2 \"Ragnar\" \"[IW] Iron Wolves\"}", o);
            // Cara sends a diplomacy request to Iron Wolves, and Ragnar accepts peace, which
            // returns the relation to neutral.
            o = Play("as Cara Guilds_Diplomacy l:1 i:6", "click DIPLOMACY", "click Crow Clan", "click Accept peace", "show");
            Assert.Contains("[[CC] Crow Clan | Neutral]", o);
            // After the alliance is broken, Bob's request finds nothing pending and is refused
            // with d_no_proposal.
            o = Play("click Bear Clan", "click Break alliance", "click Break alliance", "as Bob Guilds_Diplomacy l:1 i:2", "show", "key Escape");
            Assert.Contains("[[BC] Bear Clan | Neutral]", o);
            Assert.Contains(Res("Bob", false, "d_no_proposal"), o);
        }

        // ------------------------------------------------------------------ the rules they rest on

        [Theory]
        [InlineData("Ab", "CC", "FFD27A", "TrophyDeer", 1000, "@s_name_length|3|24")]
        [InlineData("Crow_Clan", "CC", "FFD27A", "TrophyDeer", 1000, "@s_name_chars")]
        [InlineData("Crow  Clan", "CC", "FFD27A", "TrophyDeer", 1000, "@s_name_chars")]
        [InlineData("Crow Clan", "C", "FFD27A", "TrophyDeer", 1000, "@s_tag_length|2|4")]
        [InlineData("Crow Clan", "C-C", "FFD27A", "TrophyDeer", 1000, "@s_tag_chars")]
        [InlineData("Crow Clan", "bc", "FFD27A", "TrophyDeer", 1000, "@s_tag_taken")]
        [InlineData("Crow Clan", "CC", "ffd27a", "TrophyDeer", 1000, "@s_bad_color")]
        [InlineData("Crow Clan", "CC", "FFD27A", "Wood", 1000, "@s_bad_emblem")]
        [InlineData("Crow Clan", "CC", "FFD27A", "TrophyDeer", 999, "@s_no_funds|1000")]
        [InlineData("Crow Clan", "cc", "FFD27A", "TrophyDeer", 1200, null)]
        public void NameTagColourEmblemAndFundsChecks(string name, string tag, string colour, string emblem, int coins, string refusal)
        {
            // Bear Clan already exists, so tag "bc" collides with BC regardless of case.
            GameFixture.NewWorld();
            // Cara offers the given coins with each request, so the refund or change can be
            // checked.
            string o = Play("join Bob 5 5", "join Cara 5 5", Bears,
                "as Cara Guilds_Create \"s:" + name + "\" s:" + tag + " s:" + colour + " s:" + emblem + " i:" + coins);
            if (refusal == null)
            {
                // On success the lowercase tag "cc" is stored as "CC".
                Assert.Contains(Res("Cara", true, "s_created", "2 \"Crow Clan\" \"CC\"}"), o);
                // Of the 1200 offered, the 1000 fee is kept and 200 is given back.
                Assert.Contains("-> Cara: Guilds_Deliver {200 0}", o);
                return;
            }
            // Every refusal carries its reason key and any bounds, for example the 3–24 name
            // length or the 1000 fee in the no-funds case.
            Assert.Contains(Res("Cara", false, "s_create_failed", "1 \"" + refusal + "\"}"), o);
            // A refused founding gives back all the offered coins.
            Assert.Contains("-> Cara: Guilds_Deliver {" + coins + " 0}", o);
        }

        [Fact]
        public void KickPromoteAndRankEditsFollowRankOrderAndHeldPermissions()
        {
            GameFixture.NewWorld();
            WolvesWithBobAndCara();
            // Cara's id is taken once because several later calls target her.
            long cara = Pid("Cara");
            // Bob becomes an officer who may manage ranks; the recruits get Diplomacy, which Bob lacks.
            Play("click MEMBERS", "click Bob", "click Promote", "click Promote", "click RANKS", "click Officer", "tick 5", "click Save",
                "click Recruit", "tick 16", "click Save");
            // Cara, a recruit, may not kick. Bob, an officer, may not kick the leader, lift Cara
            // to his own rank, lift himself to leader or hand over leadership. That makes one
            // refusal for Cara and four for Bob.
            string o = Play("as Cara Guilds_Kick l:" + Pid("Bob"), "as Bob Guilds_Kick l:1001", "as Bob Guilds_SetRank l:" + cara + " i:1",
                "as Bob Guilds_SetRank l:" + Pid("Bob") + " i:0", "as Bob Guilds_TransferLeader l:" + cara);
            Assert.Equal(1, Count(o, Res("Cara", false, "s_no_perm")));
            Assert.Equal(4, Count(o, Res("Bob", false, "s_no_perm")));
            // Moving Cara to rank 2, below his own, is within Bob's reach.
            Assert.Contains(Res("Bob", true, "s_promoted", "2 \"Cara\" \"Member\""), Play("as Bob Guilds_SetRank l:" + cara + " i:2"));
            // Ranks at or above his own are out of his reach.
            o = Play("as Bob Guilds_EditRanks i:0 i:1 s:Boss i:65535 i:0", "as Bob Guilds_EditRanks i:2 i:1 s: i:0 i:0", "as Bob Guilds_EditRanks i:3 i:2 s: i:0 i:0");
            // These refusals come wrapped in s_raw, unlike the plain s_no_perm results counted
            // above.
            Assert.Equal(3, Count(o, Res("Bob", false, "s_raw", "1 \"@s_no_perm\"")));
            // Below him he grants and revokes only what he holds: Diplomacy is neither given nor taken.
            o = Play("as Bob Guilds_EditRanks i:0 i:2 s:Member i:" + (int)(Perm.Chat | Perm.Diplomacy) + " i:0",
                "as Bob Guilds_EditRanks i:0 i:3 s:Novice i:" + (int)(Perm.Invite | Perm.Chat) + " i:0");
            Assert.Equal(2, Count(o, Res("Bob", true, "s_ranks_saved")));
            o = Play("click RANKS", "click Novice", "show", "key Escape");
            Assert.Contains("[Member | 1 members  ·  1/16 permissions | #3]", o);
            Assert.Contains("[Novice | 0 members  ·  3/16 permissions | #4]", o);
            Assert.Contains("<1: on >", o);
            Assert.Contains("<7: off >", o);
            Assert.Contains("<16: on >", o);
        }

        [Fact]
        public void DiplomacyTransitions()
        {
            GameFixture.NewWorld();
            // Dan joins Bear Clan as a recruit without diplomacy rights. Bear Clan is guild 1 and
            // Crow Clan guild 2.
            Play("join Bob 5 5", "join Cara 5 5", "join Dan 5 5", Bears, Crows, "as Bob Guilds_Invite s:Dan", "as Dan Guilds_Respond l:1 b:true");
            // who, target guild, operation, result
            var steps = new (string, int, DiploOp, string)[]
            {
                ("Bob", 2, DiploOp.Cancel, "d_no_proposal"), ("Bob", 2, DiploOp.ProposeAlliance, "d_done"), ("Bob", 2, DiploOp.Cancel, "d_done"),
                ("Bob", 2, DiploOp.ProposeAlliance, "d_done"), ("Cara", 1, DiploOp.Decline, "d_done"), ("Cara", 1, DiploOp.Decline, "d_no_proposal"),
                ("Cara", 1, DiploOp.Accept, "d_no_proposal"), ("Bob", 2, DiploOp.OfferPeace, "d_not_at_war"), ("Bob", 2, DiploOp.BreakAlliance, "d_not_allies"),
                ("Bob", 2, DiploOp.ProposeAlliance, "d_done"), ("Cara", 1, DiploOp.ProposeAlliance, "d_done"), ("Bob", 2, DiploOp.ProposeAlliance, "d_already_allies"),
                ("Bob", 2, DiploOp.DeclareWar, "d_break_first"), ("Cara", 1, DiploOp.BreakAlliance, "d_done"), ("Cara", 1, DiploOp.BreakAlliance, "d_not_allies"),
                ("Bob", 2, DiploOp.DeclareWar, "d_done"), ("Cara", 1, DiploOp.DeclareWar, "d_at_war"), ("Cara", 1, DiploOp.ProposeAlliance, "d_at_war"),
                ("Cara", 1, DiploOp.OfferPeace, "d_done"), ("Bob", 2, DiploOp.OfferPeace, "d_done"), ("Bob", 2, DiploOp.OfferPeace, "d_not_at_war"),
                ("Dan", 2, DiploOp.ProposeAlliance, "s_no_perm"), ("Bob", 1, DiploOp.ProposeAlliance, "d_unknown_guild"), ("Bob", 9, DiploOp.DeclareWar, "d_unknown_guild"),
            };
            // Each step expects success only for d_done. Targeting one's own guild or an id that
            // does not exist gives d_unknown_guild.
            foreach (var (who, target, op, result) in steps)
                Assert.Contains(Res(who, result == "d_done", result), Play("as " + who + " Guilds_Diplomacy l:" + target + " i:" + (int)op));
            // These three requests end in peace, which Bob's members learn of through a chat RPC
            // naming Cara and Crow Clan.
            Assert.Contains("-> Bob: Guilds_ChatMsg {1 \"BC\" \"FFD27A\" \"\" \"\" \"d_g_peace\" 2 \"Cara\" \"[CC] Crow Clan\"}", Play("as Bob Guilds_Diplomacy l:2 i:5", "as Bob Guilds_Diplomacy l:2 i:6", "as Cara Guilds_Diplomacy l:1 i:2"));
        }

        [Fact]
        public void SaveAndReloadWithABrokenFileCopiedAside()
        {
            string w = GameFixture.NewWorld();
            string dir = Path.Combine(GameFixture.ConfigDir, "Guilds");
            string dat = Path.Combine(dir, w + ".dat");
            // Switching away saves Bear Clan to the data file, whose bytes are kept for later.
            Play("join Bob 5 5", Bears, "world " + w + "x");
            byte[] good = File.ReadAllBytes(dat);
            File.WriteAllText(dat, "garbage");
            // The unreadable file makes loading fail with an error log and start with no guilds.
            string o = Play("world " + w, "key F9", "show", "key Escape");
            Assert.Contains("[Error  :Guilds] Could not load " + dat, o);
            Assert.Contains("There are no guilds yet.", o);
            // The bad file is copied aside under a .dat.broken-* name, and Single requires exactly
            // one such copy.
            Assert.Equal("garbage", File.ReadAllText(Directory.GetFiles(dir, w + ".dat.broken-*").Single()));
            // The good copy put back is read again after a restart.
            Play("world " + w + "x");
            File.WriteAllBytes(dat, good);
            Assert.Contains("Guilds loaded: 1 guilds, 0 invitations.", Play("world " + w));
        }
    }
}
