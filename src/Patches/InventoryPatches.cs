/*
 * Replaces the game's stacking logic for stackable items. Each prefix first runs
 * StackManager.ApplyStackModifications on the items involved, so m_maxStackSize reflects the
 * configured limits. It then either hands control back to the original method by returning true,
 * or computes the result itself and skips the original by returning false. Capacity is summed over
 * all stacks with the same item name and a world level matched by Mathf.Approximately. The AddItem
 * prefixes fill partial stacks through the patched FindFreeStackItem before placing the leftover
 * into a free cell. The coordinate AddItem and Load hooks only refresh limits.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches the core inventory logic to customize capacity checks, free space discovery,
    /// and item addition logic, ensuring full cross-stack consolidation for all item types.
    /// </summary>
    [HarmonyPatch(typeof(Inventory))]
    public static class InventoryPatches
    {
        /// <summary>
        /// Unified prefix for CanAddItem to validate combined stack space.
        /// </summary>
        [HarmonyPatch(nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPrefix]
        public static bool CanAddItem_Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // A disabled mod or any missing input returns true, so the game's own CanAddItem
            // decides.
            if (!PluginConfig.ModEnabled.Value || item?.m_shared == null || __instance?.m_inventory == null) return true;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // The incoming item's shared data is updated before it is classified and before its
            // m_maxStackSize is read below.
            StackManager.ApplyStackModifications(item.m_shared, prefabName);
            var decision = ItemClassifier.Classify(item.m_shared, prefabName);

            // Items the classifier rejects keep the game's own check.
            if (!decision.IsStackable)
            {
                return true;
            }

            // A stack argument of zero or less means the whole incoming stack.
            if (stack <= 0) stack = item.m_stack;

            // The long accumulators keep the sums from wrapping when limits are near int.MaxValue.
            long freeSpace = 0;
            foreach (var existingItem in __instance.m_inventory)
            {
                if (existingItem?.m_shared == null) continue;
                // Matching uses the name, quality and world level, as FindFreeStackItem does.
                if (existingItem.m_shared.m_name == item.m_shared.m_name && existingItem.m_quality == item.m_quality && Mathf.Approximately(existingItem.m_worldLevel, item.m_worldLevel))
                {
                    // Each matching stack is brought to the current limit first, so items stored
                    // before a config change count with the new cap.
                    StackManager.ApplyStackModifications(existingItem.m_shared, existingItem.m_dropPrefab != null ? existingItem.m_dropPrefab.name : null);
                    if (existingItem.m_stack < existingItem.m_shared.m_maxStackSize)
                    {
                        freeSpace += existingItem.m_shared.m_maxStackSize - existingItem.m_stack;
                    }
                }
            }

            // Example: two matching stacks with 400 room each give 800, so 600 incoming fits
            // without needing an empty cell.
            if (freeSpace >= stack)
            {
                __result = true;
                return false;
            }

            // Each empty cell can hold one full new stack. With 1500 incoming, a max of 1000 and
            // one empty cell, the total is 800 + 1000 = 1800, so the result is true.
            int remainingSlots = __instance.m_width * __instance.m_height - __instance.m_inventory.Count;
            if (remainingSlots > 0)
            {
                // Casting to long before multiplying avoids overflow: 32 cells times a limit of
                // 100000000 is 3.2 billion.
                long slotSpace = (long)remainingSlots * item.m_shared.m_maxStackSize;
                long combinedFreeSpace = freeSpace + slotSpace;
                __result = combinedFreeSpace >= stack;
                return false;
            }

            // With no room in partial stacks and no empty cell, the result is false and the
            // original does not run.
            __result = false;
            return false;
        }

        /// <summary>
        /// Unified prefix for FindFreeStackSpace to sum available combined capacity across all stacks.
        /// </summary>
        [HarmonyPatch(nameof(Inventory.FindFreeStackSpace), new[] { typeof(string), typeof(float) })]
        [HarmonyPrefix]
        public static bool FindFreeStackSpace_Prefix(Inventory __instance, string name, float worldLevel, ref int __result)
        {
            // Unlike CanAddItem there is no stackability check; while the mod is enabled, every
            // call is answered here.
            if (!PluginConfig.ModEnabled.Value || __instance == null || __instance.m_inventory == null) return true;

            long freeSpace = 0;
            foreach (var existingItem in __instance.m_inventory)
            {
                if (existingItem?.m_shared == null) continue;
                if (existingItem.m_shared.m_name == name && Mathf.Approximately(existingItem.m_worldLevel, worldLevel))
                {
                    StackManager.ApplyStackModifications(existingItem.m_shared, existingItem.m_dropPrefab != null ? existingItem.m_dropPrefab.name : null);
                    if (existingItem.m_stack < existingItem.m_shared.m_maxStackSize)
                    {
                        freeSpace += existingItem.m_shared.m_maxStackSize - existingItem.m_stack;
                    }
                }
            }

            // The sum is clamped before narrowing to int, so three stacks with 500000000 room each
            // report 999999999 instead of wrapping negative.
            __result = (int)Math.Min(freeSpace, StackManager.SafeMaxStackLimit);
            return false;
        }

        /// <summary>
        /// Unified prefix for FindFreeStackItem to properly locate partial stacks containing capacity.
        /// </summary>
        [HarmonyPatch(nameof(Inventory.FindFreeStackItem), new[] { typeof(string), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        public static bool FindFreeStackItem_Prefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null || __instance.m_inventory == null) return true;

            // Returns the first match in m_inventory list order that still has room; grid position
            // plays no part in the choice.
            foreach (var existingItem in __instance.m_inventory)
            {
                if (existingItem?.m_shared == null) continue;
                // Quality is part of the match here, so the AddItem prefixes never merge stacks of
                // different quality.
                if (existingItem.m_shared.m_name == name && existingItem.m_quality == quality && Mathf.Approximately(existingItem.m_worldLevel, worldLevel))
                {
                    StackManager.ApplyStackModifications(existingItem.m_shared, existingItem.m_dropPrefab != null ? existingItem.m_dropPrefab.name : null);
                    if (existingItem.m_stack < existingItem.m_shared.m_maxStackSize)
                    {
                        __result = existingItem;
                        return false;
                    }
                }
            }

            // A null result tells callers that no partial stack has room; the original method is
            // still skipped.
            __result = null;
            return false;
        }

        /// <summary>
        /// Unified prefix for AddItem (placement in any free space).
        /// </summary>
        [HarmonyPatch(nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        public static bool AddItem_Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!PluginConfig.ModEnabled.Value || item?.m_shared == null || __instance?.m_inventory == null) return true;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            StackManager.ApplyStackModifications(item.m_shared, prefabName);
            var decision = ItemClassifier.Classify(item.m_shared, prefabName);

            // Non-stackable items and items with a limit of one fall back to the game's AddItem.
            if (!decision.IsStackable || item.m_shared.m_maxStackSize <= 1)
            {
                return true;
            }

            bool success = true;
            // Computed once so that every stack receiving part of a cheated item is flagged,
            // unless PlayerProfile.s_bypassCheatChecks is set.
            bool isCheated = item.m_cheated && Achievements.IsCheatedAtAll();
            int totalStack = item.m_stack;

            while (totalStack > 0)
            {
                // This call goes through FindFreeStackItem_Prefix, which re-applies limits and
                // returns the first partial stack with the same name, quality and world level.
                ItemDrop.ItemData freeStack = __instance.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (freeStack != null)
                {
                    int freeSpace = freeStack.m_shared.m_maxStackSize - freeStack.m_stack;
                    // Stops the loop from running forever if a returned stack has no room left.
                    if (freeSpace <= 0) break;
                    // Example: with 50 incoming and a stack that has 30 room, that stack takes 30
                    // and 20 remain for the next pass.
                    int toAdd = Math.Min(freeSpace, totalStack);
                    freeStack.m_stack += toAdd;
                    totalStack -= toAdd;
                    if (isCheated && !PlayerProfile.s_bypassCheatChecks)
                    {
                        freeStack.m_cheated = true;
                    }
                }
                else
                {
                    // Once no partial stack is left, the incoming item object itself, trimmed to
                    // the remainder, goes into an empty cell.
                    item.m_stack = totalStack;
                    Vector2i emptySlot = __instance.FindEmptySlot(__instance.TopFirst(item));
                    if (emptySlot.x >= 0)
                    {
                        item.m_gridPos = emptySlot;
                        __instance.m_inventory.Add(item);
                        totalStack = 0;
                    }
                    else
                    {
                        success = false;
                        ZLog.LogWarning($"Trying to add item to occupied slot {emptySlot.x}, {emptySlot.y}");
                        // On a full grid the loop stops with the remainder still held in
                        // totalStack.
                        break;
                    }
                }
            }

            // If everything merged into existing stacks, the item itself was never added, so its
            // count drops to 0 and the caller sees nothing left over.
            if (totalStack == 0 && !__instance.m_inventory.Contains(item))
            {
                item.m_stack = 0;
            }
            else if (totalStack > 0)
            {
                // Otherwise the item keeps the amount that did not fit.
                item.m_stack = totalStack;
            }

            // Changed is called on both success and failure, together with the cheated state.
            __instance.Changed(success, isCheated);
            // Setting __result and returning false means the game's AddItem never runs for
            // stackable items.
            __result = success;
            return false;
        }

        /// <summary>
        /// Unified prefix for AddItem (position-based placement).
        /// </summary>
        [HarmonyPatch(nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        public static bool AddItemPos_Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!PluginConfig.ModEnabled.Value || item?.m_shared == null || __instance?.m_inventory == null) return true;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            StackManager.ApplyStackModifications(item.m_shared, prefabName);
            var decision = ItemClassifier.Classify(item.m_shared, prefabName);

            // Same routing as the index-based prefix: partial stacks are filled first, and pos
            // only matters for the leftover.
            if (!decision.IsStackable || item.m_shared.m_maxStackSize <= 1)
            {
                return true;
            }

            bool success = true;
            bool isCheated = item.m_cheated && Achievements.IsCheatedAtAll();
            int totalStack = item.m_stack;

            while (totalStack > 0)
            {
                ItemDrop.ItemData freeStack = __instance.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (freeStack != null)
                {
                    int freeSpace = freeStack.m_shared.m_maxStackSize - freeStack.m_stack;
                    if (freeSpace <= 0) break;
                    int toAdd = Math.Min(freeSpace, totalStack);
                    freeStack.m_stack += toAdd;
                    totalStack -= toAdd;
                    if (isCheated && !PlayerProfile.s_bypassCheatChecks)
                    {
                        freeStack.m_cheated = true;
                    }
                }
                else
                {
                    item.m_stack = totalStack;
                    // The requested cell is used only if it is empty. Otherwise the leftover goes
                    // to the first free cell found, and only a full grid fails.
                    if (__instance.GetItemAt(pos.x, pos.y) == null)
                    {
                        item.m_gridPos = pos;
                        __instance.m_inventory.Add(item);
                        totalStack = 0;
                    }
                    else
                    {
                        Vector2i emptySlot = __instance.FindEmptySlot(__instance.TopFirst(item));
                        if (emptySlot.x >= 0)
                        {
                            item.m_gridPos = emptySlot;
                            __instance.m_inventory.Add(item);
                            totalStack = 0;
                        }
                        else
                        {
                            success = false;
                            ZLog.LogWarning($"Trying to add item to occupied slot {pos.x}, {pos.y}");
                            break;
                        }
                    }
                }
            }

            // Same cleanup as in AddItem_Prefix: fully merged items end at 0, and leftovers keep
            // the remainder.
            if (totalStack == 0 && !__instance.m_inventory.Contains(item))
            {
                item.m_stack = 0;
            }
            else if (totalStack > 0)
            {
                item.m_stack = totalStack;
            }

            __instance.Changed(success, isCheated);
            __result = success;
            return false;
        }

        /// <summary>
        /// Patches manual swap/insertion at target coordinates to keep limits synchronized.
        /// </summary>
        [HarmonyPatch(nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        public static void AddItemSlot_Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y)
        {
            // A void prefix cannot skip the original, so the game's own swap or merge at (x, y)
            // always runs afterwards.
            if (!PluginConfig.ModEnabled.Value || item?.m_shared == null || __instance == null) return;

            StackManager.ApplyStackModifications(item.m_shared, item.m_dropPrefab != null ? item.m_dropPrefab.name : null);

            // The item already in the target cell is updated too, so any merge the original
            // performs works with both items' current limits.
            ItemDrop.ItemData existingItem = __instance.GetItemAt(x, y);
            if (existingItem?.m_shared != null)
            {
                StackManager.ApplyStackModifications(existingItem.m_shared, existingItem.m_dropPrefab != null ? existingItem.m_dropPrefab.name : null);
            }
        }

        /// <summary>
        /// Patches deserialization to synchronize max stack sizes on inventory load.
        /// </summary>
        [HarmonyPatch(nameof(Inventory.Load), new[] { typeof(ZPackage) })]
        [HarmonyPatch(nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Load_Postfix(Inventory __instance)
        {
            // Both Load overloads share this postfix; it runs after deserialization, so items
            // restored from the package get the configured limits.
            if (!PluginConfig.ModEnabled.Value || __instance == null) return;
            StackManager.PatchInventory(__instance);
        }
    }
}
