// Replacement for the maker's framework ZalraRia.Cyribex.Crucible: UI kit (panels, text, buttons, tabs, tooltips) and gamepad navigation.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    internal static class Kit
    {
        internal static readonly Color Plate = new Color(.16f, .12f, .09f, .94f), Rim = new Color(.62f, .45f, .22f, 1f),
            Face = new Color(.28f, .21f, .15f, 1f), Chosen = new Color(.55f, .38f, .18f, 1f), Ink = new Color(.92f, .88f, .76f, 1f);

        internal static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static void TopLeft(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = position; rect.sizeDelta = size;
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }

    public static class KitPanel
    {
        public static RectTransform Create(Transform parent, string name, Vector2 size, bool backdrop)
        {
            if (parent == null) return null;
            var rect = Kit.Rect(parent, name);
            rect.sizeDelta = size;
            if (backdrop) rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, .75f);
            return rect;
        }
    }

    public static class KitForged
    {
        // A dark plate with a bright rim along the left side, drawn behind the panel's content.
        public static void SidePlate(RectTransform panel)
        {
            if (panel == null) return;
            var plate = panel.GetComponent<Image>() ?? panel.gameObject.AddComponent<Image>();
            plate.color = Kit.Plate;
            var rim = Kit.Rect(panel, "Rim");
            rim.anchorMin = new Vector2(0, 0); rim.anchorMax = new Vector2(0, 1); rim.pivot = new Vector2(0, .5f);
            rim.anchoredPosition = Vector2.zero; rim.sizeDelta = new Vector2(4, 0);
            rim.SetAsFirstSibling();
            var image = rim.gameObject.AddComponent<Image>();
            image.color = Kit.Rim; image.raycastTarget = false;
        }
    }

    public static class KitCanvas
    {
        public static TMP_FontAsset Heading { get; set; }

        public static TMP_Text Text(Transform parent, string name, string words, float size, Color color,
            TextAlignmentOptions alignment, bool wrap)
        {
            var text = Kit.Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            text.text = words; text.fontSize = size; text.color = color; text.alignment = alignment;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            return text;
        }
    }

    public static class KitButton
    {
        // Placed from the parent's top-left: position is the top-left corner (y negative going down).
        public static Button Create(Transform parent, string name, string caption, Action click, Vector2 position, Vector2 size)
        {
            var rect = Kit.Rect(parent, name);
            Kit.TopLeft(rect, position, size);
            rect.gameObject.AddComponent<Image>().color = Kit.Face;
            var button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => click?.Invoke());
            var text = KitCanvas.Text(rect, "Caption", caption, 16, Kit.Ink, TextAlignmentOptions.Center, false);
            Kit.Stretch(text.rectTransform);
            return button;
        }
    }

    public sealed class KitTab
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public Action Click { get; set; }
    }

    public static class KitTabs
    {
        // One row of equal tabs across width, starting at (x, y) from the parent's top-left; the selected tab is lit.
        public static List<Button> Place(RectTransform parent, List<KitTab> tabs, string selectedId, float x, float y, float width)
        {
            var result = new List<Button>();
            if (parent == null || tabs == null || tabs.Count == 0) return result;
            const float height = 30f, gap = 4f;
            float each = (width - gap * (tabs.Count - 1)) / tabs.Count;
            for (int i = 0; i < tabs.Count; i++)
            {
                var tab = tabs[i];
                var button = KitButton.Create(parent, "Tab" + tab.Id, tab.Caption, tab.Click,
                    new Vector2(x + i * (each + gap), -y), new Vector2(each, height));
                if (tab.Id == selectedId) button.GetComponent<Image>().color = Kit.Chosen;
                result.Add(button);
            }
            return result;
        }
    }

    public sealed class KitTooltip : MonoBehaviour
    {
        public string Topic { get; private set; }
        public string Text { get; private set; }

        public static KitTooltip Set(GameObject target, string topic, string text)
        {
            if (target == null) return null;
            var tip = target.GetComponent<KitTooltip>() ?? target.AddComponent<KitTooltip>();
            tip.Topic = topic; tip.Text = text;
            return tip;
        }
    }

    public enum PadButton { DpadUp, DpadDown, DpadLeft, DpadRight, South, Start }

    public enum KitPadAction { None, Confirm, Up, Down, Left, Right }

    public readonly struct GridCell : IEquatable<GridCell>
    {
        public GridCell(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }
        public bool Equals(GridCell other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is GridCell other && Equals(other);
        public override int GetHashCode() => X * 397 ^ Y;
        public static bool operator ==(GridCell a, GridCell b) => a.Equals(b);
        public static bool operator !=(GridCell a, GridCell b) => !a.Equals(b);
        public override string ToString() => $"({X}, {Y})";
    }

    public sealed class GridNavigator
    {
        private readonly Func<GridCell, bool> usable;
        private readonly GridCell? start;
        private readonly bool wrap;

        public GridNavigator(int width, int height, Func<GridCell, bool> usable, GridCell? start, bool wrap)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
            Width = width; Height = height; this.usable = usable ?? (_ => true); this.start = start; this.wrap = wrap;
        }
        public int Width { get; }
        public int Height { get; }

        private bool Usable(GridCell c) => c.X >= 0 && c.Y >= 0 && c.X < Width && c.Y < Height && usable(c);

        // The given start cell if usable, else the first usable cell reading rows top to bottom.
        internal GridCell? First()
        {
            if (start.HasValue && Usable(start.Value)) return start;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (usable(new GridCell(x, y))) return new GridCell(x, y);
            return null;
        }

        // Steps in one direction past unusable cells; at the edge it wraps or stays put.
        internal GridCell Move(GridCell from, int dx, int dy)
        {
            if (dx == 0 && dy == 0) return from;
            var cell = from;
            for (int step = 0; step < Width + Height; step++)
            {
                int x = cell.X + dx, y = cell.Y + dy;
                if (x < 0 || y < 0 || x >= Width || y >= Height)
                {
                    if (!wrap) return from;
                    x = (x % Width + Width) % Width; y = (y % Height + Height) % Height;
                }
                cell = new GridCell(x, y);
                if (cell == from) return from;
                if (Usable(cell)) return cell;
            }
            return from;
        }
    }

    public static class KitPad
    {
        public static IReadOnlyList<PadButton> Polled { get; } = new[]
            { PadButton.DpadUp, PadButton.DpadDown, PadButton.DpadLeft, PadButton.DpadRight, PadButton.South, PadButton.Start };

        public static KitPadAction ActionOf(PadButton button) => button switch
        {
            PadButton.South => KitPadAction.Confirm,
            PadButton.DpadUp => KitPadAction.Up,
            PadButton.DpadDown => KitPadAction.Down,
            PadButton.DpadLeft => KitPadAction.Left,
            PadButton.DpadRight => KitPadAction.Right,
            _ => KitPadAction.None
        };

        public static GridCell? Start(GridNavigator navigator) => navigator?.First();

        // Rows grow downward, so Up is y - 1.
        public static GridCell Next(GridNavigator navigator, GridCell from, PadButton button)
        {
            switch (ActionOf(button))
            {
                case KitPadAction.Up: return navigator.Move(from, 0, -1);
                case KitPadAction.Down: return navigator.Move(from, 0, 1);
                case KitPadAction.Left: return navigator.Move(from, -1, 0);
                case KitPadAction.Right: return navigator.Move(from, 1, 0);
                default: return from;
            }
        }
    }

    public static class CyribexInput
    {
        private static readonly Dictionary<PadButton, int> consumed = new Dictionary<PadButton, int>();

        public static bool GamepadActive => Input.GetJoystickNames().Any(name => !string.IsNullOrEmpty(name));

        internal static KeyCode KeyOf(PadButton button) => button switch
        {
            PadButton.South => KeyCode.JoystickButton0,
            PadButton.Start => KeyCode.JoystickButton7,
            PadButton.DpadUp => KeyCode.JoystickButton10,
            PadButton.DpadDown => KeyCode.JoystickButton11,
            PadButton.DpadLeft => KeyCode.JoystickButton12,
            PadButton.DpadRight => KeyCode.JoystickButton13,
            _ => throw new ArgumentOutOfRangeException(nameof(button))
        };

        public static bool PadDown(PadButton button) => GamepadActive &&
            !(consumed.TryGetValue(button, out int frame) && frame == Time.frameCount) && Input.GetKeyDown(KeyOf(button));

        public static void PadConsume(PadButton button) => consumed[button] = Time.frameCount;
    }
}
