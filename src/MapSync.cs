using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Guilds
{
    /// <summary>Guild map sync. While you're online, your guildmates' positions
    /// sit on the map as a pin each, refreshed a couple of times a second
    /// and gone the moment they log off. Shared pins live in the same pin list
    /// as normal ones; a pin is shared by starting its text with the ! prefix.</summary>
    internal static class MapSync
    {
        // positions
        private static readonly Dictionary<long, Minimap.PinData> MemberPins = new Dictionary<long, Minimap.PinData>();
        private static readonly Dictionary<long, float> Seen = new Dictionary<long, float>();
        // shared pins
        private static readonly Dictionary<long, Minimap.PinData> GuildPins = new Dictionary<long, Minimap.PinData>();

        private static bool _sync; // we're removing one of our own pins
        private static float _timer; // position refresh
        private static Color _color = Color.white;

        public static void Apply(HarmonyLib.Harmony harmony)
        {
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(Minimap), "OnPinTextEntered"),
                    prefix: new HarmonyMethod(typeof(MapSync), nameof(TextPrefix)),
                    postfix: new HarmonyMethod(typeof(MapSync), nameof(TextPostfix)));
                harmony.Patch(
                    AccessTools.Method(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) }),
                    prefix: new HarmonyMethod(typeof(MapSync), nameof(RemovePrefix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Map integration failed: " + e.Message); }
        }

        public static void Reset()
        {
            MemberPins.Clear();
            Seen.Clear();
            GuildPins.Clear();
        }

        // ------------------------------------------------------------------
        // pins

        private static Minimap.PinData Add(Vector3 pos, Minimap.PinType type, string name)
        {
            return Minimap.instance.AddPin(pos, type, name, false, false, 0, default);
        }

        private static void Remove(Minimap.PinData p)
        {
            if (p == null || Minimap.instance == null) return;
            // Raised so RemovePrefix lets this removal through instead of blocking it or
            // forwarding it to the server as a deletion.
            _sync = true;
            try { Minimap.instance.RemovePin(p); }
            finally { _sync = false; }
        }

        /// <summary>Guildmate positions as sent by the server.</summary>
        public static void RPC_Positions(long sender, ZPackage pkg)
        {
            try
            {
                string tag = pkg.ReadString();
                int n = pkg.ReadInt();
                // The entries are read from their own byte array, so this packet's remaining
                // fields do not depend on the entry count.
                ZPackage data = new ZPackage(pkg.ReadByteArray());
                // The whole packet is read before bailing out, so a hidden map or disabled option
                // does not leave a half-read package.
                if (Minimap.instance == null || !Plugin.ShowGuildmatesOnMap.Value) return;

                _color = Palette.ToColor(tag);

                // people on the server's public list get their own native pin
                HashSet<string> native = new HashSet<string>();
                foreach (ZNet.PlayerInfo pl in ZNet.instance.GetPlayerList())
                    if (pl.m_publicPosition) native.Add(pl.m_name);

                for (int i = 0; i < n; i++)
                {
                    long pid = data.ReadLong();
                    string name = data.ReadString();
                    float x = data.ReadSingle(), z = data.ReadSingle();
                    // Skips yourself and anyone already shown by the game's public-position pin,
                    // so nobody appears twice.
                    if (pid == GuildClient.LocalPid || native.Contains(name)) continue;

                    Vector3 pos = new Vector3(x, 0f, z);
                    // An existing pin is moved in place rather than recreated, keeping its icon
                    // and avoiding removal churn twice a second.
                    if (MemberPins.TryGetValue(pid, out Minimap.PinData p) && p != null) p.m_pos = pos;
                    else MemberPins[pid] = Add(pos, Minimap.PinType.Player, name);
                    // Records when this member was last reported; Update drops the pin once this
                    // is more than 8 seconds old.
                    Seen[pid] = Time.time;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad guild positions packet: " + e.Message); }
        }

        /// <summary>Called every half second: recolor live pins, drop ones whose
        /// owner left the guild or just stopped broadcasting.</summary>
        public static void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // Everything below runs at most once every half second, however often Update is
            // called.
            _timer = 0.5f;
            if (Minimap.instance == null) return;

            // positions
            List<long> drop = new List<long>();
            foreach (KeyValuePair<long, Minimap.PinData> kv in MemberPins)
            {
                // Turning the option off drops every member pin on the next tick, since no entry
                // counts as alive.
                bool alive = Plugin.ShowGuildmatesOnMap.Value
                    && Seen.TryGetValue(kv.Key, out float seen) && Time.time - seen <= 8f
                    && GuildClient.Member(kv.Key) != null;
                if (!alive) { drop.Add(kv.Key); continue; }

                if (kv.Value != null && kv.Value.m_iconElement != null)
                    kv.Value.m_iconElement.color = _color;
            }
            foreach (long pid in drop)
            {
                Remove(MemberPins[pid]);
                MemberPins.Remove(pid);
                Seen.Remove(pid);
            }

            // stop showing the guild's pins the moment you're guildless
            if (GuildPins.Count > 0 && GuildClient.Member(GuildClient.LocalPid) == null)
            {
                foreach (Minimap.PinData p in GuildPins.Values) Remove(p);
                GuildPins.Clear();
            }
        }

        public static void RPC_Pins(long sender, ZPackage pkg)
        {
            try
            {
                string guild = pkg.ReadString();
                int n = pkg.ReadInt();
                var pins = new List<GuildPin>();
                for (int i = 0; i < n; i++) pins.Add(GuildPin.Read(pkg));

                if (Minimap.instance == null) return;

                // take down what's up now, put up what the server sent
                foreach (Minimap.PinData p in GuildPins.Values) Remove(p);
                GuildPins.Clear();
                foreach (GuildPin gp in pins)
                {
                    Minimap.PinType type = (Minimap.PinType)gp.Type;
                    string name = "[" + guild + "] " + gp.Text;
                    // A repeated id keeps only the last pin in the dictionary, while earlier pins
                    // for that id stay on the map.
                    GuildPins[gp.Id] = Add(new Vector3(gp.X, 0f, gp.Z), type, name.Trim());
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bad guild pins packet: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // catching the base game's pin dialog

        private static void TextPrefix(Minimap __instance, out Minimap.PinData __state)
        {
            __state = null;
            // the one OnPinTextEntered is committing; m_namePin is a single
            // dialog, so reading it here is the safe way
            try { __state = Traverse.Create(__instance).Field("m_namePin").GetValue<Minimap.PinData>(); }
            catch { }
        }

        private static void TextPostfix(Minimap __instance, string t, Minimap.PinData __state)
        {
            try
            {
                if (__state == null) return;
                // what the pin was already named (the ! included), or what was typed
                string name = string.IsNullOrEmpty(__state.m_name) ? (t ?? "") : __state.m_name;
                // Only text starting with ! is turned into a guild pin; all other pins are left as
                // ordinary local pins.
                if (!name.StartsWith("!")) return;

                MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
                if (me == null || !GuildClient.PinsEnabled) return;
                if (!GuildClient.Has(me, Perm.MapPins))
                {
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("pin_no_perm"));
                    return;
                }

                // drop the local pin; the server sends it back as a guild pin
                Remove(__state);
                // The leading ! is stripped before sending, so the shared pin text never carries
                // the prefix.
                GuildClient.AddPin(__state.m_pos, (int)__state.m_type, name.Substring(1).Trim());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Guild pin: " + e.Message); }
        }

        private static bool RemovePrefix(Minimap.PinData pin)
        {
            // our own sync calls pass through; guildmate pins can't be removed otherwise
            if (_sync || pin == null) return true;
            // A guildmate position pin is kept on the map whenever something other than this class
            // tries to remove it; only Update drops it once the owner goes stale or leaves the
            // guild.
            foreach (Minimap.PinData p in MemberPins.Values) if (p == pin) return false;
            // Removing a shared pin by hand forgets it locally, then asks the server to delete it
            // (on a host the server's pin list comes back at once); the map's own removal still
            // proceeds because true is returned.
            foreach (KeyValuePair<long, Minimap.PinData> kv in GuildPins)
                if (kv.Value == pin) { GuildPins.Remove(kv.Key); GuildClient.RemovePin(kv.Key); break; }
            return true;
        }
    }
}
