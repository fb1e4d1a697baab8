/*
 * Removes the local player's death pin from the minimap after they empty their own tombstone. It
 * also notifies the cyribex.larder.food.retrieved capability. Harmony prefixes call FromTakeAll or
 * FromGui, which snapshot the tomb, player, session and death data into a Retrieval through
 * Capture, and the postfixes pass that snapshot to Complete. Complete captures again and continues
 * only if the scope is unchanged and the tomb is empty. It then removes one matching death pin and
 * records the outcome for Status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Wayfarer.Core;
using UnityEngine;
using Splatform;

namespace Wayfarer;

internal static class TombstonePinCleanup
{
    /// <summary>
    /// Private game fields read through Harmony field references. m_pins is read twice: once to
    /// snapshot pins and once to confirm the chosen pin still exists.
    /// </summary>
    private static readonly AccessTools.FieldRef<TombStone, ZNetView> tombView = AccessTools.FieldRefAccess<TombStone, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<InventoryGui, Container> currentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> dragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> dragObject = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> mapPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    /// <summary>
    /// Found by reflection and checked for null before use, so a missing method only leaves the pin
    /// metadata unavailable.
    /// </summary>
    private static readonly MethodInfo getDay = AccessTools.Method(typeof(EnvMan), "GetDay", new[] { typeof(double) });
    /// <summary>
    /// Last outcome of Complete: idle, scope-changed, items-remain, pin-unavailable, no-unique-pin,
    /// pin-changed, removed or error.
    /// </summary>
    private static string lastResult = "idle";
    private static int removed;

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static bool Enabled => Plugin.Instance?.Options?.Enabled.Value ?? false;

    /// <summary>
    /// Returns null unless all of these hold: a non-dedicated game with a world is running, the
    /// player is alive with a non-zero id matching the profile, and the session authority is ready
    /// for this same world. Both network views must also be valid and locally owned, the tomb's
    /// owner value must equal the player id, and when requireItems is set the tomb must still hold
    /// items.
    /// </summary>
    private static Retrieval Capture(TombStone tomb, bool requireItems)
    {
        if (!tomb || !Player.m_localPlayer || !Game.instance || !ZNet.instance || ZNet.instance.GetWorld() == null || ZNet.instance.IsDedicated()) return null;
        var player = Player.m_localPlayer;
        var game = Game.instance;
        var profile = game.GetPlayerProfile();
        var playerView = player.GetComponent<ZNetView>();
        var tombView = TombstonePinCleanup.tombView(tomb);
        var container = tomb.GetComponent<Container>();
        var world = ZNet.instance.GetWorldUID();
        var playerId = player.GetPlayerID();
        if (player.IsDead() || playerId == 0 || profile == null || profile.GetPlayerID() != playerId
         || world == 0 || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
         || ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId != world
         || !playerView || !playerView.IsValid() || !playerView.IsOwner() || !tombView || !tombView.IsValid()
         || !tombView.IsOwner() || !container) return null;
        var zdo = tombView.GetZDO();
        var inventory = container.GetInventory();
        if (zdo == null || zdo.GetLong(ZDOVars.s_owner, 0L) != playerId || inventory == null
         || requireItems && inventory.NrOfItems() == 0) return null;

        // The death time is read as ticks and converted to seconds for GetDay, so 18,000,000,000
        // ticks become 1800.0. Day stays -1 and PinMetadata stays false unless the ticks are
        // positive, s_spawnPoint exists with finite coordinates, and GetDay returns a non-negative
        // int.
        var ticks = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
        var original = default(Vector3);
        var day = -1;
        var pinMetadata = false;
        if (EnvMan.instance && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
         && zdo.GetVec3(ZDOVars.s_spawnPoint, out original) && Finite(original.x)
         && Finite(original.y) && Finite(original.z) && getDay != null
         && getDay.Invoke(EnvMan.instance, new object[] { ticks / (double)TimeSpan.TicksPerSecond }) is int calendar)
        {
            day = calendar;
            pinMetadata = day >= 0;
        }
        return new Retrieval
        {
            Tomb = tomb,
            Container = container,
            Inventory = inventory,
            Player = player,
            Game = game,
            Map = Minimap.instance,
            Zdo = zdo,
            World = world,
            PlayerId = playerId,
            Generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation,
            Ticks = ticks,
            Original = original,
            Day = day,
            PinMetadata = pinMetadata
        };
    }

    /// <summary>
    /// Take-all on the tomb itself does not require items. An exception is logged and yields null,
    /// so the game method still runs and Complete does nothing.
    /// </summary>
    internal static Retrieval FromTakeAll(TombStone tomb)
    {
        try { return Capture(tomb, false); }
        catch (Exception error) { Plugin.Instance?.Error(error); return null; }
    }

    /// <summary>
    /// Accepts only three moves from this tomb to the player. The take-all button passes no grid. A
    /// drag must come from the tomb's inventory and drop onto the player's inventory grid. A click
    /// needs the Move modifier on an item in the tomb's grid. Anything else returns null.
    /// </summary>
    internal static Retrieval FromGui(InventoryGui gui, InventoryGrid grid = null, ItemDrop.ItemData item = null,
        InventoryGrid.Modifier? modifier = null)
    {
        try
        {
            var container = currentContainer(gui);
            if (!container) return null;
            var tomb = container.GetComponent<TombStone>();
            if (!tomb) return null;
            var capture = Capture(tomb, true);
            if (capture == null || !ReferenceEquals(capture.Container, container)) return null;
            if (grid == null) return capture;
            var gridInventory = grid.GetInventory();
            if (dragObject(gui)) return ReferenceEquals(dragInventory(gui), capture.Inventory)
                && ReferenceEquals(gridInventory, capture.Player.GetInventory()) ? capture : null;
            return modifier == InventoryGrid.Modifier.Move && item != null
                && ReferenceEquals(gridInventory, capture.Inventory) ? capture : null;
        }
        catch (Exception error) { Plugin.Instance?.Error(error); return null; }
    }

    /// <summary>
    /// Does nothing when no snapshot was taken, or when __runOriginal shows the game method body
    /// did not run.
    /// </summary>
    internal static void Complete(Retrieval capture, bool original)
    {
        if (capture == null || !original) return;
        try
        {
            // Captures again without requiring items. Any difference from the prefix snapshot,
            // such as another player, ZDO, world, session generation or death time, counts as a
            // changed scope.
            var now = Capture(capture.Tomb, false);
            if (now == null || !ReferenceEquals(now.Player, capture.Player)
             || !ReferenceEquals(now.Game, capture.Game) || !ReferenceEquals(now.Container, capture.Container)
             || !ReferenceEquals(now.Inventory, capture.Inventory) || !ReferenceEquals(now.Zdo, capture.Zdo)
             || now.World != capture.World || now.PlayerId != capture.PlayerId || now.Generation != capture.Generation
             || now.Ticks != capture.Ticks)
            {
                lastResult = "scope-changed";
                return;
            }
            if (now.Inventory.NrOfItems() != 0)
            {
                lastResult = "items-remain";
                return;
            }
            // The larder notice goes out as soon as the tomb is empty, before the pin checks and
            // regardless of their result.
            NotifyFoodRetrieved(now);
            // Removing the pin also needs the option enabled, the same minimap, and valid
            // death-day and position data in both snapshots with identical values.
            if (!Enabled || !now.Map || !ReferenceEquals(now.Map, capture.Map)
             || !now.PinMetadata || !capture.PinMetadata || now.Day != capture.Day
             || !now.Original.Equals(capture.Original))
            {
                lastResult = "pin-unavailable";
                return;
            }

            // Iterates a copied array, so candidate indices line up with snapshots even if the
            // live list changes.
            var snapshots = mapPins(now.Map).ToArray();
            var candidates = new List<DeathPinCandidate>(snapshots.Length);
            foreach (var pin in snapshots)
            {
                // Flags pins whose author is valid and differs from the local platform user. When
                // no distribution platform exists, every validly authored pin is flagged.
                var notOwners = pin.m_author.IsValid && (PlatformManager.DistributionPlatform == null
                    || pin.m_author != PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                candidates.Add(new DeathPinCandidate(
                    pin.m_pos.x, pin.m_pos.z, pin.m_name, pin.m_save,
                    pin.m_type == Minimap.PinType.Death, pin.m_ownerID, notOwners));
            }

            // The result indexes into snapshots; a negative value ends with no-unique-pin.
            var match = DeathPinCleanup.FindUnique(
                candidates, now.Original.x, now.Original.z, now.Day, now.PlayerId);
            if (match < 0)
            {
                lastResult = "no-unique-pin";
                return;
            }
            var target = snapshots[match];
            // Checks the live list again, so a pin removed since the snapshot is never passed to
            // RemovePin.
            if (!mapPins(now.Map).Contains(target))
            {
                lastResult = "pin-changed";
                return;
            }
            now.Map.RemovePin(target);
            removed++;
            lastResult = "removed";
        }
        catch (Exception error)
        {
            lastResult = "error";
            Plugin.Instance?.Error(error);
        }
    }

    /// <summary>
    /// Calls the capability only when exactly one provider is registered, that provider's owner is
    /// com.cyribex.larder, and version 1.0 resolves to an Action taking world id, player id and the
    /// tomb ZDO's uid as a string. Errors are logged and swallowed so pin cleanup still runs.
    /// </summary>
    private static void NotifyFoodRetrieved(Retrieval now)
    {
        try
        {
            var capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
            var providers = capabilities.Providers("cyribex.larder.food.retrieved");
            if (providers.Count != 1 || providers[0].Owner != "com.cyribex.larder"
             || !capabilities.TryResolve("cyribex.larder.food.retrieved", new Version(1, 0), out Action<long, long, string> notify)) return;
            notify(now.World, now.PlayerId, now.Zdo.m_uid.ToString());
        }
        catch (Exception error) { Plugin.Instance?.Error(error); }
    }

    internal static object Status()
    {
        return new { enabled = Enabled, removed, lastResult };
    }

    /// <summary>
    /// Field-by-field snapshot that Complete compares, by reference or by value, between the prefix
    /// and the postfix.
    /// </summary>
    internal sealed class Retrieval
    {
        internal TombStone Tomb;
        internal Container Container;
        internal Inventory Inventory;
        internal Player Player;
        internal Game Game;
        internal Minimap Map;
        internal ZDO Zdo;
        internal long World;
        internal long PlayerId;
        internal long Generation;
        internal long Ticks;
        internal Vector3 Original;
        internal int Day;
        internal bool PinMetadata;
    }
}

/// <summary>
/// Harmony carries __state from the prefix to the postfix, and __runOriginal tells the postfix
/// whether the patched method body ran.
/// </summary>
[HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
internal static class TombstonePinTakeAllPatch
{
    [HarmonyPrefix]
    private static void Before(TombStone __instance, out TombstonePinCleanup.Retrieval __state)
    {
        __state = TombstonePinCleanup.FromTakeAll(__instance);
    }

    [HarmonyPostfix]
    private static void After(TombstonePinCleanup.Retrieval __state, bool __runOriginal)
    {
        TombstonePinCleanup.Complete(__state, __runOriginal);
    }
}

/// <summary>
/// The GUI take-all button passes no grid, so FromGui accepts the whole open tomb container.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
internal static class TombstonePinGuiTakeAllPatch
{
    [HarmonyPrefix]
    private static void Before(InventoryGui __instance, out TombstonePinCleanup.Retrieval __state)
    {
        __state = TombstonePinCleanup.FromGui(__instance);
    }

    [HarmonyPostfix]
    private static void After(TombstonePinCleanup.Retrieval __state, bool __runOriginal)
    {
        TombstonePinCleanup.Complete(__state, __runOriginal);
    }
}

/// <summary>
/// Per-item transfers pass the grid, item and modifier so that FromGui keeps only moves out of the
/// tomb.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class TombstonePinGuiTransferPatch
{
    [HarmonyPrefix]
    private static void Before(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
        InventoryGrid.Modifier mod, out TombstonePinCleanup.Retrieval __state)
    {
        __state = TombstonePinCleanup.FromGui(__instance, grid, item, mod);
    }

    [HarmonyPostfix]
    private static void After(TombstonePinCleanup.Retrieval __state, bool __runOriginal)
    {
        TombstonePinCleanup.Complete(__state, __runOriginal);
    }
}
