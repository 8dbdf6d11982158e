/*
 * Holds one guild's state as public fields and collections, and copies it to and from a ZPackage
 * in one fixed order. Write and Read must stay in step. Each list, dictionary and set goes out as
 * a count followed by its items, and Read takes them back in the same sequence, so a new field has
 * to be added at the same place in both. Permission checks go through PermsOf and Can, which use a
 * member's Rank as an index into Ranks. AddLog keeps the log at no more than MaxLog entries, and
 * Read hands its version only to Member.Read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// The server's record of one guild: identity, people, treasury, progression, territory,
    /// diplomacy and shared pins. Saved by GuildServer in the world's data file.
    /// </summary>
    public class Guild
    {
        /// <summary>The log keeps this many of the newest events.</summary>
        public const int MaxLog = 200;

        public long Id;
        public string Name = "";
        public string Tag = "";
        public string Color = "";
        public string Emblem = "";
        public string Description = "";
        public string Motd = "";
        public long CreatedTicks;

        public readonly List<Member> Members = new List<Member>();
        public List<Rank> Ranks = new List<Rank>();

        public long Coins;
        public readonly List<ItemRecord> Vault = new List<ItemRecord>();
        public readonly List<LogEntry> Log = new List<LogEntry>();

        public long Xp;
        public int SpentPoints;
        public readonly Dictionary<string, double> Stats = new Dictionary<string, double>();
        public readonly Dictionary<string, int> Achievements = new Dictionary<string, int>();
        public readonly HashSet<string> BossFirsts = new HashSet<string>();
        public readonly HashSet<string> Keys = new HashSet<string>();
        public readonly Dictionary<string, int> Upgrades = new Dictionary<string, int>();

        public bool HasBanner;
        public ZDOID BannerId;
        public Vector3 BannerPos;
        public long BannerTicks;

        public readonly Dictionary<long, Relation> Relations = new Dictionary<long, Relation>();
        public readonly Dictionary<long, long> RelationSince = new Dictionary<long, long>();
        public readonly Dictionary<long, Proposal> Proposals = new Dictionary<long, Proposal>();

        public readonly List<GuildPin> Pins = new List<GuildPin>();
        public long NextPinId = 1;

        /// <summary>
        /// Returns the first member whose Pid matches, or null when none does.
        /// </summary>
        public Member Find(long pid) { return Members.Find(m => m.Pid == pid); }

        /// <summary>The member holding rank 0; null only in a guild with no members.</summary>
        public Member Leader { get { return Members.Find(m => m.Rank == 0); } }

        /// <summary>Rank 0 holds every permission; a rank past the end of the list holds none.</summary>
        public Perm PermsOf(Member m)
        {
            if (m.Rank == 0) return Perm.All;
            // A negative rank, or one at or beyond Ranks.Count, gets no permissions. With the four
            // default ranks, rank 4 gives Perm.None, while rank 3 gives the recruit's permissions.
            return m.Rank > 0 && m.Rank < Ranks.Count ? Ranks[m.Rank].Perms : Perm.None;
        }

        /// <summary>
        /// Every bit of perm must be held. Asking for Invite | Kick with only Invite gives false. A
        /// null member always gives false.
        /// </summary>
        public bool Can(Member m, Perm perm) { return m != null && (PermsOf(m) & perm) == perm; }

        /// <summary>
        /// An upgrade with no entry counts as tier 0.
        /// </summary>
        public int Tier(string id) { return Upgrades.TryGetValue(id, out var t) ? t : 0; }

        /// <summary>
        /// A guild with no entry for gid counts as Neutral.
        /// </summary>
        public Relation RelationWith(long gid) { return Relations.TryGetValue(gid, out var r) ? r : Relation.Neutral; }

        /// <summary>
        /// Ranks of a new guild, named in the configured language; new members join the last one.
        /// </summary>
        public static List<Rank> DefaultRanks()
        {
            // The officer set is built on member, so an officer holds every member permission plus
            // the ones added here.
            const Perm member = Perm.VaultDeposit | Perm.VaultItems | Perm.VaultCoins | Perm.WardAccess | Perm.Chat | Perm.MapPins;
            const Perm officer = member | Perm.Invite | Perm.Kick | Perm.Promote | Perm.EditInfo | Perm.ViewLog
                | Perm.BindWard | Perm.Banner | Perm.Buildings;
            // List index is the rank number, so this order is binding. Index 0 gets Perm.All from
            // PermsOf whatever is stored here, and the last entry is the recruit.
            return new List<Rank>
            {
                new Rank(Loc.T("rank_leader"), Perm.All, 0),
                new Rank(Loc.T("rank_officer"), officer, 1000),
                new Rank(Loc.T("rank_member"), member, 100),
                new Rank(Loc.T("rank_recruit"), Perm.VaultDeposit | Perm.Chat, 0)
            };
        }

        public void AddLog(LogKind kind, string actor, string target, string prefab, long amount, string text)
        {
            // Null parts are stored as empty strings, and the time is taken in UTC ticks.
            Log.Add(new LogEntry { Kind = kind, Ticks = DateTime.UtcNow.Ticks, Actor = actor ?? "", Target = target ?? "", Prefab = prefab ?? "", Amount = amount, Text = text ?? "" });
            // Drops the oldest entries from the front. With 201 entries, one is removed at index
            // 0, leaving the newest 200.
            if (Log.Count > MaxLog) Log.RemoveRange(0, Log.Count - MaxLog);
        }

        public void Write(ZPackage pkg)
        {
            // Null strings go out as empty strings, so Read always gets a string back for each
            // one.
            pkg.Write(Id); pkg.Write(Name ?? ""); pkg.Write(Tag ?? ""); pkg.Write(Color ?? ""); pkg.Write(Emblem ?? "");
            pkg.Write(Description ?? ""); pkg.Write(Motd ?? ""); pkg.Write(CreatedTicks);
            // The count comes before the items because Read loops on it. A count that does not
            // match the items that follow would shift every later field.
            pkg.Write(Members.Count);
            foreach (var m in Members) m.Write(pkg);
            pkg.Write(Ranks.Count);
            foreach (var r in Ranks) r.Write(pkg);
            pkg.Write(Coins);
            pkg.Write(Vault.Count);
            foreach (var it in Vault) it.Write(pkg);
            pkg.Write(Log.Count);
            foreach (var e in Log) e.Write(pkg);
            pkg.Write(Xp); pkg.Write(SpentPoints);
            pkg.Write(Stats.Count);
            // Dictionaries go out in their enumeration order. Read puts them back into
            // dictionaries, so that order does not matter.
            foreach (var kv in Stats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(Achievements.Count);
            foreach (var kv in Achievements) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            WriteSet(pkg, BossFirsts);
            WriteSet(pkg, Keys);
            pkg.Write(Upgrades.Count);
            foreach (var kv in Upgrades) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // The banner fields are written even when HasBanner is false, which keeps the layout
            // the same for every guild.
            pkg.Write(HasBanner); pkg.Write(BannerId); pkg.Write(BannerPos); pkg.Write(BannerTicks);
            pkg.Write(Relations.Count);
            // Enums are stored as ints and cast back in Read.
            foreach (var kv in Relations) { pkg.Write(kv.Key); pkg.Write((int)kv.Value); }
            pkg.Write(RelationSince.Count);
            foreach (var kv in RelationSince) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(Proposals.Count);
            foreach (var kv in Proposals) { pkg.Write(kv.Key); pkg.Write((int)kv.Value); }
            pkg.Write(Pins.Count);
            foreach (var p in Pins) p.Write(pkg);
            pkg.Write(NextPinId);
        }

        /// <summary>
        /// Only Member.Read is given the version. Every other part is read in the one layout that
        /// Write produces.
        /// </summary>
        public static Guild Read(ZPackage pkg, int version)
        {
            // Object initializer assignments run in written order, which matches the order of the
            // first eight fields in Write.
            var g = new Guild
            {
                Id = pkg.ReadLong(), Name = pkg.ReadString(), Tag = pkg.ReadString(), Color = pkg.ReadString(), Emblem = pkg.ReadString(),
                Description = pkg.ReadString(), Motd = pkg.ReadString(), CreatedTicks = pkg.ReadLong()
            };
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Members.Add(Member.Read(pkg, version));
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Ranks.Add(Rank.Read(pkg));
            g.Coins = pkg.ReadLong();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Vault.Add(ItemRecord.Read(pkg));
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Log.Add(LogEntry.Read(pkg));
            g.Xp = pkg.ReadLong(); g.SpentPoints = pkg.ReadInt();
            n = pkg.ReadInt();
            // The indexer is used here, so a repeated key keeps its last value instead of
            // throwing.
            for (int i = 0; i < n; i++) g.Stats[pkg.ReadString()] = pkg.ReadDouble();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Achievements[pkg.ReadString()] = pkg.ReadInt();
            ReadSet(pkg, g.BossFirsts);
            ReadSet(pkg, g.Keys);
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Upgrades[pkg.ReadString()] = pkg.ReadInt();
            g.HasBanner = pkg.ReadBool(); g.BannerId = pkg.ReadZDOID(); g.BannerPos = pkg.ReadVector3(); g.BannerTicks = pkg.ReadLong();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Relations[pkg.ReadLong()] = (Relation)pkg.ReadInt();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.RelationSince[pkg.ReadLong()] = pkg.ReadLong();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Proposals[pkg.ReadLong()] = (Proposal)pkg.ReadInt();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) g.Pins.Add(GuildPin.Read(pkg));
            // NextPinId is read after the pins, matching Write. This keeps the next pin id at the
            // same value it had before saving.
            g.NextPinId = pkg.ReadLong();
            return g;
        }

        private static void WriteSet(ZPackage pkg, HashSet<string> set)
        {
            pkg.Write(set.Count);
            foreach (var s in set) pkg.Write(s);
        }

        private static void ReadSet(ZPackage pkg, HashSet<string> set)
        {
            int n = pkg.ReadInt();
            // HashSet.Add ignores a repeated string, so the set can end up smaller than n.
            for (int i = 0; i < n; i++) set.Add(pkg.ReadString());
        }
    }
}
