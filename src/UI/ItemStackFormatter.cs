/*
 * Turns stack counts into slot and dialog text. FastIntToString serves 0–1000 from a string table
 * filled once, and allocates a new string only outside that range. FormatCompact scales large
 * values to k, M or B suffixes. FormatElementAmount combines the two to hide or fill an inventory
 * slot's amount label, based on the item's max stack size, the HideSingleItemCount option and the
 * chosen StackDisplayMode.
 */
using Valheim.ItemInfiniteStack.Configuration;

namespace Valheim.ItemInfiniteStack.UI
{
    /// <summary>
    /// Formatter for stack sizes in Valheim's inventory grid that keeps the native text element
    /// and avoids allocations for small numbers.
    /// </summary>
    public static class ItemStackFormatter
    {
        // Cached strings to avoid allocations for any standard stacks up to 1000.
        private static readonly string[] SmallNumberCache = new string[1001];

        /// <summary>
        /// Runs once before first use, so every later lookup of 0–1000 returns the same string
        /// instance.
        /// </summary>
        static ItemStackFormatter()
        {
            for (int i = 0; i <= 1000; i++)
            {
                SmallNumberCache[i] = i.ToString();
            }
        }

        /// <summary>
        /// Converts an integer stack amount to its string representation using pre-allocated cached strings for zero allocation.
        /// </summary>
        /// <param name="value">The integer value.</param>
        /// <returns>The cached or newly generated string.</returns>
        public static string FastIntToString(int value)
        {
            // Negative values and values above 1000 fall through to a fresh ToString; indexing the
            // cache is valid only inside this range.
            if (value >= 0 && value <= 1000)
            {
                return SmallNumberCache[value];
            }
            return value.ToString();
        }

        /// <summary>
        /// Formats a stack size in a compact format (e.g. 1000 -> "1k", 42000 -> "42k", 1500000 -> "1.5M").
        /// </summary>
        /// <param name="value">The raw value.</param>
        /// <returns>Formatted string.</returns>
        public static string FormatCompact(int value)
        {
            // Negative counts display as "0" rather than with a minus sign.
            if (value < 0) return "0";
            if (value < 1000) return FastIntToString(value);

            if (value < 1_000_000)
            {
                // Worked numbers: 42500 gives 42.5 and prints "42.5k"; 123456 gives 123.456, which
                // is at least 100, so it prints the truncated "123k".
                float v = value / 1000.0f;
                // If remainder is 0 or number is large (>= 100), use integer representation to prevent ambiguity (e.g. 1000 vs 1.0k)
                if (value % 1000 == 0 || v >= 100.0f)
                {
                    return $"{TruncateToInt(v)}k";
                }
                // The "0.#" format keeps at most one decimal, rounds the rest and uses the current
                // culture's decimal separator.
                return $"{v:0.#}k";
            }
            if (value < 1_000_000_000)
            {
                // Same rule one tier up: 1500000 prints "1.5M" and 250000000 prints "250M".
                float v = value / 1000000.0f;
                if (value % 1000000 == 0 || v >= 100.0f)
                {
                    return $"{TruncateToInt(v)}M";
                }
                return $"{v:0.#}M";
            }

            // Values of a billion or more always keep one optional decimal; int.MaxValue prints
            // "2.1B".
            float vBillion = value / 1000000000.0f;
            return $"{vBillion:0.#}B";
        }

        // Truncates a float to its integer part.
        private static int TruncateToInt(float val) => (int)val;

        /// <summary>
        /// Updates the element's amount text directly using the modified m_maxStackSize.
        /// </summary>
        /// <param name="element">Inventory grid element to format.</param>
        /// <param name="item">Item data instance.</param>
        public static void FormatElementAmount(InventoryElement element, ItemDrop.ItemData item)
        {
            if (element?.m_amount == null || item?.m_shared == null) return;

            // If the item is not stackable at all (MaxStackSize = 1 in Valheim standards), hide count completely
            if (item.m_shared.m_maxStackSize <= 1)
            {
                element.m_amount.enabled = false;
                return;
            }

            // Hide single item count if configured and stack is 1
            if (item.m_stack <= 1 && PluginConfig.HideSingleItemCount.Value)
            {
                element.m_amount.enabled = false;
                return;
            }

            // Set explicitly because an earlier call on this element can have disabled it.
            element.m_amount.enabled = true;

            switch (PluginConfig.DisplayFormat.Value)
            {
                case StackDisplayMode.Compact:
                    // Large-limit items show only the count: 42000 with a 1000000 limit shows
                    // "42k", while 5 of 50 shows "5/50".
                    if (item.m_shared.m_maxStackSize >= 1000)
                    {
                        element.m_amount.text = FormatCompact(item.m_stack);
                    }
                    else
                    {
                        element.m_amount.text = $"{FormatCompact(item.m_stack)}/{FormatCompact(item.m_shared.m_maxStackSize)}";
                    }
                    break;
                case StackDisplayMode.StandardRatio:
                    if (item.m_shared.m_maxStackSize >= 1000)
                    {
                        // The count stays exact and only the cap is compacted, so 2500 of 10000
                        // shows "2500/10k".
                        element.m_amount.text = $"{FastIntToString(item.m_stack)}/{FormatCompact(item.m_shared.m_maxStackSize)}";
                    }
                    else
                    {
                        element.m_amount.text = $"{FastIntToString(item.m_stack)}/{FastIntToString(item.m_shared.m_maxStackSize)}";
                    }
                    break;
                case StackDisplayMode.AmountOnly:
                // Any unrecognised display value falls back to this mode.
                default:
                    // CompactThreshold is compared against the count, not the max stack size as in
                    // the two ratio modes.
                    if (item.m_stack >= PluginConfig.CompactThreshold.Value)
                    {
                        element.m_amount.text = FormatCompact(item.m_stack);
                    }
                    else
                    {
                        element.m_amount.text = FastIntToString(item.m_stack);
                    }
                    break;
            }
        }
    }
}
