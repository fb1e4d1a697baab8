using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Wayfarer;

// Golpes de picareta em minerios (MineRock) e veios (MineRock5) tambem atingem
// as placas vizinhas, pelo proprio RPC de hit do jogo.
internal static class MiningFeatures
{
    private static readonly AccessTools.FieldRef<MineRock, ZNetView> RockView =
        AccessTools.FieldRefAccess<MineRock, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreas =
        AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");

    // Metodos privados cacheados.
    private static readonly MethodInfo RockAreaIndex =
        AccessTools.Method(typeof(MineRock), "GetAreaIndex");

    private static readonly AccessTools.FieldRef<MineRock5, ZNetView> Rock5View =
        AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");

    private static readonly MethodInfo Rock5AreaIndex =
        AccessTools.Method(typeof(MineRock5), "GetAreaIndex");

    // Campos da struct HitArea (aninhada) lidos por reflexao no fallback de placa
    // vizinha e na contagem de placas do veio.
    private static readonly FieldInfo Rock5Areas =
        AccessTools.Field(typeof(MineRock5), "m_hitAreas");

    private static readonly System.Type Rock5HitAreaType =
        typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic);

    private static readonly FieldInfo Rock5ColliderField =
        Rock5HitAreaType != null ? Rock5HitAreaType.GetField("m_collider") : null;

    // Um splash por frame, por rocha e por atacante.
    private static int splashFrame = -1;
    private static int splashRock;
    private static ZDOID splashAttacker = ZDOID.None;

    // Extra durability: fracao do desgaste por placa extra atingida.
    private const float ExtraDurabilityFactor = 0.3f;

    private static bool Active(HitData hit)
    {
        Plugin plugin = Plugin.Instance;
        if (plugin == null || !plugin.Settings.MiningWide.Value)
        {
            return false;
        }

        // So o hit de picareta.
        if (hit == null || hit.m_skill != Skills.SkillType.Pickaxes)
        {
            return false;
        }

        // So o golpe do proprio jogador local.
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return false;
        }
        // If GetAttacker throws, the hit is not treated as the local player's.
        try
        {
            if (hit.GetAttacker() != local)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        return true;
    }

    // True so na primeira vez deste frame e deste veio para este jogador.
    private static bool Claim(GameObject rock, ZDOID attacker)
    {
        // An instance ID of 0 is treated as no rock, so a null rock never splashes.
        int instance = rock != null ? rock.GetInstanceID() : 0;
        if (instance == 0)
        {
            return false;
        }
        // Only one splash per rock and attacker per frame. A second Damage on the same rock in
        // that frame adds nothing. The claim comes after the struck piece is resolved but before
        // any send.
        if (splashFrame == Time.frameCount && splashRock == instance && splashAttacker.Equals(attacker))
        {
            return false;
        }
        splashFrame = Time.frameCount;
        splashRock = instance;
        splashAttacker = attacker;
        return true;
    }

    // Refaz o hit nas placas vizinhas. 'alive' e consultado antes de cada envio;
    // 'send' manda o hit pela RPC do jogo. Envios que falham nao entram no
    // desgaste extra.
    private static void Splash(int count, int struck, System.Func<int, bool> alive,
        System.Action<int, HitData> send, HitData hit)
    {
        Plugin plugin = Plugin.Instance;
        // The fraction is clamped to 0..1. At 0.5 each neighbour gets half of the original hit's
        // damage. Zero turns splashing off entirely.
        float damage = Mathf.Clamp(plugin.Settings.MiningDamage.Value, 0f, 1f);
        if (damage <= 0f)
        {
            return;
        }

        int extra = 0;
        for (int i = 0; i < count; i++)
        {
            // When struck is -1 no piece is skipped, so the struck piece is also hit again.
            if (i == struck || !alive(i))
            {
                continue;
            }
            // Each neighbour gets its own clone, so scaling it leaves the original hit and the
            // other clones unchanged.
            HitData clone = hit.Clone();
            clone.m_damage.Modify(damage);
            try
            {
                send(i, clone);
            }
            catch
            {
                // A failed send is not counted toward the extra wear.
                continue;
            }
            extra++;
        }

        if (extra <= 0 || !plugin.Settings.MiningDurability.Value)
        {
            return;
        }

        // Desgaste a mais: uma fracao do gasto normal por golpe extra.
        DrainWeapon(extra);
    }

    private static void DrainWeapon(int extra)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null || !weapon.m_shared.m_useDurability)
        {
            return;
        }

        // Example: 3 extra pieces, a drain of 1 and a rate of 1 give 3 × 1 × 1 × 0.3 = 0.9
        // durability lost.
        weapon.m_durability -= extra * weapon.m_shared.m_useDurabilityDrain *
                               Game.m_durabilityRate * ExtraDurabilityFactor;
    }

    // Minerios (MineRock): a vida de cada placa fica no ZDO como "Health" + indice;
    // o hit vai pelo RPC "Hit".
    internal static void SplashRock(MineRock rock, HitData hit)
    {
        if (rock == null || !Active(hit))
        {
            return;
        }

        ZNetView view;
        Collider[] areas;
        try
        {
            view = RockView(rock);
            areas = RockAreas(rock);
        }
        catch
        {
            return;
        }
        // With fewer than two areas there is no neighbour to hit.
        if (view == null || !view.IsValid() || view.GetZDO() == null ||
            areas == null || areas.Length < 2)
        {
            return;
        }

        int struck = -1;
        try
        {
            if (hit.m_hitCollider != null)
            {
                struck = (int)RockAreaIndex.Invoke(rock, new object[] { hit.m_hitCollider });
            }
        }
        catch
        {
            struck = -1;
        }
        // When the collider is missing, unknown or out of range, the piece nearest to the impact
        // point is used.
        if (struck < 0 || struck >= areas.Length)
        {
            struck = NearestRockArea(areas, hit.m_point);
        }

        if (!Claim(rock.gameObject, hit.m_attacker))
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        float baseHealth = rock.m_health;
        Splash(areas.Length, struck,
            i => i < areas.Length && areas[i] != null &&
                 zdo.GetFloat("Health" + i, baseHealth) > 0f,
            (i, clone) => view.InvokeRPC("Hit", clone, i),
            hit);
    }

    // Veios (MineRock5): a vida das placas fica no ZDO como string base64 de
    // [int n][float...]; o hit vai pelo RPC "RPC_Damage".
    internal static void SplashRock5(MineRock5 rock, HitData hit)
    {
        if (rock == null || !Active(hit))
        {
            return;
        }

        ZNetView view;
        try
        {
            view = Rock5View(rock);
        }
        catch
        {
            return;
        }
        if (view == null || !view.IsValid() || view.GetZDO() == null)
        {
            return;
        }

        float[] healths = Rock5Healths(view);
        // Without a stored health list, the count comes from the hit-area list.
        int count = healths != null ? healths.Length : Rock5ListCount(rock);
        if (count < 2)
        {
            return;
        }

        int struck = -1;
        try
        {
            if (hit.m_hitCollider != null)
            {
                struck = (int)Rock5AreaIndex.Invoke(rock, new object[] { hit.m_hitCollider });
            }
        }
        catch
        {
            struck = -1;
        }
        if (struck < 0 || struck >= count)
        {
            struck = NearestRock5Area(rock, count, hit.m_point);
        }

        if (!Claim(rock.gameObject, hit.m_attacker))
        {
            return;
        }

        // Without stored healths, every piece counts as alive while the rock's own m_health is
        // above zero.
        float fallback = rock.m_health;
        Splash(count, struck,
            i => healths != null ? i < healths.Length && healths[i] > 0f : fallback > 0f,
            (i, clone) => view.InvokeRPC("RPC_Damage", clone, i),
            hit);
    }

    // Placa mais perto do ponto de impacto, quando o collider do hit nao
    // identifica uma placa.
    private static int NearestRockArea(Collider[] areas, Vector3 point)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < areas.Length; i++)
        {
            Collider area = areas[i];
            if (area == null)
            {
                continue;
            }
            try
            {
                Vector3 c;
                try
                {
                    c = area.bounds.center;
                }
                catch
                {
                    // If the bounds cannot be read, the transform position stands in for the
                    // centre.
                    c = area.transform.position;
                }
                // Squared distance keeps the same order as true distance without a square root.
                float d = (c - point).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            catch
            {
            }
        }
        // Returns -1 when no area has a usable collider.
        return best;
    }

    // m_collider do HitArea aninhado (privado no jogo).
    private static Collider Rock5ColliderAt(object hitArea)
    {
        try
        {
            return Rock5ColliderField != null ? Rock5ColliderField.GetValue(hitArea) as Collider : null;
        }
        catch
        {
            return null;
        }
    }

    private static int NearestRock5Area(MineRock5 rock, int count, Vector3 point)
    {
        try
        {
            IList areas = Rock5Areas.GetValue(rock) as IList;
            if (areas == null)
            {
                return -1;
            }

            // Limiting to both sizes keeps i valid for the health count and for the area list.
            int n = Mathf.Min(count, areas.Count);
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider area = Rock5ColliderAt(areas[i]);
                if (area == null)
                {
                    continue;
                }
                try
                {
                    Vector3 c;
                    try
                    {
                        c = area.bounds.center;
                    }
                    catch
                    {
                        c = area.transform.position;
                    }
                    float d = (c - point).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = i;
                    }
                }
                catch
                {
                }
            }
            return best;
        }
        catch
        {
            return -1;
        }
    }

    // Lista de healths do ZDO: [int contagem][float x n], base64. Null quando
    // o ZDO ainda nao tem o valor.
    private static float[] Rock5Healths(ZNetView view)
    {
        try
        {
            string data = view.GetZDO().GetString(ZDOVars.s_health, "");
            if (data.Length == 0)
            {
                return null;
            }
            // A malformed string, a negative count or a package too short for count floats throws,
            // and yields null.
            ZPackage package = new ZPackage(System.Convert.FromBase64String(data));
            int count = package.ReadInt();
            float[] healths = new float[count];
            for (int i = 0; i < count; i++)
            {
                healths[i] = package.ReadSingle();
            }
            return healths;
        }
        catch
        {
            return null;
        }
    }

    private static int Rock5ListCount(MineRock5 rock)
    {
        try
        {
            IList areas = Rock5Areas.GetValue(rock) as IList;
            return areas != null ? areas.Count : 0;
        }
        catch
        {
            return 0;
        }
    }
}

// Depois do Damage do jogo, espalha o golpe para as placas vizinhas.
[HarmonyPatch(typeof(MineRock), "Damage")]
internal static class MineRockWidePatch
{
    /// <summary>
    /// As a postfix, the game's own hit on the struck piece is applied before the neighbours are
    /// hit.
    /// </summary>
    private static void Postfix(MineRock __instance, HitData hit)
    {
        MiningFeatures.SplashRock(__instance, hit);
    }
}

[HarmonyPatch(typeof(MineRock5), "Damage")]
internal static class MineRock5WidePatch
{
    private static void Postfix(MineRock5 __instance, HitData hit)
    {
        MiningFeatures.SplashRock5(__instance, hit);
    }
}
