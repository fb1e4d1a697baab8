// Stand-in for the Unity engine: UI graphics, text, buttons, events and the event system.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var a in calls.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static EventSystem cur;
        GameObject selected;
        public static EventSystem current { get => cur ? cur : null; set => cur = value; }
        public GameObject currentSelectedGameObject => selected ? selected : null;
        void Awake() { if (current == null) current = this; }
        /// <summary>
        /// Only stores the object; Unity also sends deselect and select events to the old and new
        /// selection, which this stub skips.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;
    }
}

namespace UnityEngine.UI
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }
    public class RawImage : MaskableGraphic { public Texture2D texture { get; set; } }
    public class Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }
    public class Outline : UIBehaviour { public Color effectColor { get; set; } = Color.black; }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        // Usable when set interactable and no enclosing CanvasGroup forbids it.
        public bool IsInteractable() => interactable && GetComponentsInParents<CanvasGroup>().TrueForAll(g => !g.enabled || g.interactable);
        List<T> GetComponentsInParents<T>() { var r = new List<T>(); for (var t = transform; t != null; t = t.parent) r.AddRange(t.GetComponents<T>()); return r; }
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing here reacts to clicks or submit, so onClick runs only when invoked directly; a
        /// Unity button invokes it on click.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
