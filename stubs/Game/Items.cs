// Stand-in for the game: items, the inventory grid, containers, the item database, creature drops and ragdolls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using ItemData = ItemDrop.ItemData;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AmmoNonEquipable, Trinket }
        public class SharedData
        {
            public string m_name = ""; public ItemType m_itemType = ItemType.Misc; public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1f, m_food, m_foodStamina, m_foodEitr, m_foodBurnTime = 1800f, m_foodEatAnimTime = 1f, m_armor, m_equipDuration, m_carryBonus;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public bool m_useDurability, m_canBeRepaired = true; public string m_repairStation = "";
            public Skills.SkillType m_skillType = Skills.SkillType.None; public Sprite[] m_icons = new Sprite[0];
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel; public float m_durability = 100f; public bool m_equipped; public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>(); public GameObject m_dropPrefab;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Tool or ItemType.Torch;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Trinket or ItemType.Ammo;
        public bool IsFood() => m_shared.m_food > 0f || m_shared.m_foodStamina > 0f || m_shared.m_foodEitr > 0f;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
    public bool TryGetItemPrefab(ItemData.SharedData shared, out GameObject prefab)
    {
        prefab = m_items.FirstOrDefault(i => i && i.GetComponent<ItemDrop>() is ItemDrop d && d.m_itemData.m_shared.m_name == shared.m_name);
        return prefab != null;
    }
}

