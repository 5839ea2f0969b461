/*
 * Rewrites an item definition's shared stack size and weight from its recorded originals and the
 * current settings. ApplyStackModifications registers the originals first. It then restores them
 * when the mod is off or the classifier rejects the item, and otherwise sets the raised stack and
 * the scaled weight. PatchObjectDB runs it over every prefab, and PatchInventory over the items of
 * one inventory. Targets are computed from the originals, so running it again after a settings
 * change does not compound.
 */
using System;
using UnityEngine;
using Valheim.ItemInfiniteStack.Configuration;

namespace Valheim.ItemInfiniteStack.Core
{
    /// <summary>
    /// Manages item stack size modification and patching logic.
    /// </summary>
    public static class StackManager
    {
        /// <summary>
        /// Also serves as the default and the upper bound of InfiniteStackLimit.
        /// </summary>
        public const int SafeMaxStackLimit = 999999999; // keeps item.m_stack within a 32-bit signed int

        public static bool ApplyStackModifications(ItemDrop.ItemData.SharedData shared, string prefabName)
        {
            if (shared == null) return false;

            // Clean the name, whether or not the caller already did
            string cleanedPrefab = DefaultRegistry.CleanPrefabName(prefabName);
            // The cleaned prefab name keys the registry, and items without one fall back to their
            // shared name.
            string checkName = !string.IsNullOrEmpty(cleanedPrefab) ? cleanedPrefab : shared.m_name;

            // Register original vanilla/pre-mod defaults to registry
            DefaultRegistry.RegisterDefault(cleanedPrefab, shared.m_name, shared.m_maxStackSize, shared.m_weight);

            bool changed = false;
            // Registering before reading means the first successful call records the current
            // values as originals. The registry keeps them afterwards, so these reads return the
            // pre-mod values.
            int originalStack = DefaultRegistry.GetOriginalStack(checkName, shared.m_maxStackSize);
            float originalWeight = DefaultRegistry.GetOriginalWeight(checkName, shared.m_weight);

            if (!PluginConfig.ModEnabled.Value)
            {
                // Disabling the mod restores both values. The 0.0001 tolerance decides whether two
                // weights count as equal.
                changed = shared.m_maxStackSize != originalStack || Math.Abs(shared.m_weight - originalWeight) > 0.0001f;
                shared.m_maxStackSize = originalStack;
                shared.m_weight = originalWeight;
                return changed;
            }

            var decision = ItemClassifier.Classify(shared, cleanedPrefab);

            if (!decision.IsStackable)
            {
                // Restore original vanilla parameters
                if (shared.m_maxStackSize != originalStack)
                {
                    shared.m_maxStackSize = originalStack;
                    changed = true;
                }
                if (Math.Abs(shared.m_weight - originalWeight) > 0.0001f)
                {
                    shared.m_weight = originalWeight;
                    changed = true;
                }

                if (PluginConfig.LoggingEnabled.Value && changed)
                {
                    Plugin.Log.LogDebug($"[Preserved 1-Per-Slot] {checkName} -> Stack: {shared.m_maxStackSize} (Reason: {decision.Reason})");
                }
                return changed;
            }

            // Apply Infinite Stack Logic
            int targetStack;
            if (PluginConfig.GlobalStackMultiplier.Value > 0f)
            {
                // An original stack of 50 with a multiplier of 2.5 gives 125. A multiplier of 0.01
                // on an original of 20 gives 1, and the clamp keeps any result between 1 and
                // SafeMaxStackLimit.
                targetStack = Mathf.CeilToInt(originalStack * PluginConfig.GlobalStackMultiplier.Value);
            }
            else
            {
                targetStack = PluginConfig.InfiniteStackLimit.Value;
            }

            targetStack = Mathf.Clamp(targetStack, 1, SafeMaxStackLimit);

            // Weight logic
            float targetWeight = originalWeight;
            // With scaling off, the weight goes back to the original, so turning scaling off
            // undoes an earlier reduction. Negative multipliers count as 0.
            if (PluginConfig.EnableWeightScaling.Value)
            {
                float weightMult = Mathf.Max(0f, PluginConfig.StackableWeightMultiplier.Value);
                targetWeight = originalWeight * weightMult;
            }

            changed = shared.m_maxStackSize != targetStack || Math.Abs(shared.m_weight - targetWeight) > 0.0001f;
            shared.m_maxStackSize = targetStack;
            shared.m_weight = targetWeight;

            if (PluginConfig.LoggingEnabled.Value && changed)
            {
                Plugin.Log.LogDebug($"[Infinite Stack Applied] {checkName} -> Stack: {targetStack}, Weight: {targetWeight:F2}");
            }

            return changed;
        }

        public static int PatchObjectDB()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return 0;

            int patchedCount = 0;
            foreach (GameObject itemObj in ObjectDB.instance.m_items)
            {
                if (itemObj == null) continue;
                ItemDrop drop = itemObj.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                // The prefab GameObject's name is passed as the prefab name, and only definitions
                // that actually changed are counted.
                if (ApplyStackModifications(drop.m_itemData.m_shared, itemObj.name))
                    patchedCount++;
            }

            if (PluginConfig.LoggingEnabled.Value)
            {
                Plugin.Log.LogInfo($"Patched {patchedCount} items in ObjectDB.");
            }
            return patchedCount;
        }

        public static bool PatchInventory(Inventory inventory)
        {
            if (inventory == null || inventory.m_inventory == null) return false;

            bool changed = false;
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item?.m_shared != null)
                {
                    // Items without a drop prefab pass null and are keyed by their shared name.
                    // Changed() runs once at the end, and only if some definition changed.
                    if (ApplyStackModifications(item.m_shared, item.m_dropPrefab != null ? item.m_dropPrefab.name : null))
                        changed = true;
                }
            }

            if (changed)
            {
                inventory.Changed();
            }
            return changed;
        }

        public static bool PatchPlayerInventory(Player player)
        {
            return player != null && PatchInventory(player.GetInventory());
        }
    }
}
