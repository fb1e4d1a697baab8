// Stand-in for the Unity engine: Object, GameObject, Component, MonoBehaviour and the Transform tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objName = "";
        internal bool destroyed;
        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => id;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o) => Host.Destroy(o);
        public static void DestroyImmediate(Object o) => Host.Destroy(o);
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into a scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Host.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Host.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Host.Clone(original, null);
            var t = c is GameObject g ? g.transform : ((Component)c).transform;
            t.position = position; t.rotation = rotation;
            return (T)c;
        }
        /// <summary>
        /// The sort mode is ignored in this stub; Unity sorts the result by instance ID when asked
        /// to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Host.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => Host.FindAll<T>(inactive == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => Host.FindAll<T>(false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool active = true;
        public GameObject(string name) { this.name = name; Host.objects.Add(this); comps.Add(new Transform { go = this }); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parentT == null || transform.parentT.go.activeInHierarchy);

        public Component AddComponent(Type type)
        {
            if (type.IsInstanceOfType(transform)) return transform;
            for (var b = type; b != typeof(Component); b = b.BaseType)
                foreach (RequireComponent r in b.GetCustomAttributes(typeof(RequireComponent), false))
                    if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            if (c is Transform t) { t.Replace(transform); comps[0] = t; } else comps.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Host.Awaken(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => comps.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => comps.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>(); Collect(this, includeInactive, r); return r.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> r)
        {
            if (!inactive && !g.activeInHierarchy) return;
            r.AddRange(g.GetComponents<T>());
            foreach (var c in g.transform.children) Collect(c.go, inactive, r);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            var before = activeInHierarchy; active = value;
            if (before != activeInHierarchy) Host.ActiveChanged(this, !before);
        }
        /// <summary>
        /// The name is matched whole in this stub; Unity reads a name containing '/' as a path down
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Host.objects.FirstOrDefault(o => !o.destroyed && o.activeInHierarchy && o.name == name);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy) Host.Call(mb, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) { s = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object wait;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine); routines.Add(c); Host.Step(c); return c;
        }
        public void StopCoroutine(Coroutine c) { if (c == null) return; c.done = true; routines.Remove(c); }
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) StopCoroutine(c); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;

        internal virtual void Replace(Transform o)
        {
            lp = o.lp; ls = o.ls; lr = o.lr; parentT = o.parentT; children = o.children; o.destroyed = true;
            foreach (var c in children) c.parentT = this;
            if (parentT != null) parentT.children[parentT.children.IndexOf(o)] = this;
        }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) return;
            var was = go.activeInHierarchy; var wp = position; var wr = rotation;
            parentT?.children.Remove(this);
            parentT = p; p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            if (was != go.activeInHierarchy) Host.ActiveChanged(go, !was);
        }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string n)
        {
            var parts = n.Split(new[] { '/' }, 2);
            var c = children.FirstOrDefault(x => x.name == parts[0]);
            return c == null || parts.Length == 1 ? c : c.Find(parts[1]);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (parentT == null) return; var l = parentT.children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) => this == p || parentT != null && parentT.IsChildOf(p);

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => parentT == null ? localPosition : parentT.TransformPoint(localPosition); set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentT == null ? lr : parentT.rotation * lr; set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lr * Vector3.Scale(ls, p) + localPosition;
            return parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(lr) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 aMin = new Vector2(.5f, .5f), aMax = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f), aPos, size = new Vector2(100, 100);

        internal override void Replace(Transform o) { base.Replace(o); aPos = o.lp; }
        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 anchoredPosition { get => aPos; set => aPos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 offsetMin
        {
            get => aPos - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; size -= d; aPos += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => aPos + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; size += d; aPos += Vector2.Scale(d, piv); }
        }
        Rect ParentRect => parentT is RectTransform p ? p.rect : default;
        // Where the anchors put the pivot in the parent's space; anchoredPosition is measured from there.
        Vector2 AnchorRef { get { var pr = ParentRect; return pr.position + Vector2.Scale(pr.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }
        public Rect rect
        {
            get { var s = size + Vector2.Scale(aMax - aMin, ParentRect.size); return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); }
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorRef + aPos; return new Vector3(a.x, a.y, lp.z); }
            set { aPos = (Vector2)value - AnchorRef; lp.z = value.z; }
        }
        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax); c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin);
            for (var i = 0; i < 4; i++) c[i] = TransformPoint(c[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float s)
        {
            var i = (int)axis; var d = size; d[i] = s - ParentRect.size[i] * (aMax[i] - aMin[i]); size = d;
        }
    }
}
