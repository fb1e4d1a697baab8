/*
 * Keeps the game's inventory moves, saves and stacking in line with the slot layout that
 * InventoryFeatures manages, and hosts the plug-in that drives everything each frame. The Harmony
 * prefixes refuse moves into slots that do not accept the item, and they store the layout before a
 * save or a grave is created. LayoutPlan remaps item positions when the row count or the extra
 * band changes, and it succeeds only if every item is placed. OrganizeButton creates its button
 * lazily and re-anchors it under the weight panel on every LateUpdate. Plugin builds settings,
 * integration, services and UI in Awake, checks for other mods, then patches; Update syncs state
 * and runs feature ticks every quarter second.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using Jotunn.Configs; using Jotunn.Managers; using Jotunn.Utils; using TMPro; using UnityEngine; using UnityEngine.UI; using ItemMenu = ItemDrop.ItemData;
namespace Wayfarer
{
    /// <summary>
    /// Returning false skips the game's AddItem and reports failure, so a positioned add into a
    /// slot that Valid rejects behaves like a full slot.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]{typeof(ItemMenu), typeof(Vector2i)})] static class PositionedAddPatch { static bool Prefix(Inventory __instance, ItemMenu item, Vector2i pos, ref bool __result) { if (InventoryFeatures.Valid(__instance, item, pos)) return true; __result = false; return false; } }
    /// <summary>
    /// A drop counts as a swap only when the whole stack moves onto an item it cannot merge with: a
    /// different name, a different quality on items that have qualities, or an unstackable item.
    /// Dropping 3 of 10 arrows onto a sword is not a swap, so only the target check applies; in a
    /// swap the displaced item must also fit at the dragged item's old position.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))] static class SafeSwapPatch { static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemMenu item, int amount, Vector2i pos, ref bool __result) { Inventory target = __instance.GetInventory(); var existing = target.GetItemAt(pos.x, pos.y); bool swap = existing != null && existing != item && (existing.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality) || item.m_shared.m_maxStackSize == 1) && amount == item.m_stack; bool targetOk = InventoryFeatures.Valid(target, item, pos); if (targetOk && (!swap || InventoryFeatures.Valid(fromInventory, existing, item.m_gridPos))) return true; __result = false; Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Este item não cabe nesse tipo de slot."); return false; } }
    /// <summary>
    /// The layout is persisted just before the game saves the player, and only for the player's own
    /// managed inventory.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))] static class SaveLayoutPatch { static void Prefix(Player __instance) { if (InventoryFeatures.Managed(__instance.GetInventory())) InventoryFeatures.Persist(); } }
    /// <summary>
    /// The same persist runs before a grave is made, so the slot layout is recorded while the items
    /// still sit in it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")] static class GraveLayoutPatch { static void Prefix(Player __instance) {
            if (InventoryFeatures.Managed(__instance.GetInventory())) InventoryFeatures.Persist(); } }
    /// <summary>
    /// Before the game's MoveAll runs, items tagged with a slot index that the slot accepts go
    /// straight back to that slot if it is empty; everything else is left to MoveAll. ToArray takes
    /// a snapshot because MoveItemToThis changes fromInventory during the loop.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))] static class RecoverSlotsPatch { static void Prefix(Inventory __instance, Inventory fromInventory)
            { if (!InventoryFeatures.Managed(__instance) || !InventoryFeatures.Extra || fromInventory == __instance) return; foreach (var item in fromInventory.GetAllItems().ToArray()) if (item.m_customData.TryGetValue("com.zalratix.wayfarer.slot", out var value) && int.TryParse(value, out int slot) && InventoryFeatures.Accepts(slot, item)) { var pos = InventoryFeatures.Position(slot); if (__instance.GetItemAt(pos.x, pos.y) == null) __instance.MoveItemToThis(fromInventory, item, item.m_stack, pos.x, pos.y); } } }
    /// <summary>
    /// This replaces StackAll when the source is the managed inventory with extra slots. Protected
    /// items, equipped items and items the target holds no stack of are left behind, and each moved
    /// item is removed from the source only after AddItem succeeds. The result is the change in
    /// item count, so 12 before and 20 after gives 8.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))] static class StackGuardPatch { static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result) { if (!InventoryFeatures.Managed(fromInventory) || !InventoryFeatures.Extra) return true; int before = __instance.CountItems(null); foreach (var item in fromInventory.GetAllItems().ToArray()) if (!InventoryFeatures.ProtectedFromStack(item) && __instance.ContainsItemByName(item.m_shared.m_name) && !Player.m_localPlayer.IsItemEquiped(item) && __instance.AddItem(item)) fromInventory.RemoveItem(item); __result = __instance.CountItems(null) - before; if (message) Player.m_localPlayer.Message(MessageHud.MessageType.Center, __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none"); InventoryFeatures.Changed(__instance); InventoryFeatures.Changed(fromInventory); Game.instance.IncrementPlayerStat(PlayerStatType.Stacks, 1); return false; } }
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")] static class SelectSlotPatch
    {
        /// <summary>
        /// Carries what the drag looked like before the click, from the Prefix to the Postfix.
        /// </summary>
        sealed class MoveState { internal ItemMenu Dragged; internal Inventory Source; internal Vector2i Origin; internal bool FromEquipment; }
        static bool Prefix(InventoryGrid grid, Vector2i pos, ItemMenu ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount, out MoveState __state)
        {
            // With nothing being dragged the click runs unchanged, and the null state makes the
            // Postfix do nothing; the swap rule matches SafeSwapPatch.
            __state = null; if (___m_dragItem == null || ___m_dragInventory == null) return true; Inventory target = grid.GetInventory(); var existing = target.GetItemAt(pos.x,pos.y); bool swap = existing != null && existing != ___m_dragItem && (existing.m_shared.m_name != ___m_dragItem.m_shared.m_name || (___m_dragItem.m_shared.m_maxQuality > 1 && existing.m_quality != ___m_dragItem.m_quality) || ___m_dragItem.m_shared.m_maxStackSize == 1) && ___m_dragAmount == ___m_dragItem.m_stack;
            // Refusing here cancels the whole click, so neither half of a swap happens.
            if (!InventoryFeatures.Valid(target, ___m_dragItem, pos) || (swap && !InventoryFeatures.Valid(___m_dragInventory, existing, ___m_dragItem.m_gridPos))) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Este item não cabe nesse tipo de slot."); return false; }
            // FromEquipment marks a drag that starts in the extra band, at row Rows or below, in
            // one of its first six slots.
            __state = new MoveState { Dragged = ___m_dragItem, Source = ___m_dragInventory, Origin = ___m_dragItem.m_gridPos, FromEquipment = InventoryFeatures.Managed(___m_dragInventory) && InventoryFeatures.Extra && ___m_dragItem.m_gridPos.y >= InventoryFeatures.Rows && InventoryFeatures.Slot(___m_dragItem.m_gridPos) < 6 };
            return true;
        }
        static void Postfix(InventoryGrid grid, Vector2i pos, MoveState __state)
        {
            // The Postfix acts only once the drag has finished and the dragged item type really
            // arrived somewhere other than where it started.
            if (__state == null || InventoryFeatures.DragItem() != null) return; Inventory target = grid.GetInventory(); ItemMenu item = target.GetItemAt(pos.x,pos.y); if (item == null || !item.IsSameType(__state.Dragged) || (target == __state.Source && pos == __state.Origin)) return;
            Player local = Player.m_localPlayer;
            // An item dragged from an equipment slot into the main rows of a managed inventory is
            // unequipped.
            if (__state.FromEquipment && InventoryFeatures.Managed(target) && pos.y < InventoryFeatures.Rows) { local.RemoveEquipAction(item); local.UnequipItem(item, false); }
            // The endpoint is whatever now occupies the origin: the swapped-out item, or null when
            // nothing came back.
            if (!InventoryFeatures.Managed(target) || !InventoryFeatures.Extra) return; ItemMenu endpoint = __state.Source.GetItemAt(__state.Origin.x, __state.Origin.y); // Moving away from the card band intentionally unequips it; swaps equip the incoming item.
            // When a main-row item enters an equipment slot, the item pushed back to the main rows
            // is unequipped.
            if (InventoryFeatures.Managed(__state.Source) && __state.Origin.y < InventoryFeatures.Rows && pos.y >= InventoryFeatures.Rows && InventoryFeatures.Slot(pos) < 6 && endpoint != null) { local.RemoveEquipAction(endpoint); local.UnequipItem(endpoint, false); }
            // Any item now resting in equipment slots 0-5 that the slot accepts, and that is
            // neither equipped nor queued to equip, is equipped through UseItem.
            foreach (var changed in new[] { item, endpoint }) if (changed != null && target.ContainsItem(changed)) { int slot = InventoryFeatures.Slot(changed.m_gridPos); if (slot >= 0 && slot < 6 && InventoryFeatures.Accepts(slot, changed) && !changed.m_equipped && !local.IsEquipActionQueued(changed)) local.UseItem(target, changed, true); }
        }
    }
    internal static class LayoutPlan
    {
        /// <summary>
        /// Rows are 8 slots wide, and the 15 extra slots fit within the 2 extra rows (16 cells).
        /// </summary>
        internal const int Width = 8, SlotCount = 15, ExtraRows = 2;
        // Preserve the player's current rows; extras are inserted as their own band, never moving main rows 1-4.
        internal static bool TryBuild(int[] positions, int[] preferredSlots, int oldRows, bool oldExtra, int newRows, bool newExtra, out int[] result)
        {
            // Positions are flat grid indexes and preferredSlots holds each item's band slot; a -1
            // in result marks an item still waiting for a place.
            result = new int[positions.Length]; var used = new HashSet<int>(); var pending = new List<int>();
            // First pass: an item that sat in the old band at its own preferred slot keeps that
            // slot in the new band, and otherwise it keeps its position if the position exists in
            // both row counts. With 6 old rows and 4 new rows, position 40 lies beyond 32 and
            // waits; with 4 old rows and extras on, position 35 is band slot 3 and becomes 51 with
            // 6 new rows. A taken destination also sends the item to wait.
            for (int i = 0; i < positions.Length; i++) { int oldBand = oldExtra ? positions[i] - oldRows * Width : -1; int destination = newExtra && oldBand >= 0 && oldBand < SlotCount && preferredSlots[i] == oldBand ? newRows * Width + oldBand : positions[i] >= 0 && positions[i] < Math.Min(oldRows,newRows)*Width ? positions[i] : -1; if (destination >= 0 && used.Add(destination)) result[i] = destination; else { result[i] = -1; pending.Add(i); } }
            // Second pass: a waiting item tries its preferred band slot, then the first free main
            // position from 0. If any item finds no place the plan fails with a null result, so a
            // layout is never applied half-done.
            foreach (int index in pending) { int slot = preferredSlots[index]; int newPosition = newRows*Width + slot; if (newExtra && slot >= 0 && slot < SlotCount && used.Add(newPosition)) result[index] = newPosition; else { bool placed = false; for (int position = 0; position < newRows*Width; position++) if (used.Add(position)) { result[index] = position; placed = true; break; } if (!placed) { result = null; return false; } } }
            return true;
        }
    }
    /// <summary>A button placed on the inventory canvas, below the weight card.</summary>
    internal sealed class OrganizeButton : IDisposable
    {
        /// <summary>
        /// Sizes and offsets are in canvas units before the panel scale is applied.
        /// </summary>
        const float ButtonWidth = 37f, ButtonHeight = 34f, Gap = 1f, ShiftRight = 16f;
        /// <summary>
        /// The corner buffer is reused by Bounds so that each frame's layout does not allocate.
        /// </summary>
        readonly Plugin plugin; Button button; RectTransform plaque; readonly Vector3[] corners = new Vector3[4];
        internal OrganizeButton(Plugin plugin) { this.plugin = plugin; }
        /// <summary>
        /// The button is created once the inventory GUI exists, beside the player panel and just
        /// after it in sibling order so it draws over it. It starts hidden until Tick positions it.
        /// </summary>
        void Ensure() { if (button != null || InventoryGui.instance == null) return; Transform parent = InventoryGui.instance.m_player.parent; GameObject control = GUIManager.Instance.CreateButton("⟲", parent, Widgets.TopLeft, Widgets.TopLeft, Vector2.zero, ButtonWidth, ButtonHeight); button = control.GetComponent<Button>(); button.onClick.AddListener(Click);
            button.gameObject.SetActive(false); button.transform.SetSiblingIndex(InventoryGui.instance.m_player.GetSiblingIndex() + 1); }
        /// <summary>
        /// Organize reports failure through its message; an empty message shows nothing.
        /// </summary>
        void Click() { if (!InventoryFeatures.Organize(out string message) && message.Length > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message); }
        internal void Tick()
        {
            // The button hides whenever the option is off, another inventory mod was found, the
            // menu is open, the inventory is closed, or the player's inventory is not managed.
            if (!plugin.Settings.OrganizeInventory.Value || plugin.InventoryConflict || plugin.Menu.IsOpen || !InventoryGui.IsVisible() || Player.m_localPlayer == null || !InventoryFeatures.Managed(Player.m_localPlayer.GetInventory())) { if (button != null) button.gameObject.SetActive(false); return; } Ensure(); if (button == null) return;
            // The button's top sits one unit below the weight group, or below its backdrop when
            // one is found, and is clamped so its bottom stays 4 units above the canvas. With a
            // canvas bottom of -500 and a backdrop bottom of -480, the top is -481, which would
            // end at -515, so it moves up to -462.
            InventoryGui gui = InventoryGui.instance; RectTransform canvas = gui.m_player.parent as RectTransform; RectTransform group = gui.m_weight != null ? gui.m_weight.transform.parent as RectTransform : null; if (canvas == null || group == null || !group.gameObject.activeInHierarchy) { button.gameObject.SetActive(false); return; } Rect bounds = Bounds(group, canvas); if (plaque == null) plaque = FindPlaque(group); if (plaque != null) bounds = Bounds(plaque, canvas); float yMin = bounds.yMin - Gap; if (yMin - ButtonHeight < canvas.rect.yMin + 4) yMin = canvas.rect.yMin + 4 + ButtonHeight;
            // With top-left anchor and pivot, x is measured from the canvas's left edge plus 16,
            // and y is the negative distance from the canvas top.
            RectTransform rect = (RectTransform)button.transform; rect.anchorMin = rect.anchorMax = rect.pivot = Widgets.TopLeft; rect.sizeDelta = new Vector2(ButtonWidth, ButtonHeight); rect.anchoredPosition = new Vector2(bounds.xMin - canvas.rect.xMin + ShiftRight, yMin - canvas.rect.yMax); rect.localScale = Vector3.one * plugin.Settings.PanelScale.Value; button.gameObject.SetActive(true);
        }
        // The widest image in the group, if wide enough, is taken as its backdrop.
        RectTransform FindPlaque(RectTransform group) { RectTransform best = null; float width = 0; foreach (Image image in group.GetComponentsInChildren<Image>(true)) { float w = image.rectTransform.rect.width; if (w > width) { width = w; best = image.rectTransform; } } return width >= 30 ? best : null; }
        /// <summary>
        /// World corners 0 and 2 are the bottom-left and top-right; both are mapped into the
        /// parent's local space to give a rect.
        /// </summary>
        Rect Bounds(RectTransform target, RectTransform parent) { target.GetWorldCorners(corners); Vector3 a = parent.InverseTransformPoint(corners[0]), b = parent.InverseTransformPoint(corners[2]); return Rect.MinMaxRect(a.x,a.y,b.x,b.y); }
        /// <summary>
        /// Clearing plaque makes a newly created button search for its backdrop again.
        /// </summary>
        public void Dispose() { if (button != null) UnityEngine.Object.Destroy(button.gameObject); button = null; plaque = null; }
    }
    /// <summary>
    /// The other inventory mod is a soft dependency, which only makes this plug-in load after it
    /// when present; it is still checked for in DetectConflicts.
    /// </summary>
    [BepInPlugin(Guid,"Wayfarer","1.0.4")][BepInDependency("com.jotunn.jotunn","2.30.0"),BepInDependency("shudnal.ExtraSlots",BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// nextTick holds the unscaled time of the next quarter-second feature tick.
        /// </summary>
        public const string Guid = "com.zalratix.wayfarer"; internal static Plugin Instance; internal Settings Settings; internal ConfigPanel Menu; internal SlotPanel Slots; internal OrganizeButton Organize; internal HudClock Clock; Harmony harmony; float nextTick; internal bool InventoryConflict, LootConflict, RepairConflict, IntroConflict; internal string Conflicts = "";
        internal CrucibleIntegration.CrucibleServices Integration; internal Options Options; internal Core.SelectionState State; internal DestinationCatalog Catalog; internal TeleportService Teleports; internal Core.ProductPresentation Presentation; MapUi map;
        /// <summary>
        /// All category values are cached once for the per-frame policy checks.
        /// </summary>
        static readonly Core.Category[] Categories = (Core.Category[])Enum.GetValues(typeof(Core.Category));
        /// <summary>The connected world's id; 0 outside a world.</summary>
        internal long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
        /// <summary>
        /// Teleporting needs both the local switch and the integration's effective policy.
        /// </summary>
        internal bool CanTeleport => Options.Enabled.Value && Integration.EffectivePolicy.AllowTeleport;
        internal bool CanUse(Core.Category category) => CanTeleport && Integration.EffectivePolicy.AllowsCategory(category, Integration.TravelCheats);
        /// <summary>
        /// Advanced mode is available when at least one advanced category is currently usable.
        /// </summary>
        internal bool CanAdvanced => Categories.Any(c => Core.TeleportAuthorization.Advanced(c) && CanUse(c));
        /// <summary>Never null: with the plug-in disabled the refusal is the teleport-disabled code.</summary>
        internal string Refusal(Core.Category category) => (Options.Enabled.Value ? Integration.EffectivePolicy.Refusal(category, Integration.TravelCheats) : null) ?? Core.TeleportRefusals.TeleportDisabled;
        internal string TeleportRefusal() => Core.TeleportRefusals.TeleportDisabled;
        internal void Refuse(Core.Category category) => Report(Refusal(category));
        /// <summary>
        /// Codes are translated through T and shown only when messages are enabled.
        /// </summary>
        internal void Report(string code) { if (Options.ShowMessages.Value) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, T(code)); }
        internal void Error(Exception error) => Integration.Error(error);
        /// <summary>
        /// "Auto" follows the game's selected language, falling back to English when no
        /// localization exists, and is then normalized to a supported name.
        /// </summary>
        internal string Language => Options.Language.Value == "Auto" ? Core.WayfarerLanguages.Normalize(Localization.instance?.GetSelectedLanguage() ?? "English") : Options.Language.Value;
        internal string T(string key) => Integration.Text(key, Language);
        /// <summary>
        /// This is passed to the integration as a callback, so it is rebuilt from the current world
        /// and policy on every call.
        /// </summary>
        Core.NavigationSnapshot Navigation() => new Core.NavigationSnapshot(World != 0, CanAdvanced, Categories.Where(CanUse));
        /// <summary>
        /// The order matters: Options needs Integration, the services take this plug-in and read
        /// the fields set before them, and conflicts are known before any patch runs.
        /// </summary>
        void Awake() { Instance=this; Settings=new Settings(Config);
            Integration=new CrucibleIntegration.CrucibleServices(ZalraRia.Cyribex.Crucible.ProductRegistration.Register(Core.CyribexIntegration.Metadata()), Info.Metadata, Config, Logger, Navigation); Options=new Options(Integration, Config); var ui=Core.CyribexIntegration.Ui(); Presentation=new Core.ProductPresentation(ui.Title, ui.Brand); State=new Core.SelectionState(); Catalog=new DestinationCatalog(this); Teleports=new TeleportService(this); map=new MapUi(this);
            Menu=new ConfigPanel(this); Slots=new SlotPanel(this); Organize=new OrganizeButton(this); Clock=new HudClock(this); DetectConflicts(); harmony=new Harmony(Guid); harmony.PatchAll(); Logger.LogInfo("Wayfarer 1.0.4 carregado. Menu: "+Settings.MenuKey.Value); }
        void Start(){ DetectConflicts(); } // Other mods may load after this plugin.
        void DetectConflicts()
        {
            // This plug-in is left out, so it never counts as its own conflict.
            var plugins = Chainloader.PluginInfos.Values.Where(p => p.Metadata.GUID != Guid).ToArray();
            // Matching uses the GUID or case-insensitive name fragments, so renamed forks with
            // similar names are caught too.
            InventoryConflict = plugins.Any(p => p.Metadata.GUID == "shudnal.ExtraSlots" || p.Metadata.Name.IndexOf("EquipmentAndQuickSlots", StringComparison.OrdinalIgnoreCase) >= 0 || p.Metadata.Name.IndexOf("ExtendedPlayerInventory", StringComparison.OrdinalIgnoreCase) >= 0);
            LootConflict = plugins.Any(p => p.Metadata.Name.IndexOf("InstantMonster", StringComparison.OrdinalIgnoreCase) >= 0 || p.Metadata.GUID.IndexOf("InstantMonster", StringComparison.OrdinalIgnoreCase) >= 0);
            RepairConflict = plugins.Any(p => p.Metadata.Name.IndexOf("AutoRepair", StringComparison.OrdinalIgnoreCase) >= 0);
            IntroConflict = plugins.Any(p => p.Metadata.Name.IndexOf("SkipIntro", StringComparison.OrdinalIgnoreCase) >= 0 || p.Metadata.Name.IndexOf("Skip Intro", StringComparison.OrdinalIgnoreCase) >= 0);
            // Only the flagged areas are joined; with no conflicts the string stays empty and no
            // warning is logged.
            Conflicts = string.Join(", ", new[]{InventoryConflict ? "inventário (ExtraSlots/similar)" : null, LootConflict ? "loot instantâneo" : null, RepairConflict ? "reparo automático" : null, IntroConflict ? "skip intro" : null}.Where(s => s != null));
            if (Conflicts.Length>0) Logger.LogWarning("Funções controladas por outros mods, bloqueadas neste menu: "+Conflicts);
        }
        void Update()
        {
            // World, enable and advanced state are synced every frame before the integration,
            // landing and map updates read them.
            State.ChangeWorld(World); State.SetEnabled(Options.Enabled.Value); State.SetAdvanced(CanAdvanced); Integration.Update(); Teleports.UpdateLanding(); map.Refresh();
            Menu.Tick();
            // Unscaled time keeps the quarter-second feature ticks running while the game is
            // paused or slowed.
            if (Time.unscaledTime >= nextTick) { nextTick=Time.unscaledTime+.25f; InventoryFeatures.Tick(); VisualFeatures.Tick(); }
            // Keys are handled only with the menu closed, a player present, the window focused and
            // no interface open apart from the inventory.
            if (!Menu.IsOpen && Player.m_localPlayer != null && Application.isFocused && !ConfigPanel.BusyExceptInventory()) { if (!ConfigPanel.Busy()) InventoryFeatures.QuickKeys(); // Storing works from the world and during the inventory.
                if (!ConfigPanel.Busy() || InventoryGui.IsVisible()) InventoryFeatures.QuickStore(); }
        }
        /// <summary>
        /// UI placement runs in LateUpdate, after every Update has changed the GUI.
        /// </summary>
        void LateUpdate() { Menu.LateTick(); Slots.Tick(); Organize.Tick(); Clock.Tick(); }
        /// <summary>
        /// Every member is null-checked in case Awake stopped partway; UnpatchAll with the GUID
        /// removes only this plug-in's patches.
        /// </summary>
        void OnDestroy() { map?.Destroy(); Teleports?.Dispose(); Integration?.Dispose(); Menu?.Dispose(); Slots?.Dispose(); Organize?.Dispose(); Clock?.Dispose(); harmony?.UnpatchAll(Guid); if (Instance==this) Instance=null; }
    }
}
