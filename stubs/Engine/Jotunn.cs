// Stand-in for Jotunn: the GUI manager that builds wood panels, buttons and styled text on a front canvas.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Configs { internal static class Placeholder { } }
namespace Jotunn.Utils { internal static class Placeholder { } }

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager instance;
        static GameObject front;
        public static GUIManager Instance => instance ??= new GUIManager();
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool block) => InputBlocked = block;
        public static GameObject CustomGUIFront
        {
            get
            {
                if (front) return front;
                front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
                var rt = (RectTransform)front.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
                return front;
            }
        }
        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Color ValheimOrange { get; } = new Color(1f, .631f, .235f, 1f);
        public Color ValheimBeige { get; } = new Color(.858f, .788f, .596f, 1f);
        readonly Sprite wood = new Sprite { name = "woodpanel" }, button = new Sprite { name = "button" };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var img = go.GetComponent<Image>(); img.sprite = wood; img.type = Image.Type.Sliced;
            if (draggable) go.AddComponent<DragWindowCntrl>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var img = go.GetComponent<Image>(); img.sprite = button; img.type = Image.Type.Sliced;
            go.GetComponent<Button>().targetGraphic = img;
            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var lrt = (RectTransform)label.transform; lrt.SetParent(go.transform, false);
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.sizeDelta = Vector2.zero; lrt.anchoredPosition = Vector2.zero;
            var t = label.GetComponent<Text>();
            ApplyTextStyle(t, AveriaSerifBold, ValheimOrange, 16, true);
            t.alignment = TextAnchor.MiddleCenter; t.text = text;
            return go;
        }

        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize = 16, bool outline = true)
        {
            text.font = font; text.color = color; text.fontSize = fontSize;
            var o = text.GetComponent<Outline>();
            if (outline && !o) { o = text.gameObject.AddComponent<Outline>(); o.effectColor = Color.black; }
            else if (!outline && o) Object.Destroy(o);
        }

        static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = new Vector2(.5f, .5f);
            rt.anchoredPosition = position;
            if (width > 0) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            if (height > 0) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return rt;
        }

        internal static void Reset() { front = null; InputBlocked = false; }
    }

    /// <summary>
    /// Empty here, so a panel created with draggable set cannot be moved, unlike Jotunn, whose
    /// DragWindowCntrl lets the player drag the window with the mouse.
    /// </summary>
    public class DragWindowCntrl : MonoBehaviour { }
}