// A width x height grid of item stacks. Automatic adds go through CanAddItem and FindEmptySlot; placing at a cell goes through AddItem(item, amount, x, y, ...).
public class Inventory
{
    readonly string m_name; int m_width, m_height; float m_totalWeight;
    readonly List<ItemData> m_inventory = new List<ItemData>();
    public Action m_onChanged;
    /// <summary>
    /// This stub drops the bkg sprite argument, while the game's inventory keeps it as the grid's
    /// background image.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public int CountItems(string name, int quality = -1) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    bool InGrid(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;
    static bool Stacks(ItemData a, ItemData b) => a.m_shared.m_maxStackSize > 1 && a.IsSameType(b);
    static bool TopFirst(ItemData item) => item.IsEquipable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(i => InGrid(i.m_gridPos));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count(i => InGrid(i.m_gridPos)) < m_width * m_height;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = m_inventory.Where(i => i != item && Stacks(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }
    // Tops up matching stacks first, then puts the rest in the first empty slot.
    public bool AddItem(ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var s in m_inventory.Where(i => i != item && Stacks(i, item)).ToList())
        {
            int n = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            if (n > 0) { s.m_stack += n; left -= n; }
            if (left == 0) break;
        }
        if (left > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0) { Changed(); return false; }
            var placed = left == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = left; placed.m_gridPos = pos; m_inventory.Add(placed);
        }
        Changed(); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item, Vector2i pos)
    {
        if (!InGrid(pos)) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at == item || !Stacks(at, item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else { item.m_gridPos = pos; m_inventory.Add(item); }
        Changed(); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || !skipValidPositionCheck && !InGrid(new Vector2i(x, y))) return false;
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at == item || !Stacks(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            var placed = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = amount; placed.m_gridPos = new Vector2i(x, y); m_inventory.Add(placed);
        }
        Changed(); return true;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item); return true;
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack && GetItemAt(x, y) == null)
        {
            Vector2i old = item.m_gridPos; fromInventory.m_inventory.Remove(item);
            if (AddItem(item, amount, x, y, false)) { if (fromInventory != this) fromInventory.Changed(); return true; }
            item.m_gridPos = old; fromInventory.m_inventory.Add(item); return false;
        }
        if (!AddItem(item, amount, x, y, false)) return false;
        fromInventory.RemoveItem(item, amount); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
            if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed(); fromInventory.Changed();
    }
    // Puts into this inventory every stack of the other one whose name is already here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int before = CountItems(null);
        foreach (var item in fromInventory.GetAllItems().ToList())
            if (!item.m_equipped && ContainsItemByName(item.m_shared.m_name) && AddItem(item)) fromInventory.RemoveItem(item);
        int moved = CountItems(null) - before;
        if (message) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        Changed(); fromInventory.Changed();
        if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.Stacks);
        return moved;
    }
    public bool RemoveItem(ItemData item) { if (!m_inventory.Remove(item)) return false; Changed(); return true; }
    public bool RemoveItem(ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(); return true;
    }
    public bool RemoveOneItem(ItemData item) => RemoveItem(item, 1);
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed(bool weightOnly = false, bool quiet = false)
    {
        m_totalWeight = m_inventory.Sum(i => i.GetWeight());
        if (!weightOnly && !quiet) m_onChanged?.Invoke();
    }
    /// <summary>
    /// This stub writes no format version ahead of the item count and no crafter fields for each
    /// item, both of which the game's inventory save writes, so the two byte layouts differ.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name); pkg.Write(i.m_stack); pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped); pkg.Write(i.m_quality); pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_customData.Count); foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }
    // Items go back exactly where they were saved, looked up by prefab name in the item database.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemData { m_shared = new ItemData.SharedData { m_name = name } };
            item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt(); item.m_equipped = pkg.ReadBool(); item.m_quality = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            AddItem(item, item.m_stack, x, y, true);
        }
        Changed();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest"; public int m_width = 8, m_height = 4;
    Inventory m_inventory; ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// Here the inventory lives only in memory and is never written to or read from the object's
    /// record, whereas the game's container saves its items in the record and loads them back from
    /// it.
    /// </summary>
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    // Moves everything that fits into the character's inventory; true when the container ends up empty.
    public bool TakeAll(Humanoid character)
    {
        var inv = GetInventory(); int before = inv.NrOfItems();
        character.GetInventory().MoveAll(inv);
        Debug.Log($"Took {before - inv.NrOfItems()} of {before} stacks from {m_name}");
        return inv.NrOfItems() == 0;
    }
    public void StackAll() { if (Player.m_localPlayer) GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true); }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Where(d => d.m_prefab && Random.value <= d.m_chance).Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, Random.Range(d.m_amountMin, d.m_amountMax + 1))).ToList();
    // Puts each drop in the world as an item lying on the ground around the point.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var d in drops)
        {
            var source = d.Key.GetComponent<ItemDrop>(); if (!source) continue;
            var go = Object.Instantiate(d.Key, centerPos + new Vector3(Random.Range(-dropArea, dropArea), 0f, Random.Range(-dropArea, dropArea)), Quaternion.identity);
            go.SetActive(true);
            var drop = go.GetComponent<ItemDrop>(); drop.m_itemData = source.m_itemData.Clone(); drop.m_itemData.m_stack = d.Value; drop.m_itemData.m_dropPrefab = d.Key;
            Debug.Log($"Dropped {d.Value} x {d.Key.name} at {centerPos}");
        }
    }
}

// A dead creature's body: it keeps the drop list in its record and lets the loot fall when it fades after m_ttl seconds.
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f; public bool m_dropItems = true;
    ZNetView m_nview; float m_time;
    void Awake() => m_nview = GetComponent<ZNetView>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        // This stub ignores velocity, hue, saturation and value; the game's ragdoll pushes its
        // bodies with the velocity and tints its material with the colour values.
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !characterDrop || !m_dropItems) return;
        var zdo = m_nview.GetZDO(); var drops = characterDrop.GenerateDropList();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++) { zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode()); zdo.Set("drop_amount" + i, drops[i].Value); }
        Debug.Log($"Ragdoll of {characterDrop.name} holds {drops.Count} drops");
    }
    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || (m_time += Time.deltaTime) < m_ttl) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_drops) > 0) SpawnLoot(transform.position);
        Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLoot(Vector3 center)
    {
        var zdo = m_nview.GetZDO(); var list = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0, n = zdo.GetInt(ZDOVars.s_drops); i < n; i++)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(zdo.GetInt("drop_hash" + i)) : null;
            if (prefab) list.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i)));
        }
        CharacterDrop.DropItems(list, center + Vector3.up * 0.75f, 0.5f);
    }
}
