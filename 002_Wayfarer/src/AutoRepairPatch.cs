/*
 * When the inventory screen opens, fully repairs each damaged item that the game's own repair
 * check accepts at the player's current usable repair station. It raises Crafting skill for each
 * repaired item, then plays the station's effect and shows a count. It does nothing when the
 * setting is off, the conflict flag is set, or there is no local player.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Wayfarer;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
static class AutoRepairPatch
{
    /// <summary>
    /// Non-public method, resolved once and invoked by reflection for each item.
    /// </summary>
    private static readonly MethodInfo CanRepair = AccessTools.Method(typeof(InventoryGui), "CanRepair");

    private static void Postfix(InventoryGui __instance)
    {
        var plugin = Plugin.Instance;
        var player = Player.m_localPlayer;
        if (!plugin.Settings.AutoRepair.Value || plugin.RepairConflict || !player)
            return;

        var station = player.GetCurrentCraftingStation();
        if (!station || !station.m_canRepair || !station.CheckUsable(player, false))
            return;

        var repaired = 0;

        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability() ||
                !(bool)CanRepair.Invoke(__instance, new object[] { item }))
                continue;

            // The gain is the missing fraction of durability, so 25 of 100 gives 0.75. It must run
            // before the reset below, which erases that difference.
            player.RaiseSkill(Skills.SkillType.Crafting, 1 - item.m_durability / item.GetMaxDurability());
            item.m_durability = item.GetMaxDurability();
            ++repaired;
        }

        // The effect and message appear only when at least one item was repaired.
        if (repaired == 0)
            return;

        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, $"{repaired} item(ns) reparado(s)");
    }
}
