/*
 * Extends the game's stack split dialog after each of its updates. Once the mod and the split
 * enhancements are enabled and the dialog is showing, the postfix reads the mouse wheel, then the
 * arrow keys, then the jump keys. Each new amount is written through the dialog's SliderValue and
 * clamped to the slider's minimum and maximum. The wheel and arrow steps can both apply in the
 * same frame, while a jump key press ends the method.
 */
using Valheim.ItemInfiniteStack.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.ItemInfiniteStack.Patches
{
    [HarmonyPatch(typeof(InventoryGui))]
    public static class InventoryGuiSplitPatches
    {
        /// <summary>
        /// Enhances the stack split dialog UI, allowing mouse wheel scrolling,
        /// arrow key fine-tuning, and keyboard shortcuts.
        /// </summary>
        [HarmonyPatch("UpdateSplitDialog")]
        [HarmonyPostfix]
        public static void UpdateSplitDialog_Postfix(InventoryGui __instance)
        {
            if (!PluginConfig.ModEnabled.Value || !PluginConfig.EnableSplitDialogEnhancements.Value)
                return;

            if (__instance == null || __instance.m_splitDialog == null || !__instance.m_splitDialog.IsActive)
                return;

            Slider slider = __instance.m_splitDialog.m_splitSlider;
            if (slider == null) return;

            // 1. Mouse Wheel Scrolling support
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // The small threshold ignores axis noise near zero, and a positive axis value raises
            // the amount. Modifiers multiply: Shift gives ×10, Ctrl ×100 and both ×1000, and the
            // configured base step (1 to 100) scales the result. So a base of 5 with Shift held
            // moves 50 per tick.
            if (Mathf.Abs(scroll) > 0.0001f)
            {
                int step = 1;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) step *= 10;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) step *= 100;

                int adjustAmount = PluginConfig.SplitWheelStep.Value * step;
                if (scroll > 0)
                {
                    __instance.m_splitDialog.SliderValue = Mathf.Min(slider.maxValue, slider.value + adjustAmount);
                }
                else
                {
                    __instance.m_splitDialog.SliderValue = Mathf.Max(slider.minValue, slider.value - adjustAmount);
                }
            }

            // 2. Arrow Key Fine Tuning support
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (shiftHeld || ctrlHeld)
            {
                // Arrow keys act only while Shift or Ctrl is held. They use fixed steps of 10,
                // 100, or 1000 with both held, independent of SplitWheelStep. Without a modifier
                // this block changes nothing.
                int keyStep = (shiftHeld && ctrlHeld) ? 1000 : (ctrlHeld ? 100 : 10);
                if (ZInput.GetKeyDown(KeyCode.LeftArrow, true))
                {
                    __instance.m_splitDialog.SliderValue = Mathf.Max(slider.minValue, slider.value - keyStep);
                }
                else if (ZInput.GetKeyDown(KeyCode.RightArrow, true))
                {
                    __instance.m_splitDialog.SliderValue = Mathf.Min(slider.maxValue, slider.value + keyStep);
                }
            }

            // 3. Reset/default key shortcuts ('Home' to min, 'End' to max, 'H' or 'Space' to half)
            if (ZInput.GetKeyDown(KeyCode.Home, true))
            {
                __instance.m_splitDialog.SliderValue = slider.minValue;
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.End, true))
            {
                __instance.m_splitDialog.SliderValue = slider.maxValue;
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.H, true) || ZInput.GetKeyDown(KeyCode.Space, true))
            {
                // Rounds half up, so a maximum of 7 gives 4. It is based on maxValue alone, not on
                // the midpoint between minValue and maxValue.
                __instance.m_splitDialog.SliderValue = Mathf.CeilToInt(slider.maxValue / 2f);
                return;
            }
        }
    }
}
