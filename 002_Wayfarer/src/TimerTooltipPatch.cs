/*
 * Computes a remaining-time line for the object under the crosshair and appends it to the hover
 * text. GetExtra finds the parent Hoverable and checks for a Growup first. It then dispatches on
 * the hoverable's type, reading the object's networked ZDO values against server time, and
 * resolves a Switch to a parent smelter or cooking station. Each helper returns null when nothing
 * is running, and Format renders the positive seconds. HoverTimerPatch runs after the crosshair
 * update and adds the line on a new row, swallowing exceptions so the native hover text survives a
 * failure.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Wayfarer
{
    /// <summary>Resolves a remaining time for whatever the crosshair points at, mirroring the
    /// native crop/beehive/fermenter/cooking/smelter status texts.</summary>
    internal static class Timers
    {
        /// <summary>
        /// The status value that counts as still cooking; slots with any other status are skipped.
        /// </summary>
        private const int SlotNotDone = 0;

        /// <summary>Returns the remaining-time line for the hovered object, or null when it
        /// has no running timer.</summary>
        internal static string GetExtra(GameObject hoverObject)
        {
            // Any exception yields null, so a failing lookup just shows no timer.
            try
            {
                if (hoverObject == null || ZNet.instance == null) return null;
                Hoverable hoverable = hoverObject.GetComponentInParent<Hoverable>();
                if (hoverable == null) return null;

                // Growup is checked before the hoverable's type, so a growing creature shows its
                // growth timer whatever hoverable it has.
                Growup growup = hoverObject.GetComponentInParent<Growup>();
                if (growup != null) return GrowupRemaining(growup);
                if (hoverable is Plant plant) return PlantRemaining(plant);
                if (hoverable is Fermenter fermenter) return FermenterRemaining(fermenter);
                if (hoverable is CookingStation station) return CookingRemaining(station);
                if (hoverable is Beehive hive) return HiveRemaining(hive);
                if (hoverable is Pickable pickable) return PickableRemaining(pickable);
                if (hoverable is Tameable tameable) return TameRemaining(tameable);
                if (hoverable is EggGrow egg) return EggRemaining(egg);
                // A Switch hover is resolved to a parent Smelter first, then to a parent
                // CookingStation.
                if (hoverable is Switch)
                {
                    Smelter smelter = hoverObject.GetComponentInParent<Smelter>();
                    if (smelter != null) return SmelterRemaining(smelter);
                    CookingStation cooking = hoverObject.GetComponentInParent<CookingStation>();
                    if (cooking != null) return CookingRemaining(cooking);
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rounds up to whole seconds and clamps at zero; e.g. 3725.2 s becomes 3726 and reads
        /// 1:02:06, while 125 s reads 2:05 with no hour field.
        /// </summary>
        private static string Format(float seconds)
        {
            int total = Mathf.CeilToInt(seconds);
            if (total < 0) total = 0;
            int hours = total / 3600;
            int minutes = total % 3600 / 60;
            int secs = total % 60;
            string body = hours > 0 ? hours + ":" + minutes.ToString("D2") + ":" + secs.ToString("D2")
                : minutes + ":" + secs.ToString("D2");
            return "Tempo restante: " + body;
        }

        /// <summary>
        /// Null when there is no valid network view, which every helper treats as no timer.
        /// </summary>
        private static ZDO ZdoOf(UnityEngine.Component component)
        {
            ZNetView view = component.GetComponent<ZNetView>();
            return view == null || !view.IsValid() ? null : view.GetZDO();
        }

        /// <summary>
        /// Rebuilds the grow time from the stored seed: seeding Unity's Random with it and taking
        /// the first value picks a point between m_growTime and m_growTimeMax. Elapsed time is
        /// server time minus the stored plant time, read as DateTime ticks.
        /// </summary>
        private static string PlantRemaining(Plant plant)
        {
            ZDO zdo = ZdoOf(plant);
            if (zdo == null) return null;
            long plantTime = zdo.GetLong(ZDOVars.s_plantTime, 0L);
            int seed = zdo.GetInt(ZDOVars.s_seed, 0);
            // No plant time or seed stored means no countdown.
            if (plantTime == 0L || seed == 0) return null;
            // Saving and restoring the global random state keeps this seeding from disturbing
            // other users of Random.
            var state = Random.state;
            float rnd;
            try { Random.InitState(seed); rnd = Random.value; }
            finally { Random.state = state; }
            float growTime = Mathf.Lerp(plant.m_growTime, plant.m_growTimeMax, rnd);
            float left = growTime - (float)(ZNet.instance.GetTime() - new DateTime(plantTime)).TotalSeconds;
            return left > 0f ? Format(left) : null;
        }

        private static string FermenterRemaining(Fermenter fermenter)
        {
            ZDO zdo = ZdoOf(fermenter);
            if (zdo == null) return null;
            // Only a filled fermenter with a start time has a countdown.
            if (zdo.GetInt(ZDOVars.s_content, 0) == 0) return null;
            long started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (started == 0L) return null;
            float left = fermenter.m_fermentationDuration -
                (float)(ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds;
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// Reports the shortest remaining time among slots still cooking. Item names come from ZDO
        /// strings slot0, slot1, …, and progress comes from a float under the same key; e.g. cook
        /// time 25 with 10 done leaves 15.
        /// </summary>
        private static string CookingRemaining(CookingStation station)
        {
            if (station.m_slots == null || station.m_slots.Length == 0) return null;
            ZDO zdo = ZdoOf(station);
            if (zdo == null) return null;
            float best = float.MaxValue;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string item = zdo.GetString("slot" + i, "");
                if (item.Length == 0) continue;
                // Only slots still cooking count; done or burnt slots have no time left.
                if (zdo.GetInt("slotstatus" + i, 0) != SlotNotDone) continue;
                float requirement = FindCookTime(station, item);
                if (requirement <= 0f) continue;
                float left = requirement - zdo.GetFloat("slot" + i, 0f);
                if (left > 0f && left < best) best = left;
            }
            return best == float.MaxValue ? null : Format(best);
        }

        /// <summary>
        /// Matches the item against each conversion's input or output prefab name, so a slot
        /// holding the result still gets that conversion's cook time; 0 means unknown, and the
        /// caller skips that slot.
        /// </summary>
        private static float FindCookTime(CookingStation station, string item)
        {
            if (station.m_conversion == null) return 0f;
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion == null) continue;
                if (conversion.m_from != null && conversion.m_from.gameObject != null &&
                    conversion.m_from.gameObject.name == item) return conversion.m_cookTime;
                if (conversion.m_to != null && conversion.m_to.gameObject != null &&
                    conversion.m_to.gameObject.name == item) return conversion.m_cookTime;
            }
            return 0f;
        }

        /// <summary>
        /// Time until the next product is seconds per product minus the bake timer; it needs a
        /// queue, and also fuel when the smelter uses fuel (m_maxFuel above 0).
        /// </summary>
        private static string SmelterRemaining(Smelter smelter)
        {
            ZDO zdo = ZdoOf(smelter);
            if (zdo == null) return null;
            if (zdo.GetInt(ZDOVars.s_queued, 0) <= 0) return null;
            if (smelter.m_maxFuel > 0 && zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f) return null;
            float left = smelter.m_secPerProduct - zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// Progress toward the next unit is the stored product plus time since the last update,
        /// added only when under 10 s; e.g. 1190 of 1200 with 4 s elapsed leaves 6 s. Larger gaps
        /// are ignored.
        /// </summary>
        private static string HiveRemaining(Beehive hive)
        {
            ZDO zdo = ZdoOf(hive);
            if (zdo == null) return null;
            // A full hive produces nothing more until it is emptied.
            if (zdo.GetInt(ZDOVars.s_level, 0) >= hive.m_maxHoney) return null;
            float product = zdo.GetFloat(ZDOVars.s_product, 0f);
            long lastTime = zdo.GetLong(ZDOVars.s_lastTime, 0L);
            if (lastTime != 0L && ZNet.instance != null)
            {
                float delta = (float)(ZNet.instance.GetTime() - new DateTime(lastTime)).TotalSeconds;
                if (delta > 0f && delta < 10f) product += delta;
            }
            float left = hive.m_secPerUnit - product;
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// Counts down only for a picked object with a respawn time; minutes are converted to
        /// seconds, and a stored pick time of 0 or 1 counts as unset.
        /// </summary>
        private static string PickableRemaining(Pickable pickable)
        {
            if (pickable.m_respawnTimeMinutes <= 0f) return null;
            ZDO zdo = ZdoOf(pickable);
            if (zdo == null) return null;
            if (!zdo.GetBool(ZDOVars.s_picked, false)) return null;
            long pickedTime = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            if (pickedTime <= 1L) return null;
            float left = pickable.m_respawnTimeMinutes * 60f -
                (float)(ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalSeconds;
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// For an untamed creature, shows the stored taming time left, or the full taming time when
        /// none is stored.
        /// </summary>
        private static string TameRemaining(Tameable tameable)
        {
            if (tameable.IsTamed()) return null;
            ZDO zdo = ZdoOf(tameable);
            if (zdo == null) return null;
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// Growth counts from the creature's spawn time reported by its AI; without an AI there is
        /// no timer.
        /// </summary>
        private static string GrowupRemaining(Growup growup)
        {
            BaseAI ai = growup.GetComponent<BaseAI>();
            if (ai == null) return null;
            float left = growup.m_growTime - (float)ai.GetTimeSinceSpawned().TotalSeconds;
            return left > 0f ? Format(left) : null;
        }

        /// <summary>
        /// growStart is in server seconds and is compared with GetTimeSeconds; 0 or less means the
        /// egg isn't growing.
        /// </summary>
        private static string EggRemaining(EggGrow egg)
        {
            ZDO zdo = ZdoOf(egg);
            if (zdo == null) return null;
            float growStart = zdo.GetFloat(ZDOVars.s_growStart, 0f);
            if (growStart <= 0f) return null;
            float left = growStart + egg.m_growTime - (float)ZNet.instance.GetTimeSeconds();
            return left > 0f ? Format(left) : null;
        }

    }

    /// <summary>Appends the timer to the crosshair tooltip, which the game builds every frame,
    /// so the line never flickers and never shows stale values.</summary>
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class HoverTimerPatch
    {
        /// <summary>
        /// Runs once the game has filled m_hoverName for this update; skipped when the setting is
        /// off or a text viewer is open.
        /// </summary>
        private static void Postfix(Hud __instance, Player player)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.Settings.ShowTimers.Value) return;
            if (__instance == null || __instance.m_hoverName == null || player == null) return;
            try
            {
                if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return;
            }
            catch { return; }
            // GetHoverObject must never break the native crosshair logic.
            GameObject hoverObject;
            try { hoverObject = player.GetHoverObject(); }
            catch { return; }
            string extra = hoverObject == null ? null : Timers.GetExtra(hoverObject);
            // Null or empty means no timer, and the native text is left unchanged.
            if (string.IsNullOrEmpty(extra)) return;
            try
            {
                string current = __instance.m_hoverName.text;
                // The timer goes on its own line, or stands alone when there is no hover name.
                __instance.m_hoverName.text = string.IsNullOrEmpty(current) ? extra : current + "\n" + extra;
            }
            catch { }
        }
    }
}
