/*
 * Takes over left clicks on the large map while the plugin is enabled and armed and no portal
 * picker is open. It converts the pointer to a world point and starts a map teleport; otherwise
 * the game's own click handling runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Wayfarer
{
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class MapPatches
    {
        private static bool Prefix(Minimap __instance)
        {
            var plugin = Plugin.Instance; if (plugin == null || !plugin.Options.Enabled.Value || !plugin.State.Armed || MapUi.PortalPickerOpen(__instance) || plugin.Teleports == null) return true;
            try {
                var convert = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"); if (convert == null) { plugin.Report("unavailable"); return false; }
                var zinput = AccessTools.TypeByName("ZInput"); var point = zinput == null ? null : AccessTools.Property(zinput, "pointerPosition")?.GetValue(null);
                plugin.Teleports.ToMap((Vector3)convert.Invoke(__instance, new object[] { point is Vector3 position ? position : UnityEngine.Input.mousePosition }));
            } catch (Exception exception) { plugin.Error(exception); }
            // Returning false also suppresses the game's click on the error paths.
            return false;
        }
    }
}
