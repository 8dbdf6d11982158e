/*
 * Registers a buildable guild banner with Jotunn once the vanilla prefabs exist. The banner is a
 * clone of the stock banner whose visuals are replaced by an embedded mesh, and a GuildBanner
 * behaviour is attached to the clone. Each placed banner stores its guild id in its ZDO under
 * ZdoKey; the creator's owning client writes that id and registers the banner's position with
 * GuildClient. GuildBanner then polls every two seconds. When its guild's colour or emblem
 * changes, it asks BannerModel for a recoloured cloth texture and sets that texture on the cloth
 * submaterial only. BannerModel loads its resources once, derives both materials from the stock
 * material, and caches one texture per colour and emblem pair.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Guilds
{
    internal static class Banner
    {
        /// <summary>
        /// Name the custom piece is registered under; it is cloned from the vanilla
        /// "piece_banner01".
        /// </summary>
        public const string PrefabName = "Guilds_Banner";
        /// <summary>
        /// Key of the long in each banner's ZDO that holds its guild id; GetLong's default of 0
        /// means no guild has been written yet.
        /// </summary>
        public const string ZdoKey = "Guilds_BannerGuild";

        /// <summary>
        /// Filled in after registration from the piece's icon, or null if no Piece exists; the same
        /// sprite is handed to Territory.SetEffectIcons.
        /// </summary>
        public static Sprite Icon;

        public static void Register()
        {
            // Creation is deferred to this event because the clone needs the vanilla prefab to
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += new Action(Create);
        }

        private static void Create()
        {
            // Unsubscribing before any other work means a later raising of the event cannot
            // register the piece a second time, even if this attempt throws.
            PrefabManager.OnVanillaPrefabsAvailable -= new Action(Create);
            try
            {
                PieceConfig config = new PieceConfig();
                config.Name = Loc.T("banner_name");
                config.Description = Loc.T("banner_desc");
                config.PieceTable = "Hammer";
                config.Category = "Guild";
                // BannerRecipe is comma-separated "item:count" pairs. An entry without exactly one
                // colon, or whose count is not a positive integer, is skipped. For example,
                // "Wood:10,Stone,Resin:0" adds only Wood x10.
                foreach (string req in Plugin.BannerRecipe.Value.Split(','))
                {
                    string[] kv = req.Split(':');
                    int count;
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out count) && count > 0)
                    {
                        config.AddRequirement(kv[0].Trim(), count, true);
                    }
                }

                var banner = new CustomPiece(PrefabName, "piece_banner01", config);
                GameObject p = banner.PiecePrefab;
                // PiecePrefab is null when the vanilla prefab could not be cloned; nothing is
                // registered in that case.
                if (p == null)
                {
                    Plugin.Log.LogError("Could not clone piece_banner01 — the guild banner is not available.");
                    return;
                }

                // Apply fails before touching the prefab, so the fallback keeps the stock
                // renderers; only the Cloth simulation components are removed.
                if (!BannerModel.Apply(p))
                {
                    Plugin.Log.LogWarning("Guild banner model could not be loaded — using the vanilla banner look.");
                    foreach (Cloth leftover in p.GetComponentsInChildren<Cloth>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(leftover);
                    }
                }

                // Added to the prefab, so every banner instance spawned from it carries this
                // behaviour.
                p.AddComponent<GuildBanner>();
                // Without a loaded icon, the cloned piece keeps whatever icon it already has.
                if (BannerModel.Icon != null && banner.Piece != null)
                {
                    banner.Piece.m_icon = BannerModel.Icon;
                }
                PieceManager.Instance.AddPiece(banner);

                // Read after AddPiece so Icon reflects the icon the piece actually ended up with.
                Icon = banner.Piece != null ? banner.Piece.m_icon : null;
                Territory.SetEffectIcons(Icon);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Guild banner registration failed: " + e);
            }
        }

        /// <summary>
        /// The package must carry a ZDOID followed by a string, in that order. The message is shown
        /// whether or not the banner is loaded here. Only the client that owns the banner's
        /// ZNetView refunds the build cost and destroys it, so any other receiver just shows the
        /// text.
        /// </summary>
        public static void RPC_Rejected(long sender, ZPackage pkg)
        {
            ZDOID zid = pkg.ReadZDOID();
            string reason = pkg.ReadString();
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("banner_rejected", Loc.T("s_raw", reason)));
            }
            // FindInstance gives null when the banner is not loaded on this client.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zid) : null;
            if (go == null)
            {
                return;
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                // Passing null to DropResources drops the piece's build materials as items where
                // it stands.
                piece.DropResources(null);
            }
            ZNetScene.instance.Destroy(go);
        }
    }

    /// <summary>
    /// Per-instance logic of a placed banner: guild stamping, look refresh, hover text and
    /// interaction.
    /// </summary>
    public class GuildBanner : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nv;
        private Piece _piece;
        /// <summary>
        /// Found lazily under the "GuildBannerModel" child; it stays null on the fallback vanilla
        /// look, which makes ApplyLook do nothing.
        /// </summary>
        private Renderer _renderer;
        /// <summary>
        /// Reused across refreshes so a new block is not allocated per texture change.
        /// </summary>
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Look key last applied, "ColorHex|Emblem" or "-", in the same format as BannerModel's
        /// cache key. It starts null, so the first Refresh always applies.
        /// </summary>
        private string _applied;

        /// <summary>
        /// Components are cached here because Start and every Refresh read them.
        /// </summary>
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
        }

        private void Start()
        {
            if (_nv == null || !_nv.IsValid())
            {
                return;
            }
            // The guild is written only when four conditions hold: this client owns the ZDO, the
            // banner has no guild yet, a Piece exists, and the local player built it. If the
            // builder has no member entry yet, the id stays 0 and Refresh retries.
            if (_nv.IsOwner() && GuildId == 0 && _piece != null && _piece.IsCreator())
            {
                var me = GuildClient.Member(GuildClient.LocalPid);
                if (me != null)
                {
                    _nv.GetZDO().Set(Banner.ZdoKey, me.GuildId);
                    GuildClient.RegisterBanner(_nv.GetZDO().m_uid, transform.position);
                }
            }
            // Refresh runs first after 0.3 s and then every 2 s. It is invoked by name, so
            // renaming the method stops the polling without a compile error.
            InvokeRepeating("Refresh", 0.3f, 2f);
        }

        public long GuildId
        {
            // Yields 0 both for an invalid view and for a banner whose ZDO never received a guild.
            get { return _nv != null && _nv.IsValid() ? _nv.GetZDO().GetLong(Banner.ZdoKey, 0L) : 0L; }
        }

        /// <summary>
        /// True only when the guild has a registered banner whose position is within 2 m of this
        /// one (squared distance under 4). At 1.5 m the value is 2.25, so the banner is active; at
        /// 2.5 m it is 6.25, so it is inactive.
        /// </summary>
        internal bool IsActive(GuildInfo g)
        {
            return g != null && g.HasBanner && (g.BannerPos - transform.position).sqrMagnitude < 4f;
        }

        private void Refresh()
        {
            // Retries the stamping from Start every two seconds. It still requires IsCreator, so
            // only the builder's client can write the guild id.
            if (GuildId == 0 && _nv != null && _nv.IsValid() && _nv.IsOwner() && _piece != null)
            {
                var creator = GuildClient.Member(_piece.GetCreator());
                if (creator != null && _piece.IsCreator())
                {
                    _nv.GetZDO().Set(Banner.ZdoKey, creator.GuildId);
                    GuildClient.RegisterBanner(_nv.GetZDO().m_uid, transform.position);
                }
            }
            // Guild returns null for id 0 or for an id this client does not know, which gives the
            // "-" look.
            GuildInfo g = GuildClient.Guild(GuildId);
            string look = g != null ? g.ColorHex + "|" + g.Emblem : "-";
            // Skips texture work unless the colour or emblem actually changed.
            if (look == _applied)
            {
                return;
            }
            // Set before ApplyLook runs, so a look that throws is not attempted again until the
            // guild's look changes.
            _applied = look;
            try
            {
                ApplyLook(g);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Banner look: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the cloth texture for this renderer only, through a property block on material
        /// index 0. The shared ClothMaterial stays untouched, so other banners keep their own
        /// colours.
        /// </summary>
        private void ApplyLook(GuildInfo g)
        {
            if (_renderer == null)
            {
                Transform m = transform.Find("GuildBannerModel");
                if (m != null)
                {
                    _renderer = m.GetComponent<MeshRenderer>();
                }
            }
            if (_renderer == null)
            {
                return;
            }
            Texture2D tex = BannerModel.TextureFor(g);
            if (tex == null)
            {
                return;
            }
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }
            // Reading the existing block first preserves any other per-renderer values already set
            // on it.
            _renderer.GetPropertyBlock(_block, 0);
            _block.SetTexture("_MainTex", tex);
            // A scale of 1 and offset of 0 keep the cloth sampled untiled, matching what
            // ResetTiling does on the material.
            _block.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
            _renderer.SetPropertyBlock(_block, 0);
            Plugin.Log.LogInfo(
                "Guild banner at " + Vector3Int.RoundToInt(transform.position) + ": " +
                (g != null ? "[" + g.Tag + "] colour " + g.ColorHex + ", emblem " + g.Emblem : "no guild (guild id " + GuildId + ")"));
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return Loc.T("banner_name");
        }

        /// <summary>
        /// Shows an abandoned label when the guild is unknown. Otherwise it shows the guild name in
        /// its colour, the level, and Half doubled and rounded; for example, Half 32.4 gives 64.8,
        /// which rounds to 65.
        /// </summary>
        public string GetHoverText()
        {
            GuildInfo g = GuildClient.Guild(GuildId);
            string text;
            if (g == null)
            {
                text = Loc.T("banner_name") + "\n<color=#9A9A9A>" + Loc.T("banner_abandoned") + "</color>";
            }
            else
            {
                text = "<color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color>\n" +
                    Loc.T("banner_hover_level", g.Level, Mathf.RoundToInt(g.Half * 2f));
                // A banner away from the guild's registered position is flagged as inactive.
                if (!IsActive(g))
                {
                    text += "\n<color=#FF7766>" + Loc.T("banner_inactive") + "</color>";
                }
                MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
                // Key hints appear only for members of this banner's own guild. The respawn line
                // appears only when the guild's "respawn" tier is above 0, and it names the action
                // the toggle would perform next.
                if (me != null && me.GuildId == g.Id)
                {
                    text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("banner_open");
                    if (g.Tier("respawn") > 0)
                    {
                        text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " +
                            Loc.T(Territory.WantsBannerSpawn(g.Id) ? "banner_spawn_off" : "banner_spawn_on");
                    }
                }
            }
            // Localize turns the $KEY_ tokens into the player's bound keys as well as translating
            // text.
            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Holding the key does nothing. A non-member, or anyone at an abandoned banner, gets a
        /// message and false. With the alternate modifier, a member toggles respawn at the banner;
        /// otherwise the guild UI opens.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }
            GuildInfo g = GuildClient.Guild(GuildId);
            MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
            if (g == null || me == null || me.GuildId != g.Id)
            {
                user.Message(MessageHud.MessageType.Center,
                    g != null ? Loc.T("banner_foreign", "[" + g.Tag + "] " + g.Name) : Loc.T("banner_abandoned"));
                return false;
            }
            if (alt)
            {
                // A locked respawn tier still counts as handled, so the message is the only
                // effect.
                if (g.Tier("respawn") == 0)
                {
                    user.Message(MessageHud.MessageType.Center, Loc.T("banner_spawn_locked"));
                    return true;
                }
                // The new state is the inverse of the current one, so repeated use alternates
                // between set and cleared.
                bool want = !Territory.WantsBannerSpawn(g.Id);
                Territory.SetBannerSpawn(g.Id, want);
                user.Message(MessageHud.MessageType.Center, Loc.T(want ? "banner_spawn_set" : "banner_spawn_cleared"));
                return true;
            }
            GuildUI.OpenBanner();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items can never be used on the banner.
            return false;
        }
    }

    // The guild banner model: one mesh with two submaterials, 0 the cloth, which takes the
    // guild colour and emblem, and 1 the parts, drawn from a generated palette texture.
    internal static class BannerModel
    {
        // where the emblem is painted in the cloth texture (UV space)
        private const int EmblemPx = 330;
        /// <summary>
        /// Horizontal centre of the emblem as a fraction of the texture width.
        /// </summary>
        private const float EmblemU = 0.498f;
        /// <summary>
        /// Measured down from the top edge; PaintEmblem flips it into bottom-up pixel rows with 1 -
        /// V.
        /// </summary>
        private const float EmblemVTop = 0.2915f;

        /// <summary>
        /// A non-null Mesh marks the model as loaded, and Load returns early once it is set.
        /// </summary>
        public static Mesh Mesh;
        public static Material ClothMaterial;
        public static Material PartsMaterial;
        public static Sprite Icon;

        // the cloth texture's own pixels, recoloured per guild
        private static Color32[] _base;
        /// <summary>
        /// Width of the decoded cloth image. TextureFor builds square textures of _size by _size
        /// from _base, so the image must be square.
        /// </summary>
        private static int _size;

        /// <summary>
        /// Resource names are prefixed with "Guilds."; a missing resource gives null. The loop
        /// keeps reading because a single Read may return fewer bytes than requested.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            Assembly a = typeof(BannerModel).Assembly;
            using (Stream s = a.GetManifestResourceStream("Guilds." + name))
            {
                if (s == null)
                {
                    return null;
                }
                byte[] data = new byte[s.Length];
                int done = 0;
                while (done < data.Length)
                {
                    done += s.Read(data, done, data.Length - done);
                }
                return data;
            }
        }

        /// <summary>
        /// Loads at most once. It returns false when the mesh, the cloth image or the template is
        /// missing, while the icon is optional. On success, Mesh, ClothMaterial and PartsMaterial
        /// are all set and _base holds the cloth pixels.
        /// </summary>
        public static bool Load(Material template)
        {
            if (Mesh != null)
            {
                return true;
            }
            byte[] meshData = Resource("banner.mesh");
            byte[] texData = Resource("banner_cloth.png");
            byte[] iconData = Resource("banner_icon.png");
            if (meshData == null || texData == null || template == null)
            {
                return false;
            }
            Color[] palette;
            Mesh = ReadMesh(meshData, out palette);
            Texture2D cloth = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            cloth.LoadImage(texData);
            _size = cloth.width;
            // _base keeps the image's alpha, which TextureFor uses as a fabric mask; the texture
            // itself is made fully opaque.
            _base = cloth.GetPixels32();
            Color32[] opaque = new Color32[_base.Length];
            for (int i = 0; i < opaque.Length; i++)
            {
                opaque[i] = _base[i];
                opaque[i].a = 255;
            }
            cloth.SetPixels32(opaque);
            cloth.Apply();
            cloth.name = "GuildBannerCloth";
            cloth.wrapMode = TextureWrapMode.Clamp;
            cloth.anisoLevel = 4;

            Texture2D parts = PartsTexture(palette);
            ClothMaterial = MakeMaterial(template, cloth, "GuildBanner_Cloth");
            // With _base now set, this builds the no-guild cloth using the default tint and caches
            // it under "-".
            Texture2D white = TextureFor(null);
            if (white != null)
            {
                ClothMaterial.mainTexture = white;
            }
            PartsMaterial = MakeMaterial(template, parts, "GuildBanner_Parts");

            if (iconData != null)
            {
                Texture2D it = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                it.LoadImage(iconData);
                Icon = Sprite.Create(it, new Rect(0, 0, it.width, it.height), new Vector2(0.5f, 0.5f), 100f);
                Icon.name = "GuildBannerIcon";
            }
            return true;
        }

        // The metal and wood texture for the brass and the pole, in the palette slot's colour.
        private static Texture2D PartsTexture(Color[] palette)
        {
            int w = palette.Length * 8;
            Texture2D t = new Texture2D(w, 128, TextureFormat.RGBA32, true);
            // The fixed seed makes every load produce the same texture.
            System.Random rng = new System.Random(7);
            Color[] px = new Color[w * 128];
            for (int c = 0; c < palette.Length; c++)
            {
                Color baseCol = palette[c];
                float hi = Mathf.Max(baseCol.r, Mathf.Max(baseCol.g, baseCol.b)) - Mathf.Min(baseCol.r, Mathf.Min(baseCol.g, baseCol.b));
                bool wood = hi > 0.12f && baseCol.r > baseCol.b * 1.4f;
                float amt = wood ? 0.22f : 0.12f;
                // Random phases per column keep neighbouring columns' grain from lining up.
                double p1 = rng.NextDouble() * 6.28, p2 = rng.NextDouble() * 6.28;
                for (int y = 0; y < 128; y++)
                {
                    float ry = (float)y / 128f;
                    float grain = wood
                        ? (float)(Math.Sin(ry * 6.283 * 9 + p1) * 0.5 + Math.Sin(ry * 6.283 * 23 + p2) * 0.3 + Math.Sin(ry * 6.283 * 61) * 0.2)
                        : (float)(Math.Sin(ry * 6.283 * 4 + p1) * 0.6 + Math.Sin(ry * 6.283 * 13 + p2) * 0.4);
                    for (int x = 0; x < 8; x++)
                    {
                        // The noise spans ±0.08 for wood and ±0.05 for metal, on top of grain
                        // scaled by 0.22 or 0.12 respectively.
                        float n = (float)(rng.NextDouble() - 0.5) * (wood ? 0.16f : 0.10f);
                        float shade = 1f + grain * amt + n;
                        px[y * w + c * 8 + x] = new Color(
                            Mathf.Clamp01(baseCol.r * shade),
                            Mathf.Clamp01(baseCol.g * shade),
                            Mathf.Clamp01(baseCol.b * shade),
                            1f);
                    }
                }
            }
            t.SetPixels(px);
            t.Apply();
            // Clamping U keeps adjacent palette columns from bleeding into each other, while V
            // repeats the grain.
            t.wrapModeU = TextureWrapMode.Clamp;
            t.wrapModeV = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.name = "GuildBannerParts";
            return t;
        }

        /// <summary>
        /// Copies the stock material so the new one keeps its shader, then sets this texture as the
        /// colour map with white tint. Clearing the normal, metallic, emission and occlusion maps
        /// keeps none of the stock banner's maps over the new mesh. A cutoff of 0 leaves an
        /// alpha-tested shader clipping nothing.
        /// </summary>
        private static Material MakeMaterial(Material template, Texture2D tex, string name)
        {
            Material m = new Material(template);
            m.name = name;
            // seams not welded along a fold can lie outside [0,1]; the colour map must be
            // sampled in place, never tiled round the banner
            m.mainTexture = tex;
            ResetTiling(m);
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
            }
            if (m.HasProperty("_Color"))
            {
                m.color = Color.white;
            }
            string[] maps = { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" };
            foreach (string map in maps)
            {
                if (m.HasProperty(map))
                {
                    m.SetTexture(map, null);
                }
            }
            if (m.HasProperty("_Cutoff"))
            {
                m.SetFloat("_Cutoff", 0f);
            }
            return m;
        }

        // Every texture property of the banner materials is sampled untiled and unshifted.
        private static void ResetTiling(Material m)
        {
            // Covers the main texture even when the shader lookup below finds no properties.
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            Shader sh = m.shader;
            if (sh == null)
            {
                return;
            }
            System.Text.StringBuilder kept = new System.Text.StringBuilder();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    continue;
                }
                string pn = sh.GetPropertyName(i);
                // The old scales are collected only for the log line written for the cloth
                // material.
                kept.Append(pn).Append(" scale ").Append(m.GetTextureScale(pn)).Append("; ");
                m.SetTextureScale(pn, Vector2.one);
                m.SetTextureOffset(pn, Vector2.zero);
            }
            if (m.name == "GuildBanner_Cloth")
            {
                Plugin.Log.LogInfo("Guild banner shader: " + sh.name + " | textures: " + kept);
            }
        }

        /// <summary>
        /// Reads the following fields in order: an ignored int, the vertex count n, n positions, n
        /// UVs, the parts index count and indices, the cloth index count and indices, and the
        /// palette count with linear RGB triples. Palette colours are converted to gamma space
        /// before use.
        /// </summary>
        private static Mesh ReadMesh(byte[] data, out Color[] palette)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                r.ReadInt32();
                int n = r.ReadInt32();
                Vector3[] v = new Vector3[n];
                Vector2[] u = new Vector2[n];
                for (int i = 0; i < n; i++)
                {
                    v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                for (int i = 0; i < n; i++)
                {
                    u[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                int[] parts = new int[r.ReadInt32()];
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = r.ReadInt32();
                }
                int[] cloth = new int[r.ReadInt32()];
                for (int i = 0; i < cloth.Length; i++)
                {
                    cloth[i] = r.ReadInt32();
                }
                palette = new Color[r.ReadInt32()];
                for (int i = 0; i < palette.Length; i++)
                {
                    float R = r.ReadSingle(), G = r.ReadSingle(), B = r.ReadSingle();
                    palette[i] = new Color(
                        Mathf.LinearToGammaSpace(R),
                        Mathf.LinearToGammaSpace(G),
                        Mathf.LinearToGammaSpace(B), 1f);
                }

                Mesh mesh = new Mesh();
                mesh.name = "GuildBanner";
                // 16-bit index buffers cannot address more than 65535 vertices, so larger meshes
                // switch to 32-bit indices.
                if (n > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.vertices = v;
                mesh.uv = u;
                // White vertex colours leave any shader that multiplies by vertex colour showing
                // the textures unchanged.
                Color32[] colours = new Color32[n];
                for (int i = 0; i < n; i++)
                {
                    colours[i] = new Color32(255, 255, 255, 255);
                }
                mesh.colors32 = colours;
                mesh.subMeshCount = 2;
                // Submesh 0 is the cloth and submesh 1 the parts, matching the material order set
                // in Apply and the index 0 used by ApplyLook.
                mesh.SetTriangles(cloth, 0);
                mesh.SetTriangles(parts, 1);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Keyed like GuildBanner._applied; entries are never removed, so each distinct colour and
        /// emblem pair keeps one texture.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Cache =
            new System.Collections.Generic.Dictionary<string, Texture2D>();

        /// <summary>
        /// Before Load has decoded the cloth, this falls back to ClothMaterial's texture, or null.
        /// For the lift below, a tint of (0.1, 0.1, 0.3) has luma 0.123, so it moves 35% towards
        /// white and becomes (0.415, 0.415, 0.545).
        /// </summary>
        public static Texture2D TextureFor(GuildInfo g)
        {
            if (_base == null)
            {
                return ClothMaterial != null ? (Texture2D)ClothMaterial.mainTexture : null;
            }
            string key = g != null ? g.ColorHex + "|" + g.Emblem : "-";
            Texture2D cached;
            if (Cache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }
            // a dark guild colour is lifted towards white so the cloth still reads in it
            Color tint = g != null ? g.Color : new Color(0.62f, 0.12f, 0.10f);
            float luma = tint.r * 0.299f + tint.g * 0.587f + tint.b * 0.114f;
            if (luma < 0.25f)
            {
                tint = Color.Lerp(tint, Color.white, 0.35f);
            }
            Color32[] px = new Color32[_base.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 o = _base[i];
                // the backdrop stays a little lighter than pure black, following the art's own luma
                float artLuma = (o.r + o.g + o.b) / 765f;
                float t = Mathf.Clamp01((artLuma - 0.2f) / 0.6f);
                float k = 0.028f + 0.085f * t * t * (3f - 2f * t);
                // where the art's alpha shows the fabric, it takes the guild colour
                float shown = Mathf.Clamp01((o.a / 255f - 0.18f) / 0.82f);
                // a little headroom above its own value keeps the white highlights highlights,
                // so the shading still carries the cloth's folds
                float hl = 0.8f + 0.35f * Mathf.Clamp01(o.r / 220f);
                float R = Mathf.Lerp(k, tint.r * hl, shown);
                float G = Mathf.Lerp(k * 0.97f, tint.g * hl, shown);
                float B = Mathf.Lerp(k * 0.95f, tint.b * hl, shown);
                px[i] = new Color32((byte)Mathf.Clamp(R * 255f, 0, 255), (byte)Mathf.Clamp(G * 255f, 0, 255), (byte)Mathf.Clamp(B * 255f, 0, 255), 255);
            }
            if (g != null)
            {
                PaintEmblem(px, Visuals.EmblemSprite(g.Emblem));
            }
            Texture2D tex = new Texture2D(_size, _size, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            // Generates mipmaps and then drops the CPU copy, so these textures cannot be read back
            // from script.
            tex.Apply(true, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            tex.name = "GuildBannerCloth_" + (g != null ? g.Tag : "none");
            Cache[key] = tex;
            return tex;
        }

        // Paints the emblem onto the cloth at its spot, with a pale halo round its strokes.
        private static void PaintEmblem(Color32[] px, Sprite s)
        {
            if (s == null || s.texture == null)
            {
                return;
            }
            Color[] raw = ReadSprite(s, EmblemPx);
            if (raw == null)
            {
                return;
            }
            int sz = EmblemPx;
            float[] strength = new float[sz * sz];
            for (int i = 0; i < strength.Length; i++)
            {
                strength[i] = raw[i].a;
            }
            // For a 1024-pixel cloth, cx = round(509.95) = 510 and cy = round(725.5) = 726, so the
            // emblem starts at column 345 and row 561.
            int cx = Mathf.RoundToInt(EmblemU * _size), cy = Mathf.RoundToInt((1f - EmblemVTop) * _size);
            int x0 = cx - sz / 2, y0 = cy - sz / 2;
            for (int j = 0; j < sz; j++)
            {
                for (int i = 0; i < sz; i++)
                {
                    int ax = x0 + i, ay = y0 + j;
                    if (ax < 0 || ay < 0 || ax >= _size || ay >= _size)
                    {
                        continue;
                    }
                    int ai = ay * _size + ax;
                    float a = strength[j * sz + i];
                    // halo: the strongest stroke within two pixels
                    float halo = 0;
                    // The outer loop stops once the halo reaches 1, because no neighbour can raise
                    // it further.
                    for (int dy = -2; dy <= 2 && halo < 1f; dy++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            if (dx * dx + dy * dy > 5)
                            {
                                continue;
                            }
                            int nx = i + dx, ny = j + dy;
                            if (nx >= 0 && ny >= 0 && nx < sz && ny < sz)
                            {
                                halo = Mathf.Max(halo, strength[ny * sz + nx]);
                            }
                        }
                    }
                    // Pixels far from any stroke keep the cloth colour unchanged.
                    if (halo <= 0.02f)
                    {
                        continue;
                    }
                    Color32 o = px[ai];
                    Color under = new Color(o.r / 255f, o.g / 255f, o.b / 255f);
                    Color glow = Color.Lerp(under, new Color(0.93f, 0.92f, 0.88f), Mathf.Clamp01(halo * 1.4f));
                    Color em = raw[j * sz + i];
                    Color col = Color.Lerp(glow, new Color(em.r, em.g, em.b), Mathf.Clamp01(a));
                    px[ai] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f), (byte)(col.b * 255f), 255);
                }
            }
        }

        // Reads a sprite's own rect out at the given size, alpha included.
        internal static Color[] ReadSprite(Sprite s, int size)
        {
            RenderTexture prev = RenderTexture.active;
            RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            try
            {
                Texture src = s.texture;
                Rect r = s.textureRect;
                RenderTexture.active = rt;
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                // samples only the sprite's own pixels
                Graphics.Blit(src, rt, new Vector2(r.width / src.width, r.height / src.height), new Vector2(r.x / src.width, r.y / src.height));
                Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
                RenderTexture.active = rt;
                t.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                t.Apply(false);
                Color[] px = t.GetPixels();
                UnityEngine.Object.Destroy(t);
                return px;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read emblem for the banner: " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Uses the first MeshRenderer material as the template, or failing that any renderer's
        /// material. The layer comes from the first collider if there is one, else from the prefab.
        /// Load runs before anything is destroyed, so a false return leaves the clone intact.
        /// </summary>
        public static bool Apply(GameObject prefab)
        {
            // the stock banner's own material is the template for the new ones
            Material template = null;
            int layer = prefab.layer;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (template == null && mr.sharedMaterial != null)
                {
                    template = mr.sharedMaterial;
                }
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (template == null && r.sharedMaterial != null)
                {
                    template = r.sharedMaterial;
                }
            }
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                layer = c.gameObject.layer;
                break;
            }
            if (!Load(template))
            {
                return false;
            }
            // replace everything the stock banner shows, and its colliders
            foreach (Cloth cl in prefab.GetComponentsInChildren<Cloth>(true))
            {
                UnityEngine.Object.DestroyImmediate(cl);
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(r);
            }
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(f);
            }
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            GameObject model = new GameObject("GuildBannerModel", typeof(MeshFilter), typeof(MeshRenderer));
            model.layer = layer;
            model.transform.SetParent(prefab.transform, false);
            model.GetComponent<MeshFilter>().sharedMesh = Mesh;
            MeshRenderer mrend = model.GetComponent<MeshRenderer>();
            // Material order must match the submeshes: 0 is the cloth, 1 is the parts.
            mrend.sharedMaterials = new Material[] { ClothMaterial, PartsMaterial };
            mrend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // colliders over the pole, the cloth, the crossbar and the foot
            AddBox(model, new Vector3(0f, 2.1f, -0.10f), new Vector3(0.22f, 4.2f, 0.22f));
            AddBox(model, new Vector3(0f, 1.95f, 0.12f), new Vector3(1.95f, 1.95f, 0.22f));
            AddBox(model, new Vector3(0f, 3.06f, 0f), new Vector3(3.1f, 0.16f, 0.16f));
            AddBox(model, new Vector3(0f, 0.05f, -0.10f), new Vector3(1.12f, 0.10f, 1.12f));

            // Resets the cloned placement rules to stand-alone rules: no placement in water,
            // clipping into the ground allowed, and no floor, wood or tilt restrictions.
            Piece p = prefab.GetComponent<Piece>();
            if (p != null)
            {
                p.m_notOnFloor = false;
                p.m_inCeilingOnly = false;
                p.m_groundPiece = false;
                p.m_groundOnly = false;
                p.m_cultivatedGroundOnly = false;
                p.m_waterPiece = false;
                p.m_noInWater = true;
                p.m_notOnWood = false;
                p.m_notOnTiltingSurface = false;
                p.m_clipGround = true;
                p.m_clipEverything = false;
                p.m_noClipping = false;
                p.m_onlyInTeleportArea = false;
            }
            // drop the clone's own snap points; a single one sits at the foot
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t != prefab.transform && t.CompareTag("snappoint"))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            // Created inactive at the prefab origin, so the banner's foot is its only snap point.
            GameObject sp = new GameObject("_snappoint");
            sp.tag = "snappoint";
            sp.layer = layer;
            sp.transform.SetParent(prefab.transform, false);
            sp.transform.localPosition = Vector3.zero;
            sp.SetActive(false);
            return true;
        }

        /// <summary>
        /// Every box is added to the same model object, which then carries all four colliders.
        /// </summary>
        private static void AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.center = center;
            b.size = size;
        }
    }
}
