/*
 * Checks rule code that needs no scripted play: wire records, guild ranks and permissions, level
 * and upgrade arithmetic, building limit formulas, the colour palette and localisation. Each
 * record is written into a package, re-read from that package's bytes and compared field by field.
 * Rank and permission checks run on a guild built in memory. Progress, Buildings, Palette and Loc
 * are called directly. Where a setting matters, GameFixture.With swaps it in only for the one
 * assertion.
 */
using System.Collections.Generic;
using Xunit;

namespace Guilds.Tests
{
    [Collection("game")]
    public class RulesTests
    {
        /// <summary>
        /// Runs the writer into a fresh package and hands back a new package made from its byte
        /// array, so each reader starts from the serialized bytes alone, as a receiver would.
        /// </summary>
        static ZPackage Sent(System.Action<ZPackage> write)
        {
            ZPackage p = new ZPackage();
            write(p);
            return new ZPackage(p.GetArray());
        }

        [Fact]
        public void WireRecordsRoundTrip()
        {
            var item = new ItemRecord { Prefab = "SwordIron", Stack = 1, Quality = 3, Variant = 2, Durability = 55.5f, CrafterName = "Ragnar", CrafterID = 7, WorldLevel = 1 };
            // A custom data entry checks that the dictionary travels with the item, not just the
            // fixed fields.
            item.CustomData["rune"] = "fire";
            var i2 = ItemRecord.Read(Sent(item.Write));
            Assert.Equal(("SwordIron", 3, 2, 55.5f, "Ragnar", 7L, 1, "fire"), (i2.Prefab, i2.Quality, i2.Variant, i2.Durability, i2.CrafterName, i2.CrafterID, i2.WorldLevel, i2.CustomData["rune"]));

            var r = Rank.Read(Sent(new Rank("Officer", Perm.Kick | Perm.Chat, 250).Write));
            Assert.Equal(("Officer", Perm.Kick | Perm.Chat, 250), (r.Name, r.Perms, r.DailyCoinLimit));

            var m = new Member { Pid = 5, Name = "Bob", Rank = 2, JoinedTicks = 10, LastSeenTicks = 20, WithdrawnToday = 30, WithdrawDay = 4, Contribution = 99 };
            // Reading as version 2 includes the contribution.
            Assert.Equal(99, Member.Read(Sent(m.Write), 2).Contribution);
            // A version 1 record has no contribution: the reader stops before it.
            ZPackage v1 = Sent(m.Write);
            // The same version 2 bytes are read with version 1.
            Member old = Member.Read(v1, 1);
            // The fields version 1 knows come back intact, and the contribution keeps its default
            // of 0.
            Assert.Equal((5L, "Bob", 2, 0L), (old.Pid, old.Name, old.Rank, old.Contribution));
            // The next long still in the package is the contribution, so the version 1 reader
            // stopped exactly in front of it.
            Assert.Equal(99, v1.ReadLong());

            var inv = Invite.Read(Sent(new Invite { Id = 1, GuildId = 2, TargetPid = 3, TargetName = "T", ActorPid = 4, ActorName = "A", Ticks = 5, IsApplication = true }.Write));
            Assert.Equal((1L, 2L, 3L, "T", 4L, "A", 5L, true), (inv.Id, inv.GuildId, inv.TargetPid, inv.TargetName, inv.ActorPid, inv.ActorName, inv.Ticks, inv.IsApplication));

            var log = LogEntry.Read(Sent(new LogEntry { Kind = LogKind.CoinsOut, Ticks = 9, Actor = "A", Target = "B", Prefab = "Coins", Amount = 50, Text = "x" }.Write));
            Assert.Equal((LogKind.CoinsOut, 9L, "A", "B", "Coins", 50L, "x"), (log.Kind, log.Ticks, log.Actor, log.Target, log.Prefab, log.Amount, log.Text));

            var pin = GuildPin.Read(Sent(new GuildPin { Id = 3, X = 1.5f, Z = -2f, Type = 4, Text = "Copper", Author = "Bob" }.Write));
            Assert.Equal((3L, 1.5f, -2f, 4, "Copper", "Bob"), (pin.Id, pin.X, pin.Z, pin.Type, pin.Text, pin.Author));
        }

