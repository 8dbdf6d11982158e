using UnityEngine.Events;

namespace Guilds
{
    /// <summary>
    /// The guild system's seam for other mods. Kept small: query the tag
    /// of a player's guild, ask the server to credit guild XP.
    /// </summary>
    public static class GuildsApi
    {
        /// <summary>Tag of a player's guild.</summary>
        public static string GetGuildTag(long playerId)
        {
            // Reads server-side guild data.
            return GuildServer.TagOf(playerId);
        }

        /// <summary>
        /// Credit guild XP to whichever guild a player is in.
        /// </summary>
        public static long AddGuildXp(long playerId, long amount, string note)
        {
            // Returns whatever the server call returns for the credit.
            return GuildServer.AddXpExternal(playerId, amount, note);
        }

        /// <summary>Whether the local player is in any guild.</summary>
        public static bool LocalInGuild() { return GuildClient.InGuild; }
    }
}
