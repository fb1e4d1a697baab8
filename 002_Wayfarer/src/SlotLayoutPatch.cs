/*
 * Hands the grid and its elements to the plugin's slot panel after each grid redraw, and makes
 * hover lookups ignore elements inactive in the hierarchy, so slots hidden by that layout can't be
 * hovered.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Wayfarer
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class SlotLayoutPatch
    {
        private static void Postfix(InventoryGrid __instance, List<InventoryElement> ___m_elements)
        {
            Plugin.Instance.Slots.Layout(__instance, ___m_elements);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "GetHoveredElement")]
    internal static class HiddenSlotHoverPatch
    {
        private static void Postfix(ref InventoryElement __result)
        {
            if (__result != null && !__result.gameObject.activeInHierarchy) __result = null;
        }
    }
}
