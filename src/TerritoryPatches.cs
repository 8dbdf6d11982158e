/*
 * Harmony patches that apply guild territory rules and perks to the game's ward checks, comfort,
 * monster spawning, building damage, smelter speed and plant growth. Each patch only changes the
 * game's own result: it reads the guild and perk values from Territory or the local guild and
 * leaves the result alone when none apply. Every body swallows exceptions, so a failure keeps the
 * game's result.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    internal static class TerritoryPatches
    {
        // Guild land counts as a ward: only members holding the ward-access permission may build or open there.
        [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
        [HarmonyPostfix]
        private static void CheckAccess(Vector3 point, float radius, bool flash, ref bool __result)
        {
            // This postfix can only take access away: a result that is already denied stays
            // denied, and nothing changes when territory is off or there is no local player.
            if (!__result || !GuildClient.TerritoryEnabled || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                GuildInfo owner = Territory.At(point, radius);
                if (owner == null)
                {
                    return;
                }
                MemberInfo me = GuildClient.Member(GuildClient.LocalPid);
                // Access is kept only for a member of the owning guild who holds WardAccess;
                // guildless players and members of other guilds are refused.
                if (me != null && me.GuildId == owner.Id && GuildClient.Has(me, Perm.WardAccess))
                {
                    return;
                }
                __result = false;
                // The denial message, with the guild shown as "[TAG] Name", appears only when the
                // caller asked for flash.
                if (flash)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        Loc.T("territory_denied", "[" + owner.Tag + "] " + owner.Name), 0, null, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The explicit parameter types select the CalculateComfortLevel overload taking a bool and
        /// a Vector3.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(bool), typeof(Vector3) })]
        [HarmonyPostfix]
        private static void Comfort(Vector3 position, ref int __result)
        {
            try
            {
                GuildInfo guild = GuildClient.MyGuild;
                // The bonuses apply only when the local player's guild has a banner; position is
                // used only for the longhouse check.
                if (guild == null || !guild.HasBanner)
                {
                    return;
                }
                int tier = guild.Tier("comfort");
                if (tier > 0)
                {
                    // A tier of 0 means no comfort perk; the tier's value is rounded to the
                    // nearest whole comfort point, e.g. 1.4 adds 1.
                    __result += Mathf.RoundToInt(Progress.Value("comfort", tier));
                }
                // The longhouse bonus stacks with the tier bonus when one of the guild's
                // longhouses is within LonghouseRadius of position.
                if (GuildBuilding.Nearest(guild.Id, "longhouse", position, Plugin.LonghouseRadius.Value) != null)
                {
                    __result += Plugin.LonghouseComfort.Value;
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        [HarmonyPostfix]
        private static void SpawnPoint(ref Vector3 spawnPoint, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                // A spawn point counts as inside territory if it is within 10 units of guild land,
                // and land whose owner has any monsterward tier rejects it.
                GuildInfo owner = Territory.At(spawnPoint, 10f);
                if (owner != null && owner.Tier("monsterward") > 0)
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }

        // Banners cannot be damaged; other pieces on guild land take reduced damage.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static bool Damage(WearNTear __instance, HitData hit)
        {
            try
            {
                if (__instance.GetComponent<GuildBanner>() != null)
                {
                    // Returning false skips RPC_Damage entirely, so a piece carrying GuildBanner
                    // takes no damage at all.
                    return false;
                }
                // A resilience of 0 means no perk; a positive value scales every damage type of
                // the hit through Modify.
                float resilience = Territory.Perk(__instance.transform.position, "resilience");
                if (resilience > 0f && hit != null)
                {
                    hit.m_damage.Modify(resilience);
                }
            }
            catch
            {
            }
            // Also reached after an exception, so the game's damage handling still runs.
            return true;
        }

        [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
        [HarmonyPostfix]
        private static void Production(Smelter __instance, ref double __result)
        {
            try
            {
                float factor = Territory.CreatorPerk(__instance, "production");
                if (factor > 0f)
                {
                    // Scaling the elapsed time speeds the smelter up: a factor of 1.5 turns 10 s
                    // into 15 s of progress.
                    __result *= factor;
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        [HarmonyPostfix]
        private static void Growth(Plant __instance, ref float __result)
        {
            try
            {
                float factor = Territory.CreatorPerk(__instance, "growth");
                if (factor > 0f)
                {
                    // Dividing the grow time speeds plants up: a factor of 2 turns 3000 s into
                    // 1500 s.
                    __result /= factor;
                }
            }
            catch
            {
            }
        }
    }
}
