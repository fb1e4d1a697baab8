/*
 * Builds a text panel under the minimap's small root and refreshes it with the game day and time,
 * plus optional local time. Tick hides the panel whenever the clock is off, the small minimap is
 * inactive, EnvMan or ZNet is missing, or the HUD is user-hidden. Otherwise Tick calls Ensure,
 * which rebuilds the panel whenever its parent changed, and rewrites the text at most once per
 * configured interval. The shown, shownFont and shownLocal cache fields skip redundant writes, and
 * Dispose clears that cache so the next Ensure starts fresh.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Wayfarer;

// Relogio abaixo do minimapa: mostra dia e hora do jogo e, opcionalmente, a
// hora local. Filho do m_smallRoot do Minimap; atualizado no intervalo configurado.
internal sealed class HudClock : IDisposable
{
    private readonly Plugin plugin;

    private GameObject panel;
    private Text text;
    private Transform parent;
    private float nextUpdate;
    private int shownFont;
    private bool shownLocal;
    private string shown = "";

    internal HudClock(Plugin plugin)
    {
        this.plugin = plugin;
    }

    private void Ensure(Transform root)
    {
        // Unity's overloaded null check also treats a destroyed panel as null, so a destroyed
        // panel or a changed minimap root disposes the old panel and builds a new one.
        if (panel != null && parent == root)
        {
            return;
        }
        Dispose();

        parent = root;
        panel = new GameObject("Wayfarer.Clock", typeof(RectTransform));
        // Layer 5 is Unity's built-in UI layer.
        panel.layer = 5;
        RectTransform panelRect = panel.GetComponent<RectTransform>();
        panelRect.SetParent(root, false);
        // The anchor sits at the parent's bottom center and the pivot at the panel's top, so the
        // panel hangs 10 units below the parent's bottom edge.
        Vector2 topCenter = new Vector2(0.5f, 0f);
        panelRect.anchorMax = topCenter;
        panelRect.anchorMin = topCenter;
        panelRect.pivot = new Vector2(0.5f, 1f);
        panelRect.anchoredPosition = new Vector2(0f, -10f);
        panelRect.sizeDelta = new Vector2(220f, 40f);

        text = panel.AddComponent<Text>();
        text.alignment = TextAnchor.UpperCenter;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.supportRichText = false;
        text.raycastTarget = false;
        try
        {
            GUIManager.Instance.ApplyTextStyle(text, GUIManager.Instance.AveriaSerif,
                GUIManager.Instance.ValheimBeige, plugin.Settings.ClockFontSize.Value, true);
        }
        catch
        {
            text.color = Color.white;
            text.fontSize = plugin.Settings.ClockFontSize.Value;
        }
        // An empty cache key makes the next Tick skip the throttle and write the text at once.
        shown = "";
    }

    // Mostra e atualiza o relogio se disponivel, esconde se nao.
    internal void Tick()
    {
        var cfg = plugin.Settings;
        Minimap map = Minimap.instance;

        if (!cfg.ClockEnabled.Value || map == null || map.m_smallRoot == null ||
            !map.m_smallRoot.activeSelf || EnvMan.instance == null || ZNet.instance == null ||
            Hud.IsUserHidden())
        {
            if (panel) panel.SetActive(false);
            return;
        }

        Ensure(map.m_smallRoot.transform);
        if (panel == null || text == null)
        {
            return;
        }
        if (!panel.activeSelf)
        {
            panel.SetActive(true);
        }

        bool localTime = cfg.ShowLocalTime.Value;
        int font = Mathf.Clamp(cfg.ClockFontSize.Value, 10, 32);
        float interval = Mathf.Clamp(cfg.ClockInterval.Value, 0.25f, 5f);

        // Cache: so recalcula apos o intervalo, ou quando fonte ou modo mudam.
        // A chave "" aciona a primeira leitura.
        if (Time.unscaledTime < nextUpdate && shown.Length > 0 && shownFont == font &&
            shownLocal == localTime)
        {
            return;
        }
        nextUpdate = Time.unscaledTime + interval;

        double dayTime = ZNet.instance.GetTimeSeconds();
        long dayLength = EnvMan.instance.m_dayLengthSec;
        // A non-positive day length would divide by zero below, so 1800 seconds is used instead.
        if (dayLength <= 0)
        {
            dayLength = 1800;
        }
        int day = EnvMan.instance.GetDay(dayTime);
        // Worked example: dayTime 2250 and dayLength 1800 give 450/1800 = 0.25, so h = 6 and m =
        // 0, shown as "06:00", or "06:00 AM" in 12-hour mode.
        float frac = (float)(dayTime % dayLength) / dayLength;
        if (frac < 0f) frac += 1f;
        int h = Mathf.FloorToInt(frac * 24f);
        // The clamps keep hour and minute in range if float rounding pushes frac*24 to 24.
        h = Mathf.Clamp(h, 0, 23);
        int m = Mathf.Clamp(Mathf.FloorToInt((frac * 24f - h) * 60f), 0, 59);

        string gameTime;
        if (cfg.Clock24h.Value)
        {
            gameTime = h.ToString("D2") + ":" + m.ToString("D2");
        }
        else
        {
            int displayH = h % 12;
            // Hour 0 shows as "12 AM" and hour 12 as "12 PM".
            if (displayH == 0) displayH = 12;
            gameTime = displayH.ToString("D2") + ":" + m.ToString("D2") + (h >= 12 ? " PM" : " AM");
        }

        string display = "Dia " + day + "  " + gameTime;
        if (localTime)
        {
            DateTime now = DateTime.Now;
            display += "\n" + (cfg.Clock24h.Value ? now.ToString("HH:mm") : now.ToString("hh:mm tt"));
        }

        RectTransform pr = (RectTransform)panel.transform;
        // Worked example: font 18 gives a height of 54 with local time and 34 without.
        float height = localTime ? font * 2 + 18 : font + 16;
        if (Math.Abs(pr.sizeDelta.y - height) > 0.5f)
        {
            pr.sizeDelta = new Vector2(220f, height);
        }
        if (text.fontSize != font)
        {
            text.fontSize = font;
        }

        if (display != shown || font != shownFont || localTime != shownLocal)
        {
            text.text = display;
            shown = display;
            shownFont = font;
            shownLocal = localTime;
        }
    }

    public void Dispose()
    {
        if (panel != null)
        {
            UnityEngine.Object.Destroy(panel);
        }
        panel = null;
        text = null;
        parent = null;
        shown = "";
    }
}
