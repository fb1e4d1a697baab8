/*
 * These tests check the plug-in's world features end to end. Each test builds a small scene, loads
 * the plug-in with a config text written in its own sections and keys, runs frames, and asserts on
 * game objects, ZDO values, HUD text or render settings. The helpers find live objects by exact
 * name, create networked objects paired with their ZDO, and read the hover text after one frame.
 * Static game state set by a test, such as a pending invite or a registered mod, is set before
 * Load.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Wayfarer.Tests;

/// <summary>Skip intro, instant loot, auto repair, wide mining, fog and grass, the HUD clock and timer tooltips, from the plug-in's start.</summary>
public sealed class WorldFeatureTests : PluginHost
{
    /// <summary>
    /// Matches the exact name, so spawned copies must be looked up with Unity's "(Clone)" suffix.
    /// Only objects active in the hierarchy count, so hidden effect prefabs are ignored.
    /// </summary>
    static GameObject[] Live(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).Where(g => g.activeInHierarchy && g.name == name).ToArray();
    /// <summary>
    /// Counts only active drops, so inactive templates do not count as loot on the ground.
    /// </summary>
    static ItemDrop[] Loot() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.gameObject.activeInHierarchy).ToArray();
    /// <summary>
    /// Adds the ZNetView before the component under test and returns the view's ZDO, so a test can
    /// seed or read that object's networked state.
    /// </summary>
    static (GameObject, ZDO) Thing<T>(string name) where T : Component { var g = new GameObject(name); g.AddComponent<ZNetView>(); g.AddComponent<T>(); return (g, g.GetComponent<ZNetView>().GetZDO()); }
    /// <summary>
    /// Sets the player's hover target and runs a frame so the HUD rebuilds its hover name before it
    /// is read.
    /// </summary>
    string Hover(GameObject target) { LocalPlayer.m_hovering = target; Frames(); return Hud.instance.m_hoverName.text; }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void StartupShowsTheMainMenuAtOnceUnlessAJoinIsPending(bool join, bool invite)
    {
        // The start screen must exist before Load, because the plug-in decides at start whether to
        // show the menu at once.
        var startup = GameHost.StartScreen();
        if (join) startup.QueueJoinServer("10.0.0.7:2456");
        // Both a queued join and a pending invite keep the menu hidden, so each case is tested
        // alone and the all-false case shows the menu.
        MatchmakingManager.PendingInvite = invite;
        // The static flag is cleared in finally so a failing assertion cannot leave an invite
        // pending for later tests.
        try
        {
            Load();
            Frames();
            Assert.Equal(!join && !invite, startup.GetMainMenu().activeSelf);
            Assert.Equal(!join && !invite, startup.GetMainMenu().GetComponent<Animator>().Triggers.Contains("FadeIn"));
        }
        finally { MatchmakingManager.PendingInvite = false; }
    }

    [Theory]
    [InlineData("[Funcoes]\nPular introducao = false\n", null)]
    [InlineData(null, "SkipIntro")]
    public void TheGamesOwnIntrosRunWhenSkippingIsOffOrLeftToASkipIntroMod(string config, string otherMod)
    {
        // The feature turns off for either of two reasons: the config sets it false, or another
        // mod named "SkipIntro" is registered before Load.
        var startup = GameHost.StartScreen();
        if (otherMod != null) Chainloader.Register("other." + otherMod, otherMod, "1.0.0");
        Load(config);
        Frames();
        Assert.False(startup.GetMainMenu().activeSelf);
        // In both cases the game's own intro runs, so the menu appears only after many frames, not
        // on the first one.
        Frames(601);
        Assert.True(startup.GetMainMenu().activeSelf);

        World();
        // With the skip off, a first spawn keeps the game's Valkyrie arrival and intro state.
        GameHost.LocalPlayer("Novo", 2, new Vector3(0f, 32f, 0f), firstSpawn: true);
        Frames();
        Assert.Single(Live("Valkyrie"));
        Assert.True(Game.instance.InIntro(false));
    }

    [Fact]
    public void ANewCharactersIntroIsSkippedOnceConnectedAndNoValkyrieComes()
    {
        World();
        Load();
        // The skip waits for the connection, so while still connecting the intro stays on.
        ZNet.SetConnectionStatus(ZNet.ConnectionStatus.Connecting);
        GameHost.LocalPlayer("Novo", 2, new Vector3(0f, 32f, 0f), firstSpawn: true);
        Frames(3);
        Assert.True(Game.instance.InIntro(false));
        ZNet.SetConnectionStatus(ZNet.ConnectionStatus.Connected);
        Frames();
        // Once connected the intro ends and the Valkyrie is never spawned.
        Assert.False(Game.instance.InIntro(true));
        Assert.Empty(Live("Valkyrie"));
    }

    [Fact]
    public void TheOwnerDropsACreaturesLootAtOnceAtTheBodyAndOtherClientsDoNothing()
    {
        World();
        Load();
        GameHost.Item("LeatherScraps");
        var drops = new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("LeatherScraps"), m_amountMin = 2, m_amountMax = 2 };
        var boar = new GameObject("Boar"); boar.transform.position = new Vector3(5f, 32f, 5f);
        boar.AddComponent<ZNetView>(); boar.AddComponent<CharacterDrop>().m_drops.Add(drops);
        // A 500 slash hit kills the boar, and the loot must appear on that call with no frames
        // run.
        boar.AddComponent<Character>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 500f } });

        var loot = Assert.Single(Loot());
        Assert.Equal(2, loot.m_itemData.m_stack);
        Assert.True(Vector3.Distance(loot.transform.position, new Vector3(5f, 32f, 5f)) < 1.5f);
        var ragdoll = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single();
        // The ragdoll records zero pending drops, so it has nothing left to drop later; the 600
        // frames below prove no second copy appears.
        Assert.Equal(0, ragdoll.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_drops));
        Frames(600);
        Assert.Single(Loot());

        // A body another client owns, its drops already recorded there.
        var (body, zdo) = Thing<Ragdoll>("Neck_ragdoll");
        // Owner 2002 is not the local player, and one drop is already recorded, so this client
        // must leave both the drop and the count alone.
        zdo.Set(ZDOVars.s_drops, 1); zdo.Set("drop_hash0", "LeatherScraps".GetStableHashCode()); zdo.Set("drop_amount0", 1); zdo.SetOwner(2002L);
        body.GetComponent<Ragdoll>().Setup(Vector3.zero, 0f, 0f, 1f, new GameObject("Neck").AddComponent<CharacterDrop>());
        Assert.Single(Loot());
        Assert.Equal(1, zdo.GetInt(ZDOVars.s_drops));
    }

    [Fact]
    public void OpeningTheInventoryAtAWorkbenchRepairsWhatItCan()
    {
        World();
        Load();
        var bench = new GameObject("piece_workbench"); bench.transform.position = LocalPlayer.transform.position;
        var station = bench.AddComponent<CraftingStation>();
        var spark = new GameObject("vfx_repair"); spark.SetActive(false); station.m_repairItemDoneEffects.m_effectPrefabs = new[] { spark };
        LocalPlayer.SetCraftingStation(station);
        var axe = GameHost.Item("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); axe.m_shared.m_useDurability = true;
        var forged = GameHost.Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon); forged.m_shared.m_useDurability = true; forged.m_shared.m_repairStation = "$piece_forge";
        LocalPlayer.GetInventory().AddItem(axe); LocalPlayer.GetInventory().AddItem(forged);

        // With nothing damaged, opening the inventory shows no message and spawns no repair
        // effect.
        Press(KeyCode.Tab);
        Assert.Empty(MessageHud.Lines);
        Assert.Empty(Live("vfx_repair(Clone)"));
        // Closes the inventory so the next press opens it again.
        Press(KeyCode.Tab);

        // The axe is repaired at the workbench; the sword names the forge as its repair station,
        // so it stays at 10.
        axe.m_durability = 25f; forged.m_durability = 10f;
        Press(KeyCode.Tab);
        Assert.Equal(new[] { 100f, 10f }, new[] { axe.m_durability, forged.m_durability });
        // The repair also grants Crafting skill progress, and the clone counts show one effect for
        // the one repaired item.
        Assert.Equal(0.75f, LocalPlayer.GetSkills().GetProgress(Skills.SkillType.Crafting), 3);
        Assert.Single(Live("vfx_repair(Clone)"));
        Assert.Equal("1 item(ns) reparado(s)", Assert.Single(MessageHud.Lines));
    }

    // Pieces 0-3 of 50 health; piece 3 is already broken. The pickaxe strikes piece 1 for 10 twice in one frame.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void APickaxeHitAlsoHitsEveryOtherLivePieceOnceAFrame(bool vein)
    {
        World();
        Load("[Funcoes]\nMineracao ampliada = true\nDano mineracao ampliada = 0.5\nDurabilidade mineracao ampliada = true\n");
        var pickaxe = GameHost.Item("PickaxeBronze", ItemDrop.ItemData.ItemType.Tool); pickaxe.m_shared.m_useDurability = true;
        LocalPlayer.GetInventory().AddItem(pickaxe); LocalPlayer.EquipItem(pickaxe);
        // The same check runs on both rock kinds, which store piece health differently.
        Component rock = vein ? GameHost.Vein(new Vector3(3f, 32f, 3f), 4) : GameHost.Rock(new Vector3(3f, 32f, 3f), 4);
        var zdo = rock.GetComponent<ZNetView>().GetZDO();
        // The vein keeps every piece's health in one packed string: a count, then one float per
        // piece, with piece 3 at zero. The rock keeps a "Health" value per piece instead.
        if (vein) { var pkg = new ZPackage(); pkg.Write(4); foreach (var h in new[] { 50f, 50f, 50f, 0f }) pkg.Write(h); zdo.Set(ZDOVars.s_health, pkg.GetBase64()); }
        else zdo.Set("Health3", 0f);
        Frames();

        // Child 1's collider makes piece 1 the one struck directly.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = 10f }, m_skill = Skills.SkillType.Pickaxes, m_hitCollider = rock.transform.GetChild(1).GetComponent<Collider>() };
        hit.SetAttacker(LocalPlayer);
        void Strike() { if (rock is MineRock r) r.Damage(hit); else ((MineRock5)rock).Damage(hit); }
        Strike(); Strike();

        float[] health;
        if (vein) { var pkg = new ZPackage(zdo.GetString(ZDOVars.s_health)); health = new float[pkg.ReadInt()]; for (int i = 0; i < health.Length; i++) health[i] = pkg.ReadSingle(); }
        else health = Enumerable.Range(0, 4).Select(i => zdo.GetFloat("Health" + i, 50f)).ToArray();
        // Piece 1 takes 10 twice, 50 to 30. Pieces 0 and 2 take half damage only once in the
        // frame, 50 to 45. Broken piece 3 stays at 0.
        Assert.Equal(new[] { 45f, 30f, 45f, 0f }, health);
        // Two strikes in one frame and one strike in the next frame cost the same durability, so
        // the spread's extra cost follows frames, not strike count.
        Assert.Equal(100f - 2 * 0.3f, pickaxe.m_durability, 4);

        Frames();
        Strike();
        Assert.Equal(100f - 4 * 0.3f, pickaxe.m_durability, 4);
    }

    [Theory]
    [InlineData("Padrao", Heightmap.Biome.Meadows, true, 0.01f, true)]
    [InlineData("Reduzida", Heightmap.Biome.Meadows, true, 0.0035f, true)]
    [InlineData("Desativada", Heightmap.Biome.Meadows, false, 0f, false)]
    [InlineData("Desativada", Heightmap.Biome.Mistlands, false, 0f, true)]
    public void FogModesSetTheFogEachFrame(string mode, Heightmap.Biome biome, bool fog, float density, bool mist)
    {
        World();
        // The biome is set before Load; in Mistlands the mist stays on even when fog is off.
        EnvMan.instance.m_currentBiome = biome;
        Load("[Funcoes]\nNevoa = " + mode + "\n");
        // Many frames are run so the assertions show the per-frame setting, not a value set once
        // at load.
        Frames(30);
        Assert.Equal(fog, RenderSettings.fog);
        Assert.Equal(density, RenderSettings.fogDensity, 6);
        var emitter = Live("Mist").Single();
        Assert.Equal(mist, emitter.GetComponent<ParticleSystem>().emission.enabled);
        Assert.Equal(mist, emitter.GetComponent<MistEmitter>().enabled);
    }

    [Fact]
    public void GrassModesThinHideAndRestoreTheGrass()
    {
        // Load comes before World here, so the grass mode must take effect on a world created
        // after the plug-in starts.
        Load("[Funcoes]\nGrama = Reduzida\n");
        World();
        Frames();
        var root = ClutterSystem.instance.transform.GetChild(0);
        // The reduced mode leaves 7 grass patches; the last step restores 20.
        Assert.Equal(7, root.childCount);

        Press(KeyCode.F7);
        // Buttons are found by their label, and each click moves the setting past the value shown.
        Button Cycle(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.GetComponentInChildren<Text>()?.text == label);
        Cycle("Visual").onClick.Invoke();
        Cycle("‹ Suave ›").onClick.Invoke();
        Frames(3);
        // The hidden mode deactivates the grass root and also destroys its patches.
        Assert.False(root.gameObject.activeSelf);
        Assert.Equal(0, root.childCount);

        Cycle("‹ Limpo ›").onClick.Invoke();
        Frames();
        Assert.True(root.gameObject.activeSelf);
        Assert.Equal(20, root.childCount);
    }

    [Fact]
    public void TheClockShowsDayAndTimeUnderTheMinimap()
    {
        World();
        Load();
        // With a 1800-second day, 1350 s into day 5 is three quarters of a day, which gives 18:00.
        ZNet.instance.m_netTime = 1800 * 5 + 1350;
        Frames();
        var clock = Find<Text>("Wayfarer.Clock");
        Assert.True(clock.transform.IsChildOf(Minimap.instance.m_smallRoot.transform));
        Assert.Equal("Dia 5  18:00", clock.text);
        Assert.Equal(16, clock.fontSize);

        // With the HUD hidden by the user, the clock object is removed, not only left blank.
        Hud.instance.m_userHidden = true;
        Frames();
        Assert.Null(Find<Text>("Wayfarer.Clock"));
    }

    [Fact]
    public void TheClockIn12HourFormWithLocalTimeRefreshesAtItsInterval()
    {
        World();
        Load("[HUD]\nFormato 24h = false\nHora local = true\nTamanho da fonte = 20\nIntervalo de atualizacao = 2\n");
        // 30 s is 1/60 of the day, 24 minutes past midnight, which the 12-hour form shows as 12:24
        // AM.
        ZNet.instance.m_netTime = 1800 * 7 + 30;
        Frames();
        var clock = Find<Text>("Wayfarer.Clock");
        var lines = clock.text.Split('\n');
        Assert.Equal("Dia 7  12:24 AM", lines[0]);
        // The second line is the local clock, so only its format can be checked.
        Assert.Matches(@"^\d\d:\d\d [AP]M$", lines[1]);
        Assert.Equal(20, clock.fontSize);

        ZNet.instance.m_netTime = 1800 * 7 + 975;
        // The game time jumps here, but the text keeps the old time for 59 frames, so the clock is
        // not rewritten each frame.
        Frames(59);
        Assert.StartsWith("Dia 7  12:24 AM", clock.text);
        Frames(70);
        Assert.StartsWith("Dia 7  01:01 PM", clock.text);
    }

    [Fact]
    public void LookingAtSomethingWithARunningTimerShowsTheTimeLeft()
    {
        World();
        Load();
        long now = ZNet.instance.GetTime().Ticks;
        var (fermenter, fz) = Thing<Fermenter>("Fermenter"); fz.Set(ZDOVars.s_content, 1); fz.Set(ZDOVars.s_startTime, now);
        var (plant, _) = Thing<Plant>("Carrot"); plant.GetComponent<Plant>().m_growTimeMax = 4000f;
        var (oven, cz) = Thing<CookingStation>("Oven"); var cooking = oven.GetComponent<CookingStation>(); cooking.m_slots = new Transform[2];
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = GameHost.Item("RawMeat").m_dropPrefab.GetComponent<ItemDrop>(), m_cookTime = 25f });
        // The cook time is 25 s and 20.5 have passed, so 4.5 s remain, shown as 0:05.
        cz.Set("slot1", "RawMeat"); cz.Set("slot1", 20.5f);
        var (smelter, sz) = Thing<Smelter>("Smelter"); var lever = new GameObject("Switch"); lever.transform.SetParent(smelter.transform, false); lever.AddComponent<Switch>();
        sz.Set(ZDOVars.s_queued, 2); sz.Set(ZDOVars.s_fuel, 3f); sz.Set(ZDOVars.s_bakeTimer, 10f);
        var (hive, hz) = Thing<Beehive>("Beehive"); hz.Set(ZDOVars.s_product, 200f);
        // A 90-minute respawn picked just now leaves 1:30:00.
        var (bush, bz) = Thing<Pickable>("Raspberries"); bush.GetComponent<Pickable>().m_respawnTimeMinutes = 90f; bz.Set(ZDOVars.s_picked, true); bz.Set(ZDOVars.s_pickedTime, now);
        // 65 seconds of taming left is shown as 1:05.
        var (wolf, tz) = Thing<Tameable>("Wolf"); tz.Set(ZDOVars.s_tameTimeLeft, 65f);
        var (egg, ez) = Thing<EggGrow>("Egg"); ez.Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds());
        var (chick, _) = Thing<Growup>("Chick"); chick.AddComponent<BaseAI>(); chick.AddComponent<Character>();
        Frames();

        Assert.Equal("Fermenter\nTempo restante: 40:00", Hover(fermenter));
        // A 4000 s grow time is 1:06:40, and the timer follows the game's own status line.
        Assert.Equal("Carrot\nGrowing\nTempo restante: 1:06:40", Hover(plant));
        Assert.Equal("Oven\nTempo restante: 0:05", Hover(oven));
        // The smelter's timer is shown when the player looks at its Switch child.
        Assert.Equal("Switch\nTempo restante: 0:20", Hover(lever));
        Assert.Equal("Beehive\nTempo restante: 16:40", Hover(hive));
        Assert.Equal("Raspberries\nTempo restante: 1:30:00", Hover(bush));
        Assert.Equal("Wolf\nTempo restante: 1:05", Hover(wolf));
        Assert.Equal("Egg\nTempo restante: 30:00", Hover(egg));
        Assert.Equal("Chick\nTempo restante: 50:00", Hover(chick));

        // Once the slot's status changes, the oven shows no timer. Switching the setting off
        // removes all timers.
        cz.Set("slotstatus1", 1);
        Assert.Equal("Oven", Hover(oven));
        Plugin.Settings.ShowTimers.Value = false;
        Assert.Equal("Fermenter", Hover(fermenter));
    }
}
