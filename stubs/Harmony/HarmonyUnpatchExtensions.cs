// Shim for UnpatchSelf, which the HarmonyX fork of Harmony has and Lib.Harmony lacks.
namespace HarmonyLib
{
    internal static class HarmonyUnpatchExtensions
    {
        /// <summary>
        /// Removes the patches that this instance's ID owns, and no other owner's.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
