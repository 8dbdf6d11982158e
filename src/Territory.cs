using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// Guild territory: a square claim around each banner, marked by glowing ground borders
    /// and corner posts. Your guild's banner grants a tier-scaled regen buff, and perks apply
    /// by claim or by the guild of a piece's creator.
    /// </summary>
    internal static class Territory
    {
        public const float BannerRange = 12f;

        static readonly Dictionary<long, LineRenderer> Borders = new Dictionary<long, LineRenderer>();
        static readonly Dictionary<long, string> BorderKeys = new Dictionary<long, string>();
        static readonly Dictionary<long, GameObject> Posts = new Dictionary<long, GameObject>(); // corner markers: wood post, colored rings and cap, flag and light
        static readonly Dictionary<long, string> PostKeys = new Dictionary<long, string>(); // inputs that decide the geometry
        static Material _lineMat;
        static Material _throughMat; // tinted, depth-test off: shows the line through terrain
        static float _timer;
        static bool _groundMiss;
        // Temporary regen-bonus status effects (one per tier index 0/1/2), hashed once.
        static readonly int[] RegenHash = new int[3];
        static readonly SE_Stats[] RegenSE = new SE_Stats[3];
        static Material _postWood, _postCap; // post material; cap material is per banner color

        public static GuildInfo At(Vector3 p, float margin)
        {
            foreach (var g in GuildClient.GuildList)
                if (g.Contains(p, margin)) return g;
            return null;
        }

        // ===== perks =====
        /// <summary>An item creator's tier perk: only if their guild still stands its banner.</summary>
        public static float CreatorPerk(Component c, string id)
        {
            var p = c.GetComponent<Piece>();
            if (p == null) return 0f;
            var cg = GuildClient.GuildOfPlayer(p.GetCreator());
            if (cg == null || !cg.HasBanner) return 0f;
            int t = cg.Tier(id);
            return t <= 0 ? 0f : Progress.Value(id, t);
        }

        /// <summary>Perk value at a world point (0 outside any guild's claim).</summary>
        public static float Perk(Vector3 p, string id)
        {
            var g = At(p, 0f);
            if (g == null) return 0f;
            int t = g.Tier(id);
            return t <= 0 ? 0f : Progress.Value(id, t);
        }

        // ===== banner placement =====
        /// <summary>Placement check for a guild banner: null = OK, else a reason. Server re-checks.</summary>
        public static string CanPlaceBanner(Vector3 pos)
        {
            var mb = GuildClient.Member(GuildClient.LocalPid);
            if (mb == null) return Loc.T("banner_need_guild");
            if (!GuildClient.Has(mb, Perm.Banner)) return Loc.T("banner_no_perm");
            var g = GuildClient.Guild(mb.GuildId);
            if (g == null) return Loc.T("banner_need_guild");
            if (g.HasBanner) return Loc.T("banner_exists_here", Mathf.RoundToInt(g.BannerPos.x), Mathf.RoundToInt(g.BannerPos.z)); // one banner per guild

            // This is the claim's half size at the current territory tier. Two claims clash when
            // both axis gaps are below the sum of the halves plus TerritoryGap. For example, with
            // halves 10 and 15 and a gap of 5, banners less than 30 apart on both x and z are
            // refused.
            float half = (GuildClient.TerritoryBase + g.Tier("territory") * GuildClient.TerritoryPer) / 2f;
            foreach (var other in GuildClient.GuildList)
            {
                if (other == g || !other.HasBanner) continue;
                float need = half + other.Half + GuildClient.TerritoryGap;
                // This is the square-overlap test. A banner that is far enough apart on either
                // axis alone is allowed.
                if (Mathf.Abs(other.BannerPos.x - pos.x) < need && Mathf.Abs(other.BannerPos.z - pos.z) < need)
                    return Loc.T("banner_too_close", "[" + other.Tag + "] " + other.Name);
            }
            return null;
        }

        // ===== respawn preference =====
        // Stored in PlayerPrefs per local player and guild.
        static string SpawnKey(long gid) { return "Guilds_Spawn_" + GuildClient.LocalPid + "_" + gid; }
        public static bool WantsBannerSpawn(long gid)
        {
            try { return PlayerPrefs.GetInt(SpawnKey(gid), 0) == 1; } catch { return false; }
        }
        static string BarracksKey(long gid) { return "Guilds_SpawnB_" + GuildClient.LocalPid + "_" + gid; }
        public static bool BarracksSpawn(long gid, out Vector3 pos)
        {
            pos = Vector3.zero;
            try
            {
                string s = PlayerPrefs.GetString(BarracksKey(gid), "");
                string[] p = s.Split(';');
                // A value that is empty or malformed does not give three parts and is treated as
                // having no preference. A parse failure is caught below and gives false as well.
                if (p.Length != 3) return false;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                pos = new Vector3(float.Parse(p[0], inv), float.Parse(p[1], inv), float.Parse(p[2], inv));
                return true;
            }
            catch { return false; }
        }
        public static bool BarracksSpawnAt(long gid, Vector3 at)
        {
            Vector3 b;
            // A stored barracks counts as this one when it is within 2 units, because the squared
            // distance is below 4.
            return BarracksSpawn(gid, out b) && (b - at).sqrMagnitude < 4f;
        }
        public static void SetBarracksSpawn(long gid, Vector3? pos)
        {
            try
            {
                if (pos.HasValue)
                {
                    var v = pos.Value;
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // The invariant culture keeps '.' as the decimal mark, so the ';' separator
                    // and the parse above still match under any locale.
                    PlayerPrefs.SetString(BarracksKey(gid), v.x.ToString(inv) + ";" + v.y.ToString(inv) + ";" + v.z.ToString(inv));
                    PlayerPrefs.SetInt(SpawnKey(gid), 0); // a barracks preference outranks banner respawn
                }
                else PlayerPrefs.DeleteKey(BarracksKey(gid));
                PlayerPrefs.Save();
            }
            catch { }
        }

        /// <summary>Placement check for an upgrade-able guild building — must be on your own
        /// land, with its kind-cap open.</summary>
        public static string CanPlaceBuilding(string kind, Vector3 pos)
        {
            var mb = GuildClient.Member(GuildClient.LocalPid);
            if (mb == null) return Loc.T("banner_need_guild");
            if (!GuildClient.Has(mb, Perm.Buildings)) return Loc.T("building_no_perm");
            var g = GuildClient.Guild(mb.GuildId);
            if (g == null || !g.HasBanner) return Loc.T("btn_need_banner");
            if (!g.Contains(pos, 0f)) return Loc.T("building_outside");
            int cap = g.Limit(kind);
            if (g.Count(kind) >= cap) return Loc.T("building_limit", Loc.T("b_" + kind), g.Count(kind), cap);
            return null;
        }

        public static void SetBannerSpawn(long gid, bool on)
        {
            try
            {
                if (on) PlayerPrefs.DeleteKey(BarracksKey(gid)); // wanting the banner cancels a barracks preference
                PlayerPrefs.SetInt(SpawnKey(gid), on ? 1 : 0);  // key stays "Spawn_" — it's a saved player preference
                PlayerPrefs.Save();
            }
            catch { }
        }

        public static void CreateStatusEffects()
        {
            for (int i = 0; i < 3; i++)
            {
                float mult = Progress.Value("regen", i + 1);
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "Guilds_Regen" + (i + 1);
                se.m_name = Loc.T("se_regen_name");
                se.m_tooltip = Loc.T("se_regen_tip", Mathf.RoundToInt((mult - 1f) * 100f));
                // The TTL is longer than Update's 0.5s interval, so the buff does not lapse
                // between refreshes. After you leave the guild or the banner is gone, it wears off
                // within 4s.
                se.m_ttl = 4.0f; // refreshed every 0.5s
                se.m_healthRegenMultiplier = mult;
                se.m_staminaRegenMultiplier = mult;
                se.m_eitrRegenMultiplier = mult;
                RegenSE[i] = se;
                RegenHash[i] = se.name.GetStableHashCode(); // stable across clients; GetHashCode is salted per run
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            }
        }
        public static void SetEffectIcons(Sprite icon)
        {
            foreach (var se in RegenSE) if (se != null) se.m_icon = icon;
        }

        /// <summary>Called every frame from Plugin.Update; does its own throttle.</summary>
        public static void Update()
        {
            // This timer is shared by the buff refresh and the border or post update, and both run
            // at most every 0.5s.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                var g = GuildClient.MyGuild;
                // per-player buff, from your own guild's banner — granted even while inside another guild's claim,
                // since the effect only cares about YOUR banner, not the ground beneath you
                if (g != null && g.HasBanner)
                {
                    // The tier is capped at 3 to match the three effects. A zero hash means
                    // CreateStatusEffects has not run, so nothing is added.
                    int t = Math.Min(g.Tier("regen"), 3);
                    if (t > 0 && RegenHash[t - 1] != 0)
                        p.GetSEMan().AddStatusEffect(RegenHash[t - 1], true);
                }

                UpdateBorders(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Territory update: " + e.Message);
                // After an exception the next try is delayed to 10s, so a repeating error does not
                // flood the log twice a second.
                _timer = 10f;
            }
        }

        static void UpdateBorders(Player p)
        {
            bool build = p.InPlaceMode();
            var hover = p.GetHoverObject();
            // Hovering a guild banner counts as build mode, so its claim lines show while you look
            // at it.
            if (!build && hover != null && hover.GetComponentInParent<GuildBanner>() != null) build = true;

            var keep = new HashSet<long>();
            var keepPosts = new HashSet<long>();
            foreach (var g in GuildClient.GuildList)
            {
                if (!g.HasBanner) continue;
                var off = p.transform.position - g.BannerPos;
                // This is the Chebyshev distance outside the square claim, and it is zero or
                // negative while standing inside. For example, with Half = 10 and an offset of
                // (30, 5), outside = 20.
                float outside = Mathf.Max(Mathf.Abs(off.x), Mathf.Abs(off.z)) - g.Half;
                if (outside > 250f) continue;             // nowhere near — don't keep it generated
                keepPosts.Add(g.Id);
                DrawPosts(g);
                // Posts are kept up to 250 beyond the claim and are always drawn. The border line
                // is drawn only in build mode, or when hovering a banner, and only within 120.
                if (!build || outside >= 120f) continue;  // beyond that a corner line is off screen anyway
                keep.Add(g.Id);
                DrawBorder(g);
            }
            Prune(Borders, keep);
            Prune(Posts, keepPosts);
            // prune cache keys for retired generated objects too, so the dictionary doesn't keep entries forever across many banner placements
            var stale = new List<long>();
            foreach (var k in BorderKeys.Keys) if (!Borders.ContainsKey(k)) stale.Add(k);
            foreach (var k in stale) BorderKeys.Remove(k);
            stale.Clear();
            foreach (var k in PostKeys.Keys) if (!Posts.ContainsKey(k)) stale.Add(k);
            foreach (var k in stale) PostKeys.Remove(k);
        }

        static void Prune<T>(Dictionary<long, T> dict, HashSet<long> keep) where T : UnityEngine.Object
        {
            var gone = new List<long>();
            foreach (var kv in dict) if (!keep.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var k in gone)
            {
                // Borders holds LineRenderer components, which are destroyed through their
                // GameObject; Posts holds GameObjects, which are destroyed directly. The Unity
                // null check skips objects that are already destroyed.
                var l = dict[k]; if (l != null) { var c = l as Component; UnityEngine.Object.Destroy(c != null ? c.gameObject : l); }
                dict.Remove(k);
            }
        }

        /// <summary>Ground height at a world x/z.</summary>
        static float Ground(float x, float z)
        {
            // ZoneSystem.GetGroundHeight can miss for a freshly-generated zone (its heightmap not built yet) — but the world generator itself is pure noise, always available — so fall back to it
            float h;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out h))
                return h;
            _groundMiss = true;
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
        }

        // ===== drawing =====
        /// <summary>A looping world-space line with the given material, casting no shadows.</summary>
        static LineRenderer MakeLine(string name, Material mat, float width)
        {
            var go = new GameObject(name);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = mat;
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>Thin glowing line on the ground at the claim edge,
        /// with a faint copy that shows through terrain.</summary>
        static void DrawBorder(GuildInfo g)
        {
            // the border is baked into line points (Ground() queried per point, heavy via ZoneSystem) —
            // only rebuild when something that actually changes the geometry changed
            string key = g.BannerPos + "|" + g.Half + "|" + g.ColorHex;
            LineRenderer cached;
            string cachedKey;
            if (Borders.TryGetValue(g.Id, out cached) && cached != null && BorderKeys.TryGetValue(g.Id, out cachedKey) && cachedKey == key)
                return;

            // assume the lines will line up with terrain unless we find out otherwise below
            _groundMiss = false;

            if (_lineMat == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader != null) _lineMat = new Material(shader);
            }
            if (_throughMat == null)
            {
                // Hidden/Internal-Colored with depth test off, so cliffs and ridges don't hide the border.
                var shader = Shader.Find("Hidden/Internal-Colored");
                if (shader != null)
                {
                    _throughMat = new Material(shader);
                    _throughMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    _throughMat.SetInt("_ZWrite", 0);
                    _throughMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    _throughMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    _throughMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                }
            }

            LineRenderer lr;
            if (!Borders.TryGetValue(g.Id, out lr) || lr == null)
            {
                lr = MakeLine("Guilds_Border_" + g.Id, _lineMat, 0.22f);
                Borders[g.Id] = lr;
                // second copy drawn over everything — reads through trees/ridges
                if (_throughMat != null)
                {
                    var over = MakeLine("Through", _throughMat, 0.12f);
                    over.transform.SetParent(lr.transform, false);
                }
            }
            BorderKeys[g.Id] = key;
            var pts = new List<Vector3>();
            float h = g.Half;
            var c = g.BannerPos;

            // the square, drawn from its corners, one point every ~1m. Each point takes the HIGHEST
            // ground of five probes around it, so the line stays above whatever it runs over
            // instead of dipping through slopes; it rides ~0.45m up off that ground.
            var corners = new[] { new Vector2(-h, -h), new Vector2(h, -h), new Vector2(h, h), new Vector2(-h, h) };
            for (int s = 0; s < 4; s++)
            {
                var a = corners[s];
                var b = corners[(s + 1) % 4];
                // The side is split into about one segment per metre, with at least two. For
                // example, a side 2h = 30 long gives 30 steps. The loop stops before i reaches
                // steps, so each corner is added only once; the start of the next side supplies
                // it, and loop closes the last gap.
                int steps = Mathf.Max(2, Mathf.CeilToInt((b - a).magnitude));
                for (int i = 0; i < steps; i++)
                {
                    var t = Vector2.Lerp(a, b, i / (float)steps);
                    float x = c.x + t.x, z = c.z + t.y;
                    // This takes the highest of five probes, the point itself and four more 0.6m
                    // away along x and z. Taking the lowest instead would let the line sink into
                    // the uphill side of a slope.
                    float ground = Mathf.Max(Ground(x, z), Mathf.Max(Ground(x + 0.6f, z), Mathf.Max(Ground(x - 0.6f, z), Mathf.Max(Ground(x, z + 0.6f), Ground(x, z - 0.6f)))));
                    pts.Add(new Vector3(x, ground + 0.45f, z));
                }
            }
            // Points drawn from WorldGenerator heights are only an approximation, so the stored
            // key is made not to match on purpose. The next call then sees a stale key and
            // rebuilds, and it keeps doing so until every probe is answered by ZoneSystem.
            if (_groundMiss) BorderKeys[g.Id] = key + "|retry"; // mismatched on purpose — next tick rebuilds once a zone's heightmap exists, instead of caching the approximation as if it were final
            var pa = pts.ToArray();
            var col = g.Color;
            col.a = 0.95f;
            lr.startColor = lr.endColor = col;
            lr.positionCount = pa.Length;
            lr.SetPositions(pa);
            var throughLine = lr.transform.childCount > 0 ? lr.transform.GetChild(0).GetComponent<LineRenderer>() : null;
            if (throughLine != null)
            {
                var thin = g.Color; thin.a = 0.35f;
                throughLine.startColor = throughLine.endColor = thin;
                throughLine.positionCount = pa.Length;
                throughLine.SetPositions(pa);
            }
        }

        // ----- four corner posts at the claim's corners — wood pole, guild-colored
        //       rings and cap, a flag and a point light — so a claim reads from afar.
        static void DrawPosts(GuildInfo g)
        {
            string key = g.BannerPos + "|" + g.Half + "|" + g.ColorHex;
            GameObject post;
            string oldKey;
            // A rebuild happens when there is no post, when it was destroyed, or when its key is
            // missing or differs. The key is the banner position, half size and colour, the same
            // inputs the border uses.
            bool rebuild = !(Posts.TryGetValue(g.Id, out post) && post != null && PostKeys.TryGetValue(g.Id, out oldKey) && oldKey == key);
            if (rebuild)
            {
                if (post != null) UnityEngine.Object.Destroy(post);
                // Nothing is stored before this return, so a missing banner material simply leads
                // to another try on the next call.
                if (BannerModel.PartsMaterial == null) return;
                if (_postWood == null)
                {
                    _postWood = new Material(BannerModel.PartsMaterial);
                    _postWood.mainTexture = Solid(new Color(0.42f, 0.27f, 0.14f));
                    _postCap = new Material(BannerModel.PartsMaterial); // color per guild, below
                }
                // Each guild gets its own copy of the cap material, because the colour lives in
                // the texture, and a shared material would recolour every guild's posts.
                var cap = new Material(_postCap); cap.mainTexture = Solid(g.Color);
                // the flag gets its own material, tinted with the guild color (falls back to the cap material)
                var flagShader = Shader.Find("Sprites/Default");
                var flag = flagShader != null ? new Material(flagShader) : cap;
                flag.color = new Color(g.Color.r, g.Color.g, g.Color.b, 1f);
                post = new GameObject("Guilds_Posts_" + g.Id);
                for (int i = 0; i < 4; i++)
                {
                    var pole = new GameObject("Corner" + i);
                    pole.transform.SetParent(post.transform, false);
                    var t = pole.transform;
                    Primitive(PrimitiveType.Cylinder, t, new Vector3(0f, 0.9f, 0f), new Vector3(0.26f, 1.9f, 0.26f), _postWood);
                    Primitive(PrimitiveType.Cylinder, t, new Vector3(0f, 2.15f, 0f), new Vector3(0.32f, 0.06f, 0.32f), cap);
                    Primitive(PrimitiveType.Cylinder, t, new Vector3(0f, 1.2f, 0f), new Vector3(0.3f, 0.05f, 0.3f), cap);
                    Primitive(PrimitiveType.Cube, t, new Vector3(0f, 2.95f, 0f), new Vector3(0.36f, 0.22f, 0.36f), cap);
                    Primitive(PrimitiveType.Cube, t, new Vector3(0.38f, 2.45f, 0f), new Vector3(0.62f, 0.42f, 0.03f), flag);
                    var lg = new GameObject("Light");
                    lg.transform.SetParent(t, false); lg.transform.localPosition = new Vector3(0f, 3.3f, 0f);
                    var lt = lg.AddComponent<Light>();
                    lt.type = LightType.Point; lt.color = g.Color; lt.range = 7f; lt.intensity = 1.2f;
                    lt.shadows = LightShadows.None;
                }
                Posts[g.Id] = post;
                PostKeys[g.Id] = key;
            }
            // Corners are re-placed on the ground every call, so they settle once the terrain has loaded.
            float h = g.Half; var c = g.BannerPos;
            var corners = new[] { new Vector2(-h, -h), new Vector2(h, -h), new Vector2(h, h), new Vector2(-h, h) };
            // Children 0 to 3 are the corner poles, in the same order as corners. The Light is a
            // child of each pole, not of post, so the indices do not shift.
            for (int i = 0; i < 4 && i < post.transform.childCount; i++)
            {
                var col = corners[i];
                float x = c.x + col.x, z = c.z + col.y;
                // The corners are placed again on every call, even when nothing is rebuilt, so a
                // post first set on a fallback height moves onto the real ground once the zone
                // loads.
                post.transform.GetChild(i).position = new Vector3(x, Ground(x, z), z);
            }
        }

        static void Primitive(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            var o = GameObject.CreatePrimitive(type);
            var col = o.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col); // posts must not be solid
            o.transform.SetParent(parent, false);
            // This sets the world position after parenting, so the offsets are world coordinates
            // rather than pole-local ones. DrawPosts moves the pole afterwards, and the children
            // keep these world offsets relative to the pole's old place.
            o.transform.position = pos; o.transform.localScale = scale;
            o.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = new Color(c.r, c.g, c.b, 1f);
            t.SetPixels(px); t.Apply(false, true);
            return t;
        }

        /// <summary>Drop every border line and corner post spawned here.</summary>
        public static void Reset()
        {
            foreach (var kv in Borders) if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            foreach (var kv in Posts) if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            Borders.Clear(); BorderKeys.Clear(); Posts.Clear(); PostKeys.Clear();
        }

        /// <summary>Patch the game methods that place/protect the banner and respawn at it; skipped gracefully if a game update renames any.</summary>
        public static void ApplyOptionalPatches(Harmony harmony)
        {
            TryPatch(harmony, AccessTools.Method(typeof(Player), "PlacePiece"), nameof(PlacePrefix), "placing the guild banner");
            TryPatch(harmony, AccessTools.Method(typeof(Player), "CheckCanRemovePiece"), nameof(RemovePrefix), "protecting the guild banner");
            TryPatch(harmony, AccessTools.Method(typeof(Game), "FindSpawnPoint"), nameof(SpawnPrefix), "respawning at the guild banner");
            // Status effects are made here, after the patches, and whether or not any patch
            // succeeded.
            CreateStatusEffects();
        }

        static void TryPatch(Harmony harmony, System.Reflection.MethodInfo m, string prefix, string what)
        {
            try
            {
                if (m == null) { Plugin.Log.LogWarning("Game method for " + what + " not found — feature disabled."); return; }
                // A patch that fails is only logged, so one renamed game method does not stop the
                // others from being patched.
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Territory), prefix));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch for " + what + " failed: " + e.Message); }
        }

        // Placement guard: a banner needs a guild and the banner permission — and
        // guild buildings (GuildBuilding) are only placeable on your own land.
        static bool PlacePrefix(Player __instance, Piece __0)
        {
            try
            {
                // Only placement by the local player is checked. For other players the call goes
                // through as it is.
                if (__0 == null || __instance != Player.m_localPlayer) return true;
                var b = __0.GetComponent<GuildBuilding>();
                bool banner = __0.GetComponent<GuildBanner>() != null;
                if (!banner && b == null) return true;
                // The ghost's position is where the piece will land. The player's own position is
                // used only when the ghost cannot be read.
                var ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
                var pos = ghost != null ? ghost.transform.position : __instance.transform.position;
                // A GuildBuilding is checked as a building even when it also has a GuildBanner.
                string deny = b != null ? CanPlaceBuilding(b.Kind, pos) : CanPlaceBanner(pos);
                if (deny == null) return true;
                __instance.Message(MessageHud.MessageType.Center, deny);
                return false; // block placement
            }
            catch { return true; /* never block placement on our own bug */ }
        }

        // Removal guard: only members of the owning guild with the right permission remove its banner or buildings.
        static bool RemovePrefix(Player __instance, Piece __0, ref bool __result)
        {
            try
            {
                if (__0 == null) return true;
                var gb = __0.GetComponent<GuildBuilding>();
                if (gb != null)
                {
                    var g = GuildClient.Guild(gb.GuildId);
                    if (g == null) return true; // stale marker — don't guard
                    // own guild with building rights: removal allowed
                    var me = GuildClient.Member(GuildClient.LocalPid);
                    if (me != null && me.GuildId == g.Id && GuildClient.Has(me, Perm.Buildings))
                        return true;
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("building_cant_remove"));
                    // This sets the original result to "cannot remove", and the prefix returns
                    // false so the game method is skipped.
                    __result = false;
                    return false;
                }
                var b = __0.GetComponent<GuildBanner>();
                if (b == null) return true;
                var guild = GuildClient.Guild(b.GuildId);
                if (guild == null) return true; // stale marker — don't guard
                var mb = GuildClient.Member(GuildClient.LocalPid);
                if (mb != null && mb.GuildId == guild.Id && GuildClient.Has(mb, Perm.Banner)) return true;
                __instance.Message(MessageHud.MessageType.Center, Loc.T("banner_cant_remove"));
                __result = false;
                return false;
            }
            catch { return true; }
        }

        internal static float _spawnWait;

        // Respawn after death at the chosen barracks, or at the guild banner if unlocked and wanted;
        // waits up to 15s for the area to load, then falls back to the game's own spawn point.
        static bool SpawnPrefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            try
            {
                var afterDeath = Traverse.Create(__instance).Field("m_respawnAfterDeath").GetValue<bool>();
                // This only applies to respawn after death.
                if (!afterDeath) { _spawnWait = 0f; return true; }
                var g = GuildClient.MyGuild;
                if (g == null) return true;
                Vector3 barracksPos;
                bool toBarracks = BarracksSpawn(g.Id, out barracksPos);
                // Without a barracks preference, banner respawn needs a banner, a respawn tier
                // above zero and the preference to be turned on.
                if (!toBarracks && (!g.HasBanner || g.Tier("respawn") == 0 || !WantsBannerSpawn(g.Id))) return true;
                _spawnWait += dt;
                // After 15s of waiting this returns true and the game picks its own spawn point.
                // _spawnWait is not reset on this path, so later calls during the same respawn
                // keep falling back too; it is reset once the player has spawned (Patches), so a
                // later death starts the 15s limit again from zero.
                if (_spawnWait > 15f) return true;
                var dest = toBarracks ? barracksPos : g.BannerPos;
                // This moves the network reference point to the destination so that area streams
                // in. Until it is ready the prefix returns a false result, and the game tries
                // again on the next call.
                ZNet.instance.SetReferencePosition(dest);
                if (!ZNetScene.instance.IsAreaReady(dest)) { __result = false; return false; }
                if (toBarracks)
                {
                    // barracks gone after the area streamed → stale preference → don't hijack spawning on a dead point
                    var bld = GuildBuilding.Nearest(g.Id, "barracks", dest, 6f);
                    if (bld == null) { SetBarracksSpawn(g.Id, null); _spawnWait = 0f; return true; }
                    // The player spawns 4.2 units in front of the barracks. A banner spawn is
                    // offset (2.5, 0, 2.5) instead, so the player does not land on the banner
                    // itself.
                    dest = bld.transform.position + bld.transform.forward * 4.2f;
                }
                var spot = toBarracks ? dest : dest + new Vector3(2.5f, 0f, 2.5f);
                // This lifts the spawn 0.3 above the ground at the final spot so the player does
                // not start inside the terrain.
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                point = spot;
                usedLogoutPoint = false;
                _spawnWait = 0f;
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }
}
