/*
 * Hooks the inventory grid's redraw. Before UpdateInventory it runs StackManager over the
 * inventory being shown. After UpdateGui it rewrites the amount label of each occupied slot. Slots
 * with an index below 8 always get an exact count over the max stack size, and all other slots go
 * through ItemStackFormatter.FormatElementAmount and its display settings.
 */
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;
using Valheim.ItemInfiniteStack.UI;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches InventoryGrid to refresh stack limits and format slot numbers on grid updates.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid))]
    public static class InventoryGridPatches
    {
        /// <summary>
        /// Patches inventory items before UpdateInventory so any pre-existing items
        /// with vanilla max stack sizes are updated to our custom ones.
        /// </summary>
        [HarmonyPatch("UpdateInventory")]
        [HarmonyPrefix]
        public static void UpdateInventory_Prefix(Inventory inventory)
        {
            if (!PluginConfig.ModEnabled.Value || inventory == null) return;
            // As a prefix this runs before the grid builds its elements, so they are built from
            // items whose limits are already updated.
            StackManager.PatchInventory(inventory);
        }

        /// <summary>
        /// Post-patch that injects custom stack count text directly into element.m_amount.
        /// </summary>
        [HarmonyPatch("UpdateGui")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void UpdateGui_Postfix(InventoryGrid __instance)
        {
            // Priority.Last places this postfix after other postfixes on UpdateGui, so the text it
            // writes is the one left on the label.
            if (!PluginConfig.ModEnabled.Value || __instance == null || __instance.m_inventory == null)
            {
                return;
            }

            // The width is read once and reused for both GetElement and the slot index.
            int width = __instance.m_inventory.GetWidth();
            var items = __instance.m_inventory.GetAllItems();
            if (items == null) return;

            foreach (var item in items)
            {
                if (item?.m_shared == null) continue;

                InventoryElement element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                if (element == null || element.m_amount == null) continue;

                // Row-major index: on an 8-wide grid, (3,0) gives 3 and takes the ratio path,
                // while (0,1) gives 8 and goes to FormatElementAmount.
                int slotIndex = item.m_gridPos.y * width + item.m_gridPos.x;
                try
                {
                    // The first 8 slots always show amount/max
                    if (slotIndex < 8)
                    {
                        // This path only sets the text and never touches m_amount.enabled, so the
                        // label keeps whatever visibility the game gave it.
                        int maxStack = item.m_shared.m_maxStackSize;
                        if (maxStack >= 1000)
                        {
                            element.m_amount.text = $"{ItemStackFormatter.FastIntToString(item.m_stack)}/{ItemStackFormatter.FormatCompact(maxStack)}";
                        }
                        else
                        {
                            element.m_amount.text = $"{ItemStackFormatter.FastIntToString(item.m_stack)}/{ItemStackFormatter.FastIntToString(maxStack)}";
                        }
                    }
                    else
                    {
                        ItemStackFormatter.FormatElementAmount(element, item);
                    }
                }
                catch
                {
                    // Ignore potential null refs
                }
            }
        }
    }
}
