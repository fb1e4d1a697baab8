/*
 * Replaces the startup intro cinematic with a short coroutine when SkipIntro is on and
 * IntroConflict is false. The coroutine hides the main menu and leaves it hidden if a server join
 * or invite is pending. Otherwise it shows the menu again and fires the menu animator's FadeIn
 * trigger.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
namespace Wayfarer;

[HarmonyPatch(typeof(FejdStartup))]
[HarmonyPatch(nameof(FejdStartup.PlayIntroCinematic))]
internal static class StartupIntroPatch
{
  private static bool Prefix(
    FejdStartup __instance,
    ref IEnumerator __result
  ) {
    Plugin Plugin = Plugin.Instance;
    if (!Plugin.Settings.SkipIntro.Value || Plugin.IntroConflict) return true;
    __result = Skip(__instance);
    // Returning false skips the original method, so the caller runs the Skip coroutine instead.
    return false;
  }

  private static IEnumerator Skip(FejdStartup startup) {
    GameObject mainMenu = (GameObject)
      AccessTools.Field(typeof(FejdStartup), "m_mainMenu")
      .GetValue(startup);
    ServerJoinData queuedJoinServer = (ServerJoinData)
      AccessTools.Field(typeof(FejdStartup), "m_queuedJoinServer")
      .GetValue(startup);
    mainMenu.SetActive(false);
    if (
      queuedJoinServer != ServerJoinData.None ||
      MatchmakingManager.HasPendingInvite()
    ) yield break;
    mainMenu.SetActive(true);
    Animator componentInChildren =
      (Animator)AccessTools.Field(typeof(FejdStartup), "m_menuAnimator")
      .GetValue(startup);
    componentInChildren.SetTrigger("FadeIn");
    yield break;
  }
}
