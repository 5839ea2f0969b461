/*
 * Remembers each item's first-seen stack size and weight so that later settings changes can be
 * computed from, or restored to, those values. RegisterDefault stores a value under the cleaned
 * prefab name and under the shared name, keeping the first value per key. The Get methods look up
 * the cleaned form, then the raw identifier, and otherwise return the caller's fallback. Both maps
 * share one lock and compare keys without regard to case.
 */
using System;
using System.Collections.Generic;
using Valheim.ItemInfiniteStack.Configuration;

namespace Valheim.ItemInfiniteStack.Core
{
    /// <summary>
    /// Registry to cache original vanilla stack size, weight, and properties before mod modifications.
    /// Uses the cleaned prefab name as the primary key for perfect prefab uniqueness.
    /// </summary>
    public static class DefaultRegistry
    {
        private static readonly Dictionary<string, int> _originalStackSizes = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _originalWeights = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new();

        /// <summary>
        /// Cuts everything from the first "(Clone)" onward and trims the rest, so "Wood(Clone)"
        /// becomes "Wood". Null or empty input is returned unchanged.
        /// </summary>
        public static string CleanPrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int cloneIdx = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIdx >= 0)
            {
                name = name.Substring(0, cloneIdx);
            }
            return name.Trim();
        }

        public static void RegisterDefault(string prefabName, string sharedName, int maxStackSize, float weight)
        {
            string cleanPrefab = CleanPrefabName(prefabName);
            // Nothing is stored when both names are empty or the size is 1000 or more. Nothing is
            // stored either when the size is above 100 and at or above the configured limit, once
            // that config entry is bound. With a limit of 500, a size of 500 is skipped but 100 is
            // kept.
            if (string.IsNullOrEmpty(cleanPrefab) && string.IsNullOrEmpty(sharedName)) return;

            // Do not cache if already massively stacked by another mod
            if (maxStackSize >= StackManager.SafeMaxStackLimit || maxStackSize >= 1000 || (PluginConfig.InfiniteStackLimit != null && maxStackSize >= PluginConfig.InfiniteStackLimit.Value && maxStackSize > 100))
                return;

            lock (_lock)
            {
                // Register using the cleaned prefab name as primary key
                if (!string.IsNullOrEmpty(cleanPrefab))
                {
                    // The ContainsKey guards keep the first registration. Repeated calls from
                    // StackManager with already-raised sizes or scaled weights therefore never
                    // overwrite the stored original.
                    if (!_originalStackSizes.ContainsKey(cleanPrefab))
                        _originalStackSizes[cleanPrefab] = maxStackSize;
                    if (!_originalWeights.ContainsKey(cleanPrefab))
                        _originalWeights[cleanPrefab] = weight;
                }

                // Optional shared name fallback
                if (!string.IsNullOrEmpty(sharedName))
                {
                    // The shared name goes into the same maps as the prefab names, so items looked
                    // up without a prefab name still find an entry.
                    if (!_originalStackSizes.ContainsKey(sharedName))
                        _originalStackSizes[sharedName] = maxStackSize;
                    if (!_originalWeights.ContainsKey(sharedName))
                        _originalWeights[sharedName] = weight;
                }
            }
        }

        public static int GetOriginalStack(string identifier, int fallback)
        {
            if (string.IsNullOrEmpty(identifier)) return fallback;
            string clean = CleanPrefabName(identifier);

            lock (_lock)
            {
                if (_originalStackSizes.TryGetValue(clean, out int val))
                    return val;
                // The raw identifier is tried only when cleaning changed it, which saves a second
                // lookup for names without a clone suffix.
                if (!string.Equals(clean, identifier, StringComparison.OrdinalIgnoreCase) && 
                    _originalStackSizes.TryGetValue(identifier, out int val2))
                    return val2;
            }
            return fallback;
        }

        public static float GetOriginalWeight(string identifier, float fallback)
        {
            if (string.IsNullOrEmpty(identifier)) return fallback;
            string clean = CleanPrefabName(identifier);

            lock (_lock)
            {
                if (_originalWeights.TryGetValue(clean, out float val))
                    return val;
                if (!string.Equals(clean, identifier, StringComparison.OrdinalIgnoreCase) && 
                    _originalWeights.TryGetValue(identifier, out float val2))
                    return val2;
            }
            return fallback;
        }

        public static bool HasDefault(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return false;
            string clean = CleanPrefabName(identifier);
            lock (_lock)
            {
                // Only stack-size entries are checked. Sizes and weights are only added together
                // or cleared together, so any key found here also has a weight.
                return _originalStackSizes.ContainsKey(clean) || _originalStackSizes.ContainsKey(identifier);
            }
        }

        /// <summary>
        /// Empties both maps, so the next RegisterDefault call for each item records whatever
        /// values its shared data holds at that moment.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _originalStackSizes.Clear();
                _originalWeights.Clear();
            }
        }
    }
}
