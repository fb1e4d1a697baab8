using System;
using HarmonyLib;
using UnityEngine;

namespace Wayfarer;

internal static class VisualFeatures
{
    /// <summary>
    /// -1 means no base captured yet. ApplyGrass records it only while below zero, and
    /// OnClutterAwake always overwrites it.
    /// </summary>
    private static float BaseAmountScale = -1f;
    /// <summary>
    /// Used for both reduced grass and reduced fog, e.g. amountScale 2 becomes 0.7 and fog density
    /// 0.01 becomes 0.0035.
    /// </summary>
    private const float ReducedScale = 0.35f;
    // Multiplicador replicado pelo fog reduzido.
    internal const float FogReducedScale = 0.35f;

    private static readonly AccessTools.FieldRef<ClutterSystem, GameObject> GrassRoot =
        AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");

    private static readonly AccessTools.FieldRef<EnvMan, GameObject[]> CurrentPSystems =
        AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");

    private static bool GrassOff()
    {
        return Plugin.Instance.Settings.Grass.Value == GrassMode.Desativada;
    }

    private static bool FogOff()
    {
        return Plugin.Instance.Settings.Fog.Value == FogMode.Desativada;
    }

    // Bioma atual e o Mistlands?
    private static bool InMistlands()
    {
        EnvMan env = EnvMan.instance;
        if (env == null)
        {
            return false;
        }

        // Any exception from the biome lookup counts as being outside the Mistlands, so fog
        // particles still get toggled.
        try
        {
            return env.GetCurrentBiome() == Heightmap.Biome.Mistlands;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFogSystem(GameObject go)
    {
        if (go == null)
        {
            return false;
        }
        string name = go.name;
        // Case-insensitive substring match, so any object whose name contains "Fog" or "MIST" is
        // treated as fog.
        return name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Liga/desliga os ParticleSystem dos sistemas de nevoa ativos do ambiente.
    // So toca objetos cujo nome indica nevoa, para nao mexer em outros efeitos.
    private static void SetFogParticles(bool enabled, bool clear)
    {
        EnvMan env = EnvMan.instance;
        if (env == null)
        {
            return;
        }

        GameObject[] systems;
        try
        {
            systems = CurrentPSystems(env);
        }
        catch
        {
            return;
        }
        if (systems == null)
        {
            return;
        }

        foreach (GameObject go in systems)
        {
            if (go == null || !IsFogSystem(go))
            {
                continue;
            }

            ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
            if (particles != null)
            {
                foreach (ParticleSystem ps in particles)
                {
                    if (ps == null)
                    {
                        continue;
                    }
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = enabled;
                    // Clearing only when turning off removes particles already in the air at once,
                    // rather than letting them fade.
                    if (clear && !enabled)
                    {
                        try
                        {
                            ps.Clear();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // O MistEmitter tambem gera nevoa; liga/desliga junto com as particulas.
            MistEmitter[] emitters = go.GetComponentsInChildren<MistEmitter>(true);
            if (emitters != null)
            {
                foreach (MistEmitter em in emitters)
                {
                    if (em == null)
                    {
                        continue;
                    }
                    try
                    {
                        em.enabled = enabled;
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    // Nevoa do ambiente (RenderSettings).
    // Desativada: RenderSettings.fog = false, densidade zerada e particulas de
    //   nevoa paradas fora do Mistlands.
    // Caso contrario: fog ligado e particulas religadas fora do Mistlands.
    internal static void ApplyFog()
    {
        UnityEngine.RenderSettings.fog = !FogOff();
        if (FogOff())
        {
            UnityEngine.RenderSettings.fogDensity = 0f;
            // Mistlands fog particles are never touched, whatever the fog setting.
            if (!InMistlands())
            {
                SetFogParticles(false, true);
            }
            return;
        }

        if (!InMistlands())
        {
            SetFogParticles(true, false);
        }
    }

    // Postfix por frame do EnvMan.SetEnv: aplica por cima do estado calculado
    // pelo jogo. Desativada zera o fog; Reduzida escala a densidade que o
    // vanilla acabou de calcular.
    internal static void ApplyFogFrame()
    {
        FogMode mode = Plugin.Instance.Settings.Fog.Value;
        if (mode == FogMode.Desativada)
        {
            UnityEngine.RenderSettings.fog = false;
            UnityEngine.RenderSettings.fogDensity = 0f;
            if (!InMistlands())
            {
                // The per-frame path does not clear, so existing particles are not wiped every
                // frame. ApplyFog and Tick do clear.
                SetFogParticles(false, false);
            }
            return;
        }

        if (mode == FogMode.Reduzida)
        {
            // Scales the density the game has just written in this frame, e.g. 0.02 becomes 0.007.
            UnityEngine.RenderSettings.fogDensity *= ReducedScale;
        }
    }

    // Captura o amountScale base (uma vez) e aplica conforme o modo.
    // - Desativada: limpa o clutter e desativa o objeto interno de grama.
    // - Reduzida: reativa o objeto interno e grava amountScale reduzido.
    // - Vanilla: restaura o amountScale base.
    internal static void ApplyGrass()
    {
        ClutterSystem clutter = ClutterSystem.instance;
        if (clutter == null)
        {
            return;
        }
        // Captured only once, so a value already reduced by ApplyTo is never taken as the base.
        if (BaseAmountScale < 0f)
        {
            BaseAmountScale = clutter.m_amountScale;
        }
        ApplyTo(clutter);
    }

    // Awake pode recarregar a grama; capture o valor novo e reaplique.
    internal static void OnClutterAwake(ClutterSystem clutter)
    {
        // A new Awake may bring a different value, so the base is always replaced here.
        BaseAmountScale = clutter.m_amountScale;
        ApplyTo(clutter);
    }

    private static void ApplyTo(ClutterSystem clutter)
    {
        GrassMode mode = Plugin.Instance.Settings.Grass.Value;
        if (mode == GrassMode.Desativada)
        {
            // The clutter is cleared before the root is hidden, so no grass from before stays
            // drawn.
            clutter.ClearAll();
            GameObject root = GrassRoot(clutter);
            if (root != null)
            {
                root.SetActive(false);
            }
            return;
        }

        // Always derived from the captured base and never from the current value, so repeated
        // calls do not keep shrinking it.
        clutter.m_amountScale = mode == GrassMode.Reduzida
            ? BaseAmountScale * ReducedScale
            : BaseAmountScale;

        GameObject grassRoot = GrassRoot(clutter);
        if (grassRoot != null)
        {
            grassRoot.SetActive(true);
        }

        // Reconstroi com os buffers vazios, para a nova amountScale valer ja.
        clutter.ClearAll();
    }

    // Reforca o estado desejado de nevoa e grama a cada chamada.
    internal static void Tick()
    {
        // Fog and grass are forced off again whenever anything turns them back on. Fog values are
        // written only when they differ.
        if (FogOff())
        {
            if (UnityEngine.RenderSettings.fog)
            {
                UnityEngine.RenderSettings.fog = false;
            }
            if (UnityEngine.RenderSettings.fogDensity != 0f)
            {
                UnityEngine.RenderSettings.fogDensity = 0f;
            }
            if (!InMistlands())
            {
                SetFogParticles(false, true);
            }
        }

        if (!GrassOff())
        {
            return;
        }

        ClutterSystem clutter = ClutterSystem.instance;
        if (clutter == null)
        {
            return;
        }

        GameObject root = GrassRoot(clutter);
        // The activeSelf check makes the clear happen once per reactivation instead of on every
        // call.
        if (root != null && root.activeSelf)
        {
            clutter.ClearAll();
            root.SetActive(false);
        }
    }
}

// Fog recalculado pelo vanilla em EnvMan.SetEnv; o postfix aplica a
// configuracao por cima do resultado.
[HarmonyPatch(typeof(EnvMan), "SetEnv")]
internal static class FogPatch
{
    private static void Postfix()
    {
        VisualFeatures.ApplyFogFrame();
    }
}

// Na tela inicial aplica a mesma correcao de fog a cada frame.
[HarmonyPatch(typeof(MenuScene), "Update")]
internal static class MenuFogPatch
{
    private static void Postfix()
    {
        VisualFeatures.ApplyFogFrame();
    }
}

// Com a grama desativada, pula o UpdateGrass original.
[HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
internal static class GrassPatch
{
    private static bool Prefix()
    {
        // Returning false skips the original UpdateGrass entirely while grass is disabled.
        return Plugin.Instance.Settings.Grass.Value != GrassMode.Desativada;
    }
}

// Awake recarrega o amountScale base; reaplica por cima do original.
[HarmonyPatch(typeof(ClutterSystem), "Awake")]
internal static class GrassAwakePatch
{
    private static void Postfix(ClutterSystem __instance)
    {
        VisualFeatures.OnClutterAwake(__instance);
    }
}
