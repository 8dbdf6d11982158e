/*
 * Harmony prefixes that change vanilla piece behaviour for guild buildings and their furniture. A
 * prefix that returns true lets the vanilla method run, and false skips it. Every body falls back
 * to the vanilla path when it throws. Furniture is recognised by the flag Buildings.IsFurniture
 * reads, buildings by their GuildBuilding component, and gate doors by flags GuildBuilding writes
 * when it furnishes a gate.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// Patches for guild buildings and their furniture: furniture drops no resources, both ignore structural
    /// support, gate doors open for members only, and removing a building removes its furniture.
    /// </summary>
    internal static class BuildingPatches
    {
        /// <summary>
        /// Reflection handles, looked up on first use and cached for every later support update.
        /// </summary>
        private static MethodInfo _matProps;
        private static FieldInfo _support;

        [HarmonyPatch(typeof(Piece), "DropResources")]
        [HarmonyPrefix]
        private static bool DropResources(Piece __instance)
        {
            try
            {
                // Returning false for furniture skips the vanilla drop, so pulling down furniture
                // yields no resources.
                return !Buildings.IsFurniture(__instance.GetComponent<ZNetView>());
            }
            catch
            {
                return true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static bool UpdateSupport(WearNTear __instance)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Any other piece keeps the vanilla support calculation.
                if (!Buildings.IsFurniture(nv) && __instance.GetComponent<GuildBuilding>() == null) return true;
                if (_matProps == null) _matProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
                if (_support == null) _support = AccessTools.Field(typeof(WearNTear), "m_support");
                object[] args = new object[] { 0f, 0f, 0f, 0f };
                // GetMaterialProperties writes its four out values into args, and the first is
                // stored as m_support. Returning false then skips the vanilla calculation, so the
                // value stays fixed.
                _matProps.Invoke(__instance, args);
                _support.SetValue(__instance, (float)args[0]);
                return false;
            }
            catch
            {
                return true;
            }
        }

        [HarmonyPatch(typeof(Door), "Interact")]
        [HarmonyPrefix]
        private static bool DoorInteract(Door __instance, Humanoid __0, ref bool __result)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only doors flagged as gate doors are checked. A gate with no guild id, or a user
                // of that guild, opens as usual; a client with no member record is refused.
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool("Guilds_GateDoor", false)) return true;
                long gid = nv.GetZDO().GetLong("Guilds_PartGid", 0L);
                MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
                if (gid == 0L || (me != null && me.GuildId == gid)) return true;
                GuildInfo owner = GuildClient.Guild(gid);
                if (__0 != null)
                    __0.Message(MessageHud.MessageType.Center,
                        Loc.T("gate_members_only", owner != null ? "[" + owner.Tag + "] " + owner.Name : "?"));
                // A false __result with the original skipped reports the interaction as refused.
                __result = false;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Remove and Destroy both take the building's furniture down first. The prefix returns
        /// nothing, so the vanilla method always runs afterwards.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Remove")]
        private static void Remove(WearNTear __instance)
        {
            try
            {
                GuildBuilding b = __instance.GetComponent<GuildBuilding>();
                if (b != null) b.RemoveFurniture();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same cleanup on the Destroy path.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        [HarmonyPrefix]
        private static void Destroy(WearNTear __instance)
        {
            try
            {
                GuildBuilding b = __instance.GetComponent<GuildBuilding>();
                if (b != null) b.RemoveFurniture();
            }
            catch
            {
            }
        }
    }
}
