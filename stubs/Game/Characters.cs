// Stand-in for the game: characters, humanoids and the player (equipment, food, teleport, death, save/load), hits and crafting stations.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Splatform;
using ItemData = ItemDrop.ItemData;

// Anything the crosshair can name.
public abstract class Hoverable : MonoBehaviour
{
    public string m_name = "";
    public virtual string GetHoverName() => m_name.Length > 0 ? m_name : name;
    public virtual string GetHoverText() => Localization.instance.Localize(GetHoverName());
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_poison;
        public void Modify(float m) { m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m; m_fire *= m; m_frost *= m; m_poison *= m; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_poison;
    }
    public DamageTypes m_damage; public Vector3 m_point, m_dir; public int m_toolTier; public Collider m_hitCollider;
    public ZDOID m_attacker; public Skills.SkillType m_skill; public HitType m_hitType;
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() { var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null; return go ? go.GetComponent<Character>() : null; }
}

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { var animator = GetComponentInChildren<Animator>(); if (animator) animator.SetTrigger(name); }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "$piece_workbench"; public bool m_canRepair = true; public float m_useDistance = 5f;
    public EffectList m_repairItemDoneEffects = new EffectList();
    public bool CheckUsable(Player player, bool showMessage)
    {
        bool near = Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;
        if (!near && showMessage) player.Message(MessageHud.MessageType.Center, "Too far from the station");
        return near;
    }
}

public class Character : Hoverable
{
    public bool m_boss; public float m_health = 100f;
    protected ZNetView m_nview; protected bool m_dead; float m_currentHealth = float.NaN;
    private HitData m_lastHit; private float m_maxAirAltitude = -10000f; private ZSyncAnimation m_zanim;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_zanim = GetComponent<ZSyncAnimation>(); }
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public float GetHealth() => float.IsNaN(m_currentHealth) ? m_health : m_currentHealth;
    public void SetHealth(float health) { m_currentHealth = health; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); }
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// This stub applies the hit on the spot, with no resistances, blocking or owner check. The
    /// game's own Damage sends the hit as a network call that the owning peer handles, applying
    /// damage modifiers.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit; SetHealth(GetHealth() - hit.GetTotalDamage());
        Debug.Log($"{GetHoverName()} takes {hit.GetTotalDamage():0.#} damage ({hit.m_hitType}), health {GetHealth():0.#}");
        if (GetHealth() > 0f) return;
        m_dead = true; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        Debug.Log($"{GetHoverName()} died");
        OnDeath();
    }
    // A creature leaves a ragdoll that holds its drops, and is gone.
    protected virtual void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop) { var go = new GameObject(name + "_ragdoll"); go.transform.position = transform.position; go.AddComponent<ZNetView>(); go.AddComponent<Ragdoll>().Setup(Vector3.zero, 0f, 0f, 1f, drop); }
        Destroy(gameObject);
    }
    // Fall damage: the highest point since last standing, compared with where the character lands.
    protected void UpdateFall()
    {
        float y = transform.position.y;
        if (!Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out _, 0.3f, -1, QueryTriggerInteraction.Ignore)) { m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y); return; }
        float fall = m_maxAirAltitude - y; m_maxAirAltitude = y;
        if (fall > 4f) Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = Mathf.Min(100f, (fall - 4f) * 8f) }, m_hitType = HitData.HitType.Fall, m_point = transform.position });
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public EffectList m_consumeItemEffects = new EffectList();
    protected GameObject m_useVisual; protected float m_useVisualTime;
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);
    static int Slot(ItemData item) => item.IsWeapon() ? -1 : (int)item.m_shared.m_itemType;
    public bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        foreach (var other in m_inventory.GetAllItems()) if (other != item && other.m_equipped && Slot(other) == Slot(item)) other.m_equipped = false;
        item.m_equipped = true; Debug.Log($"{GetHoverName()} equips {item.m_shared.m_name}"); return true;
    }
    public void UnequipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false; Debug.Log($"{GetHoverName()} unequips {item.m_shared.m_name}");
    }
    public void UnequipAllItems() { foreach (var item in m_inventory.GetAllItems()) UnequipItem(item, false); }
    public ItemData GetCurrentWeapon() => m_inventory.GetAllItems().FirstOrDefault(i => i.m_equipped && i.IsWeapon());
    public virtual bool ConsumeItem(Inventory inventory, ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemData.ItemType.Consumable || !inventory.ContainsItem(item)) return false;
        inventory.RemoveOneItem(item); Debug.Log($"{GetHoverName()} consumes {item.m_shared.m_name}"); return true;
    }
    private void SetUseHandVisual(GameObject prefab, float time)
    {
        if (m_useVisual) Destroy(m_useVisual);
        m_useVisual = prefab ? Instantiate(prefab, transform) : null; m_useVisualTime = time;
        if (m_useVisual) m_useVisual.SetActive(true);
    }
}

