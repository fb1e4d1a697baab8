/*
 * Integration tests that build a game world through the PluginHost base, load the plug-in with
 * optional config text, then press keys and click menu buttons frame by frame. Assertions read
 * back both the visible menu, found by button captions, title texts and anchored positions, and
 * the config file on disk, so every click is checked for its saved line as well as its effect on
 * screen. Most helpers search inside Panel, so the menu must be open before they are used.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Wayfarer.Tests;

/// <summary>The plug-in's load, conflict detection and the F7 config menu, driven as the player would.</summary>
public sealed class ConfigMenuTests : PluginHost
{
    /// <summary>
    /// Null while the menu is closed, which the tests use to check open and closed state.
    /// </summary>
    static RectTransform Panel => Find<RectTransform>("Wayfarer.Config");
    static string Caption(Button button) => button.GetComponentInChildren<Text>(true).text;
    static float Y(Component c) => ((RectTransform)c.transform).anchoredPosition.y;
    static float X(Component c) => ((RectTransform)c.transform).anchoredPosition.x;
    /// <summary>
    /// Frames run after the click so effects applied on later updates are in place before the
    /// assertions.
    /// </summary>
    static Button Click(Button button) { button.onClick.Invoke(); Frames(); return button; }
    /// <summary>
    /// First throws if no button carries the caption.
    /// </summary>
    static Button Named(string caption) => Panel.GetComponentsInChildren<Button>().First(b => Caption(b) == caption);
    static Text Title(string title) => Panel.GetComponentsInChildren<Text>().First(t => t.text == title);
    // A row's toggle sits 4 below its title; a − / + row has its buttons and value on the title's line.
    static Button Toggle(string title) { var t = Title(title); return t.transform.parent.GetComponentsInChildren<Button>().First(b => Y(b) == Y(t) - 4); }
    /// <summary>
    /// The minus and plus buttons share the title's y and are told apart only by their x positions;
    /// Value finds the text between them by its own x.
    /// </summary>
    static Button Step(string title, bool plus) { var t = Title(title); return t.transform.parent.GetComponentsInChildren<Button>().First(b => Y(b) == Y(t) && X(b) == (plus ? 365 : 175)); }
    static string Value(string title) { var t = Title(title); return t.transform.parent.GetComponentsInChildren<Text>().First(v => Y(v) == Y(t) && X(v) == 211).text; }
    /// <summary>
    /// The warning is matched as the one text at the left margin with font size 12 among the
    /// inventory rows; Single throws if there is none or more than one.
    /// </summary>
    static Text WarningLine => Title("Slots extras").transform.parent.GetComponentsInChildren<Text>().Single(t => X(t) == 30 && t.fontSize == 12);
    /// <summary>
    /// Reads the file from disk and returns what follows "key = ", so a setting is checked as
    /// written, not only as held in memory; keys are the unaccented config names, not the menu
    /// titles.
    /// </summary>
    string Saved(string key) => File.ReadAllLines(ConfigFile).Single(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);
    /// <summary>
    /// Switches the menu to a section by clicking its tab.
    /// </summary>
    void Section(string name) => Click(Named(name));

    [Fact]
    public void F7OpensTheMenuAndAToggleIsWrittenToTheConfigFileAtOnce()
    {
        // World first, then load, then a frame for the plug-in to start; until F7 the panel does
        // not exist.
        World();
        Load();
        Frames();
        Assert.Null(Panel);

        Press(KeyCode.F7);
        Assert.NotNull(Panel);
        Assert.Equal("woodpanel", Panel.GetComponent<Image>().sprite.name);
        // While open, the menu blocks game input, so Tab does not open the inventory.
        Assert.True(GUIManager.InputBlocked);
        Press(KeyCode.Tab);
        Assert.False(InventoryGui.IsVisible());

        Section("Jogabilidade");
        // The selected tab is drawn in the orange color and the others in beige.
        Assert.Equal(GUIManager.Instance.ValheimOrange, Named("Jogabilidade").GetComponentInChildren<Text>().color);
        Assert.Equal(GUIManager.Instance.ValheimBeige, Named("HUD").GetComponentInChildren<Text>().color);
        Assert.Equal("Desativado", Caption(Toggle("Mineração Ampliada")));
        Assert.Equal("false", Saved("Mineracao ampliada"));

        // Each click writes the file at once and updates the setting value in memory.
        Assert.Equal("Ativado", Caption(Click(Toggle("Mineração Ampliada"))));
        Assert.Equal("true", Saved("Mineracao ampliada"));
        Assert.True(Plugin.Settings.MiningWide.Value);
        Assert.Equal("Desativado", Caption(Click(Toggle("Mineração Ampliada"))));
        Assert.Equal("false", Saved("Mineracao ampliada"));
    }

    [Fact]
    public void LoadLogsItsLineWritesEverySectionAndUsesTheValuesOfAnExistingConfigFile()
    {
        var inventory = World().GetInventory();
        // The supplied file moves the menu key to F8 and sets five expanded rows, so the inventory
        // has height 5 and F7 no longer opens anything.
        Load("[Menu]\nAtalho = F8\n\n[Inventario]\nExpandir inventario = true\nLinhas = 5\n");
        Frames();

        Assert.Contains("[Info:Wayfarer] Wayfarer 1.0.4 carregado. Menu: F8", ManualLogSource.Lines);
        var sections = File.ReadAllLines(ConfigFile).Where(l => l.StartsWith("[")).ToArray();
        // Every section is written, in this order, including those the supplied text did not
        // contain.
        Assert.Equal(new[] { "[Atalhos diretos]", "[Cheats]", "[Funcoes]", "[General]", "[HUD]", "[Inventario]", "[Menu]", "[Server]" }, sections);
        Assert.Equal(5, inventory.GetHeight());
        Press(KeyCode.F7);
        Assert.Null(Panel);
    }

    [Fact]
    public void PlugInsListedByTheChainloaderLockTheirFeatures()
    {
        // Four plug-ins are registered before load: one by a specific id and three under unrelated
        // ids whose names match features, so detection must look at names as well as ids.
        Chainloader.Register("shudnal.ExtraSlots", "Extra Slots", "1.0.0");
        Chainloader.Register("other.loot", "InstantMonsterDrop", "1.0.0");
        Chainloader.Register("other.repair", "AutoRepair", "1.0.0");
        Chainloader.Register("other.intro", "SkipIntro", "1.0.0");
        var inventory = World().GetInventory();
        Load("[Inventario]\nExpandir inventario = true\nLinhas = 7\n");
        Frames();

        const string blocked = "inventário (ExtraSlots/similar), loot instantâneo, reparo automático, skip intro";
        Assert.Contains("[Warning:Wayfarer] Funções controladas por outros mods, bloqueadas neste menu: " + blocked, ManualLogSource.Lines);
        // The inventory feature is locked, so the file's expansion with 7 rows is not applied and
        // the height stays 4.
        Assert.Equal(4, inventory.GetHeight());

        Press(KeyCode.F7);
        // The header line found at its fixed y under the title begins with the same blocked list
        // as the log warning.
        Assert.StartsWith("Outro mod controla: " + blocked + ".", Title("WAYFARER").transform.parent.GetComponentsInChildren<Text>().Single(t => Y(t) == -44).text);
        Section("Jogabilidade");
        foreach (var title in new[] { "Pular introdução", "Loot instantâneo", "Reparo automático" })
            Assert.False(Toggle(title).interactable);
        // Invoking onClick bypasses interactable, yet the caption still reads "Outro mod" and the
        // saved value reads true.
        Assert.Equal("Outro mod", Caption(Click(Toggle("Pular introdução"))));
        Assert.Equal("true", Saved("Pular introducao"));
        // Features not claimed by any registered plug-in stay interactive.
        Assert.True(Toggle("Mineração Ampliada").interactable);

        Section("Inventário");
        foreach (var title in new[] { "Expandir inventário", "Slots extras", "Organizar inventário", "Guardar rápido" })
            Assert.Equal("Outro mod", Caption(Toggle(title)));
        Assert.False(Step("Linhas", true).interactable);
        // Clicking the locked extra-slots toggle leaves it saved as false and the inventory at 4
        // rows.
        Click(Toggle("Slots extras"));
        Assert.Equal("false", Saved("Slots extras"));
        Assert.Equal(4, inventory.GetHeight());
    }

    [Fact]
    public void StepsStayWithinTheirBoundsAndModesCycleThroughThreeValues()
    {
        World();
        Load();
        Frames();
        Press(KeyCode.F7);

        // Clicks are invoked back to back without running frames, so the shown value and the saved
        // line are updated within each click.
        void Clicks(string title, bool plus, int count) { var button = Step(title, plus); for (int i = 0; i < count; i++) button.onClick.Invoke(); }
        // Seventeen presses up stop at 32 px and twenty-three down stop at 10 px, so the font
        // range is 10 to 32 and overshooting is clamped.
        Clicks("Fonte", true, 17);
        Assert.Equal("32 px", Value("Fonte"));
        Clicks("Fonte", false, 23);
        Assert.Equal("10 px", Value("Fonte"));
        Assert.Equal("10", Saved("Tamanho da fonte"));
        // The refresh interval clamps at 0.25 s and 5.00 s and is shown with two decimals.
        Clicks("Atualização", false, 2);
        Assert.Equal("0.25 s", Value("Atualização"));
        Clicks("Atualização", true, 20);
        Assert.Equal("5.00 s", Value("Atualização"));

        Section("Inventário");
        // Rows clamp to 4 through 9, and the value also shows slots at eight per row: 9 rows give
        // 72, 4 give 32.
        Clicks("Linhas", true, 4);
        Assert.Equal("9 linhas · 72 slots", Value("Linhas"));
        Clicks("Linhas", false, 6);
        Assert.Equal("4 linhas · 32 slots", Value("Linhas"));
        Assert.Equal("4", Saved("Linhas"));
        // Base weight moves in steps of 50: four steps down stop at 300, one up saves 350, and
        // fifty-four more are capped at 3000 kg.
        Clicks("Peso base", false, 4);
        Assert.Equal("300 kg", Value("Peso base"));
        Clicks("Peso base", true, 1);
        Assert.Equal("350", Saved("Peso base"));
        Clicks("Peso base", true, 54);
        Assert.Equal("3000 kg", Value("Peso base"));
        // Range clamps to 5 through 50 m.
        Clicks("Alcance", true, 7);
        Assert.Equal("50 m", Value("Alcance"));
        Clicks("Alcance", false, 12);
        Assert.Equal("5 m", Value("Alcance"));

        Section("Visual");
        var fog = Toggle("Névoa");
        // A three-valued mode advances on each click of its row button and wraps back to the first
        // value; captions are framed by ‹ ›.
        Assert.Equal(new[] { "‹ Suave ›", "‹ Limpo ›", "‹ Original ›" }, new[] { Caption(Click(fog)), Caption(Click(fog)), Caption(Click(fog)) });
        var grass = Toggle("Grama");
        Assert.Equal("‹ Suave ›", Caption(Click(grass)));
        // The caption shows Suave while the file stores Reduzida, so shown and stored names
        // differ.
        Assert.Equal("Reduzida", Saved("Grama"));
        Section("Jogabilidade");
        var damage = Toggle("Dano ampliado");
        Assert.Equal(new[] { "‹ 50% ›", "‹ 25% ›", "‹ 100% ›" }, new[] { Caption(Click(damage)), Caption(Click(damage)), Caption(Click(damage)) });
        // After a full cycle the mode is back at 100%, which is stored as 1.
        Assert.Equal("1", Saved("Dano mineracao ampliada"));
    }

    [Fact]
    public void EveryClosePathUnblocksInputAndTheMenuStaysShutOverOtherScreensOrAHeldItem()
    {
        var inventory = World().GetInventory();
        // The stone is later picked up to hold an item on the cursor.
        var stone = GameHost.Item("Stone", stack: 5);
        inventory.AddItem(stone);
        Load();
        Frames();

        // Open and Closed check the panel and input blocking together, so every close path must
        // also give input back to the game.
        void Open() { Press(KeyCode.F7); Assert.NotNull(Panel); Assert.True(GUIManager.InputBlocked); }
        void Closed() { Frames(); Assert.Null(Panel); Assert.False(GUIManager.InputBlocked); }
        // Closing is tried by the menu key, Escape, the × and Fechar buttons, and loss of
        // application focus.
        Open(); Press(KeyCode.F7); Closed();
        Open(); Press(KeyCode.Escape); Closed();
        Open(); Click(Named("×")); Closed();
        Open(); Click(Named("Fechar")); Closed();
        Open(); Application.SetFocused(false); Frames(); Closed();
        Application.SetFocused(true);

        // With any of these native screens visible, F7 neither opens the menu nor blocks input;
        // each screen is destroyed so the next type is tried alone.
        foreach (var type in new[] { typeof(Chat), typeof(Console), typeof(Menu), typeof(TextInput) })
        {
            var screen = new GameObject(type.Name).AddComponent(type);
            type.GetField("m_visible").SetValue(screen, true);
            Press(KeyCode.F7);
            Assert.Null(Panel);
            Assert.False(GUIManager.InputBlocked);
            Object.Destroy(screen.gameObject);
        }

        // Clicking the stone's cell puts it on the cursor, so F7 is refused with a message and the
        // inventory stays open; clicking the cell again puts it back, after which F7 opens the
        // menu and hides the inventory.
        InventoryGui.instance.Show(null);
        InventoryGui.instance.m_playerGrid.Click(stone.m_gridPos);
        Press(KeyCode.F7);
        Assert.Null(Panel);
        Assert.True(InventoryGui.IsVisible());
        Assert.Contains("Solte o item do cursor antes de abrir o menu.", MessageHud.Lines);
        InventoryGui.instance.m_playerGrid.Click(stone.m_gridPos);
        Open();
        Assert.False(InventoryGui.IsVisible());

        // Lethal damage closes the open menu, and afterwards F7 opens nothing.
        LocalPlayer.Damage(new HitData { m_damage = { m_damage = 1000f } });
        Closed();
        Press(KeyCode.F7);
        Assert.Null(Panel);
    }

    [Fact]
    public void AResizeTheItemsCannotFitKeepsTheSettingAndShowsWhy()
    {
        var inventory = World().GetInventory();
        Load("[Inventario]\nExpandir inventario = true\nLinhas = 5\n");
        Frames();
        // Five rows of eight give 40 slots, so forty items fill every one.
        for (int i = 0; i < 40; i++) inventory.AddItem(GameHost.Item("Item" + i));
        Assert.Equal(40, inventory.GetAllItems().Count);
        Press(KeyCode.F7);
        Section("Inventário");
        const string reason = "Sem espaço para recolher os itens. Libere espaços ou guarde itens em um baú e tente novamente.";

        // Turning expansion off would shrink the grid below the 40 slots the items need, so the
        // click is refused: the caption and saved value stay on and the warning line gives the
        // reason.
        Assert.Equal("Ativado", Caption(Click(Toggle("Expandir inventário"))));
        Assert.Equal("true", Saved("Expandir inventario"));
        Assert.Equal(reason, WarningLine.text);

        // Lowering rows to 4 is refused for the same reason, leaving 5 rows, the saved 5 and all
        // 40 items.
        Click(Step("Linhas", false));
        Assert.Equal("5 linhas · 40 slots", Value("Linhas"));
        Assert.Equal("5", Saved("Linhas"));
        Assert.Equal(5, inventory.GetHeight());
        Assert.Equal(40, inventory.GetAllItems().Count);
    }
}
