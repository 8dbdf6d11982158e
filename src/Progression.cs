using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Integration with World Advancement Progression (VentureValheim.Progression): keys discovered by
// guild members are shared with all guild members.
namespace Guilds
{
    internal static class Progression
    {
        private const string WapSetKeyRpc = "VV_SetPrivateKey";

        private static bool _present;
        private static readonly HashSet<long> Synced = new HashSet<long>(); // greeted peers, this server session only

        public static void TryPatch(HarmonyLib.Harmony harmony)
        {
            try
            {
                // A missing type means the other mod is not loaded. _present then stays false and
                // Active stays off.
                Type km = AccessTools.TypeByName("VentureValheim.Progression.KeyManager");
                if (km == null) return;
                var m = AccessTools.Method(km, "SetServerKey", new Type[] { typeof(long), typeof(string) });
                if (m == null) { Plugin.Log.LogWarning("World Advancement Progression found, but SetServerKey is missing — shared progression is off."); return; }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Progression), "SetServerKeyPostfix"));
                _present = true;
                Plugin.Log.LogInfo("World Advancement Progression integration ready.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("World Advancement Progression integration failed: " + e.Message); }
        }

        // Shared progression happens only on the server.
        private static bool Active { get { return _present && Plugin.SharedProgression.Value && ZNet.instance != null && ZNet.instance.IsServer(); } }

        // Key prefixes are separated by commas in the config.
        private static bool Shared(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (string p in Plugin.SharedProgressionKeys.Value.Split(','))
            {
                string t = p.Trim().ToLowerInvariant();
                if (t.Length > 0 && key.ToLowerInvariant().StartsWith(t)) return true;
            }
            return false;
        }

        // Knowledge is shared only after a grace period from joining.
        private static bool Eligible(Member m)
        {
            long grace = TimeSpan.FromHours(Plugin.SharedProgressionMinHours.Value).Ticks;
            // The grace period is measured from JoinedTicks in UTC ticks. A setting of 0 hours
            // makes every member eligible at once.
            return DateTime.UtcNow.Ticks - m.JoinedTicks >= grace;
        }

        // key is lower-case already
        private static void SendKey(long peer, string key)
        {
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, WapSetKeyRpc, key);
        }

        // Member discovered a new key: store it and share it with the rest of the guild.
        private static void SetServerKeyPostfix(long playerID, string key)
        {
            try
            {
                if (!Active || !Shared(key)) return;
                Guild g = GuildServer.GuildOf(playerID);
                if (g == null) return;
                string k = key.ToLowerInvariant();
                // HashSet.Add returns false for a known key, so messages and sends happen only on
                // first discovery.
                if (!g.Keys.Add(k)) return; // already known
                Member m = g.Find(playerID);
                GuildServer.MarkDirtyAndLog(g, m != null ? m.Name : "?", k);
                GuildServer.SystemMessage(g, "g_knowledge", m != null ? m.Name : "?", k);
                Dictionary<long, long> peers = GuildServer.OnlineMembers();
                foreach (Member o in g.Members)
                {
                    long peer;
                    // The discoverer already has the key. Members still inside the grace period,
                    // or offline, get it later from Tick once they are eligible and online.
                    if (o.Pid != playerID && Eligible(o) && peers.TryGetValue(o.Pid, out peer)) SendKey(peer, k);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Shared progression error: " + e.Message); }
        }

        /// <summary>
        /// Clearing the flag makes Tick send the whole key set again to this member.
        /// </summary>
        public static void OnJoined(Guild g, Member m) { if (Active) Synced.Remove(m.Pid); } // so the joiner gets guild keys on the next tick
        public static void OnOffline(long pid) { Synced.Remove(pid); }
        public static void Reset() { Synced.Clear(); }

        // Main tick: share guild keys with members who have not received them yet.
        public static void Tick(List<Guild> guilds, Dictionary<long, long> online)
        {
            if (!Active) return;
            foreach (Guild g in guilds)
            {
                if (g.Keys.Count == 0) continue;
                foreach (Member m in g.Members)
                {
                    // Synced is only cleared on join, on going offline or on Reset, so each member
                    // gets the full set once per online stretch.
                    if (Synced.Contains(m.Pid) || !Eligible(m)) continue;
                    long peer;
                    if (!online.TryGetValue(m.Pid, out peer)) continue; // offline members are synced once online
                    foreach (string k in g.Keys) SendKey(peer, k);
                    Synced.Add(m.Pid); // greeted this session
                }
            }
        }
    }
}
