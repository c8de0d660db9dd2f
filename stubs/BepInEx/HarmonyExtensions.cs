// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: patches one [HarmonyPatch] class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Instance PatchAll(Assembly) doesn't apply to a Type argument, so calls bind here.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
