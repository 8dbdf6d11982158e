/*
 * Adds guild tags to player chat lines and sends "/g" input to guild chat by patching the game's
 * Terminal and Chat through Harmony. Apply patches each public four-argument AddString whose first
 * parameter type is named PlatformUserID with a prefix and postfix pair, the single-string
 * AddString with a prefix, and Chat.InputText with a prefix. The user-line prefix finds the
 * speaker's guild and leaves a tag in _pending. The plain AddString prefix inserts that tag into
 * the text and clears it, and the postfix clears it too, so a tag is used for at most one line. If
 * any setup step throws, the remaining steps are skipped and a warning is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    internal static class ChatPatches
    {
        // Guild prefix for the user line currently being added, consumed by the plain AddString call it makes.
        private static string _pending;
        /// <summary>
        /// Resolved at the end of Apply and may stay null; UserLinePrefix then adds no tags.
        /// </summary>
        private static MethodInfo _tryGetPlayer;

        public static void Apply(Harmony harmony)
        {
            try
            {
                foreach (MethodInfo method in typeof(Terminal).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (method.Name != "AddString")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    // Overloads are matched by parameter count and parameter type name, so the
                    // PlatformUserID type is never referenced directly.
                    if (parameters.Length == 4 && parameters[0].ParameterType.Name == "PlatformUserID")
                    {
                        harmony.Patch(method,
                            new HarmonyMethod(typeof(ChatPatches), "UserLinePrefix"),
                            new HarmonyMethod(typeof(ChatPatches), "UserLinePostfix"));
                    }
                }

                MethodInfo plain = AccessTools.Method(typeof(Terminal), "AddString", new Type[] { typeof(string) });
                if (plain != null)
                {
                    harmony.Patch(plain, new HarmonyMethod(typeof(ChatPatches), "PlainPrefix"));
                }

                MethodInfo input = AccessTools.Method(typeof(Chat), "InputText");
                if (input != null)
                {
                    harmony.Patch(input, new HarmonyMethod(typeof(ChatPatches), "InputPrefix"));
                }

                _tryGetPlayer = AccessTools.Method(typeof(ZNet), "TryGetPlayerByPlatformUserID");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Chat integration failed: " + e.Message);
            }
        }

        /// <summary>
        /// __0 is the first argument, the platform user id, taken as object and passed on unchanged
        /// through reflection.
        /// </summary>
        private static void UserLinePrefix(Terminal __instance, object __0)
        {
            // Reset first, so an early return or a throw never leaves the previous speaker's tag
            // for this line.
            _pending = null;
            try
            {
                // Only the Chat window gets tags; other Terminal instances and an empty member
                // list skip the lookup.
                if (!(__instance is Chat) || _tryGetPlayer == null || GuildClient.Members.Count == 0)
                {
                    return;
                }

                // args[1] is the out slot that Invoke fills with the PlayerInfo once the call
                // returns.
                object[] args = new object[] { __0, null };
                if (!(bool)_tryGetPlayer.Invoke(null, args) || args[1] == null)
                {
                    return;
                }

                ZNet.PlayerInfo info = (ZNet.PlayerInfo)args[1];
                long pid = GuildClient.PidOfPeer(info.m_characterID.UserID);
                // A pid of 0 counts as no match and goes straight to the name fallback below.
                GuildInfo guild = pid != 0L ? GuildClient.GuildOfPlayer(pid) : null;
                if (guild == null)
                {
                    // Fallback by display name: the first member in Values order whose Name equals
                    // the player's name wins, so duplicate names resolve to whichever comes first.
                    foreach (MemberInfo member in GuildClient.Members.Values)
                    {
                        if (member.Name == info.m_name)
                        {
                            guild = GuildClient.Guild(member.GuildId);
                            break;
                        }
                    }
                }

                if (guild != null)
                {
                    _pending = Visuals.ChatPrefix(guild);
                }
            }
            catch
            {
                _pending = null;
            }
        }

        private static void UserLinePostfix()
        {
            _pending = null;
        }

        private static void PlainPrefix(ref string text)
        {
            if (string.IsNullOrEmpty(_pending) || text == null)
            {
                return;
            }
            // The tag goes before the first "<color=orange>", e.g. "<color=orange>Ann</color>: hi"
            // becomes "<color=#AA0000>[ABC]</color> <color=orange>Ann</color>: hi". Without that
            // marker the text is left as it is, but the tag is still dropped.
            int at = text.IndexOf("<color=orange>", StringComparison.Ordinal);
            if (at >= 0)
            {
                text = text.Insert(at, _pending);
            }
            _pending = null;
        }

        // "/g <text>" sends to guild chat instead of the normal chat.
        private static bool InputPrefix(Chat __instance)
        {
            try
            {
                string input = __instance.m_input != null ? __instance.m_input.text : null;
                if (string.IsNullOrEmpty(input))
                {
                    return true;
                }

                // Matching is case-insensitive and needs "/g" alone or followed by a space, so "/G
                // hi" matches and "/guild" does not.
                string lower = input.ToLowerInvariant();
                if (lower != "/g" && !lower.StartsWith("/g "))
                {
                    return true;
                }

                if (!GuildClient.ChatEnabled)
                {
                    Visuals.ChatLine("<color=#FF7766>" + Loc.T("s_chat_off") + "</color>");
                    // Returning false skips the game's InputText, so the text never reaches normal
                    // chat, even when guild chat is off.
                    return false;
                }

                // Cuts the three characters "/g " from the original input, keeping its case: "/G
                // Hello" sends "Hello", and a bare "/g" gives "", which shows the help line.
                string message = input.Length > 3 ? input.Substring(3) : "";
                if (message.Trim().Length == 0)
                {
                    Visuals.ChatLine("<color=#C9C2B0>" + Loc.T("c_chat_help") + "</color>");
                }
                else
                {
                    GuildClient.SendChat(message);
                }
                return false;
            }
            catch
            {
                // On any error the game handles the input as ordinary chat.
                return true;
            }
        }
    }
}
