// Stand-in for the Unity engine: time, input, application, physics, colliders, textures, sprites, rendering bits.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Minus, Equals,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt) { frameCount++; deltaTime = dt * timeScale; unscaledTime += dt; time += deltaTime; }
        internal static void Reset() { frameCount = 0; time = unscaledTime = 0; deltaTime = 1f / 60f; timeScale = 1; }
    }

    // The host says what is pressed: Press is a key-down for the next frame only, Hold keeps a key held until released.
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        public static readonly List<string> Joysticks = new List<string>();
        public static Vector3 mousePosition { get; private set; }
        public static void Press(KeyCode k) => down.Add(k);
        public static void Hold(KeyCode k, bool on) { if (on) held.Add(k); else held.Remove(k); }
        public static void SetMousePosition(Vector3 p) => mousePosition = p;
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(KeyCode k) => held.Contains(k) || down.Contains(k);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static string[] GetJoystickNames() => Joysticks.ToArray();
        internal static void EndFrame() => down.Clear();
        internal static void Reset() { down.Clear(); held.Clear(); Joysticks.Clear(); mousePosition = Vector3.zero; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; private set; } = true;
        public static void SetFocused(bool focused) => isFocused = focused;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // Layer names get numbers in the order first asked for, after the built-in "Default" (0).
    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default" };
        /// <summary>
        /// An unknown name gets the next free number here, and -1 only once 32 names exist, whereas
        /// Unity returns -1 for any name not defined as a layer in the project.
        /// </summary>
        public static int NameToLayer(string n) { if (!names.Contains(n) && names.Count < 32) names.Add(n); return names.IndexOf(n); }
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public override Bounds bounds { get { var s = transform.lossyScale; return new Bounds(transform.TransformPoint(center), new Vector3(radius * 2 * s.x, height * s.y, radius * 2 * s.z)); } }
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Only stored: nothing here moves the body by this velocity, while Unity's physics step
        /// does.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
    }

    // Plain physics: a flat ground at GroundHeight (NaN = none) and the colliders the host placed for overlap queries, found where their bounds are.
    public static class Physics
    {
        static readonly List<Collider> overlaps = new List<Collider>();
        static Collider ground;
        public static float GroundHeight = 0f;
        public static void AddOverlap(Collider c) => overlaps.Add(c);
        public static void ClearOverlaps() => overlaps.Clear();
        public static Collider Ground => ground ? ground : ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<BoxCollider>();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored and only the flat ground can be
            // hit; Unity tests the scene's colliders that pass the mask.
            hit = default;
            var dir = direction / direction.magnitude; var dist = (GroundHeight - origin.y) / dir.y;
            if (float.IsNaN(GroundHeight) || !(dir.y < 0) || dist < 0 || dist > maxDistance) return false;
            hit.point = new Vector3(origin.x + dir.x * dist, GroundHeight, origin.z + dir.z * dist); hit.normal = Vector3.up; hit.distance = dist; hit.collider = Ground;
            return true;
        }
        // A placed collider overlaps when its bounds meet the capsule's box: its two end centres, grown by the radius.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            overlaps.Where(c => c && Meets(c.bounds, point0, point1, radius)).ToArray();
        /// <summary>
        /// The layer mask is ignored, and comparing boxes rather than Unity's exact shapes can
        /// report hits near the capsule's rounded ends that Unity would not.
        /// </summary>
        static bool Meets(Bounds b, Vector3 p0, Vector3 p1, float r)
        {
            Vector3 lo = b.center - b.size * .5f, hi = b.center + b.size * .5f;
            return lo.x <= Math.Max(p0.x, p1.x) + r && hi.x >= Math.Min(p0.x, p1.x) - r && lo.y <= Math.Max(p0.y, p1.y) + r
                && hi.y >= Math.Min(p0.y, p1.y) - r && lo.z <= Math.Max(p0.z, p1.z) + r && hi.z >= Math.Min(p0.z, p1.z) - r;
        }
        internal static void Reset() { GroundHeight = 0; overlaps.Clear(); ground = null; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Reinitialize(width, height);
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity repeats them when wrapMode
        /// is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Empty because pixels are read straight from the array; Unity uploads the pixel changes
        /// to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    // Reads 8-bit, non-interlaced PNG (grey, grey+alpha, RGB, RGBA) into the texture; rows run bottom-up as in textures.
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // Returns false for JPG data and for paletted or 16-bit PNGs, which Unity's
                // LoadImage can read.
                if (data.Length < 8 || Encoding.ASCII.GetString(data, 1, 3) != "PNG") return false;
                int w = 0, h = 0, depth = 0, type = 0; var idat = new MemoryStream();
                for (var p = 8; p + 8 <= data.Length; p += 12 + Be(data, p))
                {
                    var tag = Encoding.ASCII.GetString(data, p + 4, 4);
                    if (tag == "IHDR") { w = Be(data, p + 8); h = Be(data, p + 12); depth = data[p + 16]; type = data[p + 17] | data[p + 20] << 8; }
                    else if (tag == "IDAT") idat.Write(data, p + 8, Be(data, p));
                }
                var ch = new[] { 1, 0, 3, 0, 2, 0, 4 }[type > 6 ? 1 : type];
                if (depth != 8 || ch == 0 || w <= 0 || h <= 0) return false;
                idat.Position = 2;
                var raw = new MemoryStream(); using (var z = new DeflateStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var b = raw.ToArray(); var stride = w * ch;
                tex.Reinitialize(w, h);
                for (var y = 0; y < h; y++)
                {
                    int row = y * (stride + 1) + 1, f = b[row - 1];
                    for (var i = 0; i < stride; i++)
                    {
                        int a = i >= ch ? b[row + i - ch] : 0, up = y > 0 ? b[row + i - stride - 1] : 0, c = i >= ch && y > 0 ? b[row + i - ch - stride - 1] : 0;
                        int pa = Math.Abs(up - c), pb = Math.Abs(a - c), pc = Math.Abs(a + up - 2 * c);
                        b[row + i] += (byte)(f == 1 ? a : f == 2 ? up : f == 3 ? (a + up) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? up : c) : 0);
                    }
                    for (var x = 0; x < w; x++)
                    {
                        float V(int k) => b[row + x * ch + Math.Min(k, ch - 1)] / 255f;
                        tex.SetPixel(x, h - 1 - y, ch < 3 ? new Color(V(0), V(0), V(0), ch == 2 ? V(1) : 1) : new Color(V(0), V(1), V(2), ch == 4 ? V(3) : 1));
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        static int Be(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, and the other overload ignores pixelsPerUnit, whereas Unity's
        /// sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Font : Object { public Font(string name) { this.name = name; } }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static float fogDensity { get; set; } = 0.01f;
        internal static void Reset() { fog = true; fogDensity = 0.01f; }
    }

    public class ParticleSystem : Component
    {
        bool emitting = true;
        public int particleCount { get; set; }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
        }
        public EmissionModule emission => new EmissionModule { ps = this };
        public void Clear() => particleCount = 0;
    }

    public class Animator : Behaviour
    {
        public readonly List<string> Triggers = new List<string>();
        /// <summary>
        /// Only appends the name to Triggers, which Unity's Animator lacks; Unity sets the trigger
        /// parameter on its controller instead.
        /// </summary>
        public void SetTrigger(string name) => Triggers.Add(name);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Rendering { internal static class Placeholder { } }
