/*
 * Re-runs StackManager.PatchObjectDB after ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * ObjectDB.UpdateRegisters, so the item database carries the configured limits after each of these
 * steps. All three hooks are Priority.Last postfixes and do no work while the mod is disabled.
 */
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches the ObjectDB prefabs cache to apply custom stack sizes to ItemDrop prefabs.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB))]
    public static class ObjectDBPatches
    {
        /// <summary>
        /// Patches the ObjectDB instance on Awake.
        /// Ensures correct limits post-initialization.
        /// </summary>
        [HarmonyPatch(nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Awake_Postfix(ObjectDB __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            // The instance is only null-checked; PatchObjectDB is called without it.
            StackManager.PatchObjectDB();
        }

        [HarmonyPatch(nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void CopyOtherDB_Postfix(ObjectDB __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            // Same call as in Awake, so a database copied from another one gets the limits applied
            // again.
            StackManager.PatchObjectDB();
        }

        [HarmonyPatch(nameof(ObjectDB.UpdateRegisters))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void UpdateRegisters_Postfix(ObjectDB __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            StackManager.PatchObjectDB();
        }
    }
}