        [Fact]
        public void GuildRanksAndPermissions()
        {
            var g = new Guild { Ranks = Guild.DefaultRanks() };
            var leader = new Member { Pid = 1, Rank = 0 };
            var recruit = new Member { Pid = 2, Rank = g.Ranks.Count - 1 };
            // Rank index 9 lies past the four default ranks.
            var stray = new Member { Pid = 3, Rank = 9 };
            g.Members.AddRange(new[] { leader, recruit, stray });
            Assert.Equal(new[] { "Leader", "Officer", "Member", "Recruit" }, g.Ranks.ConvertAll(x => x.Name));
            // Leader resolves to the member holding rank 0.
            Assert.Same(leader, g.Leader);
            Assert.True(g.Can(leader, Perm.All));
            Assert.False(g.Can(recruit, Perm.Kick));
            Assert.True(g.Can(recruit, Perm.Chat));
            // Can requires every requested flag: Chat alone passes for a Recruit, but Chat
            // together with Kick fails.
            Assert.False(g.Can(recruit, Perm.Chat | Perm.Kick));
            // An out-of-range rank yields no permissions rather than an error.
            Assert.Equal(Perm.None, g.PermsOf(stray));
            // A null member is refused even for Perm.None, so Can is more than a flag-subset test.
            Assert.False(g.Can(null, Perm.None));
        }

        [Fact]
        public void LevelsPointsAndUpgradeSpecs()
        {
            // Defaults: level 2 at 1000, level 3 at 1000 + 1250.
            Assert.Equal(1, Progress.LevelOf(999));
            // The out values are points past the current threshold and points needed for the next
            // level: at exactly 1000 that is 0 into level 2, with 1250 to go.
            Assert.Equal(2, Progress.LevelOf(1000, out long into, out long need));
            Assert.Equal((0L, 1250L), (into, need));
            Assert.Equal(3, Progress.LevelOf(2250));
            // A huge total stops at level 30, and the need reported at the cap is 0.
            Assert.Equal(30, Progress.LevelOf(long.MaxValue / 4, out _, out long capNeed));
            Assert.Equal(0, capNeed);
            Assert.Equal(5, Progress.PointsTotal(5));

            // Four ';' segments give three tiers. The last tier is "Stone:0,P1": its zero-amount
            // item is left out, so only the point cost remains. P, C and L carry points, coins and
            // level.
            var costs = Progress.Parse("Wood:10,P2,C300,L4;;x;Stone:0,P1");
            Assert.Equal(3, costs.Count);
            Assert.Equal((2, 300, 4), (costs[0].Points, costs[0].Coins, costs[0].Level));
            Assert.Equal(new KeyValuePair<string, int>("Wood", 10), Assert.Single(costs[0].Items));
            Assert.Empty(costs[2].Items);
            Assert.Equal(1, costs[2].Points);

            var regen = Progress.FindUpgrade("regen");
            // Regen stops at tier 3 although five tiers are listed, while vault reaches all five.
            Assert.Equal(3, Progress.MaxTier(regen, "C1;C2;C3;C4;C5"));
            Assert.Equal(5, Progress.MaxTier(Progress.FindUpgrade("vault"), "P1;P1;P1;P1;P1"));
            Assert.Equal(1.1f, Progress.Value("regen", 2));
            // A tier far past the cap still yields 1.15 rather than growing. Tier 0 and the vault,
            // with no value, give 0.
            Assert.Equal(1.15f, Progress.Value("regen", 9));
            Assert.Equal(0f, Progress.Value("regen", 0));
            Assert.Equal(0f, Progress.Value("vault", 1));
            // This matches the other tests: 70 m at level 0 and 80 m after one bought level imply
            // 70 + 3 × 10 = 100.
            Assert.Equal(100f, Progress.TerritorySide(3));
        }

        [Fact]
        public void BuildingLimitsPaletteAndTexts()
        {
            var def = Buildings.Find("palisade");
            // "2+1/5" is a base of 2 plus 1 for each 5 levels. Level 4 gives 2 + 4/5 = 2, and
            // level 12 gives 2 + 12/5 = 4. A plain "3" is fixed, and a spec that does not parse
            // gives 0.
            GameFixture.With(() => Assert.Equal((2, 4), (def.LimitAt(4), def.LimitAt(12))), (def.Limit, "2+1/5"));
            GameFixture.With(() => Assert.Equal(3, def.LimitAt(50)), (def.Limit, "3"));
            GameFixture.With(() => Assert.Equal(0, def.LimitAt(10)), (def.Limit, "x+1/0"));

            Assert.True(Palette.IsValid("FFD27A"));
            // Only upper-case hex digits are accepted.
            Assert.False(Palette.IsValid("ffd27a"));
            Assert.Equal(new UnityEngine.Color(1f, 0.82f, 0.48f, 1f), Palette.ToColor("nonsense"));

            Assert.Equal("Gold", Loc.T("tier_3"));
            // A missing key comes back as the key itself.
            Assert.Equal("no_such_key", Loc.T("no_such_key"));
            // An argument written "@key|arg" is resolved as a nested localisation key with its own
            // argument before it is inserted.
            Assert.Equal(Loc.T("s_create_failed", Loc.T("s_no_funds", "1000")), Loc.T("s_create_failed", "@s_no_funds|1000"));
            // Too few arguments leave the format untouched instead of throwing.
            Assert.Equal("{0} {1}", Loc.T("{0} {1}", "only one"));
        }
    }
}
