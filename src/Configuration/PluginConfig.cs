/*
 * Binds every setting to the BepInEx config file and keeps parsed copies of the blacklist and
 * whitelist. Initialize must run before any entry is read, because each property is null until it
 * is bound. It parses both lists once, then reparses them on every setting change before raising
 * OnConfigChanged, so listeners see current lists. IsBlacklisted and IsWhitelisted match a prefab
 * name or shared name against those sets without regard to case.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Configuration
{
    /// <summary>
    /// Choices for the DisplayFormat setting: count only, abbreviated count, or count over maximum.
    /// </summary>
    public enum StackDisplayMode
    {
        AmountOnly,
        Compact,
        StandardRatio
    }

    public static class PluginConfig
    {
        // General
        public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
        public static ConfigEntry<bool> LoggingEnabled { get; private set; } = null!;

        // Stack Settings
        public static ConfigEntry<int> InfiniteStackLimit { get; private set; } = null!;
        /// <summary>
        /// A value above 0 replaces the fixed limit with originalStack times the multiplier,
        /// rounded up.
        /// </summary>
        public static ConfigEntry<float> GlobalStackMultiplier { get; private set; } = null!;

        // Exclusions & Safety (1-Per-Slot preservation)
        public static ConfigEntry<bool> ProtectDurabilityItems { get; private set; } = null!;
        public static ConfigEntry<bool> ProtectQualityItems { get; private set; } = null!;
        public static ConfigEntry<bool> ProtectEquipment { get; private set; } = null!;
        public static ConfigEntry<bool> PreserveVanillaOneStack { get; private set; } = null!;
        /// <summary>
        /// The raw text of the two lists. Lookups use the parsed sets built by RebuildLists, not
        /// these strings.
        /// </summary>
        public static ConfigEntry<string> CustomBlacklist { get; private set; } = null!;
        public static ConfigEntry<string> CustomWhitelist { get; private set; } = null!;

        // Weight Settings
        public static ConfigEntry<bool> EnableWeightScaling { get; private set; } = null!;
        public static ConfigEntry<float> StackableWeightMultiplier { get; private set; } = null!;

        // UI & Display
        public static ConfigEntry<StackDisplayMode> DisplayFormat { get; private set; } = null!;
        public static ConfigEntry<int> CompactThreshold { get; private set; } = null!;
        public static ConfigEntry<bool> HideSingleItemCount { get; private set; } = null!;

        // Split Dialog
        public static ConfigEntry<bool> EnableSplitDialogEnhancements { get; private set; } = null!;
        public static ConfigEntry<int> SplitWheelStep { get; private set; } = null!;

        // Auto Consolidation
        public static ConfigEntry<bool> EnableAutoConsolidateOnOpen { get; private set; } = null!;
        public static ConfigEntry<KeyboardShortcut> ConsolidateHotkey { get; private set; } = null!;

        /// <summary>
        /// Raised after any setting changes, once the lists have been rebuilt. It is nullable, so
        /// the call is skipped when nobody subscribes.
        /// </summary>
        public static event Action? OnConfigChanged;
        /// <summary>
        /// Replaced as whole sets on each rebuild rather than edited in place. They compare without
        /// regard to case, so "wood" matches "Wood".
        /// </summary>
        private static HashSet<string> _parsedBlacklist = new(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _parsedWhitelist = new(StringComparer.OrdinalIgnoreCase);

        public static void Initialize(ConfigFile config)
        {
            ModEnabled = config.Bind("1 - General", "Enabled", true,
                "Master switch to enable or disable the ItemInfiniteStack mod.");

            LoggingEnabled = config.Bind("1 - General", "LoggingEnabled", false,
                "Enable verbose debug logging in the BepInEx console.");

            // The default equals the upper end of the range, so by default every stackable item
            // gets the largest allowed stack.
            InfiniteStackLimit = config.Bind("2 - Stack Settings", "InfiniteStackLimit", StackManager.SafeMaxStackLimit,
                new ConfigDescription("Target maximum stack size for stackable items. Clamped to a safe max of 999,999,999 to prevent 32-bit integer overflow.",
                new AcceptableValueRange<int>(10, StackManager.SafeMaxStackLimit)));

            // The default of 0 means off. Values up to 1000 are accepted, and StackManager still
            // clamps the product.
            GlobalStackMultiplier = config.Bind("2 - Stack Settings", "GlobalStackMultiplier", 0f,
                new ConfigDescription("Optional stack multiplier. If set above 0, an item's stack size will be originalStack * multiplier instead of InfiniteStackLimit. Set to 0 to use InfiniteStackLimit.",
                new AcceptableValueRange<float>(0f, 1000f)));

            ProtectDurabilityItems = config.Bind("3 - Exceptions (1-Per-Slot)", "ProtectDurabilityItems", true,
                "Strictly preserve 1 item per slot for any item with durability (weapons, armor, tools). Prevents durability corruption.");

            ProtectQualityItems = config.Bind("3 - Exceptions (1-Per-Slot)", "ProtectQualityItems", true,
                "Strictly preserve 1 item per slot for upgradable items (maxQuality > 1). Prevents upgrade tier loss.");

            ProtectEquipment = config.Bind("3 - Exceptions (1-Per-Slot)", "ProtectEquipment", true,
                "Strictly preserve 1 item per slot for equipment types: Weapons, Shields, Armor, Tools, Torches, Trinkets, Utilities.");

            PreserveVanillaOneStack = config.Bind("3 - Exceptions (1-Per-Slot)", "PreserveVanillaOneStack", true,
                "Preserve 1 item per slot for any item whose original vanilla stack size is 1 (unless explicitly included in CustomWhitelist).");

            CustomBlacklist = config.Bind("3 - Exceptions (1-Per-Slot)", "CustomBlacklist", "",
                "Comma-separated list of item prefab names or localization tokens that MUST remain 1 item per slot (e.g. 'Wishbone, Tankard, Cart').");

            CustomWhitelist = config.Bind("3 - Exceptions (1-Per-Slot)", "CustomWhitelist", "",
                "Comma-separated list of item prefab names that are forced to have infinite stack even if they would otherwise be excluded.");

            EnableWeightScaling = config.Bind("4 - Weight Settings", "EnableWeightScaling", false,
                "If enabled, stackable items will have their weight multiplied by StackableWeightMultiplier.");

            // The range of 0 to 2 also allows doubling weights. The value matters only while
            // EnableWeightScaling is on.
            StackableWeightMultiplier = config.Bind("4 - Weight Settings", "StackableWeightMultiplier", 1.0f,
                new ConfigDescription("Weight multiplier applied to stackable items. 1.0 = vanilla weight, 0.5 = 50% weight, 0.0 = completely weightless.",
                new AcceptableValueRange<float>(0f, 2f)));

            DisplayFormat = config.Bind("5 - UI & Display", "DisplayFormat", StackDisplayMode.AmountOnly,
                "How stack count is formatted on inventory slot icons. AmountOnly shows just current count (e.g. 1500). Compact abbreviates large numbers (1.5k, 25M). StandardRatio displays amount/max.");

            CompactThreshold = config.Bind("5 - UI & Display", "CompactThreshold", 1000,
                new ConfigDescription("Threshold above which Compact format activates (e.g. 1000 turns into 1k).",
                new AcceptableValueRange<int>(100, 1000000)));

            HideSingleItemCount = config.Bind("5 - UI & Display", "HideSingleItemCount", true,
                "Hide stack count text when an item slot contains only 1 item (matches clean vanilla behavior).");

            EnableSplitDialogEnhancements = config.Bind("6 - Quality of Life", "EnableSplitDialogEnhancements", true,
                "Enable mouse wheel scrolling and arrow key fine-tuning on the stack split dialog.");

            // The base step is multiplied by the modifier factors in the split dialog patch.
            SplitWheelStep = config.Bind("6 - Quality of Life", "SplitWheelStep", 1,
                new ConfigDescription("Base number of items adjusted per mouse wheel tick on split dialog. Shift scrolls 10x faster, Ctrl scrolls 100x faster.",
                new AcceptableValueRange<int>(1, 100)));

            EnableAutoConsolidateOnOpen = config.Bind("6 - Quality of Life", "EnableAutoConsolidateOnOpen", true,
                "Automatically consolidate duplicate item stacks when opening containers or player inventory.");

            ConsolidateHotkey = config.Bind("6 - Quality of Life", "ConsolidateHotkey", new KeyboardShortcut(KeyCode.Delete),
                "Hotkey to immediately consolidate and merge duplicate stacks in the currently opened container or inventory.");

            // Parsed once here so that the classifier has lists before any setting changes.
            RebuildLists();

            // This fires for any setting, not just the lists. The rebuild runs before the event so
            // that listeners never see stale lists.
            config.SettingChanged += (sender, args) =>
            {
                RebuildLists();
                OnConfigChanged?.Invoke();
            };
        }

        private static void RebuildLists()
        {
            // The null-conditional reads give empty sets if an entry is not yet bound.
            _parsedBlacklist = ParseCommaSeparated(CustomBlacklist?.Value);
            _parsedWhitelist = ParseCommaSeparated(CustomWhitelist?.Value);
        }

        private static HashSet<string> ParseCommaSeparated(string input)
        {
            HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(input)) return set;

            // Commas, semicolons and pipes all separate entries, and each piece is trimmed, so
            // "Wishbone; Tankard|Cart," yields three names. Names that differ only in case
            // collapse into one.
            var parts = input.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                string trimmed = p.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    set.Add(trimmed);
            }
            return set;
        }

        /// <summary>
        /// An empty list returns false at once. Otherwise a match on either name is enough, and
        /// StackManager hands ItemClassifier an already cleaned prefab name.
        /// </summary>
        public static bool IsBlacklisted(string prefabName, string sharedName)
        {
            if (_parsedBlacklist.Count == 0) return false;
            if (!string.IsNullOrEmpty(prefabName) && _parsedBlacklist.Contains(prefabName)) return true;
            if (!string.IsNullOrEmpty(sharedName) && _parsedBlacklist.Contains(sharedName)) return true;
            return false;
        }

        /// <summary>
        /// Matches the same way as IsBlacklisted. ItemClassifier checks it only after the
        /// blacklist, so a name on both lists stays one per slot.
        /// </summary>
        public static bool IsWhitelisted(string prefabName, string sharedName)
        {
            if (_parsedWhitelist.Count == 0) return false;
            if (!string.IsNullOrEmpty(prefabName) && _parsedWhitelist.Contains(prefabName)) return true;
            if (!string.IsNullOrEmpty(sharedName) && _parsedWhitelist.Contains(sharedName)) return true;
            return false;
        }
    }
}
