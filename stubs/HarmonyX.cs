/*
 * Stand-in for two members that HarmonyX, the Harmony that BepInEx ships, adds to Harmony. Both hand
 * on to the real Lib.Harmony package, which does the patching.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the [HarmonyPatch] methods of one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
