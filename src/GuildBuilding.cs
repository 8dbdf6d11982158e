using System;
using System.Collections.Generic;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// A guild building: a piece tagged with its builder's guild and furnished with the pieces of its layout.
    /// Members use an armory or warehouse to open the vault, a barracks to toggle the guild's respawn point and
    /// the others to open the guild overview; a signpost shows the guild's description.
    /// </summary>
    public class GuildBuilding : MonoBehaviour
    {
        private const string PlacedKey = "Guilds_PlacedT";
        private const string AckKey = "Guilds_Ack";
        private const string FurnishedKey = "Guilds_Furnished";
        private const string BKey = "Guilds_BKey";
        private const string LayoutKey = "Guilds_Layout";
        /// <summary>
        /// TryFurnish compares this with the layout stored on the ZDO; a lower stored value
        /// triggers a refit.
        /// </summary>
        private const int LayoutVersion = 2; // bump whenever the kits change, so the next build-over rebuilds the inside

        internal static readonly List<GuildBuilding> Instances = new List<GuildBuilding>();

        public string Kind = "";

        private ZNetView _nv;
        private Piece _piece;
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
        }

        private void OnEnable()
        {
            Instances.Add(this);
        }

        private void OnDisable()
        {
            Instances.Remove(this);
        }

        private bool _removing;

        private void Start()
        {
            if (_nv == null || !_nv.IsValid()) return;
            // The furniture preview under the model goes; the real pieces are placed by TryFurnish.
            Transform ghost = transform.Find("Model");
            if (ghost != null) { Transform preview = ghost.Find("FurniturePreview"); if (preview != null) Destroy(preview.gameObject); }
            Tick();
            // Tick repeats every 3 s because the host acknowledgement, the ownership change or the
            // two-minute timeout may arrive later.
            InvokeRepeating("Tick", 2f, 3f);
        }

        public long GuildId
        {
            get { return _nv != null && _nv.IsValid() ? _nv.GetZDO().GetLong("Guilds_Building", 0L) : 0L; }
        }

        internal BuildingDef Def { get { return Buildings.Find(Kind); } }

        // ----- BEING FURNISHED: ADOPT, WAIT (FOR ONE HOST ACK), THEN FURNISH THE SOCKETS -----

        private void Tick()
        {
            Adopt();
            TryFurnish();
        }

        /// <summary>Tags a freshly placed building of ours that has no guild yet with the builder's guild, a
        /// timestamp and a furniture key, and registers it. Furnishing then waits for one host acknowledgement
        /// or two minutes, whichever comes first.</summary>
        private void Adopt()
        {
            // Only the owner that placed the piece tags it, and only once, since a non-zero
            // GuildId ends this.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || GuildId != 0L || _piece == null || !_piece.IsCreator()) return;
            MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
            if (me == null) return;
            ZDO z = _nv.GetZDO();
            z.Set("Guilds_Building", me.GuildId);
            z.Set(PlacedKey, DateTime.UtcNow.Ticks);
            // Key that links furniture to this building; the Range minimum of 1 keeps it non-zero.
            z.Set(BKey, UnityEngine.Random.Range(1, int.MaxValue) * 7919L + DateTime.UtcNow.Ticks % 100000L);
            GuildClient.RegisterBuilding(z.m_uid, Kind, transform.position);
        }

        internal void Acknowledge()
        {
            if (_nv == null || !_nv.IsValid()) return;
            // Ownership is claimed because only the owner writes the ZDO and furnishes.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            _nv.GetZDO().Set(AckKey, true);
            TryFurnish();
        }

        // ----- FURNITURE -----

        private long FurnitureKeyOfThis()
        {
            ZDO z = _nv.GetZDO();
            long k = z.GetLong(BKey, 0L);
            // Buildings with no key, such as ones not adopted here, get one the first time they
            // are furnished.
            if (k == 0L)
            {
                k = UnityEngine.Random.Range(1, int.MaxValue) * 7919L + DateTime.UtcNow.Ticks % 100000L;
                z.Set(BKey, k);
            }
            return k;
        }

        /// <summary>Places the furniture of this building's layout. Runs on the building's owner, once the host
        /// has acknowledged the building or two minutes have passed. Every furniture piece carries
        /// Guilds_Furniture, Guilds_FurnOf = the building's own key and Guilds_PartGid; a gate's doors also
        /// Guilds_GateDoor. A building furnished with an older layout is emptied and furnished anew.</summary>
        private void TryFurnish()
        {
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || ZNetScene.instance == null) return;
            ZDO z = _nv.GetZDO();
            if (z.GetLong("Guilds_Building", 0L) == 0L) return;
            if (z.GetBool(FurnishedKey, false))
            {
                if (z.GetInt(LayoutKey, 1) >= LayoutVersion) return;
                // An older layout: out with it, then the new one in.
                RemoveFurniture();
                // RemoveFurniture sets the guard; it is cleared so the building can be emptied
                // again later.
                _removing = false;
                z.Set(FurnishedKey, false);
            }

            long placed = z.GetLong(PlacedKey, 0L);
            // Buildings without a timestamp are furnished at once; otherwise TryFurnish waits for
            // the ack or for 2 minutes.
            if (placed != 0L && !z.GetBool(AckKey, false) &&
                DateTime.UtcNow - new DateTime(placed, DateTimeKind.Utc) < TimeSpan.FromMinutes(2)) return;

            BuildingDef def = Def;
            if (def == null) return;
            // Marked before placing, so a later tick never places the pieces twice.
            z.Set(FurnishedKey, true);
            z.Set(LayoutKey, LayoutVersion);

            long furnKey = FurnitureKeyOfThis();
            long gid = z.GetLong("Guilds_Building", 0L);
            long creator = _piece != null ? _piece.GetCreator() : 0L;
            int n = 0;
            foreach (FurnitureSpot f in def.Furniture)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(f.Prefab);
                // Missing prefabs are skipped; the layout is still marked as done.
                if (prefab == null) continue;
                Vector3 world = transform.TransformPoint(f.Pos);
                Quaternion rot = transform.rotation * Quaternion.Euler(0f, f.Yaw, 0f);
                GameObject go = Instantiate(prefab, world, rot);
                Piece fp = go.GetComponent<Piece>();
                if (fp != null && creator != 0L) fp.SetCreator(creator, UserInfo.GetLocalUser().UserId);
                ZNetView fv = go.GetComponent<ZNetView>();
                if (fv != null && fv.IsValid())
                {
                    fv.GetZDO().Set("Guilds_Furniture", true);
                    fv.GetZDO().Set("Guilds_FurnOf", furnKey);
                    fv.GetZDO().Set("Guilds_PartGid", gid);
                    if (Kind == "gate" && go.GetComponent<Door>() != null) fv.GetZDO().Set("Guilds_GateDoor", true);
                }
                n++;
            }
            Plugin.Log.LogInfo("Guild building " + Kind + " built from " + n + " pieces.");
        }

        /// <summary>Pulls down this building's own pieces (Guilds_FurnOf = its key) within 25 m. Runs when the
        /// building itself comes down.</summary>
        internal void RemoveFurniture()
        {
            if (_removing || _nv == null || !_nv.IsValid()) return;
            // Set before the key check, so a building with no key also stops further attempts.
            _removing = true;
            long key = _nv.GetZDO().GetLong(BKey, 0L);
            if (key == 0L) return;
            List<Piece> found = new List<Piece>();
            // Only pieces within 25 m are searched, so furniture placed further out is left
            // standing.
            Piece.GetAllPiecesInRadius(transform.position, 25f, found);
            foreach (Piece f in found)
            {
                if (f == null || f.gameObject == gameObject) continue;
                ZNetView fv = f.GetComponent<ZNetView>();
                if (fv == null || !fv.IsValid() || fv.GetZDO().GetLong("Guilds_FurnOf", 0L) != key) continue;
                WearNTear wnt = f.GetComponent<WearNTear>();
                if (wnt != null) wnt.Remove(false);
                else { fv.ClaimOwnership(); ZNetScene.instance.Destroy(f.gameObject); }
            }
        }

        private bool Mine(out GuildInfo g)
        {
            g = GuildClient.Guild(GuildId);
            MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
            return g != null && me != null && me.GuildId == g.Id;
        }

        internal string HoverText()
        {
            GuildInfo g = GuildClient.Guild(GuildId);
            string loc = Loc.T("b_" + Kind);
            if (g == null) return Localization.instance.Localize(loc + "\n<color=#9A9A9A>" + Loc.T("building_unowned") + "</color>");
            loc = "<color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color>\n" + loc;
            bool mine = Mine(out _);
            string use = "\n[<color=yellow><b>$KEY_Use</b></color>] ";
            switch (Kind)
            {
                case "armory": if (mine) loc += use + Loc.T("bu_armory"); break;
                case "warehouse": if (mine) loc += use + Loc.T("bu_warehouse"); break;
                case "longhouse":
                    loc += "\n" + Loc.T("bh_longhouse");
                    if (mine) loc += use + Loc.T("bu_longhouse");
                    break;
                case "barracks":
                    // The text shows the action a press will do, either clearing or setting the
                    // spawn.
                    if (mine) loc += use + Loc.T(Territory.BarracksSpawnAt(g.Id, transform.position) ? "bu_barracks_off" : "bu_barracks_on");
                    break;
                case "gate":
                    loc += "\n" + Loc.T("bh_gate_members");
                    if (mine) loc += use + Loc.T("bu_guild");
                    break;
                case "signpost":
                    if (!string.IsNullOrEmpty(g.Description)) loc += "\n<color=#C9C2B0>" + g.Description + "</color>";
                    loc += "\n" + Loc.T("bh_signpost", g.LeaderName, g.MemberCount, g.Level);
                    break;
                default:
                    if (mine) loc += use + Loc.T("bu_guild");
                    break;
            }
            return Localization.instance.Localize(loc);
        }

        internal bool Use(Humanoid user)
        {
            GuildInfo g;
            if (!Mine(out g))
            {
                GuildInfo owner = GuildClient.Guild(GuildId);
                // Signposts stay silent for non-members, who can still read them.
                if (Kind != "signpost")
                    user.Message(MessageHud.MessageType.Center, owner != null ? Loc.T("building_foreign", "[" + owner.Tag + "] " + owner.Name) : Loc.T("building_unowned"));
                return false;
            }
            switch (Kind)
            {
                case "armory": GuildUI.OpenVault(true); return true;
                case "warehouse": GuildUI.OpenVault(false); return true;
                // Toggles the guild's respawn point at this barracks.
                case "barracks":
                    bool off = Territory.BarracksSpawnAt(g.Id, transform.position);
                    Territory.SetBarracksSpawn(g.Id, off ? (Vector3?)null : transform.position);
                    user.Message(MessageHud.MessageType.Center, Loc.T(off ? "banner_spawn_cleared" : "barracks_spawn_set"));
                    return true;
                case "signpost": return false;
                default: GuildUI.OpenOverview(); return true;
            }
        }

        internal static GuildBuilding Nearest(long gid, string kind, Vector3 pos, float radius)
        {
            GuildBuilding best = null;
            // Starts at the radius squared, so nothing further away is ever returned; on equal
            // distance the later one wins.
            float bestD = radius * radius;
            foreach (GuildBuilding b in Instances)
            {
                if (b == null || b.Kind != kind || b.GuildId != gid) continue;
                float d = (b.transform.position - pos).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = b; }
            }
            return best;
        }

        public static void RPC_Ack(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            GuildBuilding b = go != null ? go.GetComponent<GuildBuilding>() : null;
            if (b != null) b.Acknowledge();
        }
    }

    /// <summary>Hover text and use for the guild building this point belongs to.</summary>
    public class GuildBuildingPoint : MonoBehaviour, Hoverable, Interactable
    {
        private GuildBuilding _b;

        private GuildBuilding B
        {
            // Looked up once and cached; it is searched again while still null.
            get { if (_b == null) _b = GetComponentInParent<GuildBuilding>(); return _b; }
        }

        public string GetHoverText() { return B != null ? B.HoverText() : ""; }
        public string GetHoverName() { return B != null ? Loc.T("b_" + B.Kind) : ""; }
        public float GetHoverOffset() { return 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && B != null && B.Use(user); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
