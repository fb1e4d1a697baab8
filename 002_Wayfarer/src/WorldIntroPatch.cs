/*
 * Before each Game.Update, while SkipIntro is on, IntroConflict is false and the game is in its
 * intro, calls SkipIntro once ZNet reports Connected.
 */
using HarmonyLib;
namespace Wayfarer;

[HarmonyPatch(typeof(Game))]
[HarmonyPatch(nameof(Game.Update))]
internal static class WorldIntroPatch
{
  private static void Prefix(Game __instance) {
    Plugin Plugin = Plugin.Instance;
    if (
      !Plugin.Settings.SkipIntro.Value ||
      Plugin.IntroConflict ||
      !__instance.InIntro(true)
    ) return;
    if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
    __instance.SkipIntro();
  }
}
