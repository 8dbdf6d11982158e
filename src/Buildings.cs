using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Guilds
{
    internal class FurnitureSpot
    {
        public string Prefab;
        public Vector3 Pos;
        public float Yaw;
    }

    internal class BuildingDef
    {
        public string Id;
        public string PrefabName { get { return "Guilds_B_" + Id; } }
        public string BasePrefab;
        public float Health;
        /// <summary>
        /// Format "base+step/every", for example "1+1/5".
        /// </summary>
        public ConfigEntry<string> Limit; // per guild; may grow with the guild's level
        public ConfigEntry<string> CostOverride;
        public readonly List<FurnitureSpot> Furniture = new List<FurnitureSpot>();
        public Action<KitBuilder> Layout;
        public string CostText = "";

        /// <summary>The limit at a guild level, from "base+step/every": base, plus step for every that many
        /// levels.</summary>
        public int LimitAt(int level)
        {
            // Spaces are removed; a missing config falls back to "1".
            string spec = (Limit != null ? Limit.Value : "1").Replace(" ", "");
            int baseLimit = 1;
            int step = 0;
            int every = 0;
            string[] parts = spec.Split('+');
            // An unparsable base becomes 0, not 1, because TryParse sets its out value on failure.
            int.TryParse(parts[0], out baseLimit);
            if (parts.Length > 1)
            {
                string[] grow = parts[1].Split('/');
                int.TryParse(grow[0], out step);
                if (grow.Length > 1) int.TryParse(grow[1], out every);
            }
            // Example "2+1/5" at level 12: 2 + 12/5*1 = 4. An every of 0 means no growth, and
            // negative results are clamped to 0.
            return Math.Max(0, baseLimit + (every > 0 ? level / every * step : 0));
        }
    }
}
