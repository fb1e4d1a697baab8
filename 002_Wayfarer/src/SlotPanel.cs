/*
 * Builds a wooden panel beside the player inventory and moves the grid elements from rows at or
 * beyond InventoryFeatures.Rows into fixed cells on it, with titles, faint placeholder icons,
 * shortcut labels and tooltips for empty slots. Layout runs after a grid redraw: it creates the
 * panel through Ensure, moves up to fifteen slot elements onto it and records each element's
 * original rect once, so Restore can put it back into the grid root. Tick, when called, places and
 * scales the panel next to the player area, or below it when space is short. Dispose returns moved
 * elements to the grid and destroys the panel, and Ensure calls it whenever the source grid
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Wayfarer
{
    /// <summary>
    /// Moves the extra equipment, food, potion and ammo slots out of the player grid into a
    /// wooden panel placed beside the player's inventory.
    /// </summary>
    internal sealed class SlotPanel : IDisposable
    {
        /// <summary>
        /// Unscaled panel size; Tick divides the free space by these values to get the panel scale.
        /// </summary>
        private const float PanelWidth = 250f;
        private const float PanelHeight = 546f;
        /// <summary>
        /// Cell is the target on-panel size of a slot; Pitch is the default centre-to-centre
        /// spacing, replaced in Ensure when the element prefab has a usable width.
        /// </summary>
        private const float Cell = 64f;
        private const float Pitch = 68f;

        private readonly Plugin plugin;
        private GameObject panel;
        private InventoryGrid grid;
        /// <summary>
        /// Indexed by slot number 0 to 14, like icons and positions; an entry stays null when its
        /// slot got no label or no icon.
        /// </summary>
        private readonly Text[] labels = new Text[15];
        private readonly Image[] icons = new Image[15];
        /// <summary>
        /// Scale applied to each moved element so that its native width renders as Cell units.
        /// </summary>
        private float cellScale;
        /// <summary>
        /// Top-left offset of each slot's cell inside the panel, with y counted downward from the
        /// panel top; Layout negates y when placing.
        /// </summary>
        private readonly Vector2[] positions = new Vector2[15];
        /// <summary>
        /// Rect settings an element had in the grid before its first move to the panel, used by
        /// Restore.
        /// </summary>
        private sealed class NativeRect
        {
            internal Vector2 Min, Max, Pivot, Position;
            internal Vector3 Scale;
        }
        /// <summary>
        /// Weak keys don't keep elements alive; Layout fills an entry only on the first move, so
        /// later moves never overwrite the grid values with panel values.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<InventoryElement, NativeRect> nativeRects =
            new System.Runtime.CompilerServices.ConditionalWeakTable<InventoryElement, NativeRect>();
        /// <summary>
        /// Reused buffer for GetWorldCorners in Bounds.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        internal SlotPanel(Plugin plugin) => this.plugin = plugin;

        /// <summary>
        /// Returns early while a panel exists for the same grid; otherwise it tears down the old
        /// panel and rebuilds. Without an InventoryGui instance, grid is set but panel stays null,
        /// so the next call tries again.
        /// </summary>
        private void Ensure(InventoryGrid source)
        {
            if (panel != null && grid == source) return;
            Dispose();
            grid = source;
            if (InventoryGui.instance == null) return;
            RectTransform player = InventoryGui.instance.m_player;
            panel = GUIManager.Instance.CreateWoodpanel(player.parent, Widgets.TopLeft,
                Widgets.TopLeft, Vector2.zero, PanelWidth, PanelHeight, false);
            panel.name = "Wayfarer.Equipment";
            // Placing the panel right after the player panel in sibling order draws it above that
            // panel.
            panel.transform.SetSiblingIndex(player.GetSiblingIndex() + 1);
            Title("EQUIPAMENTOS", 8f); Title("COMIDAS", 178f); Title("POÇÕES", 294f);
            Title("MUNIÇÕES", 406f);
            float pitch = Pitch;
            // Fallback when the prefab has no width: scale by the grid spacing and keep the
            // default pitch.
            cellScale = Cell / source.m_elementSpace;
            if (source.m_elementPrefab != null)
            {
                RectTransform prefabRect = source.m_elementPrefab.GetComponent<RectTransform>();
                if (prefabRect != null && prefabRect.rect.width > 0f)
                {
                    cellScale = Cell / prefabRect.rect.width;
                    // Pitch follows the scaled grid spacing, clamped to 64–72; e.g. prefab width
                    // 70 and spacing 74 give scale 64/70 ≈ 0.914 and pitch ≈ 67.7.
                    pitch = Mathf.Clamp(cellScale * source.m_elementSpace, Cell, Cell + 8f);
                }
            }
            // Centres a three-column block; with pitch 68 the block is 2·68+64 = 200 wide, so left
            // = (250−200)/2 = 25.
            float left = (PanelWidth - (2f * pitch + Cell)) / 2f;
            // Slots 0–5 fill two rows of three; e.g. slot 4 is column 1, row 1, at (left + pitch,
            // 42 + pitch).
            for (int i = 0; i < 6; i++) positions[i] = new Vector2(left + i % 3 * pitch, 42f + i / 3 * pitch);
            for (int i = 0; i < 3; i++)
            {
                // Slots 12–14 go in the food row, 6–8 in the potion row, and the slots at
                // QuickSlots indices 3–5 in the ammo row.
                positions[12 + i] = new Vector2(left + i * pitch, 210f);
                positions[6 + i] = new Vector2(left + i * pitch, 324f);
                positions[InventoryFeatures.QuickSlots[3 + i]] = new Vector2(left + i * pitch, 436f);
            }
            Widgets.Text(panel.transform, "Botão direito: equipar / usar", 12f, 518f, 226f, 22f, 14)
                .alignment = TextAnchor.MiddleCenter;
            InventoryElement iconSource = source.m_elementPrefab != null ? source.m_elementPrefab.GetComponent<InventoryElement>() : null;
            Sprite foodIcon = iconSource != null && iconSource.m_food != null ? iconSource.m_food.sprite : null;
            // A slot without an icon (slots 0–4, or any whose sprite failed to load) gets its name
            // as a centred text placeholder; otherwise a faint 40×40 icon is centred in the
            // 64-unit cell, and slots 6 and up also get a shortcut label beneath it.
            for (int slot = 0; slot < labels.Length; slot++)
            {
                Sprite icon = slot >= 5 ? IconSprite(slot, foodIcon) : null;
                if (icon == null)
                {
                    labels[slot] = Widgets.Text(panel.transform, InventoryFeatures.Names[slot],
                        positions[slot].x, positions[slot].y + 23f, Cell, 38f, 12);
                    labels[slot].alignment = TextAnchor.MiddleCenter;
                    continue;
                }
                Image image = Widgets.Rect("Icon", panel.transform,
                    positions[slot].x + 12f, positions[slot].y + 12f, 40f, 40f).gameObject.AddComponent<Image>();
                // Turning raycastTarget off keeps the placeholder from taking pointer events meant
                // for the slot element under it.
                image.sprite = icon; image.preserveAspect = true; image.raycastTarget = false;
                image.color = new Color(1f, 1f, 1f, 0.25f); icons[slot] = image;
                if (slot >= 6)
                {
                    labels[slot] = Widgets.Text(panel.transform, ShortcutText(slot),
                        positions[slot].x, positions[slot].y + Cell, Cell, 16f, 12);
                    labels[slot].alignment = TextAnchor.MiddleCenter;
                }
            }
        }

        /// <summary>
        /// Gives the configured main key for the slot's position in QuickSlots, or an empty string
        /// when the slot isn't listed there; Keypad keys are shortened, e.g. Keypad1 becomes Num1.
        /// </summary>
        private string ShortcutText(int slot)
        {
            int quick = Array.IndexOf(InventoryFeatures.QuickSlots, slot);
            if (quick < 0) return "";
            // QuickKeys is indexed in parallel with QuickSlots.
            string key = plugin.Settings.QuickKeys[quick].Value.MainKey.ToString();
            return key.StartsWith("Keypad") ? "Num" + key.Substring(6) : key;
        }

        /// <summary>
        /// Shared by all instances; a failed load is cached as null, so a missing resource isn't
        /// searched again and its slot stays on text.
        /// </summary>
        private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();
        private static Sprite IconSprite(int slot, Sprite foodIcon)
        {
            // Slots 12 and up reuse the food sprite from the grid's element prefab; of the slots
            // from 5 passed in here, 5 gets the accessory image, 6–8 potion and 9–11 ammo.
            if (slot >= 12) return foodIcon;
            string name = slot == 5 ? "slot-accessory.png" :
                slot < 9 ? "slot-potion.png" : "slot-ammo.png";
            if (IconCache.TryGetValue(name, out Sprite cached)) return cached;
            Sprite sprite = LoadEmbeddedIcon(name);
            IconCache[name] = sprite;
            return sprite;
        }

        /// <summary>Loads an image embedded in this assembly; a missing or unreadable
        /// resource leaves its slot in text fallback.</summary>
        private static Sprite LoadEmbeddedIcon(string name)
        {
            try
            {
                Assembly assembly = typeof(SlotPanel).Assembly;
                // Matched by suffix because manifest resource names carry a namespace and folder
                // prefix.
                string resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
                if (resource == null) return null;
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so the loop runs until the
                    // buffer is full or the stream ends.
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    // LoadImage resizes this 2×2 texture to the decoded image's size.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data))
                    {
                        // A texture that failed to decode is destroyed rather than left allocated.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                    // unit.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = name;
                    return sprite;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only managed inventories are touched. Elements with Position.y below Rows stay in the
        /// grid, and are returned there if they had been moved. Deeper rows are shown on the panel
        /// only when Extra is on, the panel exists and their slot maps to 0–14; otherwise they are
        /// hidden.
        /// </summary>
        internal void Layout(InventoryGrid source, List<InventoryElement> elements)
        {
            if (!InventoryFeatures.Managed(source.GetInventory())) return;
            bool extra = InventoryFeatures.Extra;
            if (extra) Ensure(source);
            // With Extra off, the panel is hidden but kept, and every element below Rows is
            // hidden.
            if (!extra && panel != null) panel.SetActive(false);
            int rows = InventoryFeatures.Rows;
            foreach (InventoryElement element in elements)
            {
                int slot = InventoryFeatures.Slot(element.Position);
                if (element.Position.y < rows)
                {
                    // An element moved earlier that now falls inside the visible rows, e.g. after
                    // Rows grows, goes back to the grid root.
                    if (element.transform.parent != source.m_gridRoot) Restore(element);
                    element.gameObject.SetActive(true);
                    continue;
                }
                bool show = extra && panel != null && slot >= 0 && slot < 15;
                element.gameObject.SetActive(show);
                if (!show) continue;
                RectTransform rect = (RectTransform)element.transform;
                // Captures the grid rect only on the first move; the lambda isn't run when an
                // entry already exists.
                nativeRects.GetValue(element, e => new NativeRect
                {
                    Min = rect.anchorMin, Max = rect.anchorMax, Pivot = rect.pivot,
                    Position = rect.anchoredPosition, Scale = rect.localScale
                });
                // worldPositionStays false keeps local values, so the assignments that follow are
                // in panel space.
                rect.SetParent(panel.transform, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = Widgets.TopLeft;
                // Panel y runs downward while the top-left anchored y runs upward, hence the
                // negation.
                rect.anchoredPosition = new Vector2(positions[slot].x, -positions[slot].y);
                rect.localScale = Vector3.one * cellScale;
                if (icons[slot] != null)
                {
                    // The placeholder icon shows only while the slot is empty.
                    icons[slot].gameObject.SetActive(!element.m_used);
                    // Moving the icon and then the label after the just-reparented element draws
                    // them on top of it.
                    icons[slot].transform.SetAsLastSibling();
                }
                if (labels[slot] != null)
                {
                    // Icon slots from 6 up keep their shortcut label even when filled, refreshed
                    // so that changed keys show; text-only labels hide once the slot holds an
                    // item.
                    bool shortcut = slot >= 6 && icons[slot] != null;
                    if (shortcut) labels[slot].text = ShortcutText(slot);
                    labels[slot].gameObject.SetActive(shortcut || !element.m_used);
                    labels[slot].transform.SetAsLastSibling();
                }
                if (!element.m_used)
                {
                    // Empty slots get a tooltip naming the slot: slots 0–5 explain dragging to
                    // equip, the others give their purpose and bound shortcut.
                    element.m_tooltip.m_topic = InventoryFeatures.Names[slot];
                    int quick = Array.IndexOf(InventoryFeatures.QuickSlots, slot);
                    string purpose = slot >= 12 ? "Alimentos." : slot < 9 ? "Poções e hidroméis." : "Flechas e munições.";
                    element.m_tooltip.m_text = slot < 6
                        ? "Arraste o equipamento correspondente para equipar. Arraste para o inventário para remover."
                        : purpose + " Atalho: " + plugin.Settings.QuickKeys[quick].Value;
                }
            }
            // Shrinks the grid root to the visible rows, e.g. 4 rows at spacing 70 give height
            // 280, so the moved rows leave no blank area.
            source.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                rows * source.m_elementSpace);
        }

        /// <summary>
        /// Shows the panel only while the inventory is visible, the plugin menu is closed, there is
        /// no conflict and a local player exists. It then puts the panel's top-left at the right
        /// edge of the player area (player panel, active armor and weight plates, and its Bkg
        /// child). All rects are in the parent's local space.
        /// </summary>
        internal void Tick()
        {
            if (panel == null) return;
            bool show = InventoryFeatures.Extra && !plugin.InventoryConflict && InventoryGui.IsVisible() &&
                !plugin.Menu.IsOpen && Player.m_localPlayer != null && grid != null;
            panel.SetActive(show);
            if (!show) return;
            RectTransform parent = (RectTransform)panel.transform.parent;
            InventoryGui gui = InventoryGui.instance;
            Rect bounds = Bounds(gui.m_player, parent);
            foreach (TMPro.TMP_Text text in new[] { gui.m_armor, gui.m_weight })
            {
                if (text == null || !text.gameObject.activeInHierarchy) continue;
                Rect r = Bounds(text.transform.parent as RectTransform, parent);
                // The armor and weight plates (their parent rects) extend the area right and
                // downward.
                bounds.xMax = Mathf.Max(bounds.xMax, r.xMax);
                bounds.yMin = Mathf.Min(bounds.yMin, r.yMin);
            }
            RectTransform plate = gui.m_player.Find("Bkg") as RectTransform;
            if (plate != null)
            {
                Rect r = Bounds(plate, parent);
                bounds.xMax = Mathf.Max(bounds.xMax, r.xMax);
                // The Bkg plate's top sets the panel's top edge.
                bounds.yMax = r.yMax;
            }
            float maxX = bounds.xMax, maxY = bounds.yMax;
            // Keeps an 8-unit margin from the parent's right edge and 12 units from an open
            // crafting panel.
            float rightLimit = parent.rect.xMax - 8f;
            if (gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy)
                rightLimit = Mathf.Min(rightLimit, Bounds(gui.m_crafting, parent).xMin - 12f);
            // The configured scale is reduced to fit the free width and height; e.g. 300 units
            // free to the right give 1.2 and 400 of height give 400/546 ≈ 0.73, so a setting of 1
            // yields 0.73.
            float scale = Mathf.Min(plugin.Settings.PanelScale.Value,
                Mathf.Min((rightLimit - maxX) / PanelWidth, (maxY - parent.rect.yMin - 8f) / PanelHeight));
            if (scale < 0.5f)
            {
                // Too little room beside the player panel: place the panel below it instead,
                // also clearing an open container.
                maxX = bounds.xMin; maxY = bounds.yMin - 12f;
                if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
                    maxY = Mathf.Min(maxY, Bounds(gui.m_container, parent).yMin - 12f);
                scale = Mathf.Min(plugin.Settings.PanelScale.Value,
                    Mathf.Min((parent.rect.xMax - maxX - 8f) / PanelWidth, (maxY - parent.rect.yMin - 8f) / PanelHeight));
            }
            // With no room at all, the panel is hidden instead of drawn at zero or negative scale.
            if (scale <= 0f) { panel.SetActive(false); return; }
            RectTransform rect = (RectTransform)panel.transform;
            rect.localScale = Vector3.one * scale;
            rect.anchorMin = rect.anchorMax = rect.pivot = Widgets.TopLeft;
            // anchoredPosition is measured from the parent's top-left corner, so the local point
            // is shifted by the parent's xMin and yMax.
            rect.anchoredPosition = new Vector2(maxX - parent.rect.xMin, maxY - parent.rect.yMax);
        }

        /// <summary>
        /// Maps the target's world corners 0 (bottom-left) and 2 (top-right) into parent space; a
        /// null target gives an empty rect at the origin.
        /// </summary>
        private Rect Bounds(RectTransform target, RectTransform parent)
        {
            if (target == null) return default;
            target.GetWorldCorners(corners);
            Vector3 a = parent.InverseTransformPoint(corners[0]);
            Vector3 b = parent.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        /// <summary>
        /// Moves every element still on the panel back to the grid root before destroying the
        /// panel, so the grid's elements aren't destroyed with it; grid must be set for Restore to
        /// have a target.
        /// </summary>
        public void Dispose()
        {
            if (panel != null && grid != null)
                foreach (InventoryElement element in panel.GetComponentsInChildren<InventoryElement>(true)) Restore(element);
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
            grid = null;
        }

        /// <summary>
        /// Reparents into the grid root, then restores anchors, pivot, position and scale if a
        /// native rect was recorded; an unrecorded element keeps its current values.
        /// </summary>
        private void Restore(InventoryElement element)
        {
            element.transform.SetParent(grid.m_gridRoot, false);
            if (!nativeRects.TryGetValue(element, out NativeRect nativeRect)) return;
            RectTransform rect = (RectTransform)element.transform;
            rect.anchorMin = nativeRect.Min;
            rect.anchorMax = nativeRect.Max;
            rect.pivot = nativeRect.Pivot;
            rect.anchoredPosition = nativeRect.Position;
            rect.localScale = nativeRect.Scale;
        }

        /// <summary>
        /// A heading centred across the panel at the given downward offset.
        /// </summary>
        private void Title(string title, float y)
        {
            Widgets.Text(panel.transform, title, 12f, y, 226f, 28f, 20).alignment = TextAnchor.MiddleCenter;
        }
    }
}
