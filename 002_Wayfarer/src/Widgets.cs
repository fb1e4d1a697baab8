/*
 * Builds uGUI menu parts under a parent: Rect makes a bare RectTransform, Text and Button add
 * Jotunn-styled content, and each ends in Place, which turns x, y, w, h into top-left pixel
 * offsets.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Wayfarer
{
    /// <summary>
    /// UI helpers for the menus: every widget is placed from its parent's top-left corner, with y
    /// growing down.
    /// </summary>
    internal static class Widgets
    {
        internal static readonly Vector2 TopLeft = new Vector2(0f, 1f), Center = new Vector2(.5f, .5f);
        /// <summary>
        /// Passing false to SetParent keeps the transform's local values, so the offsets Place sets
        /// are measured from the parent and not in world space.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h) { RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); Place(rect, x, y, w, h); return rect; }
        internal static Text Text(Transform parent, string text, float x, float y, float w, float h, int size) { Text label = Rect("Text", parent, x, y, w, h).gameObject.AddComponent<Text>(); GUIManager.Instance.ApplyTextStyle(label, GUIManager.Instance.AveriaSerif, GUIManager.Instance.ValheimBeige, size, true); label.text = text; return label; }
        /// <summary>
        /// CreateButton is given a zero position, and Place then sets the real offset and size.
        /// </summary>
        internal static Button Button(Transform parent, string label, float x, float y, float w, float h, Action onClick) { Button button = GUIManager.Instance.CreateButton(label, parent, TopLeft, TopLeft, Vector2.zero, w, h).GetComponent<Button>(); Place((RectTransform)button.transform, x, y, w, h); button.onClick.AddListener(() => onClick()); return button; }
        internal static void Label(Button button, string text) { Text label = button.GetComponentInChildren<Text>(true); if (label != null) label.text = text; }
        /// <summary>
        /// Unity's y axis points up, so y is negated. For example, x 10 and y 40 give
        /// anchoredPosition (10, -40), which is 40 pixels below the parent's top edge.
        /// </summary>
        static void Place(RectTransform rect, float x, float y, float w, float h) { rect.anchorMin = rect.anchorMax = rect.pivot = TopLeft; rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h); }
    }
}
