using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// THE TERRITORY BARRIER: your own ground always, the ground of a guild you are at war with too, your allies'
    /// if the config lets you; anyone else's never. Standing inside a closed area you are led out, back to the
    /// last point you stood outside if it is close, otherwise just past the nearest edge.
    /// </summary>
    internal static class Barrier
    {
        /// <summary>
        /// Last position where no closed area held the player; only used as the pull target while
        /// _hasOutside is true and it lies within 10 m.
        /// </summary>
        private static Vector3 _lastOutside;
        private static bool _hasOutside;
        /// <summary>
        /// Id of the guild area the player was last announced in; 0 means none, so a change of id
        /// is what triggers the enter or leave message.
        /// </summary>
        private static long _inside;
        /// <summary>
        /// Starts at -10 so the first barrier message is not held back by the 3 s spacing.
        /// </summary>
        private static float _msgAt = -10f;

        private static readonly Dictionary<long, GameObject> Curtains = new Dictionary<long, GameObject>();
        /// <summary>
        /// Per guild, the position, size and colour string the curtain was last drawn with; Draw
        /// skips the rebuild while it matches.
        /// </summary>
        private static readonly Dictionary<long, string> CurtainKeys = new Dictionary<long, string>();

        /// <summary>May this client step onto owner's ground? His own guild always; anyone else per the barrier
        /// setting and the relation with him (war: always; alliance: if allies may enter).</summary>
        public static bool MayEnter(GuildInfo owner)
        {
            // With the barrier off or no owner, every ground is open.
            if (!GuildClient.BarrierEnabled || owner == null) return true;
            MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
            // A client with no member record of its own is kept out of every guarded area.
            if (me == null) return false;
            if (me.GuildId == owner.Id) return true;
            Relation r = owner.RelationWith(me.GuildId);
            return r == Relation.War || (r == Relation.Ally && GuildClient.AlliesCanEnter);
        }

        private static string Name(GuildInfo g)
        {
            return "<color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color>";
        }

        public static void Update()
        {
            Player p = Player.m_localPlayer;
            // Without a local player the remembered outside point and current area are dropped, so
            // a new player never gets pulled back to a stale spot.
            if (p == null) { _hasOutside = false; _inside = 0L; return; }
            try
            {
                // The pull runs on far more occasions than the curtains update.
                _curtainTimer -= Time.deltaTime;
                // Curtains are rebuilt at most every half second; the pull check below still runs
                // every frame.
                if (_curtainTimer <= 0f)
                {
                    _curtainTimer = 0.5f;
                    UpdateCurtains(p);
                }

                // Dead or teleporting players are not pulled, and their old outside point is
                // forgotten so the pull does not later snap them back across the map.
                if (p.IsDead() || p.IsTeleporting()) { _hasOutside = false; return; }
                Vector3 pos = p.transform.position;

                GuildInfo blocked = null;
                GuildInfo friendly = null;
                foreach (GuildInfo g in GuildClient.GuildList)
                {
                    if (!g.HasBanner || !g.Contains(pos, 0f)) continue;
                    // One closed area is enough to block, so the loop stops there; otherwise the
                    // last open area found wins the announcement.
                    if (MayEnter(g)) friendly = g; else { blocked = g; break; }
                }

                if (blocked == null)
                {
                    _lastOutside = pos;
                    _hasOutside = true;
                    Announce(friendly);
                    return;
                }

                // Lead to the last known outside point if it is close, otherwise to the nearest edge.
                Vector3 target;
                // sqrMagnitude < 100 means within 10 m. The stored point must also lie outside
                // this guild's square, because it may have been recorded before the area closed to
                // the player.
                if (_hasOutside && (pos - _lastOutside).sqrMagnitude < 100f && !blocked.Contains(_lastOutside, 0f))
                    target = _lastOutside;
                else
                    target = EdgeOutside(blocked, pos);

                Move(p, target);
                // The message appears at most once every 3 s while the player keeps being pushed
                // out.
                if (Time.time - _msgAt > 3f && MessageHud.instance != null)
                {
                    _msgAt = Time.time;
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        Loc.T("terr_barrier", Name(blocked)));
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Territory barrier: " + ex.Message);
            }
        }

        /// <summary>"Entering ground X" / "leaving Y" whenever you move from one guild's area to another's or
        /// out of it.</summary>
        private static void Announce(GuildInfo here)
        {
            // 0 stands for no guild, and that matches the initial _inside value.
            long now = here != null ? here.Id : 0L;
            // _inside is updated even when the HUD is missing, so the message is not shown late
            // once it appears.
            if (now == _inside || MessageHud.instance == null) { _inside = now; return; }
            GuildInfo left = _inside != 0L ? GuildClient.Guild(_inside) : null;
            _inside = now;
            if (here != null)
            {
                // Under a guild you're at war with: the enemy message.
                MemberInfo mine = GuildClient.Member(GuildClient.LocalPid);
                bool enemy = mine != null && mine.GuildId != here.Id && here.RelationWith(mine.GuildId) == Relation.War;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Loc.T(enemy ? "terr_enter_enemy" : "terr_enter", Name(here)));
            }
            else if (left != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    Loc.T("terr_leave", Name(left)));
        }

        /// <summary>Nearest point just outside g's square (1.5 m past its edge), set on the ground where it is
        /// known.</summary>
        private static Vector3 EdgeOutside(GuildInfo g, Vector3 pos)
        {
            Vector3 d = pos - g.BannerPos;
            float half = g.Half + 1.5f;
            Vector3 o = pos;
            // Pushes out along whichever axis has the edge nearest. Example: half 20+1.5,
            // d=(18,_,5) puts x at banner.x+21.5 and keeps z.
            if (half - Mathf.Abs(d.x) < half - Mathf.Abs(d.z))
                o.x = g.BannerPos.x + (d.x >= 0f ? half : -half);
            else
                o.z = g.BannerPos.z + (d.z >= 0f ? half : -half);
            float h;
            // If the ground height is not known yet, the player keeps their current height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(o.x, 0f, o.z), out h))
                o.y = h + 0.1f;
            return o;
        }

        private static void Move(Player p, Vector3 target)
        {
            // The rigidbody is set as well, and its velocity cleared, so physics does not drag the
            // player back or carry them inward on the next step.
            p.transform.position = target;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = target;
                rb.linearVelocity = Vector3.zero;
            }
        }

        // ----- THE CURTAIN: A TRANSLUCENT RING OF COLOUR -----

        private static float _curtainTimer;
        private static Material _mat;

        /// <summary>Shows a curtain around every closed area within 40 m of the player and removes the others.</summary>
        private static void UpdateCurtains(Player p)
        {
            HashSet<long> visible = new HashSet<long>();
            if (GuildClient.BarrierEnabled)
                foreach (GuildInfo g in GuildClient.GuildList)
                {
                    // Closed areas are shown only while the barrier is on; with it off every
                    // curtain is removed below.
                    if (!g.HasBanner || MayEnter(g)) continue; // allowed ground has no curtain to see
                    Vector3 d = p.transform.position - g.BannerPos;
                    // Distance to the square's edge along the worse axis; it is negative inside
                    // the square.
                    float chebyshev = Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) - g.Half;
                    if (chebyshev > 40f) continue;
                    visible.Add(g.Id);
                    Draw(g);
                }

            // Ids are gathered first because the dictionary cannot be changed while its keys are
            // being enumerated.
            List<long> gone = new List<long>();
            foreach (long id in Curtains.Keys)
                if (!visible.Contains(id)) gone.Add(id);
            foreach (long id in gone)
            {
                if (Curtains[id] != null) { UnityEngine.Object.Destroy(Curtains[id].GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(Curtains[id]); }
                Curtains.Remove(id);
                CurtainKeys.Remove(id);
            }
        }

        private static void Draw(GuildInfo g)
        {
            // Re-done only when ground, size or colour actually change.
            string key = g.BannerPos.ToString("F1") + "|" + g.Half.ToString("F1") + "|" + g.ColorHex;
            string prior;
            // The curtain is rebuilt when the key differs or its object is gone. A "|retry" suffix
            // never matches, so it forces another rebuild on the next pass.
            if (CurtainKeys.TryGetValue(g.Id, out prior) && prior == key && Curtains.ContainsKey(g.Id)) return;
            GameObject prev;
            if (Curtains.TryGetValue(g.Id, out prev) && prev != null) { UnityEngine.Object.Destroy(prev.GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(prev); }

            if (_mat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                // No curtain is stored in this case, so the next update tries again.
                if (sh == null) { return; } // not loaded yet
                _mat = new Material(sh);
            }

            const float h = 4.5f;
            bool retryLater = false; // if some terrain wasn't loaded we will draw it again a moment later

            // Corners -> edges sampled every two metres.
            float half = g.Half;
            Vector3 b = g.BannerPos;
            List<Vector3> edge = new List<Vector3>();
            Vector3[] corners = { new Vector3(b.x - half, 0, b.z - half), new Vector3(b.x + half, 0, b.z - half), new Vector3(b.x + half, 0, b.z + half), new Vector3(b.x - half, 0, b.z + half) };
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = corners[i], c = corners[(i + 1) % 4];
                // At least one segment per side; a 30 m side gives 15 segments of 2 m each.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, c) / 2f));
                for (int s = 0; s < steps; s++)
                    edge.Add(Vector3.Lerp(a, c, s / (float)steps));
            }
            // The first point is repeated so the last strip closes the loop.
            edge.Add(edge[0]);

            List<Vector3> points = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> tris = new List<int>();
            Color solid = g.Color; solid.a = 0.38f;
            Color airOut = g.Color; airOut.a = 0f;

            for (int i = 0; i < edge.Count; i++)
            {
                float gy;
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3(edge[i].x, 0f, edge[i].z), out gy))
                {
                    // Terrain not loaded yet: the generated height, or failing that the banner's
                    // height, is used for now, and the curtain is marked for redrawing.
                    gy = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(edge[i].x, edge[i].z) : b.y;
                    retryLater = true;
                }
                // From just below the ground up to the curtain's height, fading out towards the top.
                points.Add(new Vector3(edge[i].x, gy - 0.5f, edge[i].z));
                points.Add(new Vector3(edge[i].x, gy + h, edge[i].z));
                colors.Add(solid);
                colors.Add(airOut);
                if (i == 0) continue;
                // Each sample adds a bottom and top vertex (even and odd index), and two triangles
                // join it to the previous pair.
                int back = (i - 1) * 2, cur = i * 2;
                tris.Add(back); tris.Add(back + 1); tris.Add(cur);
                tris.Add(cur); tris.Add(back + 1); tris.Add(cur + 1);
            }

            Mesh mesh = new Mesh();
            mesh.name = "Guilds_Barrier";
            mesh.SetVertices(points);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            GameObject go = new GameObject("Guilds_Barrier_" + g.Tag);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            Curtains[g.Id] = go;
            // A curtain drawn on guessed heights stores an unmatched key, so it is redrawn once
            // the ground loads.
            CurtainKeys[g.Id] = retryLater ? key + "|retry" : key;
        }

        /// <summary>Removes the curtains entirely and forgets where the player stood.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Curtains.Values)
                if (go != null) { UnityEngine.Object.Destroy(go.GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(go); }
            Curtains.Clear();
            CurtainKeys.Clear();
            _hasOutside = false;
            _inside = 0L;
        }
    }
}
