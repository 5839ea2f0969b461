/*
 * Merges partial stacks of identical items in place inside an inventory's item list. Consolidate
 * first reapplies the stack settings through StackManager so the maximums it fills up to are
 * current. It then walks the list once, pouring each matching stack into the registered target
 * stack, and removes emptied entries at the end. ConsolidateActiveInventories runs this on the
 * open container and on the local player's inventory, and it can report the total on screen.
 */
using System;
using System.Collections.Generic;
using Valheim.ItemInfiniteStack.Configuration;
using UnityEngine;

namespace Valheim.ItemInfiniteStack.Core
{
    /// <summary>
    /// Consolidates duplicate item stacks in Valheim inventories.
    /// Merges split item stacks by type, quality, variant, and crafter info.
    /// </summary>
    public static class InventoryConsolidator
    {
        public static int Consolidate(Inventory inventory)
        {
            if (inventory == null || inventory.m_inventory == null || inventory.m_inventory.Count <= 1)
                return 0;

            StackManager.PatchInventory(inventory);

            int mergeCount = 0;
            List<ItemDrop.ItemData> itemsToRemove = new();
            Dictionary<string, ItemDrop.ItemData> mergeRegistry = new(StringComparer.Ordinal);

            for (int i = 0; i < inventory.m_inventory.Count; i++)
            {
                ItemDrop.ItemData item = inventory.m_inventory[i];
                // Equipped, single-stack, durability-using and custom-data items are left alone,
                // so only plain interchangeable items are combined.
                if (item?.m_shared == null || item.m_equipped) continue;
                if (item.m_shared.m_maxStackSize <= 1 || item.m_shared.m_useDurability) continue;

                // Skip items carrying custom data
                if (item.m_customData != null && item.m_customData.Count > 0)
                    continue;

                // Key by item properties
                string key = $"{item.m_shared.m_name}:{item.m_quality}:{item.m_variant}:{item.m_crafterID}:{item.m_worldLevel}";

                // Stacks match only when shared name, quality, variant, crafter ID and world level
                // are all equal.
                if (!mergeRegistry.TryGetValue(key, out ItemDrop.ItemData primaryStack))
                {
                    mergeRegistry[key] = item;
                }
                else
                {
                    // Take a maximum of 50 and stacks of 30, 15 and 10. All 15 move (45, count 1)
                    // and that stack is queued for removal, then 5 of the 10 move (50, count 2),
                    // leaving 50 and 5. The count tallies moves, not removed stacks.
                    int spaceAvailable = primaryStack.m_shared.m_maxStackSize - primaryStack.m_stack;
                    if (spaceAvailable > 0)
                    {
                        int amountToMove = Math.Min(spaceAvailable, item.m_stack);
                        primaryStack.m_stack += amountToMove;
                        item.m_stack -= amountToMove;
                        mergeCount++;

                        if (item.m_stack <= 0)
                            itemsToRemove.Add(item);
                        else
                            mergeRegistry[key] = item; // The filled target gives way to the remainder.
                    }
                    else
                    {
                        // Target stack is full, rotate to this fresh partial stack
                        mergeRegistry[key] = item;
                    }
                }
            }

            // Removal waits until after the loop because removing entries during the indexed walk
            // would shift the positions of later items.
            if (mergeCount > 0)
            {
                foreach (ItemDrop.ItemData rm in itemsToRemove)
                    inventory.m_inventory.Remove(rm);
                inventory.Changed();
            }

            return mergeCount;
        }

        public static void ConsolidateActiveInventories(bool logResults = true)
        {
            int totalMerged = 0;

            // The container is merged before the player inventory, and each one is skipped when
            // absent, so either can run alone.
            if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen())
            {
                if (InventoryGui.instance.m_currentContainer != null)
                {
                    Inventory containerInv = InventoryGui.instance.m_currentContainer.GetInventory();
                    if (containerInv != null)
                        totalMerged += Consolidate(containerInv);
                }
            }

            if (Player.m_localPlayer != null)
            {
                Inventory playerInv = Player.m_localPlayer.GetInventory();
                if (playerInv != null)
                    totalMerged += Consolidate(playerInv);
            }

            if (logResults && totalMerged > 0 && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"Consolidated {totalMerged} duplicate item stack(s).");
            }
        }
    }
}
