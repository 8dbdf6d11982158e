/*
 * Defines the guild structures and turns each one into a hammer piece. Bind adds a BuildingDef
 * with two config entries per structure, and Register defers Create until the vanilla prefabs
 * exist. CreateOne clones the base prefab, strips its visuals, lets the layout build a new model
 * through a KitBuilder, and copies the resulting furniture spots and cost onto the definition and
 * piece. Bind must run before that callback fires, since Create only walks Defs already added.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Guilds
{
    /// <summary>
    /// A furniture piece of a layout: prefab name, position relative to the building and yaw in
    /// degrees. GuildBuilding.TryFurnish maps Pos with TransformPoint and adds Yaw to the
    /// building's rotation.
    /// </summary>
    internal class FurnitureSpot
    {
        public string Prefab;
        public Vector3 Pos;
        public float Yaw;
    }

    /// <summary>
    /// One buildable structure. Furniture and CostText are filled by CreateOne, so both stay empty
    /// until the vanilla prefabs have been processed.
    /// </summary>
    internal class BuildingDef
    {
        public string Id;
        public string PrefabName { get { return "Guilds_B_" + Id; } }
        public string BasePrefab;
        public float Health;
        public ConfigEntry<string> Limit; // per guild; may grow with the guild's level
        public ConfigEntry<string> CostOverride;
        public readonly List<FurnitureSpot> Furniture = new List<FurnitureSpot>();
        public Action<KitBuilder> Layout;
        public string CostText = "";

        /// <summary>The limit at a guild level, from "base+step/every": base, plus step for every that many
        /// levels.</summary>
        public int LimitAt(int level)
        {
            // A missing config entry counts as "1". Spaces are stripped first, so "2 + 1/4" reads
            // like "2+1/4".
            string spec = (Limit != null ? Limit.Value : "1").Replace(" ", "");
            int baseLimit = 1;
            int step = 0;
            int every = 0;
            string[] parts = spec.Split('+');
            // TryParse writes 0 when it fails, so a base that doesn't parse gives 0, not the
            // initial 1.
            int.TryParse(parts[0], out baseLimit);
            if (parts.Length > 1)
            {
                string[] grow = parts[1].Split('/');
                int.TryParse(grow[0], out step);
                if (grow.Length > 1) int.TryParse(grow[1], out every);
            }
            // Integer division makes growth step-wise. "2+1/4" at level 9 gives 9/4 = 2 steps, so
            // 2 + 2*1 = 4, while at level 3 it stays 2. With no divisor or a zero divisor, the
            // base alone applies, and a negative total is clamped to 0.
            return Math.Max(0, baseLimit + (every > 0 ? level / every * step : 0));
        }
    }

    /// <summary>The guild structures that can be built with the hammer. Each one is a vanilla shell whose
    /// model is put together by one script (KitBuilder) from the layout of its definition.</summary>
    internal static class Buildings
    {
        public static readonly List<BuildingDef> Defs = new List<BuildingDef>();

        /// <summary>
        /// ZDO keys for the building's guild id, each furniture piece's guild id, the gate door
        /// flag, the furniture flag and the owning building's furniture key. GuildBuilding and
        /// BuildingPatches use the same strings as literals.
        /// </summary>
        public const string ZdoKey = "Guilds_Building";
        public const string PartGidKey = "Guilds_PartGid";
        public const string GateDoorKey = "Guilds_GateDoor";
        public const string FurnitureKey = "Guilds_Furniture";
        public const string FurnitureOfKey = "Guilds_FurnOf";

        /// <summary>
        /// Linear search by Id that returns the first match, or null for an unknown kind.
        /// </summary>
        public static BuildingDef Find(string id)
        {
            foreach (BuildingDef d in Defs)
            {
                if (d.Id == id) { return d; }
            }
            return null;
        }

        public static void Bind(ConfigFile cfg)
        {
            Add(cfg, "longhouse", "woodwall", 3500, "1", Layouts.Longhouse);
            Add(cfg, "armory", "woodwall", 2500, "1", Layouts.Armory);
            Add(cfg, "warehouse", "woodwall", 2500, "1", Layouts.Warehouse);
            Add(cfg, "barracks", "woodwall", 2500, "1+1/5", Layouts.Barracks);
            Add(cfg, "smithy", "woodwall", 2500, "1", Layouts.Smithy);
            Add(cfg, "kitchen", "woodwall", 2000, "1", Layouts.Kitchen);
            Add(cfg, "tavern", "woodwall", 2000, "1", Layouts.Tavern);
            Add(cfg, "workshop", "woodwall", 2000, "1", Layouts.Workshop);
            Add(cfg, "bathhouse", "woodwall", 2000, "1", Layouts.Bathhouse);
            Add(cfg, "trophy_hall", "stone_wall_4x2", 3000, "1", Layouts.TrophyHall);
            Add(cfg, "guardhouse", "woodwall", 1500, "2+1/4", Layouts.Guardhouse);
            Add(cfg, "training_ground", "woodwall", 1200, "1", Layouts.TrainingGround);
            Add(cfg, "market_stall", "woodwall", 1000, "2+1/5", Layouts.MarketStall);
            Add(cfg, "wall_stone", "stone_wall_4x2", 2500, "16+4/1", Layouts.StoneWall);
            Add(cfg, "palisade", "woodwall", 1200, "16+4/1", Layouts.Palisade);
            Add(cfg, "rampart_stairs", "stone_wall_4x2", 1500, "4+1/3", Layouts.RampartStairs);
            Add(cfg, "tower_stone", "stone_wall_4x2", 4000, "2+1/4", Layouts.StoneTower);
            Add(cfg, "watchtower", "woodwall", 1500, "2+1/4", Layouts.Watchtower);
            Add(cfg, "gate", "stone_wall_4x2", 3000, "2+1/5", Layouts.Gate);
            Add(cfg, "lamppost", "woodwall", 400, "8+2/2", Layouts.Lamppost);
            Add(cfg, "well", "stone_wall_4x2", 1500, "2", Layouts.Well);
            Add(cfg, "signpost", "woodwall", 300, "2", Layouts.Signpost);
        }

        /// <summary>
        /// Both entries go in the "8 - Buildings" section keyed by id, so ids must be unique. A
        /// value already saved in the config takes the place of the default given here.
        /// </summary>
        private static void Add(ConfigFile cfg, string id, string basePrefab, float hp, string limit, Action<KitBuilder> layout)
        {
            BuildingDef d = new BuildingDef
            {
                Id = id,
                BasePrefab = basePrefab,
                Health = hp,
                Layout = layout,
                Limit = cfg.Bind("8 - Buildings", id + ".Limit", limit,
                    "How many of this building a guild may have: \"B\" or \"B+A/S\" = B, plus A for every S guild levels."),
                CostOverride = cfg.Bind("8 - Buildings", id + ".CostOverride", "",
                    "Empty = the cost is the sum of the vanilla pieces the building is made of (furniture included). Or your own cost: Prefab:amount, comma separated. Restart needed.")
            };
            Defs.Add(d);
        }

        public static void Register()
        {
            // The base prefabs and cost items can only be looked up once the vanilla prefabs
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first makes creation run once. Each definition is wrapped separately,
            // so one failure is logged and the rest are still built.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            foreach (BuildingDef d in Defs)
            {
                try { CreateOne(d); }
                catch (Exception e) { Plugin.Log.LogError("Guild building " + d.Id + " failed: " + e); }
            }
        }

        /// <summary>Rendered icon of a building.</summary>
        private static void RenderIcon(CustomPiece cp)
        {
            try
            {
                // A 128 by 128 isometric render of the finished prefab. If rendering fails or
                // returns null, the piece keeps the icon it already had.
                RenderManager.RenderRequest req = new RenderManager.RenderRequest(cp.PiecePrefab)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = RenderManager.IsometricRotation,
                    DistanceMultiplier = 1.0f
                };
                Sprite icon = RenderManager.Instance.Render(req);
                if (icon != null && cp.Piece != null) { cp.Piece.m_icon = icon; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Icon render failed for " + cp.PiecePrefab.name + ": " + e.Message); }
        }

        /// <summary>Renders a building from four views into the config folder, when enabled.</summary>
        private static void SavePreviews(CustomPiece cp, string id)
        {
            if (!Plugin.RenderPreviews.Value) { return; }
            try
            {
                // Written as <id>_0.png to <id>_3.png under the BepInEx config folder, creating
                // the directory if needed.
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Guilds/previews");
                System.IO.Directory.CreateDirectory(dir);
                // Pitch and yaw in degrees for four views: two opposite three-quarter views, one
                // from high above and one low side view.
                float[,] view = { { 25f, 35f }, { 25f, 215f }, { 70f, 0f }, { 10f, 90f } };
                for (int i = 0; i < 4; i++)
                {
                    RenderManager.RenderRequest req = new RenderManager.RenderRequest(cp.PiecePrefab)
                    {
                        Width = 768,
                        Height = 768,
                        Rotation = Quaternion.Euler(view[i, 0], view[i, 1], 0f),
                        DistanceMultiplier = 1.05f
                    };
                    Sprite s = RenderManager.Instance.Render(req);
                    if (s == null || s.texture == null) { continue; }
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, id + "_" + i + ".png"), ImageConversion.EncodeToPNG(s.texture));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Preview render failed for " + id + ": " + e.Message); }
        }

        /// <summary>All guild structures share one build script; the layout of the definition fills the model.</summary>
        private static void CreateOne(BuildingDef d)
        {
            PieceConfig cfg = new PieceConfig
            {
                Name = Loc.T("b_" + d.Id),
                Description = Loc.T("bd_" + d.Id),
                PieceTable = "Hammer",
                Category = "Guild"
            };
            // CustomPiece clones the base prefab under the new name; a null prefab means the base
            // name was not found.
            CustomPiece cp = new CustomPiece(d.PrefabName, d.BasePrefab, cfg);
            GameObject root = cp.PiecePrefab;
            if (root == null) { Plugin.Log.LogError("Base prefab " + d.BasePrefab + " missing for " + d.Id); return; }

            // The layer is taken from the first collider, inactive ones included, before the
            // colliders are destroyed below. With no collider, the root's layer is used.
            int layer = root.layer;
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) { layer = c.gameObject.layer; break; }

            // Keep the vanilla shell, but drop its renderers, meshes, colliders and snap points:
            // the kit builds the model in their place.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) { UnityEngine.Object.DestroyImmediate(r); }
            // DestroyImmediate, because Destroy only takes effect at the end of the frame and the
            // following searches would still find the old components.
            foreach (MeshFilter m in root.GetComponentsInChildren<MeshFilter>(true)) { UnityEngine.Object.DestroyImmediate(m); }
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(c); }
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped so a tag on the prefab itself never destroys the whole
                // piece.
                if (t != root.transform && t.CompareTag("snappoint")) { UnityEngine.Object.DestroyImmediate(t.gameObject); }
            }

            GameObject model = new GameObject("Model");
            model.layer = layer;
            model.transform.SetParent(root.transform, false);

            // The kit receives the root, the new Model child and the layer. Layout fills it, and
            // Finish runs before Missing, Spots and Cost are read.
            KitBuilder kb = new KitBuilder(root.transform, model.transform, layer);
            d.Layout(kb);
            kb.Finish();
            if (kb.Missing.Count > 0)
            {
                Plugin.Log.LogWarning("Guild building " + d.Id + ": missing vanilla parts " + string.Join(", ", kb.Missing.ToArray()));
            }
            // Cleared first so building the definition again does not duplicate its spots.
            d.Furniture.Clear();
            d.Furniture.AddRange(kb.Spots);

            Piece bp = root.GetComponent<Piece>();
            if (bp != null)
            {
                // Placement rules are lifted so the building can stand on any floor, wood or
                // slope, but not in water. It may also clip into the ground and other objects.
                bp.m_notOnFloor = false;
                bp.m_inCeilingOnly = false;
                bp.m_groundPiece = false;
                bp.m_groundOnly = false;
                bp.m_cultivatedGroundOnly = false;
                bp.m_waterPiece = false;
                bp.m_noInWater = true;
                bp.m_notOnWood = false;
                bp.m_notOnTiltingSurface = false;
                bp.m_clipGround = true;
                bp.m_clipEverything = true;
                bp.m_noClipping = false;
                bp.m_onlyInTeleportArea = false;
                bp.m_allowRotatedOverlap = true;
                // The cost is what the building is made of: the shell's pieces and the furniture in it, added up.
                bp.m_resources = Costs(d, kb);
                bp.m_craftingStation = null;
            }
            WearNTear wnt = root.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Health comes from the definition, roof and support wear are off, and the piece
                // supports others. BuildingPatches.UpdateSupport also fixes the support of pieces
                // carrying GuildBuilding.
                wnt.m_health = d.Health;
                wnt.m_noRoofWear = true;
                wnt.m_noSupportWear = true;
                wnt.m_supports = true;
            }
            GuildBuilding gb = root.AddComponent<GuildBuilding>();
            gb.Kind = d.Id;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                // Each child named Access becomes a hover and use point for the building.
                if (t.name == "Access") { t.gameObject.AddComponent<GuildBuildingPoint>(); }
            }

            // The piece is registered before the icon is rendered, and RenderIcon replaces the
            // icon on it.
            PieceManager.Instance.AddPiece(cp);
            RenderIcon(cp);
            SavePreviews(cp, d.Id);
            Plugin.Log.LogInfo("Guild building " + d.Id + ": cost " + d.CostText + ", pieces " + d.Furniture.Count);
        }

        /// <summary>What the building is made of: the edited value, or the shell's pieces together
        /// with the furniture in it.</summary>
        private static Piece.Requirement[] Costs(BuildingDef d, KitBuilder kb)
        {
            Dictionary<string, float> parts = new Dictionary<string, float>();
            // A non-empty override such as "Wood:20,Stone:10" replaces the kit's cost entirely.
            // Entries without exactly one colon, or with a non-number or an amount of 0 or less,
            // are dropped. A repeated name keeps its last amount, and an override with no valid
            // entry leaves the building without a cost.
            string over = d.CostOverride.Value.Trim();
            if (over.Length > 0)
            {
                foreach (string p in over.Split(','))
                {
                    string[] kv = p.Split(':');
                    int amount;
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out amount) && amount > 0)
                    {
                        parts[kv[0].Trim()] = amount;
                    }
                }
            }
            else
            {
                // Otherwise the kit's summed amounts are used, which may be fractional.
                foreach (KeyValuePair<string, float> kv in kb.Cost) { parts[kv.Key] = kv.Value; }
            }
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, float> kv in parts)
            {
                GameObject gp = PrefabManager.Instance.GetPrefab(kv.Key);
                ItemDrop it = gp != null ? gp.GetComponent<ItemDrop>() : null;
                // A name with no prefab or no ItemDrop is logged and left out of the cost.
                if (it == null) { Plugin.Log.LogWarning("Unknown cost item " + kv.Key + " for " + d.Id); continue; }
                Piece.Requirement r = new Piece.Requirement
                {
                    m_resItem = it,
                    m_amount = Mathf.Max(1, Mathf.CeilToInt(kv.Value - 0.05f)),
                    m_recover = true
                };
                list.Add(r);
                names.Add(kv.Key + ":" + r.m_amount);
            }
            // The requirements are sorted largest amount first, but CostText keeps the order the
            // names were collected in.
            list.Sort((a, b) => b.m_amount.CompareTo(a.m_amount));
            d.CostText = string.Join(",", names.ToArray());
            return list.ToArray();
        }

        /// <summary>True for a building's furniture piece.</summary>
        public static bool IsFurniture(ZNetView nv)
        {
            // GuildBuilding.TryFurnish sets the flag on each furniture piece. A null or invalid
            // view counts as not furniture.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(FurnitureKey, false);
        }
    }
}
