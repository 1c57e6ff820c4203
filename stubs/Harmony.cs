// Stand-in for the two calls of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks.
// Both hand on to Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the patches that one class declares.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes every patch this instance made.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
