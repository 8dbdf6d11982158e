/*
 * Keeps the server's guild state: guilds, invitations and applications, rejoin cooldowns, vaults
 * and coins, ranks, diplomacy, XP, banners and buildings. This state is read from one file per
 * world and written back to it. Each client request enters through an RPC_ handler, which follows
 * the same steps: it returns unless this process is the server, calls EnsureLoaded, maps the
 * sender to a player id with Resolve, and runs its checks into a fail string. It then changes
 * state, calls Save and Audit, and answers through Result, SendData, BroadcastRoster or
 * PingMembers. Tick tracks who is online, sends positions and intruder alerts, and steps the world
 * scan; every 30th call it also expires invitations and flushes dirty state. Online players,
 * building counts, tower positions and banner lists live only in memory and are rebuilt from the
 * peer list and the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Guilds
{
    internal static class GuildServer
    {
        #region Constants

        /// <summary>
        /// Written as the first int of the save file; EnsureLoaded hands the version it reads back
        /// to Guild.Read so each guild can be parsed with the layout it was saved in.
        /// </summary>
        private const int SaveVersion = 4;
        /// <summary>
        /// Text caps applied by CleanText, which cuts longer input to this length instead of
        /// rejecting it.
        /// </summary>
        public const int MaxMotd = 200;
        public const int MaxDescription = 300;
        public const int MaxRankName = 20;
        /// <summary>
        /// Bounds checked by ValidateName. RPC_Create and RPC_EditInfo first cut the name to
        /// NameMax with CleanText, so there only the lower bound can fail; the admin rename path
        /// does not cut the name.
        /// </summary>
        public const int NameMin = 3;
        public const int NameMax = 24;
        /// <summary>
        /// Tag bounds used by ValidateTag; tags are stored upper-cased, so their uniqueness does
        /// not depend on letter case.
        /// </summary>
        public const int TagMin = 2;
        public const int TagMax = 4;

        #endregion

        #region Server state (saved per world)

        /// <summary>
        /// All guilds, searched linearly. GuildOf returns the first guild that lists a player, so
        /// every path that adds a member first checks that GuildOf is null.
        /// </summary>
        private static readonly List<Guild> Guilds = new List<Guild>();
        /// <summary>
        /// Holds both invitations and applications; IsApplication tells them apart, and TargetPid
        /// is always the player who would join.
        /// </summary>
        private static readonly List<Invite> Invites = new List<Invite>();
        /// <summary>
        /// Holds the UTC tick at which each cooldown ends. Save writes only entries still in the
        /// future, so expired ones disappear at the next save.
        /// </summary>
        private static readonly Dictionary<long, long> Cooldowns = new Dictionary<long, long>(); // playerId -> UTC ticks
        /// <summary>
        /// Id counters are saved with the state so ids are not handed out twice after a restart.
        /// </summary>
        private static long _nextGuildId = 1;
        private static long _nextInviteId = 1;

        /// <summary>
        /// Set once by EnsureLoaded per session; Save does nothing while it is false, and Unload
        /// clears it so the next session reloads from disk.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Marks changes that were not saved on the spot, such as pins, last-seen times and XP;
        /// Tick saves them in its slow block.
        /// </summary>
        private static bool _dirty;
        private static string _path;
        private static string _logPath;
        /// <summary>
        /// Counts Tick calls; at 30 the slow block runs and the counter restarts.
        /// </summary>
        private static int _slowTick;
        /// <summary>
        /// Counts Tick calls; every 10th call rebroadcasts the roster if XP changed since the last
        /// broadcast.
        /// </summary>
        private static int _xpTick;
        /// <summary>
        /// Set by AddXp, and reachable from other classes, so XP changes reach clients at most once
        /// per 10 Tick calls instead of once per award.
        /// </summary>
        internal static bool _xpDirty;

        #endregion

        #region Online tracking (memory only — never back to disk)

        /// <summary>
        /// Maps each online guild member to their peer uid. Only members are included, since Tick
        /// builds it from the member lists. It is sent in every roster.
        /// </summary>
        private static readonly Dictionary<long, long> Online = new Dictionary<long, long>(); // playerId -> peer uid
        /// <summary>
        /// Holds the realtimeSinceStartup of each player's last accepted stats report; RPC_Stats
        /// ignores reports that arrive within 20 seconds of it.
        /// </summary>
        private static readonly Dictionary<long, float> LastStats = new Dictionary<long, float>();
        /// <summary>
        /// Banner objects from the last scan, grouped by the guild id stamped on them;
        /// OtherBannerStands reads them to refuse a second banner.
        /// </summary>
        private static readonly Dictionary<long, List<ZDO>> LastBanners = new Dictionary<long, List<ZDO>>();

        // Buildings per guild, kept fresh by the world scan — so the limit can be checked
        // without waiting for the game to place the object.
        private static readonly Dictionary<long, Dictionary<string, int>> BuildingCounts =
            new Dictionary<long, Dictionary<string, int>>();

        // Tower positions per guild — watchtowers and stone towers enable intruder alerts.
        private static readonly Dictionary<long, List<Vector3>> TowerPositions = new Dictionary<long, List<Vector3>>();

        /// <summary>
        /// A building approved by RPC_RegisterBuilding but maybe not yet seen by the world scan.
        /// Ticks is the UTC time of approval and is compared with the start of the scan pass.
        /// </summary>
        private class Pending { public long Gid; public string Kind; public ZDOID Id; public long Ticks; }
        private static readonly List<Pending> PendingBuildings = new List<Pending>();
        /// <summary>
        /// Text form of the counts last broadcast. It is set to null when reservations drop, which
        /// forces the next comparison to differ and the roster to be sent.
        /// </summary>
        private static string _countsSignature = "";

        /// <summary>
        /// Keyed by "guildId:playerId". Each value is the realtimeSinceStartup of the last alert
        /// for that pair.
        /// </summary>
        private static readonly Dictionary<string, float> IntruderAlerts = new Dictionary<string, float>();
        private static int _intruderTick;

        /// <summary>
        /// Adds the scanned count to any matching reservations. For example, if the scan saw 2
        /// armories for guild 5 and one armory is pending, the result is 3.
        /// </summary>
        public static int BuildingCount(long gid, string kind)
        {
            var n = 0;
            if (BuildingCounts.TryGetValue(gid, out var map)) map.TryGetValue(kind, out n);
            // A building still scheduling / placing on client RPCs counts until the scan sees
            // it — otherwise spam placement would walk past the limit.
            foreach (var p in PendingBuildings)
                if (p.Gid == gid && p.Kind == kind) n++;
            return n;
        }

        /// <summary>
        /// The limit depends only on the guild's level, derived from its total XP.
        /// </summary>
        public static int BuildingLimit(Guild g, BuildingDef d) { return d.LimitAt(Progress.LevelOf(g.Xp)); }

        /// <summary>
        /// Called with the scan's objects grouped by prefab name, and rebuilds the counts and tower
        /// positions from scratch, so removed buildings drop out on the next pass.
        /// </summary>
        internal static void ProcessBuildings(Dictionary<string, List<ZDO>> byPrefab)
        {
            BuildingCounts.Clear();
            TowerPositions.Clear();
            foreach (var d in Buildings.Defs)
            {
                if (!byPrefab.TryGetValue(d.PrefabName, out var list)) continue;
                foreach (var zdo in list)
                {
                    // The owning guild id is stamped on the building object; 0 means no guild and
                    // the object is skipped.
                    var gid = zdo.GetLong("Guilds_Building", 0);
                    if (gid == 0) continue;
                    if (!BuildingCounts.TryGetValue(gid, out var map))
                        BuildingCounts[gid] = map = new Dictionary<string, int>();
                    map.TryGetValue(d.Id, out var c);
                    map[d.Id] = c + 1;
                    // Only these two building ids are recorded as towers; CheckIntruders skips
                    // guilds with none.
                    if (d.Id == "tower_stone" || d.Id == "watchtower")
                    {
                        if (!TowerPositions.TryGetValue(gid, out var towers))
                            TowerPositions[gid] = towers = new List<Vector3>();
                        towers.Add(zdo.GetPosition());
                    }
                }
            }
            // Once the pass has seen the building itself, the pending reservation is obsolete.
            if (PendingBuildings.RemoveAll(p => p.Ticks < WorldScan.PassStartedTicks) > 0) _countsSignature = null;
            // The signature joins guild id, kind and count for every entry; for example, guild 5
            // with 2 armories gives "5armory2;". The roster is broadcast only when it differs, so
            // a scan that finds nothing new sends nothing.
            var sig = new StringBuilder();
            foreach (var kv in BuildingCounts)
                foreach (var kv2 in kv.Value) sig.Append(kv.Key).Append(kv2.Key).Append(kv2.Value).Append(';');
            if (sig.ToString() != _countsSignature) { _countsSignature = sig.ToString(); BroadcastRoster(); }
        }

        /// <summary>
        /// Writes one id/count/limit triple per building definition, in Defs order. Counts include
        /// pending reservations, so clients see a slot as taken as soon as it is approved.
        /// </summary>
        private static void WriteBuildings(ZPackage pkg, Guild g)
        {
            pkg.Write(Buildings.Defs.Count);
            foreach (var d in Buildings.Defs)
            {
                pkg.Write(d.Id);
                pkg.Write(BuildingCount(g.Id, d.Id));
                pkg.Write(BuildingLimit(g, d));
            }
        }

        // A client reports a placed building; members with the building permission may
        // register one inside the guild's territory, up to the limit of the guild's level.
        public static void RPC_RegisterBuilding(long sender, ZPackage pkg)
        {
            // Every handler starts this way: clients ignore the call, and the state is loaded on
            // first use.
            if (!IsServer) return;
            EnsureLoaded();
            ZDOID zid;
            string kind;
            Vector3 pos;
            // A malformed package is dropped without reply.
            try { zid = pkg.ReadZDOID(); kind = pkg.ReadString(); pos = pkg.ReadVector3(); }
            catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var m = g?.Find(pid);
            var def = Buildings.Find(kind);
            string fail = null;
            // The checks run in order and the first failure wins. The limit failure carries the
            // limit after "|" as an argument for the client's text.
            if (g == null) fail = "s_not_member";
            else if (def == null) fail = "s_unknown_building";
            else if (!g.Can(m, Perm.Buildings)) fail = "s_no_perm";
            else if (!g.HasBanner) fail = "s_need_banner";
            else if (!InTerritory(g, pos)) fail = "s_building_outside";
            else if (BuildingCount(g.Id, kind) >= BuildingLimit(g, def))
                fail = "s_building_limit|" + BuildingLimit(g, def);
            if (fail != null)
            {
                // The refusal reuses the banner rejection RPC and includes the object id, so the
                // client knows which placed object was refused; "@" marks the text as a
                // localization key.
                var ack = new ZPackage(); ack.Write(zid); ack.Write("@" + fail);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Guilds_BannerRejected", ack);
                return;
            }
            // The reservation counts toward BuildingCount at once, so a second request sent before
            // the next scan is measured against the raised count.
            var pend = new Pending { Gid = g.Id, Kind = kind, Id = zid, Ticks = DateTime.UtcNow.Ticks };
            PendingBuildings.Add(pend);
            var ok = new ZPackage();
            ok.Write(zid);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Guilds_BuildingOk", ok);
            g.AddLog(LogKind.Building, name, "", "", 0, kind);
            // Only the log entry is persisted; reservations live in memory until a scan pass that
            // started after them clears them.
            Save();
            Audit(name, pid, "BUILD [" + g.Tag + "] " + kind + " at " + pos);
            GuildSystem(g, Perm.None, "g_building", name, "@b_" + kind);
            BroadcastRoster();
            PingMembers(g, 0);
        }

        #endregion

        #region Home settlement

        /// <summary>
        /// Gear slots are the base, plus the armory bonus if at least one armory stands, plus vault
        /// tier times the per-upgrade bonus. With a base of 20, a bonus of 10, and tier 2 at 5
        /// each, the result is 40. With no guild, only the base applies.
        /// </summary>
        public static int GearSlotsOf(Guild g)
        {
            if (g == null) return Plugin.GearSlots.Value;
            return Plugin.GearSlots.Value
                + (BuildingCount(g.Id, "armory") > 0 ? Plugin.ArmorySlots.Value : 0)
                + g.Tier("vault") * Plugin.VaultSlotsPerUpgrade.Value;
        }

        /// <summary>
        /// Same sum for materials, with the warehouse bonus instead of the armory; vault tiers
        /// raise both categories.
        /// </summary>
        public static int MaterialSlotsOf(Guild g)
        {
            if (g == null) return Plugin.VaultSlots.Value;
            return Plugin.VaultSlots.Value
                + (BuildingCount(g.Id, "warehouse") > 0 ? Plugin.WarehouseSlots.Value : 0)
                + g.Tier("vault") * Plugin.VaultSlotsPerUpgrade.Value;
        }

        /// <summary>
        /// Counts stacks (vault records), not items, because slots limit stacks.
        /// </summary>
        private static int CategoryCount(Guild g, bool gear)
        {
            var n = 0;
            foreach (var rec in g.Vault) if (VaultCat.IsGear(rec.Prefab) == gear) n++;
            return n;
        }

        /// <summary>
        /// Alerts are square checks around the banner, and only guilds with a banner and at least
        /// one tower are watched. Members of the guild never trigger alerts.
        /// </summary>
        private static void CheckIntruders()
        {
            // Runs every second tick; each intruder is reported at most once per 5 minutes.
            if (!Plugin.IntruderAlerts.Value || ++_intruderTick < 2) return;
            _intruderTick = 0;
            if (TowerPositions.Count == 0) return;
            // Built once per run so every guild is checked against the same peer list.
            var online = OnlinePlayers();
            var now = Time.realtimeSinceStartup;
            foreach (var g in Guilds)
            {
                if (!g.HasBanner || !TowerPositions.ContainsKey(g.Id)) continue;
                foreach (var o in online)
                {
                    var pid = o.Key;
                    var peer = o.Value.Key;
                    var name = o.Value.Value;
                    if (g.Find(pid) != null) continue;
                    if (!PositionOf(peer, out var pos)) continue;
                    // The alert area reaches 10 units beyond the territory edge. With a half side
                    // of 32, a player within 42 units on both x and z counts.
                    var half = HalfSide(g, 0) + 10f;
                    if (Mathf.Abs(pos.x - g.BannerPos.x) > half || Mathf.Abs(pos.z - g.BannerPos.z) > half) continue;
                    var key = g.Id + ":" + pid;
                    // Times are realtimeSinceStartup seconds, so 300 means five minutes; the pair
                    // is skipped until then.
                    if (IntruderAlerts.TryGetValue(key, out var last) && now - last < 300f) continue;
                    IntruderAlerts[key] = now;
                    // Online members get the intruder's name and rounded x/z; the intruder is told
                    // whose territory was entered.
                    GuildSystem(g, Perm.None, "g_intruder", name, Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z));
                    Result(peer, false, "s_entered_territory", "[" + g.Tag + "] " + g.Name);
                }
            }
        }

        #endregion

        #region Server — lifecycle

        /// <summary>
        /// False when no network instance exists, so every RPC handler does nothing on clients or
        /// outside a session.
        /// </summary>
        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        /// <summary>
        /// Runs its body once per session. All state is cleared before reading so data from a
        /// previous world cannot mix in.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded || !IsServer) return;
            _loaded = true;
            WorldScan.Reset();
            PendingBuildings.Clear();
            Guilds.Clear();
            Invites.Clear();
            Cooldowns.Clear();
            Online.Clear();
            _nextGuildId = 1;
            _nextInviteId = 1;

            // World names are made safe for file names, and an empty name falls back to "world".
            var world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) world = "world";
            foreach (var c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            var dir = Path.Combine(Paths.ConfigPath, "Guilds");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, world + ".dat");
            _logPath = Path.Combine(dir, world + ".log");
            // With no file the guild list stays empty; _loaded is already true, so the first Save
            // creates the file.
            if (!File.Exists(_path)) { Plugin.Log.LogInfo("No guilds yet for world " + world); return; }
            try
            {
                var pkg = new ZPackage(File.ReadAllBytes(_path));
                // The read order must match Save's write order exactly: version, counters, guilds,
                // invites, cooldowns.
                var v = pkg.ReadInt();
                _nextGuildId = pkg.ReadLong();
                _nextInviteId = pkg.ReadLong();
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) Guilds.Add(Guild.Read(pkg, v));
                n = pkg.ReadInt();
                for (int i = 0; i < n; i++) Invites.Add(Invite.Read(pkg));
                n = pkg.ReadInt();
                // Each cooldown is a player id followed by its expiry tick.
                for (int i = 0; i < n; i++) { var pid = pkg.ReadLong(); Cooldowns[pid] = pkg.ReadLong(); }
                Plugin.Log.LogInfo("Guilds loaded: " + Guilds.Count + " guilds, " + Invites.Count + " invitations.");
            }
            catch (Exception e)
            {
                // The unreadable file is copied under a timestamped name because the next Save
                // overwrites the original. Failure to copy is ignored.
                var broken = _path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Plugin.Log.LogError("Could not load " + _path + " — copy saved as " + broken + ". " + e);
                try { File.Copy(_path, broken, true); } catch { }
            }
        }

        /// <summary>
        /// Writes the whole state at once, so any change is persisted by one call. Failures are
        /// logged, not thrown.
        /// </summary>
        private static void Save()
        {
            if (!_loaded || string.IsNullOrEmpty(_path)) return;
            // The flag is cleared before writing, so a failed write is not retried until something
            // marks state dirty again.
            _dirty = false;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(SaveVersion);
                pkg.Write(_nextGuildId);
                pkg.Write(_nextInviteId);
                pkg.Write(Guilds.Count);
                foreach (var g in Guilds) g.Write(pkg);
                pkg.Write(Invites.Count);
                foreach (var i in Invites) i.Write(pkg);
                var now = DateTime.UtcNow.Ticks;
                var live = 0;
                // The count is written before the entries, and both loops use the same now value
                // with the same filter, so the count matches the entries that follow.
                foreach (var kv in Cooldowns) if (kv.Value > now) live++;
                pkg.Write(live);
                foreach (var kv in Cooldowns) if (kv.Value > now) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
                // The new file goes to a .tmp first. The old file is kept as .bak before the tmp
                // is copied over it, so an interrupted write leaves a readable copy.
                var tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, pkg.GetArray());
                if (File.Exists(_path)) File.Copy(_path, _path + ".bak", true);
                File.Copy(tmp, _path, true);
                File.Delete(tmp);
            }
            catch (Exception e) { Plugin.Log.LogError("Guilds save error: " + e); }
        }

        /// <summary>
        /// Appends one UTC-stamped line per action; write errors are swallowed so an action never
        /// fails because of its log.
        /// </summary>
        private static void Audit(string who, long pid, string what)
        {
            if (string.IsNullOrEmpty(_logPath)) return;
            try
            {
                File.AppendAllText(_logPath,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z | " + who + " (" + pid + ") | " + what
                    + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Saves before clearing and marks the state unloaded. Pending buildings and the scan are
        /// reset by the next EnsureLoaded.
        /// </summary>
        public static void Unload()
        {
            if (_loaded) Save();
            _loaded = false;
            Guilds.Clear();
            Invites.Clear();
            Cooldowns.Clear();
            Online.Clear();
            Progression.Reset();
        }

        #endregion

        #region Lookups

        /// <summary>
        /// Returns the first guild whose member list has the player, or null.
        /// </summary>
        public static Guild GuildOf(long pid)
        {
            foreach (var g in Guilds) if (g.Find(pid) != null) return g;
            return null;
        }

        private static Guild FindGuild(long id)
        {
            foreach (var g in Guilds) if (g.Id == id) return g;
            return null;
        }

        private static Guild FindGuildByTag(string tag)
        {
            // Tags compare without case.
            foreach (var g in Guilds) if (string.Equals(g.Tag, tag, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        private static Invite FindInvite(long id)
        {
            foreach (var i in Invites) if (i.Id == id) return i;
            return null;
        }

        /// <summary>
        /// Maps an RPC sender to a player id and name. The host's own session is the local player;
        /// any other peer is read from its character object, falling back to the peer's player id.
        /// A result of 0 counts as unresolved, and handlers then stop.
        /// </summary>
        private static bool Resolve(long sender, out long pid, out string name)
        {
            pid = 0; name = "";
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                pid = Player.m_localPlayer.GetPlayerID();
                name = Player.m_localPlayer.GetPlayerName();
                return pid != 0;
            }
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null) pid = zdo.GetLong(ZDOVars.s_playerID, 0);
            if (pid == 0) pid = peer.m_playerID;
            name = peer.m_playerName ?? "";
            return pid != 0;
        }

        // Online players with their characters: pid -> (peer, display name).
        private static Dictionary<long, KeyValuePair<long, string>> OnlinePlayers()
        {
            // The host is added first under the session id. Peers without a character are skipped.
            // Because the map is keyed by player id, a later peer with the same id replaces the
            // earlier one.
            var all = new Dictionary<long, KeyValuePair<long, string>>();
            if (Player.m_localPlayer != null)
                all[Player.m_localPlayer.GetPlayerID()] =
                    new KeyValuePair<long, string>(ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerName());
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_characterID.IsNone()) continue;
                long id = 0;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null) id = zdo.GetLong(ZDOVars.s_playerID, 0);
                if (id == 0) id = peer.m_playerID;
                if (id == 0) continue;
                all[id] = new KeyValuePair<long, string>(peer.m_uid, peer.m_playerName ?? "");
            }
            return all;
        }

        /// <summary>
        /// Builds the full online map on each call. It returns 0 when the player is offline, and
        /// the senders below treat 0 as "send nothing".
        /// </summary>
        private static long FindPeerOf(long pid)
        {
            return OnlinePlayers().TryGetValue(pid, out var kv) ? kv.Key : 0L;
        }

        /// <summary>
        /// The host's own session is checked with the local admin-or-host test, and peers against
        /// the admin list by socket host name. Any exception counts as not admin.
        /// </summary>
        private static bool IsAdminSender(long sender)
        {
            try
            {
                if (sender == ZDOMan.GetSessionID()) return ZNet.instance.LocalPlayerIsAdminOrHost();
                var peer = ZNet.instance.GetPeer(sender);
                return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch { return false; }
        }

        #endregion

        #region Senders

        // args are strings — the client localizes them; command-prefixed text passes through.
        private static void Result(long target, bool ok, string key, params object[] args)
        {
            // Layout: ok flag, key, argument count, then each argument as a string, with null sent
            // as empty.
            if (target == 0) return;
            var pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (var a in args) pkg.Write(a == null ? "" : a.ToString());
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Guilds_Result", pkg);
        }

        /// <summary>
        /// After the result it sends Guilds_Changed so the player's client refreshes; offline
        /// players get nothing.
        /// </summary>
        private static void Notify(long pid, bool ok, string key, params object[] args)
        {
            var peer = FindPeerOf(pid);
            if (peer == 0) return;
            Result(peer, ok, key, args);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Guilds_Changed");
        }

        // Guild system line for every member who may see the guild chat.
        private static void GuildSystem(Guild g, Perm needed, string key, params object[] args)
        {
            // The online map is built once and shared for all members.
            var online = OnlinePlayers();
            foreach (var m in g.Members)
            {
                if (needed != Perm.None && !g.Can(m, needed)) continue;
                if (!online.TryGetValue(m.Pid, out var kv)) continue;
                var pkg = new ZPackage();
                // The leading 1 marks a system line. RPC_Chat sends 0 with a sender name and rank,
                // whereas system lines leave both empty and carry a key with arguments.
                pkg.Write(1);
                pkg.Write(g.Tag); pkg.Write(g.Color); pkg.Write(""); pkg.Write("");
                pkg.Write(key);
                pkg.Write(args.Length);
                foreach (var a in args) pkg.Write(a == null ? "" : a.ToString());
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, "Guilds_ChatMsg", pkg);
            }
        }

        /// <summary>
        /// Sends Guilds_Changed to every online member except the given peer, usually the sender,
        /// who gets SendData instead. Passing 0 pings everyone online.
        /// </summary>
        private static void PingMembers(Guild g, long except)
        {
            if (g == null) return;
            var online = OnlinePlayers();
            foreach (var m in g.Members)
                if (online.TryGetValue(m.Pid, out var kv) && kv.Key != except)
                    ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, "Guilds_Changed");
        }

        /// <summary>
        /// Sends coins and item records to a client with Guilds_Deliver; it is used both for
        /// refunds and for withdrawals. A null list is sent as zero items.
        /// </summary>
        private static void SendBack(long target, long coins, List<ItemRecord> items)
        {
            if (target == 0) return;
            var pkg = new ZPackage();
            pkg.Write(coins);
            pkg.Write(items != null ? items.Count : 0);
            if (items != null) foreach (var r in items) r.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Guilds_Deliver", pkg);
        }

        /// <summary>
        /// Wraps a single item in a list; a null item sends only coins. Callers cast null to
        /// ItemRecord to pick this overload.
        /// </summary>
        private static void SendBack(long target, long coins, ItemRecord item)
        {
            List<ItemRecord> l = null;
            if (item != null) { l = new List<ItemRecord>(); l.Add(item); }
            SendBack(target, coins, l);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Remaining cooldown in ticks, never negative; 0 when none was set or it has run out.
        /// </summary>
        private static long CooldownLeft(long pid)
        {
            return Cooldowns.TryGetValue(pid, out var until) ? Math.Max(0, until - DateTime.UtcNow.Ticks) : 0L;
        }

        /// <summary>
        /// A configured length of 0 or less turns cooldowns off entirely.
        /// </summary>
        private static void StartCooldown(long pid)
        {
            if (Plugin.RejoinCooldownHours.Value <= 0) return;
            Cooldowns[pid] = DateTime.UtcNow.Ticks + TimeSpan.FromHours(Plugin.RejoinCooldownHours.Value).Ticks;
        }

        /// <summary>
        /// Shows hours and minutes from one hour up, otherwise minutes with at least 1. For
        /// example, 2h30m left gives "2h 30m", and 20 seconds gives "1m".
        /// </summary>
        private static string CooldownText(long pid)
        {
            var t = TimeSpan.FromTicks(CooldownLeft(pid));
            return t.TotalHours >= 1 ? ((int)t.TotalHours + "h " + t.Minutes + "m") : Math.Max(1, (int)t.TotalMinutes) + "m";
        }

        /// <summary>
        /// Removes both invitations and applications aimed at the player.
        /// </summary>
        private static void RemoveInvitesOf(long pid) { Invites.RemoveAll(i => i.TargetPid == pid); }

        public static string CleanText(string s, int max, bool newlines)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                if (ch == '<' || ch == '>') continue;
                if (ch == '\n') { if (newlines) sb.Append(ch); else sb.Append(' '); continue; }
                if (!char.IsControl(ch)) sb.Append(ch);
            }
            var res = sb.ToString().Trim().TrimStart('@');
            return res.Length <= max ? res : res.Substring(0, max);
        }

        // Guild name: letters, digits, space, hyphen, apostrophe, full stop.
        public static string ValidateName(string name)
        {
            // Returns null when valid, otherwise an "@key|args" string that handlers pass straight
            // to the client.
            if (name == null || name.Length < NameMin || name.Length > NameMax)
                return "@s_name_length|" + NameMin + "|" + NameMax;
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '\'' && c != '.')
                    return "@s_name_chars";
            // A double space counts as a bad character, so names cannot hide runs of spaces.
            if (name.Contains("  ")) return "@s_name_chars";
            return null;
        }

        // Tag: letters and digits only — it is the callsign that appears in all lists.
        public static string ValidateTag(string tag)
        {
            // Tags accept only letters or digits of the allowed length; the result follows the
            // same null-or-key form as ValidateName.
            if (tag == null || tag.Length < TagMin || tag.Length > TagMax)
                return "@s_tag_length|" + TagMin + "|" + TagMax;
            foreach (var c in tag) if (!char.IsLetterOrDigit(c)) return "@s_tag_chars";
            return null;
        }

        /// <summary>
        /// The emblem must appear in the comma-separated config list, matched exactly and with
        /// case, and must resolve to a real item prefab.
        /// </summary>
        public static bool EmblemAllowed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (var p in Plugin.Emblems.Value.Split(','))
                if (p.Trim() == prefab) return ItemRecord.PrefabDrop(prefab) != null;
            return false;
        }

        /// <summary>
        /// Builds the roster every client receives. Each guild's public data comes first, then all
        /// members as one flat list, then online pairs, then server flags. The client must read the
        /// fields in this order.
        /// </summary>
        private static ZPackage BuildRoster()
        {
            var p = new ZPackage();
            p.Write(Guilds.Count);
            foreach (var g in Guilds)
            {
                var leader = g.Leader;
                p.Write(g.Id); p.Write(g.Name); p.Write(g.Tag); p.Write(g.Color); p.Write(g.Emblem);
                p.Write(leader != null ? leader.Name : "");
                p.Write(g.Description);
                p.Write(g.CreatedTicks);
                p.Write(g.Ranks.Count);
                foreach (var r in g.Ranks) { p.Write(r.Name); p.Write((int)r.Perms); }
                // Writes the level, then the XP gained within that level and the XP size of the
                // level band.
                p.Write(Progress.LevelOf(g.Xp, out var xpInto, out var xpBand));
                p.Write(xpInto);
                p.Write(xpBand);
                p.Write(g.HasBanner);
                p.Write(g.BannerPos);
                p.Write(HalfSide(g, 0));
                p.Write(g.Upgrades.Count);
                foreach (var kv in g.Upgrades) { p.Write(kv.Key); p.Write(kv.Value); }
                WriteBuildings(p, g);
                WriteDiplomacy(p, g);
            }
            var members = 0;
            foreach (var g in Guilds) members += g.Members.Count;
            p.Write(members);
            foreach (var g in Guilds)
                foreach (var m in g.Members) { p.Write(m.Pid); p.Write(g.Id); p.Write(m.Rank); p.Write(m.Name); }
            p.Write(Online.Count);
            // Each online pair is written as peer uid first, then player id.
            foreach (var kv in Online) { p.Write(kv.Value); p.Write(kv.Key); }
            p.Write(Plugin.GuildWards.Value);
            p.Write(Plugin.GuildChat.Value);
            p.Write(Plugin.AllowApplications.Value);
            p.Write(Plugin.Emblems.Value);
            p.Write(Plugin.TerritoryClaim.Value);
            p.Write(Plugin.ShareMemberPositions.Value);
            // Pins count as enabled whenever the per-guild pin limit is above 0.
            p.Write(Plugin.MaxGuildPins.Value > 0);
            p.Write(Plugin.TerritoryBaseSize.Value);
            p.Write(Plugin.TerritorySizePerUpgrade.Value);
            p.Write(Plugin.TerritoryGap.Value);
            p.Write(Plugin.TerritoryBarrier.Value);
            p.Write(Plugin.AlliesCanEnter.Value);
            p.Write(Plugin.TerritoryLevelling.Value);
            return p;
        }

        /// <summary>
        /// Sends the roster to all peers; it does nothing before the routed RPC system exists.
        /// </summary>
        private static void BroadcastRoster()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Guilds_Roster", BuildRoster());
        }

        #endregion

        #region RPC — roster and data

        /// <summary>
        /// Sends the roster to one client; pins go only to guild members.
        /// </summary>
        public static void RPC_RequestRoster(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Guilds_Roster", BuildRoster());
            // Pins follow the roster, so they cannot reach a client before it knows the roster.
            if (Resolve(sender, out var pid, out _))
            {
                var g = GuildOf(pid);
                if (g != null) SendPins(g, sender);
            }
        }

        /// <summary>
        /// Sends the player's personal data; an unresolved sender gets nothing.
        /// </summary>
        public static void RPC_RequestData(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out _)) return;
            SendData(sender, pid);
        }

        /// <summary>
        /// Builds one player's view: server limits and balances, their own invitations and
        /// applications, and, if they belong to a guild, the full guild detail. The client must
        /// read the fields in this order.
        /// </summary>
        private static void SendData(long target, long pid)
        {
            if (target == 0) return;
            var p = new ZPackage();
            p.Write(pid);
            var myGuild = GuildOf(pid);
            p.Write(Plugin.CreateCost.Value);
            p.Write(MaxMembersOf(myGuild));
            p.Write(Plugin.MaxRanks.Value);
            p.Write(MaterialSlotsOf(myGuild));
            p.Write(GearSlotsOf(myGuild));
            p.Write(Plugin.InviteExpireHours.Value);
            // Includes the server's current UTC ticks next to the tick-stamped invites and
            // cooldowns.
            p.Write(DateTime.UtcNow.Ticks);
            p.Write(Market.Available);
            p.Write(Market.Available ? Market.Balance(pid) : 0L);
            // The admin flag is computed for the receiving peer, not the player id.
            p.Write(IsAdminSender(target));
            p.Write(CooldownLeft(pid));
            // Invitations addressed to this player, followed by applications this player made;
            // applications also carry the applicant as TargetPid.
            var mine = Invites.FindAll(i => !i.IsApplication && i.TargetPid == pid);
            p.Write(mine.Count);
            foreach (var i in mine) i.Write(p);
            var apps = Invites.FindAll(i => i.IsApplication && i.TargetPid == pid);
            p.Write(apps.Count);
            foreach (var i in apps) i.Write(p);

            var g = GuildOf(pid);
            p.Write(g != null);
            if (g != null)
            {
                var me = g.Find(pid);
                // Daily withdrawal counters are rolled over before they are written, so clients
                // never see yesterday's total.
                ResetDay(me);
                p.Write(g.Id);
                p.Write(g.Motd);
                p.Write(g.Coins);
                p.Write(g.Members.Count);
                foreach (var m in g.Members) { ResetDay(m); m.Write(p); p.Write(Online.ContainsKey(m.Pid)); }
                p.Write(g.Ranks.Count);
                foreach (var r in g.Ranks) r.Write(p);
                p.Write(g.Vault.Count);
                foreach (var it in g.Vault) it.Write(p);
                // The log is written as an empty list without ViewLog, which keeps the reader
                // aligned.
                var viewLog = g.Can(me, Perm.ViewLog);
                p.Write(viewLog ? g.Log.Count : 0);
                if (viewLog) foreach (var e in g.Log) e.Write(p);
                // Every pending invitation and application of the guild, for members who manage
                // them.
                var guildInvites = Invites.FindAll(i => i.GuildId == g.Id);
                p.Write(guildInvites.Count);
                foreach (var i in guildInvites) i.Write(p);
                p.Write(g.Keys.Count);
                WriteProgress(p, g);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Guilds_Data", p);
        }

        /// <summary>
        /// The day number counts whole UTC days since the tick epoch, so the limit resets at UTC
        /// midnight. A member whose stored day differs starts again at 0.
        /// </summary>
        private static void ResetDay(Member m)
        {
            if (m == null) return;
            var day = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay);
            if (m.WithdrawDay != day) { m.WithdrawDay = day; m.WithdrawnToday = 0; }
        }

        #endregion

        #region RPC — guilds

        /// <summary>
        /// The client has already taken the offered coins from its inventory, so every failure path
        /// refunds them with SendBack.
        /// </summary>
        public static void RPC_Create(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            string gname, tag, color, emblem;
            int coins;
            try
            {
                gname = pkg.ReadString(); tag = pkg.ReadString(); color = pkg.ReadString();
                emblem = pkg.ReadString(); coins = pkg.ReadInt();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Corrupted create packet from " + sender + ": " + e.Message); return; }
            // Negative coin counts are treated as 0, so the refund and price split never go below
            // zero.
            if (coins < 0) coins = 0;
            // Coins already taken from the inventory go back when resolution fails.
            if (!Resolve(sender, out var pid, out var name)) { SendBack(sender, coins, (ItemRecord)null); Result(sender, false, "s_unresolved"); return; }

            // Both values are cleaned before validation; the tag is upper-cased so tag uniqueness
            // ignores case.
            gname = CleanText(gname, NameMax, false);
            tag = CleanText(tag, TagMax, false).ToUpperInvariant();
            var price = Plugin.CreateCost.Value;
            var stored = Market.Available ? Market.Balance(pid) : 0L;
            string fail = null;
            // The checks run in order. The `(fail = Validate...) != null` branches with empty
            // bodies store the validator's message and stop the chain.
            if (GuildOf(pid) != null) fail = "@s_already_member";
            else if (CooldownLeft(pid) > 0) fail = "@s_cooldown|" + CooldownText(pid);
            else if ((fail = ValidateName(gname)) != null) { }
            else if ((fail = ValidateTag(tag)) != null) { }
            else if (Guilds.Exists(x => string.Equals(x.Name, gname, StringComparison.OrdinalIgnoreCase))) fail = "@s_name_taken";
            else if (FindGuildByTag(tag) != null) fail = "@s_tag_taken";
            else if (!Palette.IsValid(color)) fail = "@s_bad_color";
            else if (!EmblemAllowed(emblem)) fail = "@s_bad_emblem";
            else if (coins + stored < price) fail = "@s_no_funds|" + price;
            if (fail != null) { SendBack(sender, coins, (ItemRecord)null); Result(sender, false, "s_create_failed", fail); SendData(sender, pid); return; }

            // Inventory coins pay first and the bank covers the rest. With a price of 1000, 300
            // coins and a bank of 5000, 300 come from inventory and 700 from the bank. With 1500
            // coins, 1000 are used and 500 go back.
            var fromInventory = (int)Math.Min(coins, price);
            var fromBank = price - fromInventory;
            // The debit can still fail even after the balance check, so the whole inventory amount
            // is refunded.
            if (fromBank > 0 && !Market.TryDebit(pid, name, fromBank, "[" + tag + "] " + gname))
            {
                SendBack(sender, coins, (ItemRecord)null);
                Result(sender, false, "s_create_failed", "@s_no_funds|" + price);
                SendData(sender, pid);
                return;
            }
            if (coins > fromInventory) SendBack(sender, coins - fromInventory, (ItemRecord)null);

            // Rank 0 is the leader, and the default ranks decide which indices exist below it.
            var g = new Guild { Id = _nextGuildId++, Name = gname, Tag = tag, Color = color, Emblem = emblem, CreatedTicks = DateTime.UtcNow.Ticks };
            g.Ranks = Guild.DefaultRanks();
            var leader = new Member { Pid = pid, Name = name, Rank = 0, JoinedTicks = g.CreatedTicks, LastSeenTicks = g.CreatedTicks };
            g.Members.Add(leader);
            g.AddLog(LogKind.Created, name, "", "", price, gname);
            Guilds.Add(g);
            // Pending invitations to the new leader are dropped. Online is set now so the roster
            // shows them online without waiting for Tick.
            RemoveInvitesOf(pid);
            Online[pid] = sender;
            Save();
            Audit(name, pid, "CREATE guild #" + g.Id + " [" + tag + "] " + gname
                + " cost " + price + " (bank " + fromBank + ", inventory " + fromInventory + ")");
            Result(sender, true, "s_created", gname, tag);
            BroadcastRoster();
            SendData(sender, pid);
        }

        /// <summary>
        /// The target is matched by display name among online players, ignoring case; if several
        /// share a name, the last one found wins.
        /// </summary>
        public static void RPC_Invite(long sender, string targetName)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var m = g?.Find(pid);
            string fail = null;
            long targetPid = 0;
            var targetShown = "";
            targetName = (targetName ?? "").Trim();
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(m, Perm.Invite)) fail = "@s_no_perm";
            else if (g.Members.Count >= MaxMembersOf(g)) fail = "@s_guild_full|" + MaxMembersOf(g);
            else
            {
                foreach (var o in OnlinePlayers())
                    if (string.Equals(o.Value.Value, targetName, StringComparison.OrdinalIgnoreCase))
                    { targetPid = o.Key; targetShown = o.Value.Value; }
                if (targetPid == 0) fail = "@s_player_not_online|" + targetName;
                else if (targetPid == pid) fail = "@s_invite_self";
                else if (GuildOf(targetPid) != null) fail = "@s_player_in_guild|" + targetShown;
                else if (Invites.Exists(i => i.GuildId == g.Id && i.TargetPid == targetPid)) fail = "@s_already_invited|" + targetShown;
            }
            // "s_raw" tells the client to show the fail string itself, which is already a key with
            // arguments.
            if (fail != null) { Result(sender, false, "s_raw", fail); return; }

            var inv = new Invite { Id = _nextInviteId++, GuildId = g.Id, TargetPid = targetPid,
                TargetName = targetShown, ActorPid = pid, ActorName = name, Ticks = DateTime.UtcNow.Ticks };
            Invites.Add(inv);
            g.AddLog(LogKind.Invited, name, targetShown, "", 0, "");
            Save();
            Audit(name, pid, "INVITE " + targetShown + " (" + targetPid + ") to [" + g.Tag + "]");
            Result(sender, true, "s_invite_sent", targetShown);
            // The invited player's message includes the configured hotkey as text.
            Notify(targetPid, true, "s_invited_you", name, g.Name, g.Tag, Plugin.Hotkey.Value.ToString());
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        // Applications are the flip side of invites.
        public static void RPC_Apply(long sender, long guildId)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = FindGuild(guildId);
            string fail = null;
            if (!Plugin.AllowApplications.Value) fail = "@s_applications_off";
            else if (g == null) fail = "@s_guild_gone";
            else if (GuildOf(pid) != null) fail = "@s_already_member";
            else if (CooldownLeft(pid) > 0) fail = "@s_cooldown|" + CooldownText(pid);
            else if (g.Members.Count >= MaxMembersOf(g)) fail = "@s_guild_full|" + MaxMembersOf(g);
            else if (Invites.Exists(i => i.GuildId == g.Id && i.TargetPid == pid)) fail = "@s_already_applied";
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }

            // An application is an Invite in which the applicant is both the target and the actor,
            // marked with IsApplication.
            var inv = new Invite { Id = _nextInviteId++, GuildId = g.Id, TargetPid = pid, TargetName = name,
                ActorPid = pid, ActorName = name, Ticks = DateTime.UtcNow.Ticks, IsApplication = true };
            Invites.Add(inv);
            g.AddLog(LogKind.Applied, name, "", "", 0, "");
            Save();
            Audit(name, pid, "APPLY to [" + g.Tag + "]");
            Result(sender, true, "s_applied", g.Name);
            SendData(sender, pid);
            // Only members who may invite hear about the application, since only they can accept
            // it.
            GuildSystem(g, Perm.Invite, "g_applied", name);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Handles accept and decline for both invitations and applications of one invite id.
        /// </summary>
        public static void RPC_Respond(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            long invId; bool accept;
            try { invId = pkg.ReadLong(); accept = pkg.ReadBool(); } catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var inv = FindInvite(invId);
            var g = inv != null ? FindGuild(inv.GuildId) : null;
            // An invite to a guild that no longer exists is removed while answering.
            if (inv == null || g == null)
            {
                if (inv != null) Invites.Remove(inv);
                Result(sender, false, "s_invite_gone"); SendData(sender, pid); return;
            }
            var isTarget = inv.TargetPid == pid;
            var sm = g.Find(pid);
            var hasPerm = sm != null && g.Can(sm, Perm.Invite);
            // Only the invited player can accept an invitation, and only a member with Invite
            // permission can accept an application. Either side may decline or withdraw.
            var authorized = inv.IsApplication ? hasPerm : isTarget;
            var allowed = isTarget || hasPerm; // the person or someone who may invite can call it off
            if (accept ? !authorized : !allowed) { Result(sender, false, "s_no_perm"); SendData(sender, pid); return; }
            if (!accept)
            {
                Invites.Remove(inv);
                g.AddLog(LogKind.Declined, name, inv.TargetName, "", inv.IsApplication ? 1 : 0, "");
                Save();
                Audit(name, pid, "DECLINE " + (inv.IsApplication ? "application" : "invitation") + " #" + inv.Id
                    + " " + inv.TargetName + " / [" + g.Tag + "]");
                Result(sender, true, "s_declined");
                // When someone other than the target declined, the target is told whether their
                // application was refused or their invitation withdrawn.
                if (!isTarget) Notify(inv.TargetPid, false, inv.IsApplication ? "s_application_declined" : "s_invite_withdrawn", g.Name);
                SendData(sender, pid);
                PingMembers(g, sender);
                return;
            }
            string fail = null;
            // Membership, cooldown and space are checked again at accept time because they may
            // have changed since the invite was made; a failed accept also removes the invite.
            if (GuildOf(inv.TargetPid) != null) fail = "@s_player_in_guild|" + inv.TargetName;
            else if (CooldownLeft(inv.TargetPid) > 0) fail = "@s_cooldown|" + CooldownText(inv.TargetPid);
            else if (g.Members.Count >= MaxMembersOf(g)) fail = "@s_guild_full|" + MaxMembersOf(g);
            if (fail != null)
            {
                Invites.Remove(inv);
                Save();
                Result(sender, false, "s_raw", fail);
                SendData(sender, pid);
                return;
            }
            // New members always get the lowest rank, which is the last index.
            var member = new Member { Pid = inv.TargetPid, Name = inv.TargetName, Rank = g.Ranks.Count - 1 };
            member.JoinedTicks = DateTime.UtcNow.Ticks; member.LastSeenTicks = member.JoinedTicks;
            g.Members.Add(member);
            // Joining drops every other invitation and application of that player.
            RemoveInvitesOf(member.Pid);
            var peer = FindPeerOf(member.Pid);
            // The member is marked online at once if connected. SendPins with peer 0 sends
            // nothing.
            if (peer != 0) Online[member.Pid] = peer;
            g.AddLog(LogKind.Joined, member.Name, inv.IsApplication ? name : inv.ActorName, "", 0, "");
            Save();
            Audit(name, pid, "JOIN " + member.Name + " (" + member.Pid + ") -> [" + g.Tag + "] via "
                + (inv.IsApplication ? "application accepted by " + name : "invitation from " + inv.ActorName));
            BroadcastRoster();
            SendPins(g, peer);
            GuildSystem(g, Perm.None, "g_joined", member.Name);
            if (isTarget) Result(sender, true, "s_joined", g.Name);
            else { Result(sender, true, "s_accepted", member.Name); Notify(member.Pid, true, "s_application_accepted", g.Name); }
            SendData(sender, pid);
            PingMembers(g, sender);
            // The progression hook runs last, after the member is saved and announced.
            Progression.OnJoined(g, member);
        }

        /// <summary>
        /// A leader can leave only as the last member, which disbands the guild. DisbandGuild hands
        /// any vault contents to the leader, so the vault-empty rule of RPC_Disband does not apply.
        /// </summary>
        public static void RPC_Leave(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            if (g == null) { Result(sender, false, "s_not_member"); return; }
            var m = g.Find(pid);
            if (m.Rank == 0)
            {
                if (g.Members.Count > 1) { Result(sender, false, "s_leader_transfer_first"); return; }
                DisbandGuild(g, sender, pid, name, false);
                return;
            }
            g.Members.Remove(m);
            Online.Remove(pid);
            // Leaving starts the rejoin cooldown.
            StartCooldown(pid);
            g.AddLog(LogKind.Left, name, "", "", 0, "");
            Save();
            Audit(name, pid, "LEAVE [" + g.Tag + "]");
            Result(sender, true, "s_left", g.Name);
            BroadcastRoster();
            GuildSystem(g, Perm.None, "g_left", name);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Lower rank numbers outrank higher ones. The target must have a strictly higher number,
        /// so rank 1 can kick rank 2 but not rank 1 or 0, and nobody can kick themselves. The
        /// kicked player gets the rejoin cooldown.
        /// </summary>
        public static void RPC_Kick(long sender, long targetPid)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var m = g?.Find(pid);
            var t = g?.Find(targetPid);
            if (g == null || t == null || !g.Can(m, Perm.Kick) || t.Rank <= m.Rank) { Result(sender, false, "s_no_perm"); SendData(sender, pid); return; }
            g.Members.Remove(t);
            Online.Remove(t.Pid);
            StartCooldown(t.Pid);
            g.AddLog(LogKind.Kicked, name, t.Name, "", 0, "");
            Save();
            Audit(name, pid, "KICK " + t.Name + " (" + t.Pid + ") from [" + g.Tag + "]");
            Result(sender, true, "s_kicked", t.Name);
            Notify(t.Pid, false, "s_you_were_kicked", g.Name, name);
            BroadcastRoster();
            GuildSystem(g, Perm.None, "g_kicked", t.Name, name);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// The actor needs Promote. Both the target's current rank and the new rank must be below
        /// the actor's, and rank 0 is never given here. For example, an actor at rank 1 can move a
        /// rank-3 member to 2, but not to 1.
        /// </summary>
        public static void RPC_SetRank(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            long targetPid; int newRank;
            try { targetPid = pkg.ReadLong(); newRank = pkg.ReadInt(); } catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var actor = g?.Find(pid);
            var target = g?.Find(targetPid);
            if (g == null || target == null || !g.Can(actor, Perm.Promote) || target.Rank <= actor.Rank
                || newRank <= actor.Rank || newRank < 1 || newRank >= g.Ranks.Count || newRank == target.Rank)
            { Result(sender, false, "s_no_perm"); SendData(sender, pid); return; }
            // A smaller index means a higher rank, so moving toward 0 is a promotion.
            var promote = newRank < target.Rank;
            target.Rank = newRank;
            var rankName = g.Ranks[newRank].Name;
            g.AddLog(promote ? LogKind.Promoted : LogKind.Demoted, name, target.Name, "", 0, rankName);
            Save();
            Audit(name, pid, (promote ? "PROMOTE " : "DEMOTE ") + target.Name + " -> " + rankName + " in [" + g.Tag + "]");
            Result(sender, true, promote ? "s_promoted" : "s_demoted", target.Name, rankName);
            Notify(target.Pid, promote, promote ? "s_you_promoted" : "s_you_demoted", rankName, name);
            BroadcastRoster();
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Only the leader can transfer, and only to another member. The old leader drops to rank
        /// 1.
        /// </summary>
        public static void RPC_TransferLeader(long sender, long targetPid)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            var target = g?.Find(targetPid);
            if (g == null || target == null || me.Rank != 0 || target == me) { Result(sender, false, "s_no_perm"); SendData(sender, pid); return; }
            target.Rank = 0;
            me.Rank = 1;
            g.AddLog(LogKind.Leader, name, target.Name, "", 0, "");
            Save();
            Audit(name, pid, "LEADER [" + g.Tag + "] -> " + target.Name + " (" + target.Pid + ")");
            Result(sender, true, "s_leader_transferred", target.Name);
            Notify(target.Pid, true, "s_you_are_leader", g.Name);
            BroadcastRoster();
            GuildSystem(g, Perm.None, "g_leader", target.Name);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// A leader may disband only with an empty vault and treasury; the leave and admin paths
        /// hand contents back instead.
        /// </summary>
        public static void RPC_Disband(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var m = g?.Find(pid);
            if (g == null || m.Rank != 0) { Result(sender, false, "s_no_perm"); return; }
            if (g.Vault.Count > 0 || g.Coins > 0) { Result(sender, false, "s_vault_not_empty"); return; }
            DisbandGuild(g, sender, pid, name, false);
        }

        /// <summary>
        /// Removes a guild and everything that points to it. The admin flag changes the audit text
        /// and suppresses member notices.
        /// </summary>
        private static void DisbandGuild(Guild g, long sender, long pid, string name, bool admin)
        {
            // Leftover vault contents go back instead of vanishing.
            if (g.Vault.Count > 0 || g.Coins > 0)
            {
                // A copy of the vault list goes to the sender; for admin commands that is the
                // admin's peer.
                SendBack(sender, g.Coins, new List<ItemRecord>(g.Vault));
                Audit(name, pid, "DISBAND handed over vault of [" + g.Tag + "]: " + g.Coins + " coins, " + g.Vault.Count + " stacks");
            }
            // Member ids are collected before removal, and the announcement goes out while the
            // guild still exists so GuildSystem can reach its members.
            var others = new List<long>();
            foreach (var m in g.Members) others.Add(m.Pid);
            GuildSystem(g, Perm.None, "g_disbanded", name);
            Guilds.Remove(g);
            // Relations, proposals and relation dates that other guilds hold toward this guild are
            // cleared.
            ForgetGuildRelations(g.Id);
            Invites.RemoveAll(i => i.GuildId == g.Id);
            foreach (var o in others)
            {
                Online.Remove(o);
                // The acting player is not sent a notice, since they receive the result message.
                if (o != pid && !admin) Notify(o, false, "s_guild_disbanded", g.Name);
            }
            Save();
            Audit(name, pid, (admin ? "ADMIN " : "") + "DISBAND guild #" + g.Id + " [" + g.Tag + "] " + g.Name);
            Result(sender, true, "s_disbanded", g.Name);
            BroadcastRoster();
            SendData(sender, pid);
        }

        /// <summary>
        /// The client sends every field on each call; unchanged values simply pass through the
        /// checks.
        /// </summary>
        public static void RPC_EditInfo(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            string motd, desc, color, emblem, gname, tag;
            try
            {
                motd = pkg.ReadString(); desc = pkg.ReadString(); color = pkg.ReadString();
                emblem = pkg.ReadString(); gname = pkg.ReadString(); tag = pkg.ReadString();
            }
            catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            if (g == null || !g.Can(me, Perm.EditInfo)) { Result(sender, false, "s_no_perm"); return; }
            motd = CleanText(motd, MaxMotd, false);
            desc = CleanText(desc, MaxDescription, true);
            gname = CleanText(gname, NameMax, false);
            tag = CleanText(tag, TagMax, false).ToUpperInvariant();
            string fail = null;
            // A name or tag change is a rename, which only the leader may make; every other field
            // needs only EditInfo.
            var identityChanged = gname != g.Name || tag != g.Tag;
            if (!Palette.IsValid(color)) fail = "@s_bad_color";
            else if (emblem != g.Emblem && !EmblemAllowed(emblem)) fail = "@s_bad_emblem";
            else if (identityChanged && me.Rank != 0) fail = "@s_leader_only";
            else if (identityChanged && (fail = ValidateName(gname)) != null) { }
            else if (identityChanged && (fail = ValidateTag(tag)) != null) { }
            else if (identityChanged && Guilds.Exists(x => x != g && string.Equals(x.Name, gname, StringComparison.OrdinalIgnoreCase))) fail = "@s_name_taken";
            else if (identityChanged && Guilds.Exists(x => x != g && string.Equals(x.Tag, tag, StringComparison.OrdinalIgnoreCase))) fail = "@s_tag_taken";
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            // The roster is rebroadcast only when fields it carries change; MOTD is not in the
            // roster and is announced instead.
            var cosmetic = identityChanged || color != g.Color || emblem != g.Emblem || desc != g.Description;
            var motdChanged = motd != g.Motd;
            if (identityChanged)
            {
                g.AddLog(LogKind.Renamed, name, "", "", 0, "[" + g.Tag + "] " + g.Name + " -> [" + tag + "] " + gname);
                Audit(name, pid, "RENAME [" + g.Tag + "] " + g.Name + " -> [" + tag + "] " + gname);
            }
            g.Name = gname; g.Tag = tag; g.Color = color; g.Emblem = emblem; g.Description = desc; g.Motd = motd;
            if (!identityChanged) g.AddLog(LogKind.Info, name, "", "", 0, "");
            Save();
            Result(sender, true, "s_info_saved");
            if (cosmetic) BroadcastRoster();
            // A new non-empty MOTD is shown to online members as a system line.
            if (motdChanged && motd.Length > 0) GuildSystem(g, Perm.None, "g_motd", motd);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Fields: operation, rank index a, name, permission bits c, daily coin limit d. Each
        /// operation checks its own bounds against the actor's rank.
        /// </summary>
        public static void RPC_EditRanks(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            RankOp op; int a, c, d; string rname;
            try { op = (RankOp)pkg.ReadInt(); a = pkg.ReadInt(); rname = pkg.ReadString(); c = pkg.ReadInt(); d = pkg.ReadInt(); }
            catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            if (g == null || !g.Can(me, Perm.ManageRanks)) { Result(sender, false, "s_no_perm"); return; }
            // The name is cleaned even for operations that ignore it, because it goes into the log
            // entry.
            rname = CleanText(rname, MaxRankName, false);
            var myPerms = g.PermsOf(me);
            string fail = null;
            var ok = "s_ranks_saved";
            switch (op)
            {
                case RankOp.Save:
                {
                    // Only the leader may edit rank 0, and for it only the name changes because
                    // the permission branch skips index 0. Others edit only ranks below their own.
                    var leaderReset = a == 0 && me.Rank == 0;
                    if (a < 0 || a >= g.Ranks.Count || (a <= me.Rank && !leaderReset)) fail = "@s_no_perm";
                    else if (rname.Length < 1) fail = "@s_rank_name";
                    else
                    {
                        var r = g.Ranks[a];
                        r.Name = rname;
                        if (a != 0)
                        {
                            // Cannot grant or revoke what you do not hold yourself.
                            var wanted = (Perm)(c & 0xFFFF);
                            // Bits the actor holds take the requested value, and bits the actor
                            // lacks keep their current value. For example, with actor bits 0110,
                            // current 1001 and request 0000, the result is 1001.
                            r.Perms = (Perm)(((int)(wanted & myPerms)) | ((int)r.Perms & ~(int)myPerms));
                            // The daily limit is clamped to the range from 0 to 100,000,000, and
                            // RPC_CoinsWithdraw treats 0 as no limit.
                            r.DailyCoinLimit = Mathf.Clamp(d, 0, 100000000);
                        }
                    }
                    break;
                }
                case RankOp.Add:
                    if (g.Ranks.Count >= Plugin.MaxRanks.Value) fail = "@s_rank_limit|" + Plugin.MaxRanks.Value;
                    else if (rname.Length < 1) fail = "@s_rank_name";
                    else { g.Ranks.Add(new Rank(rname, Perm.VaultDeposit | Perm.Chat, 0)); ok = "s_rank_added"; }
                    break;
                case RankOp.Remove:
                    // The leader rank and the actor's own rank or higher cannot be removed, and at
                    // least two ranks must remain.
                    if (a <= me.Rank || a < 1 || a >= g.Ranks.Count) fail = "@s_no_perm";
                    else if (g.Ranks.Count <= 2) fail = "@s_rank_min";
                    else
                    {
                        // Members of higher-numbered ranks shift up one index. Members of the
                        // removed rank drop to the new lowest if it was the lowest, otherwise they
                        // take the rank below it. For ranks [L,O,M,R], removing M gives M's and
                        // R's members rank R at index 2.
                        var lowest = a == g.Ranks.Count - 1;
                        g.Ranks.RemoveAt(a);
                        foreach (var m in g.Members)
                        {
                            if (m.Rank > a) m.Rank--;
                            else if (m.Rank == a && lowest) m.Rank = a - 1;
                        }
                        ok = "s_rank_removed";
                    }
                    break;
                case RankOp.MoveUp:
                case RankOp.MoveDown:
                {
                    // The rank swaps with its neighbour. Both indices must be below the actor's
                    // rank and not 0, and members follow the swap so each keeps the same named
                    // rank.
                    var b = op == RankOp.MoveUp ? a - 1 : a + 1;
                    if (Math.Min(a, b) <= me.Rank || Math.Min(a, b) < 1 || Math.Max(a, b) >= g.Ranks.Count) { fail = "@s_no_perm"; break; }
                    var tmp = g.Ranks[a]; g.Ranks[a] = g.Ranks[b]; g.Ranks[b] = tmp;
                    foreach (var m in g.Members) { if (m.Rank == a) m.Rank = b; else if (m.Rank == b) m.Rank = a; }
                    break;
                }
                default:
                    fail = "@s_no_perm"; break;
            }
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            g.AddLog(LogKind.Ranks, name, "", "", 0, rname);
            Save();
            // The raw permission and limit values are audited as sent, before masking.
            Audit(name, pid, "RANKS " + op + " #" + a + " '" + rname + "' perms " + c + " limit " + d + " in [" + g.Tag + "]");
            Result(sender, true, ok);
            BroadcastRoster();
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Player chat goes to every online member, including the sender. Type 0 carries sender
        /// name and rank, and the text is followed by an argument count of 0.
        /// </summary>
        public static void RPC_Chat(long sender, string text)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            if (!Plugin.GuildChat.Value) { Result(sender, false, "s_chat_off"); return; }
            if (g == null) { Result(sender, false, "s_not_member"); return; }
            if (!g.Can(me, Perm.Chat)) { Result(sender, false, "s_no_perm"); return; }
            text = CleanText(text, 250, false);
            // Text that is empty after cleaning is dropped without a message.
            if (text.Length == 0) return;
            var online = OnlinePlayers();
            // A member whose rank index is out of range is shown with an empty rank name.
            var rank = me.Rank < g.Ranks.Count ? g.Ranks[me.Rank].Name : "";
            foreach (var m in g.Members)
            {
                if (!online.TryGetValue(m.Pid, out var kv)) continue;
                var pkg = new ZPackage();
                pkg.Write(0);
                pkg.Write(g.Tag); pkg.Write(g.Color); pkg.Write(name); pkg.Write(rank);
                pkg.Write(text); pkg.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, "Guilds_ChatMsg", pkg);
            }
        }

        /// <summary>
        /// Commands: list, disband, leader, kick, rename. The resolved id and name are used only
        /// for logs and DisbandGuild; they stay 0 and empty if resolution fails.
        /// </summary>
        public static void RPC_Admin(long sender, string line)
        {
            if (!IsServer) return;
            EnsureLoaded();
            Resolve(sender, out var pid, out var name);
            if (!IsAdminSender(sender)) { Result(sender, false, "s_admin_only"); return; }
            var parts = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty line runs "list", and the second word is always read as a guild tag.
            var cmd = parts.Length > 0 ? parts[0].ToLowerInvariant() : "list";
            var g = parts.Length > 1 ? FindGuildByTag(parts[1]) : null;
            if (cmd == "list")
            {
                if (Guilds.Count == 0) Result(sender, true, "s_raw_text", "No guilds.");
                foreach (var x in Guilds)
                {
                    var ld = x.Leader;
                    Result(sender, true, "s_raw_text",
                        "[" + x.Tag + "] " + x.Name + " — leader " + (ld != null ? ld.Name : "?")
                        + ", " + x.Members.Count + " members, " + x.Coins + " coins, " + x.Vault.Count + " stacks");
                }
                return;
            }
            if (g == null) { Result(sender, false, "s_raw_text", "Unknown guild tag. Use: guildadmin list"); return; }
            switch (cmd)
            {
                case "disband":
                    DisbandGuild(g, sender, pid, name + " (admin)", true);
                    return;
                case "leader":
                case "kick":
                {
                    // The player name is the rest of the line, so names with spaces work; the last
                    // matching member wins.
                    var who = parts.Length > 2 ? string.Join(" ", parts, 2, parts.Length - 2) : "";
                    Member t = null;
                    foreach (var m in g.Members) if (string.Equals(m.Name, who, StringComparison.OrdinalIgnoreCase)) t = m;
                    if (t == null) { Result(sender, false, "s_raw_text", "No member named '" + who + "' in [" + g.Tag + "]."); return; }
                    if (cmd == "leader")
                    {
                        // Every current leader is demoted to rank 1 before the chosen member
                        // becomes rank 0.
                        foreach (var m in g.Members) if (m.Rank == 0) m.Rank = 1;
                        t.Rank = 0;
                        g.AddLog(LogKind.Leader, name + " (admin)", t.Name, "", 0, "");
                    }
                    else
                    {
                        // A leader can be kicked only as the last member, and kicking the last
                        // member disbands the guild.
                        if (t.Rank == 0 && g.Members.Count > 1) { Result(sender, false, "s_raw_text", "Make someone else leader first."); return; }
                        g.Members.Remove(t);
                        Online.Remove(t.Pid);
                        g.AddLog(LogKind.Kicked, name + " (admin)", t.Name, "", 0, "");
                        if (g.Members.Count == 0) { DisbandGuild(g, sender, pid, name + " (admin)", true); return; }
                    }
                    Save();
                    Audit(name, pid, "ADMIN " + cmd.ToUpperInvariant() + " " + t.Name + " in [" + g.Tag + "]");
                    Result(sender, true, "s_raw_text", "Done.");
                    BroadcastRoster();
                    PingMembers(g, 0);
                    return;
                }
                case "rename":
                {
                    // The new tag is upper-cased and validated but not passed through CleanText. A
                    // clash on either tag or name is reported as name taken.
                    var ntag = parts.Length > 2 ? parts[2].ToUpperInvariant() : "";
                    var nname = parts.Length > 3 ? string.Join(" ", parts, 3, parts.Length - 3) : g.Name;
                    string fail = ValidateTag(ntag) ?? ValidateName(nname);
                    if (fail == null && Guilds.Exists(x => x != g && (string.Equals(x.Tag, ntag, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.Name, nname, StringComparison.OrdinalIgnoreCase)))) fail = "@s_name_taken";
                    if (fail != null) { Result(sender, false, "s_raw", fail); return; }
                    g.AddLog(LogKind.Renamed, name + " (admin)", "", "", 0, "[" + g.Tag + "] " + g.Name + " -> [" + ntag + "] " + nname);
                    Audit(name, pid, "ADMIN RENAME [" + g.Tag + "] " + g.Name + " -> [" + ntag + "] " + nname);
                    g.Tag = ntag; g.Name = nname;
                    Save();
                    Result(sender, true, "s_raw_text", "Done.");
                    BroadcastRoster();
                    return;
                }
            }
            // Reached by any command that is neither list nor handled in the switch.
            Result(sender, false, "s_raw_text", "Unknown command. Use: list | disband <TAG> | leader <TAG> <player> | kick <TAG> <player> | rename <TAG> <NEWTAG> <new name>");
        }

        #endregion

        #region Ticks — members and invitations

        /// <summary>
        /// Each call compares online guild members with the last call and pushes changes. Every
        /// 10th call it flushes XP changes to the roster, and every 30th call it expires
        /// invitations, updates last-seen times and saves dirty state.
        /// </summary>
        public static void Tick()
        {
            if (!_loaded) return;
            var now = OnlinePlayers();
            var nowTicks = DateTime.UtcNow.Ticks;
            var rosterChanged = false;
            // Only guild members are tracked, so players outside guilds never appear in Online.
            var newOnline = new Dictionary<long, long>();
            foreach (var g in Guilds)
                foreach (var m in g.Members)
                    if (now.TryGetValue(m.Pid, out var kv))
                    {
                        newOnline[m.Pid] = kv.Key;
                        // A member who just came online, or reconnected with a new peer, gets pins
                        // and the MOTD, and their stored name follows their current display name.
                        if (!Online.TryGetValue(m.Pid, out var oldPeer) || oldPeer != kv.Key)
                        {
                            rosterChanged = true;
                            SendPins(g, kv.Key);
                            m.LastSeenTicks = nowTicks;
                            if (!string.IsNullOrEmpty(kv.Value) && kv.Value != m.Name) m.Name = kv.Value;
                            _dirty = true;
                            if (g.Motd.Length > 0) SendMotd(g, kv.Key);
                        }
                    }
            // Members who went offline get a last-seen time, and progression is told about them.
            foreach (var kv in Online)
                if (!newOnline.ContainsKey(kv.Key))
                {
                    rosterChanged = true;
                    var g = GuildOf(kv.Key);
                    var m = g?.Find(kv.Key);
                    if (m != null) m.LastSeenTicks = nowTicks;
                    _dirty = true;
                    Progression.OnOffline(kv.Key);
                }
            // Online is replaced only when something changed, and the roster then carries the new
            // online list.
            if (rosterChanged)
            {
                Online.Clear();
                foreach (var kv in newOnline) Online[kv.Key] = kv.Value;
                BroadcastRoster();
            }
            BroadcastPositions();
            // These run on every call; CheckIntruders throttles itself and CheckBanners advances
            // the world scan.
            CheckIntruders();
            CheckBanners();
            if (++_xpTick >= 10) { _xpTick = 0; if (_xpDirty) { _xpDirty = false; BroadcastRoster(); } }
            if (++_slowTick < 30) return;
            _slowTick = 0;
            // Invitations older than the configured hours are dropped; with 48 hours, anything
            // made before now minus 48 hours goes.
            var cutoff = nowTicks - TimeSpan.FromHours(Plugin.InviteExpireHours.Value).Ticks;
            if (Invites.RemoveAll(i => i.Ticks < cutoff) > 0) _dirty = true;
            foreach (var g in Guilds)
                foreach (var m in g.Members)
                    if (Online.ContainsKey(m.Pid)) m.LastSeenTicks = nowTicks;
            Progression.Tick(Guilds, Online);
            if (_dirty) Save();
        }

        /// <summary>
        /// Same layout as GuildSystem's system line, with key g_motd and the MOTD as its single
        /// argument.
        /// </summary>
        private static void SendMotd(Guild g, long peer)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(g.Tag); pkg.Write(g.Color); pkg.Write("");
            pkg.Write(""); pkg.Write("g_motd"); pkg.Write(1); pkg.Write(g.Motd);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Guilds_ChatMsg", pkg);
        }

        /// <summary>
        /// Logs a shared key and saves at once; the audit has no player id.
        /// </summary>
        internal static void MarkDirtyAndLog(Guild g, string who, string key)
        {
            g.AddLog(LogKind.Knowledge, who, "", "", 0, key);
            Save();
            Audit(who, 0, "SHARED KEY " + key + " in [" + g.Tag + "]");
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the server's online map.
        /// </summary>
        internal static Dictionary<long, long> OnlineMembers()
        {
            return new Dictionary<long, long>(Online);
        }

        /// <summary>
        /// Lets other classes send a system line to every online member.
        /// </summary>
        internal static void SystemMessage(Guild g, string key, params object[] args)
        {
            GuildSystem(g, Perm.None, key, args);
        }

        #endregion

        #region RPC — diplomacy

        /// <summary>
        /// Neutral entries and entries for guilds that no longer exist are left out; a missing
        /// start time is written as 0.
        /// </summary>
        private static void WriteDiplomacy(ZPackage pkg, Guild g)
        {
            var rels = new List<KeyValuePair<long, Relation>>();
            foreach (var kv in g.Relations)
                if (kv.Value != Relation.Neutral && FindGuild(kv.Key) != null) rels.Add(kv);
            pkg.Write(rels.Count);
            foreach (var kv in rels)
            {
                g.RelationSince.TryGetValue(kv.Key, out var since);
                pkg.Write(kv.Key); pkg.Write((int)kv.Value); pkg.Write(since);
            }
            var props = new List<KeyValuePair<long, Proposal>>();
            foreach (var kv in g.Proposals)
                if (kv.Value != Proposal.None && FindGuild(kv.Key) != null) props.Add(kv);
            pkg.Write(props.Count);
            foreach (var kv in props) { pkg.Write(kv.Key); pkg.Write((int)kv.Value); }
        }

        /// <summary>
        /// Relations are kept symmetric in both guilds. Neutral removes the entry, and any change
        /// stamps both start times and clears pending proposals both ways.
        /// </summary>
        private static void SetRelation(Guild a, Guild b, Relation r)
        {
            var now = DateTime.UtcNow.Ticks;
            if (r == Relation.Neutral) { a.Relations.Remove(b.Id); b.Relations.Remove(a.Id); }
            else { a.Relations[b.Id] = r; b.Relations[a.Id] = r; }
            a.RelationSince[b.Id] = now;
            b.RelationSince[a.Id] = now;
            a.Proposals.Remove(b.Id);
            b.Proposals.Remove(a.Id);
        }

        /// <summary>
        /// Called when a guild is disbanded, so no other guild keeps a relation to its id.
        /// </summary>
        private static void ForgetGuildRelations(long gid)
        {
            foreach (var g in Guilds) { g.Relations.Remove(gid); g.Proposals.Remove(gid); g.RelationSince.Remove(gid); }
        }

        /// <summary>
        /// Formats a guild as "[TAG] Name" for logs and messages.
        /// </summary>
        private static string Name(Guild g) { return "[" + g.Tag + "] " + g.Name; }

        /// <summary>
        /// "ours" is this guild's pending proposal to the other, and "theirs" is the other's
        /// proposal to this guild.
        /// </summary>
        public static void RPC_Diplomacy(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            long target; DiploOp op;
            try { target = pkg.ReadLong(); op = (DiploOp)pkg.ReadInt(); }
            catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            var other = FindGuild(target);
            if (g == null) { Result(sender, false, "s_not_member"); return; }
            if (!g.Can(me, Perm.Diplomacy)) { Result(sender, false, "s_no_perm"); return; }
            if (other == null || other == g) { Result(sender, false, "d_unknown_guild"); return; }
            var rel = g.RelationWith(other.Id);
            g.Proposals.TryGetValue(other.Id, out var ours);
            other.Proposals.TryGetValue(g.Id, out var theirs);
            string logKey = null, gMsg = null, oMsg = null;

            switch (op)
            {
                case DiploOp.ProposeAlliance:
                    if (rel == Relation.Ally) { Result(sender, false, "d_already_allies"); return; }
                    if (rel == Relation.War) { Result(sender, false, "d_at_war"); return; }
                    // Proposing an alliance the other side has already proposed completes it at
                    // once; otherwise it becomes our pending proposal.
                    if (theirs == Proposal.Alliance) { SetRelation(g, other, Relation.Ally); logKey = "alliance"; gMsg = oMsg = "d_g_alliance"; }
                    else { g.Proposals[other.Id] = Proposal.Alliance; logKey = "propose_alliance"; gMsg = "d_g_proposed_alliance"; oMsg = "d_g_got_alliance"; }
                    break;
                case DiploOp.OfferPeace:
                    if (rel != Relation.War) { Result(sender, false, "d_not_at_war"); return; }
                    // Peace works like alliance: matching offers end the war, otherwise ours
                    // waits.
                    if (theirs == Proposal.Peace) { SetRelation(g, other, Relation.Neutral); logKey = "peace"; gMsg = oMsg = "d_g_peace"; }
                    else { g.Proposals[other.Id] = Proposal.Peace; logKey = "offer_peace"; gMsg = "d_g_offered_peace"; oMsg = "d_g_got_peace"; }
                    break;
                case DiploOp.Cancel:
                    // Cancel withdraws only our own proposal.
                    if (ours == Proposal.None) { Result(sender, false, "d_no_proposal"); return; }
                    g.Proposals.Remove(other.Id);
                    logKey = "cancel"; gMsg = oMsg = "d_g_cancelled";
                    break;
                case DiploOp.Accept:
                    // Accept needs a matching relation: an alliance only from neutral, peace only
                    // from war.
                    if (theirs == Proposal.Alliance && rel == Relation.Neutral) { SetRelation(g, other, Relation.Ally); logKey = "alliance"; gMsg = oMsg = "d_g_alliance"; }
                    else if (theirs == Proposal.Peace && rel == Relation.War) { SetRelation(g, other, Relation.Neutral); logKey = "peace"; gMsg = oMsg = "d_g_peace"; }
                    else { Result(sender, false, "d_no_proposal"); return; }
                    break;
                case DiploOp.Decline:
                    // Decline removes the other guild's proposal to us.
                    if (theirs == Proposal.None) { Result(sender, false, "d_no_proposal"); return; }
                    other.Proposals.Remove(g.Id);
                    logKey = "decline"; gMsg = oMsg = "d_g_declined";
                    break;
                case DiploOp.BreakAlliance:
                    if (rel != Relation.Ally) { Result(sender, false, "d_not_allies"); return; }
                    SetRelation(g, other, Relation.Neutral);
                    logKey = "break"; gMsg = oMsg = "d_g_broken";
                    break;
                // War is one-sided and needs no consent, but an alliance must be broken first.
                case DiploOp.DeclareWar:
                    if (rel == Relation.War) { Result(sender, false, "d_at_war"); return; }
                    if (rel == Relation.Ally) { Result(sender, false, "d_break_first"); return; }
                    SetRelation(g, other, Relation.War);
                    logKey = "war"; gMsg = "d_g_declared_war"; oMsg = "d_g_war_declared_on";
                    break;
                default:
                    return;
            }
            // Both guilds log the action, marked ":out" for the actor's guild and ":in" for the
            // other.
            g.AddLog(LogKind.Diplomacy, name, Name(other), "", 0, logKey + ":out");
            other.AddLog(LogKind.Diplomacy, name, Name(g), "", 0, logKey + ":in");
            Save();
            Audit(name, pid, "DIPLOMACY [" + g.Tag + "] -> [" + other.Tag + "] " + op);
            if (gMsg != null) GuildSystem(g, Perm.None, gMsg, name, Name(other));
            if (oMsg != null) GuildSystem(other, Perm.None, oMsg, name, Name(g));
            Result(sender, true, "d_done");
            BroadcastRoster();
        }

        #endregion

        #region XP and player stats

        /// <summary>
        /// Member cap is the base plus members tier times the per-upgrade bonus; with a base of 10
        /// and tier 2 at 5 each, it is 20.
        /// </summary>
        public static int MaxMembersOf(Guild g)
        {
            if (g == null) return Plugin.MaxMembers.Value;
            return Plugin.MaxMembers.Value + g.Tier("members") * Plugin.MembersPerUpgrade.Value;
        }

        /// <summary>
        /// Vault slots are the base plus vault tier times the per-upgrade bonus.
        /// </summary>
        public static int VaultSlotsOf(Guild g)
        {
            return Plugin.VaultSlots.Value + (g != null ? g.Tier("vault") * Plugin.VaultSlotsPerUpgrade.Value : 0);
        }

        /// <summary>
        /// Half the territory side at the current tier plus extraTiers; an upgrade check passes 1
        /// to test the next size.
        /// </summary>
        public static float HalfSide(Guild g, int extraTiers)
        {
            return Progress.TerritorySide(g.Tier("territory") + extraTiers) / 2f;
        }

        /// <summary>
        /// Returns the first other bannered guild whose square, widened by the gap, overlaps. With
        /// our half at 30, theirs at 40 and a gap of 20, they clash when both |dx| and |dz| are
        /// under 90.
        /// </summary>
        private static Guild Overlap(Guild self, Vector3 pos, float half)
        {
            var gap = Plugin.TerritoryGap.Value;
            foreach (var x in Guilds)
            {
                if (x == self || !x.HasBanner) continue;
                var xh = HalfSide(x, 0);
                if (Mathf.Abs(x.BannerPos.x - pos.x) < half + xh + gap
                    && Mathf.Abs(x.BannerPos.z - pos.z) < half + xh + gap) return x;
            }
            return null;
        }

        /// <summary>
        /// Territory is a square around the banner with edges included; height is ignored.
        /// </summary>
        private static bool InTerritory(Guild g, Vector3 p)
        {
            if (!g.HasBanner) return false;
            var h = HalfSide(g, 0);
            return Mathf.Abs(p.x - g.BannerPos.x) <= h && Mathf.Abs(p.z - g.BannerPos.z) <= h;
        }

        /// <summary>
        /// The host reads its own transform. A peer uses its character object, or its reference
        /// position when there is none. It fails only when there is no peer or no local player.
        /// </summary>
        private static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                pos = Player.m_localPlayer.transform.position;
                return true;
            }
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            pos = zdo != null ? zdo.GetPosition() : peer.m_refPos;
            return true;
        }

        /// <summary>
        /// Writes XP, level, band, points, stats, achievements, upgrade specs and related settings
        /// in a fixed order for the client.
        /// </summary>
        private static void WriteProgress(ZPackage pkg, Guild g)
        {
            var level = Progress.LevelOf(g.Xp, out var xpInto, out var xpBand);
            pkg.Write(g.Xp); pkg.Write(level); pkg.Write(xpInto); pkg.Write(xpBand);
            pkg.Write(Progress.PointsTotal(level));
            pkg.Write(g.SpentPoints);
            pkg.Write(g.Stats.Count);
            foreach (var kv in g.Stats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(g.Achievements.Count);
            foreach (var kv in g.Achievements) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(Progress.Upgrades.Count);
            foreach (var d in Progress.Upgrades) { pkg.Write(d.Id); pkg.Write(d.Spec.Value); }
            pkg.Write(g.BossFirsts.Count);
            pkg.Write(Plugin.TerritoryBaseSize.Value);
            pkg.Write(Plugin.TerritorySizePerUpgrade.Value);
            pkg.Write(Plugin.VaultSlotsPerUpgrade.Value);
            pkg.Write(Plugin.MembersPerUpgrade.Value);
            pkg.Write(Plugin.DonationCoinsPerXp.Value);
            pkg.Write(Plugin.UpgradeOnlyInTerritory.Value);
            pkg.Write(Plugin.XpAchievementBronze.Value);
            pkg.Write(Plugin.XpAchievementSilver.Value);
            pkg.Write(Plugin.XpAchievementGold.Value);
        }

        /// <summary>
        /// Adds XP to the guild and the contributor. Without a level-up it only marks state dirty
        /// for Tick. A level-up is logged, announced with the points now unspent, saved and
        /// broadcast at once.
        /// </summary>
        private static void AddXp(Guild g, long amount, Member who)
        {
            if (amount <= 0) return;
            var before = Progress.LevelOf(g.Xp);
            g.Xp += amount;
            if (who != null) who.Contribution += amount;
            _dirty = true;
            _xpDirty = true;
            var after = Progress.LevelOf(g.Xp);
            if (after > before)
            {
                g.AddLog(LogKind.LevelUp, "", "", "", after, "");
                Audit("[" + g.Tag + "]", 0, "LEVEL " + after + " (xp " + g.Xp + ")");
                GuildSystem(g, Perm.None, "g_levelup", after, Progress.PointsTotal(after) - g.SpentPoints);
                Save();
                BroadcastRoster();
            }
        }

        /// <summary>
        /// Lets other code award XP. It returns the amount added, or 0 when not the server, the
        /// amount is not positive, or the player is in no guild.
        /// </summary>
        internal static long AddXpExternal(long pid, long amount, string note)
        {
            if (!IsServer || amount <= 0) return 0;
            EnsureLoaded();
            var g = GuildOf(pid);
            if (g == null) return 0;
            // Every award reaches the member's contribution total.
            var m = g.Find(pid);
            AddXp(g, amount, m);
            Audit("[" + g.Tag + "]", pid, "+" + amount + " xp from " + (note ?? "another mod"));
            return amount;
        }

        /// <summary>
        /// Returns "" on clients and for players without a guild.
        /// </summary>
        internal static string TagOf(long pid)
        {
            if (!IsServer) return "";
            EnsureLoaded();
            var g = GuildOf(pid);
            return g == null ? "" : g.Tag;
        }

        /// <summary>
        /// Turns a client's stat report into guild stats, boss firsts, achievements and XP. A
        /// report within 20 seconds of the last accepted one is ignored entirely.
        /// </summary>
        public static void RPC_Stats(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            if (g == null) return;
            var me = g.Find(pid);
            var now = Time.realtimeSinceStartup;
            if (LastStats.TryGetValue(pid, out var prev) && now - prev < 20f) return;
            LastStats[pid] = now;
            double xp = 0;
            var names = new List<PlayerStatType>();
            try
            {
                // At most 64 stats are read per report.
                var n = Math.Min(pkg.ReadInt(), 64);
                for (int i = 0; i < n; i++)
                {
                    var st = (PlayerStatType)pkg.ReadInt();
                    var v = pkg.ReadSingle();
                    // Untracked stats, NaN or non-positive values, and repeats of a stat in the
                    // same report are skipped.
                    if (!Progress.IsTracked(st) || float.IsNaN(v) || v <= 0 || names.Contains(st)) continue;
                    // Cap one client's claim per report before that report is counted at
                    // all — a single absurd number must not be able to skip achievements. A stat
                    // counts once per report, as the client sends it.
                    v = Mathf.Min(v, Progress.Cap(st));
                    var key = st.ToString();
                    g.Stats.TryGetValue(key, out var old);
                    g.Stats[key] = old + v;
                    // XP is the value times the stat's per-unit rate; the configured activity
                    // multiplier applies to every stat type except 86.
                    xp += v * Progress.XpPerUnit(st) * (st == (PlayerStatType)86 ? 1f : Plugin.ActivityXpMultiplier.Value);
                    names.Add(st);
                }
                // At most five boss kills are read. The set Add is false for bosses already
                // counted, so only a guild's first kill of each boss gives XP.
                n = Math.Min(pkg.ReadInt(), 5);
                for (int i = 0; i < n; i++)
                {
                    var prefab = pkg.ReadString();
                    if (Progress.IsBoss(prefab, out var key) && g.BossFirsts.Add(key))
                    {
                        xp += Plugin.XpBossFirstKill.Value;
                        g.AddLog(LogKind.BossFirst, name, "", "", Plugin.XpBossFirstKill.Value, prefab);
                        Audit(name, pid, "BOSS FIRST " + prefab + " for [" + g.Tag + "]");
                        GuildSystem(g, Perm.None, "g_boss_first", name, prefab, Plugin.XpBossFirstKill.Value);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad stats packet from " + name + ": " + e.Message); }

            // Only achievements for stats in this report are checked. The loop can pass several
            // tiers at once: with tiers 100/1000/10000 and a total of 1500, tiers 1 and 2 are
            // awarded.
            foreach (var a in Progress.Achievements)
            {
                if (!names.Contains(a.Stat)) continue;
                g.Stats.TryGetValue(a.Stat.ToString(), out var v);
                g.Achievements.TryGetValue(a.Id, out var got);
                while (got < 3 && v >= a.Tiers[got])
                {
                    got++;
                    g.Achievements[a.Id] = got;
                    var achXp = Progress.AchievementXp(got);
                    xp += achXp;
                    g.AddLog(LogKind.Achievement, name, "", "", got, a.Id);
                    Audit("[" + g.Tag + "]", 0, "ACHIEVEMENT " + a.Id + " tier " + got);
                    // Announced to every member ("@" loc keys resolve on the client).
                    GuildSystem(g, Perm.None, "g_achievement", "@ach_" + a.Id, "@tier_" + got, achXp);
                    _dirty = true;
                }
            }
            // Fractional XP is floored before it is added.
            AddXp(g, (long)Math.Floor(xp), me);
        }

        /// <summary>
        /// Donations turn guild treasury coins, not the player's, into XP and need the coin-vault
        /// permission.
        /// </summary>
        public static void RPC_Donate(long sender, int amount)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            string fail = null;
            if (g == null) fail = "@s_not_member";
            else if (Plugin.DonationCoinsPerXp.Value <= 0) fail = "@s_donations_off";
            else if (!g.Can(me, Perm.VaultCoins)) fail = "@s_no_perm";
            else if (amount < Plugin.DonationCoinsPerXp.Value) fail = "@s_donation_min|" + Plugin.DonationCoinsPerXp.Value;
            else if (g.Coins < amount) fail = "@s_guild_poor|" + g.Coins;
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            // Only whole XP units are used; the remainder stays in the treasury. At 100 coins per
            // XP, 250 gives 2 XP for 200 coins.
            long xp = amount / Plugin.DonationCoinsPerXp.Value;
            var used = xp * Plugin.DonationCoinsPerXp.Value;
            g.Coins -= used;
            g.AddLog(LogKind.Donation, name, "", "", used, xp.ToString());
            Audit(name, pid, "DONATE [" + g.Tag + "] " + used + " coins -> " + xp + " xp | guild " + g.Coins);
            AddXp(g, xp, me);
            Save();
            Result(sender, true, "s_donated", used, xp);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        #endregion

        #region Banner and upgrades

        /// <summary>
        /// The client reports a placed banner; refusals use the rejection RPC so the client can
        /// handle that object.
        /// </summary>
        public static void RPC_RegisterBanner(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            ZDOID zid;
            Vector3 pos;
            try { zid = pkg.ReadZDOID(); pos = pkg.ReadVector3(); } catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            string fail = null;
            // A refused banner stays unregistered; the client is told why.
            if (g == null) fail = "s_not_member";
            else if (!g.Can(me, Perm.Banner)) fail = "s_no_perm";
            else if (OtherBannerStands(g, zid, pos)) fail = "s_banner_exists";
            else { var clash = Overlap(g, pos, HalfSide(g, 0)); if (clash != null) fail = "s_banner_overlap|[" + clash.Tag + "] " + clash.Name; }
            if (fail != null)
            {
                var ack = new ZPackage(); ack.Write(zid); ack.Write("@" + fail);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Guilds_BannerRejected", ack);
                return;
            }
            // BannerTicks starts the grace period that ProcessBanners waits through before
            // counting a missing banner as lost.
            g.HasBanner = true; g.BannerId = zid; g.BannerPos = pos; g.BannerTicks = DateTime.UtcNow.Ticks;
            g.AddLog(LogKind.BannerPlaced, name, "", "", 0, Mathf.RoundToInt(pos.x) + ", " + Mathf.RoundToInt(pos.z));
            Save();
            Audit(name, pid, "BANNER [" + g.Tag + "] at " + pos);
            GuildSystem(g, Perm.None, "g_banner_placed", name, Mathf.RoundToInt(Progress.TerritorySide(g.Tier("territory"))));
            BroadcastRoster();
            PingMembers(g, 0);
        }

        /// <summary>
        /// Each call advances the world scan by one step.
        /// </summary>
        private static void CheckBanners() { WorldScan.Step(); }

        /// <summary>
        /// Rebuilds LastBanners from the scanned banner objects, then matches each guild with its
        /// banner. Extra copies lose their mark, a banner found again is restored, and a missing
        /// one is dropped only after the grace period.
        /// </summary>
        internal static void ProcessBanners(List<ZDO> found)
        {
            var now = DateTime.UtcNow.Ticks;
            var changed = false;
            LastBanners.Clear();
            foreach (var zdo in found)
            {
                if (zdo == null) continue;
                var gid = zdo.GetLong("Guilds_BannerGuild", 0);
                if (gid == 0) continue;
                if (!LastBanners.TryGetValue(gid, out var list)) LastBanners[gid] = list = new List<ZDO>();
                list.Add(zdo);
            }
            foreach (var g in Guilds)
            {
                // The banner closest to the recorded position is the real one.
                ZDO mine = null;
                var best = float.MaxValue;
                foreach (var zdo in found)
                {
                    if (zdo == null || zdo.GetLong("Guilds_BannerGuild", 0) != g.Id) continue;
                    // Without a recorded banner every distance is 0, so the first marked object
                    // found wins.
                    var dist = g.HasBanner ? (zdo.GetPosition() - g.BannerPos).sqrMagnitude : 0f;
                    if (dist < best) { best = dist; mine = zdo; }
                }
                if (mine != null)
                {
                    // Extra copies lose the guild's mark: one banner per guild.
                    foreach (var zdo in found)
                    {
                        if (zdo == null || zdo == mine || zdo.GetLong("Guilds_BannerGuild", 0) != g.Id) continue;
                        // Clearing the mark turns duplicates into unowned banners, so later passes
                        // no longer see them.
                        zdo.Set("Guilds_BannerGuild", 0L);
                        Audit("[" + g.Tag + "]", 0, "EXTRA BANNER at " + zdo.GetPosition() + " unassigned (one banner per guild)");
                    }
                    if (!g.HasBanner)
                    {
                        g.HasBanner = true; g.BannerTicks = now;
                        Audit("[" + g.Tag + "]", 0, "BANNER RESTORED at " + mine.GetPosition());
                        changed = true;
                    }
                    if (g.BannerId != mine.m_uid) g.BannerId = mine.m_uid;
                    // The stored position follows the object once it moves more than 0.5 units
                    // (0.25 squared).
                    if ((mine.GetPosition() - g.BannerPos).sqrMagnitude > 0.25f) { g.BannerPos = mine.GetPosition(); changed = true; }
                }
                else if (g.HasBanner)
                {
                    // Only after the grace period does a missing banner count as lost.
                    if (now - g.BannerTicks < BannerGrace.Ticks) continue;
                    g.HasBanner = false;
                    g.AddLog(LogKind.BannerLost, "", "", "", 0, "");
                    Audit("[" + g.Tag + "]", 0, "BANNER LOST");
                    GuildSystem(g, Perm.None, "g_banner_lost");
                    changed = true;
                }
            }
            if (changed) { Save(); BroadcastRoster(); }
        }

        /// <summary>
        /// Two minutes, measured from BannerTicks.
        /// </summary>
        private static readonly TimeSpan BannerGrace = TimeSpan.FromMinutes(2);

        // A re-present of our own recorded banner does not count as another one.
        private static bool OtherBannerStands(Guild g, ZDOID id, Vector3 pos)
        {
            // The recorded banner blocks a new one when it is a different object, still marked for
            // this guild, and more than 1 unit from the new position.
            var recorded = ZDOMan.instance.GetZDO(g.BannerId);
            if (recorded != null && recorded != ZDOMan.instance.GetZDO(id)
                && recorded.GetLong("Guilds_BannerGuild", 0) == g.Id
                && (recorded.GetPosition() - pos).sqrMagnitude > 1f) return true;
            // Banners from the last scan are checked the same way against their live objects,
            // skipping the one being registered.
            if (LastBanners.TryGetValue(g.Id, out var list))
                foreach (var z in list)
                {
                    if (z == null || z.m_uid == id) continue;
                    var live = ZDOMan.instance.GetZDO(z.m_uid);
                    if (live != null && live.GetLong("Guilds_BannerGuild", 0) == g.Id
                        && (live.GetPosition() - pos).sqrMagnitude > 1f) return true;
                }
            return false;
        }

        /// <summary>
        /// Buys the next tier of an upgrade with points, treasury coins and vault items, and needs
        /// the banner permission and a standing banner.
        /// </summary>
        public static void RPC_Upgrade(long sender, string id)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            var def = Progress.FindUpgrade(id);
            string fail = null;
            UpgradeCost cost = null;
            var cur = g != null ? g.Tier(id) : 0;
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(me, Perm.Banner)) fail = "@s_no_perm";
            else if (def == null) fail = "@s_unknown_upgrade";
            else if (!g.HasBanner) fail = "@s_need_banner";
            else if (cur >= Progress.MaxTier(def, def.Spec.Value)) fail = "@s_upgrade_max";
            else
            {
                // The cost list is indexed by the current tier, so tier 0 buys the first entry.
                cost = Progress.Parse(def.Spec.Value)[cur];
                var lvl = Progress.LevelOf(g.Xp);
                // When configured, the player must stand within 15 units of the banner.
                if (Plugin.UpgradeOnlyInTerritory.Value && (!PositionOf(sender, out var pos) || Vector3.Distance(pos, g.BannerPos) > 15f))
                    fail = "@s_upgrade_at_banner";
                else if (lvl < cost.Level) fail = "@s_upgrade_level|" + cost.Level;
                else if (Progress.PointsTotal(lvl) - g.SpentPoints < cost.Points) fail = "@s_upgrade_points|" + cost.Points;
                else if (g.Coins < cost.Coins) fail = "@s_guild_poor|" + g.Coins;
                else
                {
                    // Items are counted across all vault stacks; the first shortfall names the
                    // item and amount.
                    foreach (var kv in cost.Items)
                        if (VaultCount(g, kv.Key) < kv.Value) { fail = "@s_upgrade_items|" + Label(kv.Key, kv.Value); break; }
                    // A territory upgrade tests the next tier's size against neighbours, so growth
                    // cannot overlap another territory.
                    if (fail == null && id == "territory")
                    {
                        var clash = Overlap(g, g.BannerPos, HalfSide(g, 1));
                        if (clash != null) fail = "@s_banner_overlap|[" + clash.Tag + "] " + clash.Name;
                    }
                }
            }
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            // All checks passed, so points, coins and items are deducted together before the tier
            // rises.
            g.SpentPoints += cost.Points;
            g.Coins -= cost.Coins;
            foreach (var kv in cost.Items) TakeFromVault(g, kv.Key, kv.Value);
            g.Upgrades[id] = cur + 1;
            g.AddLog(LogKind.Upgrade, name, "", "", cur + 1, id);
            Save();
            Audit(name, pid, "UPGRADE [" + g.Tag + "] " + id + " -> " + (cur + 1) + " (P" + cost.Points + " C" + cost.Coins + " items " + cost.Items.Count + ")");
            Result(sender, true, "s_upgraded", "@up_" + id, cur + 1);
            GuildSystem(g, Perm.None, "g_upgraded", name, "@up_" + id, cur + 1);
            BroadcastRoster();
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Sums stacks of the prefab, ignoring case.
        /// </summary>
        private static int VaultCount(Guild g, string prefab)
        {
            var n = 0;
            foreach (var it in g.Vault) if (string.Equals(it.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) n += it.Stack;
            return n;
        }

        private static void TakeFromVault(Guild g, string prefab, int amount)
        {
            // Low quality first — damaged gear is sacrificed before good gear.
            var stacks = g.Vault.FindAll(r => string.Equals(r.Prefab, prefab, StringComparison.OrdinalIgnoreCase));
            // Stacks are sorted by quality ascending and consumed in that order; emptied records
            // are removed from the vault.
            stacks.Sort((a, b) => a.Quality.CompareTo(b.Quality));
            foreach (var rec in stacks)
            {
                if (amount <= 0) break;
                var take = Math.Min(amount, rec.Stack);
                rec.Stack -= take;
                amount -= take;
                if (rec.Stack <= 0) g.Vault.Remove(rec);
            }
        }

        #endregion

        #region Map pins

        // Positions go to every online member of guilds with at least two members online.
        private static void BroadcastPositions()
        {
            // Members who are alone online get no positions.
            if (!Plugin.ShareMemberPositions.Value) return;
            foreach (var g in Guilds)
            {
                var sharing = g.Members.FindAll(m => Online.ContainsKey(m.Pid));
                if (sharing.Count < 2) continue;
                var pkg = new ZPackage();
                var count = 0; var body = new ZPackage();
                foreach (var m in sharing)
                    if (PositionOf(Online[m.Pid], out var pos))
                    {
                        // Each entry is player id, name, x and z; members without a known position
                        // are left out and not counted.
                        body.Write(m.Pid); body.Write(m.Name); body.Write(pos.x); body.Write(pos.z); count++;
                    }
                // The package holds colour, count and the entries as a nested byte array, and the
                // same package goes to every sharing member.
                pkg.Write(g.Color); pkg.Write(count); pkg.Write(body.GetArray());
                foreach (var m in sharing)
                    ZRoutedRpc.instance.InvokeRoutedRPC(Online[m.Pid], "Guilds_Positions", pkg);
            }
        }

        /// <summary>
        /// Pins carry the guild tag, then the count and each pin.
        /// </summary>
        private static ZPackage BuildPins(Guild g)
        {
            var p = new ZPackage();
            p.Write(g.Tag);
            p.Write(g.Pins.Count);
            foreach (var pin in g.Pins) pin.Write(p);
            return p;
        }

        private static void SendPins(Guild g, long peer)
        {
            if (peer != 0) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Guilds_Pins", BuildPins(g));
        }

        /// <summary>
        /// Sends the guild's pins to every online member.
        /// </summary>
        private static void BroadcastPins(Guild g)
        {
            var pkg = BuildPins(g);
            foreach (var m in g.Members)
                if (Online.TryGetValue(m.Pid, out var peer))
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, "Guilds_Pins", pkg);
        }

        /// <summary>
        /// The pin type is clamped to 0–30 and its text to 40 cleaned characters. It is saved
        /// through the dirty flag on Tick's slow cycle.
        /// </summary>
        public static void RPC_AddPin(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            var pin = new GuildPin();
            try { pin.X = pkg.ReadSingle(); pin.Z = pkg.ReadSingle(); pin.Type = Mathf.Clamp(pkg.ReadInt(), 0, 30); pin.Text = CleanText(pkg.ReadString(), 40, false); }
            catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            if (g == null || !g.Can(me, Perm.MapPins)) { Result(sender, false, "s_no_perm"); return; }
            if (g.Pins.Count >= Plugin.MaxGuildPins.Value) { Result(sender, false, "s_pins_full", Plugin.MaxGuildPins.Value); return; }
            // Pin ids come from the guild's own counter, so ids stay unique within the guild.
            pin.Id = g.NextPinId++;
            pin.Author = name;
            g.Pins.Add(pin);
            _dirty = true;
            BroadcastPins(g);
        }

        /// <summary>
        /// A member may remove a pin with MapPins permission or as its author, matched by name.
        /// Pins are resent either way so the client resyncs.
        /// </summary>
        public static void RPC_RemovePin(long sender, long id)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            if (g == null) return;
            var pin = g.Pins.Find(x => x.Id == id);
            if (pin != null && (g.Can(me, Perm.MapPins) || pin.Author == name)) { g.Pins.Remove(pin); _dirty = true; }
            else Result(sender, false, "s_no_perm");
            BroadcastPins(g);
        }

        #endregion

        #region Vault

        /// <summary>
        /// Coins are always refused because they live in the treasury; other blocked prefabs come
        /// from config, matched without case.
        /// </summary>
        private static bool IsVaultBlocked(string prefab)
        {
            if (prefab == "Coins") return true;
            var list = Plugin.BlockedVaultItems.Value;
            if (string.IsNullOrEmpty(list)) return false;
            foreach (var p in list.Split(','))
                if (string.Equals(p.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Unknown prefabs stack to 1.
        /// </summary>
        private static int MaxStack(string prefab)
        {
            var drop = ItemRecord.PrefabDrop(prefab);
            return drop != null ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        // Returns how much did not fit.
        private static int PutInVault(Guild g, ItemRecord item)
        {
            // Stackable items first top up partial stacks of the same kind. For example, with a
            // max of 50, a stack of 40 and a deposit of 75, 10 go on top, then new stacks of 50
            // and 15 if two slots are free.
            var left = item.Stack;
            var max = MaxStack(item.Prefab);
            if (max > 1)
                foreach (var rec in g.Vault)
                {
                    if (left <= 0) break;
                    if (!rec.SameKind(item) || rec.Stack >= max) continue;
                    var space = max - rec.Stack;
                    var put = Math.Min(left, space);
                    rec.Stack += put;
                    left -= put;
                }
            // The rest goes into new stacks while the category has free slots.
            var gear = VaultCat.IsGear(item.Prefab);
            var cap = gear ? GearSlotsOf(g) : MaterialSlotsOf(g);
            var used = CategoryCount(g, gear);
            while (left > 0 && used < cap)
            {
                var put = Math.Min(left, max);
                g.Vault.Add(item.Clone(put));
                left -= put;
                used++;
            }
            return left;
        }

        private static string Label(string prefab, long amount)
        {
            var drop = ItemRecord.PrefabDrop(prefab);
            return (drop != null ? drop.m_itemData.m_shared.m_name : prefab) + " x" + amount;
        }

        /// <summary>
        /// The client has already removed the item, so every failure sends it back.
        /// </summary>
        public static void RPC_VaultDeposit(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            ItemRecord item;
            try { item = ItemRecord.Read(pkg); }
            catch (Exception e) { Plugin.Log.LogWarning("Corrupted vault packet from " + sender + ": " + e.Message); return; }
            if (!Resolve(sender, out var pid, out var name)) { SendBack(sender, 0, item); Result(sender, false, "s_unresolved"); return; }
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            string fail = null;
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(me, Perm.VaultDeposit)) fail = "@s_no_perm";
            else if (item.Stack < 1 || ItemRecord.PrefabDrop(item.Prefab) == null) fail = "@s_unknown_item";
            else if (IsVaultBlocked(item.Prefab)) fail = "@s_vault_blocked";
            if (fail != null) { SendBack(sender, 0, item); Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            var left = PutInVault(g, item);
            var accepted = item.Stack - left;
            // Whatever did not fit goes back as a copy with the leftover count.
            if (left > 0) SendBack(sender, 0, item.Clone(left));
            // If nothing fit, the full-category message carries that category's slot count.
            if (accepted == 0)
            {
                var gear = VaultCat.IsGear(item.Prefab);
                Result(sender, false, gear ? "s_armory_full" : "s_warehouse_full",
                    gear ? GearSlotsOf(g) : MaterialSlotsOf(g));
                SendData(sender, pid); return;
            }
            g.AddLog(LogKind.ItemIn, name, "", item.Prefab, accepted, "");
            Save();
            Audit(name, pid, "VAULT IN [" + g.Tag + "] " + item.Prefab + " x" + accepted + (left > 0 ? " (returned " + left + ", vault full)" : ""));
            if (left > 0) Result(sender, true, "s_vault_partial", Label(item.Prefab, accepted), left);
            else Result(sender, true, "s_vault_in", Label(item.Prefab, accepted));
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// The client sends the index and prefab it sees; if the vault changed meanwhile, the
        /// request fails with fresh data.
        /// </summary>
        public static void RPC_VaultWithdraw(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            int index, amount;
            string prefab;
            try { index = pkg.ReadInt(); prefab = pkg.ReadString(); amount = pkg.ReadInt(); } catch { return; }
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            string fail = null;
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(me, Perm.VaultItems)) fail = "@s_no_perm";
            else if (index < 0 || index >= g.Vault.Count || g.Vault[index].Prefab != prefab) fail = "@s_vault_changed";
            else if (amount < 1 || amount > g.Vault[index].Stack) fail = "@s_vault_changed";
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            var rec = g.Vault[index];
            // A copy with the requested count is delivered; the record shrinks and is removed when
            // empty.
            var back = rec.Clone(amount);
            rec.Stack -= amount;
            if (rec.Stack <= 0) g.Vault.RemoveAt(index);
            g.AddLog(LogKind.ItemOut, name, "", prefab, amount, "");
            Save();
            Audit(name, pid, "VAULT OUT [" + g.Tag + "] " + prefab + " x" + amount);
            SendBack(sender, 0, back);
            Result(sender, true, "s_vault_out", Label(prefab, amount));
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        /// <summary>
        /// Coins come from the player's inventory or bank. Inventory coins are already taken by the
        /// client, so failures refund only those.
        /// </summary>
        public static void RPC_CoinsDeposit(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            int amount; bool fromBank;
            try { amount = pkg.ReadInt(); fromBank = pkg.ReadBool(); } catch { return; }
            if (amount <= 0) return;
            // A failed deposit must not eat the player's coins — they go back where they
            // came from, same as item rejections.
            long backCoins = fromBank ? 0 : amount;
            if (!Resolve(sender, out var pid, out var name)) { SendBack(sender, backCoins, (ItemRecord)null); Result(sender, false, "s_unresolved"); return; }
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            string fail = null;
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(me, Perm.VaultDeposit)) fail = "@s_no_perm";
            else if (amount > 10000000) fail = "@s_bad_amount";
            else if (fromBank && !Market.Available) fail = "@s_no_market";
            else if (fromBank && !Market.TryDebit(pid, name, amount, "[" + g.Tag + "] " + g.Name)) fail = "@s_bank_low";
            if (fail != null) { SendBack(sender, backCoins, (ItemRecord)null); Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            // The bank was debited in the checks, so reaching here means the coins are secured.
            g.Coins += amount;
            g.AddLog(LogKind.CoinsIn, name, "", "", amount, fromBank ? "bank" : "");
            Save();
            Audit(name, pid, "COINS IN [" + g.Tag + "] " + amount + (fromBank ? " from bank" : "") + " | guild " + g.Coins);
            Result(sender, true, "s_coins_in", amount, g.Coins);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        // Coins leave the guild into the player's inventory or bank; every rank but the
        // leader's is bound by its daily limit.
        public static void RPC_CoinsWithdraw(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();
            int amount; bool toBank;
            try { amount = pkg.ReadInt(); toBank = pkg.ReadBool(); } catch { return; }
            if (amount <= 0) return;
            if (!Resolve(sender, out var pid, out var name)) return;
            var g = GuildOf(pid);
            var me = g?.Find(pid);
            // The counter is rolled over to today before the limit check.
            ResetDay(me);
            string fail = null;
            if (g == null) fail = "@s_not_member";
            else if (!g.Can(me, Perm.VaultCoins)) fail = "@s_no_perm";
            else if (g.Coins < amount) fail = "@s_guild_poor|" + g.Coins;
            else if (toBank && !Market.Available) fail = "@s_no_market";
            else if (me.Rank != 0)
            {
                // A limit of 0 means unlimited. With a limit of 500, 400 taken and a request of
                // 200, it fails and reports 100 left.
                var limit = me.Rank < g.Ranks.Count ? g.Ranks[me.Rank].DailyCoinLimit : 0;
                if (limit > 0 && me.WithdrawnToday + amount > limit)
                    fail = "@s_daily_limit|" + limit + "|" + Math.Max(0L, limit - me.WithdrawnToday);
            }
            if (fail != null) { Result(sender, false, "s_raw", fail); SendData(sender, pid); return; }
            g.Coins -= amount;
            // The leader is exempt from the limit but is still counted.
            me.WithdrawnToday += amount;
            if (toBank) Market.Credit(pid, name, amount, "[" + g.Tag + "] " + g.Name);
            else SendBack(sender, amount, (ItemRecord)null);
            g.AddLog(LogKind.CoinsOut, name, "", "", amount, toBank ? "bank" : "");
            Save();
            Audit(name, pid, "COINS OUT [" + g.Tag + "] " + amount + (toBank ? " to bank" : "") + " | guild " + g.Coins);
            Result(sender, true, "s_coins_out", amount, g.Coins);
            SendData(sender, pid);
            PingMembers(g, sender);
        }

        #endregion
    }
}
