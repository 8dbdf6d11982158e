using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// Guild access on top of the game's own wards. The ward's creator binds
    /// it to their guild with alt + use; the bound guild id lives in the ZDO.
    /// Entry: PrivateArea.IsPermitted → allowed for guild members with ward
    /// access while the ward's creator is still a member of the bound guild.
    /// </summary>
    static class WardPatches
    {
        public const string ZdoKey = "Guilds_WardGuild";
        private const string BindRpc = "Guilds_BindWard";

        private static readonly FieldInfo PieceField = AccessTools.Field(typeof(PrivateArea), "m_piece");
        private static readonly FieldInfo ViewField = AccessTools.Field(typeof(PrivateArea), "m_nview");

        private static Piece PieceRef(PrivateArea a) => (Piece)PieceField.GetValue(a);
        private static ZNetView ViewRef(PrivateArea a) => (ZNetView)ViewField.GetValue(a);

        public static long BoundGuild(PrivateArea area)
        {
            var nv = ViewRef(area);
            if (nv == null || !nv.IsValid()) return 0;
            return nv.GetZDO().GetLong(ZdoKey, 0);
        }

        public static bool BindingActive(PrivateArea area, long gid)
        {
            // Zero is the unbound value; it is also what BoundGuild returns when the view is
            // missing or invalid.
            if (gid == 0) return false;
            var piece = PieceRef(area);
            if (piece == null) return false;
            var m = GuildClient.Member(piece.GetCreator());
            return m != null && m.GuildId == gid;
        }

        /// Shared decision for IsPermitted; cheap ZDO + roster reads only.
        public static bool Allows(PrivateArea area, long playerID)
        {
            if (!GuildClient.WardsEnabled) return false;
            long gid = BoundGuild(area);
            // Guild access lapses as soon as the ward's creator leaves the bound guild; the stored
            // id stays in the ZDO but no longer grants entry.
            if (!BindingActive(area, gid)) return false;
            var me = GuildClient.Member(playerID);
            return me != null && me.GuildId == gid && GuildClient.Has(me, Perm.WardAccess);
        }

        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        [HarmonyPostfix]
        private static void Awake(PrivateArea __instance)
        {
            var nv = ViewRef(__instance);
            if (nv == null || nv.GetZDO() == null) return;
            var area = __instance;
            // The lambda captures this instance, so the bind handler runs against the ward whose
            // view received the call.
            nv.Register(BindRpc, (long sender, long gid) => OnBind(area, sender, gid));
        }

        /// Owner-side binder check.
        private static void OnBind(PrivateArea area, long sender, long gid)
        {
            var nv = ViewRef(area);
            var piece = PieceRef(area);
            // Only the ZDO owner writes the binding, so concurrent binds from several clients go
            // through a single writer.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || piece == null) return;
            long pid = GuildClient.PidOfPeer(sender);
            // The sender is resolved to a player id here rather than trusting the caller's client,
            // so only the creator can change the binding.
            if (pid == 0 || piece.GetCreator() != pid) return;
            // Unbinding (gid 0) needs neither guild membership nor the bind permission, matching
            // the client's release path below.
            if (gid != 0)
            {
                var m = GuildClient.Member(pid);
                if (m == null || m.GuildId != gid || !GuildClient.Has(m, Perm.BindWard)) return;
            }
            nv.GetZDO().Set(ZdoKey, gid);
        }

        /// Extends the stock check with guild access; skipped while the
        /// stock permit toggle runs.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        private static void IsPermitted(PrivateArea __instance, long playerID, ref bool __result)
        {
            // Without the flag, a guild member with ward access would count as already permitted
            // while the stock toggle runs, so the toggle would remove an entry that was never on
            // the stock list instead of adding one.
            if (__result || _rawCheck) return; // stock allowed, or the stock toggle check would mislead
            try
            {
                if (Allows(__instance, playerID)) __result = true;
            }
            catch { }
        }

        /// Set while RPC_TogglePermitted runs, so IsPermitted keeps the
        /// stock result there.
        private static bool _rawCheck;

        /// <summary>
        /// The prefix and finalizer form a pair: the finalizer runs even when the toggle throws, so
        /// the flag cannot stay set and silently turn off guild access for every later check.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PrivateArea), "RPC_TogglePermitted")]
        private static void TogglePrefix() => _rawCheck = true;

        [HarmonyPatch(typeof(PrivateArea), "RPC_TogglePermitted")]
        [HarmonyFinalizer]
        private static Exception ToggleFinalizer(Exception __exception)
        {
            _rawCheck = false;
            return __exception;
        }

        /// Alt + use by the ward's creator binds the ward to their guild or
        /// unbinds it; every other interaction goes to the stock code.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PrivateArea), "Interact")]
        private static bool Interact(PrivateArea __instance, bool __1, bool __2, ref bool __result)
        {
            bool hold = __1;
            bool alt = __2;
            // Returning true lets the stock Interact run; only a plain alt + use is taken over.
            if (hold || !alt || !GuildClient.WardsEnabled) return true;

            var piece = PieceRef(__instance);
            var nv = ViewRef(__instance);
            // Players other than the creator fall through to the stock interaction, so alt + use
            // keeps its normal meaning for them.
            if (piece == null || nv == null || !nv.IsValid() || !piece.IsCreator()) return true;

            // From here on the stock Interact is skipped and the interaction is reported as
            // handled.
            __result = true;

            long pid = GuildClient.LocalPid;
            var m = GuildClient.Member(pid);
            long cur = BoundGuild(__instance);
            var p = Player.m_localPlayer;
            if (m == null || !GuildClient.Has(m, Perm.BindWard))
            {
                // a bound ward can always be released by its creator
                if (cur != 0)
                {
                    // Ownership is claimed before the direct ZDO write because the release skips
                    // the RPC and its owner check.
                    nv.ClaimOwnership();
                    nv.GetZDO().Set(ZdoKey, 0L);
                    if (p != null) p.Message(MessageHud.MessageType.Center, Loc.T("ward_unbound"));
                }
                else if (p != null)
                    p.Message(MessageHud.MessageType.Center, Loc.T(m == null ? "ward_need_guild" : "ward_no_perm"));
                return false;
            }
            // Pressing again on a ward already bound to the player's own guild unbinds it; a ward
            // bound to another guild is rebound to theirs.
            long newGid = (cur == m.GuildId) ? 0 : m.GuildId;
            // The message below is shown before the owner applies the change, so it reports the
            // request, not a confirmed result.
            nv.InvokeRPC(BindRpc, newGid);
            var g = GuildClient.Guild(m.GuildId);
            if (p != null)
                p.Message(MessageHud.MessageType.Center, newGid != 0
                    ? Loc.T("ward_bound", g != null ? g.Name : "")
                    : Loc.T("ward_unbound"));
            return false;
        }

        /// Hover text shows the binding and, for the creator, the bind hint.
        [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
        [HarmonyPostfix]
        private static void HoverText(PrivateArea __instance, ref string __result)
        {
            try
            {
                if (!GuildClient.WardsEnabled) return;
                var piece = PieceRef(__instance);
                long gid = BoundGuild(__instance);
                string line = "";
                if (gid != 0)
                {
                    var g = GuildClient.Guild(gid);
                    // A binding whose creator has left the guild, or whose guild is no longer
                    // known, is shown as inactive in grey.
                    if (g != null && BindingActive(__instance, gid))
                        line += "\n<color=#" + g.ColorHex + ">"
                            + Loc.T("ward_hover_guild", "[" + g.Tag + "] " + g.Name)
                            + "</color>";
                    else
                        line += "\n<color=#9A9A9A>" + Loc.T("ward_hover_inactive") + "</color>";
                }
                if (piece != null && piece.IsCreator()) // the only one who can bind
                {
                    var me = GuildClient.Member(GuildClient.LocalPid);
                    bool canBind = me != null && GuildClient.Has(me, Perm.BindWard);
                    if (gid != 0 || canBind)
                        line += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                            + (canBind && gid != me.GuildId ? Loc.T("ward_bind") : Loc.T("ward_unbind"));
                }
                // Localize expands the $KEY_ tokens into the player's actual key bindings.
                if (line.Length > 0) __result += Localization.instance.Localize(line);
            }
            catch { }
        }
    }
}
