/*
 * Refreshes stack limits at the points where player and container inventories appear. Player.Load
 * and Player.OnSpawned re-run StackManager on the player's inventory, and OnSpawned also re-runs
 * it over ObjectDB first. Container.Awake and Container.CheckForChanges re-run it on the
 * container's inventory. Every hook is a Priority.Last postfix and does nothing while the mod is
 * disabled.
 */
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches the Player class to update custom limits on inventory load.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    public static class PlayerPatches
    {
        /// <summary>
        /// Patches player inventory synchronization on load and spawn.
        /// </summary>
        [HarmonyPatch(nameof(Player.Load))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Load_Postfix(Player __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            StackManager.PatchPlayerInventory(__instance);
        }

        /// <summary>
        /// The type array selects the OnSpawned overload that takes a single bool.
        /// </summary>
        [HarmonyPatch(nameof(Player.OnSpawned), new System.Type[] { typeof(bool) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void OnSpawned_Postfix(Player __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            StackManager.PatchObjectDB();
            StackManager.PatchPlayerInventory(__instance);
        }
    }

    /// <summary>
    /// Patches the Container class to apply custom size limits immediately on load/synchronization.
    /// </summary>
    [HarmonyPatch(typeof(Container))]
    public static class ContainerPatches
    {
        /// <summary>
        /// Patches container size synchronization on awake and check.
        /// </summary>
        [HarmonyPatch(nameof(Container.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Awake_Postfix(Container __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            StackManager.PatchInventory(__instance.GetInventory());
        }

        [HarmonyPatch(nameof(Container.CheckForChanges))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void CheckForChanges_Postfix(Container __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            // Runs after every CheckForChanges call, so the container's items are patched again on
            // each check, not only once at Awake.
            StackManager.PatchInventory(__instance.GetInventory());
        }
    }
}
