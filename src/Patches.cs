using HarmonyLib;

namespace Guilds
{
    /// <summary>
    /// Joins the server and client parts to the game's start and end: the RPCs are registered
    /// whenever a world's network starts, everything is saved and cleared when it shuts down, and
    /// the local player asks for the roster and its guild data as soon as it spawns.
    /// </summary>
    static class Patches
    {
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void NetAwake()
        {
            Rpc.Register();
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void NetShutdown()
        {
            GuildServer.Unload();
            GuildClient.Reset();
            MapSync.Reset();
            Territory.Reset();
            Barrier.Reset();
            Levelling.Reset();
            GuildHud.Reset();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Territory._spawnWait = 0f;
            GuildClient.RequestRoster();
            GuildClient.RequestData();
        }
    }
}