public class Player : Humanoid
{
    public class Food { public string m_name; public float m_time; }
    class EquipAction { public ItemData m_item; public bool m_equip; public float m_left; }
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering; public bool m_inCutscene;
    private float m_teleportCooldown; private float m_maxCarryWeight = 300f;
    readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    readonly List<EquipAction> m_equipQueue = new List<EquipAction>();
    readonly List<Food> m_foods = new List<Food>();
    readonly Skills m_skills = new Skills();
    long m_playerID; string m_playerName = "Stranger"; CraftingStation m_currentStation;
    bool m_teleporting; float m_teleportTimer; Vector3 m_teleportTargetPos; Quaternion m_teleportTargetRot;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    void Update()
    {
        float dt = Time.deltaTime;
        m_teleportCooldown += dt;
        UpdateTeleport(dt);
        if (m_equipQueue.Count > 0 && (m_equipQueue[0].m_left -= dt) <= 0f)
        {
            var a = m_equipQueue[0]; m_equipQueue.RemoveAt(0);
            if (a.m_equip) EquipItem(a.m_item); else UnequipItem(a.m_item);
        }
        foreach (var f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        if (m_useVisual && (m_useVisualTime -= dt) <= 0f) Destroy(m_useVisual);
        if (!m_dead && !m_teleporting) UpdateFall();
    }
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (m_nview && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); }
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (this == m_localPlayer) MessageHud.Show(type, msg, amount); }
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;
    public bool InCutscene() => m_inCutscene;
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public List<Food> GetFoods() => m_foods;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight + m_inventory.GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_carryBonus); // equipped items add their bonus

    // A distant teleport fades out, waits for the target area to load, then puts the player there.
    public bool IsTeleporting() => m_teleporting;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_teleportCooldown < 2f) return false;
        m_teleportCooldown = 0f; m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        Debug.Log($"{m_playerName} teleports to {pos}");
        if (distantTeleport) { m_teleporting = true; m_teleportTimer = 0f; } else Arrive();
        return true;
    }
    void UpdateTeleport(float dt)
    {
        if (m_teleporting && (m_teleportTimer += dt) > 2f && (!ZNetScene.instance || ZNetScene.instance.IsAreaReady(m_teleportTargetPos))) Arrive();
    }
    void Arrive()
    {
        transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot;
        var body = GetComponent<Rigidbody>(); if (body) body.linearVelocity = Vector3.zero;
        m_teleporting = false; Debug.Log($"{m_playerName} arrived at {m_teleportTargetPos}");
    }

    public void UseItem(Inventory inventory, ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsEquipActionQueued(item)) return;
            if (item.m_shared.m_equipDuration > 0f) m_equipQueue.Add(new EquipAction { m_item = item, m_equip = !item.m_equipped, m_left = item.m_shared.m_equipDuration });
            else if (item.m_equipped) UnequipItem(item); else EquipItem(item);
            return;
        }
        if (ConsumeItem(inventory, item)) m_consumeItemEffects.Create(transform.position, Quaternion.identity);
    }
    public bool IsEquipActionQueued(ItemData item) => m_equipQueue.Any(a => a.m_item == item);
    public void RemoveEquipAction(ItemData item) => m_equipQueue.RemoveAll(a => a.m_item == item);
    // Up to three foods at once, and not the same food twice while it lasts.
    public override bool ConsumeItem(Inventory inventory, ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.IsFood();
        if (food && (m_foods.Count >= 3 || m_foods.Any(f => f.m_name == item.m_shared.m_name))) { Message(MessageHud.MessageType.Center, "You can't eat that now"); return false; }
        if (!base.ConsumeItem(inventory, item, checkWorldLevel)) return false;
        if (food) m_foods.Add(new Food { m_name = item.m_shared.m_name, m_time = item.m_shared.m_foodBurnTime });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        Debug.Log($"{m_playerName} spawned at {transform.position}");
        if (spawnValkyrie && Game.instance) Game.instance.SpawnValkyrie();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows); Debug.Log($"{m_playerName}'s inventory now has {rows} rows");
        if (this == m_localPlayer && InventoryGui.instance) InventoryGui.instance.SetInventorySize(rows);
    }
    /// <summary>
    /// Writes only a version number, the inventory and the two string maps. That is far less than
    /// the game's player save, which also holds skills and other state, so the layout differs from
    /// the game's.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(1); m_inventory.Save(pkg);
        foreach (var data in new[] { m_customData, m_uniques }) { pkg.Write(data.Count); foreach (var kv in data) { pkg.Write(kv.Key); pkg.Write(kv.Value); } }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt(); m_inventory.Load(pkg);
        foreach (var data in new[] { m_customData, m_uniques }) { data.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString(); }
        Debug.Log($"{m_playerName} loaded with {m_inventory.NrOfItems()} stacks");
    }
    // The carried items go into a grave at the place of death, each in the cell it had.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        var tomb = TombStone.Spawn(transform.position, m_inventory.GetWidth(), m_inventory.GetHeight());
        var grave = tomb.GetComponent<Container>().GetInventory();
        foreach (var item in m_inventory.GetAllItems().ToList()) grave.AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, true);
        m_inventory.RemoveAll();
        tomb.Setup(m_playerName, m_playerID);
    }
    protected override void OnDeath()
    {
        Vector3 pos = transform.position;
        CreateTombStone();
        var profile = Game.instance ? Game.instance.GetPlayerProfile() : null; profile?.SetDeathPoint(pos);
        if (Minimap.instance && EnvMan.instance && ZNet.instance)
            Minimap.instance.AddPin(pos, Minimap.PinType.Death, "$hud_mapday " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), true, false, 0L,
                PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID ?? default);
        if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
    }
}
