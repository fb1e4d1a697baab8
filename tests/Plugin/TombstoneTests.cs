/*
 * Kills the local player in a scripted world and checks what the plug-in does with the resulting
 * grave. It covers the cause, killer and day written to the grave's ZDO and the note in its hover
 * and world text. It also covers removal of the one matching death pin once the grave is emptied,
 * and the capability call that reports the emptying. Die builds each death and returns the grave
 * found at the death point, and the other helpers read the grave back. A static flag reset by
 * reflection keeps the step-aside decision from carrying between tests.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Splatform;
using UnityEngine;
using Xunit;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Wayfarer.Tests;

/// <summary>
/// Tombstone hints and death-pin cleanup through the plug-in: the local player dies in the
/// stand-in world, the game sets up the grave and drops the death pin, and the grave is hovered,
/// read and emptied. (Core's note and pin rules are tested in tests/Core/TombstoneTests.cs.)
/// </summary>
public sealed class TombstonePluginTests : PluginHost, IDisposable
{
    /// <summary>
    /// Product ids; the emptying is reported only when Larder alone provides the capability.
    /// </summary>
    const string Larder = "com.cyribex.larder", OtherLarder = "com.other.larder";
    static readonly FieldInfo SteppedAside = typeof(Plugin).Assembly.GetType("Wayfarer.TombstoneHintsFeature")
        .GetField("steppedAside", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Collects one world/player/grave entry per capability call; null means it was never called.
    /// </summary>
    string told;

    // The step-aside is decided once per run: each test starts undecided and leaves it undecided,
    // and the larder products registered here are registered again without their provider.
    public TombstonePluginTests() { SteppedAside.SetValue(null, null); Localization.instance.AddWord("enemy_troll", "Troll"); }
    /// <summary>
    /// The class lists IDisposable again, so this hiding Dispose is the one the interface calls,
    /// and the base cleanup runs last.
    /// </summary>
    public new void Dispose() { SteppedAside.SetValue(null, null); Product(Larder); Product(OtherLarder); base.Dispose(); }

    static Crucible.ProductRegistration Product(string id) => Crucible.ProductRegistration.Register(new Crucible.ProductMetadata(
        id, id, new Version(1, 0), new Version(1, 0), new Version(1, 0), Crucible.MultiplayerPolicy.HostOptional, "cyribex"));
    /// <summary>
    /// Registers the product anew with the food-retrieved capability, whose handler appends to
    /// told.
    /// </summary>
    void Provide(string owner) => Product(owner).AddCapability<Action<long, long, string>>("cyribex.larder.food.retrieved",
        new Version(1, 0), (world, player, grave) => told += $"{world}/{player}/{grave};");

    /// <summary>
    /// Network time 3 × 1800 + 100, which the notes show as Day 3.
    /// </summary>
    void Start() { World(); Load(); Frames(); ZNet.instance.m_netTime = 3 * 1800 + 100; }

    /// <summary>
    /// Deferred so the attacker is only built inside Die, when the hit is made.
    /// </summary>
    static Func<Character> Creature(string name, bool boss = false) => () =>
    {
        var go = new GameObject(name); go.AddComponent<ZNetView>();
        var creature = go.AddComponent<Character>(); creature.m_name = name; creature.m_boss = boss; return creature;
    };

    static Func<Character> OtherPlayer(string name) => () =>
    {
        var go = new GameObject("Player"); go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>(); player.SetPlayerID(2, name); return player;
    };

    /// <summary>
    /// The local player, carrying just two stacks, dies of one hit at (x, 32, 10) on day 3 and comes
    /// back at the origin; returns the grave.
    /// </summary>
    TombStone Die(float x, HitData.HitType type = HitData.HitType.Fall, Func<Character> attacker = null)
    {
        // A fixed position and inventory make each grave findable by position, with known
        // contents: two stacks, 20 wood and 5 stone.
        var at = new Vector3(x, 32f, 10f); LocalPlayer.transform.position = at; LocalPlayer.GetInventory().RemoveAll();
        LocalPlayer.GetInventory().AddItem(GameHost.Item("Wood", stack: 20));
        LocalPlayer.GetInventory().AddItem(GameHost.Item("Stone", stack: 5));
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f }, m_hitType = type };
        hit.SetAttacker(attacker?.Invoke());
        // 1000 damage kills in one hit; a new local player then takes the dead one's place at the
        // origin.
        LocalPlayer.Damage(hit);
        LocalPlayer = GameHost.LocalPlayer("Viking", 1, new Vector3(0f, 32f, 0f));
        // Two frames let the game place the grave and the death pin.
        Frames(2);
        // Matched on the exact death position, so deaths must be placed apart.
        return UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single(t => t.transform.position == at);
    }

    static string Hover(TombStone grave)
    {
        // Hovering is set directly and one frame is run so the HUD refreshes the hover text.
        Player.m_localPlayer.m_hovering = grave.gameObject; Frames();
        return Hud.instance.m_hoverName.text;
    }

    static string Field(TombStone grave, string key) => grave.GetComponent<ZNetView>().GetZDO().GetString(key);

    static string Id(TombStone grave) => grave.GetComponent<ZNetView>().GetZDO().m_uid.ToString();

    /// <summary>
    /// Only x is compared, within 5 units; z and the pin's name are ignored.
    /// </summary>
    static Minimap.PinData[] DeathPins(TombStone grave) => Minimap.instance.GetPins()
        .Where(p => p.m_type == Minimap.PinType.Death && Mathf.Abs(p.m_pos.x - grave.transform.position.x) < 5f).ToArray();

    static int Items(TombStone grave) => grave.GetComponent<Container>().GetInventory().NrOfItems();

    static InventoryGui Open(TombStone grave) { InventoryGui.instance.Show(grave.GetComponent<Container>()); Frames(); return InventoryGui.instance; }

    /// <summary>Drags the grave's first item to the player's cell (x, 0), or moves it over with the Move click.</summary>
    static void Drag(int x, bool move)
    {
        var grid = InventoryGui.instance.m_containerGrid; var from = grid.GetInventory().GetAllItems().First().m_gridPos;
        if (move) { grid.Click(from, InventoryGrid.Modifier.Move); return; }
        grid.Click(from); InventoryGui.instance.m_playerGrid.Click(new Vector2i(x, 0));
    }

    [Fact]
    public void GraveOfASlainPlayerShowsTheNoteOnHoverAndWorldTextWhileHintsAreOn()
    {
        Start();
        // The $enemy_troll token shows as Troll through the word added in the constructor.
        var grave = Die(10f, HitData.HitType.EnemyHit, Creature("$enemy_troll"));

        Assert.Equal("Viking\nKilled: Troll, Day 3\n[E] Open", Hover(grave));
        Assert.Equal("Viking\nKilled: Troll, Day 3", grave.m_worldText.text);

        // Forty frames give the world text time to refresh; turning hints off or the plug-in off
        // both drop the note.
        Plugin.Options.TombstoneHints.Value = false; Frames(40);
        Assert.Equal("Viking", grave.m_worldText.text);
        Assert.Equal("Viking\n[E] Open", Hover(grave));

        Plugin.Options.TombstoneHints.Value = true; Frames(40);
        Assert.Equal("Viking\nKilled: Troll, Day 3", grave.m_worldText.text);
        Plugin.Options.Enabled.Value = false; Frames(40);
        Assert.Equal("Viking", grave.m_worldText.text);
        Assert.Equal("Viking\n[E] Open", Hover(grave));
    }

    [Fact]
    public void TheHitThatKillsGivesTheCause()
    {
        Start();
        // Player and boss attackers give slain_by, other creatures slain_by_creature, and no
        // attacker slain; drowning ignores the attacker, and an undefined hit writes died with no
        // note.
        var cases = new (HitData.HitType Type, Func<Character> Attacker, string Cause, string Killer, string Note)[]
        {
            (HitData.HitType.PlayerHit, OtherPlayer("Bob"), "slain_by", "Bob", "Killed: Bob"),
            (HitData.HitType.EnemyHit, Creature("Eikthyr", boss: true), "slain_by", "Eikthyr", "Killed: Eikthyr"),
            (HitData.HitType.EnemyHit, Creature("Neck"), "slain_by_creature", "Neck", "Killed: Neck"),
            (HitData.HitType.EnemyHit, null, "slain", "", "Killed"),
            (HitData.HitType.Drowning, Creature("Neck"), "drowning", "", "Drowned"),
            (HitData.HitType.Undefined, null, "died", "", null),
        };
        for (int i = 0; i < cases.Length; i++)
        {
            var c = cases[i]; var grave = Die(40f * i, c.Type, c.Attacker);
            Assert.Equal((c.Cause, c.Killer, 3), (Field(grave, "PelsaNia_Cause"), Field(grave, "PelsaNia_Killer"), grave.GetComponent<ZNetView>().GetZDO().GetInt("PelsaNia_Day")));
            // The world text is the name, then the note if any, then the day.
            Assert.Equal("Viking\n" + (c.Note == null ? "" : c.Note + ", ") + "Day 3", grave.m_worldText.text);
        }
    }

    [Fact]
    public void WithBetterTombstoneHintsLoadedNothingIsWrittenOrShownAndTheStepAsideIsReportedOnce()
    {
        // Registering the other hint plug-in before loading makes this one step aside.
        Chainloader.Register("PelsaNia.BetterTombstoneHints", "BetterTombstoneHints", "1.0.0");
        Start();
        var grave = Die(10f, HitData.HitType.EnemyHit, Creature("$enemy_troll"));
        Frames(40);

        Assert.Equal("Viking\n[E] Open", Hover(grave));
        Assert.Equal("Viking", grave.m_worldText.text);
        Assert.Equal("", Field(grave, "PelsaNia_Cause"));
        Assert.Single(ManualLogSource.Lines, line => line.Contains("steps aside for BetterTombstoneHints (PelsaNia.BetterTombstoneHints)"));
    }

    [Fact]
    public void EmptyingTheOwnGraveRemovesItsDeathPinLeavesAnotherAuthorsAndTellsTheLarder()
    {
        Start(); Provide(Larder);
        string[] ways = { "take-all", "take-all button", "drag", "move" };
        for (int i = 0; i < ways.Length; i++)
        {
            var grave = Die(40f * i); told = null; int carried = grave.GetComponent<Container>().GetInventory().CountItems(null);
            // A death pin at the same spot from another platform user, which must survive.
            var foreign = Minimap.instance.AddPin(grave.transform.position, Minimap.PinType.Death, "$hud_mapday 3", true, false, 0L, new PlatformUserID("Steam_77"));
            Assert.Equal(2, DeathPins(grave).Length);

            if (ways[i] == "take-all") grave.Interact(LocalPlayer, false, false);
            else if (ways[i] == "take-all button")
            {
                // Another player's grave on the same spot is emptied too, and every pin stays.
                var other = GameHost.Grave(grave.transform.position, "Bob", 2, GameHost.Item("Resin", stack: 3)); carried += 3;
                // Emptying another player's grave removes no pin and tells no one.
                Open(other).m_takeAllButton.onClick.Invoke();
                Assert.Equal((0, 2, null), (Items(other), DeathPins(grave).Length, told));
                Open(grave).m_takeAllButton.onClick.Invoke();
            }
            else
            {
                // A partial take leaves the pin and tells nobody; taking the last item does.
                Open(grave); Drag(0, ways[i] == "move");
                // One stack left: the pin is kept and nobody is told.
                Assert.Equal((1, 2, null), (Items(grave), DeathPins(grave).Length, told));
                Drag(1, ways[i] == "move");
            }

            Assert.Equal((0, carried), (Items(grave), LocalPlayer.GetInventory().CountItems(null)));
            Assert.Same(foreign, Assert.Single(DeathPins(grave)));
            // World 42 and player 1 come from World and the local player; the last part is the
            // grave's ZDO id.
            Assert.Equal($"42/1/{Id(grave)};", told);
            // The emptied grave is destroyed within two frames.
            Frames(2); Assert.True(grave == null);
        }
    }

    [Fact]
    public void WithTwoMatchingPinsOrNoneNoPinIsRemoved()
    {
        Start();
        string[] cases = { "second pin", "pin too far", "pin of another day" };
        for (int i = 0; i < cases.Length; i++)
        {
            var grave = Die(40f * i); var pin = Assert.Single(DeathPins(grave));
            // A second pin 0.5 away makes two matches; the other cases move the pin 2 units in z
            // or give it day 2.
            if (i == 0) Minimap.instance.AddPin(pin.m_pos + Vector3.right * 0.5f, Minimap.PinType.Death, pin.m_name, true, false);
            else if (i == 1) pin.m_pos += Vector3.forward * 2f;
            else pin.m_name = "$hud_mapday 2";
            int pins = DeathPins(grave).Length;

            grave.Interact(LocalPlayer, false, false);

            // The case name rides in the tuple so a failure shows which case; the grave empties
            // each time but the pin count stays.
            Assert.Equal((cases[i], 0, pins), (cases[i], Items(grave), DeathPins(grave).Length));
        }
    }

    [Fact]
    public void OnlyASingleProviderOwnedByTheLarderIsTold()
    {
        Start();
        Provide(Larder); Provide(OtherLarder);
        var grave = Die(10f); grave.Interact(LocalPlayer, false, false);
        // Two providers: the pin is removed but nobody is told.
        Assert.Equal((0, null), (DeathPins(grave).Length, told));

        // Re-registering Larder drops its provider, leaving only the other owner's, which is not
        // told either.
        Product(Larder);
        grave = Die(50f); grave.Interact(LocalPlayer, false, false);
        Assert.Equal((0, null), (DeathPins(grave).Length, told));
    }
}
