/*
 * Harmony postfixes on PlayerProfile stat increments buffer the local player's tracked stat
 * amounts and boss-kill names. Update counts down with Time.deltaTime and every 30 seconds sends
 * both buffers to the server as one Guilds_Stats routed RPC. Both buffers are shared static state,
 * emptied on every flush and also when the player is not in a guild or no server is reachable, so
 * nothing carries over.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

// Collects the local guild member's tracked statistics and boss kills and sends them to the server in batches.
namespace Guilds
{
    internal static class StatsTracker
    {
        private const float Interval = 30f;

        /// <summary>
        /// Keyed by the stat enum as an int; sums amounts between flushes.
        /// </summary>
        private static readonly Dictionary<int, float> Pending = new Dictionary<int, float>();
        private static readonly List<string> Bosses = new List<string>();
        /// <summary>
        /// Starts full, so the first flush comes one interval after start-up.
        /// </summary>
        private static float _timer = Interval;

        /// <summary>
        /// Only increments on the game's active profile count, and only while the local player is a
        /// guild member.
        /// </summary>
        private static bool Mine(PlayerProfile p)
        {
            return Game.instance != null && p != null && ReferenceEquals(p, Game.instance.GetPlayerProfile())
                && GuildClient.Member(GuildClient.LocalPid) != null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
        private static void IncrementStat(PlayerProfile __instance, PlayerStatType stat, float amount, bool cheated)
        {
            // Cheated, zero or negative, and untracked increments are ignored.
            if (cheated || amount <= 0 || !Progress.IsTracked(stat) || !Mine(__instance)) return;
            float cur;
            Pending.TryGetValue((int)stat, out cur);
            Pending[(int)stat] = cur + amount;
        }

        [HarmonyPatch(typeof(PlayerProfile), "IncrementStatEnemy")]
        [HarmonyPostfix]
        private static void IncrementStatEnemy(PlayerProfile __instance, string name, bool cheated)
        {
            if (cheated || !Mine(__instance)) return;
            // Names are stored as given, not normalised, deduplicated by exact string and capped
            // at five per flush window; further bosses in the same window are dropped.
            if (Progress.IsBoss(name, out _) && !Bosses.Contains(name) && Bosses.Count < 5) Bosses.Add(name);
        }

        public static void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0) return;
            _timer = Interval;
            if (Pending.Count == 0 && Bosses.Count == 0) return;
            // Without a guild or a server, the buffers are discarded so old amounts are not sent
            // later.
            if (GuildClient.Member(GuildClient.LocalPid) == null || ZRoutedRpc.instance == null || Rpc.ServerId() == 0)
            {
                Pending.Clear(); Bosses.Clear(); return; // not guilded or offline
            }
            // The server must read in this order: stat count, then int key and float amount pairs,
            // then boss count, then names.
            ZPackage pkg = new ZPackage();
            pkg.Write(Pending.Count);
            foreach (KeyValuePair<int, float> p in Pending) { pkg.Write(p.Key); pkg.Write(p.Value); }
            pkg.Write(Bosses.Count);
            foreach (string b in Bosses) pkg.Write(b);
            Pending.Clear(); Bosses.Clear();
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerId(), "Guilds_Stats", pkg);
        }
    }
}
