/*
 * Builds and runs a tabbed wooden settings panel on the Jotunn front GUI canvas. The panel is
 * built lazily the first time it opens. Tick watches the menu key, Escape, window focus and player
 * death, and rescales the panel while it is open. Closing is only requested through closePending
 * and is carried out in LateTick. Every control writes a BepInEx ConfigEntry, saves the config and
 * calls Refresh, which rereads all settings and redraws every label. Input blocking is tracked in
 * blocked so that each BlockInput(true) gets one matching BlockInput(false), and card background
 * sprites are cached in a static dictionary that Dispose releases.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Wayfarer
{
  /// <summary>
  /// Painel em abas em madeira, aberto pela tecla do menu.
  /// O jogo segue rodando, mas o bloqueio de entrada impede atuar no mundo
  /// enquanto ele está aberto.
  /// </summary>
  internal sealed class ConfigPanel : IDisposable
  {
    private readonly Plugin plugin;
    /// <summary>
    /// Stays null until Ensure succeeds, and its active state is what IsOpen reports.
    /// </summary>
    private GameObject root;

    /// <summary>
    /// The four names label the nav buttons and name the section objects, so their count must match
    /// sectionRoots and navButtons.
    /// </summary>
    private static readonly string[] SectionNames = { "HUD", "Jogabilidade", "Inventário", "Visual" };
    /// <summary>
    /// Static, so it is shared by every panel instance; it is keyed by card pixel height.
    /// </summary>
    private static readonly Dictionary<int, Sprite> cardSprites = new Dictionary<int, Sprite>();
    /// <summary>
    /// One slot per element of Entries, filled by BoolRow; Refresh reads every slot, and the four
    /// Build methods together fill indexes 0 to 13.
    /// </summary>
    private readonly Button[] toggles = new Button[14];
    private readonly GameObject[] sectionRoots = new GameObject[4];
    private readonly Button[] navButtons = new Button[4];
    private Text rowValue;
    private Text weightValue;
    private Text rangeValue;
    private Text clockFontValue;
    private Text clockIntervalValue;
    private Text conflictLine;
    private Text warning;
    private Button fogButton;
    private Button grassButton;
    private Button damageButton;
    private Button fewerRows;
    private Button moreRows;
    private const float PanelWidth = 730f;
    private const float PanelHeight = 620f;
    /// <summary>
    /// Content starts below the nav row, which ends at 66 + 32 = 98.
    /// </summary>
    private const float ContentTop = 110f;
    /// <summary>
    /// Index of the visible tab; Open resets it to 0.
    /// </summary>
    private int section;
    /// <summary>
    /// True while this panel holds GUIManager.BlockInput(true).
    /// </summary>
    private bool blocked;
    /// <summary>
    /// Set by buttons, keys and Tick, and consumed by LateTick.
    /// </summary>
    private bool closePending;

    internal bool IsOpen => root != null && root.activeSelf;

    internal ConfigPanel(Plugin plugin) { this.plugin = plugin; }

    /// <summary>
    /// Interfaces do jogo que disputam o mouse com o painel.
    /// </summary>
    internal static bool Busy()
    {
      // True when the inventory or any interface checked by BusyExceptInventory is showing.
      return InventoryGui.IsVisible() || BusyExceptInventory();
    }

    internal static bool BusyExceptInventory()
    {
      return Minimap.IsOpen()
        || Console.IsVisible()
        || Menu.IsVisible()
        || TextInput.IsVisible()
        || StoreGui.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus());
    }

    /// <summary>
    /// Builds a new array on each access; its order defines the toggle index used by Refresh,
    /// Toggle, Conflict and the BoolRow calls, for example 0 is SkipIntro and 13 is
    /// MiningDurability.
    /// </summary>
    private ConfigEntry<bool>[] Entries => new[]
    {
      plugin.Settings.SkipIntro,
      plugin.Settings.InstantLoot,
      plugin.Settings.AutoRepair,
      plugin.Settings.ExpandInventory,
      plugin.Settings.IncreaseWeight,
      plugin.Settings.ExtraSlots,
      plugin.Settings.OrganizeInventory,
      plugin.Settings.ClockEnabled,
      plugin.Settings.ShowLocalTime,
      plugin.Settings.Clock24h,
      plugin.Settings.QuickStore,
      plugin.Settings.ShowTimers,
      plugin.Settings.MiningWide,
      plugin.Settings.MiningDurability
    };

    /// <summary>
    /// Any mode other than Desativada or Reduzida is shown as "Original".
    /// </summary>
    private static string FogLabel(FogMode mode) => mode == FogMode.Desativada ? "Limpo" : mode == FogMode.Reduzida ? "Suave" : "Original";
    private static string GrassLabel(GrassMode mode) => mode == GrassMode.Desativada ? "Limpo" : mode == GrassMode.Reduzida ? "Suave" : "Original";

    /// <summary>
    /// Indexes 3, 5, 6 and 10 (expand, extra slots, organize, quick store) follow the inventory
    /// conflict flag, and 0 to 2 follow their own flags; every other index is never in conflict.
    /// </summary>
    private bool Conflict(int index)
    {
      switch (index)
      {
        case 3: case 5: case 6: case 10: return plugin.InventoryConflict;
        case 2: return plugin.RepairConflict;
        case 1: return plugin.LootConflict;
        case 0: return plugin.IntroConflict;
      }
      return false;
    }

    private void Ensure()
    {
      // Returns if the panel is already built or the front canvas does not exist yet; in the
      // second case root stays null and Open gives up.
      if (root != null || GUIManager.CustomGUIFront == null) return;

      root = GUIManager.Instance.CreateWoodpanel(
        GUIManager.CustomGUIFront.transform, Widgets.Center, Widgets.Center,
        Vector2.zero, PanelWidth, PanelHeight, false);
      root.name = "Wayfarer.Config";
      Widgets.Text(root.transform, "WAYFARER", 0, 17, PanelWidth, 40, 30).alignment = TextAnchor.MiddleCenter;
      // The × button only requests a close, and LateTick performs it.
      Widgets.Button(root.transform, "×", 661, 21, 40, 34, () => closePending = true);
      conflictLine = Widgets.Text(root.transform, "", 30, 44, 640, 18, 13);

      string[] names = SectionNames;
      for (int i = 0; i < names.Length; i++)
      {
        // A per-iteration copy, so each lambda keeps its own tab; capturing the shared loop
        // variable would make every button see its final value, 4.
        int index = i;
        // Buttons are 164 wide on a 173 step, so i = 3 starts at x 543 with 9 px gaps.
        navButtons[i] = Widgets.Button(root.transform, names[i], 24 + i * 173, 66, 164, 32, () => SelectSection(index));
      }

      // Each section root is created before its contents so that the Build method parents
      // everything to it; the current section value decides which root starts active.
      BuildHud(BeginSection(0));
      BuildGameplay(BeginSection(1));
      BuildInventory(BeginSection(2));
      BuildVisual(BeginSection(3));

      Widgets.Text(root.transform, "F7 / Esc: fechar · Guardar: K · Comidas: Z/X/C · Poções: Num 1–3 · Munições: Num 4–6", 30, 544, 670, 20, 14);
      Widgets.Text(root.transform, "✓ Alterações salvas automaticamente", 30, 570, 440, 35, 12);
      Widgets.Button(root.transform, "Fechar", 541, 570, 160, 35, () => closePending = true);
      // Built hidden; Open activates it.
      root.SetActive(false);
    }

    private Transform BeginSection(int index)
    {
      // Each section root covers the whole panel, so section content uses panel coordinates.
      RectTransform panel = Widgets.Rect("Section" + SectionNames[index], root.transform, 0, 0, PanelWidth, PanelHeight);
      sectionRoots[index] = panel.gameObject;
      panel.gameObject.SetActive(index == section);
      return panel;
    }

    private void SelectSection(int index)
    {
      section = index;
      for (int i = 0; i < sectionRoots.Length; i++) if (sectionRoots[i] != null) sectionRoots[i].SetActive(i == section);
      RefreshNav();
    }

    private void RefreshNav()
    {
      for (int i = 0; i < navButtons.Length; i++)
      {
        if (navButtons[i] == null) continue;
        Widgets.Label(navButtons[i], SectionNames[i]);
        // The active tab is drawn orange and the others beige; both legacy Text and TextMeshPro
        // labels are colored because the button may carry either.
        Color color = i == section ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
        Text text = navButtons[i].GetComponentInChildren<Text>();
        if (text != null) text.color = color;
        TMPro.TMP_Text tmp = navButtons[i].GetComponentInChildren<TMPro.TMP_Text>();
        if (tmp != null) tmp.color = color;
      }
    }

    private void BuildHud(Transform parent)
    {
      // top advances row by row, while cardTop keeps the start so the card spans from 6 px above
      // the title to 8 px below the last row.
      float top = ContentTop, cardTop = top;
      top = Section(parent, top, "HUD");
      top = BoolRow(parent, 7, "Relógio", "Dia atual e horário do jogo abaixo do minimapa.", top);
      top = BoolRow(parent, 8, "Hora local", "Horário do computador abaixo do jogo.", top);
      top = BoolRow(parent, 9, "Formato 24h", "Desativado usa 12h com AM/PM.", top);
      top = BoolRow(parent, 11, "Temporizadores", "Tempo restante ao olhar para processos.", top);
      Widgets.Text(parent, "Fonte", 50, top, 120, 30, 17);
      // The font size steps by 1 and is clamped to 10 to 32 in ChangeClockFont.
      Widgets.Button(parent, "−", 175, top, 32, 30, () => ChangeClockFont(-1));
      clockFontValue = Widgets.Text(parent, "", 211, top, 150, 30, 16);
      clockFontValue.alignment = TextAnchor.MiddleCenter;
      Widgets.Button(parent, "+", 365, top, 32, 30, () => ChangeClockFont(1));
      // Stepper rows take 32 px, against 48 px for BoolRow.
      top += 32;
      Widgets.Text(parent, "Atualização", 50, top, 120, 30, 17);
      // The interval steps by 0.25 s and is clamped to 0.25 to 5 s in ChangeClockInterval.
      Widgets.Button(parent, "−", 175, top, 32, 30, () => ChangeClockInterval(-0.25f));
      clockIntervalValue = Widgets.Text(parent, "", 211, top, 150, 30, 16);
      clockIntervalValue.alignment = TextAnchor.MiddleCenter;
      Widgets.Button(parent, "+", 365, top, 32, 30, () => ChangeClockInterval(0.25f));
      top += 32f;
      Card(parent, cardTop - 6f, top + 8f);
    }

    private void BuildGameplay(Transform parent)
    {
      float top = ContentTop, cardTop = top;
      top = Section(parent, top, "JOGABILIDADE");
      top = BoolRow(parent, 0, "Pular introdução", "Pula o vídeo e a chegada de novos personagens.", top);
      top = BoolRow(parent, 1, "Loot instantâneo", "Loot liberado na morte, sem esperar o corpo.", top);
      top = BoolRow(parent, 2, "Reparo automático", "Repara tudo ao abrir a bancada.", top);
      top = BoolRow(parent, 12, "Mineração Ampliada", "Picareta atinge as demais partes da mesma formação.", top);

      // TriRow does not advance top, so the caller adds the same 48 px that a BoolRow uses.
      damageButton = TriRow(parent, top, "Dano ampliado", "Fração do dano nas demais partes.",
        MiningDamageLabel(plugin.Settings.MiningDamage.Value), CycleMiningDamage);
      top += 48f;
      top = BoolRow(parent, 13, "Gastar durabilidade", "Partes extras também gastam durabilidade.", top);
      Card(parent, cardTop - 6f, top + 8f);
    }

    private void BuildInventory(Transform parent)
    {
      float top = ContentTop, cardTop = top;
      top = Section(parent, top, "INVENTÁRIO");
      top = BoolRow(parent, 3, "Expandir inventário", "Mais linhas de 8 espaços.", top);
      Widgets.Text(parent, "Linhas", 50, top, 120, 30, 17);
      // The row buttons are kept so that Refresh can disable them during an inventory conflict.
      fewerRows = Widgets.Button(parent, "−", 175, top, 32, 30, () => ChangeRows(-1));
      rowValue = Widgets.Text(parent, "", 211, top, 150, 30, 16);
      rowValue.alignment = TextAnchor.MiddleCenter;
      moreRows = Widgets.Button(parent, "+", 365, top, 32, 30, () => ChangeRows(1));
      top += 32;

      top = BoolRow(parent, 4, "Aumentar peso máximo", "Peso base ajustável; bônus continuam.", top);
      Widgets.Text(parent, "Peso base", 50, top, 120, 30, 17);
      Widgets.Button(parent, "−", 175, top, 32, 30, () => ChangeWeight(-50));
      weightValue = Widgets.Text(parent, "", 211, top, 150, 30, 16);
      weightValue.alignment = TextAnchor.MiddleCenter;
      Widgets.Button(parent, "+", 365, top, 32, 30, () => ChangeWeight(50));
      top += 32;

      top = BoolRow(parent, 5, "Slots extras", "6 equipamentos + 3 comidas + 3 poções + 3 munições.", top);
      // Shows a resize error, the inventory notice or a default hint, and 38 px are reserved for
      // it.
      warning = Widgets.Text(parent, "", 30, top + 2, 660, 34, 12);
      top += 38f;
      top = BoolRow(parent, 6, "Organizar inventário", "Botão Organizar abaixo do peso.", top);
      top = BoolRow(parent, 10, "Guardar rápido", "Guarda itens iguais nos baús próximos (tecla).", top);

      Widgets.Text(parent, "Alcance", 50, top, 120, 30, 17);
      // The range steps by 5 m and is clamped to 5 to 50 m in ChangeRange.
      Widgets.Button(parent, "−", 175, top, 32, 30, () => ChangeRange(-5));
      rangeValue = Widgets.Text(parent, "", 211, top, 150, 30, 16);
      rangeValue.alignment = TextAnchor.MiddleCenter;
      Widgets.Button(parent, "+", 365, top, 32, 30, () => ChangeRange(5));
      top += 32;
      Card(parent, cardTop - 6f, top + 8f);
    }

    private void BuildVisual(Transform parent)
    {
      float top = ContentTop, cardTop = top;
      top = Section(parent, top, "VISUAL");
      fogButton = TriRow(parent, top, "Névoa", "Densidade da névoa do ambiente.",
        FogLabel(plugin.Settings.Fog.Value), CycleFog);
      top += 48f;
      grassButton = TriRow(parent, top, "Grama", "Quantidade de grama no ambiente.",
        GrassLabel(plugin.Settings.Grass.Value), CycleGrass);
      top += 48f;
      Card(parent, cardTop - 6f, top + 8f);
    }

    /// <summary>
    /// Coverage of pixel (x, y) in a w×h rounded rectangle with corner radius r. dx and dy measure
    /// how far the pixel lies beyond the rectangle shrunk by r, giving about one pixel of soft
    /// edge. For w 702 and r 8, x 0 on a middle row gives dx = 350.5 − 342.5 = 8 and alpha 0.5,
    /// while x 4 gives dx 4 and alpha 1.
    /// </summary>
    private static float RoundedAlpha(float x, float y, float w, float h, float r)
    {
      float dx = Mathf.Max(Mathf.Abs(x - (w - 1) / 2f) - ((w - 1) / 2f - r), 0f);
      float dy = Mathf.Max(Mathf.Abs(y - (h - 1) / 2f) - ((h - 1) / 2f - r), 0f);
      return Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
    }

    private void Card(Transform parent, float top, float bottom)
    {
      // Sprites are cached per rounded height, so sections of equal height share one texture.
      int height = Mathf.RoundToInt(bottom - top);
      if (!cardSprites.TryGetValue(height, out Sprite card))
      {
        // 702 px placed at x 14 centers the card in the 730 px panel.
        const int width = 702;
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        Color highlight = new Color(0.82f, 0.75f, 0.6f, 0.13f), shadow = new Color(0.055f, 0.045f, 0.035f, 0.55f);
        for (int y = 0; y < height; y++)
          for (int x = 0; x < width; x++)
          {
            // The highlight survives only in the ring between the outer shape and the shape inset
            // by one pixel, which forms a thin light outline.
            float lo = highlight.a * RoundedAlpha(x, y, width, height, 8f) * (1f - RoundedAlpha(x - 1, y - 1, width - 2, height - 2, 7f));
            float sa = shadow.a * RoundedAlpha(x - 1, y - 1, width - 2, height - 2, 7f);
            // Composites the shadow over the outline; the color sums are divided by a to undo
            // premultiplication, and near-zero alpha becomes clear so nothing is divided by almost
            // zero.
            float a = sa + lo * (1f - sa);
            Color c = a > 0.001f ? new Color((shadow.r * sa + highlight.r * lo * (1f - sa)) / a, (shadow.g * sa + highlight.g * lo * (1f - sa)) / a, (shadow.b * sa + highlight.b * lo * (1f - sa)) / a, a) : Color.clear;
            texture.SetPixel(x, y, new Color(c.r, c.g, c.b, a));
          }
        // Apply uploads the SetPixel writes to the GPU texture the sprite uses.
        texture.Apply();
        card = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f));
        card.name = "Wayfarer.Card" + height;
        cardSprites[height] = card;
      }
      RectTransform rect = Widgets.Rect("Card", parent, 14, top, 702, height);
      Image image = rect.gameObject.AddComponent<Image>();
      image.sprite = card;
      image.type = Image.Type.Simple;
      // The card does not take raycasts, so clicks reach the controls above it.
      image.raycastTarget = false;
      // The card is created after the rows, so it is moved to the first sibling position to draw
      // behind them.
      rect.SetAsFirstSibling();
    }

    private float Section(Transform parent, float y, string title)
    {
      Widgets.Text(parent, title, 14, y, 702, 26, 20).alignment = TextAnchor.MiddleCenter;
      // A title takes 32 px.
      return y + 32;
    }

    private float BoolRow(Transform parent, int index, string title, string desc, float y)
    {
      Widgets.Text(parent, title, 30, y, 510, 24, 18);
      Widgets.Text(parent, desc, 30, y + 23, 522, 22, 14);
      // The label starts empty and Refresh fills it; the lambda captures this call's index.
      toggles[index] = Widgets.Button(parent, "", 565, y + 4, 136, 34, () => Toggle(index));
      return y + 48;
    }

    private Button TriRow(Transform parent, float y, string title, string desc, string value, Action onCycle)
    {
      Widgets.Text(parent, title, 30, y, 510, 24, 18);
      Widgets.Text(parent, desc, 30, y + 23, 522, 22, 14);
      // Refresh later rewrites this label in the same "‹ value ›" format.
      return Widgets.Button(parent, "‹ " + value + " ›", 565, y + 4, 136, 34, () => onCycle());
    }

    internal void Tick()
    {
      // When the window loses focus or the local player is dead, the method only requests a close
      // (also for a leftover input block) and skips the key checks.
      if (!Application.isFocused
        || (Player.m_localPlayer != null && Player.m_localPlayer.IsDead()))
      {
        if (IsOpen || blocked) closePending = true;
        return;
      }

      if (plugin.Settings.MenuKey.Value.IsDown())
      {
        if (IsOpen) closePending = true;
        else Open();
      }

      // Escape closes the panel only while it is open.
      if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) closePending = true;
      if (IsOpen)
      {
        // Without the front canvas, the panel closes instead of running Fit.
        if (GUIManager.CustomGUIFront == null)
        {
          closePending = true;
          return;
        }
        // Fit runs every tick while open, so the scale follows the screen size and PanelScale.
        Fit();
      }
    }

    private void Open()
    {
      // The panel will not open over the console, menu, text input or chat.
      if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus())) return;

      if (InventoryGui.IsVisible())
      {
        // An item held on the cursor blocks opening, because the inventory would have to hide
        // under it.
        if (InventoryFeatures.DragItem() != null)
        {
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "Solte o item do cursor antes de abrir o menu.");
          return;
        }

        InventoryGui.instance.Hide();
      }
      // The map and store are checked after the inventory has been hidden.
      if (Minimap.IsOpen() || StoreGui.IsVisible()) return;
      Ensure();
      // Ensure leaves root null when the canvas is missing.
      if (root == null) return;

      // The panel always opens on the first tab.
      SelectSection(0);
      root.SetActive(true);
      // Moved to the last sibling so it draws above the other interfaces on the same canvas.
      root.transform.SetAsLastSibling();
      Fit();
      Refresh();
      if (!blocked)
      {
        GUIManager.BlockInput(true);
        blocked = true;
      }
    }

    private void Fit()
    {
      RectTransform parent = root.transform.parent as RectTransform;
      // Scale is the smaller of PanelScale and the fit for the panel plus 20 px margins. On
      // 1280×720 the fit is min(1280/770, 720/660) ≈ 1.09, so a PanelScale of 1 stays 1; on
      // 1024×600 the result is about 0.91.
      float fit = parent == null ? 1f : Mathf.Min(parent.rect.width / (PanelWidth + 40f), parent.rect.height / (PanelHeight + 40f));
      root.transform.localScale = Vector3.one * Mathf.Min(plugin.Settings.PanelScale.Value, fit);
    }

    private void Refresh(string message = null)
    {
      // Does nothing before the panel is built.
      if (root == null) return;
      RefreshNav();
      ConfigEntry<bool>[] entries = Entries;
      for (int i = 0; i < toggles.Length; i++)
      {
        toggles[i].interactable = !Conflict(i);
        // "Em uso" marks extra slots that are turned off in the settings while InventoryFeatures
        // still reports them active for the local player.
        bool inUse = i == 5 && !Conflict(i) && InventoryFeatures.Owner == Player.m_localPlayer
          && Player.m_localPlayer != null && InventoryFeatures.Extra && !entries[i].Value;
        // Precedence is conflict, then in use, then on or off.
        Widgets.Label(toggles[i], Conflict(i) ? "Outro mod" : inUse ? "Em uso" : entries[i].Value ? "Ativado" : "Desativado");
      }
      Widgets.Label(fogButton, "‹ " + FogLabel(plugin.Settings.Fog.Value) + " ›");
      Widgets.Label(grassButton, "‹ " + GrassLabel(plugin.Settings.Grass.Value) + " ›");
      Widgets.Label(damageButton, "‹ " + MiningDamageLabel(plugin.Settings.MiningDamage.Value) + " ›");
      fewerRows.interactable = moreRows.interactable = !plugin.InventoryConflict;
      // For example, 5 rows reads "5 linhas · 40 slots".
      rowValue.text = plugin.Settings.Rows.Value + " linhas · " + plugin.Settings.Rows.Value * 8 + " slots";
      weightValue.text = plugin.Settings.CarryWeight.Value.ToString("0") + " kg";
      rangeValue.text = plugin.Settings.QuickStoreRange.Value.ToString("0") + " m";
      clockFontValue.text = plugin.Settings.ClockFontSize.Value + " px";
      clockIntervalValue.text = plugin.Settings.ClockInterval.Value.ToString("0.00") + " s";
      // An explicit error message wins over the inventory notice, which wins over the default
      // hint.
      warning.text = message ?? (InventoryFeatures.Notice.Length > 0
        ? InventoryFeatures.Notice
        : "Os itens precisam caber no inventário ao reduzir ou desativar slots.");
      conflictLine.gameObject.SetActive(plugin.Conflicts.Length > 0);
      if (plugin.Conflicts.Length > 0)
        conflictLine.text = "Outro mod controla: " + plugin.Conflicts
          + ". Desative o correspondente no r2modman e reinicie para usar esta função aqui.";
    }

    private void Toggle(int index)
    {
      if (Conflict(index)) return;
      ConfigEntry<bool> entry = Entries[index];
      bool value = !entry.Value;

      // Indexes 3 and 5 change the inventory layout, so a resize is tried first with the new value
      // for the toggled entry and the current value for the other; on failure the error is shown
      // and the setting is left unchanged.
      if (index == 3 || index == 5)
      {
        Settings s = plugin.Settings;
        bool expand = index == 3 ? value : s.ExpandInventory.Value;
        bool extra = index == 5 ? value : s.ExtraSlots.Value;
        string error;
        // When expanded, the row count is never below the native count; Rows 6 with 4 native rows
        // gives 6.
        int visibleRows = expand
          ? Math.Max(s.Rows.Value, InventoryFeatures.NativeRows(Player.m_localPlayer))
          : InventoryFeatures.NativeRows(Player.m_localPlayer);
        if (!InventoryFeatures.TryResize(visibleRows, extra, out error)) { Refresh(error); return; }
      }

      // Saved only after any needed resize has succeeded.
      entry.Value = value;
      plugin.Config.Save();
      Refresh();
    }

    private static string MiningDamageLabel(float value)
    {
      // 1 or more reads 100%, 0.5 or more reads 50%, and anything lower reads 25%.
      return value >= 1f ? "100%" : value >= 0.5f ? "50%" : "25%";
    }

    private void CycleMiningDamage()
    {
      ConfigEntry<float> entry = plugin.Settings.MiningDamage;
      float[] steps = { 1f, 0.5f, 0.25f };
      // IndexOf needs an exact float match; a value outside steps gives −1, so the next value is
      // steps[0] = 1. The cycle is 1 → 0.5 → 0.25 → 1.
      int current = Array.IndexOf(steps, entry.Value);
      entry.Value = steps[(current + 1) % steps.Length];
      plugin.Config.Save();
      Refresh();
    }

    private void CycleFog()
    {
      ConfigEntry<FogMode> entry = plugin.Settings.Fog;
      // Wraps from enum value 2 back to 0.
      entry.Value = (FogMode)(((int)entry.Value + 1) % 3);
      plugin.Config.Save();
      // The new fog mode is applied at once, not only saved.
      VisualFeatures.ApplyFog();
      Refresh();
    }

    private void CycleGrass()
    {
      ConfigEntry<GrassMode> entry = plugin.Settings.Grass;
      entry.Value = (GrassMode)(((int)entry.Value + 1) % 3);
      plugin.Config.Save();
      VisualFeatures.ApplyGrass();
      Refresh();
    }

    private void ChangeRows(int delta)
    {
      // Quando outro mod expande o menu, sua contagem é a única verdadeira.
      if (plugin.InventoryConflict) return;

      // Clamped to 4 to 9 rows.
      int value = Mathf.Clamp(plugin.Settings.Rows.Value + delta, 4, 9);
      // A resize is tried only while expansion is on; otherwise the value is just stored for
      // later.
      if (plugin.Settings.ExpandInventory.Value
        && !InventoryFeatures.TryResize(Math.Max(value, InventoryFeatures.NativeRows(Player.m_localPlayer)), plugin.Settings.ExtraSlots.Value, out string error))
      {
        Refresh(error); return;
      }

      plugin.Settings.Rows.Value = value;
      plugin.Config.Save();
      Refresh();
    }

    private void ChangeWeight(float delta)
    {
      // Steps of 50 kg, clamped to 300 to 3000.
      plugin.Settings.CarryWeight.Value = Mathf.Clamp(plugin.Settings.CarryWeight.Value + delta, 300f, 3000f);
      plugin.Config.Save();
      Refresh();
    }

    private void ChangeRange(float delta)
    {
      // Does nothing while another mod controls the inventory.
      if (plugin.InventoryConflict) return;
      plugin.Settings.QuickStoreRange.Value = Mathf.Clamp(plugin.Settings.QuickStoreRange.Value + delta, 5f, 50f);
      plugin.Config.Save();
      Refresh();
    }

    private void ChangeClockFont(int delta)
    {
      plugin.Settings.ClockFontSize.Value = Mathf.Clamp(plugin.Settings.ClockFontSize.Value + delta, 10, 32);
      plugin.Config.Save();
      Refresh();
    }

    private void ChangeClockInterval(float delta)
    {
      plugin.Settings.ClockInterval.Value = Mathf.Clamp(plugin.Settings.ClockInterval.Value + delta, .25f, 5f);
      plugin.Config.Save();
      Refresh();
    }

    internal void LateTick()
    {
      // Continues when a close is pending, or when root is null while input is still blocked, so
      // that block still gets released.
      if (!closePending && (root != null || !blocked)) return;
      // Cleared before Close, so a close is carried out once per request.
      closePending = false;
      Close();
    }

    private void Close()
    {
      if (root != null)
      {
        // Clears a selection inside the panel so the event system does not keep focus on a hidden
        // control.
        if (EventSystem.current != null
          && EventSystem.current.currentSelectedGameObject != null
          && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(root.transform))
          EventSystem.current.SetSelectedGameObject(null);
        root.SetActive(false);
      }

      if (blocked)
      {
        GUIManager.BlockInput(false);
        blocked = false;
      }
    }

    /// <summary>
    /// Releases input, destroys the panel, then destroys every cached sprite and its texture; the
    /// cache is static, so this affects all instances.
    /// </summary>
    public void Dispose()
    {
      Close();
      if (root != null) UnityEngine.Object.Destroy(root);
      foreach (Sprite sprite in cardSprites.Values)
        if (sprite != null)
        {
          if (sprite.texture != null) UnityEngine.Object.Destroy(sprite.texture);
          UnityEngine.Object.Destroy(sprite);
        }
      cardSprites.Clear();
    }
  }
}
