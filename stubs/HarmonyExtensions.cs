// Stand-in for the two members that only BepInEx's own Harmony build (HarmonyX) adds to
// HarmonyLib.Harmony: PatchAll(Type) and UnpatchSelf(). Here they are extension methods that hand
// on to the real Lib.Harmony (PatchClassProcessor and UnpatchAll(id)).
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) { new PatchClassProcessor(harmony, type).Patch(); }

        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
