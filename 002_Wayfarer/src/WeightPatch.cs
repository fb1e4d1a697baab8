/*
 * While GetMaxCarryWeight runs, this patch raises the local player's private base carry weight and
 * then restores it.
 */
using HarmonyLib;
using UnityEngine;

namespace Wayfarer;

[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
internal static class WeightPatch
{
    // GetMaxCarryWeight reads the private field directly, so Prefix swaps it in
    // and Finalizer restores it.
    private static readonly AccessTools.FieldRef<Player, float> BaseWeight =
        AccessTools.FieldRefAccess<Player, float>("m_maxCarryWeight");

    private static void Prefix(Player __instance, out float __state)
    {
        // The original value is saved before any change so the Finalizer can put it back.
        __state = BaseWeight(__instance);
        if (__instance == Player.m_localPlayer &&
            Plugin.Instance.Settings.IncreaseWeight.Value)
        {
            // Mathf.Max only raises the value: a base of 300 with a setting of 250 stays 300.
            BaseWeight(__instance) = Mathf.Max(__state, Plugin.Instance.Settings.CarryWeight.Value);
        }
    }

    private static void Finalizer(Player __instance, float __state)
    {
        // Harmony runs finalizers even if the original throws, so the field always returns to its
        // base.
        BaseWeight(__instance) = __state;
    }
}
