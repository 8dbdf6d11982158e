// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): math types, the object model
// (Object, GameObject, Component, Transform, MonoBehaviour lifecycle), a frame loop (EngineLoop.Step),
// textures with real pixels and PNG reading/writing, and the plain engine services. Nothing is
// drawn: meshes, materials, renderers, lights and drawing calls keep their values.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps the whole scene in static lists: each new GameObject joins the live list, and each
    /// MonoBehaviour joins the frame loop's list when it is added or copied. EngineCore runs Awake,
    /// OnEnable and OnDisable at once, whenever activation or the enabled flag changes.
    /// EngineLoop.Step runs Start, Update, the repeating invokes and LateUpdate, then the Destroy
    /// calls queued during the frame. Instantiate builds the copy in two passes: first the
    /// hierarchy, then the copied fields, so references inside the copy point at the copy.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum CompareFunction { Always }
    public enum CullMode { Off }
    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Float, Texture }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    // ---- Math ----

    public static class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180f;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float LinearToGammaSpace(float value)
        {
            if (value <= 0f) return 0f;
            if (value <= 0.0031308f) return 12.92f * value;
            return 1.055f * (float)Math.Pow(value, 1.0 / 2.4) - 0.055f;
        }
        // a value that rounds to zero prints without a sign, as in the engine
        internal static string F(float v, string format)
        {
            string s = v.ToString(format, CultureInfo.InvariantCulture);
            return s.StartsWith("-") && float.Parse(s, CultureInfo.InvariantCulture) == 0f ? s.Substring(1) : s;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).magnitude < 1E-05f; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector2 v && x == v.x && y == v.y; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public override string ToString() { return "(" + Mathf.F(x, "F2") + ", " + Mathf.F(y, "F2") + ")"; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return ToString("F2"); }
        public string ToString(string format) { return "(" + Mathf.F(x, format) + ", " + Mathf.F(y, format) + ", " + Mathf.F(z, format) + ")"; }
    }

    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3Int RoundToInt(Vector3 v) { return new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z)); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        // rotates the point: q * p * q^-1
        public static Vector3 operator *(Quaternion q, Vector3 p)
        {
            Quaternion r = q * new Quaternion(p.x, p.y, p.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1E-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        // Unity's Euler order: Z first, then X, then Y
        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
            Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return qy * qx * qz;
        }
        public override string ToString() { return "(" + Mathf.F(x, "F5") + ", " + Mathf.F(y, "F5") + ", " + Mathf.F(z, "F5") + ", " + Mathf.F(w, "F5") + ")"; }
    }

    // An affine transform: rotation-scale in r0..r2 columns 0-2, translation in column 3.
    public struct Matrix4x4
    {
        /// <summary>
        /// Only the top three rows are stored, and every product assumes a bottom row of 0, 0, 0,
        /// 1, so projective matrices cannot be held; Unity's Matrix4x4 keeps all sixteen values and
        /// multiplies them in full.
        /// </summary>
        private float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r;
            r.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20;
            r.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21;
            r.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22;
            r.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03;
            r.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20;
            r.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21;
            r.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22;
            r.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13;
            r.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20;
            r.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21;
            r.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22;
            r.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23;
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }
        // translation * rotation * scale
        internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 cx = q * new Vector3(s.x, 0f, 0f), cy = q * new Vector3(0f, s.y, 0f), cz = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m;
            m.m00 = cx.x; m.m01 = cy.x; m.m02 = cz.x; m.m03 = pos.x;
            m.m10 = cx.y; m.m11 = cy.y; m.m12 = cz.y; m.m13 = pos.y;
            m.m20 = cx.z; m.m21 = cy.z; m.m22 = cz.z; m.m23 = pos.z;
            return m;
        }
        // the inverse of TRS(pos, q, s): scale^-1 * rotation^-1 * translation^-1
        internal static Matrix4x4 InverseTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 inv = new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
            Matrix4x4 r = TRS(Vector3.zero, Quaternion.Inverse(q), Vector3.one);
            r.m00 *= inv.x; r.m01 *= inv.x; r.m02 *= inv.x;
            r.m10 *= inv.y; r.m11 *= inv.y; r.m12 *= inv.y;
            r.m20 *= inv.z; r.m21 *= inv.z; r.m22 *= inv.z;
            Vector3 t = r.MultiplyPoint3x4(pos);
            r.m03 = -t.x; r.m13 = -t.y; r.m23 = -t.z;
            return r;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static bool operator ==(Color x, Color y)
        {
            return Math.Abs(x.r - y.r) < 1E-05f && Math.Abs(x.g - y.g) < 1E-05f && Math.Abs(x.b - y.b) < 1E-05f && Math.Abs(x.a - y.a) < 1E-05f;
        }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object other) { return other is Color c && r == c.r && g == c.g && b == c.b && a == c.a; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public static class ColorUtility
    {
        // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA"
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Any string without a leading '#' fails here; Unity also accepts literal colour names
            // such as "red".
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string wide = "";
                foreach (char ch in hex) wide += new string(ch, 2);
                hex = wide;
            }
            uint v;
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Vector2 size { get { return new Vector2(width, height); } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public void Encapsulate(Vector3 point)
        {
            Vector3 mn = Vector3.Min(min, point), mx = Vector3.Max(max, point);
            extents = (mx - mn) * 0.5f;
            center = mn + extents;
        }
    }

    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive); }
    }

    // ---- Object model ----

    public enum FindObjectsSortMode { None }

    // A destroyed object compares equal to null, as in the engine.
    public class Object
    {
        private static int s_NextId;
        internal int u_id = ++s_NextId;
        internal bool u_destroyed;
        private string u_name = "";

        public string name
        {
            get { return this is Component c && c.u_gameObject != null ? c.u_gameObject.u_name : u_name; }
            set { if (this is Component c && c.u_gameObject != null) c.u_gameObject.u_name = value ?? ""; else u_name = value ?? ""; }
        }
        public int GetInstanceID() { return u_id; }
        public override int GetHashCode() { return u_id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && u_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            if ((object)x == null) return (object)y == null || y.u_destroyed;
            if ((object)y == null) return x.u_destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }

        // at the end of the frame
        public static void Destroy(Object obj)
        {
            if ((object)obj != null && !obj.u_destroyed) EngineLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            // A Transform is ignored silently here; Unity refuses to destroy a Transform too, but
            // it logs an error.
            if ((object)obj == null || obj.u_destroyed || obj is Transform) return;
            if (obj is GameObject go) EngineCore.DestroyGameObject(go);
            else if (obj is Component c) EngineCore.DestroyComponent(c);
            else obj.u_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)EngineCore.Instantiate(original, null, false, null, Quaternion.identity); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)EngineCore.Instantiate(original, parent, worldPositionStays, null, Quaternion.identity);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)EngineCore.Instantiate(original, null, false, position, rotation);
        }
        // an object that is not a GameObject or a component (an asset) is copied memberwise
        internal Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.u_id = ++s_NextId;
            copy.name = name + "(Clone)";
            return copy;
        }
        /// <summary>
        /// Only components are gathered, so asking for GameObject (or any non-component type) gives
        /// an empty array; Unity's FindObjectsByType also returns GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in EngineCore.s_Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.u_components) if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> u_components = new List<Component>();
        internal Transform u_transform;
        internal bool u_activeSelf = true;
        public int layer;

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rectTransform)
        {
            this.name = name;
            u_transform = rectTransform ? new RectTransform() : new Transform();
            u_transform.u_gameObject = this;
            u_components.Add(u_transform);
            EngineCore.s_Live.Add(this);
        }

        public Transform transform { get { return u_transform; } }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return u_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = u_transform; t != null; t = t.u_parent)
                {
                    if (t.u_gameObject.u_destroyed || !t.u_gameObject.u_activeSelf) return false;
                }
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (u_destroyed || u_activeSelf == value) return;
            u_activeSelf = value;
            EngineCore.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType) { return EngineCore.AddComponent(this, componentType); }
        public T GetComponent<T>()
        {
            foreach (Component c in u_components) if (!c.u_destroyed && c is T t) return t;
            return default(T);
        }
        public T[] GetComponents<T>() { return EngineCore.Collect<T>(this, false, false, false).ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = EngineCore.Collect<T>(this, true, includeInactive, true);
            return found.Count > 0 ? found[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return EngineCore.Collect<T>(this, true, includeInactive, false).ToArray(); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = u_transform; t != null; t = t.u_parent)
            {
                if (!t.u_gameObject.activeInHierarchy) continue;
                T c = t.u_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>
        /// The mesh has no vertices or triangles, only bounds, and the cylinder gets a BoxCollider
        /// sized 1x2x1, where Unity gives a real mesh and a CapsuleCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            Vector3 size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject u_gameObject;

        public GameObject gameObject { get { return u_gameObject; } }
        public Transform transform { get { return u_gameObject != null ? u_gameObject.u_transform : null; } }
        public bool CompareTag(string tag) { return u_gameObject != null && u_gameObject.tag == tag; }
        public T GetComponent<T>() { return u_gameObject != null ? u_gameObject.GetComponent<T>() : default(T); }
        public T GetComponentInChildren<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentInChildren<T>(includeInactive) : default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0]; }
        public T GetComponentInParent<T>() { return u_gameObject != null ? u_gameObject.GetComponentInParent<T>() : default(T); }
    }

    public class Behaviour : Component
    {
        internal bool u_enabled = true;
        public bool enabled
        {
            get { return u_enabled; }
            set
            {
                if (u_enabled == value) return;
                u_enabled = value;
                if (this is MonoBehaviour mb && u_gameObject != null) EngineCore.RefreshBehaviour(mb);
            }
        }
    }

    public class Transform : Component
    {
        internal Transform u_parent;
        internal readonly List<Transform> u_children = new List<Transform>();
        internal Vector3 u_localPosition;
        internal Quaternion u_localRotation = Quaternion.identity;
        internal Vector3 u_localScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get { return u_localPosition; } set { u_localPosition = value; } }
        public Quaternion localRotation { get { return u_localRotation; } set { u_localRotation = value; } }
        public Vector3 localScale { get { return u_localScale; } set { u_localScale = value; } }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(u_localPosition, u_localRotation, u_localScale);
                return u_parent != null ? u_parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(u_localPosition, u_localRotation, u_localScale);
                return u_parent != null ? local * u_parent.worldToLocalMatrix : local;
            }
        }
        public Vector3 position
        {
            get { return u_parent != null ? u_parent.localToWorldMatrix.MultiplyPoint3x4(u_localPosition) : u_localPosition; }
            set { u_localPosition = u_parent != null ? u_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }
        public Quaternion rotation
        {
            get { return u_parent != null ? u_parent.rotation * u_localRotation : u_localRotation; }
            set { u_localRotation = u_parent != null ? Quaternion.Inverse(u_parent.rotation) * value : value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }

        public Transform parent { get { return u_parent; } }
        public int childCount { get { return u_children.Count; } }
        public Transform GetChild(int index) { return u_children[index]; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == u_parent) return;
            for (Transform p = parent; p != null; p = p.u_parent) if (p == this) return;
            Vector3 wp = position;
            Quaternion wr = rotation;
            if (u_parent != null) u_parent.u_children.Remove(this);
            u_parent = parent;
            if (parent != null) parent.u_children.Add(this);
            // Only world position and rotation are restored and localScale is left as it was;
            // Unity also changes the local scale to keep the world scale.
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
            }
            EngineCore.RefreshActivation(u_gameObject);
        }

        // a path of child names separated by '/'
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.u_children.Find(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
        // a root canvas covers the 1920x1080 screen; below it, the size follows the anchors
        public Rect rect
        {
            get
            {
                RectTransform p = u_parent as RectTransform;
                Vector2 size;
                if (p == null && u_gameObject.GetComponent<Canvas>() != null) size = new Vector2(1920f, 1080f);
                else
                {
                    Vector2 ps = p != null ? p.rect.size : Vector2.zero;
                    size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ps);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool u_awoken;
        internal bool u_started;
        internal bool u_onEnabled;

        // calls the method on game time after time seconds, then every repeatRate seconds
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // A repeatRate of zero or less makes a single call here, because Step drops the entry
            // after it fires; Unity throws for such a repeat rate.
            EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance; Unity calls both when it creates a
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    // ---- The engine's bookkeeping: lifecycle calls, components, activation, destruction, copies ----

    internal static class EngineCore
    {
        internal static readonly List<GameObject> s_Live = new List<GameObject>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // lifecycle methods are found by reflection and invoked through their MethodInfo, so Harmony patches apply
        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        internal static void Call(MonoBehaviour target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine("[Error  :Unity Log] " + e.InnerException);
            }
        }

        internal static List<T> Collect<T>(GameObject go, bool children, bool includeInactive, bool firstOnly)
        {
            List<T> result = new List<T>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(go.u_transform);
            while (stack.Count > 0)
            {
                GameObject g = stack.Pop().u_gameObject;
                if (!includeInactive && children && !g.activeInHierarchy) continue;
                foreach (Component c in g.u_components)
                {
                    if (c.u_destroyed || !(c is T t)) continue;
                    result.Add(t);
                    if (firstOnly) return result;
                }
                if (!children) break;
                for (int i = g.u_transform.u_children.Count - 1; i >= 0; i--) stack.Push(g.u_transform.u_children[i]);
            }
            return result;
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            List<GameObject> list = new List<GameObject> { go };
            for (int i = 0; i < list.Count; i++) foreach (Transform c in list[i].u_transform.u_children) list.Add(c.u_gameObject);
            return list;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return go.u_transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.u_gameObject = go;
            go.u_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                RefreshBehaviour(mb);
            }
            return c;
        }

        internal static void RefreshActivation(GameObject go)
        {
            foreach (GameObject g in Subtree(go))
            {
                foreach (Component c in g.u_components.ToArray()) if (c is MonoBehaviour mb) RefreshBehaviour(mb);
            }
        }

        // Awake on the first activation, then OnEnable/OnDisable as the active and enabled state changes
        internal static void RefreshBehaviour(MonoBehaviour mb)
        {
            if (mb.u_destroyed) return;
            if (!mb.u_awoken && mb.u_gameObject.activeInHierarchy)
            {
                mb.u_awoken = true;
                Call(mb, "Awake");
                if (mb.u_destroyed) return;
            }
            bool on = mb.u_enabled && mb.u_gameObject.activeInHierarchy;
            if (on == mb.u_onEnabled) return;
            mb.u_onEnabled = on;
            Call(mb, on ? "OnEnable" : "OnDisable");
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.u_onEnabled) { mb.u_onEnabled = false; Call(mb, "OnDisable"); }
                if (mb.u_awoken) Call(mb, "OnDestroy");
            }
            c.u_destroyed = true;
            c.u_gameObject.u_components.Remove(c);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            List<GameObject> nodes = Subtree(go);
            foreach (GameObject g in nodes)
            {
                foreach (Component c in g.u_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.u_onEnabled) { mb.u_onEnabled = false; Call(mb, "OnDisable"); }
                }
            }
            foreach (GameObject g in nodes)
            {
                foreach (Component c in g.u_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.u_awoken) Call(mb, "OnDestroy");
                    c.u_destroyed = true;
                }
                g.u_destroyed = true;
                s_Live.Remove(g);
            }
            if (go.u_transform.u_parent != null) go.u_transform.u_parent.u_children.Remove(go.u_transform);
        }

        // A deep copy of the original's hierarchy; references to objects inside it point at the copy.
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return original.CloneAsset();
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in map)
            {
                if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map);
            }
            Transform ct = clone.u_transform, st = src.u_transform;
            if (position != null)
            {
                ct.u_localPosition = position.Value;
                ct.u_localRotation = rotation;
            }
            else if (parent == null || worldPositionStays)
            {
                ct.u_localPosition = st.position;
                ct.u_localRotation = st.rotation;
            }
            if (parent != null) ct.SetParent(parent, worldPositionStays);
            RefreshActivation(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.u_transform;
            GameObject dst = new GameObject(src.name, st is RectTransform);
            dst.u_activeSelf = src.u_activeSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            Transform dt = dst.u_transform;
            dt.u_localPosition = st.u_localPosition;
            dt.u_localRotation = st.u_localRotation;
            dt.u_localScale = st.u_localScale;
            if (st is RectTransform s && dt is RectTransform d)
            {
                d.anchorMin = s.anchorMin; d.anchorMax = s.anchorMax; d.anchoredPosition = s.anchoredPosition; d.sizeDelta = s.sizeDelta; d.pivot = s.pivot;
            }
            map[src] = dst;
            map[st] = dt;
            foreach (Component c in src.u_components)
            {
                if (c is Transform) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.u_gameObject = dst;
                dst.u_components.Add(nc);
                map[c] = nc;
                if (nc is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            foreach (Transform child in st.u_children)
            {
                Transform ct = CloneTree(child.u_gameObject, map).u_transform;
                ct.u_parent = dt;
                dt.u_children.Add(ct);
            }
            return dst;
        }

        // fields the engine would serialise: not [NonSerialized], not delegates, not dictionaries or sets
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private ones included, unless it is [NonSerialized],
            // a delegate or a non-List generic collection; Unity copies only public or
            // [SerializeField] fields of serialisable types, so other private fields start from
            // their initialisers in a Unity clone.
            for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    Type ft = f.FieldType;
#pragma warning disable SYSLIB0050
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(ft)) continue;
#pragma warning restore SYSLIB0050
                    if (ft.IsGenericType && ft.GetGenericTypeDefinition() != typeof(List<>) && typeof(IEnumerable).IsAssignableFrom(ft)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).u_enabled = sb.u_enabled;
        }

        // references into the copied hierarchy are pointed at the copy; arrays and lists are copied
        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                if (arr.Rank == 1 && !arr.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e) copy.SetValue(Remap(e, map), i);
                }
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) copy.Add(e is Object eo ? Remap(eo, map) : e);
                return copy;
            }
            return v;
        }
    }

    // ---- The frame loop ----

    public static class EngineLoop
    {
        private class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();

        internal static void Register(MonoBehaviour mb) { s_Behaviours.Add(mb); }
        internal static void QueueDestroy(Object obj) { s_PendingDestroy.Add(obj); }
        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { Target = target, Method = method, Due = Time.time + delay, Repeat = repeat });
        }

        // One frame of dt seconds: Time advances, new behaviours Start, then Update, due
        // InvokeRepeating calls, LateUpdate, and at the end the Destroys of the frame.
        public static void Step(float dt)
        {
            Time.BeginFrame(dt);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.u_started || !Running(mb)) continue;
                mb.u_started = true;
                EngineCore.Call(mb, "Start");
            }
            RunPass("Update");
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.Due > Time.time + 1E-06f || !Running(e.Target)) continue;
                if (e.Repeat > 0f) e.Due += e.Repeat; else s_Invokes.Remove(e);
                EngineCore.Call(e.Target, e.Method);
            }
            RunPass("LateUpdate");
            Object[] due = s_PendingDestroy.ToArray();
            s_PendingDestroy.Clear();
            foreach (Object o in due) Object.DestroyImmediate(o);
            s_Behaviours.RemoveAll(mb => mb.u_destroyed);
            s_Invokes.RemoveAll(e => e.Target.u_destroyed);
        }

        private static bool Running(MonoBehaviour mb) { return !mb.u_destroyed && mb.u_onEnabled; }

        private static void RunPass(string method)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.u_started && Running(mb)) EngineCore.Call(mb, method);
            }
        }
    }

    // advances only with the frame loop
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Game time is returned, so this stands still between Step calls; Unity's value is real
        /// time since startup and advances within a frame too.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
        }
    }

    // ---- Textures: sizes and pixels are real, PNG read and written ----

    public enum TextureFormat { RGB24, RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal int u_width;
        internal int u_height;
        internal Color[] u_pixels; // bottom row first, left to right

        internal Texture(int width, int height)
        {
            u_width = width;
            u_height = height;
            u_pixels = new Color[width * height];
        }

        public int width { get { return u_width; } }
        public int height { get { return u_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// mipChain is ignored and no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { format = textureFormat; }

        internal TextureFormat format { get; private set; }

        public Color[] GetPixels() { return (Color[])u_pixels.Clone(); }
        public Color32[] GetPixels32() { return Array.ConvertAll(u_pixels, c => (Color32)c); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, u_pixels, u_pixels.Length); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < u_pixels.Length; i++) u_pixels[i] = colors[i]; }
        /// <summary>
        /// There is no GPU copy to update, so Apply does nothing; readers such as Blit and
        /// EncodeToPNG use the pixel array directly.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // copies from the active render texture into this texture at (destX, destY)
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture, nothing is copied here; Unity reads from the screen
            // in that case.
            if (src == null) return;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    u_pixels[dy * width + dx] = src.u_pixels[sy * src.width + sx];
                }
            }
        }

        internal void SetLoaded(int width, int height, Color32[] pixels, bool alpha)
        {
            u_width = width;
            u_height = height;
            format = alpha ? TextureFormat.ARGB32 : TextureFormat.RGB24;
            u_pixels = Array.ConvertAll(pixels, c => (Color)c);
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return new RenderTexture(width, height); }
        /// <summary>
        /// Nothing is pooled, so every GetTemporary allocates a new texture; Unity keeps released
        /// textures for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        /// <summary>
        /// pivot and pixelsPerUnit are dropped; Unity's Sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite s = new Sprite();
            s.texture = texture;
            s.textureRect = rect;
            return s;
        }
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
    }

    public static class Graphics
    {
        // a nearest-pixel copy of the source, scaled and offset in texture coordinates, into dest
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
            {
                // Each destination pixel takes the one source pixel under its centre; Unity
                // samples on the GPU with the source's filter mode, so bilinear textures blend
                // neighbouring pixels there.
                int sy = Mathf.Clamp((int)(((y + 0.5f) / dest.height * scale.y + offset.y) * source.height), 0, source.height - 1);
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Mathf.Clamp((int)(((x + 0.5f) / dest.width * scale.x + offset.x) * source.width), 0, source.width - 1);
                    dest.u_pixels[y * dest.width + x] = source.u_pixels[sy * source.width + sx];
                }
            }
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null) Array.Fill(rt.u_pixels, backgroundColor);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        /// <summary>
        /// Only 8-bit, non-interlaced RGB or RGBA PNGs load, and markNonReadable is ignored; Unity
        /// also reads JPG and other PNG layouts such as grey, palette and 16-bit.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            int w, h;
            Color32[] px;
            bool alpha;
            if (!EnginePng.Decode(data, out w, out h, out px, out alpha)) return false;
            tex.SetLoaded(w, h, px, alpha);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return EnginePng.Encode(tex.width, tex.height, tex.u_pixels, tex.format != TextureFormat.RGB24);
        }
    }

    // 8-bit RGB and RGBA PNGs, not interlaced; pixels bottom row first, as textures hold them
    internal static class EnginePng
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static int ReadInt(byte[] d, int o) { return (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]; }

        internal static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels, out bool hasAlpha)
        {
            width = 0; height = 0; pixels = null; hasAlpha = false;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            MemoryStream idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (len < 0 || start + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = ReadInt(data, start);
                    height = ReadInt(data, start + 4);
                    bitDepth = data[start + 8];
                    colorType = data[start + 9];
                    interlace = data[start + 12];
                }
                if (type == "IDAT") idat.Write(data, start, len);
                if (type == "IEND") break;
                pos = start + len + 4;
            }
            if (width <= 0 || height <= 0 || bitDepth != 8 || (colorType != 2 && colorType != 6) || interlace != 0) return false;
            int bpp = colorType == 6 ? 4 : 3;
            int stride = width * bpp;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream())
                {
                    z.CopyTo(outMs);
                    raw = outMs.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            if (raw.Length < height * (stride + 1)) return false;
            byte[] prev = new byte[stride];
            byte[] cur = new byte[stride];
            pixels = new Color32[width * height];
            hasAlpha = colorType == 6;
            for (int y = 0; y < height; y++)
            {
                int off = y * (stride + 1);
                int filter = raw[off];
                Array.Copy(raw, off + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= bpp ? cur[i - bpp] : 0, up = prev[i], upLeft = i >= bpp ? prev[i - bpp] : 0;
                    int p = left + up - upLeft;
                    int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                    switch (filter)
                    {
                        case 1: cur[i] += (byte)left; break;
                        case 2: cur[i] += (byte)up; break;
                        case 3: cur[i] += (byte)((left + up) >> 1); break;
                        case 4: cur[i] += (byte)(pa <= pb && pa <= pc ? left : (pb <= pc ? up : upLeft)); break;
                    }
                }
                for (int x = 0; x < width; x++)
                {
                    int o = x * bpp;
                    pixels[(height - 1 - y) * width + x] = new Color32(cur[o], cur[o + 1], cur[o + 2], bpp == 4 ? cur[o + 3] : (byte)255);
                }
                byte[] t = prev; prev = cur; cur = t;
            }
            return true;
        }

        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] chunk = new byte[body.Length + 12];
            WriteInt(chunk, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            body.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < body.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            WriteInt(chunk, body.Length + 8, (int)~crc);
            s.Write(chunk, 0, chunk.Length);
        }
        private static void WriteInt(byte[] d, int o, int v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }

        internal static byte[] Encode(int width, int height, Color[] pixels, bool alpha)
        {
            int bpp = alpha ? 4 : 3;
            int stride = width * bpp;
            byte[] raw = new byte[height * (stride + 1)]; // filter byte 0 on every row
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int o = y * (stride + 1) + 1 + x * bpp;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b;
                    if (alpha) raw[o + 3] = c.a;
                }
            }
            MemoryStream compressed = new MemoryStream();
            using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            byte[] ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, 8);
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }

    // ---- Meshes, shaders, materials and renderers: values are kept, nothing is drawn ----

    public enum PrimitiveType { Cylinder, Cube }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }
        public void SetTriangles(int[] triangles, int submesh) { m_SubMeshes[submesh] = (int[])triangles.Clone(); RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetColors(List<Color> inColors) { colors32 = inColors.ConvertAll(c => (Color32)c).ToArray(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Both are empty, so a mesh here never gets normals or tangents; Unity computes them from
        /// the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly List<string> s_Ids = new List<string>();
        // every shader has the main properties of the engine's standard shader
        internal static readonly string[] Properties = { "_Color", "_MainTex", "_Cutoff", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" };

        private Shader() { }

        public static Shader Find(string name)
        {
            Shader s;
            // An unknown name creates and caches a new shader, so this never returns null; Unity
            // returns null for a shader it cannot find.
            if (!s_Shaders.TryGetValue(name, out s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_Ids.Contains(name)) s_Ids.Add(name);
            return s_Ids.IndexOf(name);
        }
        internal static string IDToName(int id) { return s_Ids[id]; }
        public int GetPropertyCount() { return Properties.Length; }
        public string GetPropertyName(int propertyIndex) { return Properties[propertyIndex]; }
        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            string n = Properties[propertyIndex];
            return n == "_Color" ? ShaderPropertyType.Color : (n.EndsWith("Tex") || n.EndsWith("Map") ? ShaderPropertyType.Texture : ShaderPropertyType.Float);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly Dictionary<string, Vector2> m_Scale = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_Offset = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Scale = new Dictionary<string, Vector2>(source.m_Scale);
            m_Offset = new Dictionary<string, Vector2>(source.m_Offset);
        }

        public Shader shader { get; set; }
        public Color color { get { return m_Values.TryGetValue("_Color", out object c) ? (Color)c : Color.white; } set { m_Values["_Color"] = value; } }
        public Texture mainTexture { get { return m_Values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return m_Offset.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.zero; } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public bool HasProperty(string name) { return Array.IndexOf(Shader.Properties, name) >= 0; }
        public void SetFloat(string name, float value) { m_Values[name] = value; }
        public void SetInt(string name, int value) { m_Values[name] = (float)value; }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IDToName(nameID), value); }
        public void SetTextureOffset(string name, Vector2 value) { m_Offset[name] = value; }
        public void SetTextureScale(string name, Vector2 value) { m_Scale[name] = value; }
        public Vector2 GetTextureScale(string name) { return m_Scale.TryGetValue(name, out Vector2 v) ? v : Vector2.one; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> u_values = new Dictionary<string, object>();
        public void SetVector(string name, Vector4 value) { u_values[name] = value; }
        public void SetTexture(string name, Texture value) { u_values[name] = value; }
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Dictionary<string, object>> m_Blocks = new Dictionary<int, Dictionary<string, object>>();
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
        /// <summary>
        /// The shared material itself is returned and changed; Unity's renderer.material copies the
        /// shared material for this renderer on first use, so edits there do not reach other
        /// renderers.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.u_values = m_Blocks.TryGetValue(materialIndex, out var b) ? new Dictionary<string, object>(b) : new Dictionary<string, object>();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_Blocks[materialIndex] = new Dictionary<string, object>(properties.u_values);
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public sealed class ParticleSystem : Component { }
    public sealed class LODGroup : Component { }
    public class Cloth : Component { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get { return m_Positions.Length; } set { Array.Resize(ref m_Positions, value); } }
        public void SetPositions(Vector3[] positions) { Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length)); }
        public Vector3 GetPosition(int index) { return m_Positions[index]; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCornerVertices { get; set; }
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The transform moves at once here; in Unity, setting Rigidbody.position updates the
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Vector3 linearVelocity { get; set; }
    }

    // ---- UI-side engine types ----

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate }

    public sealed class Canvas : Behaviour { }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public class RectOffset
    {
        private int m_Left, m_Right, m_Top, m_Bottom;
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }
    }

    // ---- Services ----

    // the keys the game's input map and the plug-in name (ZInput parses the names)
    public enum KeyCode
    {
        /// <summary>
        /// The names match Unity's, but the numbers do not: Tab is 0 here and 9 in Unity, so only
        /// name-based lookups agree.
        /// </summary>
        Tab, Return, Escape, E, M, F5, F9, RightShift, LeftShift, Mouse0, Mouse2
    }


    public static class PlayerPrefs
    {
        /// <summary>
        /// The values live only in memory for the process, and Save does nothing; Unity writes
        /// PlayerPrefs to disk, where they persist between runs.
        /// </summary>
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { s_Values[key] = value; }
        public static int GetInt(string key, int defaultValue) { return s_Values.TryGetValue(key, out object o) && o is int i ? i : defaultValue; }
        public static void SetString(string key, string value) { s_Values[key] = value; }
        public static string GetString(string key, string defaultValue) { return s_Values.TryGetValue(key, out object o) && o is string s ? s : defaultValue; }
        public static void DeleteKey(string key) { s_Values.Remove(key); }
        public static void Save() { }
    }

    public static class Application
    {
        /// <summary>
        /// Only a console line is printed and no browser opens.
        /// </summary>
        public static void OpenURL(string url) { System.Console.WriteLine("[OpenURL] " + url); }
    }
}
