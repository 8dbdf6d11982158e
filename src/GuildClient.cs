/*
 * Keeps the client's copy of guild state from the server and turns player actions into routed RPCs
 * sent to it. Two server packets fill that state. RPC_Roster rebuilds the shared roster: all
 * guilds, their members, online peers and the server's feature flags. RPC_Data replaces the local
 * character's own guild panel: members, ranks, vault, log, invites and progress. Most actions
 * check their input locally, start a five-second busy window through Begin and then send.
 * RPC_Result and RPC_Data close that window when the server answers. Coin and item deposits take
 * goods out of the inventory before sending. RPC_Deliver puts withdrawn coins and items back into
 * the inventory, or drops them in front of the player when there is no room.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Guilds
{
    // Everything the client knows about guilds, and the actions it can ask for. The
    // server does the deciding; this holds the last picture it was shown.
    internal static class GuildClient
    {
        /// <summary>
        /// Feature switches read near the end of each roster packet; they keep their last received
        /// values, and Reset leaves them alone.
        /// </summary>
        public static bool WardsEnabled, ChatEnabled, AllowApplications, TerritoryEnabled;
        public static bool PositionsEnabled, PinsEnabled;
        /// <summary>
        /// Incremented after every roster read, even one that threw partway, and by Reset, so
        /// watchers can tell the roster objects were replaced.
        /// </summary>
        public static int RosterVersion;

        // --- The roster (everything the server has authorised us to see) ---
        public static readonly Dictionary<long, GuildInfo> Guilds = new Dictionary<long, GuildInfo>();
        /// <summary>
        /// Holds the same GuildInfo objects as Guilds, sorted by name at the end of each roster
        /// read.
        /// </summary>
        public static readonly List<GuildInfo> GuildList = new List<GuildInfo>();
        /// <summary>
        /// Keyed by character id; each entry names its guild through GuildId, which GuildOfPlayer
        /// follows into Guilds.
        /// </summary>
        public static readonly Dictionary<long, MemberInfo> Members = new Dictionary<long, MemberInfo>();
        /// <summary>
        /// Maps a connected peer's session id to its character id, filled from the online section
        /// of the roster.
        /// </summary>
        public static readonly Dictionary<long, long> PeerToPid = new Dictionary<long, long>();
        /// <summary>
        /// Holds only emblem names that have a sprite, each once, in the order the server listed
        /// them.
        /// </summary>
        public static readonly List<string> Emblems = new List<string>();
        public static readonly List<Invite> MyInvites = new List<Invite>();
        public static readonly List<Invite> MyApplications = new List<Invite>();
        /// <summary>
        /// Set only after an RPC_Data packet was read to the end without throwing; Reset clears it.
        /// </summary>
        public static bool HasData;

        // --- The guild window on the player card (present only on the client) ---
        public static long MyId;              // this character's id
        /// <summary>
        /// Limits and costs from the last data packet; Create splits CreateCost between the bank
        /// and carried coins.
        /// </summary>
        public static int CreateCost, MaxMembers, MaxRanks, VaultSlots, GearSlots, InviteHours;
        public static long ServerNowTicks;    // sampled at the call; only durations are used
        /// <summary>
        /// Real-time seconds at which ServerNowTicks was read; ServerNow measures elapsed time from
        /// here.
        /// </summary>
        public static float ReceivedAt;
        public static bool MarketAvailable;   // the bank can be used for payments
        public static long BankBalance;
        public static bool IsAdmin;           // exempt from every guild restriction
        public static long CooldownTicks;     // 0 = could create one now
        public static bool InGuild;
        public static long GuildId;
        /// <summary>
        /// The guild's coin balance from the last data packet; WithdrawCoins and Donate check
        /// requests against it before sending.
        /// </summary>
        public static long Coins;
        public static string Motd = "";
        /// <summary>
        /// Panel members in the order the server sent them; Me searches this list for MyId.
        /// </summary>
        public static readonly List<MemberView> GuildMembers = new List<MemberView>();
        /// <summary>
        /// Indexed by rank number; ICan reads a rank's permission flags by that index, while rank 0
        /// always has all of them.
        /// </summary>
        public static readonly List<Rank> Ranks = new List<Rank>();
        /// <summary>
        /// Kept in the server's order; WithdrawItem sends the position in this list together with
        /// the entry's prefab name.
        /// </summary>
        public static readonly List<ItemView> Vault = new List<ItemView>();
        public static readonly List<LogEntry> Log = new List<LogEntry>();
        public static readonly List<Invite> Pending = new List<Invite>();

        /// <summary>
        /// Starting values that hold until ReadProgress overwrites them, which happens only for a
        /// character in a guild.
        /// </summary>
        public static int Level = 1, KeysCount;
        public static long Xp, XpInto, XpNeed;
        public static int PointsTotal, PointsSpent;
        /// <summary>
        /// Clamped at zero, e.g. 5 total and 7 spent gives 0, not -2.
        /// </summary>
        public static int PointsFree => Math.Max(0, PointsTotal - PointsSpent);
        public static readonly Dictionary<string, double> Stats = new Dictionary<string, double>();
        public static readonly Dictionary<string, int> Achieved = new Dictionary<string, int>();
        public static readonly Dictionary<string, string> UpgradeSpecs = new Dictionary<string, string>();
        public static int BossFirsts;
        public static bool BarrierEnabled, AlliesCanEnter, LevellingEnabled;
        /// <summary>
        /// Territory values come from the roster and again from ReadProgress, so whichever packet
        /// arrived last wins; TerritoryGap is only in the roster.
        /// </summary>
        public static int TerritoryBase = 50, TerritoryPer = 10, TerritoryGap = 20, VaultPer = 10, MembersPer = 5, DonationRate = 10;
        public static bool UpgradeOnlyInTerritory = true;
        /// <summary>
        /// Exactly three values, read in order at the end of ReadProgress.
        /// </summary>
        public static readonly int[] AchievementXp = new int[3];

        // --- Plumbing ---
        public static float BusyUntil;
        /// <summary>
        /// Compared against game time; Begin and the sending paths set BusyUntil to now plus five
        /// seconds, so a new action waits for a reply or for the window to run out.
        /// </summary>
        public static bool Busy => Time.time < BusyUntil;

        /// <summary>
        /// Empties the roster and panel collections, closes the busy window and bumps
        /// RosterVersion; scalar settings such as MyId, GuildId, the limits and the flags keep
        /// their values.
        /// </summary>
        public static void Reset()
        {
            Guilds.Clear();
            GuildList.Clear();
            Members.Clear();
            PeerToPid.Clear();
            Emblems.Clear();
            HasData = false;
            InGuild = false;
            GuildMembers.Clear();
            Ranks.Clear();
            Vault.Clear();
            Log.Clear();
            Pending.Clear();
            MyInvites.Clear();
            MyApplications.Clear();
            BusyUntil = 0f;
            RosterVersion++;
        }

        /// <summary>
        /// Resolved through the roster's Members, so it stays null until a roster that lists the
        /// local character has arrived.
        /// </summary>
        public static GuildInfo MyGuild => GuildOfPlayer(LocalPid);
        public static MemberInfo Member(long pid)
        {
            MemberInfo m;
            // A pid of 0 stands for an unknown character and never matches.
            return pid != 0 && Members.TryGetValue(pid, out m) ? m : null;
        }
        public static GuildInfo Guild(long id) { GuildInfo g; return Guilds.TryGetValue(id, out g) ? g : null; }
        public static GuildInfo GuildOfPlayer(long pid)
        {
            MemberInfo m = Member(pid);
            return m == null ? null : Guild(m.GuildId);
        }
        /// <summary>
        /// Rank 0 gets every permission. Other ranks look up their flags by index in the guild's
        /// RankPerms. A missing member, an unknown guild or a rank past the end of the list yields
        /// none.
        /// </summary>
        public static Perm PermsOf(MemberInfo m)
        {
            if (m == null) return Perm.None;
            if (m.Rank == 0) return Perm.All;
            GuildInfo g = Guild(m.GuildId);
            return g != null && m.Rank < g.RankPerms.Count ? g.RankPerms[m.Rank] : Perm.None;
        }
        /// <summary>
        /// Needs every bit of p, so asking for two flags at once is true only when the rank holds
        /// both.
        /// </summary>
        public static bool Has(MemberInfo m, Perm p)
        {
            return (PermsOf(m) & p) == p;
        }

        // --- Everything below is the guild panel on the player card. ---

        public static long LocalPid => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : MyId;

        /// <summary>
        /// Prefers the panel's own GuildMembers and Ranks from RPC_Data, and falls back to the
        /// roster's permissions when the character isn't in GuildMembers.
        /// </summary>
        public static bool ICan(Perm p)
        {
            MemberView me = Me;
            // Rank 0 passes outright; other ranks need an index inside Ranks and every requested
            // bit in that rank's flags.
            if (me != null) return me.Data.Rank == 0 || (me.Data.Rank < Ranks.Count && (Ranks[me.Data.Rank].Perms & p) == p);
            return Has(Member(LocalPid), p);
        }

        /// <summary>
        /// A linear search on every access; ICan and MyRank each call it.
        /// </summary>
        public static MemberView Me
        {
            get { foreach (MemberView m in GuildMembers) if (m.Data.Pid == MyId) return m; return null; }
        }
        /// <summary>
        /// int.MaxValue when the character isn't in GuildMembers, which is larger than any real
        /// rank number.
        /// </summary>
        public static int MyRank => Me != null ? Me.Data.Rank : int.MaxValue;

        /// <summary>This peer's character id while it's connected, or 0 if we don't know yet.</summary>
        public static long PidOfPeer(long peer)
        {
            // The local peer's own session is answered from the local player rather than from
            // PeerToPid.
            if (peer == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.GetPlayerID();
            long pid;
            return PeerToPid.TryGetValue(peer, out pid) ? pid : 0;
        }

        /// <summary>Now, in server ticks.</summary>
        public static long ServerNow()
        {
            // Adds the real time that has passed since the data packet, turned from seconds into
            // 100-nanosecond ticks at 10,000,000 per second. Example: T received 2.5 s ago gives T
            // + 25,000,000. Because it uses realtimeSinceStartup, it keeps running while game time
            // is paused.
            return ServerNowTicks + (long)((Time.realtimeSinceStartup - ReceivedAt) * 10000000f);
        }

        // --- Sending -------------------------------------------------------------------

        static void Send(string method, params object[] args)
        {
            // When there is no routed RPC instance or the server id is 0 nothing is sent, and the
            // calling action still returns null as if it had succeeded.
            long server = Rpc.ServerId();
            if (ZRoutedRpc.instance == null || server == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, method, args);
        }

        public static void RequestRoster()
        {
            // The answer arrives as RPC_Roster.
            Send("Guilds_RequestRoster");
        }

        public static void RequestData()
        {
            // The answer arrives as RPC_Data, which also clears the busy window.
            Send("Guilds_RequestData");
        }

        /// <summary>
        /// Common gate for most actions. It returns a message when there is no local player or a
        /// request is still pending. Otherwise it opens a five-second busy window and returns null.
        /// </summary>
        static string Begin()
        {
            if (Player.m_localPlayer == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            BusyUntil = Time.time + 5f;
            return null;
        }

        /// <summary>Coins in inventory, capacity in inventory.</summary>
        public static int CountCoins()
        {
            Player p = Player.m_localPlayer;
            // Counts by the shared item name across every stack in the inventory; with no local
            // player it is 0.
            return p == null ? 0 : p.GetInventory().CountItems("$item_coins");
        }
        public static long CoinCapacity()
        {
            // Room for coins is one full coin stack per empty slot, plus the space left in each
            // partial coin stack. Example: max stack 999, two empty slots and a stack of 900 give
            // 2*999 + 99 = 2097.
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return 0;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (prefab == null) return 0;
            // Floored at 1, so a prefab reporting a max stack of 0 still counts one coin per empty
            // slot.
            int stack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            Inventory inv = p.GetInventory();
            long room = (long)inv.GetEmptySlots() * stack;
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (i.m_shared.m_name == "$item_coins" && i.m_stack < stack) room += stack - i.m_stack;
            return room;
        }
        // --- Actions. Each returns null on success or a status message. ---

        public static string Create(string name, string tag, string color, string emblem)
        {
            // Checks the player and Busy itself instead of calling Begin, so the busy window opens
            // only after validation and payment have gone through.
            if (Player.m_localPlayer == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            name = (name ?? "").Trim();
            // The tag is uppercased before validation, so validation sees the tag in the form that
            // is sent.
            tag = (tag ?? "").Trim().ToUpperInvariant();
            string bad = GuildServer.ValidateName(name) ?? GuildServer.ValidateTag(tag);
            if (bad != null) return Loc.T("s_raw", bad);
            // A null or empty emblem is refused before any coins are touched.
            if (string.IsNullOrEmpty(emblem)) return Loc.T("c_pick_emblem");

            // What's left over beyond the bank's share is paid by the character,
            // who is also the only one who can be short.
            long fromBank = MarketAvailable ? Math.Min(BankBalance, CreateCost) : 0;
            // Example: cost 1000 with bank 300 and the market available gives fromBank 300 and
            // fromInventory 700. Without the market all 1000 must be carried.
            int fromInventory = (int)(CreateCost - fromBank);
            // Only the carried share is checked here; the bank share relies on the BankBalance
            // from the last data packet.
            if (CountCoins() < fromInventory)
                return Loc.T("c_poor", CreateCost);
            // Carried coins leave the inventory before the request is sent. The server is told
            // through fromInventory how many were paid this way.
            if (fromInventory > 0)
                Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", fromInventory);

            // The server reads these fields in this order: name, tag, color, emblem and the coins
            // taken from the inventory. Reordering them breaks the request.
            ZPackage pkg = new ZPackage();
            pkg.Write(name);
            pkg.Write(tag);
            pkg.Write(color);
            pkg.Write(emblem);
            pkg.Write(fromInventory);
            // Set only after the coins are gone, so every early return above leaves the player
            // free to retry at once.
            BusyUntil = Time.time + 5f;
            Send("Guilds_Create", pkg);
            return null;
        }

        public static string Invite(string playerName)
        {
            // Empty or whitespace-only names are refused before Begin, so they don't open the busy
            // window.
            if (string.IsNullOrEmpty(playerName) || playerName.Trim().Length == 0)
                return Loc.T("c_need_name");
            string err = Begin();
            if (err != null) return err;
            // The trimmed name is sent as text.
            Send("Guilds_Invite", playerName.Trim());
            return null;
        }

        public static string Apply(long guildId)
        {
            string err = Begin();
            if (err != null) return err;
            // The guild id is sent without any local check against the roster or
            // AllowApplications.
            Send("Guilds_Apply", guildId);
            return null;
        }

        /// <summary>
        /// The packet holds the invite id first, then the accept flag.
        /// </summary>
        public static string Respond(long inviteId, bool accept)
        {
            string err = Begin();
            if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write(inviteId);
            pkg.Write(accept);
            Send("Guilds_Respond", pkg);
            return null;
        }

        /// <summary>
        /// No local membership check; the server's reply arrives through RPC_Result.
        /// </summary>
        public static string Leave()
        {
            string err = Begin();
            if (err != null) return err;
            Send("Guilds_Leave");
            return null;
        }

        /// <summary>
        /// Sent with no local permission check, unlike Diplomacy.
        /// </summary>
        public static string Disband()
        {
            string err = Begin();
            if (err != null) return err;
            Send("Guilds_Disband");
            return null;
        }

        /// <summary>
        /// Only the target's character id is sent.
        /// </summary>
        public static string Kick(long pid)
        {
            string err = Begin();
            if (err != null) return err;
            Send("Guilds_Kick", pid);
            return null;
        }

        /// <summary>
        /// The packet holds the character id first, then the new rank number.
        /// </summary>
        public static string SetRank(long pid, int rank)
        {
            string err = Begin();
            if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write(pid);
            pkg.Write(rank);
            Send("Guilds_SetRank", pkg);
            return null;
        }

        /// <summary>
        /// Only the target's character id is sent.
        /// </summary>
        public static string TransferLeader(long pid)
        {
            string err = Begin();
            if (err != null) return err;
            Send("Guilds_TransferLeader", pid);
            return null;
        }

        /// <summary>
        /// Null arguments travel as empty strings, and all six fields are sent on every edit.
        /// </summary>
        public static string EditInfo(string motd, string desc, string color, string emblem, string name, string tag)
        {
            string err = Begin();
            if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write(motd ?? "");
            pkg.Write(desc ?? "");
            pkg.Write(color ?? "");
            pkg.Write(emblem ?? "");
            pkg.Write(name ?? "");
            pkg.Write(tag ?? "");
            Send("Guilds_EditInfo", pkg);
            return null;
        }

        /// <summary>
        /// Enums travel as ints, in this order: operation, index, name, permission bits, limit.
        /// </summary>
        public static string EditRanks(RankOp op, int index, string name, Perm perms, int limit)
        {
            string err = Begin();
            if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(index);
            pkg.Write(name ?? "");
            pkg.Write((int)perms);
            pkg.Write(limit);
            Send("Guilds_EditRanks", pkg);
            return null;
        }

        /// <summary>
        /// Checks the item against the live inventory. It then builds the record, removes the goods
        /// and only then sends, so every failure before the send leaves the inventory unchanged.
        /// </summary>
        public static string DepositItem(ItemDrop.ItemData item, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            Inventory inv = p.GetInventory();
            if (item == null || !inv.ContainsItem(item)) return Loc.T("c_item_gone");
            if (p.IsItemEquiped(item)) return Loc.T("c_unequip");
            if (item.m_dropPrefab == null) return Loc.T("c_cannot_store");
            if (amount < 1 || amount > item.m_stack) return Loc.T("c_bad_amount");

            // Built before removal, while the item still holds its full data.
            ItemRecord rec = ItemRecord.FromItem(item, amount);
            // Taking the whole stack removes the item object itself, while a part removes amount
            // from it. Example: with a stack of 20, amount 20 removes the object and amount 5
            // leaves 15.
            bool removed = amount >= item.m_stack ? inv.RemoveItem(item) : inv.RemoveItem(item, amount);
            if (!removed) return Loc.T("c_remove_failed");

            ZPackage pkg = new ZPackage();
            rec.Write(pkg);
            // The busy window opens only once removal succeeded.
            BusyUntil = Time.time + 5f;
            Send("Guilds_VaultDeposit", pkg);
            return null;
        }

        /// <summary>
        /// Sends the vault position, the prefab name taken from the view and the amount.
        /// </summary>
        public static string WithdrawItem(int index, ItemView v, int amount)
        {
            // The amount is checked against the stack shown in the last panel data, and this
            // happens before Begin, so a bad amount doesn't open the busy window.
            if (v == null || amount < 1 || amount > v.Data.Stack) return Loc.T("c_bad_amount");
            string err = Begin();
            if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write(index);
            pkg.Write(v.Data.Prefab);
            pkg.Write(amount);
            Send("Guilds_VaultWithdraw", pkg);
            return null;
        }

        /// <summary>Carried coins when fromBank is false, the bank when it is.</summary>
        public static string DepositCoins(int amount, bool fromBank)
        {
            // Bank payments are checked against the last BankBalance and MarketAvailable. Carried
            // coins are counted and removed before the request is sent.
            Player p = Player.m_localPlayer;
            if (p == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (amount < 1) return Loc.T("c_bad_amount");
            if (fromBank && !MarketAvailable) return Loc.T("s_no_market");
            if (fromBank && BankBalance < amount) return Loc.T("s_bank_low");
            if (!fromBank)
            {
                if (CountCoins() < amount) return Loc.T("c_no_coins_inv");
                // Removal happens before sending, so the coins are already gone from the inventory
                // when the server receives the request.
                p.GetInventory().RemoveItem("$item_coins", amount);
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(amount);
            pkg.Write(fromBank);
            BusyUntil = Time.time + 5f;
            Send("Guilds_CoinsDeposit", pkg);
            return null;
        }

        /// <summary>To you as coins, or to the bank in silver.</summary>
        public static string WithdrawCoins(int amount, bool toBank)
        {
            if (Player.m_localPlayer == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (amount < 1) return Loc.T("c_bad_amount");
            // Checked against the guild balance from the last data packet.
            if (Coins < amount) return Loc.T("c_guild_poor");
            if (toBank && !MarketAvailable) return Loc.T("s_no_market");

            // Check first that the coins fit in the inventory.
            if (!toBank)
            {
                // Only withdrawals to the inventory need room; bank withdrawals skip this check.
                long room = CoinCapacity();
                // The message carries both numbers, e.g. a request for 3000 with room for 2097.
                if (room < amount) return Loc.T("c_no_space", amount, room);
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(amount);
            pkg.Write(toBank);
            BusyUntil = Time.time + 5f;
            Send("Guilds_CoinsWithdraw", pkg);
            return null;
        }

        /// <summary>
        /// Empty or whitespace-only text is dropped without a message.
        /// </summary>
        public static void SendChat(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            // Membership is judged from the roster's Members, not the panel data.
            if (Member(LocalPid) == null)
            {
                // In your own language, not the server's.
                Visuals.ChatLine("<color=#FF7766>" + Loc.T("c_chat_no_guild") + "</color>");
                return;
            }
            Send("Guilds_Chat", text);
        }

        // --- Decoding what the server sent ---

        public static void RPC_Roster(long sender, ZPackage pkg)
        {
            // Packets from anyone but the server are ignored.
            if (sender != Rpc.ServerId()) return;
            try
            {
                // Cleared first so the roster is a full replacement. If a read throws partway,
                // whatever was read stays, and the version bump and refresh after the catch still
                // run.
                Guilds.Clear();
                GuildList.Clear();
                Members.Clear();
                PeerToPid.Clear();

                // Layout: guild count and guilds, each with nested counted lists, then members,
                // online peers and flags. The reads must match the server's writes field for
                // field.
                int gc = pkg.ReadInt();
                for (int i = 0; i < gc; i++)
                {
                    GuildInfo g = new GuildInfo();
                    g.Id = pkg.ReadLong();
                    g.Name = pkg.ReadString();
                    g.Tag = pkg.ReadString();
                    g.ColorHex = pkg.ReadString();
                    g.Color = Palette.ToColor(g.ColorHex);
                    g.Emblem = pkg.ReadString();
                    g.LeaderName = pkg.ReadString();
                    g.Description = pkg.ReadString();
                    g.CreatedTicks = pkg.ReadLong();

                    // Names and permissions come in pairs per rank, so RankNames[i] and
                    // RankPerms[i] belong together, and PermsOf indexes RankPerms by rank number.
                    int rc = pkg.ReadInt();
                    for (int j = 0; j < rc; j++)
                    {
                        g.RankNames.Add(pkg.ReadString());
                        g.RankPerms.Add((Perm)pkg.ReadInt());
                    }
                    g.Level = pkg.ReadInt();
                    g.XpInto = pkg.ReadLong();
                    g.XpNeed = pkg.ReadLong();
                    g.HasBanner = pkg.ReadBool();
                    g.BannerPos = pkg.ReadVector3();
                    g.Half = pkg.ReadSingle();
                    int uc = pkg.ReadInt();
                    // Each counted map is filled entry by entry; a repeated key keeps the later
                    // value.
                    for (int j = 0; j < uc; j++) { string uid = pkg.ReadString(); g.Upgrades[uid] = pkg.ReadInt(); }
                    int kc = pkg.ReadInt();
                    for (int j = 0; j < kc; j++) { string kind = pkg.ReadString(); g.BuildCount[kind] = pkg.ReadInt(); g.BuildLimit[kind] = pkg.ReadInt(); }
                    int relCount = pkg.ReadInt();
                    for (int j = 0; j < relCount; j++) { long gid = pkg.ReadLong(); g.Relations[gid] = (Relation)pkg.ReadInt(); g.RelationSince[gid] = pkg.ReadLong(); }
                    int propCount = pkg.ReadInt();
                    for (int j = 0; j < propCount; j++) { long gid = pkg.ReadLong(); g.Proposals[gid] = (Proposal)pkg.ReadInt(); }

                    Guilds[g.Id] = g;
                    GuildList.Add(g);
                }

                int mc = pkg.ReadInt();
                for (int i = 0; i < mc; i++)
                {
                    MemberInfo m = new MemberInfo();
                    m.Pid = pkg.ReadLong();
                    m.GuildId = pkg.ReadLong();
                    m.Rank = pkg.ReadInt();
                    m.Name = pkg.ReadString();
                    Members[m.Pid] = m;
                    // MemberCount is counted here rather than read; members whose guild wasn't
                    // listed are stored but counted nowhere.
                    GuildInfo g = Guild(m.GuildId);
                    if (g != null) g.MemberCount++;
                }

                int oc = pkg.ReadInt();
                for (int i = 0; i < oc; i++)
                {
                    long peer = pkg.ReadLong();
                    long pid = pkg.ReadLong();
                    PeerToPid[peer] = pid;
                    // Needs Members already filled, which is why peers are read after members. An
                    // online peer whose character is in no guild adds to no count.
                    GuildInfo g = GuildOfPlayer(pid);
                    if (g != null) g.OnlineCount++;
                }

                WardsEnabled = pkg.ReadBool();
                ChatEnabled = pkg.ReadBool();
                AllowApplications = pkg.ReadBool();
                // Read here to keep the packet order, but parsed only after the flags.
                string emblemsCsv = pkg.ReadString();
                TerritoryEnabled = pkg.ReadBool();
                PositionsEnabled = pkg.ReadBool();
                PinsEnabled = pkg.ReadBool();
                TerritoryBase = pkg.ReadInt();
                TerritoryPer = pkg.ReadInt();
                TerritoryGap = pkg.ReadInt();
                BarrierEnabled = pkg.ReadBool();
                AlliesCanEnter = pkg.ReadBool();
                LevellingEnabled = pkg.ReadBool();

                Emblems.Clear();
                foreach (string part in emblemsCsv.Split(','))
                {
                    string e = part.Trim();
                    // Blank parts, names without a sprite and repeats are skipped, e.g. "a, ,a,b"
                    // keeps a and b when both have sprites.
                    if (e.Length > 0 && Visuals.EmblemSprite(e) != null && !Emblems.Contains(e))
                        Emblems.Add(e);
                }
                // Sorted by name, case-insensitively, in the current culture.
                GuildList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Error reading guild roster: " + e);
            }
            // Runs even after a read error, so watchers always learn that the roster objects
            // changed.
            RosterVersion++;
            Visuals.OnRoster();
            GuildUI.OnRosterChanged();
        }

        public static void RPC_Data(long sender, ZPackage pkg)
        {
            // Packets from anyone but the server are ignored.
            if (sender != Rpc.ServerId()) return;
            try
            {
                MyId = pkg.ReadLong();
                CreateCost = pkg.ReadInt();
                MaxMembers = pkg.ReadInt();
                MaxRanks = pkg.ReadInt();
                VaultSlots = pkg.ReadInt();
                GearSlots = pkg.ReadInt();
                InviteHours = pkg.ReadInt();
                ServerNowTicks = pkg.ReadLong();
                // Stamped right after the server's clock is read, so ServerNow measures from
                // arrival.
                ReceivedAt = Time.realtimeSinceStartup;
                MarketAvailable = pkg.ReadBool();
                BankBalance = pkg.ReadLong();
                IsAdmin = pkg.ReadBool();
                CooldownTicks = pkg.ReadLong();

                // Both invite lists are read whether or not the character is in a guild.
                MyInvites.Clear();
                int mi = pkg.ReadInt();
                for (int i = 0; i < mi; i++) MyInvites.Add(global::Guilds.Invite.Read(pkg));
                MyApplications.Clear();
                mi = pkg.ReadInt();
                for (int i = 0; i < mi; i++) MyApplications.Add(global::Guilds.Invite.Read(pkg));

                // The panel lists are emptied before InGuild is read, so a character outside a
                // guild ends with empty lists.
                GuildMembers.Clear();
                Ranks.Clear();
                Vault.Clear();
                Log.Clear();
                Pending.Clear();

                InGuild = pkg.ReadBool();
                if (InGuild)
                {
                    GuildId = pkg.ReadLong();
                    Motd = pkg.ReadString();
                    Coins = pkg.ReadLong();
                    mi = pkg.ReadInt();
                    for (int i = 0; i < mi; i++)
                    {
                        MemberView m = new MemberView();
                        m.Data = global::Guilds.Member.Read(pkg, 2);
                        m.Online = pkg.ReadBool();
                        GuildMembers.Add(m);
                    }
                    mi = pkg.ReadInt();
                    for (int i = 0; i < mi; i++) Ranks.Add(Rank.Read(pkg));
                    mi = pkg.ReadInt();
                    for (int i = 0; i < mi; i++)
                    {
                        ItemView v = new ItemView();
                        v.Data = ItemRecord.Read(pkg);
                        v.Item = v.Data.ToItemData(); // null if the prefab no longer exists
                        // When the item can't be built, the view shows the prefab name instead.
                        v.DisplayName = DisplayName(v.Item, v.Data.Prefab);
                        Vault.Add(v);
                    }
                    mi = pkg.ReadInt();
                    for (int i = 0; i < mi; i++) Log.Add(LogEntry.Read(pkg));
                    mi = pkg.ReadInt();
                    for (int i = 0; i < mi; i++) Pending.Add(global::Guilds.Invite.Read(pkg));
                    // KeysCount and progress are sent only for characters in a guild.
                    KeysCount = pkg.ReadInt();
                    ReadProgress(pkg);
                }
                else GuildId = 0;
                // Reached only when every field was read without throwing.
                HasData = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Error reading guild data: " + e);
            }
            // Cleared even after a read error, so the panel isn't left blocked.
            BusyUntil = 0f;
            GuildUI.OnDataChanged();
        }

        /// <summary>
        /// Reads progress in a fixed order. Each dictionary is cleared and refilled, and the
        /// territory values overwrite the ones from the roster.
        /// </summary>
        static void ReadProgress(ZPackage pkg)
        {
            Xp = pkg.ReadLong(); Level = pkg.ReadInt(); XpInto = pkg.ReadLong(); XpNeed = pkg.ReadLong();
            PointsTotal = pkg.ReadInt(); PointsSpent = pkg.ReadInt();
            Stats.Clear(); int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); Stats[k] = pkg.ReadDouble(); }
            Achieved.Clear(); n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); Achieved[k] = pkg.ReadInt(); }
            UpgradeSpecs.Clear(); n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); UpgradeSpecs[k] = pkg.ReadString(); }
            BossFirsts = pkg.ReadInt();
            TerritoryBase = pkg.ReadInt(); TerritoryPer = pkg.ReadInt();
            VaultPer = pkg.ReadInt(); MembersPer = pkg.ReadInt(); DonationRate = pkg.ReadInt();
            UpgradeOnlyInTerritory = pkg.ReadBool();
            for (int i = 0; i < 3; i++) AchievementXp[i] = pkg.ReadInt();
        }

        /// <summary>
        /// The amount is checked against the guild balance from the last data packet before Begin
        /// runs.
        /// </summary>
        public static string Donate(int amount)
        {
            if (amount < 1) return Loc.T("c_bad_amount");
            if (Coins < amount) return Loc.T("c_guild_poor");
            string err = Begin(); if (err != null) return err;
            Send("Guilds_Donate", amount);
            return null;
        }

        /// <summary>Needs the diplomacy permission.</summary>
        public static string Diplomacy(long target, DiploOp op)
        {
            // Checked on the client with ICan before Begin, so a refusal doesn't open the busy
            // window.
            if (!ICan(Perm.Diplomacy)) return Loc.T("s_no_perm");
            string err = Begin(); if (err != null) return err;
            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write((int)op);
            Send("Guilds_Diplomacy", pkg);
            return null;
        }

        /// <summary>
        /// Apart from Begin there are no local checks; the upgrade id is sent as given.
        /// </summary>
        public static string BuyUpgrade(string id)
        {
            string err = Begin(); if (err != null) return err;
            Send("Guilds_Upgrade", id);
            return null;
        }
        /// <summary>
        /// The register, pin and unpin calls don't use Begin, so they are sent whenever called and
        /// don't touch the busy window.
        /// </summary>
        public static void RegisterBanner(ZDOID id, Vector3 pos)
        {
            ZPackage pkg = new ZPackage(); pkg.Write(id); pkg.Write(pos);
            Send("Guilds_RegisterBanner", pkg);
        }
        public static void RegisterBuilding(ZDOID id, string kind, Vector3 pos)
        {
            ZPackage pkg = new ZPackage(); pkg.Write(id); pkg.Write(kind); pkg.Write(pos);
            Send("Guilds_RegisterBuilding", pkg);
        }
        public static void AddPin(Vector3 pos, int type, string text)
        {
            ZPackage pkg = new ZPackage();
            // Only x and z are sent; the height is dropped.
            pkg.Write(pos.x); pkg.Write(pos.z);
            pkg.Write(type);
            pkg.Write(text ?? "");
            Send("Guilds_AddPin", pkg);
        }
        /// <summary>
        /// Only the pin id is sent.
        /// </summary>
        public static void RemovePin(long id) { Send("Guilds_RemovePin", id); }

        /// <summary>
        /// The name a player sees in their inventory, not the one the server
        /// sent.
        /// </summary>
        public static string DisplayName(ItemDrop.ItemData item, string fallback)
        {
            // A null item falls back to the given name. The quality suffix is added only for items
            // whose max quality is above 1.
            if (item == null) return fallback;
            string name = Localization.instance.Localize(item.m_shared.m_name);
            if (item.m_shared.m_maxQuality > 1) name += " · " + Loc.T("quality", item.m_quality);
            return name;
        }

        // --- Server announcements ---

        public static void RPC_Result(long sender, ZPackage pkg)
        {
            // Closes the busy window first, then reads the success flag, a message key and its
            // arguments as strings.
            if (sender != Rpc.ServerId()) return;
            BusyUntil = 0f;
            bool ok = pkg.ReadBool();
            string key = pkg.ReadString();
            int n = pkg.ReadInt();
            object[] args = new object[n];
            for (int i = 0; i < n; i++) args[i] = pkg.ReadString();
            // Loc.T fills in the key, then the game's localisation resolves any tokens left in the
            // result.
            string msg = Localization.instance.Localize(Loc.T(key, args));
            // The message goes to the console when it's visible and always to the panel status. It
            // goes to the top-left HUD only while the panel is closed.
            if (Console.instance != null && Console.IsVisible()) Console.instance.Print(msg);
            GuildUI.SetStatus(msg, ok);
            if (MessageHud.instance != null && !GuildUI.IsOpen)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("hud_prefix", msg));
        }

        /// <summary>
        /// Only a prompt to refetch; while the panel is closed the notice is ignored.
        /// </summary>
        public static void RPC_Changed(long sender)
        {
            if (GuildUI.IsOpen) RequestData();
        }

        public static void RPC_ChatMsg(long sender, ZPackage pkg)
        {
            // Packets from anyone but the server are ignored.
            if (sender != Rpc.ServerId()) return;
            try
            {
                int kind = pkg.ReadInt();
                string guildName = pkg.ReadString();
                string guildColor = pkg.ReadString();
                string rankName = pkg.ReadString();
                string emblem = pkg.ReadString();
                string body = pkg.ReadString();
                int nArgs = pkg.ReadInt();
                object[] args = new object[nArgs];
                for (int i = 0; i < nArgs; i++) args[i] = pkg.ReadString();

                // An invalid color falls back to a fixed default before it is put into rich text.
                if (!Palette.IsValid(guildColor)) guildColor = "FFD27A";
                // The emblem in the header comes from the local player's own guild, not from the
                // message.
                string head = "<color=#" + guildColor + ">" + Visuals.ChatEmblem(GuildOfPlayer(LocalPid)) + "[" + guildName + "]</color> ";
                string line;
                // Kind 0 is a member's line with emblem, rank and text; any other kind is a notice
                // whose body is a localisation key filled with the arguments.
                if (kind == 0)
                    line = head + "<color=#" + guildColor + ">" + (emblem.Length > 0 ? "<size=85%>" + emblem + "</size> " : "") + rankName + "</color>: <color=#E8F0D8>" + body + "</color>";
                else
                    line = head + "<color=#C9C2B0><i>" + Localization.instance.Localize(Loc.T(body, args)) + "</i></color>";

                Visuals.ChatLine(line);
            }
            catch (Exception e)
            {
                // A malformed packet is logged as a warning and dropped.
                Plugin.Log.LogWarning("Bad guild chat message: " + e.Message);
            }
        }

        public static void RPC_Deliver(long sender, ZPackage pkg)
        {
            // Deliveries from anyone but the server are ignored.
            if (sender != Rpc.ServerId()) return;
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // Arrived before the character finished loading, e.g. a reconnect.
                // The server has already removed them, so this can't be undone here.
                Plugin.Log.LogError("Guild delivery without a character — items lost!");
                return;
            }

            bool dropped = false;

            long coins = pkg.ReadLong();
            // Coins come first, then items; each helper reports whether anything landed on the
            // ground.
            if (coins > 0) dropped |= GiveCoins(p, coins);

            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                ItemRecord rec = ItemRecord.Read(pkg);
                ItemDrop.ItemData item = rec.ToItemData();
                // Unknown prefabs are logged, shown in the panel status and skipped, and the rest
                // are still handed over.
                if (item == null)
                {
                    Plugin.Log.LogError("Unknown guild vault prefab: " + rec.Prefab + " x" + rec.Stack);
                    GuildUI.SetStatus(Loc.T("unknown_prefab", rec.Prefab), false);
                    continue;
                }
                dropped |= Give(p, item); // splits, or drops at your feet when full
            }

            // However many parts were dropped, the message appears once.
            if (dropped && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("inv_full_drop"));
            GuildUI.OnInventoryChanged();
        }

        // --- Coins ---
        static bool GiveCoins(Player p, long amount)
        {
            // Without a coin prefab nothing is given and false is returned. Example: 2500 coins
            // with a max stack of 999 are handed over as 999, 999 and 502.
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (prefab == null) return false;
            ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
            int stack = Math.Max(1, template.m_shared.m_maxStackSize);
            bool dropped = false;
            while (amount > 0)
            {
                int n = (int)Math.Min(amount, stack);
                ItemDrop.ItemData c = template.Clone();
                // Set on each clone so a part that doesn't fit can be dropped as a world object.
                c.m_dropPrefab = prefab;
                c.m_stack = n;
                dropped |= Give(p, c);
                amount -= n;
            }
            return dropped;
        }

        // --- Whole-stack handling ---
        // Item prefabs carry their own m_maxStackSize, so a larger stack has to be
        // split when it's handed over, and used as-is when it already fits.
        static bool Give(Player p, ItemDrop.ItemData item)
        {
            // Floored at 1, so a max stack of 0 still moves one item per pass instead of looping
            // forever.
            int max = Math.Max(1, item.m_shared.m_maxStackSize);
            bool dropped = false;
            int left = item.m_stack;
            while (left > 0)
            {
                // Clones while more than a full stack remains and hands over the original object
                // for the last part. Example: 250 with a max of 100 gives clones of 100 and 100,
                // then the original with 50.
                ItemDrop.ItemData part = left > max ? item.Clone() : item;
                part.m_stack = Math.Min(left, max);
                left -= part.m_stack;

                Inventory inv = p.GetInventory();
                // Whatever can't be added is dropped 0.7 in front of the player and 1 up, and the
                // call reports a drop.
                if (!inv.CanAddItem(part) || !inv.AddItem(part))
                {
                    Vector3 spot = p.transform.position + p.transform.forward * 0.7f + Vector3.up;
                    ItemDrop.DropItem(part, part.m_stack, spot, Quaternion.identity);
                    dropped = true;
                }
            }
            return dropped;
        }

    }
}
