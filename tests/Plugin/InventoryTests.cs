/*
 * Integration tests for the inventory features, built on PluginHost like the menu tests: each
 * places items in the local player's grid, loads the plug-in with a config snippet, and then
 * drives the native inventory grid through clicks, key presses, saves and respawns. With extra
 * slots on, two band rows appear below the four normal rows; the tests check which items each band
 * cell accepts, how the layout survives saving, death and an older stored format, and that
 * automatic placement leaves the band alone. The last two tests call the static acceptance and
 * layout planning functions directly.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemData = ItemDrop.ItemData;
using Type = ItemDrop.ItemData.ItemType;

namespace Wayfarer.Tests;

/// <summary>Inventory features from the plug-in's start: rows, carry weight, extra slots and their panel, organize, quick store, quick-use keys.</summary>
public sealed class InventoryTests : PluginHost
{
    /// <summary>
    /// Config snippets for six expanded rows and for extra slots on; Refused is the message shown
    /// whenever a band move is rejected.
    /// </summary>
    const string ExpandSix = "[Inventario]\nExpandir inventario = true\nLinhas = 6\n", ExtraOn = "[Inventario]\nSlots extras = true\n", Refused = "Este item não cabe nesse tipo de slot.";
    Inventory Inv => LocalPlayer.GetInventory();
    static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;

    /// <summary>
    /// Adds at an exact cell and asserts it succeeded; setting a food value makes a consumable
    /// count as food, which the band places apart from potions.
    /// </summary>
    ItemData Put(string name, int x, int y, Type type = Type.Material, int stack = 1, float food = 0f)
    {
        var item = GameHost.Item(name, type, stack, type == Type.Ammo ? 100 : 0); item.m_shared.m_food = food;
        Assert.True(Inv.AddItem(item, new Vector2i(x, y))); return item;
    }
    /// <summary>
    /// Places the item on the first row at column x and equips it.
    /// </summary>
    ItemData Gear(string name, int x, Type type) { var item = Put(name, x, 0, type); LocalPlayer.EquipItem(item); return item; }
    /// <summary>
    /// Two grid clicks pick the item up from one cell and drop it on another, then frames run.
    /// </summary>
    static void Move(int fx, int fy, int tx, int ty) { Grid.Click(new Vector2i(fx, fy)); Grid.Click(new Vector2i(tx, ty)); Frames(); }
    static void Open() { InventoryGui.instance.Show(null); Frames(); }
    static Vector2i At(int x, int y) => new Vector2i(x, y);
    /// <summary>
    /// Creates a new local player at a fixed spot; after a profile save, the assertions show it
    /// comes back with the saved data.
    /// </summary>
    void Respawn() { LocalPlayer = GameHost.LocalPlayer("Viking", 1, new Vector3(10f, 32f, 10f)); Frames(); }
    string Name(int x, int y) => Inv.GetItemAt(x, y)?.m_shared.m_name;
    static Rect Bounds(RectTransform rect) { var c = new Vector3[4]; rect.GetWorldCorners(c); return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y); }
    /// <summary>
    /// Finds the organize button anywhere in the scene by its ⟲ caption.
    /// </summary>
    static Button Organize() => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.GetComponentInChildren<Text>().text == "⟲");

    [Fact]
    public void ExpandedRowsGrowTheGridKeepItemsMoveTheContainerAndFollowTheLargerNativeCount()
    {
        World();
        // The wood is placed before loading, so the resize must keep it at (3, 2).
        var wood = Put("Wood", 3, 2);
        float containerY = InventoryGui.instance.m_container.anchoredPosition.y;
        Load(ExpandSix); Frames();
        Assert.Equal((8, 6), (Inv.GetWidth(), Inv.GetHeight()));
        Assert.Equal(At(3, 2), wood.m_gridPos);
        // Two added rows push the container down by two grid spacings.
        Assert.Equal(containerY - 2 * Grid.m_elementSpace, InventoryGui.instance.m_container.anchoredPosition.y);
        // A native size of 7, larger than the configured 6, wins; a smaller 5 leaves the 6 rows
        // while 5 is still recorded under the player's unique key.
        LocalPlayer.SetInventorySize(7);
        Assert.Equal(7, Inv.GetHeight());
        LocalPlayer.SetInventorySize(5);
        Assert.Equal(6, Inv.GetHeight());
        Assert.True(LocalPlayer.TryGetUniqueKeyValue("invrows", out string recorded) && recorded == "5");
    }

    [Fact]
    public void LoweringRowsInTheMenuMovesItemsUpWhenTheyFitAndIsRefusedWithTheReasonWhenNot()
    {
        World(); Load(ExpandSix); Frames();
        // The wood sits in the last row, which goes away when rows drop from 6 to 5.
        var wood = Put("Wood", 3, 5);
        Press(KeyCode.F7);
        // The section is searched including inactive objects, so the buttons are found without
        // switching tabs.
        var section = Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(r => r.name == "SectionInventário");
        var fewer = section.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<Text>(true).text == "−");
        // Dropping to 5 rows moves the wood up into the first free cell, (0, 0).
        fewer.onClick.Invoke();
        Assert.Equal((5, 5), (Inv.GetHeight(), Plugin.Settings.Rows.Value));
        Assert.Same(wood, Inv.GetItemAt(0, 0));
        // Filling the other 39 cells makes the 5 by 8 grid full, so the next decrease has nowhere
        // to move items: height and setting stay 5, all 40 items remain, and the reason text
        // appears.
        for (int i = 1; i < 40; i++) Put("Stone", i % 8, i / 8);
        fewer.onClick.Invoke();
        Assert.Equal((5, 5, 40), (Inv.GetHeight(), Plugin.Settings.Rows.Value, Inv.NrOfItems()));
        Assert.Contains(section.GetComponentsInChildren<Text>(true), t => t.text.StartsWith("Sem espaço para recolher os itens."));
    }

    [Fact]
    public void CarryWeightRaisesTheBaseNeverLowersItKeepsEquipmentBonusesAndRestoresTheField()
    {
        World();
        // The private base field is read by reflection to check that it is left unchanged.
        var field = typeof(Player).GetField("m_maxCarryWeight", BindingFlags.NonPublic | BindingFlags.Instance);
        var belt = Gear("Belt", 0, Type.Utility); belt.m_shared.m_carryBonus = 150f;
        Load("[Inventario]\nAumentar peso = true\nPeso base = 450\n"); Frames();
        // A 450 base plus the belt's 150 gives 600, while the field itself still holds 300.
        Assert.Equal(600f, LocalPlayer.GetMaxCarryWeight());
        Assert.Equal(300f, field.GetValue(LocalPlayer));
        // Raised to 500, above the configured 450, the field's value is used instead (650 with the
        // belt) and stays 500, so the base is never lowered.
        field.SetValue(LocalPlayer, 500f);
        Assert.Equal(650f, LocalPlayer.GetMaxCarryWeight());
        Assert.Equal(500f, field.GetValue(LocalPlayer));
    }

    [Fact]
    public void ExtraSlotsTakeEquippedGearAndMatchingItemsRefuseTheRestAndEquipByPlace()
    {
        World();
        var gear = new[] { Gear("Helmet", 0, Type.Helmet), Gear("Chest", 1, Type.Chest), Gear("Legs", 2, Type.Legs), Gear("Cape", 3, Type.Shoulder), Gear("Belt", 4, Type.Utility) };
        var mead = Put("Mead", 0, 1, Type.Consumable, 3); var arrows = Put("Arrows", 1, 1, Type.Ammo, 20); var food = Put("Berries", 2, 1, Type.Consumable, 5, 10f); var wood = Put("Wood", 3, 1, stack: 5);
        // Enabling extra slots adds two rows and moves each equipped piece into band row 4:
        // helmet, chest, legs, cape and belt in columns 0 to 4.
        Load(ExtraOn); Frames();
        Assert.Equal(6, Inv.GetHeight());
        Assert.Equal(new[] { At(0, 4), At(1, 4), At(2, 4), At(3, 4), At(4, 4) }, gear.Select(g => g.m_gridPos));
        Open();
        // Mead into the potion cell (6, 4), arrows into (2, 5) and berries into (4, 5) are all
        // accepted.
        Move(0, 1, 6, 4); Move(1, 1, 2, 5); Move(2, 1, 4, 5);
        Assert.Equal(new[] { At(6, 4), At(2, 5), At(4, 5) }, new[] { mead.m_gridPos, arrows.m_gridPos, food.m_gridPos });
        // Wood dropped on a band cell is refused and put back by clicking its own cell; moving the
        // helmet onto the wood's cell would swap the wood into the band, so that is refused too.
        Move(3, 1, 7, 4); Grid.Click(At(3, 1));
        Move(0, 4, 3, 1); Grid.Click(At(0, 4));
        Assert.Equal(2, MessageHud.Lines.Count(l => l == Refused));
        Assert.Equal((At(3, 1), At(0, 4)), (wood.m_gridPos, gear[0].m_gridPos));
        // DropItem called directly is refused the same way, each time adding a message, four in
        // all.
        Assert.False(Grid.DropItem(Inv, wood, 5, At(7, 4)));
        Assert.False(Grid.DropItem(Inv, gear[1], 1, At(3, 1)));
        Assert.Equal((4, At(3, 1), At(1, 4)), (MessageHud.Lines.Count(l => l == Refused), wood.m_gridPos, gear[1].m_gridPos));
        // Moving the helmet to an empty normal cell is allowed and unequips it; moving it back
        // into its band cell equips it again.
        Move(0, 4, 5, 2);
        Assert.Equal((At(5, 2), false), (gear[0].m_gridPos, gear[0].m_equipped));
        Move(5, 2, 0, 4);
        Assert.Equal((At(0, 4), true), (gear[0].m_gridPos, gear[0].m_equipped));
    }

    [Fact]
    public void SlotLayoutIsSavedWithThePlayerAndItemsComeBackFromTheGraveToTheirSlots()
    {
        World();
        Gear("Helmet", 0, Type.Helmet); Put("Mead", 0, 1, Type.Consumable, 3);
        Load(ExtraOn); Frames(); Open();
        // The mead is moved into the potion cell before saving, so the band layout is part of what
        // is saved.
        Move(0, 1, 6, 4);
        var profile = Game.instance.GetPlayerProfile(); profile.SavePlayerData(LocalPlayer);
        Respawn();
        Assert.Equal((6, "Helmet", "Mead"), (Inv.GetHeight(), Name(0, 4), Name(6, 4)));
        // After death and respawn the player has six rows and no items; looting the single
        // tombstone puts the helmet and mead back into their band cells.
        LocalPlayer.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 500f } });
        profile.SavePlayerData(LocalPlayer);
        Respawn();
        Assert.Equal((6, 0), (Inv.GetHeight(), Inv.NrOfItems()));
        Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single().Interact(LocalPlayer, false, false);
        Assert.Equal(("Helmet", "Mead"), (Name(0, 4), Name(6, 4)));
    }

    [Fact]
    public void AnOlderTwoPartLayoutIsReplannedOnLoad()
    {
        World();
        // A two-part layout value is written straight into custom data, with mead already in the
        // potion cell and arrows at (1, 5); on load the layout is replanned, the mead stays, the
        // arrows move to (0, 0) and the value gains a third part.
        LocalPlayer.m_customData["com.zalratix.wayfarer.layout"] = "4:1";
        Inv.AddItem(GameHost.Item("Mead", Type.Consumable, 3), 3, 6, 4, true);
        Inv.AddItem(GameHost.Item("Arrows", Type.Ammo, 20, 100), 20, 1, 5, true);
        Game.instance.GetPlayerProfile().SavePlayerData(LocalPlayer);
        Load(ExtraOn); Respawn();
        Assert.Equal((6, "Mead", "Arrows", "4:1:2"), (Inv.GetHeight(), Name(6, 4), Name(0, 0), LocalPlayer.m_customData["com.zalratix.wayfarer.layout"]));
    }

    [Fact]
    public void StackAllAndAutomaticPlacementLeaveTheBandAlone()
    {
        World();
        Put("Mead", 0, 1, Type.Consumable, 3); Put("Wood", 1, 1, stack: 5);
        Load(ExtraOn); Frames(); Open();
        Move(0, 1, 6, 4);
        var chest = GameHost.Chest(new Vector3(12f, 32f, 10f), GameHost.Item("Mead", Type.Consumable), GameHost.Item("Wood"));
        // Stack-all into a chest holding mead and wood takes the loose wood but not the mead in
        // the band, so the wood cell empties and the chest ends with 6 wood.
        chest.StackAll();
        Assert.Equal(("Mead", null, 6), (Name(6, 4), Name(1, 1), chest.GetInventory().CountItems("Wood")));
        // Items are added until the 32 normal cells are full; one more is refused although band
        // cells are empty, and only the mead sits in rows 4 and up.
        for (int i = Inv.NrOfItems(); i <= 32; i++) Assert.True(Inv.AddItem(GameHost.Item("Stone" + i)));
        Assert.False(Inv.AddItem(GameHost.Item("Flint")));
        Assert.Equal(new[] { At(6, 4) }, Inv.GetAllItems().Where(i => i.m_gridPos.y >= 4).Select(i => i.m_gridPos));
    }

    [Fact]
    public void EquipmentPanelShowsBesideTheInventoryWithTheBandAndHidesWithItOrTheMenu()
    {
        World(); Gear("Helmet", 0, Type.Helmet);
        Load(ExtraOn); Frames(); Open();
        var panel = Find<RectTransform>("Wayfarer.Equipment");
        Assert.NotNull(panel);
        // The panel's left edge lies at or right of the native player panel's right edge.
        Assert.True(Bounds(panel).xMin >= Bounds(InventoryGui.instance.m_player).xMax);
        var texts = panel.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
        // The empty chest slot shows its label while the occupied head slot shows none; the empty
        // potion slot shows an icon instead of its name, which appears only in the tooltip.
        Assert.Subset(texts.ToHashSet(), new[] { "EQUIPAMENTOS", "COMIDAS", "POÇÕES", "MUNIÇÕES", "Peitoral", "Num1", "Z", "X", "C" }.ToHashSet());
        Assert.DoesNotContain("Cabeça", texts); Assert.DoesNotContain("Poção 1", texts);
        Assert.Contains(panel.GetComponentsInChildren<Image>(), i => i.name == "Icon" && i.sprite?.name == "slot-potion.png");
        var elements = panel.GetComponentsInChildren<InventoryElement>();
        Assert.Equal(15, elements.Length);
        var potion = elements.Single(e => e.m_pos == At(6, 4)).m_tooltip;
        Assert.Equal(("Poção 1", "Poções e hidroméis. Atalho: Keypad1"), (potion.m_topic, potion.m_text));
        // Hiding the inventory removes the panel, and it is not created while the menu is open.
        InventoryGui.instance.Hide(); Frames();
        Assert.Null(Find<RectTransform>("Wayfarer.Equipment"));
        Press(KeyCode.F7); Open();
        Assert.Null(Find<RectTransform>("Wayfarer.Equipment"));
    }

    [Fact]
    public void OrganizeButtonUnderTheWeightMergesPacksFillsTheSlotsLeavesRowOneAndGearAndRefusesWithACursorItem()
    {
        World();
        // The hammer on row one and the equipped axe are left where they are; everything else
        // starts loose in rows 2 and 3.
        Put("Hammer", 0, 0, Type.Tool); var axe = Put("Axe", 3, 2, Type.OneHandedWeapon); LocalPlayer.EquipItem(axe);
        Put("Wood", 5, 2, stack: 30); Put("Wood", 1, 3, stack: 30); Put("Mead", 2, 3, Type.Consumable, 3); Put("Berries", 4, 3, Type.Consumable, 5, 10f); Put("Stone", 7, 3, stack: 7);
        Load(ExtraOn); Frames(); Open();
        var button = Organize();
        // The button sits entirely below the weight display.
        Assert.True(Bounds((RectTransform)button.transform).yMax <= Bounds((RectTransform)InventoryGui.instance.m_weight.transform.parent).yMin);
        // Organizing merges the two 30-wood packs into 50 and 10, packs the loose items from (0,
        // 1) on, and sends the mead to the potion cell and the berries to the food cell.
        button.onClick.Invoke();
        Assert.Equal(new[] { "Hammer", "Wood", "Wood", "Stone", "Axe", "Mead", "Berries" }, new[] { Name(0, 0), Name(0, 1), Name(1, 1), Name(2, 1), Name(3, 2), Name(6, 4), Name(4, 5) });
        Assert.Equal((50, 10), (Inv.GetItemAt(0, 1).m_stack, Inv.GetItemAt(1, 1).m_stack));
        // With the stone on the cursor, organizing is refused with a message and the stone's cell
        // still reports it.
        Grid.Click(At(2, 1));
        button.onClick.Invoke();
        Assert.Equal(("Stone", "Solte o item do cursor antes de organizar."), (Name(2, 1), MessageHud.Lines.Last()));
    }

    [Fact]
    public void QuickStoreFillsTheNearestMatchingChestFirstAndSaysWhenNoneMatchesOrHasRoom()
    {
        World(); Put("Stone", 0, 1, stack: 7); Put("Wood", 1, 1, stack: 5);
        Load(); Frames();
        // K is quick store; with no chest nearby, the message says no chest holds matching items.
        Press(KeyCode.K);
        Assert.Equal("Nenhum baú próximo com itens iguais para guardar.", MessageHud.Lines.Last());
        // A chest of stone 5 m away matches but is full, so the message changes to no room.
        GameHost.Chest(new Vector3(10f, 32f, 15f), Enumerable.Range(0, 32).Select(_ => GameHost.Item("Stone", stack: 50)).ToArray());
        Press(KeyCode.K);
        Assert.Equal("Baús próximos sem espaço para estes itens.", MessageHud.Lines.Last());
        // The chest 1 m away takes all seven stones while the one 4 m away is untouched; wood,
        // which no chest holds, stays with the player.
        var far = GameHost.Chest(new Vector3(14f, 32f, 10f), GameHost.Item("Stone", stack: 45));
        var near = GameHost.Chest(new Vector3(11f, 32f, 10f), GameHost.Item("Stone", stack: 48));
        Press(KeyCode.K);
        Assert.Equal((55, 45, 0, 5), (near.GetInventory().CountItems("Stone"), far.GetInventory().CountItems("Stone"), Inv.CountItems("Stone"), Inv.CountItems("Wood")));
    }

    [Fact]
    public void QuickKeysUseThePotionAndFoodSlotsAndIgnoreEmptyOnes()
    {
        World(); Load(ExtraOn); Frames();
        // Mead goes into the potion cell and berries into the food cell.
        var mead = Put("Mead", 6, 4, Type.Consumable, 3); var food = Put("Berries", 4, 5, Type.Consumable, 5, 10f);
        LocalPlayer.m_consumeItemEffects.m_effectPrefabs = new[] { new GameObject("Vfx") };
        // Keypad1 uses the potion and Z the food: each takes one from its stack, the berries are
        // eaten, and each use fires an eat trigger and spawns one effect.
        Press(KeyCode.Keypad1); Press(KeyCode.Z);
        Assert.Equal((2, 4), (mead.m_stack, food.m_stack));
        Assert.Equal("Berries", LocalPlayer.GetFoods().Single().m_name);
        Assert.Equal(new[] { "eat", "eat" }, LocalPlayer.GetComponent<Animator>().Triggers);
        Assert.Equal(2, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Vfx(Clone)"));
        Assert.Contains(LocalPlayer.GetComponentsInChildren<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "Berries");
        // Keypad2 and X point at empty band cells, so stacks stay the same and no further trigger
        // fires.
        Press(KeyCode.Keypad2); Press(KeyCode.X);
        Assert.Equal((2, 4, 2), (mead.m_stack, food.m_stack, LocalPlayer.GetComponent<Animator>().Triggers.Count));
    }

    /// <summary>
    /// Slots count across the band row by row. Slot 0 takes a helmet but not a chest, 5 takes
    /// trinkets or utility, 8 refuses food while 12 takes it, 9 and 11 take ammo, and 10, 14, 15
    /// and -1 refuse the item tried.
    /// </summary>
    [Theory]
    [InlineData(0, Type.Helmet, 0f, true)] [InlineData(0, Type.Chest, 0f, false)] [InlineData(3, Type.Shoulder, 0f, true)] [InlineData(4, Type.Utility, 0f, true)]
    [InlineData(5, Type.Trinket, 0f, true)] [InlineData(5, Type.Utility, 0f, true)] [InlineData(5, Type.Helmet, 0f, false)]
    [InlineData(6, Type.Consumable, 0f, true)] [InlineData(8, Type.Consumable, 10f, false)] [InlineData(12, Type.Consumable, 10f, true)] [InlineData(14, Type.Consumable, 0f, false)]
    [InlineData(9, Type.Ammo, 0f, true)] [InlineData(11, Type.AmmoNonEquipable, 0f, true)] [InlineData(10, Type.Consumable, 0f, false)]
    [InlineData(15, Type.Consumable, 10f, false)] [InlineData(-1, Type.Helmet, 0f, false)]
    public void SlotAcceptance(int slot, Type type, float food, bool accepted) =>
        Assert.Equal(accepted, InventoryFeatures.Accepts(slot, new ItemData { m_shared = new ItemData.SharedData { m_itemType = type, m_food = food } }));

    /// <summary>
    /// Positions are cell indices in rows of eight, and preferred holds each item's remembered band
    /// slot or -1. Cells that still exist keep their place; band items follow their slot into the
    /// new band, so 38 (slot 6) becomes 54 below six rows; items that lose their cell go to the
    /// first free cell, so 40 becomes 0 with four rows; and 33, wanting slot 2 already held by 34,
    /// moves to 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 9, 31 }, new[] { -1, -1, -1 }, 4, false, 6, false, new[] { 0, 9, 31 })]
    [InlineData(new[] { 1, 40 }, new[] { -1, -1 }, 6, false, 4, false, new[] { 1, 0 })]
    [InlineData(new[] { 5, 38 }, new[] { -1, 6 }, 4, true, 6, true, new[] { 5, 54 })]
    [InlineData(new[] { 0, 38 }, new[] { -1, 6 }, 4, true, 4, false, new[] { 0, 1 })]
    [InlineData(new[] { 40 }, new[] { 0 }, 6, false, 4, true, new[] { 32 })]
    [InlineData(new[] { 33, 34 }, new[] { 2, 2 }, 4, true, 4, true, new[] { 0, 34 })]
    public void LayoutPlanKeepsRowsAndBandSlotsAndPendsTheRest(int[] positions, int[] preferred, int oldRows, bool oldExtra, int newRows, bool newExtra, int[] expected)
    {
        Assert.True(LayoutPlan.TryBuild(positions, preferred, oldRows, oldExtra, newRows, newExtra, out int[] result));
        Assert.Equal(expected, result);
    }

    [Fact]
    public void LayoutPlanFailsRatherThanLosingAnItem()
    {
        // Thirty-three items cannot fit four rows of eight, so TryBuild returns false with a null
        // result instead of dropping one.
        Assert.False(LayoutPlan.TryBuild(Enumerable.Range(0, 33).ToArray(), Enumerable.Repeat(-1, 33).ToArray(), 5, false, 4, false, out int[] result));
        Assert.Null(result);
    }
}
