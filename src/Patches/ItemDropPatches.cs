/*
 * Applies the configured stack limits to item drops as they are created. This happens after
 * ItemDrop.Awake and after ItemDrop.OnCreateNew, passing the drop's shared item data and its
 * GameObject name to StackManager.ApplyStackModifications. The OnCreateNew patch chooses its
 * target at patch time from two possible signatures.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack.Patches
{
    /// <summary>
    /// Patches ItemDrop.Awake to initialize drops with custom stack limits.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop))]
    public static class ItemDropPatches
    {
        [HarmonyPatch(nameof(ItemDrop.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Awake_Postfix(ItemDrop __instance)
        {
            if (!PluginConfig.ModEnabled.Value || __instance == null || __instance.m_itemData?.m_shared == null) return;

            // The GameObject name is passed unchanged; Unity appends "(Clone)" to the names of
            // instantiated objects.
            string prefabName = __instance.gameObject != null ? __instance.gameObject.name : null;
            StackManager.ApplyStackModifications(__instance.m_itemData.m_shared, prefabName);
        }
    }

    /// <summary>
    /// Patches ItemDrop.OnCreateNew to apply custom stack modifications when created dynamically.
    /// </summary>
    [HarmonyPatch]
    public static class ItemDropOnCreateNewPatch
    {
        [HarmonyTargetMethods]
        public static IEnumerable<MethodBase> TargetMethods()
        {
            // The overload taking an ItemDrop and a bool is tried first, and the single-parameter
            // one only if the first is absent, so at most one method is patched.
            var method = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), new[] { typeof(ItemDrop), typeof(bool) });
            if (method != null)
            {
                yield return method;
            }
            else
            {
                method = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), new[] { typeof(ItemDrop) });
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(ItemDrop item)
        {
            // Harmony binds the item parameter by name to the patched method's argument of the
            // same name.
            if (!PluginConfig.ModEnabled.Value || item == null || item.m_itemData?.m_shared == null) return;

            string prefabName = item.gameObject != null ? item.gameObject.name : null;
            StackManager.ApplyStackModifications(item.m_itemData.m_shared, prefabName);
        }
    }
}
