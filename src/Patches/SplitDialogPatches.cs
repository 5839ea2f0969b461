/*
 * Rewrites the split dialog's amount label after every slider move, compacting the numbers only
 * when the slider's maximum is at least 10000.
 */
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.UI;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches the split dialog to format quantities in compact units.
    /// </summary>
    [HarmonyPatch(typeof(SplitDialog))]
    public static class SplitDialogPatches
    {
        [HarmonyPatch(nameof(SplitDialog.SliderChanged))]
        [HarmonyPostfix]
        public static void SliderChanged_Postfix(SplitDialog __instance, float value)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null || __instance.m_splitAmount == null || __instance.m_splitSlider == null)
            {
                return;
            }

            // Both values are truncated to int. With a max of 25000, 1234 shows "1234 / 25k" and
            // 12500 shows "12.5k / 25k".
            int currentVal = (int)value;
            int maxVal = (int)__instance.m_splitSlider.maxValue;

            if (maxVal >= 10000)
            {
                if (currentVal < 10000)
                {
                    __instance.m_splitAmount.text = $"{currentVal} / {ItemStackFormatter.FormatCompact(maxVal)}";
                }
                else
                {
                    __instance.m_splitAmount.text = $"{ItemStackFormatter.FormatCompact(currentVal)} / {ItemStackFormatter.FormatCompact(maxVal)}";
                }
            }
            else
            {
                // Below a maximum of 10000 the text is plain digits, such as "40 / 75".
                __instance.m_splitAmount.text = $"{currentVal} / {maxVal}";
            }
        }
    }
}
