using System;
using System.Collections.Generic;
using System.Reflection;

namespace Guilds
{
    /// <summary>
    /// Finds guild banners and guild buildings across every loaded ZDO.
    ///
    /// Amortised: the world's sector storage is walked a slice of sectors
    /// per step, so a pass spreads over several calls instead of spiking a
    /// frame, and the lookup is by prefab hash, an integer compare.
    /// </summary>
    internal static class WorldScan
    {
        /// <summary>
        /// Sectors walked per Step; a world with fewer sectors completes a pass in one call.
        /// </summary>
        private const int SectorsPerTick = 8000;

        private static System.Reflection.FieldInfo _sectors;   // ZDOMan.m_objectsBySector
        private static readonly Dictionary<int, List<ZDO>> Found = new Dictionary<int, List<ZDO>>();
        private static readonly Dictionary<int, string> Hashes = new Dictionary<int, string>();
        private static int _index;
        public static long PassStartedTicks;

        private static void Init()
        {
            if (_sectors != null) return;
            // The field is read by reflection because it is looked up by name, public or not.
            _sectors = typeof(ZDOMan).GetField("m_objectsBySector",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The prefab hash maps back to a name so results can be handed on by name.
            Hashes[StringExtensionMethods.GetStableHashCode("Guilds_Banner")] = "Guilds_Banner";
            foreach (BuildingDef d in Buildings.Defs)
                Hashes[StringExtensionMethods.GetStableHashCode(d.PrefabName)] = d.PrefabName;
        }

        public static void Reset() { _index = 0; Found.Clear(); }

        /// <summary>One slice of the pass; when a full pass completes, the
        /// results are handed to the server.</summary>
        public static void Step()
        {
            if (ZDOMan.instance == null) return;
            Init();
            // A failed field lookup leaves _sectors null, so Init retries on every Step.
            if (_sectors == null) return;
            var sectors = _sectors.GetValue(ZDOMan.instance) as List<ZDO>[];
            if (sectors == null) return;

            // The start time is stamped only on the first slice of a pass.
            if (_index == 0) PassStartedTicks = System.DateTime.UtcNow.Ticks;
            int end = Math.Min(sectors.Length, _index + SectorsPerTick);
            for (int i = _index; i < end; i++)
            {
                List<ZDO> list = sectors[i];
                if (list == null) continue;
                for (int j = 0; j < list.Count; j++)
                {
                    ZDO z = list[j];
                    if (z == null) continue;
                    int h = z.GetPrefab();
                    if (!Hashes.ContainsKey(h)) continue;
                    List<ZDO> bucket;
                    if (!Found.TryGetValue(h, out bucket)) { bucket = new List<ZDO>(); Found[h] = bucket; }
                    bucket.Add(z);
                }
            }
            // Objects added to or moved between sectors during a multi-step pass may be missed or
            // counted twice until the next pass.
            _index = end;
            if (_index < sectors.Length) return;

            // Full pass done.
            var byName = new Dictionary<string, List<ZDO>>();
            foreach (var kv in Found) byName[Hashes[kv.Key]] = kv.Value;
            // Reset runs before processing, so an exception in the handlers cannot stall the next
            // pass.
            Reset();

            List<ZDO> banners;
            // An empty list is passed so banner processing still runs when no banners exist.
            if (!byName.TryGetValue("Guilds_Banner", out banners)) banners = new List<ZDO>();
            try { GuildServer.ProcessBanners(banners); }
            catch (Exception e) { Plugin.Log.LogWarning("Banner check failed: " + e.Message); }
            // Each handler is guarded separately so a banner failure does not skip buildings.
            try { GuildServer.ProcessBuildings(byName); }
            catch (Exception e) { Plugin.Log.LogWarning("Building check failed: " + e.Message); }
        }
    }
}
