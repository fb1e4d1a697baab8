using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Wayfarer
{
  /// <summary>
  /// A bola cinza do loot normalmente espera a animação de morte. Aqui o
  /// loot é criado já na montagem do corpo, na posição atual dele, e o
  /// contador de drops é zerado para que não seja criado de novo.
  /// </summary>
  [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
  internal static class InstantLootPatch
  {
    private static readonly MethodInfo Spawn =
      AccessTools.Method(typeof(Ragdoll), "SpawnLoot");

    private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
    {
      Plugin plugin = Plugin.Instance;
      if (!plugin.Settings.InstantLoot.Value || plugin.LootConflict
        || !characterDrop || !__instance.m_dropItems) return;

      ZNetView view = __instance.GetComponent<ZNetView>();
      // Only the owner spawns loot, so other clients create no copies.
      if (!view || !view.IsValid() || !view.IsOwner()) return;

      // Sem drops registrados no ZDO não há o que soltar.
      if (view.GetZDO().GetInt(ZDOVars.s_drops, 0) <= 0) return;

      // Solta o loot na posição atual do corpo e zera o contador para não repetir.
      Spawn.Invoke(__instance, new object[] { __instance.transform.position });
      // With the counter at zero, the regular drop path later has nothing left to spawn.
      view.GetZDO().Set(ZDOVars.s_drops, 0);
    }
  }
}
