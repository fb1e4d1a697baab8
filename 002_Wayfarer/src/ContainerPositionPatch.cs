using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Wayfarer
{
    /// <summary>Moves the container panel down by the player inventory's rows beyond four,
    /// so the container and the larger player grid don't overlap.</summary>
    [HarmonyPatch(typeof(InventoryGui), "SetInventorySize")]
    internal static class ContainerPositionPatch
    {
        private sealed class Original
        {
            internal Vector2 Position;
        }
        /// <summary>
        /// Saves the first container position per GUI, so repeated calls shift from that base and
        /// do not pile up.
        /// </summary>
        private static readonly ConditionalWeakTable<InventoryGui, Original> Originals =
            new ConditionalWeakTable<InventoryGui, Original>();

        private static void Postfix(InventoryGui __instance, int rows)
        {
            if (Plugin.Instance.InventoryConflict || __instance.m_container == null) return;
            Original original = Originals.GetValue(__instance, gui => new Original { Position = gui.m_container.anchoredPosition });
            // Example: with 6 rows and 70-unit spacing the container moves down 140 units; 4 rows
            // or fewer leave it in place.
            __instance.m_container.anchoredPosition = original.Position - new Vector2(0f,
                Mathf.Max(0, rows - 4) * __instance.m_playerGrid.m_elementSpace);
        }
    }
}
