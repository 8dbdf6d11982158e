// Stand-in for the two members that only BepInEx's own Harmony build (HarmonyX) adds to
// HarmonyLib.Harmony: PatchAll(Type) and UnpatchSelf(). Here they are extension methods that hand
// on to the real Lib.Harmony (PatchClassProcessor and UnpatchAll(id)).
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies every [HarmonyPatch] of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            new PatchClassProcessor(harmony, type).Patch();
        }

        /// <summary>Removes every patch this Harmony instance (its id) applied.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
