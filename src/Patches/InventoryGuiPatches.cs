/*
 * When the inventory screen opens, this updates stack limits on the local player's inventory and
 * on the container being shown, then consolidates stacks if configured to.
 */
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches the InventoryGui to refresh limits when the UI is opened.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui))]
    public static class InventoryGuiPatches
    {
        /// <summary>
        /// Runs immediately when the inventory window becomes visible, ensuring both player
        /// and remote container stack limits are freshly patched.
        /// </summary>
        [HarmonyPatch(nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        public static void Show_Postfix(Container container)
        {
            if (!PluginConfig.ModEnabled.Value) return;

            if (Player.m_localPlayer != null)
            {
                StackManager.PatchPlayerInventory(Player.m_localPlayer);
            }

            // The container argument takes precedence; if it is null, the GUI's current container,
            // if any, is used instead.
            if (container != null)
            {
                StackManager.PatchInventory(container.GetInventory());
            }
            else if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer != null)
            {
                StackManager.PatchInventory(InventoryGui.instance.m_currentContainer.GetInventory());
            }

            // Auto-consolidate on open if configured
            if (PluginConfig.EnableAutoConsolidateOnOpen.Value)
            {
                // Consolidation runs only after both inventories have been patched, so it works
                // with the updated limits; logResults is false on this automatic path.
                InventoryConsolidator.ConsolidateActiveInventories(logResults: false);
            }
        }
    }
}
