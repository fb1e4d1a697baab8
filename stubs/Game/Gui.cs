// Stand-in for the game: the inventory screen (grids, elements, drag and drop), the HUD crosshair and the minimap with its pins.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using Jotunn.Managers;
using ItemData = ItemDrop.ItemData;

public class UITooltip : MonoBehaviour { public string m_topic = "", m_text = ""; }

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos; public bool m_used;
    public Image m_icon, m_food, m_equiped; public TMP_Text m_amount; public UITooltip m_tooltip;
    public Vector2i Position => m_pos;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab; public RectTransform m_gridRoot; public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemData, Vector2i, Modifier> m_onSelected;
    Inventory m_inventory; int m_width, m_height;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    readonly Vector3[] m_corners = new Vector3[4];
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemData dragItem) { m_inventory = inventory; UpdateGui(player, dragItem); }
    // Builds one element per cell when the size changes, then shows each cell's item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_width || h != m_height)
        {
            foreach (var e in m_elements) if (e) Destroy(e.gameObject);
            m_elements.Clear(); m_width = w; m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot); go.SetActive(true); go.name = $"Element {x},{y}";
                    var rect = (RectTransform)go.transform; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                    rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var element = go.GetComponent<InventoryElement>(); element.m_pos = new Vector2i(x, y); m_elements.Add(element);
                }
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
        }
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            if (e.m_icon) { e.m_icon.enabled = item != null; e.m_icon.sprite = item?.GetIcon(); e.m_icon.color = item == dragItem ? Color.gray : Color.white; }
            if (e.m_amount) e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (e.m_equiped) e.m_equiped.enabled = item != null && item.m_equipped;
            if (e.m_food) e.m_food.enabled = item != null && item.IsFood();
            if (e.m_tooltip) { e.m_tooltip.m_topic = item?.m_shared.m_name ?? ""; e.m_tooltip.m_text = item == null ? "" : $"{item.m_shared.m_itemType}, {item.GetWeight():0.#} kg"; }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public InventoryElement GetHoveredElement()
    {
        Vector3 p = ZInput.pointerPosition;
        foreach (var e in m_elements)
        {
            if (!e) continue;
            ((RectTransform)e.transform).GetWorldCorners(m_corners);
            if (p.x >= m_corners[0].x && p.x <= m_corners[2].x && p.y >= m_corners[0].y && p.y <= m_corners[2].y) return e;
        }
        return null;
    }
    // Left click selects (Shift splits, Ctrl moves to the other inventory); right click uses the item.
    void Update()
    {
        if (m_inventory == null || GUIManager.InputBlocked) return;
        bool left = Input.GetMouseButtonDown(0), right = Input.GetMouseButtonDown(1);
        if (!left && !right) return;
        var element = GetHoveredElement(); if (element == null) return;
        var item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        if (right) { if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(m_inventory, item, true); return; }
        Click(element.m_pos, Input.GetKey(KeyCode.LeftShift) ? Modifier.Split : Input.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select);
    }
    public void Click(Vector2i pos, Modifier mod = Modifier.Select) => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos, mod);
    // Puts the dragged amount at pos: onto an empty cell or a matching stack, or swaps with a different item when the whole stack is dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        bool swap = at != null && (at.m_shared.m_name != item.m_shared.m_name || item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality || item.m_shared.m_maxStackSize == 1) && amount == item.m_stack;
        if (!swap) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        Vector2i old = item.m_gridPos;
        fromInventory.RemoveItem(item); m_inventory.RemoveItem(at);
        if (fromInventory.AddItem(at, at.m_stack, old.x, old.y, false))
        {
            if (m_inventory.AddItem(item, item.m_stack, pos.x, pos.y, false)) return true;
            fromInventory.RemoveItem(at);
        }
        fromInventory.AddItem(item, item.m_stack, old.x, old.y, true); m_inventory.AddItem(at, at.m_stack, pos.x, pos.y, true);
        return false;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot; public RectTransform m_player, m_container, m_crafting;
    public TMP_Text m_weight, m_armor; public InventoryGrid m_playerGrid, m_containerGrid; public Button m_takeAllButton;
    private Container m_currentContainer; private Inventory m_dragInventory; private GameObject m_dragGo; private ItemData m_dragItem; private int m_dragAmount = 1;
    void Awake() => instance = this;
    void Start() { if (m_takeAllButton) m_takeAllButton.onClick.AddListener(OnTakeAll); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.activeSelf;
    void Hook() { if (m_playerGrid) m_playerGrid.m_onSelected = OnSelectedItem; if (m_containerGrid) m_containerGrid.m_onSelected = OnSelectedItem; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Hook(); m_currentContainer = container; m_inventoryRoot.SetActive(true);
        if (m_container) m_container.gameObject.SetActive(container);
        UpdateGrids(); Debug.Log("Inventory opened" + (container ? " with " + container.m_name : ""));
    }
    public void Hide()
    {
        if (!IsVisible()) return;
        SetupDragItem(null, null, 1); m_currentContainer = null; m_inventoryRoot.SetActive(false); Debug.Log("Inventory closed");
    }
    void Update()
    {
        if (!GUIManager.InputBlocked && Player.m_localPlayer && Input.GetKeyDown(KeyCode.Tab)) { if (IsVisible()) Hide(); else Show(null); }
        else if (IsVisible() && Input.GetKeyDown(KeyCode.Escape)) Hide();
        if (IsVisible()) UpdateGrids();
    }
    void UpdateGrids()
    {
        var player = Player.m_localPlayer; if (!player) return;
        if (m_currentContainer == null && m_container && m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer && m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        var inv = player.GetInventory(); float armor = 0f;
        foreach (var i in inv.GetAllItems()) if (i.m_equipped) armor += i.m_shared.m_armor;
        if (m_weight) m_weight.text = Mathf.CeilToInt(inv.GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        if (m_armor) m_armor.text = Mathf.RoundToInt(armor).ToString();
    }
    void SetupDragItem(ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        // The drag object stays empty, with no icon or amount; the game's inventory screen shows
        // the carried item and its count under the pointer.
        if (item != null) { m_dragGo = new GameObject("DragItem", typeof(RectTransform)); m_dragGo.transform.SetParent(transform, false); }
    }
    // A click picks an item up (half with Split), drops the carried one on the cell, or moves it straight to the other inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting()) return;
        if (m_dragGo)
        {
            var dragged = m_dragItem; var from = m_dragInventory; var to = grid.GetInventory();
            if (!from.ContainsItem(dragged) || from == to && pos == dragged.m_gridPos) { SetupDragItem(null, null, 1); return; }
            if (!grid.DropItem(from, dragged, m_dragAmount, pos)) return;
            if (from == player.GetInventory() && to != from) player.UnequipItem(dragged);
            SetupDragItem(null, null, 1); return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var own = player.GetInventory(); var from = grid.GetInventory();
            var to = from == own ? (m_currentContainer ? m_currentContainer.GetInventory() : null) : own;
            if (to == null) return;
            if (from == own) player.UnequipItem(item);
            if (to.MoveItemToThis(from, item)) Debug.Log($"Moved {item.m_shared.m_name} to {to.GetName()}");
            return;
        }
        SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAll()
    {
        var player = Player.m_localPlayer; if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1); m_currentContainer.TakeAll(player);
    }
    private bool CanRepair(ItemData item)
    {
        var player = Player.m_localPlayer; var station = player ? player.GetCurrentCraftingStation() : null;
        return station && item.m_shared.m_canBeRepaired && (item.m_shared.m_repairStation.Length == 0 || item.m_shared.m_repairStation == station.m_name);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        if (m_player) m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, rows * m_playerGrid.m_elementSpace + 30f);
        Debug.Log($"Inventory screen sized for {rows} rows");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject; public TMP_Text m_hoverName; public Image m_crosshair; public bool m_userHidden;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() => instance && instance.m_userHidden;
    void Update() { if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0f); }
    // Rebuilt each frame: the name and hint of whatever the crosshair points at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // The bowDrawPercentage argument is ignored, so this HUD shows no bow draw; the game's HUD
        // shows the draw on a separate bow crosshair.
        var hover = player.GetHoverObject(); var hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        if (m_hoverName) m_hoverName.text = hoverable ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
        if (m_crosshair) m_crosshair.color = hoverable ? Color.yellow : Color.white;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; public long m_ownerID; public PlatformUserID m_author; }
    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot; public RawImage m_mapImageLarge; public MapMode m_mode;
    public Vector3 m_mapCenter; public float m_largeZoom = 1f;
    private List<PinData> m_pins = new List<PinData>();
    readonly Vector3[] m_corners = new Vector3[4];
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large);
    }
    void Update()
    {
        if (GUIManager.InputBlocked || !Player.m_localPlayer) return;
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && Input.GetMouseButtonDown(0)) OnMapLeftClick();
    }
    // A click on the large map toggles the check mark of a pin under the pointer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        Vector3 at = ScreenToWorldPoint(ZInput.pointerPosition);
        foreach (var pin in m_pins)
            if (new Vector2(pin.m_pos.x - at.x, pin.m_pos.z - at.z).magnitude < 5f * m_largeZoom) { pin.m_checked = !pin.m_checked; Debug.Log($"Pin {pin.m_name} {(pin.m_checked ? "checked" : "unchecked")}"); return; }
    }
    // The large map shows m_largeZoom world units per screen unit around m_mapCenter, at the middle of the map image.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        m_mapImageLarge.rectTransform.GetWorldCorners(m_corners);
        Vector3 mid = (m_corners[0] + m_corners[2]) * 0.5f;
        return new Vector3(m_mapCenter.x + (mousePos.x - mid.x) * m_largeZoom, 0f, m_mapCenter.z + (mousePos.y - mid.y) * m_largeZoom);
    }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin); Debug.Log($"Map pin {type} \"{name}\" at {pos}"); return pin;
    }
    public void RemovePin(PinData pin) { if (m_pins.Remove(pin)) Debug.Log($"Map pin {pin.m_type} \"{pin.m_name}\" removed"); }
    public List<PinData> GetPins() => m_pins;
}
