// Stand-in for the two Harmony members that only BepInEx's Harmony fork has (it ships with
// BepInEx), as extension methods on the real Lib.Harmony. Own code.
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>Applies the [HarmonyPatch] patches of that one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch this Harmony id made, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
