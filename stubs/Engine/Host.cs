// Stand-in for the Unity engine: the player loop a host drives (frames, messages, coroutines, destruction, cloning).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // One frame: Time advances, then Start (once), Update, coroutines and LateUpdate run on every live behaviour; key-downs end with the frame.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var mb in Live()) if (!mb.started && Alive(mb)) Begin(mb);
            foreach (var mb in Live()) if (mb.started && Alive(mb)) Call(mb, "Update");
            foreach (var mb in Live()) foreach (var c in mb.routines.ToList()) if (Alive(mb)) Step(c);
            foreach (var mb in Live()) if (mb.started && Alive(mb)) Call(mb, "LateUpdate");
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (var g in objects.ToList()) if (g.transform.parentT == null) Destroy(g);
            objects.Clear();
            Time.Reset(); Input.Reset(); Physics.Reset(); RenderSettings.Reset(); Application.SetFocused(true);
            EventSystem.current = null; Jotunn.Managers.GUIManager.Reset(); BepInEx.Bootstrap.Chainloader.Reset(); BepInEx.Logging.ManualLogSource.Lines.Clear();
        }

        internal static void Begin(MonoBehaviour mb) { mb.started = true; if (Call(mb, "Start") is IEnumerator e) mb.StartCoroutine(e); }
        static List<MonoBehaviour> Live() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.OfType<MonoBehaviour>()).ToList();
        static bool Alive(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.awoken && mb.go.activeInHierarchy;

        internal static object Call(MonoBehaviour mb, string name)
        {
            var t = mb.GetType();
            if (!methods.TryGetValue((t, name), out var m))
            {
                for (var b = t; b != typeof(MonoBehaviour) && m == null; b = b.BaseType) m = b.GetMethod(name, All, null, Type.EmptyTypes, null);
                methods[(t, name)] = m;
            }
            try { return m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.go.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var mb in g.comps.OfType<MonoBehaviour>().ToList())
                if (nowActive) { if (!mb.awoken) Awaken(mb); else if (mb.enabled) Call(mb, "OnEnable"); }
                else if (mb.awoken && mb.enabled) { mb.StopAllCoroutines(); Call(mb, "OnDisable"); }
            foreach (var c in g.transform.children.ToList()) if (c.go.activeSelf) ActiveChanged(c.go, nowActive);
        }

        // Destruction is immediate: OnDisable/OnDestroy run, then the object compares equal to null.
        internal static void Destroy(Object o)
        {
            // Unity defers Object.Destroy to the end of the current frame, so code that reads a
            // destroyed object later in that frame sees it alive there but null here.
            if (o == null) return;
            if (o is GameObject g)
            {
                foreach (var c in g.transform.children.ToList()) Destroy(c.go);
                foreach (var c in g.comps.Skip(1).ToList()) Destroy(c);
                g.transform.parentT?.children.Remove(g.transform);
                g.destroyed = g.transform.destroyed = true; objects.Remove(g);
            }
            else if (o is Transform t) Destroy(t.go);
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && mb.go.activeInHierarchy) Call(mb, "OnDisable");
                    Call(mb, "OnDestroy"); mb.StopAllCoroutines();
                }
                c.go.comps.Remove(c); c.destroyed = true;
            }
            else o.destroyed = true;
        }

        internal static T[] FindAll<T>(bool inactive) where T : Object
        {
            var gs = objects.Where(g => !g.destroyed && (inactive || g.activeInHierarchy));
            return (typeof(T) == typeof(GameObject) ? gs.Cast<T>() : gs.SelectMany(g => g.comps.OfType<T>()).Where(c => c)).ToArray();
        }

        // Coroutines understand null (next frame), WaitForSeconds (scaled time), a nested IEnumerator and a Coroutine.
        internal static void Step(Coroutine c)
        {
            if (c.done || c.wait is float until && Time.time < until || c.wait is Coroutine w && !w.done) return;
            c.wait = null;
            while (c.stack.Count > 0)
            {
                var e = c.stack.Peek();
                try { if (!e.MoveNext()) { c.stack.Pop(); continue; } }
                catch (Exception ex) { Debug.LogException(ex); break; }
                switch (e.Current)
                {
                    case WaitForSeconds s: c.wait = Time.time + s.s; return;
                    case Coroutine inner: if (!inner.done) { c.wait = inner; return; } continue;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    // Any other yielded value resumes next frame, so WaitForEndOfFrame waits a
                    // whole frame here, unlike Unity, which resumes it at the end of the same
                    // frame.
                    default: return;
                }
            }
            c.owner.StopCoroutine(c);
        }

        // Instantiate copies the tree; references to objects inside it and serializable data are copied, as the engine does.
        internal static Object Clone(Object original, Transform parent)
        {
            var src = original as GameObject ?? ((Component)original).go;
            var map = new Dictionary<object, object>(new RefEq());
            var copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            // MemberwiseClone has already copied every field, private and non-serialized ones
            // included, so the clone keeps their values; Unity copies only serialized fields and
            // leaves the rest at their initial values.
            foreach (var c in map.Values.OfType<Component>().ToList())
                for (var b = c.GetType(); b != typeof(Component); b = b.BaseType)
                    foreach (var f in b.GetFields(All))
                        if (b.Assembly != typeof(Host).Assembly || typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) f.SetValue(c, Copy(f.GetValue(c), map));
            if (parent != null) copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>()) Awaken(mb);
            return (Object)map[original];
        }
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, active = src.active };
            map[src] = g; g.comps.Clear();
            foreach (var c in src.comps)
            {
                var n = (Component)memberwise.Invoke(c, null); n.go = g; map[c] = n; g.comps.Add(n);
                if (n is Transform t) { t.parentT = null; t.children = new List<Transform>(); }
                if (n is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.routines = new List<Coroutine>(); }
            }
            foreach (var ch in src.transform.children)
            {
                var cc = CloneTree(ch.go, map);
                cc.transform.parentT = g.transform; g.transform.children.Add(cc.transform);
            }
            return g;
        }
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            // Each UnityEvent field becomes a new empty event, so persistent listeners are lost
            // too; Unity keeps serialized listeners and drops only those added at runtime.
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType());
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType || !v.GetType().IsSerializable) return v;
            if (map.TryGetValue(v, out var done)) return done;
            var t = v.GetType();
            if (v is Array a)
            {
                var na = (Array)a.Clone(); map[v] = na;
                for (var i = 0; i < na.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList l && t.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(t); map[v] = nl;
                foreach (var x in l) nl.Add(Copy(x, map));
                return nl;
            }
            if (v is IDictionary d && t.IsGenericType)
            {
                // Dictionaries are deep-copied here, whereas Unity does not serialize them and so
                // does not carry their contents over on Instantiate.
                var nd = (IDictionary)Activator.CreateInstance(t); map[v] = nd;
                foreach (DictionaryEntry x in d) nd[x.Key] = Copy(x.Value, map);
                return nd;
            }
            if (t.Namespace?.StartsWith("System") == true) return v;
            var n = memberwise.Invoke(v, null); map[v] = n;
            for (var b = t; b != typeof(object); b = b.BaseType)
                foreach (var f in b.GetFields(All)) f.SetValue(n, Copy(f.GetValue(n), map));
            return n;
        }
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
