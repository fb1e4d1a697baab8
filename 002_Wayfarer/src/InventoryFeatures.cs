/*
 * Keeps the attached player's 8-wide inventory split into a regular grid of Rows rows and, when
 * Extra is on, two further rows whose first 15 cells are typed slots: six for equipment, three for
 * non-food consumables, three for ammo and three for food. Attach binds the shared Owner and
 * Inventory state after load or spawn. TryResize changes Rows and Extra by asking
 * LayoutPlan.TryBuild for new item positions, then Persist stores the layout in custom data and
 * Changed notifies the inventory. The Harmony patches check Managed so they alter only the
 * attached inventory: they limit free-space searches and counts to the regular rows and refuse
 * placements that Valid rejects. Other helpers move equipped gear into its slot, use consumables
 * through quick keys, stack carried items into nearby chests that already hold them, and merge and
 * repack stacks in Organize.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Wayfarer
{
    internal static class InventoryFeatures
    {
        /// <summary>
        /// Number of regular grid rows; typed slots begin at row Rows. Attach starts it at no less
        /// than 4.
        /// </summary>
        internal static int Rows = 4;
        /// <summary>
        /// Labels indexed by typed slot number 0..14, in the same order Accepts assigns slot types.
        /// </summary>
        internal static readonly string[] Names = { "Cabeça", "Peitoral", "Pernas", "Capa", "Cinto", "Acessório", "Poção 1", "Poção 2", "Poção 3", "Munição 3", "Munição 1", "Munição 2", "Comida 1", "Comida 2", "Comida 3" };
        /// <summary>
        /// Last user-facing message from a failed attach or resize; TryResize clears it on success.
        /// </summary>
        internal static string Notice = "";
        /// <summary>
        /// Player custom-data key holding the layout string that Persist writes.
        /// </summary>
        private const string DataKey = "com.zalratix.wayfarer.layout";
        /// <summary>
        /// Per-item custom-data key recording the typed slot number of an item sitting in a slot
        /// that accepts it.
        /// </summary>
        internal const string SlotKey = "com.zalratix.wayfarer.slot";
        /// <summary>
        /// Inventory's non-public Changed method, invoked through reflection by both Changed
        /// overloads.
        /// </summary>
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Item type required by each equipment slot 0..5; Accepts reads it only for 0..4 because
        /// slot 5 takes Utility or Trinket.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Equipment = { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket };
        /// <summary>
        /// Maps quick-key index to typed slot: keys 0-2 to slots 6-8, keys 3-5 to slots 10, 11 and
        /// 9, keys 6-8 to slots 12-14.
        /// </summary>
        internal static readonly int[] QuickSlots = { 6, 7, 8, 10, 11, 9, 12, 13, 14 };
        /// <summary>
        /// Player whose inventory is attached; every Managed check compares against this and
        /// Inventory.
        /// </summary>
        internal static Player? Owner;
        internal static Inventory? Inventory;
        /// <summary>
        /// Whether the two typed rows exist below the regular grid; the inventory height is Rows +
        /// 2 while true.
        /// </summary>
        internal static bool Extra;
        /// <summary>
        /// Set by LoadInventoryPatch while Player.Load runs, so Managed returns false and the
        /// patches leave loading alone.
        /// </summary>
        internal static bool Loading;

        /// <summary>
        /// True only for the attached inventory while something is attached, outside loading, and
        /// while Plugin.Instance.InventoryConflict is false.
        /// </summary>
        internal static bool Managed(Inventory inventory)
        {
            return !Loading && !Plugin.Instance.InventoryConflict && inventory != null && inventory == Inventory && Owner != null;
        }

        /// <summary>
        /// Converts a typed slot number to grid coordinates: with Rows 4, slot 9 gives (1, 5).
        /// </summary>
        internal static Vector2i Position(int slot) => new Vector2i(slot % 8, Rows + slot / 8);
        /// <summary>
        /// Inverse of Position; regular-grid cells give negative numbers, which Accepts rejects.
        /// </summary>
        internal static int Slot(Vector2i pos) => (pos.y - Rows) * 8 + pos.x;

        /// <summary>
        /// Decides whether an item may sit in typed slot `slot`: 0-4 need the matching equipment
        /// type, 5 takes Utility or Trinket, 6-8 non-food consumables, 9-11 ammo, 12-14 food.
        /// </summary>
        internal static bool Accepts(int slot, ItemDrop.ItemData item)
        {
            // Null items and numbers outside 0..14 fail, including slot 15, the last cell of the
            // second typed row.
            if (item == null || slot < 0 || slot >= 15)
            {
                return false;
            }
            if (slot == 5) return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
            if (slot < 6) return item.m_shared.m_itemType == Equipment[slot];
            // An item counts as food when any of m_food, m_foodStamina or m_foodEitr is positive;
            // this splits consumables between slots 6-8 and 12-14.
            bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
            if (slot >= 12) return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && food;
            if (slot < 9) return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && !food;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Placement check used by TypedAddPatch: unmanaged inventories always pass, regular rows
        /// accept anything, and cells below them pass only when Extra is on and the slot accepts
        /// the item.
        /// </summary>
        internal static bool Valid(Inventory inventory, ItemDrop.ItemData item, Vector2i pos)
        {
            if (!Managed(inventory))
            {
                return true;
            }
            // Rejects cells outside the 8 columns or above the grid; a y past the second typed row
            // yields slot 16 or more and fails Accepts.
            if (pos.x < 0 || pos.x >= 8 || pos.y < 0)
            {
                return false;
            }
            return pos.y < Rows || (Extra && Accepts(Slot(pos), item));
        }

        /// <summary>
        /// True for items in typed slots 6..14 while Extra is on; equipment slots and the regular
        /// grid are not covered.
        /// </summary>
        internal static bool ProtectedFromStack(ItemDrop.ItemData item)
        {
            if (!Extra || item == null || item.m_gridPos.y < Rows)
            {
                return false;
            }
            int slot = Slot(item.m_gridPos);
            return slot >= 6 && slot < 15;
        }

        /// <summary>
        /// Binds Owner and Inventory to the player and rebuilds Rows and Extra from the saved
        /// layout or from item positions. It makes sure no item is left outside the grid, then
        /// resizes to the configured size.
        /// </summary>
        internal static void Attach(Player player)
        {
            if (Plugin.Instance.InventoryConflict)
            {
                return;
            }
            // Layout math assumes 8 columns; with another width nothing is attached, so Managed
            // stays false.
            if (player.GetInventory().GetWidth() != 8)
            {
                Notice = "Inventário de outro tamanho detectado; ajustes de slots suspensos.";
                return;
            }
            Owner = player;
            Inventory = player.GetInventory();
            // Starts from the current height, so a 6-row inventory gives Rows 6 unless a saved
            // layout overrides it.
            Rows = Math.Max(4, Inventory.GetHeight());
            Extra = false;
            bool native = false;
            if (player.m_customData.TryGetValue(DataKey, out string? layout))
            {
                // Format is rows:extra with an optional third field; a row count outside 4..64 or
                // an unparsable one makes the whole string ignored.
                string[] parts = layout.Split(':');
                if (parts.Length >= 2 && int.TryParse(parts[0], out int rows) && rows >= 4 && rows <= 64)
                {
                    Rows = rows;
                    Extra = parts[1] == "1";
                    // A layout without the third field is marked for the repack below; Persist
                    // always writes the third field.
                    native = parts.Length < 3;
                }
            }
            else if (Inventory.GetAllItems().Count > 0)
            {
                // With no saved layout, Rows grows to reach the lowest item: an item at y 5 gives
                // Rows at least 6.
                Rows = Math.Max(Rows, Inventory.GetAllItems().Max(i => i.m_gridPos.y) + 1);
            }
            if (native && Extra)
            {
                // Current cells are flattened as y*8+x. Each item asks for its Preferred slot,
                // except an item in slot 9, which asks for none. Positions are replaced only when
                // TryBuild succeeds.
                ItemDrop.ItemData[] ordered = Inventory.GetAllItems().ToArray();
                var current = ordered.Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x).ToArray();
                var preferred = ordered.Select(i => Slot(i.m_gridPos) == 9 ? -1 : Preferred(i)).ToArray();
                if (LayoutPlan.TryBuild(current, preferred, Rows, true, Rows, true, out int[] slots))
                {
                    for (int i = 0; i < ordered.Length; i++)
                    {
                        ordered[i].m_gridPos = new Vector2i(slots[i] % 8, slots[i] / 8);
                    }
                }
            }
            // If any item below the regular rows sits in a cell that Extra does not allow, typed
            // slots are turned off and Rows is widened to include it, so those rows become
            // ordinary cells.
            if (Inventory.GetAllItems().Any(i => i.m_gridPos.y >= Rows && (!Extra || !Accepts(Slot(i.m_gridPos), i))))
            {
                Rows = Math.Max(Rows, Inventory.GetAllItems().Max(i => i.m_gridPos.y) + 1);
                Extra = false;
            }
            // The height must cover the typed rows before TryResize plans from the current Rows
            // and Extra.
            Inventory.SetHeight(Rows + (Extra ? 2 : 0));
            var settings = Plugin.Instance.Settings;
            // With expansion on, the target is the larger of the configured rows and the game's
            // own row count; otherwise it is the game's count. A refusal keeps the current layout
            // and shows the reason.
            if (!TryResize(settings.ExpandInventory.Value ? Math.Max(settings.Rows.Value, NativeRows(player)) : NativeRows(player), settings.ExtraSlots.Value, out string reason)) Notice = reason;
        }

        /// <summary>
        /// Row count the game last requested, stored by NativeResizePatch under "invrows" and
        /// clamped to 4..9; it is 4 when the player is null or the value is missing or unparsable.
        /// </summary>
        internal static int NativeRows(Player player) => player == null || !player.TryGetUniqueKeyValue("invrows", out string text) || !int.TryParse(text, out int value) ? 4 : Mathf.Clamp(value, 4, 9);

        /// <summary>
        /// Moves every item to a position planned by LayoutPlan.TryBuild for the new rows and extra
        /// flag, then commits the size, persists, notifies the inventory and resizes the GUI. Items
        /// move only after the plan succeeds, so a failure leaves positions, Rows and Extra
        /// unchanged.
        /// </summary>
        internal static bool TryResize(int rows, bool extra, out string reason)
        {
            reason = "";
            if (Inventory == null || Owner == null)
            {
                // With nothing attached there is nothing to move, so the call counts as success.
                return true;
            }
            // Refused during loading or while an item is held on the cursor.
            if (Loading || InventoryGui.instance != null && DragItem() != null)
            {
                reason = "Solte o item do cursor antes de alterar os slots.";
                return false;
            }
            ItemDrop.ItemData[] ordered = Inventory.GetAllItems().ToArray();
            var current = ordered.Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x).ToArray();
            // Items already in an accepted typed slot ask to keep it, and equipped gear asks for
            // its equipment slot; every other item passes -1.
            var preferred = ordered.Select(i => Preferred(i)).ToArray();
            if (!LayoutPlan.TryBuild(current, preferred, Rows, Extra, rows, extra, out int[] slots))
            {
                reason = "Sem espaço para recolher os itens. Libere espaços ou guarde itens em um baú e tente novamente.";
                return false;
            }
            for (int i = 0; i < ordered.Length; i++)
            {
                ordered[i].m_gridPos = new Vector2i(slots[i] % 8, slots[i] / 8);
            }

            // State is committed only after positions are set, so Persist tags slots under the new
            // Rows.
            Rows = rows;
            Extra = extra;
            Inventory.SetHeight(Rows + (Extra ? 2 : 0));
            Persist();
            Changed();
            Notice = "";
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.SetInventorySize(Rows);
            }
            return true;
        }

        /// <summary>
        /// An item already in an accepted typed slot keeps it. Equipped gear gets the first
        /// equipment slot that accepts it, so a helmet gets 0. Everything else gets -1.
        /// </summary>
        private static int Preferred(ItemDrop.ItemData item)
        {
            int slot = Slot(item.m_gridPos);
            if (Extra && item.m_gridPos.y >= Rows && Accepts(slot, item)) return slot;
            if (item.m_equipped)
            {
                for (int i = 0; i < 6; i++) if (Accepts(i, item)) return i;
            }
            return -1;
        }

        internal static void Persist()
        {
            if (Owner == null)
            {
                return;
            }
            // The third field keeps Attach from repacking on the next load; 5 rows with extra
            // slots gives "5:1:2".
            Owner.m_customData[DataKey] = Rows + ":" + (Extra ? "1" : "0") + ":2";
            // Inventory is non-null whenever Owner is set, because Attach assigns both together.
            foreach (ItemDrop.ItemData item in Inventory!.GetAllItems())
            {
                int slot = Slot(item.m_gridPos);
                // Only items in an accepted typed slot keep the slot tag; any item elsewhere has
                // its tag removed.
                if (Extra && item.m_gridPos.y >= Rows && Accepts(slot, item))
                {
                    item.m_customData[SlotKey] = slot.ToString();
                }
                else
                {
                    item.m_customData.Remove(SlotKey);
                }
            }
        }

        /// <summary>
        /// Runs the inventory's private Changed with two false arguments on the attached inventory;
        /// the overload below targets any inventory.
        /// </summary>
        internal static void Changed()
        {
            ChangedMethod.Invoke(Inventory, new object[] { false, false });
        }

        internal static void Changed(Inventory inventory)
        {
            ChangedMethod.Invoke(inventory, new object[] { false, false });
        }

        /// <summary>
        /// Item held on the GUI cursor, read from the private m_dragItem field; null when there is
        /// no GUI.
        /// </summary>
        internal static ItemDrop.ItemData? DragItem()
        {
            return InventoryGui.instance == null ? null : AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(InventoryGui.instance) as ItemDrop.ItemData;
        }

        /// <summary>
        /// Counts free cells in the regular rows only, so typed slots never count as space in the
        /// patched free-space queries.
        /// </summary>
        internal static int EmptyRegular()
        {
            int count = 0;
            for (int y = 0; y < Rows; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    if (Inventory!.GetItemAt(x, y) == null)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Re-attaches when the local player changes. Then, while extra slots are on and nothing is
        /// held, it moves each equipped item from the regular grid into its first accepting
        /// equipment slot.
        /// </summary>
        internal static void Tick()
        {
            if (Plugin.Instance.InventoryConflict || !Player.m_localPlayer)
            {
                return;
            }
            if (Owner != Player.m_localPlayer)
            {
                Attach(Player.m_localPlayer);
            }
            if (!Managed(Player.m_localPlayer.GetInventory()) || !Extra || Owner!.IsDead() || DragItem() != null)
            {
                return;
            }
            bool changed = false;
            foreach (ItemDrop.ItemData item in Inventory!.GetAllItems().ToArray())
            {
                if (item.m_equipped && item.m_gridPos.y < Rows)
                {
                    for (int slot = 0; slot < 6; slot++)
                    {
                        if (!Accepts(slot, item))
                        {
                            continue;
                        }
                        Vector2i target = Position(slot);
                        ItemDrop.ItemData? occupant = Inventory!.GetItemAt(target.x, target.y);
                        // Swap: the previous occupant takes the equipped item's old cell. A helmet
                        // at (3,0) with Rows 4 moves to (0,4), and the former occupant goes to
                        // (3,0).
                        if (occupant != null) occupant.m_gridPos = item.m_gridPos;
                        item.m_gridPos = target;
                        changed = true;
                        // Only the first accepting slot is used, so a utility item goes to slot 4
                        // and a trinket to slot 5.
                        break;
                    }
                }
            }
            // Changed runs once after all the moves.
            if (changed) Changed();
        }

        /// <summary>
        /// Uses the item in the typed slot bound to the first configured quick key pressed this
        /// frame.
        /// </summary>
        internal static void QuickKeys()
        {
            if (!Managed(Player.m_localPlayer.GetInventory()) || !Extra || DragItem() != null || Owner!.IsDead() || Owner.InCutscene() || Owner.IsTeleporting())
            {
                return;
            }
            for (int slot = 0; slot < QuickSlots.Length; slot++)
            {
                if (ShortcutDown(Plugin.Instance.Settings.QuickKeys[slot].Value))
                {
                    Vector2i position = Position(QuickSlots[slot]);
                    ItemDrop.ItemData? item = Inventory!.GetItemAt(position.x, position.y);
                    // An empty slot ends the search without checking later keys.
                    if (item == null) break;
                    UseSlotItem(item);
                    return;
                }
            }
        }

        /// <summary>
        /// True when the main key went down this frame and every modifier is held; other keys held
        /// at the same time are not checked.
        /// </summary>
        private static bool ShortcutDown(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Private Humanoid.SetUseHandVisual, called to show the consumed item in hand.
        /// </summary>
        private static readonly MethodInfo HandVisual = AccessTools.Method(typeof(Humanoid), "SetUseHandVisual");
        /// <summary>
        /// Accessor for Character's private m_zanim animator, used to trigger the eat animation.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation?> EatAnim = AccessTools.FieldRefAccess<Character, ZSyncAnimation?>("m_zanim");

        /// <summary>
        /// Consumes a consumable item and plays the consume effect, the eat trigger and the hand
        /// visual. Items of other types, such as ammo, return with nothing done, and so does a
        /// failed ConsumeItem.
        /// </summary>
        private static void UseSlotItem(ItemDrop.ItemData item)
        {
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                return;
            }
            // Effects play only once ConsumeItem reports success.
            if (!Owner!.ConsumeItem(Inventory!, item, true))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            Owner.m_consumeItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, Owner.GetZDOID());
            EatAnim(Owner)!.SetTrigger("eat");
            if (ObjectDB.instance.TryGetItemPrefab(item.m_shared, out GameObject? itemPrefab))
            {
                // Passes the item's prefab and its eat time to SetUseHandVisual.
                HandVisual.Invoke(Owner, new object[] { itemPrefab, item.m_shared.m_foodEatAnimTime });
            }
        }

        /// <summary>
        /// When the configured shortcut is pressed, sends carried items to nearby containers that
        /// already hold an item of the same name, nearest first, through each container's StackAll.
        /// </summary>
        internal static void QuickStore()
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting())
            {
                return;
            }
            if (plugin.InventoryConflict || !plugin.Settings.QuickStore.Value)
            {
                return;
            }
            if (!ShortcutDown(plugin.Settings.QuickStoreKey.Value))
            {
                return;
            }
            if (DragItem() != null)
            {
                return;
            }
            // The range is clamped to 5..50 and compared with the squared distance: 10 m gives a
            // limit of 100.
            float range = Mathf.Clamp(plugin.Settings.QuickStoreRange.Value, 5f, 50f);
            System.Collections.Generic.List<ItemDrop.ItemData> carried = player.GetInventory().GetAllItems();
            var chests = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Container, float>>();
            bool matches = false;
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container == null || container.GetInventory() == null)
                {
                    continue;
                }
                ZNetView worldObject = container.GetComponent<ZNetView>();
                if (worldObject == null || !worldObject.IsValid())
                {
                    continue;
                }
                float distance = (container.transform.position - player.transform.position).sqrMagnitude;
                if (distance > range * range)
                {
                    continue;
                }
                // A container with a match but no room only sets matches, which chooses the
                // message shown when no container qualifies.
                if (HasMatch(container.GetInventory(), carried, player))
                {
                    matches = true;
                    if (HasRoom(container.GetInventory(), carried, player))
                    {
                        chests.Add(new System.Collections.Generic.KeyValuePair<Container, float>(container, distance));
                    }
                }
            }
            if (chests.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, matches
                    ? "Baús próximos sem espaço para estes itens."
                    : "Nenhum baú próximo com itens iguais para guardar.");
            }
            else
            {
                // Sorted ascending by squared distance, so the closest containers are stacked into
                // first.
                chests.Sort((a, b) => a.Value.CompareTo(b.Value));
                foreach (var chest in chests) chest.Key.StackAll();
            }
        }

        /// <summary>
        /// True when any unequipped carried item shares its name with something in the chest.
        /// </summary>
        private static bool HasMatch(Inventory chest, System.Collections.Generic.List<ItemDrop.ItemData> carried, Player player)
        {
            foreach (ItemDrop.ItemData item in carried)
            {
                if (!player.IsItemEquiped(item) && chest.ContainsItemByName(item.m_shared.m_name)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when some unequipped carried item with a name match has a non-full stack of the
        /// same name, quality and world level in the chest, or when the chest has any empty slot.
        /// </summary>
        private static bool HasRoom(Inventory chest, System.Collections.Generic.List<ItemDrop.ItemData> carried, Player player)
        {
            foreach (ItemDrop.ItemData item in carried)
            {
                if (player.IsItemEquiped(item) || !chest.ContainsItemByName(item.m_shared.m_name)) continue;
                foreach (ItemDrop.ItemData stack in chest.GetAllItems())
                {
                    if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize)
                    {
                        return true;
                    }
                }
                // HaveSpacePatch leaves this result as is for containers, because they are not the
                // attached inventory.
                if (chest.HaveEmptySlot()) return true;
            }
            return false;
        }

        /// <summary>
        /// Items merge only when name, quality and world level all match, the same key Organize
        /// builds as "name|quality|worldLevel".
        /// </summary>
        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
        }

        /// <summary>
        /// True for items that some typed slot in 6..14 accepts.
        /// </summary>
        private static bool FitsDedicated(ItemDrop.ItemData item)
        {
            for (int slot = 6; slot < 15; slot++) if (Accepts(slot, item)) return true;
            return false;
        }

        /// <summary>
        /// With extra slots on, grid items that fit slots 6..14 first top up or fill those slots,
        /// and duplicate stacks in those slots are combined. Unequipped grid items in rows 1 and
        /// below are then combined per name, quality and world level and packed row by row from
        /// (0,1). Row 0 and equipped items stay put. It returns false with an empty reason when
        /// disabled or unmanaged.
        /// </summary>
        internal static bool Organize(out string reason)
        {
            reason = "";
            Player player = Player.m_localPlayer;
            if (player == null || !Managed(player.GetInventory()))
            {
                return false;
            }
            if (Plugin.Instance.InventoryConflict || !Plugin.Instance.Settings.OrganizeInventory.Value)
            {
                return false;
            }
            if (DragItem() != null)
            {
                reason = "Solte o item do cursor antes de organizar.";
                return false;
            }
            // Row-major order makes merging and packing follow the inventory's visual order.
            ItemDrop.ItemData[] ordered = Inventory!.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray();
            var regular = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var dedicated = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in ordered)
            {
                // regular gets every item in the typed rows, equipment slots included; dedicated
                // gets unequipped items from grid rows 1 to Rows-1.
                if (Extra && item.m_gridPos.y >= Rows) regular.Add(item);
                else if (item.m_gridPos.y >= 1 && item.m_gridPos.y < Rows && !item.m_equipped) dedicated.Add(item);
            }
            if (Extra)
            {
                // Iterates a copy because items leave dedicated inside the loop.
                foreach (ItemDrop.ItemData item in dedicated.ToArray())
                {
                    if (!FitsDedicated(item))
                    {
                        continue;
                    }
                    foreach (ItemDrop.ItemData target in regular)
                    {
                        // Only stacks in slots 6..14 are topped up: 30 arrows into a slot stack of
                        // 90 with cap 100 moves 10 and leaves 20.
                        if (Slot(target.m_gridPos) >= 6 && SameStack(target, item))
                        {
                            int space = target.m_shared.m_maxStackSize - target.m_stack;
                            if (space > 0)
                            {
                                int moved = Math.Min(space, item.m_stack);
                                target.m_stack += moved;
                                item.m_stack -= moved;
                                if (item.m_stack <= 0) break;
                            }
                        }
                    }
                    // A fully absorbed item is removed from the inventory and from later grouping.
                    if (item.m_stack <= 0)
                    {
                        Inventory.RemoveItem(item);
                        dedicated.Remove(item);
                        continue;
                    }
                    // The remainder goes to the first empty typed slot that accepts it and joins
                    // regular, so later items can top it up; if no slot is free it stays in
                    // dedicated.
                    for (int slot = 6; slot < 15; slot++)
                    {
                        Vector2i position = Position(slot);
                        if (Inventory.GetItemAt(position.x, position.y) == null && Accepts(slot, item))
                        {
                            item.m_gridPos = position;
                            regular.Add(item);
                            dedicated.Remove(item);
                            break;
                        }
                    }
                }
                var visible = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ItemDrop.ItemData>>();
                var visibleOrder = new System.Collections.Generic.List<string>();
                foreach (ItemDrop.ItemData item in regular)
                {
                    if (Slot(item.m_gridPos) < 6) continue;
                    string key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel;
                    if (!visible.TryGetValue(key, out var list)) { list = new System.Collections.Generic.List<ItemDrop.ItemData>(); visible[key] = list; visibleOrder.Add(key); }
                    list.Add(item);
                }
                foreach (string key in visibleOrder)
                {
                    var list = visible[key];
                    if (list.Count < 2) continue;
                    // Refills each group's stacks in order up to cap and removes the leftovers: 60
                    // and 70 with cap 100 become 100 and 30, while 30 and 20 with cap 50 become 50
                    // and a removed stack.
                    int cap = list[0].m_shared.m_maxStackSize, total = list.Sum(i => i.m_stack);
                    foreach (ItemDrop.ItemData item in list)
                    {
                        int stack = Math.Min(cap, total); total -= stack;
                        if (stack <= 0) { Inventory.RemoveItem(item); regular.Remove(item); }
                        else item.m_stack = stack;
                    }
                }
            }
            // Same consolidation for the items left on the grid, with groups kept in first-seen
            // order.
            var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ItemDrop.ItemData>>();
            var groupOrder = new System.Collections.Generic.List<string>();
            foreach (ItemDrop.ItemData item in dedicated)
            {
                string key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel;
                if (!groups.TryGetValue(key, out var list)) { list = new System.Collections.Generic.List<ItemDrop.ItemData>(); groups[key] = list; groupOrder.Add(key); }
                list.Add(item);
            }
            var merged = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (string key in groupOrder)
            {
                var list = groups[key]; int cap = list[0].m_shared.m_maxStackSize, total = list.Sum(i => i.m_stack);
                foreach (ItemDrop.ItemData item in list)
                {
                    int stack = Math.Min(cap, total); total -= stack;
                    if (stack <= 0) Inventory.RemoveItem(item); else { item.m_stack = stack; merged.Add(item); }
                }
            }
            // Cells of every item not being repacked are reserved first: row 0, equipped items and
            // the typed rows.
            var occupied = new System.Collections.Generic.HashSet<ItemDrop.ItemData>(merged);
            var used = new System.Collections.Generic.HashSet<int>();
            foreach (ItemDrop.ItemData item in Inventory.GetAllItems()) if (!occupied.Contains(item)) used.Add(item.m_gridPos.y * 8 + item.m_gridPos.x);
            // The cursor walks row-major from (0,1) and skips reserved cells. Each merged item
            // came from a cell in rows 1..Rows-1 that no reserved item holds, so packing stays
            // inside those rows.
            int x = 0, y = 1;
            foreach (ItemDrop.ItemData item in merged)
            {
                while (used.Contains(y * 8 + x)) { x = (x + 1) % 8; if (x == 0) y++; }
                item.m_gridPos = new Vector2i(x, y); used.Add(y * 8 + x); x = (x + 1) % 8; if (x == 0) y++;
            }
            // Persist tags the items moved into typed slots.
            Persist(); Changed(); return true;
        }
    }

    /// <summary>
    /// Sets Loading around Player.Load, so Managed is false while items are restored, then attaches
    /// once loading has finished.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class LoadInventoryPatch
    {
        private static void Prefix() => InventoryFeatures.Loading = true;
        private static void Postfix(Player __instance) { InventoryFeatures.Loading = false; InventoryFeatures.Attach(__instance); }
        /// <summary>
        /// Harmony runs the finalizer even when Load throws, so Loading cannot stay true after an
        /// error.
        /// </summary>
        private static void Finalizer() => InventoryFeatures.Loading = false;
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SpawnInventoryPatch
    {
        /// <summary>
        /// Acts for the local player only. It skips the Valkyrie arrival when SkipIntro is on and
        /// IntroConflict is false, and attaches if this player is not attached yet.
        /// </summary>
        private static void Prefix(Player __instance, ref bool spawnValkyrie)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            if (Plugin.Instance.Settings.SkipIntro.Value && !Plugin.Instance.IntroConflict)
            {
                spawnValkyrie = false;
            }
            if (InventoryFeatures.Owner != __instance)
            {
                InventoryFeatures.Attach(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class NativeResizePatch
    {
        /// <summary>
        /// Replaces the game's resize for the attached inventory. It records the requested rows,
        /// clamped to 4..9, as the "invrows" value that NativeRows reads, then resizes through
        /// TryResize so the typed slots and the saved layout stay consistent. Returning false skips
        /// the original.
        /// </summary>
        private static bool Prefix(Player __instance, int rows)
        {
            if (!InventoryFeatures.Managed(__instance.GetInventory()))
            {
                return true;
            }
            __instance.AddUniqueKeyValue("invrows", Mathf.Clamp(rows, 4, 9).ToString());
            var settings = Plugin.Instance.Settings;
            if (!InventoryFeatures.TryResize(settings.ExpandInventory.Value ? Math.Max(settings.Rows.Value, InventoryFeatures.NativeRows(__instance)) : InventoryFeatures.NativeRows(__instance), settings.ExtraSlots.Value, out string reason)) InventoryFeatures.Notice = reason;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    internal static class FindSpacePatch
    {
        /// <summary>
        /// Limits empty-cell searches to the regular rows, top down or bottom up per topFirst, so
        /// new items never land in typed slots; (-1,-1) reports a full grid.
        /// </summary>
        private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            if (!InventoryFeatures.Managed(__instance))
            {
                return true;
            }
            for (int i = 0; i < InventoryFeatures.Rows; i++)
            {
                int y = topFirst ? i : InventoryFeatures.Rows - i - 1;
                for (int x = 0; x < 8; x++)
                {
                    if (__instance.GetItemAt(x, y) == null)
                    {
                        __result = new Vector2i(x, y);
                        return false;
                    }
                }
            }
            __result = new Vector2i(-1, -1);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class EmptySpacePatch
    {
        /// <summary>
        /// Free-slot counts for the attached inventory cover only the regular rows.
        /// </summary>
        private static void Postfix(Inventory __instance, ref int __result)
        {
            if (InventoryFeatures.Managed(__instance))
            {
                __result = InventoryFeatures.EmptyRegular();
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    internal static class HaveSpacePatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            if (InventoryFeatures.Managed(__instance))
            {
                __result = InventoryFeatures.EmptyRegular() > 0;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class CanAddPatch
    {
        // Recomputes capacity for the attached inventory as empty regular cells times the max
        // stack, plus free room in every matching stack anywhere, typed slots included. With 2
        // empty cells, max 50 and a stack of 40, that gives 110. A stack of 0 or less checks the
        // item's own stack size.
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!InventoryFeatures.Managed(__instance))
            {
                return;
            }
            int amount = InventoryFeatures.EmptyRegular() * item.m_shared.m_maxStackSize;
            foreach (ItemDrop.ItemData existing in __instance.GetAllItems())
            {
                if (existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality && existing.m_worldLevel == item.m_worldLevel)
                {
                    amount += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
                }
            }
            __result = amount >= (stack <= 0 ? item.m_stack : stack);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class TypedAddPatch
    {
        // Refuses AddItem at explicit coordinates when Valid rejects them, unless the caller skips
        // position checks; otherwise the original runs.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool skipValidPositionCheck, ref bool __result)
        {
            if (skipValidPositionCheck || InventoryFeatures.Valid(__instance, item, new Vector2i(x, y)))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }
}
