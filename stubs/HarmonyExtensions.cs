/*
 * Addition to the real Lib.Harmony package: the plug-in calls Harmony.UnpatchSelf, which that
 * package does not have, so this extension method supplies it.
 */
namespace HarmonyLib
{
    /// <summary>
    /// UnpatchSelf, which the plug-in calls and Lib.Harmony does not have.
    /// </summary>
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this Harmony instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
