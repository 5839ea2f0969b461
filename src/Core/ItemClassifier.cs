/*
 * Decides, per item definition, whether the mod may raise its stack size, and records why.
 * Classify applies its checks in a fixed order and the first match wins. The order is the user
 * blacklist, the whitelist, the durability, quality and equipment protections, and last the
 * vanilla one-per-slot rule, which consults DefaultRegistry for the item's original size.
 */
using System.Collections.Generic;
using Valheim.ItemInfiniteStack.Configuration;

namespace Valheim.ItemInfiniteStack.Core
{
    /// <summary>
    /// Whitelisted comes with a stackable decision. None is used both for the default stackable
    /// case and for missing shared data.
    /// </summary>
    public enum ExclusionReason
    {
        None,
        Blacklisted,
        DurabilityItem,
        QualityUpgradable,
        EquipmentType,
        VanillaOneStack,
        Whitelisted
    }

    /// <summary>
    /// Immutable result of Classify. Details is a readable note built from the item's values and is
    /// empty unless given.
    /// </summary>
    public readonly struct ClassificationDecision
    {
        public bool IsStackable { get; }
        public ExclusionReason Reason { get; }
        public string Details { get; }

        public ClassificationDecision(bool isStackable, ExclusionReason reason, string details = "")
        {
            IsStackable = isStackable;
            Reason = reason;
            Details = details;
        }
    }

    public static class ItemClassifier
    {
        /// <summary>
        /// Item types that the ProtectEquipment check and IsEquipment treat as gear.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> EquipmentItemTypes = new()
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.Torch,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket,
            ItemDrop.ItemData.ItemType.Customization,
            ItemDrop.ItemData.ItemType.Attach_Atgeir,
            ItemDrop.ItemData.ItemType.Hands
        };

        /// <summary>
        /// Because the blacklist is checked first, it overrides the whitelist, and a whitelisted
        /// item skips every protection below. Each protection applies only while its setting is on,
        /// and Fish is exempt from the quality check.
        /// </summary>
        public static ClassificationDecision Classify(ItemDrop.ItemData.SharedData shared, string prefabName)
        {
            if (shared == null)
                return new ClassificationDecision(false, ExclusionReason.None, "Null shared data");

            // The prefab name is preferred for messages and for the original-size lookup. When it
            // is empty, the shared name is used.
            string checkName = !string.IsNullOrEmpty(prefabName) ? prefabName : shared.m_name;

            // 1. User Custom Blacklist
            if (PluginConfig.IsBlacklisted(prefabName, shared.m_name))
                return new ClassificationDecision(false, ExclusionReason.Blacklisted, $"User blacklisted: '{checkName}'");

            // 2. User Custom Whitelist
            if (PluginConfig.IsWhitelisted(prefabName, shared.m_name))
                return new ClassificationDecision(true, ExclusionReason.Whitelisted, $"User whitelisted: '{checkName}'");

            // 3. Durability Item protection
            if (PluginConfig.ProtectDurabilityItems.Value && shared.m_useDurability)
                return new ClassificationDecision(false, ExclusionReason.DurabilityItem, $"Durability item (max: {shared.m_maxDurability})");

            // 4. Quality Upgradable item protection
            if (PluginConfig.ProtectQualityItems.Value && shared.m_maxQuality > 1 && shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
                return new ClassificationDecision(false, ExclusionReason.QualityUpgradable, $"Quality upgradable (max: {shared.m_maxQuality})");

            // 5. Equipment Type protection
            if (PluginConfig.ProtectEquipment.Value && EquipmentItemTypes.Contains(shared.m_itemType))
                return new ClassificationDecision(false, ExclusionReason.EquipmentType, $"Equipment type: {shared.m_itemType}");

            // 6. Vanilla 1-per-slot preservation
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy &&
                shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
            {
                // The one-per-slot rule covers only types outside the material, consumable, ammo,
                // trophy and fish group. If no original was registered, the current size is used
                // instead, so a definition already raised above 1 passes.
                int originalStack = DefaultRegistry.GetOriginalStack(checkName, shared.m_maxStackSize);
                if (PluginConfig.PreserveVanillaOneStack.Value && originalStack <= 1)
                    return new ClassificationDecision(false, ExclusionReason.VanillaOneStack, $"Vanilla default stack is {originalStack}");
            }

            // Default: stackable
            return new ClassificationDecision(true, ExclusionReason.None, "Stackable material/resource");
        }

        /// <summary>
        /// Lets other code test a type against the same gear set without running a full
        /// classification.
        /// </summary>
        public static bool IsEquipment(ItemDrop.ItemData.ItemType itemType)
        {
            return EquipmentItemTypes.Contains(itemType);
        }
    }
}
