// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): the math types, the
// object model (Object, GameObject, Component, Transform, MonoBehaviour lifecycle), a static
// frame loop (EngineLoop.Step), textures with real pixels and PNG reading/writing, meshes,
// materials, renderers, colliders with simple physics queries, and the plain engine services
// (Time, Input, PlayerPrefs, Application, Debug ...). Nothing is drawn: drawing calls keep their
// values.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // ------------------------------------------------------------------------------------------
    // Math
    // ------------------------------------------------------------------------------------------

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Tan(float f) { return (float)Math.Tan(f); }
        public static float Asin(float f) { return (float)Math.Asin(f); }
        public static float Acos(float f) { return (float)Math.Acos(f); }
        public static float Atan(float f) { return (float)Math.Atan(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int value) { return Math.Abs(value); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Min(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i];
            return m;
        }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static int Min(params int[] values)
        {
            if (values == null || values.Length == 0) return 0;
            int m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i];
            return m;
        }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Max(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static int Max(params int[] values)
        {
            if (values == null || values.Length == 0) return 0;
            int m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float Log(float f, float p) { return (float)Math.Log(f, p); }
        public static float Log(float f) { return (float)Math.Log(f); }
        public static float Log10(float f) { return (float)Math.Log10(f); }
        public static float Ceil(float f) { return (float)Math.Ceiling(f); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static float Round(float f) { return (float)Math.Round(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }
        public static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }
        public static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }
        public static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f) delta -= 360f;
            return a + delta * Clamp01(t);
        }
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            if (-maxDelta < delta && delta < maxDelta) return target;
            target = current + delta;
            return MoveTowards(current, target, maxDelta);
        }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
        {
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
        }
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed)
        {
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, maxSpeed, Time.deltaTime);
        }
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float originalTo = target;
            float maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (originalTo - current > 0f == output > originalTo)
            {
                output = originalTo;
                currentVelocity = (output - originalTo) / deltaTime;
            }
            return output;
        }
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }
        public static float Repeat(float t, float length) { return Clamp(t - Floor(t / length) * length, 0f, length); }
        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - Math.Abs(t - length);
        }
        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b) return Clamp01((value - a) / (b - a));
            return 0f;
        }
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f) delta -= 360f;
            return delta;
        }
        public static bool IsPowerOfTwo(int value) { return value > 0 && (value & (value - 1)) == 0; }
        public static int NextPowerOfTwo(int value)
        {
            int p = 1;
            while (p < value) p <<= 1;
            return p;
        }
        public static int ClosestPowerOfTwo(int value)
        {
            int next = NextPowerOfTwo(value);
            int prev = next >> 1;
            return prev > 0 && value - prev < next - value ? prev : next;
        }
        public static float GammaToLinearSpace(float value)
        {
            if (value <= 0.04045f) return value / 12.92f;
            if (value < 1f) return (float)Math.Pow((value + 0.055) / 1.055, 2.4);
            return (float)Math.Pow(value, 2.2);
        }
        public static float LinearToGammaSpace(float value)
        {
            if (value <= 0f) return 0f;
            if (value <= 0.0031308f) return 12.92f * value;
            if (value < 1f) return 1.055f * (float)Math.Pow(value, 0.4166667) - 0.055f;
            return (float)Math.Pow(value, 0.45454545);
        }

        // Classic 2D Perlin noise, mapped to roughly 0..1 like Unity's.
        private static readonly int[] Perm = BuildPerm();
        private static int[] BuildPerm()
        {
            int[] p = new int[512];
            int[] basePerm = new int[256];
            for (int i = 0; i < 256; i++) basePerm[i] = i;
            System.Random r = new System.Random(1337);
            for (int i = 255; i > 0; i--)
            {
                int j = r.Next(i + 1);
                int t = basePerm[i]; basePerm[i] = basePerm[j]; basePerm[j] = t;
            }
            for (int i = 0; i < 512; i++) p[i] = basePerm[i & 255];
            return p;
        }
        private static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }
        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255;
            float xf = x - (float)Math.Floor(x), yf = y - (float)Math.Floor(y);
            float u = Fade(xf), v = Fade(yf);
            int aa = Perm[Perm[xi] + yi], ab = Perm[Perm[xi] + yi + 1];
            int ba = Perm[Perm[xi + 1] + yi], bb = Perm[Perm[xi + 1] + yi + 1];
            float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
            float x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
            float n = LerpUnclamped(x1, x2, v);
            return Clamp01((n + 1f) * 0.5f);
        }
    }

    internal static class EngineFormat
    {
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static string F(float v, string format)
        {
            string s = v.ToString(string.IsNullOrEmpty(format) ? "F2" : format, Inv);
            // a value that rounds to zero prints without a sign, as the engine's runtime does
            if (s.Length > 1 && s[0] == '-' && s.IndexOfAny(NonZeroDigits) < 0) s = s.Substring(1);
            return s;
        }
        private static readonly char[] NonZeroDigits = { '1', '2', '3', '4', '5', '6', '7', '8', '9' };
    }

    public struct Vector2 : IEquatable<Vector2>, IFormattable
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float this[int index]
        {
            get { if (index == 0) return x; if (index == 1) return y; throw new IndexOutOfRangeException("Invalid Vector2 index!"); }
            set { if (index == 0) x = value; else if (index == 1) y = value; else throw new IndexOutOfRangeException("Invalid Vector2 index!"); }
        }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 up { get { return new Vector2(0f, 1f); } }
        public static Vector2 down { get { return new Vector2(0f, -1f); } }
        public static Vector2 left { get { return new Vector2(-1f, 0f); } }
        public static Vector2 right { get { return new Vector2(1f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public Vector2 normalized { get { Vector2 v = this; v.Normalize(); return v; } }
        public void Normalize()
        {
            float m = magnitude;
            if (m > 1E-05f) { x /= m; y /= m; } else { x = 0f; y = 0f; }
        }
        public void Set(float newX, float newY) { x = newX; y = newY; }
        public void Scale(Vector2 scale) { x *= scale.x; y *= scale.y; }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) { return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta)
        {
            Vector2 d = target - current;
            float m = d.magnitude;
            if (m <= maxDistanceDelta || m == 0f) return target;
            return current + d / m * maxDistanceDelta;
        }
        public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }
        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
        public static float Angle(Vector2 from, Vector2 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (d < 1E-15f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector2 from, Vector2 to)
        {
            float a = Angle(from, to);
            float s = Math.Sign(from.x * to.y - from.y * to.x);
            return a * s;
        }
        public static Vector2 ClampMagnitude(Vector2 vector, float maxLength)
        {
            if (vector.sqrMagnitude > maxLength * maxLength) return vector.normalized * maxLength;
            return vector;
        }
        public static Vector2 Min(Vector2 a, Vector2 b) { return new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y)); }
        public static Vector2 Max(Vector2 a, Vector2 b) { return new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y)); }
        public static Vector2 Perpendicular(Vector2 inDirection) { return new Vector2(-inDirection.y, inDirection.x); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator /(Vector2 a, Vector2 b) { return new Vector2(a.x / b.x, a.y / b.y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.x, -a.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(float d, Vector2 a) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public override bool Equals(object other) { return other is Vector2 && Equals((Vector2)other); }
        public bool Equals(Vector2 other) { return x == other.x && y == other.y; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "(" + EngineFormat.F(x, format) + ", " + EngineFormat.F(y, format) + ")";
        }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x;
        public int y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int zero { get { return new Vector2Int(0, 0); } }
        public static Vector2Int one { get { return new Vector2Int(1, 1); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public int sqrMagnitude { get { return x * x + y * y; } }
        public static Vector2Int RoundToInt(Vector2 v) { return new Vector2Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y)); }
        public static Vector2Int FloorToInt(Vector2 v) { return new Vector2Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y)); }
        public static Vector2Int CeilToInt(Vector2 v) { return new Vector2Int(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y)); }
        public static float Distance(Vector2Int a, Vector2Int b) { return (a - b).magnitude; }
        public static Vector2Int operator +(Vector2Int a, Vector2Int b) { return new Vector2Int(a.x + b.x, a.y + b.y); }
        public static Vector2Int operator -(Vector2Int a, Vector2Int b) { return new Vector2Int(a.x - b.x, a.y - b.y); }
        public static Vector2Int operator *(Vector2Int a, int d) { return new Vector2Int(a.x * d, a.y * d); }
        public static bool operator ==(Vector2Int a, Vector2Int b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2Int a, Vector2Int b) { return !(a == b); }
        public static implicit operator Vector2(Vector2Int v) { return new Vector2(v.x, v.y); }
        public override bool Equals(object other) { return other is Vector2Int && Equals((Vector2Int)other); }
        public bool Equals(Vector2Int other) { return x == other.x && y == other.y; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
        public override string ToString() { return "(" + x.ToString(EngineFormat.Inv) + ", " + y.ToString(EngineFormat.Inv) + ")"; }
    }

    public struct Vector3 : IEquatable<Vector3>, IFormattable
    {
        public const float kEpsilon = 1E-05f;
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
        }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 positiveInfinity { get { return new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity); } }
        public static Vector3 negativeInfinity { get { return new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized { get { return Normalize(this); } }
        public void Normalize() { this = Normalize(this); }
        public static Vector3 Normalize(Vector3 value)
        {
            float m = value.magnitude;
            if (m > kEpsilon) return value / m;
            return zero;
        }
        public void Set(float newX, float newY, float newZ) { x = newX; y = newY; z = newZ; }
        public void Scale(Vector3 scale) { x *= scale.x; y *= scale.y; z *= scale.z; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Magnitude(Vector3 v) { return v.magnitude; }
        public static float SqrMagnitude(Vector3 v) { return v.sqrMagnitude; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) { return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float ma = a.magnitude, mb = b.magnitude;
            if (ma < kEpsilon || mb < kEpsilon) return Lerp(a, b, t);
            Vector3 na = a / ma, nb = b / mb;
            float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f);
            float theta = (float)Math.Acos(dot) * t;
            Vector3 rel = Normalize(nb - na * dot);
            if (rel.sqrMagnitude < kEpsilon) return Lerp(a, b, t);
            Vector3 dir = na * (float)Math.Cos(theta) + rel * (float)Math.Sin(theta);
            return dir * Mathf.LerpUnclamped(ma, mb, t);
        }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            if (m <= maxDistanceDelta || m == 0f) return target;
            return current + d / m * maxDistanceDelta;
        }
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float angle = Angle(current, target) * Mathf.Deg2Rad;
            float t = angle > 0f ? Math.Min(1f, maxRadiansDelta / angle) : 1f;
            Vector3 dir = Slerp(current.normalized, target.normalized, t).normalized;
            float mag = Mathf.MoveTowards(current.magnitude, target.magnitude, maxMagnitudeDelta);
            return dir * mag;
        }
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
        {
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);
        }
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            float vx = currentVelocity.x, vy = currentVelocity.y, vz = currentVelocity.z;
            Vector3 r = new Vector3(
                Mathf.SmoothDamp(current.x, target.x, ref vx, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.y, target.y, ref vy, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.z, target.z, ref vz, smoothTime, maxSpeed, deltaTime));
            currentVelocity = new Vector3(vx, vy, vz);
            return r;
        }
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (d < 1E-15f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float a = Angle(from, to);
            float s = Math.Sign(Dot(axis, Cross(from, to)));
            return a * (s == 0 ? 1f : s);
        }
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            if (vector.sqrMagnitude > maxLength * maxLength) return vector.normalized * maxLength;
            return vector;
        }
        public static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sqr = Dot(onNormal, onNormal);
            if (sqr < Mathf.Epsilon) return zero;
            return onNormal * (Dot(vector, onNormal) / sqr);
        }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) { return vector - Project(vector, planeNormal); }
        public static Vector3 Reflect(Vector3 inDirection, Vector3 inNormal) { return -2f * Dot(inNormal, inDirection) * inNormal + inDirection; }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 && Equals((Vector3)other); }
        public bool Equals(Vector3 other) { return x == other.x && y == other.y && z == other.z; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "(" + EngineFormat.F(x, format) + ", " + EngineFormat.F(y, format) + ", " + EngineFormat.F(z, format) + ")";
        }
    }

    public struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x;
        public int y;
        public int z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public Vector3Int(int x, int y) { this.x = x; this.y = y; z = 0; }
        public static Vector3Int zero { get { return new Vector3Int(0, 0, 0); } }
        public static Vector3Int one { get { return new Vector3Int(1, 1, 1); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public int sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3Int RoundToInt(Vector3 v) { return new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z)); }
        public static Vector3Int FloorToInt(Vector3 v) { return new Vector3Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z)); }
        public static Vector3Int CeilToInt(Vector3 v) { return new Vector3Int(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y), Mathf.CeilToInt(v.z)); }
        public static float Distance(Vector3Int a, Vector3Int b) { return (a - b).magnitude; }
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) { return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) { return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3Int operator *(Vector3Int a, int d) { return new Vector3Int(a.x * d, a.y * d, a.z * d); }
        public static bool operator ==(Vector3Int a, Vector3Int b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3Int a, Vector3Int b) { return !(a == b); }
        public static implicit operator Vector3(Vector3Int v) { return new Vector3(v.x, v.y, v.z); }
        public override bool Equals(object other) { return other is Vector3Int && Equals((Vector3Int)other); }
        public bool Equals(Vector3Int other) { return x == other.x && y == other.y && z == other.z; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
        public override string ToString()
        {
            return "(" + x.ToString(EngineFormat.Inv) + ", " + y.ToString(EngineFormat.Inv) + ", " + z.ToString(EngineFormat.Inv) + ")";
        }
    }

    public struct Vector4 : IEquatable<Vector4>, IFormattable
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Vector4(float x, float y, float z) { this.x = x; this.y = y; this.z = z; w = 0f; }
        public Vector4(float x, float y) { this.x = x; this.y = y; z = 0f; w = 0f; }
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid Vector4 index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector4 index!");
                }
            }
        }
        public static Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }
        public static Vector4 one { get { return new Vector4(1f, 1f, 1f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }
        public float sqrMagnitude { get { return Dot(this, this); } }
        public Vector4 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public void Set(float newX, float newY, float newZ, float newW) { x = newX; y = newY; z = newZ; w = newW; }
        public static float Dot(Vector4 a, Vector4 b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }
        public static Vector4 Lerp(Vector4 a, Vector4 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector4 Scale(Vector4 a, Vector4 b) { return new Vector4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w); }
        public static float Distance(Vector4 a, Vector4 b) { return (a - b).magnitude; }
        public static Vector4 operator +(Vector4 a, Vector4 b) { return new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
        public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }
        public static Vector4 operator -(Vector4 a) { return new Vector4(-a.x, -a.y, -a.z, -a.w); }
        public static Vector4 operator *(Vector4 a, float d) { return new Vector4(a.x * d, a.y * d, a.z * d, a.w * d); }
        public static Vector4 operator *(float d, Vector4 a) { return new Vector4(a.x * d, a.y * d, a.z * d, a.w * d); }
        public static Vector4 operator /(Vector4 a, float d) { return new Vector4(a.x / d, a.y / d, a.z / d, a.w / d); }
        public static bool operator ==(Vector4 a, Vector4 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
        public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
        public static implicit operator Vector4(Vector2 v) { return new Vector4(v.x, v.y, 0f, 0f); }
        public static implicit operator Vector2(Vector4 v) { return new Vector2(v.x, v.y); }
        public override bool Equals(object other) { return other is Vector4 && Equals((Vector4)other); }
        public bool Equals(Vector4 other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "(" + EngineFormat.F(x, format) + ", " + EngineFormat.F(y, format) + ", " + EngineFormat.F(z, format) + ", " + EngineFormat.F(w, format) + ")";
        }
    }

    public struct Quaternion : IEquatable<Quaternion>, IFormattable
    {
        public const float kEpsilon = 1E-06f;
        public float x;
        public float y;
        public float z;
        public float w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
        }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
        public void Set(float newX, float newY, float newZ, float newW) { x = newX; y = newY; z = newZ; w = newW; }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float num = rotation.x * 2f, num2 = rotation.y * 2f, num3 = rotation.z * 2f;
            float num4 = rotation.x * num, num5 = rotation.y * num2, num6 = rotation.z * num3;
            float num7 = rotation.x * num2, num8 = rotation.x * num3, num9 = rotation.y * num3;
            float num10 = rotation.w * num, num11 = rotation.w * num2, num12 = rotation.w * num3;
            Vector3 result;
            result.x = (1f - (num5 + num6)) * point.x + (num7 - num12) * point.y + (num8 + num11) * point.z;
            result.y = (num7 + num12) * point.x + (1f - (num4 + num6)) * point.y + (num9 - num10) * point.z;
            result.z = (num8 - num11) * point.x + (num9 + num10) * point.y + (1f - (num4 + num5)) * point.z;
            return result;
        }
        public static bool operator ==(Quaternion lhs, Quaternion rhs) { return Dot(lhs, rhs) > 0.999999f; }
        public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }
        public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
        public static Quaternion Inverse(Quaternion rotation)
        {
            float n = Dot(rotation, rotation);
            if (n < 1E-12f) return identity;
            return new Quaternion(-rotation.x / n, -rotation.y / n, -rotation.z / n, rotation.w / n);
        }
        public static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            if (m < Mathf.Epsilon) return identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        public void Normalize() { this = Normalize(this); }
        public Quaternion normalized { get { return Normalize(this); } }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude < 1E-10f) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = Normalize(this);
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            angle = 2f * (float)Math.Acos(Mathf.Clamp(q.w, -1f, 1f)) * Mathf.Rad2Deg;
            float s = (float)Math.Sqrt(Math.Max(0f, 1f - q.w * q.w));
            axis = s < 0.0001f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
        }

        // Unity's Euler order: Z first, then X, then Y (q = qy * qx * qz).
        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
            Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return qy * qx * qz;
        }
        public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

        private static float Wrap360(float a)
        {
            a %= 360f;
            if (a < 0f) a += 360f;
            if (a >= 360f) a -= 360f;
            return a;
        }
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = Normalize(this);
                float sinX = 2f * (q.w * q.x - q.y * q.z);
                float ex, ey, ez;
                if (sinX > 0.99999f || sinX < -0.99999f)
                {
                    ex = (float)Math.PI * 0.5f * Math.Sign(sinX);
                    ey = (float)Math.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z));
                    ez = 0f;
                }
                else
                {
                    ex = (float)Math.Asin(sinX);
                    ey = (float)Math.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
                    ez = (float)Math.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
                }
                return new Vector3(Wrap360(ex * Mathf.Rad2Deg), Wrap360(ey * Mathf.Rad2Deg), Wrap360(ez * Mathf.Rad2Deg));
            }
            set { this = Euler(value); }
        }

        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1E-10f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1E-10f)
            {
                // forward parallel to up: any perpendicular right will do
                r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }
        internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            // columns of the rotation matrix are r, u, f
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }
        public void SetLookRotation(Vector3 view) { this = LookRotation(view); }
        public void SetLookRotation(Vector3 view, Vector3 up) { this = LookRotation(view, up); }
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot > 0.999999f) return identity;
            if (dot < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1E-06f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
        }
        public void SetFromToRotation(Vector3 fromDirection, Vector3 toDirection) { this = FromToRotation(fromDirection, toDirection); }
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = Dot(a, b);
            if (dot < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            if (dot > 0.9995f) return LerpUnclamped(a, b, t);
            float theta = (float)Math.Acos(dot);
            float sinTheta = (float)Math.Sin(theta);
            float wa = (float)Math.Sin((1f - t) * theta) / sinTheta;
            float wb = (float)Math.Sin(t * theta) / sinTheta;
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }
        public override bool Equals(object other) { return other is Quaternion && Equals((Quaternion)other); }
        public bool Equals(Quaternion other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            return "(" + EngineFormat.F(x, format) + ", " + EngineFormat.F(y, format) + ", " + EngineFormat.F(z, format) + ", " + EngineFormat.F(w, format) + ")";
        }
    }

    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m01 = column1.x; m02 = column2.x; m03 = column3.x;
            m10 = column0.y; m11 = column1.y; m12 = column2.y; m13 = column3.y;
            m20 = column0.z; m21 = column1.z; m22 = column2.z; m23 = column3.z;
            m30 = column0.w; m31 = column1.w; m32 = column2.w; m33 = column3.w;
        }
        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }
        public static Matrix4x4 zero { get { return new Matrix4x4(); } }
        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f; m.m11 = 1f; m.m22 = 1f; m.m33 = 1f;
                return m;
            }
        }
        public bool isIdentity { get { return Equals(identity); } }
        public Vector4 GetColumn(int index) { return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]); }
        public Vector4 GetRow(int index) { return new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]); }
        public void SetColumn(int index, Vector4 column) { this[0, index] = column.x; this[1, index] = column.y; this[2, index] = column.z; this[3, index] = column.w; }
        public void SetRow(int index, Vector4 row) { this[index, 0] = row.x; this[index, 1] = row.y; this[index, 2] = row.z; this[index, 3] = row.w; }
        public Vector3 GetPosition() { return new Vector3(m03, m13, m23); }
        public Vector3 lossyScale
        {
            get
            {
                return new Vector3(new Vector3(m00, m10, m20).magnitude, new Vector3(m01, m11, m21).magnitude, new Vector3(m02, m12, m22).magnitude);
            }
        }
        public Quaternion rotation
        {
            get
            {
                Vector3 r = new Vector3(m00, m10, m20).normalized;
                Vector3 u = new Vector3(m01, m11, m21).normalized;
                Vector3 f = new Vector3(m02, m12, m22).normalized;
                return Quaternion.FromBasis(r, u, f);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
                }
            }
            return r;
        }
        public static Vector4 operator *(Matrix4x4 lhs, Vector4 v)
        {
            return new Vector4(
                lhs.m00 * v.x + lhs.m01 * v.y + lhs.m02 * v.z + lhs.m03 * v.w,
                lhs.m10 * v.x + lhs.m11 * v.y + lhs.m12 * v.z + lhs.m13 * v.w,
                lhs.m20 * v.x + lhs.m21 * v.y + lhs.m22 * v.z + lhs.m23 * v.w,
                lhs.m30 * v.x + lhs.m31 * v.y + lhs.m32 * v.z + lhs.m33 * v.w);
        }
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) { return a.Equals(b); }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) { return !a.Equals(b); }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            Vector3 r;
            r.x = m00 * p.x + m01 * p.y + m02 * p.z + m03;
            r.y = m10 * p.x + m11 * p.y + m12 * p.z + m13;
            r.z = m20 * p.x + m21 * p.y + m22 * p.z + m23;
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            if (w != 0f && w != 1f) { w = 1f / w; r.x *= w; r.y *= w; r.z *= w; }
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }
        public Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(
                m00 * v.x + m01 * v.y + m02 * v.z,
                m10 * v.x + m11 * v.y + m12 * v.z,
                m20 * v.x + m21 * v.y + m22 * v.z);
        }

        public static Matrix4x4 Translate(Vector3 v)
        {
            Matrix4x4 m = identity;
            m.m03 = v.x; m.m13 = v.y; m.m23 = v.z;
            return m;
        }
        public static Matrix4x4 Scale(Vector3 v)
        {
            Matrix4x4 m = identity;
            m.m00 = v.x; m.m11 = v.y; m.m22 = v.z;
            return m;
        }
        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x * 2f, y = q.y * 2f, z = q.z * 2f;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z;
            float xy = q.x * y, xz = q.x * z, yz = q.y * z;
            float wx = q.w * x, wy = q.w * y, wz = q.w * z;
            Matrix4x4 m = identity;
            m.m00 = 1f - (yy + zz); m.m10 = xy + wz; m.m20 = xz - wy;
            m.m01 = xy - wz; m.m11 = 1f - (xx + zz); m.m21 = yz + wx;
            m.m02 = xz + wy; m.m12 = yz - wx; m.m22 = 1f - (xx + yy);
            return m;
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }
        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s) { this = TRS(pos, q, s); }
        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            Matrix4x4 m = identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (zFar - zNear);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(zFar + zNear) / (zFar - zNear);
            return m;
        }
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            Matrix4x4 m = zero;
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = (zFar + zNear) / (zNear - zFar);
            m.m23 = 2f * zFar * zNear / (zNear - zFar);
            m.m32 = -1f;
            return m;
        }
        public static Matrix4x4 LookAt(Vector3 from, Vector3 to, Vector3 up)
        {
            return TRS(from, Quaternion.LookRotation(to - from, up), Vector3.one);
        }
        public Matrix4x4 transpose
        {
            get
            {
                Matrix4x4 r = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i];
                return r;
            }
        }
        public static Matrix4x4 Transpose(Matrix4x4 m) { return m.transpose; }
        public float determinant
        {
            get
            {
                float[] a = ToArray();
                float[] inv = new float[16];
                return Invert(a, inv);
            }
        }
        public static float Determinant(Matrix4x4 m) { return m.determinant; }
        public Matrix4x4 inverse
        {
            get
            {
                float[] a = ToArray();
                float[] inv = new float[16];
                float det = Invert(a, inv);
                if (det == 0f) return zero;
                Matrix4x4 r = new Matrix4x4();
                for (int i = 0; i < 16; i++) r[i] = inv[i];
                return r;
            }
        }
        public static Matrix4x4 Inverse(Matrix4x4 m) { return m.inverse; }
        private float[] ToArray()
        {
            float[] a = new float[16];
            for (int i = 0; i < 16; i++) a[i] = this[i];
            return a;
        }
        // general 4x4 inverse (cofactors); index layout is irrelevant as long as it is consistent
        private static float Invert(float[] m, float[] inv)
        {
            inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
            inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
            inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
            inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
            inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
            inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
            inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
            inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
            inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
            inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
            inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
            inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
            inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
            inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
            inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
            inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];
            float det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
            if (det == 0f) return 0f;
            float invDet = 1f / det;
            for (int i = 0; i < 16; i++) inv[i] *= invDet;
            return det;
        }
        public override bool Equals(object other) { return other is Matrix4x4 && Equals((Matrix4x4)other); }
        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++) if (this[i] != other[i]) return false;
            return true;
        }
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++) h = h * 31 + this[i].GetHashCode();
            return h;
        }
        public override string ToString()
        {
            string s = "";
            for (int r = 0; r < 4; r++)
            {
                s += EngineFormat.F(this[r, 0], "F5") + "\t" + EngineFormat.F(this[r, 1], "F5") + "\t" + EngineFormat.F(this[r, 2], "F5") + "\t" + EngineFormat.F(this[r, 3], "F5") + "\n";
            }
            return s;
        }
    }

    public struct Color : IEquatable<Color>, IFormattable
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }
        public static Color green { get { return new Color(0f, 1f, 0f, 1f); } }
        public static Color blue { get { return new Color(0f, 0f, 1f, 1f); } }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color yellow { get { return new Color(1f, 0.921568632f, 0.0156862754f, 1f); } }
        public static Color cyan { get { return new Color(0f, 1f, 1f, 1f); } }
        public static Color magenta { get { return new Color(1f, 0f, 1f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
        public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public float grayscale { get { return 0.299f * r + 0.587f * g + 0.114f * b; } }
        public float maxColorComponent { get { return Math.Max(Math.Max(r, g), b); } }
        public Color linear { get { return new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a); } }
        public Color gamma { get { return new Color(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a); } }
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return r;
                    case 1: return g;
                    case 2: return b;
                    case 3: return a;
                    default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: r = value; break;
                    case 1: g = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!");
                }
            }
        }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color LerpUnclamped(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float min = Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            float d = max - min;
            V = max;
            S = max > 0f ? d / max : 0f;
            if (d <= 0f) { H = 0f; return; }
            float h;
            if (max == rgbColor.r) h = (rgbColor.g - rgbColor.b) / d;
            else if (max == rgbColor.g) h = 2f + (rgbColor.b - rgbColor.r) / d;
            else h = 4f + (rgbColor.r - rgbColor.g) / d;
            h /= 6f;
            if (h < 0f) h += 1f;
            H = h;
        }
        public static Color HSVToRGB(float H, float S, float V) { return HSVToRGB(H, S, V, true); }
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            if (S <= 0f) return new Color(V, V, V, 1f);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)Math.Floor(h);
            float f = h - i;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            Color c;
            switch (i % 6)
            {
                case 0: c = new Color(V, t, p); break;
                case 1: c = new Color(q, V, p); break;
                case 2: c = new Color(p, V, t); break;
                case 3: c = new Color(p, q, V); break;
                case 4: c = new Color(t, p, V); break;
                default: c = new Color(V, p, q); break;
            }
            if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
            return c;
        }
        public static Color operator +(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
        public static Color operator -(Color a, Color b) { return new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a); }
        public static Color operator *(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a); }
        public static Color operator *(Color a, float b) { return new Color(a.r * b, a.g * b, a.b * b, a.a * b); }
        public static Color operator *(float b, Color a) { return new Color(a.r * b, a.g * b, a.b * b, a.a * b); }
        public static Color operator /(Color a, float b) { return new Color(a.r / b, a.g / b, a.b / b, a.a / b); }
        public static bool operator ==(Color lhs, Color rhs) { return (Vector4)lhs == (Vector4)rhs; }
        public static bool operator !=(Color lhs, Color rhs) { return !(lhs == rhs); }
        public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
        public static implicit operator Color(Vector4 v) { return new Color(v.x, v.y, v.z, v.w); }
        public override bool Equals(object other) { return other is Color && Equals((Color)other); }
        public bool Equals(Color other) { return r == other.r && g == other.g && b == other.b && a == other.a; }
        public override int GetHashCode() { return ((Vector4)this).GetHashCode(); }
        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F3";
            return "RGBA(" + EngineFormat.F(r, format) + ", " + EngineFormat.F(g, format) + ", " + EngineFormat.F(b, format) + ", " + EngineFormat.F(a, format) + ")";
        }
    }

    public struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public byte this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return r;
                    case 1: return g;
                    case 2: return b;
                    case 3: return a;
                    default: throw new IndexOutOfRangeException("Invalid Color32 index(" + index + ")!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: r = value; break;
                    case 1: g = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Color32 index(" + index + ")!");
                }
            }
        }
        private static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
        public override bool Equals(object other) { return other is Color32 && Equals((Color32)other); }
        public bool Equals(Color32 other) { return r == other.r && g == other.g && b == other.b && a == other.a; }
        public override int GetHashCode() { return r | (g << 8) | (b << 16) | (a << 24); }
        public override string ToString()
        {
            return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
        }
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color32> Named = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", new Color32(255, 0, 0, 255) }, { "cyan", new Color32(0, 255, 255, 255) },
            { "blue", new Color32(0, 0, 255, 255) }, { "darkblue", new Color32(0, 0, 160, 255) },
            { "lightblue", new Color32(173, 216, 230, 255) }, { "purple", new Color32(128, 0, 128, 255) },
            { "yellow", new Color32(255, 255, 0, 255) }, { "lime", new Color32(0, 255, 0, 255) },
            { "fuchsia", new Color32(255, 0, 255, 255) }, { "white", new Color32(255, 255, 255, 255) },
            { "silver", new Color32(192, 192, 192, 255) }, { "grey", new Color32(128, 128, 128, 255) },
            { "gray", new Color32(128, 128, 128, 255) }, { "black", new Color32(0, 0, 0, 255) },
            { "orange", new Color32(255, 165, 0, 255) }, { "brown", new Color32(165, 42, 42, 255) },
            { "maroon", new Color32(128, 0, 0, 255) }, { "green", new Color32(0, 128, 0, 255) },
            { "olive", new Color32(128, 128, 0, 255) }, { "navy", new Color32(0, 0, 128, 255) },
            { "teal", new Color32(0, 128, 128, 255) }, { "aqua", new Color32(0, 255, 255, 255) },
            { "magenta", new Color32(255, 0, 255, 255) },
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                Color32 named;
                if (Named.TryGetValue(htmlString, out named)) { color = named; return true; }
                return false;
            }
            string hex = htmlString.Substring(1);
            foreach (char ch in hex)
            {
                if (!Uri.IsHexDigit(ch)) return false;
            }
            byte r, g, b, a = 255;
            switch (hex.Length)
            {
                case 3:
                case 4:
                    r = (byte)(Convert.ToByte(hex.Substring(0, 1), 16) * 17);
                    g = (byte)(Convert.ToByte(hex.Substring(1, 1), 16) * 17);
                    b = (byte)(Convert.ToByte(hex.Substring(2, 1), 16) * 17);
                    if (hex.Length == 4) a = (byte)(Convert.ToByte(hex.Substring(3, 1), 16) * 17);
                    break;
                case 6:
                case 8:
                    r = Convert.ToByte(hex.Substring(0, 2), 16);
                    g = Convert.ToByte(hex.Substring(2, 2), 16);
                    b = Convert.ToByte(hex.Substring(4, 2), 16);
                    if (hex.Length == 8) a = Convert.ToByte(hex.Substring(6, 2), 16);
                    break;
                default:
                    return false;
            }
            color = new Color32(r, g, b, a);
            return true;
        }
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }

    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin, m_YMin, m_Width, m_Height;
        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) { m_XMin = position.x; m_YMin = position.y; m_Width = size.x; m_Height = size.y; }
        public Rect(Rect source) { this = source; }
        public static Rect zero { get { return new Rect(0f, 0f, 0f, 0f); } }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) { return new Rect(xmin, ymin, xmax - xmin, ymax - ymin); }
        public float x { get { return m_XMin; } set { m_XMin = value; } }
        public float y { get { return m_YMin; } set { m_YMin = value; } }
        public float width { get { return m_Width; } set { m_Width = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        public Vector2 position { get { return new Vector2(m_XMin, m_YMin); } set { m_XMin = value.x; m_YMin = value.y; } }
        public Vector2 size { get { return new Vector2(m_Width, m_Height); } set { m_Width = value.x; m_Height = value.y; } }
        public Vector2 center
        {
            get { return new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f); }
            set { m_XMin = value.x - m_Width / 2f; m_YMin = value.y - m_Height / 2f; }
        }
        public Vector2 min { get { return new Vector2(xMin, yMin); } set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get { return new Vector2(xMax, yMax); } set { xMax = value.x; yMax = value.y; } }
        public float xMin { get { return m_XMin; } set { float xmax = xMax; m_XMin = value; m_Width = xmax - m_XMin; } }
        public float yMin { get { return m_YMin; } set { float ymax = yMax; m_YMin = value; m_Height = ymax - m_YMin; } }
        public float xMax { get { return m_Width + m_XMin; } set { m_Width = value - m_XMin; } }
        public float yMax { get { return m_Height + m_YMin; } set { m_Height = value - m_YMin; } }
        public void Set(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public bool Contains(Vector2 point) { return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax; }
        public bool Contains(Vector3 point) { return Contains(new Vector2(point.x, point.y)); }
        public bool Overlaps(Rect other) { return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax; }
        public static Vector2 NormalizedToPoint(Rect rectangle, Vector2 normalizedRectCoordinates)
        {
            return new Vector2(Mathf.Lerp(rectangle.x, rectangle.xMax, normalizedRectCoordinates.x), Mathf.Lerp(rectangle.y, rectangle.yMax, normalizedRectCoordinates.y));
        }
        public static Vector2 PointToNormalized(Rect rectangle, Vector2 point)
        {
            return new Vector2(Mathf.InverseLerp(rectangle.x, rectangle.xMax, point.x), Mathf.InverseLerp(rectangle.y, rectangle.yMax, point.y));
        }
        public static bool operator ==(Rect a, Rect b) { return a.Equals(b); }
        public static bool operator !=(Rect a, Rect b) { return !a.Equals(b); }
        public override bool Equals(object other) { return other is Rect && Equals((Rect)other); }
        public bool Equals(Rect other) { return x == other.x && y == other.y && width == other.width && height == other.height; }
        public override int GetHashCode() { return x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1); }
        public override string ToString()
        {
            return "(x:" + EngineFormat.F(x, "F2") + ", y:" + EngineFormat.F(y, "F2") + ", width:" + EngineFormat.F(width, "F2") + ", height:" + EngineFormat.F(height, "F2") + ")";
        }
    }

    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Extents * 2f; } set { m_Extents = value * 0.5f; } }
        public Vector3 extents { get { return m_Extents; } set { m_Extents = value; } }
        public Vector3 min { get { return m_Center - m_Extents; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return m_Center + m_Extents; } set { SetMinMax(min, value); } }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }
        public void Expand(float amount) { amount *= 0.5f; m_Extents += new Vector3(amount, amount, amount); }
        public void Expand(Vector3 amount) { m_Extents += amount * 0.5f; }
        public bool Intersects(Bounds bounds)
        {
            return min.x <= bounds.max.x && max.x >= bounds.min.x && min.y <= bounds.max.y && max.y >= bounds.min.y && min.z <= bounds.max.z && max.z >= bounds.min.z;
        }
        public bool Contains(Vector3 point)
        {
            Vector3 mn = min, mx = max;
            return point.x >= mn.x && point.x <= mx.x && point.y >= mn.y && point.y <= mx.y && point.z >= mn.z && point.z <= mx.z;
        }
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 mn = min, mx = max;
            return new Vector3(Mathf.Clamp(point.x, mn.x, mx.x), Mathf.Clamp(point.y, mn.y, mx.y), Mathf.Clamp(point.z, mn.z, mx.z));
        }
        public float SqrDistance(Vector3 point) { return (ClosestPoint(point) - point).sqrMagnitude; }
        public bool IntersectRay(Ray ray) { float d; return IntersectRay(ray, out d); }
        public bool IntersectRay(Ray ray, out float distance)
        {
            // slab method
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 mn = min, mx = max;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Math.Abs(d) < 1E-12f)
                {
                    if (o < mn[i] || o > mx[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (mn[i] - o) / d, t2 = (mx[i] - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { distance = 0f; return false; }
            }
            if (tmax < 0f) { distance = 0f; return false; }
            distance = tmin < 0f ? 0f : tmin;
            return true;
        }
        public static bool operator ==(Bounds a, Bounds b) { return a.center == b.center && a.extents == b.extents; }
        public static bool operator !=(Bounds a, Bounds b) { return !(a == b); }
        public override bool Equals(object other) { return other is Bounds && Equals((Bounds)other); }
        public bool Equals(Bounds other) { return center.Equals(other.center) && extents.Equals(other.extents); }
        public override int GetHashCode() { return center.GetHashCode() ^ (extents.GetHashCode() << 2); }
        public override string ToString() { return "Center: " + m_Center + ", Extents: " + m_Extents; }
    }

    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get { return m_Origin; } set { m_Origin = value; } }
        public Vector3 direction { get { return m_Direction; } set { m_Direction = value.normalized; } }
        public Vector3 GetPoint(float distance) { return m_Origin + m_Direction * distance; }
        public override string ToString() { return "Origin: " + m_Origin + ", Dir: " + m_Direction; }
    }

    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public float GetDistanceToPoint(Vector3 point) { return Vector3.Dot(m_Normal, point) + m_Distance; }
        public bool GetSide(Vector3 point) { return GetDistanceToPoint(point) > 0f; }
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal);
            float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random();
        private static int s_seed;
        public static void InitState(int seed) { s_seed = seed; s_rng = new System.Random(seed); }
        public static int seed { get { return s_seed; } set { InitState(value); } }
        public static float value { get { return (float)s_rng.NextDouble(); } }
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);
        }
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_rng.Next(minInclusive, maxExclusive);
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do { v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do { v = insideUnitSphere; } while (v.sqrMagnitude < 1E-06f);
                return v.normalized;
            }
        }
        public static Quaternion rotation { get { return Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)); } }
        public static Quaternion rotationUniform { get { return rotation; } }
        public static Color ColorHSV() { return Color.HSVToRGB(value, value, value); }
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            return Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax));
        }
    }
}

namespace UnityEngine
{
    // ------------------------------------------------------------------------------------------
    // Object model
    // ------------------------------------------------------------------------------------------

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException() { }
        public MissingComponentException(string message) : base(message) { }
    }

    public class Object
    {
        private static int s_NextId;
        // every object ever made and not yet collected, for Resources.FindObjectsOfTypeAll
        private static readonly ConditionalWeakTable<Object, object> s_All = new ConditionalWeakTable<Object, object>();

        internal int u_id;
        internal bool u_destroyed;
        private string u_name = "";
        public HideFlags hideFlags;

        public Object()
        {
            u_id = System.Threading.Interlocked.Increment(ref s_NextId);
            s_All.AddOrUpdate(this, null);
        }

        internal void ResetIdentity()
        {
            u_id = System.Threading.Interlocked.Increment(ref s_NextId);
            u_destroyed = false;
            s_All.AddOrUpdate(this, null);
        }

        internal static IEnumerable<Object> AllObjects()
        {
            List<Object> list = new List<Object>();
            foreach (KeyValuePair<Object, object> kv in s_All)
            {
                if (!kv.Key.u_destroyed) list.Add(kv.Key);
            }
            list.Sort((a, b) => a.u_id.CompareTo(b.u_id));
            return list;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }
        internal virtual string GetName() { return u_name; }
        internal virtual void SetName(string value) { u_name = value ?? ""; }

        public int GetInstanceID() { return u_id; }

        public override int GetHashCode() { return u_id; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lnull = (object)lhs == null;
            bool rnull = (object)rhs == null;
            if (lnull && rnull) return true;
            if (rnull) return lhs.u_destroyed;
            if (lnull) return rhs.u_destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
        public static implicit operator bool(Object exists) { return !CompareBaseObjects(exists, null); }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // --- destruction ---

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.u_destroyed) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if ((object)obj == null || obj.u_destroyed) return;
            if (obj is GameObject) { EngineCore.DestroyGameObject((GameObject)obj); return; }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (obj is Component) { EngineCore.DestroyComponent((Component)obj); return; }
            obj.OnDestroyObject();
            obj.u_destroyed = true;
        }
        // non-scene objects (assets) get a chance to free their data
        internal virtual void OnDestroyObject() { }

        public static void DontDestroyOnLoad(Object target) { }

        // --- instantiation ---

        public static Object Instantiate(Object original) { return EngineCore.Instantiate(original, null, false, false, Vector3.zero, Quaternion.identity); }
        public static Object Instantiate(Object original, Transform parent) { return Instantiate(original, parent, false); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return EngineCore.Instantiate(original, parent, true, instantiateInWorldSpace, Vector3.zero, Quaternion.identity);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return EngineCore.InstantiateAt(original, position, rotation, null);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return EngineCore.InstantiateAt(original, position, rotation, parent);
        }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        // a plain copy of a non-scene object (assets, ScriptableObjects)
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.ResetIdentity();
            return copy;
        }

        // --- finding ---

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T), false); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return (T)FindObjectOfType(typeof(T), includeInactive); }
        public static Object FindObjectOfType(Type type) { return FindObjectOfType(type, false); }
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            Object[] all = EngineCore.FindObjects(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return EngineCore.Cast<T>(EngineCore.FindObjects(typeof(T), false)); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return EngineCore.Cast<T>(EngineCore.FindObjects(typeof(T), includeInactive)); }
        public static Object[] FindObjectsOfType(Type type) { return EngineCore.FindObjects(type, false); }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) { return EngineCore.FindObjects(type, includeInactive); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return EngineCore.Cast<T>(EngineCore.FindObjects(typeof(T), false));
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return EngineCore.Cast<T>(EngineCore.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include));
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) { return EngineCore.FindObjects(type, false); }
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return EngineCore.FindObjects(type, findObjectsInactive == FindObjectsInactive.Include);
        }
        public static T FindFirstObjectByType<T>() where T : Object { return (T)FindObjectOfType(typeof(T), false); }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }
        public static T FindAnyObjectByType<T>() where T : Object { return (T)FindObjectOfType(typeof(T), false); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> u_components = new List<Component>();
        internal Transform u_transform;
        internal bool u_activeSelf = true;
        private string u_tag = "Untagged";
        public int layer;
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            Init(name, false);
        }
        public GameObject(string name, params Type[] components)
        {
            bool rect = false;
            if (components != null)
            {
                foreach (Type t in components) if (t == typeof(RectTransform)) rect = true;
            }
            Init(name, rect);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == null || typeof(Transform).IsAssignableFrom(t)) continue;
                    AddComponent(t);
                }
            }
        }
        internal GameObject(string name, bool rectTransform) { Init(name, rectTransform); }

        private void Init(string name, bool rect)
        {
            this.name = name ?? "";
            Transform t = rect ? new RectTransform() : new Transform();
            t.u_gameObject = this;
            u_transform = t;
            u_components.Add(t);
            EngineCore.RegisterGameObject(this);
        }

        public Transform transform { get { return u_transform; } }
        public GameObject gameObject { get { return this; } }
        public string tag { get { return u_tag; } set { u_tag = value ?? "Untagged"; } }
        public bool CompareTag(string tag) { return u_tag == tag; }
        public bool activeSelf { get { return u_activeSelf; } }
        [Obsolete("use activeSelf")] public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
        public bool activeInHierarchy
        {
            get
            {
                if (u_destroyed || !u_activeSelf) return false;
                Transform p = u_transform != null ? u_transform.u_parent : null;
                while (p != null)
                {
                    GameObject pg = p.u_gameObject;
                    if (pg == null || !pg.u_activeSelf) return false;
                    p = p.u_parent;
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

        // --- components ---

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType) { return EngineCore.AddComponent(this, componentType); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in u_components)
            {
                if (!c.u_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in u_components)
            {
                if (!c.u_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            }
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() { return EngineCore.CastList<T>(GetComponents(typeof(T))); }
        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in u_components)
            {
                if (!c.u_destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }
        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T), false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInChildren(this, type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInChildren(this, typeof(T), includeInactive, list, false);
            return EngineCore.CastList<T>(list.ToArray());
        }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInChildren(this, type, includeInactive, list, false);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T), false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInParents(this, type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInParents(this, typeof(T), includeInactive, list, false);
            return EngineCore.CastList<T>(list.ToArray());
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInParent<T>(includeInactive));
        }
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            EngineCore.CollectInParents(this, type, includeInactive, list, false);
            return list.ToArray();
        }
        public int GetComponentCount() { int n = 0; foreach (Component c in u_components) if (!c.u_destroyed) n++; return n; }
        public Component GetComponentAtIndex(int index) { return GetComponents(typeof(Component))[index]; }

        // --- messages ---

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!EngineCore.SendMessageTo(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }
        public void SendMessageUpwards(string methodName) { SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessageUpwards(string methodName, object value) { SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            for (Transform t = u_transform; t != null; t = t.u_parent)
            {
                if (t.u_gameObject != null && t.u_gameObject.activeInHierarchy) any |= EngineCore.SendMessageTo(t.u_gameObject, methodName, value);
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool any = false;
            foreach (Transform t in EngineCore.Subtree(u_transform))
            {
                if (t.u_gameObject != null && t.u_gameObject.activeInHierarchy) any |= EngineCore.SendMessageTo(t.u_gameObject, methodName, parameter);
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        // --- finding ---

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in EngineCore.LiveGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (path.IndexOf('/') < 0)
                {
                    if (go.name == path && (!rooted || go.u_transform.u_parent == null)) return go;
                    continue;
                }
                if (go.u_transform.u_parent != null) continue;
                string[] parts = path.Split('/');
                if (go.name != parts[0]) continue;
                Transform t = parts.Length > 1 ? go.u_transform.Find(string.Join("/", parts, 1, parts.Length - 1)) : go.u_transform;
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in EngineCore.LiveGameObjects())
            {
                if (go.activeInHierarchy && go.u_tag == tag) return go;
            }
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in EngineCore.LiveGameObjects())
            {
                if (go.activeInHierarchy && go.u_tag == tag) list.Add(go);
            }
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type) { return EnginePrimitives.Create(type); }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject u_gameObject;

        public Component() { u_gameObject = s_Constructing; }

        public GameObject gameObject { get { return u_gameObject; } }
        public Transform transform { get { return u_gameObject != null ? u_gameObject.u_transform : null; } }
        internal override string GetName() { return u_gameObject != null ? u_gameObject.name : base.GetName(); }
        internal override void SetName(string value) { if (u_gameObject != null) u_gameObject.name = value; else base.SetName(value); }
        public string tag
        {
            get { return u_gameObject != null ? u_gameObject.tag : "Untagged"; }
            set { if (u_gameObject != null) u_gameObject.tag = value; }
        }
        public bool CompareTag(string tag) { return u_gameObject != null && u_gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return u_gameObject != null ? u_gameObject.GetComponent<T>() : default(T); }
        public Component GetComponent(Type type) { return u_gameObject != null ? u_gameObject.GetComponent(type) : null; }
        public Component GetComponent(string type) { return u_gameObject != null ? u_gameObject.GetComponent(type) : null; }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>() { return u_gameObject != null ? u_gameObject.GetComponents<T>() : new T[0]; }
        public Component[] GetComponents(Type type) { return u_gameObject != null ? u_gameObject.GetComponents(type) : new Component[0]; }
        public void GetComponents<T>(List<T> results) { if (u_gameObject != null) u_gameObject.GetComponents(results); else results.Clear(); }
        public void GetComponents(Type type, List<Component> results) { if (u_gameObject != null) u_gameObject.GetComponents(type, results); else results.Clear(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentInChildren<T>(includeInactive) : default(T); }
        public Component GetComponentInChildren(Type t) { return GetComponentInChildren(t, false); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentInChildren(t, includeInactive) : null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0]; }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (u_gameObject != null) u_gameObject.GetComponentsInChildren(includeInactive, result); else result.Clear();
        }
        public Component[] GetComponentsInChildren(Type t) { return GetComponentsInChildren(t, false); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentsInChildren(t, includeInactive) : new Component[0]; }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentInParent<T>(includeInactive) : default(T); }
        public Component GetComponentInParent(Type t) { return GetComponentInParent(t, false); }
        public Component GetComponentInParent(Type t, bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentInParent(t, includeInactive) : null; }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentsInParent<T>(includeInactive) : new T[0]; }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            if (u_gameObject != null) u_gameObject.GetComponentsInParent(includeInactive, results); else results.Clear();
        }
        public Component[] GetComponentsInParent(Type t, bool includeInactive) { return u_gameObject != null ? u_gameObject.GetComponentsInParent(t, includeInactive) : new Component[0]; }

        public void SendMessage(string methodName) { if (u_gameObject != null) u_gameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { if (u_gameObject != null) u_gameObject.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { if (u_gameObject != null) u_gameObject.SendMessage(methodName, value, options); }
        public void SendMessage(string methodName, SendMessageOptions options) { if (u_gameObject != null) u_gameObject.SendMessage(methodName, options); }
        public void SendMessageUpwards(string methodName) { if (u_gameObject != null) u_gameObject.SendMessageUpwards(methodName); }
        public void SendMessageUpwards(string methodName, object value) { if (u_gameObject != null) u_gameObject.SendMessageUpwards(methodName, value); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) { if (u_gameObject != null) u_gameObject.SendMessageUpwards(methodName, value, options); }
        public void BroadcastMessage(string methodName) { if (u_gameObject != null) u_gameObject.BroadcastMessage(methodName); }
        public void BroadcastMessage(string methodName, object parameter) { if (u_gameObject != null) u_gameObject.BroadcastMessage(methodName, parameter); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { if (u_gameObject != null) u_gameObject.BroadcastMessage(methodName, parameter, options); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { if (u_gameObject != null) u_gameObject.BroadcastMessage(methodName, options); }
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
                OnEnabledChanged();
            }
        }
        internal virtual void OnEnabledChanged() { }
        public bool isActiveAndEnabled { get { return u_enabled && !u_destroyed && u_gameObject != null && u_gameObject.activeInHierarchy; } }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform u_parent;
        internal readonly List<Transform> u_children = new List<Transform>();
        internal Vector3 u_localPosition;
        internal Quaternion u_localRotation = Quaternion.identity;
        internal Vector3 u_localScale = Vector3.one;
        public bool hasChanged = true;

        internal Transform() { }

        internal virtual Vector3 GetLocalPosition() { return u_localPosition; }
        internal virtual void SetLocalPosition(Vector3 value) { u_localPosition = value; }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); hasChanged = true; }
        }
        public Quaternion localRotation
        {
            get { return u_localRotation; }
            set { u_localRotation = Quaternion.Normalize(value); hasChanged = true; }
        }
        public Vector3 localScale
        {
            get { return u_localScale; }
            set { u_localScale = value; hasChanged = true; }
        }
        public Vector3 localEulerAngles
        {
            get { return u_localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(GetLocalPosition(), u_localRotation, u_localScale);
                return u_parent != null ? u_parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position
        {
            get { return u_parent != null ? u_parent.localToWorldMatrix.MultiplyPoint3x4(GetLocalPosition()) : GetLocalPosition(); }
            set { localPosition = u_parent != null ? u_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }
        public Quaternion rotation
        {
            get { return u_parent != null ? u_parent.rotation * u_localRotation : u_localRotation; }
            set { localRotation = u_parent != null ? Quaternion.Inverse(u_parent.rotation) * value : value; }
        }
        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }
        public Vector3 lossyScale
        {
            get { return u_parent != null ? Vector3.Scale(u_parent.lossyScale, u_localScale) : u_localScale; }
        }
        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }
        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }
        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localRotation = localRotation; this.localPosition = localPosition; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = this.localPosition; localRotation = this.localRotation; }

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 position) { return worldToLocalMatrix.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 InverseTransformDirection(float x, float y, float z) { return InverseTransformDirection(new Vector3(x, y, z)); }
        public Vector3 TransformVector(Vector3 vector) { return localToWorldMatrix.MultiplyVector(vector); }
        public Vector3 TransformVector(float x, float y, float z) { return TransformVector(new Vector3(x, y, z)); }
        public Vector3 InverseTransformVector(Vector3 vector) { return worldToLocalMatrix.MultiplyVector(vector); }
        public Vector3 InverseTransformVector(float x, float y, float z) { return InverseTransformVector(new Vector3(x, y, z)); }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }
        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
        public void Translate(float x, float y, float z, Space relativeTo) { Translate(new Vector3(x, y, z), relativeTo); }
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null) position += relativeTo.TransformDirection(translation);
            else position += translation;
        }
        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = u_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self); }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }
        public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = u_localRotation * q;
            else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // --- hierarchy ---

        public Transform parent
        {
            get { return u_parent; }
            set { SetParent(value, true); }
        }
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.u_parent != null) t = t.u_parent;
                return t;
            }
        }
        public int childCount { get { return u_children.Count; } }
        public int hierarchyCount { get { int n = 0; foreach (Transform t in EngineCore.Subtree(this)) n++; return n; } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.u_destroyed) parent = null;
            if (parent == u_parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of " + name + " to one of its own children.");
                return;
            }
            EngineCore.Reparent(this, parent, worldPositionStays);
            if (u_gameObject != null) EngineCore.RefreshActivation(u_gameObject);
        }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= u_children.Count) throw new UnityException("Transform child out of bounds");
            return u_children[index];
        }
        public int GetSiblingIndex() { return u_parent != null ? u_parent.u_children.IndexOf(this) : 0; }
        public void SetSiblingIndex(int index)
        {
            if (u_parent == null) return;
            List<Transform> list = u_parent.u_children;
            list.Remove(this);
            index = Mathf.Clamp(index, 0, list.Count);
            list.Insert(index, this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { if (u_parent != null) SetSiblingIndex(u_parent.u_children.Count); }
        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; t != null; t = t.u_parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }
        public void DetachChildren()
        {
            foreach (Transform c in u_children.ToArray()) c.SetParent(null, true);
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            if (n.Length == 0) return this;
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                if (part.Length == 0) continue;
                if (part == "..") { current = current.u_parent; if (current == null) return null; continue; }
                Transform next = null;
                foreach (Transform c in current.u_children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        [Obsolete("use Find")] public Transform FindChild(string n) { return Find(n); }
        public IEnumerator GetEnumerator() { return u_children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        internal Vector2 u_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 u_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 u_anchoredPosition;
        internal Vector2 u_sizeDelta = new Vector2(100f, 100f);
        internal Vector2 u_pivot = new Vector2(0.5f, 0.5f);
        internal float u_z;

        public delegate void ReapplyDrivenProperties(RectTransform driven);
        public static event ReapplyDrivenProperties reapplyDrivenProperties { add { } remove { } }

        internal RectTransform() { }

        public Vector2 anchorMin { get { return u_anchorMin; } set { u_anchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get { return u_anchorMax; } set { u_anchorMax = value; hasChanged = true; } }
        public Vector2 anchoredPosition { get { return u_anchoredPosition; } set { u_anchoredPosition = value; hasChanged = true; } }
        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(u_anchoredPosition.x, u_anchoredPosition.y, u_z); }
            set { u_anchoredPosition = new Vector2(value.x, value.y); u_z = value.z; hasChanged = true; }
        }
        public Vector2 sizeDelta { get { return u_sizeDelta; } set { u_sizeDelta = value; hasChanged = true; } }
        public Vector2 pivot { get { return u_pivot; } set { u_pivot = value; hasChanged = true; } }
        public Vector2 offsetMin
        {
            get { return u_anchoredPosition - Vector2.Scale(u_sizeDelta, u_pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                u_sizeDelta -= offset;
                u_anchoredPosition += Vector2.Scale(offset, Vector2.one - u_pivot);
                hasChanged = true;
            }
        }
        public Vector2 offsetMax
        {
            get { return u_anchoredPosition + Vector2.Scale(u_sizeDelta, Vector2.one - u_pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                u_sizeDelta += offset;
                u_anchoredPosition += Vector2.Scale(offset, u_pivot);
                hasChanged = true;
            }
        }

        internal Vector2 ParentSize()
        {
            RectTransform p = u_parent as RectTransform;
            return p != null ? p.rect.size : Vector2.zero;
        }
        private Vector2 AnchorReference()
        {
            RectTransform p = u_parent as RectTransform;
            if (p == null) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(
                pr.x + pr.width * Mathf.LerpUnclamped(u_anchorMin.x, u_anchorMax.x, u_pivot.x),
                pr.y + pr.height * Mathf.LerpUnclamped(u_anchorMin.y, u_anchorMax.y, u_pivot.y));
        }
        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(r.x + u_anchoredPosition.x, r.y + u_anchoredPosition.y, u_z);
        }
        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 r = AnchorReference();
            u_anchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
            u_z = value.z;
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                Canvas canvas = u_gameObject != null ? u_gameObject.GetComponent<Canvas>() : null;
                if (canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace)
                {
                    float s = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                    size = new Vector2(Screen.width / s, Screen.height / s);
                }
                else
                {
                    Vector2 ps = ParentSize();
                    size = new Vector2(u_sizeDelta.x + (u_anchorMax.x - u_anchorMin.x) * ps.x, u_sizeDelta.y + (u_anchorMax.y - u_anchorMin.y) * ps.y);
                }
                return new Rect(-u_pivot.x * size.x, -u_pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 ps = ParentSize();
            Vector2 sd = u_sizeDelta;
            sd[i] = size - ps[i] * (u_anchorMax[i] - u_anchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1f : 0f;
            Vector2 amin = u_anchorMin, amax = u_anchorMax;
            amin[axis] = anchorValue;
            amax[axis] = anchorValue;
            u_anchorMin = amin;
            u_anchorMax = amax;
            Vector2 sd = u_sizeDelta;
            sd[axis] = size;
            u_sizeDelta = sd;
            Vector2 ap = u_anchoredPosition;
            ap[axis] = end ? -inset - size * (1f - u_pivot[axis]) : inset + size * u_pivot[axis];
            u_anchoredPosition = ap;
            hasChanged = true;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
        public void ForceUpdateRectTransforms() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool u_awoken;
        internal bool u_started;
        internal bool u_onEnabled;
        internal bool u_registered;
        public bool useGUILayout = true;
        public bool runInEditMode;

        public bool didAwake { get { return u_awoken; } }
        public bool didStart { get { return u_started; } }

        internal override void OnEnabledChanged()
        {
            if (u_gameObject != null) EngineCore.RefreshBehaviour(this, u_gameObject.activeInHierarchy);
        }

        public void Invoke(string methodName, float time) { EngineLoop.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 1E-05f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        }
        public void CancelInvoke() { EngineLoop.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { EngineLoop.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return EngineLoop.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return EngineLoop.IsInvoking(this, methodName); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (u_gameObject == null || !u_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineLifecycle.FindByName(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            IEnumerator e = m.Invoke(this, value == null ? null : new object[] { value }) as IEnumerator;
            return e != null ? StartCoroutine(e) : null;
        }
        public void StopCoroutine(IEnumerator routine) { EngineLoop.StopCoroutine(this, routine, null); }
        public void StopCoroutine(Coroutine routine) { EngineLoop.StopCoroutine(this, null, routine); }
        public void StopCoroutine(string methodName) { EngineLoop.StopCoroutineByName(this, methodName); }
        public void StopAllCoroutines() { EngineLoop.StopAllCoroutines(this); }

        public static void print(object message) { Debug.Log(message); }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)EngineCore.Construct(type, null);
            EngineLifecycle.Call(so, "Awake");
            EngineLifecycle.Call(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = a.GetType(className, false); } catch { t = null; }
                if (t != null) return CreateInstance(t);
            }
            return null;
        }
        internal override void OnDestroyObject()
        {
            EngineLifecycle.Call(this, "OnDisable");
            EngineLifecycle.Call(this, "OnDestroy");
        }
        internal override Object CloneObject()
        {
            Object copy = base.CloneObject();
            EngineLifecycle.Call(copy, "Awake");
            EngineLifecycle.Call(copy, "OnEnable");
            return copy;
        }
        public void SetDirty() { }
    }

    // ------------------------------------------------------------------------------------------
    // Attributes
    // ------------------------------------------------------------------------------------------

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBase : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { componentMenu = menuName; }
        public AddComponentMenu(string menuName, int order) { componentMenu = menuName; componentOrder = order; }
        public string componentMenu { get; private set; }
        public int componentOrder { get; private set; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyAttribute : Attribute { public int order { get; set; } }
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    public sealed class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8f; } public SpaceAttribute(float height) { this.height = height; } }
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min; public readonly float max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; private set; }
    }
}

namespace UnityEngine
{
    // ------------------------------------------------------------------------------------------
    // Lifecycle helpers: lifecycle methods are found by reflection (private or public, through the
    // class hierarchy) and invoked through their MethodInfo, so Harmony patches on them apply.
    // ------------------------------------------------------------------------------------------

    internal static class EngineLifecycle
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static bool IsEngineBase(Type t)
        {
            return t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object)
                || t == typeof(ScriptableObject) || t == typeof(object);
        }

        internal static MethodInfo Find(Type type, string name)
        {
            MethodInfo m;
            lock (Cache)
            {
                Dictionary<string, MethodInfo> perType;
                if (!Cache.TryGetValue(type, out perType)) Cache[type] = perType = new Dictionary<string, MethodInfo>();
                if (perType.TryGetValue(name, out m)) return m;
                m = null;
                for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                {
                    m = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                perType[name] = m;
            }
            return m;
        }

        // a method by name taking paramCount parameters (0 or 1); used by Invoke/SendMessage
        internal static MethodInfo FindByName(Type type, string name, int paramCount)
        {
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name == name && m.GetParameters().Length == paramCount) return m;
                }
            }
            return null;
        }

        internal static object Call(Object target, string name)
        {
            if ((object)target == null) return null;
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            return Invoke(target, m, null);
        }

        internal static object Invoke(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
            return null;
        }
    }

    // The engine's bookkeeping: live objects, component creation, activation, destruction and
    // instantiation.
    internal static class EngineCore
    {
        private static readonly HashSet<GameObject> s_Live = new HashSet<GameObject>();
        private static GameObject[] s_LiveSorted;

        internal static void RegisterGameObject(GameObject go) { s_Live.Add(go); s_LiveSorted = null; }
        private static void UnregisterGameObject(GameObject go) { if (s_Live.Remove(go)) s_LiveSorted = null; }

        // every GameObject not destroyed, oldest first
        internal static GameObject[] LiveGameObjects()
        {
            GameObject[] sorted = s_LiveSorted;
            if (sorted == null)
            {
                List<GameObject> list = new List<GameObject>(s_Live);
                list.Sort((a, b) => a.u_id.CompareTo(b.u_id));
                s_LiveSorted = sorted = list.ToArray();
            }
            return sorted;
        }

        internal static IEnumerable<Transform> Subtree(Transform root)
        {
            if ((object)root == null) yield break;
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t;
                for (int i = t.u_children.Count - 1; i >= 0; i--) stack.Push(t.u_children[i]);
            }
        }

        internal static T[] Cast<T>(Object[] items) where T : Object
        {
            T[] r = new T[items.Length];
            for (int i = 0; i < items.Length; i++) r[i] = (T)items[i];
            return r;
        }

        internal static T[] CastList<T>(Component[] items)
        {
            T[] r = new T[items.Length];
            for (int i = 0; i < items.Length; i++) r[i] = (T)(object)items[i];
            return r;
        }

        internal static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> result, bool firstOnly)
        {
            if (type == null) return;
            foreach (Transform t in Subtree(go.u_transform))
            {
                GameObject g = t.u_gameObject;
                if (g == null || g.u_destroyed) continue;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.u_components)
                {
                    if (!c.u_destroyed && type.IsInstanceOfType(c))
                    {
                        result.Add(c);
                        if (firstOnly) return;
                    }
                }
            }
        }

        internal static void CollectInParents(GameObject go, Type type, bool includeInactive, List<Component> result, bool firstOnly)
        {
            if (type == null) return;
            for (Transform t = go.u_transform; t != null; t = t.u_parent)
            {
                GameObject g = t.u_gameObject;
                if (g == null || g.u_destroyed) continue;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.u_components)
                {
                    if (!c.u_destroyed && type.IsInstanceOfType(c))
                    {
                        result.Add(c);
                        if (firstOnly) return;
                    }
                }
            }
        }

        internal static Object[] FindObjects(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            if (type == null) return result.ToArray();
            if (type == typeof(GameObject))
            {
                foreach (GameObject go in LiveGameObjects())
                {
                    if (!go.u_destroyed && (includeInactive || go.activeInHierarchy)) result.Add(go);
                }
                return result.ToArray();
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in LiveGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    foreach (Component c in go.u_components)
                    {
                        if (!c.u_destroyed && type.IsInstanceOfType(c)) result.Add(c);
                    }
                }
                if (!type.IsInterface) return result.ToArray();
            }
            foreach (Object o in Object.AllObjects())
            {
                if (o is GameObject || o is Component) continue;
                if (type.IsInstanceOfType(o)) result.Add(o);
            }
            return result.ToArray();
        }

        internal static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> result = new List<Object>();
            foreach (Object o in Object.AllObjects())
            {
                if (type.IsInstanceOfType(o)) result.Add(o);
            }
            return result.ToArray();
        }

        internal static object Construct(Type type, GameObject owner)
        {
            GameObject prev = Component.s_Constructing;
            Component.s_Constructing = owner;
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
                throw;
            }
            catch (MissingMethodException)
            {
                // no parameterless constructor: an uninitialised object, as the engine's deserialiser makes
                object o = RuntimeHelpers.GetUninitializedObject(type);
                if (o is Component) ((Component)o).u_gameObject = owner;
                return o;
            }
            finally
            {
                Component.s_Constructing = prev;
            }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go == null || go.u_destroyed) return null;
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("Cannot add component of type '" + type.Name + "' because it is abstract.");
                return null;
            }
            if (type == typeof(Transform)) return go.u_transform;
            if (type == typeof(RectTransform))
            {
                if (go.u_transform is RectTransform) return go.u_transform;
                return MakeRectTransform(go);
            }
            // required components first
            foreach (object a in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                RequireComponent rc = (RequireComponent)a;
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (req == null) continue;
                    if (req == typeof(RectTransform)) { if (!(go.u_transform is RectTransform)) MakeRectTransform(go); continue; }
                    if (go.GetComponent(req) == null && !req.IsAbstract) AddComponent(go, req);
                }
            }
            Component c = (Component)Construct(type, go);
            c.u_gameObject = go;
            go.u_components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                EngineLoop.Register(mb);
                RefreshBehaviour(mb, go.activeInHierarchy);
            }
            return c;
        }

        private static RectTransform MakeRectTransform(GameObject go)
        {
            Transform old = go.u_transform;
            RectTransform rt = new RectTransform();
            rt.u_gameObject = go;
            rt.u_parent = old.u_parent;
            if (old.u_parent != null)
            {
                int i = old.u_parent.u_children.IndexOf(old);
                if (i >= 0) old.u_parent.u_children[i] = rt;
            }
            rt.u_children.AddRange(old.u_children);
            foreach (Transform c in rt.u_children) c.u_parent = rt;
            old.u_children.Clear();
            rt.u_localRotation = old.u_localRotation;
            rt.u_localScale = old.u_localScale;
            rt.SetLocalPosition(old.u_localPosition);
            int idx = go.u_components.IndexOf(old);
            if (idx >= 0) go.u_components[idx] = rt; else go.u_components.Insert(0, rt);
            old.u_destroyed = true;
            go.u_transform = rt;
            return rt;
        }

        internal static void Reparent(Transform t, Transform parent, bool worldPositionStays)
        {
            Vector3 wp = t.position;
            Quaternion wr = t.rotation;
            Vector3 ws = t.lossyScale;
            if (t.u_parent != null) t.u_parent.u_children.Remove(t);
            t.u_parent = parent;
            if (parent != null) parent.u_children.Add(t);
            if (worldPositionStays)
            {
                t.rotation = wr;
                t.position = wp;
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    t.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
                }
                else
                {
                    t.localScale = ws;
                }
            }
            t.hasChanged = true;
        }

        // Brings every behaviour in the subtree in line with its active/enabled state: Awake on the
        // first activation, OnEnable/OnDisable on changes.
        internal static void RefreshActivation(GameObject go)
        {
            if (go == null || go.u_destroyed) return;
            List<Transform> nodes = new List<Transform>(Subtree(go.u_transform));
            foreach (Transform t in nodes)
            {
                GameObject g = t.u_gameObject;
                if (g == null || g.u_destroyed) continue;
                foreach (Component c in g.u_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.u_destroyed && mb.u_gameObject == g) RefreshBehaviour(mb, g.activeInHierarchy);
                }
            }
        }

        internal static void RefreshBehaviour(MonoBehaviour mb, bool activeInHierarchy)
        {
            if (mb.u_destroyed) return;
            if (activeInHierarchy && !mb.u_awoken)
            {
                mb.u_awoken = true;
                EngineLifecycle.Call(mb, "Awake");
                if (mb.u_destroyed || mb.u_gameObject == null) return;
                activeInHierarchy = mb.u_gameObject.activeInHierarchy;
            }
            bool on = activeInHierarchy && mb.u_enabled;
            if (on && !mb.u_onEnabled)
            {
                mb.u_onEnabled = true;
                EngineLifecycle.Call(mb, "OnEnable");
            }
            else if (!on && mb.u_onEnabled)
            {
                mb.u_onEnabled = false;
                EngineLifecycle.Call(mb, "OnDisable");
            }
            if (!activeInHierarchy && !mb.u_destroyed) EngineLoop.StopAllCoroutines(mb);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.u_destroyed) return;
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                if (mb.u_onEnabled)
                {
                    mb.u_onEnabled = false;
                    EngineLifecycle.Call(mb, "OnDisable");
                }
                if (mb.u_awoken && !mb.u_destroyed) EngineLifecycle.Call(mb, "OnDestroy");
                EngineLoop.CancelInvoke(mb, null);
                EngineLoop.StopAllCoroutines(mb);
            }
            c.u_destroyed = true;
            if (c.u_gameObject != null) c.u_gameObject.u_components.Remove(c);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.u_destroyed) return;
            List<Transform> nodes = new List<Transform>(Subtree(go.u_transform));
            // the hierarchy goes inactive first
            foreach (Transform t in nodes)
            {
                GameObject g = t.u_gameObject;
                if (g == null || g.u_destroyed) continue;
                foreach (Component c in g.u_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.u_destroyed && mb.u_onEnabled)
                    {
                        mb.u_onEnabled = false;
                        EngineLifecycle.Call(mb, "OnDisable");
                    }
                }
            }
            foreach (Transform t in nodes)
            {
                GameObject g = t.u_gameObject;
                if (g == null || g.u_destroyed) continue;
                foreach (Component c in g.u_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.u_destroyed)
                    {
                        if (mb.u_awoken) EngineLifecycle.Call(mb, "OnDestroy");
                        EngineLoop.CancelInvoke(mb, null);
                        EngineLoop.StopAllCoroutines(mb);
                    }
                }
            }
            foreach (Transform t in nodes)
            {
                GameObject g = t.u_gameObject;
                if (g == null) continue;
                foreach (Component c in g.u_components) c.u_destroyed = true;
                g.u_destroyed = true;
                UnregisterGameObject(g);
            }
            Transform root = go.u_transform;
            if (root != null && root.u_parent != null)
            {
                root.u_parent.u_children.Remove(root);
            }
        }

        internal static bool SendMessageTo(GameObject go, string methodName, object value)
        {
            bool any = false;
            foreach (Component c in go.u_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || mb.u_destroyed) continue;
                MethodInfo m = EngineLifecycle.FindByName(mb.GetType(), methodName, 1);
                if (m != null && (value == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
                {
                    EngineLifecycle.Invoke(mb, m, new object[] { value });
                    any = true;
                    continue;
                }
                m = EngineLifecycle.FindByName(mb.GetType(), methodName, 0);
                if (m != null)
                {
                    EngineLifecycle.Invoke(mb, m, null);
                    any = true;
                }
            }
            return any;
        }

        // --- instantiation ---

        internal static Object Instantiate(Object original, Transform parent, bool hasParent, bool worldSpace, Vector3 pos, Quaternion rot)
        {
            if ((object)original == null || original.u_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
            if (srcGo == null) return CloneAsset(original);
            Dictionary<Object, Object> map;
            GameObject clone = CloneHierarchy(srcGo, out map);
            Transform ct = clone.u_transform, st = srcGo.u_transform;
            if (hasParent && parent != null)
            {
                if (worldSpace)
                {
                    EngineCore.Reparent(ct, parent, false);
                    ct.rotation = st.rotation;
                    ct.position = st.position;
                }
                else
                {
                    EngineCore.Reparent(ct, parent, false);
                }
            }
            else
            {
                ct.localRotation = st.rotation;
                ct.localPosition = st.position;
                ct.localScale = st.u_localScale;
            }
            RefreshActivation(clone);
            return map[original];
        }

        internal static Object InstantiateAt(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if ((object)original == null || original.u_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
            if (srcGo == null) return CloneAsset(original);
            Dictionary<Object, Object> map;
            GameObject clone = CloneHierarchy(srcGo, out map);
            Transform ct = clone.u_transform;
            if (parent != null) EngineCore.Reparent(ct, parent, false);
            ct.rotation = rotation;
            ct.position = position;
            RefreshActivation(clone);
            return map[original];
        }

        private static Object CloneAsset(Object original)
        {
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject src, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in new List<KeyValuePair<Object, Object>>(map))
            {
                Component sc = kv.Key as Component;
                if (sc == null || sc is Transform) continue;
                CopyFields(sc, (Component)kv.Value, map);
            }
            return root;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.u_transform;
            GameObject dst = new GameObject(src.name, st is RectTransform);
            dst.u_activeSelf = src.u_activeSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            Transform dt = dst.u_transform;
            dt.u_localRotation = st.u_localRotation;
            dt.u_localScale = st.u_localScale;
            dt.u_localPosition = st.u_localPosition;
            if (st is RectTransform)
            {
                RectTransform s = (RectTransform)st, d = (RectTransform)dt;
                d.u_anchorMin = s.u_anchorMin;
                d.u_anchorMax = s.u_anchorMax;
                d.u_anchoredPosition = s.u_anchoredPosition;
                d.u_sizeDelta = s.u_sizeDelta;
                d.u_pivot = s.u_pivot;
                d.u_z = s.u_z;
            }
            map[src] = dst;
            map[st] = dt;
            foreach (Component c in src.u_components)
            {
                if (c.u_destroyed || c is Transform) continue;
                Component nc = (Component)Construct(c.GetType(), dst);
                nc.u_gameObject = dst;
                dst.u_components.Add(nc);
                map[c] = nc;
                if (nc is MonoBehaviour) EngineLoop.Register((MonoBehaviour)nc);
            }
            foreach (Transform child in st.u_children)
            {
                if (child.u_destroyed || child.u_gameObject == null || child.u_gameObject.u_destroyed) continue;
                GameObject cd = CloneTree(child.u_gameObject, map);
                cd.u_transform.u_parent = dt;
                dt.u_children.Add(cd.u_transform);
            }
            return dst;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] CopyableFields(Type type)
        {
            FieldInfo[] fields;
            if (s_FieldCache.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
#pragma warning disable SYSLIB0050
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
#pragma warning restore SYSLIB0050
                    Type ft = f.FieldType;
                    // values the engine never carries over keep what the copy's constructor made
                    if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                    if (ft.IsGenericType && ft.GetGenericTypeDefinition() != typeof(List<>) && typeof(IEnumerable).IsAssignableFrom(ft)) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_FieldCache[type] = fields;
            return fields;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopyableFields(src.GetType()))
            {
                object v = f.GetValue(src);
                f.SetValue(dst, Remap(v, map));
            }
            Behaviour sb = src as Behaviour;
            if (sb != null) ((Behaviour)dst).u_enabled = sb.u_enabled;
            Object so = src;
            dst.hideFlags = so.hideFlags;
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            Object o = v as Object;
            if ((object)o != null)
            {
                Object n;
                return map.TryGetValue(o, out n) ? n : o;
            }
            Array arr = v as Array;
            if (arr != null)
            {
                Array copy = (Array)arr.Clone();
                if (arr.Rank == 1 && !arr.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        Object e = copy.GetValue(i) as Object;
                        Object n;
                        if ((object)e != null && map.TryGetValue(e, out n)) copy.SetValue(n, i);
                    }
                }
                return copy;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList copy = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object e in src)
                {
                    Object eo = e as Object;
                    Object n;
                    copy.Add((object)eo != null && map.TryGetValue(eo, out n) ? n : e);
                }
                return copy;
            }
            return v;
        }
    }

    // ------------------------------------------------------------------------------------------
    // The frame loop
    // ------------------------------------------------------------------------------------------

    public static class EngineLoop
    {
        private class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static bool s_InFrame;
        private static float s_FixedAccumulator;

        /// <summary>True while a frame is being run.</summary>
        public static bool InFrame { get { return s_InFrame; } }

        internal static void Register(MonoBehaviour mb)
        {
            if (mb.u_registered) return;
            mb.u_registered = true;
            s_Behaviours.Add(mb);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        /// <summary>
        /// Runs one frame of dt seconds: advances Time, runs FixedUpdate (on 0.02 s steps), Start
        /// for new behaviours, Update, coroutines, due Invoke/InvokeRepeating calls, LateUpdate, and
        /// then the pending Destroys.
        /// </summary>
        public static void Step(float dt)
        {
            if (s_InFrame) throw new InvalidOperationException("EngineLoop.Step called from inside a frame.");
            s_InFrame = true;
            try
            {
                Input.BeginFrame();
                Time.BeginFrame(dt);

                s_FixedAccumulator += dt * Time.timeScale;
                int fixedSteps = 0;
                while (s_FixedAccumulator >= Time.fixedDeltaTime - 1E-06f && fixedSteps < 10)
                {
                    s_FixedAccumulator -= Time.fixedDeltaTime;
                    fixedSteps++;
                    Time.BeginFixed();
                    try
                    {
                        RunPass("FixedUpdate", true);
                    }
                    finally
                    {
                        Time.EndFixed();
                    }
                    ResumeCoroutines(CoroutineWait.FixedUpdate);
                }
                if (fixedSteps == 10) s_FixedAccumulator = 0f;

                MonoBehaviour[] snapshot = Snapshot();
                foreach (MonoBehaviour mb in snapshot)
                {
                    if (!mb.u_destroyed && !mb.u_started && mb.u_onEnabled && mb.u_gameObject != null && mb.u_gameObject.activeInHierarchy)
                    {
                        mb.u_started = true;
                        object r = EngineLifecycle.Call(mb, "Start");
                        IEnumerator e = r as IEnumerator;
                        if (e != null && !mb.u_destroyed && mb.isActiveAndEnabled) mb.StartCoroutine(e);
                    }
                }
                RunPass("Update", false);
                ResumeCoroutines(CoroutineWait.Frame);
                RunInvokes();
                RunPass("LateUpdate", false);
                Canvas.RaiseWillRenderCanvases();
                ResumeCoroutines(CoroutineWait.EndOfFrame);
                RunDestroys();
                Compact();
            }
            finally
            {
                s_InFrame = false;
            }
        }

        /// <summary>Runs frames of dt seconds until the given game time has passed.</summary>
        public static void Run(float seconds, float dt)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        // calls a message on every live behaviour (e.g. OnApplicationQuit)
        internal static void CallOnAll(string method)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.u_destroyed || !mb.u_awoken) continue;
                MethodInfo m = EngineLifecycle.Find(mb.GetType(), method);
                if (m != null) EngineLifecycle.Invoke(mb, m, null);
            }
        }

        private static MonoBehaviour[] Snapshot()
        {
            return s_Behaviours.ToArray();
        }

        private static void RunPass(string method, bool startedOnlyAfterStart)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.u_destroyed || !mb.u_started || !mb.u_onEnabled) continue;
                if (mb.u_gameObject == null || !mb.u_gameObject.activeInHierarchy) continue;
                MethodInfo m = EngineLifecycle.Find(mb.GetType(), method);
                if (m == null) continue;
                EngineLifecycle.Invoke(mb, m, null);
            }
        }

        private static void Compact()
        {
            s_Behaviours.RemoveAll(mb => mb.u_destroyed);
            s_Invokes.RemoveAll(e => e.Cancelled || e.Target.u_destroyed);
            s_Coroutines.RemoveAll(c => c.u_done);
        }

        private static void RunDestroys()
        {
            if (s_PendingDestroy.Count == 0) return;
            float now = Time.time;
            List<KeyValuePair<Object, float>> due = new List<KeyValuePair<Object, float>>();
            for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_PendingDestroy[i].Value <= now + 1E-06f)
                {
                    due.Add(s_PendingDestroy[i]);
                    s_PendingDestroy.RemoveAt(i);
                }
            }
            due.Reverse();
            foreach (KeyValuePair<Object, float> kv in due)
            {
                if (kv.Key != null) Object.DestroyImmediate(kv.Key);
            }
        }

        // --- Invoke / InvokeRepeating ---

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { Target = target, Method = method, Due = Time.time + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            foreach (InvokeEntry e in s_Invokes)
            {
                if (ReferenceEquals(e.Target, target) && (method == null || e.Method == method)) e.Cancelled = true;
            }
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            foreach (InvokeEntry e in s_Invokes)
            {
                if (!e.Cancelled && ReferenceEquals(e.Target, target) && (method == null || e.Method == method)) return true;
            }
            return false;
        }

        private static void RunInvokes()
        {
            float now = Time.time;
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.Cancelled) continue;
                if (e.Target.u_destroyed) { e.Cancelled = true; continue; }
                if (e.Due > now + 1E-06f) continue;
                GameObject go = e.Target.u_gameObject;
                if (go == null || !go.activeInHierarchy)
                {
                    // held while the object is inactive
                    if (e.Repeat > 0f) e.Due = now + e.Repeat;
                    continue;
                }
                if (e.Repeat > 0f) e.Due += e.Repeat; else e.Cancelled = true;
                if (e.Repeat > 0f && e.Due <= now) e.Due = now + e.Repeat;
                MethodInfo m = EngineLifecycle.Find(e.Target.GetType(), e.Method);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Target.GetType().Name + "." + e.Method + " couldn't be called.");
                    e.Cancelled = true;
                    continue;
                }
                EngineLifecycle.Invoke(e.Target, m, null);
            }
        }

        // --- coroutines ---

        internal enum CoroutineWait { Frame, FixedUpdate, EndOfFrame }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine, Coroutine coroutine)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (!ReferenceEquals(c.u_owner, owner)) continue;
                if ((coroutine != null && ReferenceEquals(c, coroutine)) || (routine != null && ReferenceEquals(c.u_root, routine))) c.u_done = true;
            }
        }

        internal static void StopCoroutineByName(MonoBehaviour owner, string name)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (ReferenceEquals(c.u_owner, owner) && c.u_root != null && c.u_root.GetType().Name.Contains("<" + name + ">")) c.u_done = true;
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (ReferenceEquals(c.u_owner, owner)) c.u_done = true;
            }
        }

        private static void ResumeCoroutines(CoroutineWait phase)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.u_done) continue;
                if (c.u_owner.u_destroyed || c.u_owner.u_gameObject == null || !c.u_owner.u_gameObject.activeInHierarchy) { c.u_done = true; continue; }
                if (c.u_startedFrame == Time.frameCount && phase != CoroutineWait.EndOfFrame) continue;
                if (c.u_wait != phase) continue;
                if (c.u_waitUntilGame > Time.time + 1E-06f) continue;
                if (c.u_waitUntilReal > Time.realtimeSinceStartup + 1E-06f) continue;
                if (c.u_waitFor != null && !c.u_waitFor.u_done) continue;
                if (c.u_waitOp != null && !c.u_waitOp.isDone) continue;
                Advance(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            c.u_startedFrame = Time.frameCount;
            c.u_wait = CoroutineWait.Frame;
            c.u_waitUntilGame = 0f;
            c.u_waitUntilReal = 0f;
            c.u_waitFor = null;
            c.u_waitOp = null;
            int guard = 0;
            while (!c.u_done && c.u_stack.Count > 0 && guard++ < 100000)
            {
                IEnumerator top = c.u_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.u_owner);
                    c.u_done = true;
                    return;
                }
                if (!more)
                {
                    c.u_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y == null) return;
                if (y is WaitForSeconds) { c.u_waitUntilGame = Time.time + ((WaitForSeconds)y).u_seconds; return; }
                if (y is WaitForEndOfFrame) { c.u_wait = CoroutineWait.EndOfFrame; return; }
                if (y is WaitForFixedUpdate) { c.u_wait = CoroutineWait.FixedUpdate; return; }
                if (y is Coroutine)
                {
                    Coroutine other = (Coroutine)y;
                    if (other.u_done) continue;
                    c.u_waitFor = other;
                    return;
                }
                if (y is AsyncOperation)
                {
                    if (((AsyncOperation)y).isDone) continue;
                    c.u_waitOp = (AsyncOperation)y;
                    return;
                }
                if (y is IEnumerator)
                {
                    c.u_stack.Push((IEnumerator)y);
                    continue;
                }
                return;
            }
            if (c.u_stack.Count == 0) c.u_done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float u_seconds;
        public WaitForSeconds(float seconds) { u_seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour u_owner;
        internal readonly IEnumerator u_root;
        internal readonly Stack<IEnumerator> u_stack = new Stack<IEnumerator>();
        internal bool u_done;
        internal int u_startedFrame;
        internal EngineLoop.CoroutineWait u_wait;
        internal float u_waitUntilGame;
        internal float u_waitUntilReal;
        internal Coroutine u_waitFor;
        internal AsyncOperation u_waitOp;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            u_owner = owner;
            u_root = routine;
            u_stack.Push(routine);
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private bool m_Done = true;
        public bool isDone { get { return m_Done; } }
        public float progress { get { return m_Done ? 1f : 0f; } }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done && value != null) value(this); }
            remove { }
        }
    }

    // ------------------------------------------------------------------------------------------
    // Time: advances only with the frame loop (EngineLoop.Step).
    // ------------------------------------------------------------------------------------------

    public static class Time
    {
        private static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_Realtime, s_FixedTime;
        private static double s_TimeD, s_UnscaledTimeD, s_RealtimeD;
        private static int s_FrameCount;
        private static bool s_InFixed;
        private static float s_TimeScale = 1f;

        public static float time { get { return s_InFixed ? s_FixedTime : s_Time; } }
        public static double timeAsDouble { get { return s_InFixed ? s_FixedTime : s_TimeD; } }
        public static float deltaTime { get { return s_InFixed ? fixedDeltaTime : s_DeltaTime; } }
        public static float unscaledTime { get { return s_UnscaledTime; } }
        public static double unscaledTimeAsDouble { get { return s_UnscaledTimeD; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float fixedTime { get { return s_FixedTime; } }
        public static double fixedTimeAsDouble { get { return s_FixedTime; } }
        public static float fixedUnscaledTime { get { return s_FixedTime; } }
        public static float fixedUnscaledDeltaTime { get { return fixedDeltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        public static float smoothDeltaTime { get { return s_DeltaTime; } }
        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = Math.Max(0f, value); }
        }
        public static int frameCount { get { return s_FrameCount; } }
        public static int renderedFrameCount { get { return s_FrameCount; } }
        public static float realtimeSinceStartup { get { return s_Realtime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_RealtimeD; } }
        public static float timeSinceLevelLoad { get { return s_Time; } }
        public static double timeSinceLevelLoadAsDouble { get { return s_TimeD; } }
        public static bool inFixedTimeStep { get { return s_InFixed; } }
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime { get; set; }

        internal static void BeginFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * s_TimeScale;
            s_TimeD += s_DeltaTime;
            s_Time = (float)s_TimeD;
            s_UnscaledTimeD += dt;
            s_UnscaledTime = (float)s_UnscaledTimeD;
            s_RealtimeD += dt;
            s_Realtime = (float)s_RealtimeD;
        }

        internal static void BeginFixed()
        {
            s_FixedTime += fixedDeltaTime;
            s_InFixed = true;
        }

        internal static void EndFixed() { s_InFixed = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum BlendOp { Add, Subtract, ReverseSubtract, Min, Max }
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { OpenGL2, Direct3D9, Direct3D11, PlayStation3, Null, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29,
        ETC_RGB4 = 34, EAC_R = 41, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63, RGBA64 = 74
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25
    }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }

    // ------------------------------------------------------------------------------------------
    // Textures: sizes and pixels are real; PNG read and written.
    // ------------------------------------------------------------------------------------------

    public class Texture : Object
    {
        internal int u_width;
        internal int u_height;
        internal Color[] u_pixels; // bottom row first, left to right
        private TextureWrapMode m_WrapU, m_WrapV, m_WrapW;

        public virtual int width { get { return u_width; } set { throw new NotSupportedException("Texture.width can not be set"); } }
        public virtual int height { get { return u_height; } set { throw new NotSupportedException("Texture.height can not be set"); } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapMode
        {
            get { return m_WrapU; }
            set { m_WrapU = value; m_WrapV = value; m_WrapW = value; }
        }
        public TextureWrapMode wrapModeU { get { return m_WrapU; } set { m_WrapU = value; } }
        public TextureWrapMode wrapModeV { get { return m_WrapV; } set { m_WrapV = value; } }
        public TextureWrapMode wrapModeW { get { return m_WrapW; } set { m_WrapW = value; } }
        public virtual bool isReadable { get { return false; } }
        public virtual int mipmapCount { get { return 1; } }
        public TextureDimension dimension { get { return TextureDimension.Tex2D; } }
        public Vector2 texelSize { get { return new Vector2(u_width > 0 ? 1f / u_width : 0f, u_height > 0 ? 1f / u_height : 0f); } }
        public uint updateCount { get; internal set; }
        public IntPtr GetNativeTexturePtr() { return IntPtr.Zero; }
        public void IncrementUpdateCount() { updateCount++; }

        internal void EnsurePixels()
        {
            int n = Math.Max(0, u_width) * Math.Max(0, u_height);
            if (u_pixels == null || u_pixels.Length != n) u_pixels = new Color[n];
        }

        private static int WrapCoord(int i, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    if (i < 0) i += size;
                    return i;
                case TextureWrapMode.Mirror:
                    {
                        int period = size * 2;
                        i %= period;
                        if (i < 0) i += period;
                        return i < size ? i : period - 1 - i;
                    }
                case TextureWrapMode.MirrorOnce:
                    if (i < 0) i = -i - 1;
                    return Math.Min(i, size - 1);
                default:
                    return i < 0 ? 0 : (i >= size ? size - 1 : i);
            }
        }

        internal Color Texel(int x, int y)
        {
            if (u_pixels == null || u_width <= 0 || u_height <= 0) return new Color(0f, 0f, 0f, 0f);
            x = WrapCoord(x, u_width, m_WrapU);
            y = WrapCoord(y, u_height, m_WrapV);
            return u_pixels[y * u_width + x];
        }

        // what a shader would read at (u, v), with this texture's filter and wrap modes
        internal Color Sample(float u, float v)
        {
            if (u_pixels == null || u_width <= 0 || u_height <= 0) return new Color(0f, 0f, 0f, 0f);
            if (filterMode == FilterMode.Point)
            {
                return Texel((int)Math.Floor(u * u_width), (int)Math.Floor(v * u_height));
            }
            float fx = u * u_width - 0.5f, fy = v * u_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }

        internal override Object CloneObject()
        {
            Texture copy = (Texture)base.CloneObject();
            if (u_pixels != null) copy.u_pixels = (Color[])u_pixels.Clone();
            return copy;
        }
    }

    public sealed class Texture2D : Texture
    {
        internal TextureFormat u_format;
        private bool m_MipChain;
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain, linear, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            u_width = Math.Max(0, width);
            u_height = Math.Max(0, height);
            u_format = textureFormat;
            m_MipChain = mipChain;
            EnsurePixels();
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear, false) { }

        public TextureFormat format { get { return u_format; } }
        public override bool isReadable { get { return m_Readable; } }
        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int n = 1, s = Math.Max(u_width, u_height);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }
        public bool alphaIsTransparency { get; set; }
        public int requestedMipmapLevel { get; set; }
        public bool streamingMipmaps { get { return false; } }

        private static Texture2D s_White, s_Black, s_Gray, s_Red, s_Normal;
        private static Texture2D Solid(ref Texture2D cache, Color c, string name)
        {
            if (cache == null)
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int i = 0; i < cache.u_pixels.Length; i++) cache.u_pixels[i] = c;
                cache.name = name;
            }
            return cache;
        }
        public static Texture2D whiteTexture { get { return Solid(ref s_White, Color.white, "UnityWhite"); } }
        public static Texture2D blackTexture { get { return Solid(ref s_Black, new Color(0f, 0f, 0f, 0f), "UnityBlack"); } }
        public static Texture2D grayTexture { get { return Solid(ref s_Gray, new Color(0.5f, 0.5f, 0.5f, 0.5f), "UnityGrey"); } }
        public static Texture2D redTexture { get { return Solid(ref s_Red, Color.red, "UnityRed"); } }
        public static Texture2D normalTexture { get { return Solid(ref s_Normal, new Color(0.5f, 0.5f, 1f, 0.5f), "UnityNormalMap"); } }

        private void CheckReadable()
        {
            if (!m_Readable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }

        private bool Is8Bit()
        {
            switch (u_format)
            {
                case TextureFormat.RHalf:
                case TextureFormat.RGHalf:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBAFloat:
                case TextureFormat.RGB9e5Float:
                case TextureFormat.BC6H:
                case TextureFormat.RGBA64:
                case TextureFormat.R16:
                    return false;
                default:
                    return true;
            }
        }

        // the value the texture's format can hold
        internal Color Store(Color c)
        {
            if (u_format == TextureFormat.RGB24 || u_format == TextureFormat.RGB565 || u_format == TextureFormat.DXT1) c.a = 1f;
            if (u_format == TextureFormat.Alpha8) { c.r = 1f; c.g = 1f; c.b = 1f; }
            if (Is8Bit())
            {
                Color32 q = c;
                return q;
            }
            return c;
        }

        public Color GetPixel(int x, int y) { CheckReadable(); return Texel(x, y); }
        public Color GetPixel(int x, int y, int mipLevel) { return GetPixel(x, y); }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public Color GetPixelBilinear(float u, float v, int mipLevel) { return GetPixelBilinear(u, v); }
        public Color[] GetPixels() { return GetPixels(0); }
        public Color[] GetPixels(int miplevel)
        {
            CheckReadable();
            EnsurePixels();
            return (Color[])u_pixels.Clone();
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { return GetPixels(x, y, blockWidth, blockHeight, 0); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckReadable();
            EnsurePixels();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > u_width || y + blockHeight > u_height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + u_width + ")");
            }
            Color[] r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                Array.Copy(u_pixels, (y + j) * u_width + x, r, j * blockWidth, blockWidth);
            }
            return r;
        }
        public Color32[] GetPixels32() { return GetPixels32(0); }
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            EnsurePixels();
            Color32[] r = new Color32[u_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = u_pixels[i];
            return r;
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            EnsurePixels();
            if (x < 0 || y < 0 || x >= u_width || y >= u_height) return;
            u_pixels[y * u_width + x] = Store(color);
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) { SetPixel(x, y, color); }
        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            CheckReadable();
            EnsurePixels();
            if (colors == null || colors.Length < u_pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < u_pixels.Length; i++) u_pixels[i] = Store(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { SetPixels(x, y, blockWidth, blockHeight, colors, 0); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            CheckReadable();
            EnsurePixels();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px < 0 || py < 0 || px >= u_width || py >= u_height) continue;
                    u_pixels[py * u_width + px] = Store(colors[j * blockWidth + i]);
                }
            }
        }
        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            CheckReadable();
            EnsurePixels();
            if (colors == null || colors.Length < u_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < u_pixels.Length; i++) u_pixels[i] = Store(colors[i]);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) { SetPixels32(x, y, blockWidth, blockHeight, colors, 0); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            Color[] c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c, miplevel);
        }
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            EnsurePixels();
            byte[] data = new byte[u_pixels.Length * 4];
            for (int i = 0; i < u_pixels.Length; i++)
            {
                Color32 c = u_pixels[i];
                data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a;
            }
            return data;
        }
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            EnsurePixels();
            if (data == null || data.Length < u_pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < u_pixels.Length; i++)
            {
                u_pixels[i] = Store(new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]));
            }
        }
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
        public bool Reinitialize(int width, int height) { return Reinitialize(width, height, u_format, m_MipChain); }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            u_width = Math.Max(0, width);
            u_height = Math.Max(0, height);
            u_format = format;
            m_MipChain = hasMipMap;
            u_pixels = null;
            EnsurePixels();
            return true;
        }
        [Obsolete("use Reinitialize")] public bool Resize(int width, int height) { return Reinitialize(width, height); }
        [Obsolete("use Reinitialize")] public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { return Reinitialize(width, height, format, hasMipMap); }
        public void Compress(bool highQuality) { }

        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            EnsurePixels();
            RenderTexture src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            int srcW = src != null ? src.width : Screen.width;
            int srcH = src != null ? src.height : Screen.height;
            if (src != null) src.EnsurePixels();
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i, ry = sy + j, dx = destX + i, dy = destY + j;
                    if (rx < 0 || ry < 0 || rx >= srcW || ry >= srcH) continue;
                    if (dx < 0 || dy < 0 || dx >= u_width || dy >= u_height) continue;
                    // the screen shows nothing: black
                    Color c = src != null ? src.u_pixels[ry * srcW + rx] : new Color(0f, 0f, 0f, 1f);
                    u_pixels[dy * u_width + dx] = Store(c);
                }
            }
        }

        internal void SetLoaded(int width, int height, Color32[] pixels, bool alpha)
        {
            u_width = width;
            u_height = height;
            u_format = alpha ? TextureFormat.ARGB32 : TextureFormat.RGB24;
            u_pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) u_pixels[i] = pixels[i];
            updateCount++;
        }
        internal void MarkNonReadable() { m_Readable = false; }
        internal Color[] RawPixels() { EnsurePixels(); return u_pixels; }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_Active;
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private bool m_Created;
        private RenderTextureFormat m_Format;
        internal bool u_temporary;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            u_width = width;
            u_height = height;
            this.depth = depth;
            m_Format = format;
        }
        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }

        public override int width { get { return u_width; } set { u_width = value; u_pixels = null; } }
        public override int height { get { return u_height; } set { u_height = value; u_pixels = null; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get { return m_Format; } set { m_Format = value; } }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB { get { return true; } }
        public int volumeDepth { get; set; } = 1;

        public static RenderTexture active
        {
            get { return s_Active != null && !s_Active.u_destroyed ? s_Active : null; }
            set { s_Active = value; }
        }
        public bool Create() { m_Created = true; EnsurePixels(); return true; }
        public void Release() { m_Created = false; u_pixels = null; }
        public bool IsCreated() { return m_Created; }
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void MarkRestoreExpected() { }
        public void GenerateMips() { }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                RenderTexture rt = s_Pool[i];
                if (!rt.u_destroyed && rt.width == width && rt.height == height && rt.format == format && rt.depth == depthBuffer)
                {
                    s_Pool.RemoveAt(i);
                    return rt;
                }
            }
            RenderTexture n = new RenderTexture(width, height, depthBuffer, format, readWrite);
            n.antiAliasing = antiAliasing;
            n.u_temporary = true;
            n.name = "TempBuffer " + n.GetInstanceID() + " " + width + "x" + height;
            n.Create();
            return n;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temp.u_temporary) return;
            if (!s_Pool.Contains(temp)) s_Pool.Add(temp);
            if (s_Pool.Count > 16) s_Pool.RemoveAt(0);
        }
        internal override void OnDestroyObject()
        {
            if (ReferenceEquals(s_Active, this)) s_Active = null;
            u_pixels = null;
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;
        private float m_PixelsPerUnit = 100f;
        private Vector4 m_Border;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f)
            {
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            }
            Sprite s = new Sprite();
            s.m_Texture = texture;
            s.m_Rect = rect;
            s.m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.m_PixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            s.m_Border = border;
            return s;
        }

        public Texture2D texture { get { return m_Texture; } }
        public Rect rect { get { return m_Rect; } }
        public Rect textureRect { get { return m_Rect; } }
        public Vector2 textureRectOffset { get { return Vector2.zero; } }
        public Vector2 pivot { get { return m_Pivot; } }
        public float pixelsPerUnit { get { return m_PixelsPerUnit; } }
        public float spriteAtlasTextureScale { get { return 1f; } }
        public Vector4 border { get { return m_Border; } }
        public bool packed { get { return false; } }
        public SpritePackingMode packingMode { get { return SpritePackingMode.Rectangle; } }
        public Texture2D associatedAlphaSplitTexture { get { return null; } }
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit);
                Vector2 center = new Vector2((m_Rect.width * 0.5f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height * 0.5f - m_Pivot.y) / m_PixelsPerUnit);
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }
        public Vector2[] vertices
        {
            get
            {
                Bounds b = bounds;
                return new[] { new Vector2(b.min.x, b.min.y), new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.max.x, b.min.y) };
            }
        }
        public Vector2[] uv
        {
            get
            {
                float w = m_Texture != null && m_Texture.width > 0 ? m_Texture.width : 1f;
                float h = m_Texture != null && m_Texture.height > 0 ? m_Texture.height : 1f;
                return new[]
                {
                    new Vector2(m_Rect.xMin / w, m_Rect.yMin / h), new Vector2(m_Rect.xMin / w, m_Rect.yMax / h),
                    new Vector2(m_Rect.xMax / w, m_Rect.yMax / h), new Vector2(m_Rect.xMax / w, m_Rect.yMin / h)
                };
            }
        }
        public ushort[] triangles { get { return new ushort[] { 0, 1, 2, 2, 3, 0 }; } }
    }

    // PNG reading and writing for ImageConversion.
    internal static class EnginePng
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] s_CrcTable;

        private static uint Crc(byte[] data, int offset, int count, uint crc)
        {
            if (s_CrcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            for (int i = 0; i < count; i++) crc = s_CrcTable[(crc ^ data[offset + i]) & 0xff] ^ (crc >> 8);
            return crc;
        }

        private static int ReadInt(byte[] d, int o) { return (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]; }

        // pixels come back bottom row first, as textures hold them
        internal static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels, out bool hasAlpha)
        {
            width = 0; height = 0; pixels = null; hasAlpha = false;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8;
            int bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, trns = null;
            MemoryStream idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (len < 0 || start + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = ReadInt(data, start);
                        height = ReadInt(data, start + 4);
                        bitDepth = data[start + 8];
                        colorType = data[start + 9];
                        interlace = data[start + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Array.Copy(data, start, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len];
                        Array.Copy(data, start, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(data, start, len);
                        break;
                }
                pos = start + len + 4;
                if (type == "IEND") break;
            }
            if (width <= 0 || height <= 0 || colorType < 0 || interlace != 0) return false;
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16) return false;
            if (colorType == 3 && palette == null) return false;
            int bitsPerPixel = channels * bitDepth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            int stride = (width * bitsPerPixel + 7) / 8;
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
            catch
            {
                return false;
            }
            if (raw.Length < height * (stride + 1)) return false;
            byte[] prev = new byte[stride];
            byte[] cur = new byte[stride];
            pixels = new Color32[width * height];
            hasAlpha = colorType == 4 || colorType == 6 || trns != null;
            int maxVal = (1 << Math.Min(bitDepth, 8)) - 1;
            for (int y = 0; y < height; y++)
            {
                int off = y * (stride + 1);
                int filter = raw[off];
                Array.Copy(raw, off + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= bpp ? cur[i - bpp] : 0;
                    int up = prev[i];
                    int upLeft = i >= bpp ? prev[i - bpp] : 0;
                    int v = cur[i];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: v += left; break;
                        case 2: v += up; break;
                        case 3: v += (left + up) >> 1; break;
                        case 4:
                            {
                                int p = left + up - upLeft;
                                int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                                v += pa <= pb && pa <= pc ? left : (pb <= pc ? up : upLeft);
                                break;
                            }
                        default: return false;
                    }
                    cur[i] = (byte)v;
                }
                int destRow = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    Color32 c;
                    if (bitDepth >= 8)
                    {
                        int step = bitDepth / 8;
                        int b0 = x * channels * step;
                        byte s0 = cur[b0];
                        byte s1 = channels > 1 ? cur[b0 + step] : (byte)0;
                        byte s2 = channels > 2 ? cur[b0 + 2 * step] : (byte)0;
                        byte s3 = channels > 3 ? cur[b0 + 3 * step] : (byte)255;
                        switch (colorType)
                        {
                            case 0: c = new Color32(s0, s0, s0, 255); break;
                            case 2: c = new Color32(s0, s1, s2, 255); break;
                            case 3: c = PaletteColor(palette, trns, s0); break;
                            case 4: c = new Color32(s0, s0, s0, s1); break;
                            default: c = new Color32(s0, s1, s2, s3); break;
                        }
                        if (trns != null && (colorType == 0 || colorType == 2) && bitDepth == 8)
                        {
                            if (colorType == 0 && trns.Length >= 2 && s0 == trns[1]) c.a = 0;
                            if (colorType == 2 && trns.Length >= 6 && s0 == trns[1] && s1 == trns[3] && s2 == trns[5]) c.a = 0;
                        }
                    }
                    else
                    {
                        int bit = x * bitDepth;
                        int val = (cur[bit >> 3] >> (8 - bitDepth - (bit & 7))) & ((1 << bitDepth) - 1);
                        if (colorType == 3) c = PaletteColor(palette, trns, val);
                        else
                        {
                            byte g = (byte)(val * 255 / maxVal);
                            c = new Color32(g, g, g, 255);
                            if (trns != null && trns.Length >= 2 && val == trns[1]) c.a = 0;
                        }
                    }
                    pixels[destRow * width + x] = c;
                }
                byte[] t = prev; prev = cur; cur = t;
            }
            return true;
        }

        private static Color32 PaletteColor(byte[] palette, byte[] trns, int index)
        {
            int o = index * 3;
            if (o + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
            byte a = trns != null && index < trns.Length ? trns[index] : (byte)255;
            return new Color32(palette[o], palette[o + 1], palette[o + 2], a);
        }

        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] head = new byte[8];
            int len = body.Length;
            head[0] = (byte)(len >> 24); head[1] = (byte)(len >> 16); head[2] = (byte)(len >> 8); head[3] = (byte)len;
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            Array.Copy(typeBytes, 0, head, 4, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(typeBytes, 0, 4, 0xFFFFFFFFu);
            crc = Crc(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
            s.WriteByte((byte)(crc >> 24)); s.WriteByte((byte)(crc >> 16)); s.WriteByte((byte)(crc >> 8)); s.WriteByte((byte)crc);
        }

        // pixels bottom row first
        internal static byte[] Encode(int width, int height, Color[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            int stride = width * channels;
            byte[] raw = new byte[height * (stride + 1)];
            for (int y = 0; y < height; y++)
            {
                int off = y * (stride + 1);
                raw[off] = 0;
                int srcRow = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[srcRow * width + x];
                    int o = off + 1 + x * channels;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b;
                    if (alpha) raw[o + 3] = c.a;
                }
            }
            byte[] compressed;
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                {
                    z.Write(raw, 0, raw.Length);
                }
                compressed = ms.ToArray();
            }
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(Signature, 0, 8);
                byte[] ihdr = new byte[13];
                ihdr[0] = (byte)(width >> 24); ihdr[1] = (byte)(width >> 16); ihdr[2] = (byte)(width >> 8); ihdr[3] = (byte)width;
                ihdr[4] = (byte)(height >> 24); ihdr[5] = (byte)(height >> 16); ihdr[6] = (byte)(height >> 8); ihdr[7] = (byte)height;
                ihdr[8] = 8;
                ihdr[9] = (byte)(alpha ? 6 : 2);
                ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }
    }

    public static class ImageConversion
    {
        public static bool EnableLegacyPngGammaRuntimeLoadBehavior { get; set; }

        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new NullReferenceException("tex");
            int w, h;
            Color32[] px;
            bool alpha;
            if (!EnginePng.Decode(data, out w, out h, out px, out alpha)) return false;
            tex.SetLoaded(w, h, px, alpha);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new NullReferenceException("tex");
            bool alpha = tex.format != TextureFormat.RGB24 && tex.format != TextureFormat.RGB565 && tex.format != TextureFormat.DXT1;
            return EnginePng.Encode(tex.width, tex.height, tex.RawPixels(), alpha);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Meshes
    // ------------------------------------------------------------------------------------------

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[][] m_Uvs = new Vector2[8][];
        private Color[] m_Colors = new Color[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private Bounds m_Bounds;

        public Mesh() { for (int i = 0; i < m_Uvs.Length; i++) m_Uvs[i] = new Vector2[0]; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector4[] tangents { get { return (Vector4[])m_Tangents.Clone(); } set { m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; } }
        public Vector2[] uv { get { return GetUv(0); } set { SetUv(0, value); } }
        public Vector2[] uv2 { get { return GetUv(1); } set { SetUv(1, value); } }
        public Vector2[] uv3 { get { return GetUv(2); } set { SetUv(2, value); } }
        public Vector2[] uv4 { get { return GetUv(3); } set { SetUv(3, value); } }
        private Vector2[] GetUv(int c) { return (Vector2[])m_Uvs[c].Clone(); }
        private void SetUv(int c, Vector2[] v) { m_Uvs[c] = v != null ? (Vector2[])v.Clone() : new Vector2[0]; }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; } }
        public Color32[] colors32
        {
            get
            {
                Color32[] r = new Color32[m_Colors.Length];
                for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i];
                return r;
            }
            set
            {
                if (value == null) { m_Colors = new Color[0]; return; }
                m_Colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++) m_Colors[i] = value[i];
            }
        }
        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                value = Math.Max(0, value);
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
            }
        }
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Count; i++) if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_SubMeshes[i]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                m_SubMeshes[0] = value != null ? (int[])value.Clone() : new int[0];
                m_Topologies[0] = MeshTopology.Triangles;
                RecalculateBounds();
            }
        }
        private void CheckIndices(int[] indices)
        {
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    throw new ArgumentException("Mesh.SetIndices: some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + m_Vertices.Length);
                }
            }
        }
        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetTriangles(triangles, submesh, calculateBounds, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { SetTriangles(triangles.ToArray(), submesh, calculateBounds, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetIndices(indices, topology, submesh, true, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetIndices(indices, topology, submesh, calculateBounds, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            int[] copy = indices != null ? (int[])indices.Clone() : new int[0];
            if (baseVertex != 0) for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
            CheckIndices(copy);
            m_SubMeshes[submesh] = copy;
            m_Topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
        public int[] GetIndices(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }
        public MeshTopology GetTopology(int submesh) { return m_Topologies[submesh]; }
        public uint GetIndexCount(int submesh) { return (uint)m_SubMeshes[submesh].Length; }
        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) { m_Normals = inNormals.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) { m_Tangents = inTangents.ToArray(); }
        public void SetTangents(Vector4[] inTangents) { tangents = inTangents; }
        public void SetColors(List<Color> inColors) { m_Colors = inColors.ToArray(); }
        public void SetColors(Color[] inColors) { colors = inColors; }
        public void SetColors(List<Color32> inColors) { colors32 = inColors.ToArray(); }
        public void SetColors(Color32[] inColors) { colors32 = inColors; }
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUv(channel, uvs.ToArray()); }
        public void SetUVs(int channel, Vector2[] uvs) { SetUv(channel, uvs); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(m_Uvs[channel]); }
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            for (int i = 0; i < m_Uvs.Length; i++) m_Uvs[i] = new Vector2[0];
            m_Colors = new Color[0];
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = new int[0];
            m_Bounds = new Bounds();
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            Vector3 mn = m_Vertices[0], mx = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            Bounds b = new Bounds();
            b.SetMinMax(mn, mx);
            m_Bounds = b;
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                int[] t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 fn = Vector3.Cross(b - a, c - a);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            Vector3[] tan1 = new Vector3[count], tan2 = new Vector3[count];
            Vector2[] uvs = m_Uvs[0];
            if (uvs.Length == count)
            {
                for (int s = 0; s < m_SubMeshes.Count; s++)
                {
                    if (m_Topologies[s] != MeshTopology.Triangles) continue;
                    int[] t = m_SubMeshes[s];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int i1 = t[i], i2 = t[i + 1], i3 = t[i + 2];
                        Vector3 e1 = m_Vertices[i2] - m_Vertices[i1], e2 = m_Vertices[i3] - m_Vertices[i1];
                        Vector2 d1 = uvs[i2] - uvs[i1], d2 = uvs[i3] - uvs[i1];
                        float r = d1.x * d2.y - d2.x * d1.y;
                        r = Math.Abs(r) < 1E-12f ? 0f : 1f / r;
                        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                        tan1[i1] += sdir; tan1[i2] += sdir; tan1[i3] += sdir;
                        tan2[i1] += tdir; tan2[i2] += tdir; tan2[i3] += tdir;
                    }
                }
            }
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = tan1[i];
                Vector3 ortho = (t - n * Vector3.Dot(n, t)).normalized;
                if (ortho.sqrMagnitude < 0.5f) ortho = Vector3.Cross(n, Math.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(ortho.x, ortho.y, ortho.z, w);
            }
            m_Tangents = result;
        }
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }

        internal override Object CloneObject()
        {
            Mesh m = (Mesh)base.CloneObject();
            m.m_Uvs = (Vector2[][])m_Uvs.Clone();
            m.m_SubMeshes = new List<int[]>(m_SubMeshes);
            m.m_Topologies = new List<MeshTopology>(m_Topologies);
            return m;
        }
        internal Vector3[] RawVertices() { return m_Vertices; }
        internal List<int[]> RawSubMeshes() { return m_SubMeshes; }
    }

    // the engine's built-in primitive shapes
    internal static class EnginePrimitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_Default;

        internal static Material DefaultMaterial
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = new Material(Shader.Find("Standard"));
                    s_Default.name = "Default-Material";
                }
                return s_Default;
            }
        }

        internal static GameObject Create(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type);
                    break;
            }
            return go;
        }

        internal static Mesh MeshFor(PrimitiveType type)
        {
            Mesh m;
            if (s_Meshes.TryGetValue(type, out m) && m != null) return m;
            switch (type)
            {
                case PrimitiveType.Cube: m = Cube(); break;
                case PrimitiveType.Sphere: m = Round(0.5f, 0f, 12, 16); break;
                case PrimitiveType.Capsule: m = Round(0.5f, 0.5f, 12, 16); break;
                case PrimitiveType.Cylinder: m = Cylinder(20); break;
                case PrimitiveType.Plane: m = Grid(10f, 10); break;
                default: m = Quad(); break;
            }
            m.name = type.ToString();
            s_Meshes[type] = m;
            return m;
        }

        private static Mesh Finish(List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            Mesh m = new Mesh();
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh Cube()
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in dirs)
            {
                Vector3 a = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(n, a);
                int start = v.Count;
                v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
                t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            return Finish(v, uv, t);
        }

        // a sphere (stretch 0) or capsule (the halves pushed apart by stretch)
        private static Mesh Round(float r, float stretch, int rings, int segments)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            for (int i = 0; i <= rings; i++)
            {
                float lat = Mathf.PI * i / rings;
                float y = (float)Math.Cos(lat) * r;
                float rr = (float)Math.Sin(lat) * r;
                float shift = stretch > 0f ? (i <= rings / 2 ? stretch : -stretch) : 0f;
                for (int j = 0; j <= segments; j++)
                {
                    float lon = 2f * Mathf.PI * j / segments;
                    v.Add(new Vector3((float)Math.Cos(lon) * rr, y + shift, (float)Math.Sin(lon) * rr));
                    uv.Add(new Vector2((float)j / segments, 1f - (float)i / rings));
                }
            }
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int a = i * (segments + 1) + j, b = a + segments + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b);
                    t.Add(b); t.Add(a + 1); t.Add(b + 1);
                }
            }
            return Finish(v, uv, t);
        }

        private static Mesh Cylinder(int segments)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            for (int j = 0; j <= segments; j++)
            {
                float a = 2f * Mathf.PI * j / segments;
                float x = (float)Math.Cos(a) * 0.5f, z = (float)Math.Sin(a) * 0.5f;
                v.Add(new Vector3(x, -1f, z)); uv.Add(new Vector2((float)j / segments, 0f));
                v.Add(new Vector3(x, 1f, z)); uv.Add(new Vector2((float)j / segments, 1f));
            }
            for (int j = 0; j < segments; j++)
            {
                int a = j * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 2); t.Add(a + 1); t.Add(a + 3);
            }
            foreach (float y in new[] { -1f, 1f })
            {
                int center = v.Count;
                v.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int j = 0; j <= segments; j++)
                {
                    float a = 2f * Mathf.PI * j / segments;
                    v.Add(new Vector3((float)Math.Cos(a) * 0.5f, y, (float)Math.Sin(a) * 0.5f));
                    uv.Add(new Vector2((float)Math.Cos(a) * 0.5f + 0.5f, (float)Math.Sin(a) * 0.5f + 0.5f));
                }
                for (int j = 0; j < segments; j++)
                {
                    if (y > 0f) { t.Add(center); t.Add(center + j + 2); t.Add(center + j + 1); }
                    else { t.Add(center); t.Add(center + j + 1); t.Add(center + j + 2); }
                }
            }
            return Finish(v, uv, t);
        }

        private static Mesh Grid(float size, int cells)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            for (int i = 0; i <= cells; i++)
            {
                for (int j = 0; j <= cells; j++)
                {
                    v.Add(new Vector3(size * ((float)j / cells - 0.5f), 0f, size * ((float)i / cells - 0.5f)));
                    uv.Add(new Vector2((float)j / cells, (float)i / cells));
                }
            }
            for (int i = 0; i < cells; i++)
            {
                for (int j = 0; j < cells; j++)
                {
                    int a = i * (cells + 1) + j, b = a + cells + 1;
                    t.Add(a); t.Add(b); t.Add(a + 1);
                    t.Add(a + 1); t.Add(b); t.Add(b + 1);
                }
            }
            return Finish(v, uv, t);
        }

        private static Mesh Quad()
        {
            List<Vector3> v = new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            List<Vector2> uv = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            List<int> t = new List<int> { 0, 3, 1, 3, 0, 2 };
            return Finish(v, uv, t);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Shaders and materials: properties are stored and returned; nothing is drawn.
    // ------------------------------------------------------------------------------------------

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_Names = new List<string>();
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();

        private readonly List<KeyValuePair<string, ShaderPropertyType>> m_Properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        private Shader() { }

        private static readonly string[] StandardProps =
        {
            "_Color:Color", "_MainTex:Texture", "_Cutoff:Range", "_Glossiness:Range", "_GlossMapScale:Range", "_Metallic:Range",
            "_MetallicGlossMap:Texture", "_BumpScale:Float", "_BumpMap:Texture", "_Parallax:Range", "_ParallaxMap:Texture",
            "_OcclusionStrength:Range", "_OcclusionMap:Texture", "_EmissionColor:Color", "_EmissionMap:Texture",
            "_DetailMask:Texture", "_DetailAlbedoMap:Texture", "_DetailNormalMapScale:Float", "_DetailNormalMap:Texture",
            "_Mode:Float", "_SrcBlend:Float", "_DstBlend:Float", "_ZWrite:Float"
        };
        private static readonly Dictionary<string, string[]> KnownProps = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_MainTex:Texture", "_Color:Color", "PixelSnap:Float", "_RendererColor:Color", "_Flip:Vector", "_AlphaTex:Texture", "_EnableExternalAlpha:Float" } },
            { "Hidden/Internal-Colored", new[] { "_Color:Color", "_SrcBlend:Int", "_DstBlend:Int", "_ZWrite:Int", "_ZTest:Int", "_Cull:Int", "_ZBias:Float" } },
            { "UI/Default", new[] { "_MainTex:Texture", "_Color:Color", "_StencilComp:Float", "_Stencil:Float", "_StencilOp:Float", "_StencilWriteMask:Float", "_StencilReadMask:Float", "_ColorMask:Float", "_UseUIAlphaClip:Float" } },
            { "TextMeshPro/Sprite", new[] { "_MainTex:Texture", "_Color:Color", "_ClipRect:Vector", "_StencilComp:Float", "_Stencil:Float", "_StencilOp:Float", "_StencilWriteMask:Float", "_StencilReadMask:Float", "_CullMode:Float", "_ColorMask:Float" } },
            { "TextMeshPro/Distance Field", new[] { "_FaceTex:Texture", "_FaceColor:Color", "_FaceDilate:Range", "_OutlineColor:Color", "_OutlineTex:Texture", "_OutlineWidth:Range", "_OutlineSoftness:Range", "_UnderlayColor:Color", "_UnderlayOffsetX:Range", "_UnderlayOffsetY:Range", "_UnderlayDilate:Range", "_UnderlaySoftness:Range", "_WeightNormal:Float", "_WeightBold:Float", "_MainTex:Texture", "_TextureWidth:Float", "_TextureHeight:Float", "_GradientScale:Float", "_ScaleX:Float", "_ScaleY:Float", "_PerspectiveFilter:Range", "_ScaleRatioA:Float", "_ScaleRatioB:Float", "_ScaleRatioC:Float", "_ClipRect:Vector", "_StencilComp:Float", "_Stencil:Float", "_StencilOp:Float", "_StencilWriteMask:Float", "_StencilReadMask:Float", "_CullMode:Float", "_ColorMask:Float" } },
            { "TextMeshPro/Mobile/Distance Field", new[] { "_FaceColor:Color", "_FaceDilate:Range", "_OutlineColor:Color", "_OutlineWidth:Range", "_OutlineSoftness:Range", "_UnderlayColor:Color", "_UnderlayOffsetX:Range", "_UnderlayOffsetY:Range", "_UnderlayDilate:Range", "_UnderlaySoftness:Range", "_WeightNormal:Float", "_WeightBold:Float", "_MainTex:Texture", "_TextureWidth:Float", "_TextureHeight:Float", "_GradientScale:Float", "_ScaleX:Float", "_ScaleY:Float", "_PerspectiveFilter:Range", "_ScaleRatioA:Float", "_ScaleRatioB:Float", "_ScaleRatioC:Float", "_ClipRect:Vector", "_StencilComp:Float", "_Stencil:Float", "_StencilOp:Float", "_StencilWriteMask:Float", "_StencilReadMask:Float", "_CullMode:Float", "_ColorMask:Float" } },
            { "UI/Unlit/Transparent", new[] { "_MainTex:Texture", "_Color:Color" } },
            { "Unlit/Color", new[] { "_Color:Color" } },
            { "Unlit/Texture", new[] { "_MainTex:Texture" } },
            { "Unlit/Transparent", new[] { "_MainTex:Texture" } },
        };

        /// <summary>Every shader name resolves to a stand-in shader with its property table.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader s;
            if (s_Shaders.TryGetValue(name, out s) && s != null) return s;
            s = new Shader();
            s.name = name;
            string[] props;
            if (!KnownProps.TryGetValue(name, out props)) props = StandardProps;
            foreach (string p in props)
            {
                string[] kv = p.Split(':');
                s.m_Properties.Add(new KeyValuePair<string, ShaderPropertyType>(kv[0], (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), kv[1])));
            }
            s_Shaders[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (s_Ids)
            {
                int id;
                if (s_Ids.TryGetValue(name, out id)) return id;
                id = s_Names.Count + 1;
                s_Ids[name] = id;
                s_Names.Add(name);
                return id;
            }
        }
        internal static string IDToName(int id)
        {
            lock (s_Ids)
            {
                return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : "__id" + id;
            }
        }

        public bool isSupported { get { return true; } }
        public int renderQueue { get { return 2000; } }
        public int maximumLOD { get; set; } = 600;
        public static int globalMaximumLOD { get; set; } = 600;
        public int passCount { get { return 1; } }
        public int GetPropertyCount() { return m_Properties.Count; }
        public string GetPropertyName(int propertyIndex) { return m_Properties[propertyIndex].Key; }
        public int GetPropertyNameId(int propertyIndex) { return PropertyToID(m_Properties[propertyIndex].Key); }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return m_Properties[propertyIndex].Value; }
        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < m_Properties.Count; i++) if (m_Properties[i].Key == propertyName) return i;
            return -1;
        }
        internal bool Has(string property) { return FindPropertyIndex(property) >= 0; }

        public static void SetGlobalFloat(string name, float value) { s_Globals[name] = value; }
        public static void SetGlobalFloat(int nameID, float value) { s_Globals[IDToName(nameID)] = value; }
        public static void SetGlobalInt(string name, int value) { s_Globals[name] = (float)value; }
        public static void SetGlobalColor(string name, Color value) { s_Globals[name] = value; }
        public static void SetGlobalColor(int nameID, Color value) { s_Globals[IDToName(nameID)] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { s_Globals[name] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { s_Globals[IDToName(nameID)] = value; }
        public static void SetGlobalTexture(string name, Texture value) { s_Globals[name] = value; }
        public static void SetGlobalTexture(int nameID, Texture value) { s_Globals[IDToName(nameID)] = value; }
        public static float GetGlobalFloat(string name) { object o; return s_Globals.TryGetValue(name, out o) && o is float ? (float)o : 0f; }
        public static Color GetGlobalColor(string name) { object o; return s_Globals.TryGetValue(name, out o) && o is Color ? (Color)o : new Color(0f, 0f, 0f, 0f); }
        public static Vector4 GetGlobalVector(string name) { object o; return s_Globals.TryGetValue(name, out o) && o is Vector4 ? (Vector4)o : Vector4.zero; }
        public static Texture GetGlobalTexture(string name) { object o; return s_Globals.TryGetValue(name, out o) ? o as Texture : null; }
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static bool IsKeywordEnabled(string keyword) { return false; }
        public static void WarmupAllShaders() { }
    }

    // Property storage shared by Material and MaterialPropertyBlock.
    internal sealed class EnginePropertySheet
    {
        internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> Vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, float[]> FloatArrays = new Dictionary<string, float[]>();
        internal readonly Dictionary<string, Vector4[]> VectorArrays = new Dictionary<string, Vector4[]>();
        internal readonly Dictionary<string, Matrix4x4> Matrices = new Dictionary<string, Matrix4x4>();

        internal bool IsEmpty
        {
            get { return Floats.Count + Ints.Count + Colors.Count + Vectors.Count + Textures.Count + FloatArrays.Count + VectorArrays.Count + Matrices.Count == 0; }
        }
        internal void Clear()
        {
            Floats.Clear(); Ints.Clear(); Colors.Clear(); Vectors.Clear(); Textures.Clear(); FloatArrays.Clear(); VectorArrays.Clear(); Matrices.Clear();
        }
        internal void CopyFrom(EnginePropertySheet o)
        {
            Clear();
            foreach (KeyValuePair<string, float> kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, int> kv in o.Ints) Ints[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Color> kv in o.Colors) Colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Vector4> kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, Texture> kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, float[]> kv in o.FloatArrays) FloatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (KeyValuePair<string, Vector4[]> kv in o.VectorArrays) VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
            foreach (KeyValuePair<string, Matrix4x4> kv in o.Matrices) Matrices[kv.Key] = kv.Value;
        }
        internal bool Has(string n)
        {
            return Floats.ContainsKey(n) || Ints.ContainsKey(n) || Colors.ContainsKey(n) || Vectors.ContainsKey(n) || Textures.ContainsKey(n)
                || FloatArrays.ContainsKey(n) || VectorArrays.ContainsKey(n) || Matrices.ContainsKey(n);
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        internal readonly EnginePropertySheet u_props = new EnginePropertySheet();
        private readonly Dictionary<string, Vector2> m_TexScale = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_TexOffset = new Dictionary<string, Vector2>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader != null ? shader.name : "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException("source");
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount { get { return 1; } }
        public string[] shaderKeywords
        {
            get { return new List<string>(m_Keywords).ToArray(); }
            set { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); }
        }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public bool HasProperty(string name) { return (m_Shader != null && m_Shader.Has(name)) || u_props.Has(name); }
        public bool HasProperty(int nameID) { return HasProperty(Shader.IDToName(nameID)); }
        public bool HasFloat(string name) { return HasProperty(name); }
        public bool HasInt(string name) { return HasProperty(name); }
        public bool HasColor(string name) { return HasProperty(name); }
        public bool HasVector(string name) { return HasProperty(name); }
        public bool HasTexture(string name) { return HasProperty(name); }

        public void SetColor(string name, Color value) { u_props.Colors[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
        public Color GetColor(string name)
        {
            Color c;
            if (u_props.Colors.TryGetValue(name, out c)) return c;
            Vector4 v;
            if (u_props.Vectors.TryGetValue(name, out v)) return v;
            return name == "_Color" || name == "_FaceColor" ? Color.white : new Color(0f, 0f, 0f, 0f);
        }
        public Color GetColor(int nameID) { return GetColor(Shader.IDToName(nameID)); }
        public void SetFloat(string name, float value) { u_props.Floats[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToName(nameID), value); }
        public float GetFloat(string name)
        {
            float f;
            if (u_props.Floats.TryGetValue(name, out f)) return f;
            int i;
            if (u_props.Ints.TryGetValue(name, out i)) return i;
            return 0f;
        }
        public float GetFloat(int nameID) { return GetFloat(Shader.IDToName(nameID)); }
        public void SetInt(string name, int value) { u_props.Floats[name] = value; }
        public void SetInt(int nameID, int value) { SetInt(Shader.IDToName(nameID), value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return GetInt(Shader.IDToName(nameID)); }
        public void SetInteger(string name, int value) { u_props.Ints[name] = value; }
        public void SetInteger(int nameID, int value) { SetInteger(Shader.IDToName(nameID), value); }
        public int GetInteger(string name) { int i; return u_props.Ints.TryGetValue(name, out i) ? i : (int)GetFloat(name); }
        public int GetInteger(int nameID) { return GetInteger(Shader.IDToName(nameID)); }
        public void SetVector(string name, Vector4 value)
        {
            if (name != null && name.EndsWith("_ST") && !u_props.Vectors.ContainsKey(name) && HasProperty(name.Substring(0, name.Length - 3)))
            {
                string tex = name.Substring(0, name.Length - 3);
                m_TexScale[tex] = new Vector2(value.x, value.y);
                m_TexOffset[tex] = new Vector2(value.z, value.w);
                return;
            }
            u_props.Vectors[name] = value;
        }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IDToName(nameID), value); }
        public Vector4 GetVector(string name)
        {
            Vector4 v;
            if (u_props.Vectors.TryGetValue(name, out v)) return v;
            Color c;
            if (u_props.Colors.TryGetValue(name, out c)) return c;
            if (name != null && name.EndsWith("_ST"))
            {
                string tex = name.Substring(0, name.Length - 3);
                Vector2 s = GetTextureScale(tex), o = GetTextureOffset(tex);
                return new Vector4(s.x, s.y, o.x, o.y);
            }
            return Vector4.zero;
        }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.IDToName(nameID)); }
        public void SetTexture(string name, Texture value) { u_props.Textures[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IDToName(nameID), value); }
        public Texture GetTexture(string name) { Texture t; return u_props.Textures.TryGetValue(name, out t) ? t : null; }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.IDToName(nameID)); }
        public void SetTextureOffset(string name, Vector2 value) { m_TexOffset[name] = value; }
        public void SetTextureOffset(int nameID, Vector2 value) { SetTextureOffset(Shader.IDToName(nameID), value); }
        public Vector2 GetTextureOffset(string name) { Vector2 v; return m_TexOffset.TryGetValue(name, out v) ? v : Vector2.zero; }
        public Vector2 GetTextureOffset(int nameID) { return GetTextureOffset(Shader.IDToName(nameID)); }
        public void SetTextureScale(string name, Vector2 value) { m_TexScale[name] = value; }
        public void SetTextureScale(int nameID, Vector2 value) { SetTextureScale(Shader.IDToName(nameID), value); }
        public Vector2 GetTextureScale(string name) { Vector2 v; return m_TexScale.TryGetValue(name, out v) ? v : Vector2.one; }
        public Vector2 GetTextureScale(int nameID) { return GetTextureScale(Shader.IDToName(nameID)); }
        public void SetFloatArray(string name, float[] values) { u_props.FloatArrays[name] = (float[])values.Clone(); }
        public void SetVectorArray(string name, Vector4[] values) { u_props.VectorArrays[name] = (Vector4[])values.Clone(); }
        public void SetMatrix(string name, Matrix4x4 value) { u_props.Matrices[name] = value; }
        public Matrix4x4 GetMatrix(string name) { Matrix4x4 m; return u_props.Matrices.TryGetValue(name, out m) ? m : Matrix4x4.identity; }
        public string[] GetTexturePropertyNames()
        {
            List<string> names = new List<string>();
            if (m_Shader != null)
            {
                for (int i = 0; i < m_Shader.GetPropertyCount(); i++)
                {
                    if (m_Shader.GetPropertyType(i) == ShaderPropertyType.Texture) names.Add(m_Shader.GetPropertyName(i));
                }
            }
            foreach (string k in u_props.Textures.Keys) if (!names.Contains(k)) names.Add(k);
            return names.ToArray();
        }
        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
        public void SetOverrideTag(string tag, string val) { m_Tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) { return GetTag(tag, searchFallbacks, ""); }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) { string v; return m_Tags.TryGetValue(tag, out v) ? v : defaultValue; }
        public bool SetPass(int pass) { return true; }
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            u_props.CopyFrom(mat.u_props);
            m_TexScale.Clear();
            foreach (KeyValuePair<string, Vector2> kv in mat.m_TexScale) m_TexScale[kv.Key] = kv.Value;
            m_TexOffset.Clear();
            foreach (KeyValuePair<string, Vector2> kv in mat.m_TexOffset) m_TexOffset[kv.Key] = kv.Value;
            m_Keywords.Clear();
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_Tags.Clear();
            foreach (KeyValuePair<string, string> kv in mat.m_Tags) m_Tags[kv.Key] = kv.Value;
        }
        public void Lerp(Material start, Material end, float t)
        {
            foreach (KeyValuePair<string, Color> kv in start.u_props.Colors) SetColor(kv.Key, Color.Lerp(kv.Value, end.GetColor(kv.Key), t));
            foreach (KeyValuePair<string, float> kv in start.u_props.Floats) SetFloat(kv.Key, Mathf.Lerp(kv.Value, end.GetFloat(kv.Key), t));
        }
        internal override Object CloneObject()
        {
            Material m = new Material(this);
            return m;
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly EnginePropertySheet u_props = new EnginePropertySheet();
        public bool isEmpty { get { return u_props.IsEmpty; } }
        public void Clear() { u_props.Clear(); }
        public void SetFloat(string name, float value) { u_props.Floats[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToName(nameID), value); }
        public void SetInt(string name, int value) { u_props.Floats[name] = value; }
        public void SetInt(int nameID, int value) { SetInt(Shader.IDToName(nameID), value); }
        public void SetInteger(string name, int value) { u_props.Ints[name] = value; }
        public void SetColor(string name, Color value) { u_props.Colors[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
        public void SetVector(string name, Vector4 value) { u_props.Vectors[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IDToName(nameID), value); }
        public void SetTexture(string name, Texture value) { u_props.Textures[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IDToName(nameID), value); }
        public void SetMatrix(string name, Matrix4x4 value) { u_props.Matrices[name] = value; }
        public void SetFloatArray(string name, float[] values) { u_props.FloatArrays[name] = (float[])values.Clone(); }
        public void SetVectorArray(string name, Vector4[] values) { u_props.VectorArrays[name] = (Vector4[])values.Clone(); }
        public float GetFloat(string name) { float f; return u_props.Floats.TryGetValue(name, out f) ? f : 0f; }
        public float GetFloat(int nameID) { return GetFloat(Shader.IDToName(nameID)); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInteger(string name) { int i; return u_props.Ints.TryGetValue(name, out i) ? i : 0; }
        public Color GetColor(string name) { Color c; return u_props.Colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f); }
        public Color GetColor(int nameID) { return GetColor(Shader.IDToName(nameID)); }
        public Vector4 GetVector(string name) { Vector4 v; return u_props.Vectors.TryGetValue(name, out v) ? v : Vector4.zero; }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.IDToName(nameID)); }
        public Texture GetTexture(string name) { Texture t; return u_props.Textures.TryGetValue(name, out t) ? t : null; }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.IDToName(nameID)); }
        public Matrix4x4 GetMatrix(string name) { Matrix4x4 m; return u_props.Matrices.TryGetValue(name, out m) ? m : Matrix4x4.identity; }
        public bool HasProperty(string name) { return u_props.Has(name); }
        public bool HasFloat(string name) { return u_props.Floats.ContainsKey(name); }
        public bool HasColor(string name) { return u_props.Colors.ContainsKey(name); }
        public bool HasVector(string name) { return u_props.Vectors.ContainsKey(name); }
        public bool HasTexture(string name) { return u_props.Textures.ContainsKey(name); }
    }

    // ------------------------------------------------------------------------------------------
    // Renderers and friends
    // ------------------------------------------------------------------------------------------

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        internal Material[] u_materials = new Material[0];
        private bool[] m_Instanced = new bool[0];
        private readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public bool isVisible { get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; } }
        public bool isPartOfStaticBatch { get { return false; } }

        public Material sharedMaterial
        {
            get { return u_materials.Length > 0 ? u_materials[0] : null; }
            set
            {
                if (u_materials.Length == 0) { u_materials = new Material[1]; m_Instanced = new bool[1]; }
                u_materials[0] = value;
                m_Instanced[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])u_materials.Clone(); }
            set
            {
                u_materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_Instanced = new bool[u_materials.Length];
            }
        }
        // the engine hands out a renderer-own copy of a shared material the first time it is asked
        public Material material
        {
            get
            {
                if (u_materials.Length == 0) return null;
                InstanceAt(0);
                return u_materials[0];
            }
            set { sharedMaterial = value; if (m_Instanced.Length > 0) m_Instanced[0] = true; }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < u_materials.Length; i++) InstanceAt(i);
                return (Material[])u_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_Instanced.Length; i++) m_Instanced[i] = true;
            }
        }
        private void InstanceAt(int i)
        {
            if (m_Instanced.Length != u_materials.Length)
            {
                bool[] n = new bool[u_materials.Length];
                Array.Copy(m_Instanced, n, Math.Min(n.Length, m_Instanced.Length));
                m_Instanced = n;
            }
            if (m_Instanced[i] || u_materials[i] == null) return;
            Material copy = new Material(u_materials[i]);
            copy.name = u_materials[i].name + " (Instance)";
            u_materials[i] = copy;
            m_Instanced[i] = true;
        }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(u_materials); }
        public void SetMaterials(List<Material> materials) { this.materials = materials.ToArray(); }
        public void SetSharedMaterials(List<Material> materials) { sharedMaterials = materials.ToArray(); }

        public bool HasPropertyBlock() { return m_Blocks.Count > 0; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { GetPropertyBlock(properties, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock b;
            if (m_Blocks.TryGetValue(materialIndex, out b)) properties.u_props.CopyFrom(b.u_props);
            else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_Blocks.Remove(materialIndex); return; }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.u_props.CopyFrom(properties.u_props);
            m_Blocks[materialIndex] = copy;
        }

        internal virtual Bounds LocalBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.zero);
        }
        internal virtual bool BoundsInWorld() { return false; }
        public Bounds localBounds { get { return LocalBounds(); } set { } }
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds();
                if (BoundsInWorld() || transform == null) return lb;
                return EngineGeometry.TransformBounds(lb, transform.localToWorldMatrix);
            }
            set { }
        }
        public void ResetBounds() { }
        public void ResetLocalBounds() { }
    }

    internal static class EngineGeometry
    {
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public int subMeshStartIndex { get { return 0; } }
        public float scaleInLightmap { get; set; } = 1f;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        internal override Bounds LocalBounds() { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
        public float GetBlendShapeWeight(int index) { return 0f; }
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBounds() { return sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Instanced;
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_Instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Instanced)
                {
                    Mesh copy = (Mesh)Object.Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_Instanced = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public int positionCount
        {
            get { return m_Positions.Length; }
            set
            {
                Vector3[] n = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, n, Math.Min(n.Length, m_Positions.Length));
                m_Positions = n;
            }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new UnityException("LineRenderer.SetPosition index out of bounds!");
            m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) throw new UnityException("LineRenderer.GetPosition index out of bounds!");
            return m_Positions[index];
        }
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }
        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) return 0;
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; } = 0.5f;
        internal override bool BoundsInWorld() { return useWorldSpace; }
        internal override Bounds LocalBounds()
        {
            if (m_Positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Bounds b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (Vector3 p in m_Positions) b.Encapsulate(p);
            return b;
        }
        public void Simplify(float tolerance) { }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_Lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount { get { return m_Lods.Length; } }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() { return (LOD[])m_Lods.Clone(); }
        public void SetLODs(LOD[] lods) { m_Lods = lods != null ? (LOD[])lods.Clone() : new LOD[0]; }
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private bool m_Playing;
        public bool isPlaying { get { return m_Playing; } }
        public bool isStopped { get { return !m_Playing; } }
        public bool isPaused { get { return false; } }
        public bool isEmitting { get { return m_Playing; } }
        public int particleCount { get { return 0; } }
        public float time { get; set; }
        public void Play() { m_Playing = true; }
        public void Play(bool withChildren) { m_Playing = true; }
        public void Stop() { m_Playing = false; }
        public void Stop(bool withChildren) { m_Playing = false; }
        public void Pause() { }
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
        public bool IsAlive() { return m_Playing; }
        public bool IsAlive(bool withChildren) { return m_Playing; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public float damping { get; set; }
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float bounceIntensity { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) m_Keys.AddRange(keys); Sort(); }
        private void Sort() { m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public Keyframe[] keys { get { return m_Keys.ToArray(); } set { m_Keys = new List<Keyframe>(value ?? new Keyframe[0]); Sort(); } }
        public int length { get { return m_Keys.Count; } }
        public Keyframe this[int index] { get { return m_Keys[index]; } }
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }
        public int AddKey(Keyframe key) { m_Keys.Add(key); Sort(); return m_Keys.IndexOf(key); }
        public void RemoveKey(int index) { m_Keys.RemoveAt(index); }
        public int MoveKey(int index, Keyframe key) { m_Keys[index] = key; Sort(); return m_Keys.IndexOf(key); }
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return last.value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        private GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; } = GradientMode.Blend;
        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])m_Colors.Clone(); } set { m_Colors = value != null ? (GradientColorKey[])value.Clone() : new GradientColorKey[0]; } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])m_Alphas.Clone(); } set { m_Alphas = value != null ? (GradientAlphaKey[])value.Clone() : new GradientAlphaKey[0]; } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_Colors.Length > 0)
            {
                GradientColorKey[] k = m_Colors;
                Array.Sort(k, (a, b) => a.time.CompareTo(b.time));
                c = k[0].color;
                for (int i = 0; i < k.Length; i++)
                {
                    if (time <= k[i].time)
                    {
                        if (i == 0 || mode == GradientMode.Fixed) { c = k[i].color; break; }
                        float t = Mathf.InverseLerp(k[i - 1].time, k[i].time, time);
                        c = Color.Lerp(k[i - 1].color, k[i].color, t);
                        break;
                    }
                    c = k[i].color;
                }
            }
            float a = 1f;
            if (m_Alphas.Length > 0)
            {
                GradientAlphaKey[] k = m_Alphas;
                Array.Sort(k, (x, y) => x.time.CompareTo(y.time));
                a = k[0].alpha;
                for (int i = 0; i < k.Length; i++)
                {
                    if (time <= k[i].time)
                    {
                        if (i == 0 || mode == GradientMode.Fixed) { a = k[i].alpha; break; }
                        a = Mathf.Lerp(k[i - 1].alpha, k[i].alpha, Mathf.InverseLerp(k[i - 1].time, k[i].time, time));
                        break;
                    }
                    a = k[i].alpha;
                }
            }
            c.a = a;
            return c;
        }
    }

    // ------------------------------------------------------------------------------------------
    // Cameras, Graphics, GL: values kept, nothing drawn. A plain Blit copies (samples) the source.
    // ------------------------------------------------------------------------------------------

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public int targetDisplay { get; set; }
        public int renderedFrames { get; private set; }
        private float m_Aspect = -1f;
        private Matrix4x4? m_Projection;

        public int pixelWidth { get { return (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width)); } }
        public int pixelHeight { get { return (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height)); } }
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { m_Aspect = value; }
        }
        public void ResetAspect() { m_Aspect = -1f; }
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
            set { }
        }
        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { m_Projection = value; }
        }
        public void ResetProjectionMatrix() { m_Projection = null; }

        public static Camera main
        {
            get
            {
                foreach (Object o in EngineCore.FindObjects(typeof(Camera), false))
                {
                    Camera c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = new List<Camera>();
                foreach (Object o in EngineCore.FindObjects(typeof(Camera), false)) if (((Camera)o).enabled) list.Add((Camera)o);
                return list.ToArray();
            }
        }
        public static int allCamerasCount { get { return allCameras.Length; } }

        /// <summary>Renders nothing (there is no renderer); the target keeps its pixels.</summary>
        public void Render()
        {
            current = this;
            if (onPreCull != null) onPreCull(this);
            if (onPreRender != null) onPreRender(this);
            renderedFrames++;
            if (onPostRender != null) onPostRender(this);
            current = null;
        }
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            targetTexture = other.targetTexture; rect = other.rect;
            if (transform != null && other.transform != null)
            {
                transform.position = other.transform.position;
                transform.rotation = other.transform.rotation;
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) > 1E-12f ? clip.w : 1E-12f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.width > 0f ? (position.x - pr.x) / pr.width : 0f, pr.height > 0f ? (position.y - pr.y) / pr.height : 0f, position.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 view;
            if (orthographic)
            {
                view = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, -z);
            }
            else
            {
                float t = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                view = new Vector3(nx * z * t * aspect, ny * z * t, -z);
            }
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(orthographic ? near : transform.position, far - near);
        }
        public Ray ScreenPointToRay(Vector3 pos) { return ViewportPointToRay(ScreenToViewportPoint(pos)); }
    }

    public static class Graphics
    {
        private static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (dest == null || source == null) return;
            dest.EnsurePixels();
            if (source.u_pixels == null) return;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x;
                    dest.u_pixels[y * w + x] = source.Sample(u, v);
                }
            }
        }
        public static void Blit(Texture source, RenderTexture dest) { Copy(source, dest, Vector2.one, Vector2.zero); }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { Copy(source, dest, scale, offset); }
        // a material's shader cannot run here: the source is copied as a plain blit would
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest, mat, -1); }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { Copy(source, dest, Vector2.one, Vector2.zero); }
        public static void Blit(Texture source, Material mat) { Blit(source, mat, -1); }
        public static void Blit(Texture source, Material mat, int pass) { Copy(source, RenderTexture.active, Vector2.one, Vector2.zero); }
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null || src.u_pixels == null) return;
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("Graphics.CopyTexture called with mismatching sizes.");
            dst.u_pixels = (Color[])src.u_pixels.Clone();
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
    }

    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int TRIANGLE_STRIP = 5;
        public const int QUADS = 7;
        public const int LINES = 1;
        public const int LINE_STRIP = 2;

        private static readonly Stack<Matrix4x4> s_Stack = new Stack<Matrix4x4>();
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static bool wireframe { get; set; }
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { Clear(clearDepth, clearColor, backgroundColor, 1f); }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            RenderTexture rt = RenderTexture.active;
            if (!clearColor || rt == null) return;
            rt.EnsurePixels();
            for (int i = 0; i < rt.u_pixels.Length; i++) rt.u_pixels[i] = backgroundColor;
        }
        public static void ClearWithSkybox(bool clearDepth, Camera camera) { }
        public static void PushMatrix() { s_Stack.Push(modelview); }
        public static void PopMatrix() { if (s_Stack.Count > 0) modelview = s_Stack.Pop(); }
        public static void LoadIdentity() { modelview = Matrix4x4.identity; }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void MultMatrix(Matrix4x4 m) { modelview = modelview * m; }
        public static void Viewport(Rect pixelRect) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
    }

    // ------------------------------------------------------------------------------------------
    // UI-side engine types (UnityEngine.UIModule / TextRendering)
    // ------------------------------------------------------------------------------------------

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int targetDisplay { get; set; }
        public float normalizedSortingGridSize { get; set; } = 0.1f;
        public bool vertexColorAlwaysGammaSpace { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public int renderOrder { get { return sortingOrder; } }
        public int cachedSortingLayerValue { get { return 0; } }
        public bool isRootCanvas
        {
            get
            {
                Transform p = transform != null ? transform.parent : null;
                while (p != null)
                {
                    if (p.GetComponent<Canvas>() != null) return false;
                    p = p.parent;
                }
                return true;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform p = transform != null ? transform.parent : null; p != null; p = p.parent)
                {
                    Canvas c = p.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public Vector2 renderingDisplaySize { get { return new Vector2(Screen.width, Screen.height); } }
        public static void ForceUpdateCanvases() { RaiseWillRenderCanvases(); }
        internal static void RaiseWillRenderCanvases()
        {
            if (preWillRenderCanvases != null) preWillRenderCanvases();
            if (willRenderCanvases != null) willRenderCanvases();
        }
        public static Material GetDefaultCanvasMaterial() { return EngineUIDefaults.Material; }
        public static Material GetETC1SupportedCanvasMaterial() { return EngineUIDefaults.Material; }
    }

    internal static class EngineUIDefaults
    {
        private static Material s_Mat;
        internal static Material Material
        {
            get
            {
                if (s_Mat == null) { s_Mat = new Material(Shader.Find("UI/Default")); s_Mat.name = "Default UI Material"; }
                return s_Mat;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) { return blocksRaycasts; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private float m_Alpha = 1f;
        private readonly List<Material> m_Materials = new List<Material>();
        private Texture m_Texture;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved { get { return false; } }
        public bool hasPopInstruction { get; set; }
        public int absoluteDepth { get { return 0; } }
        public int materialCount { get { return m_Materials.Count; } set { while (m_Materials.Count < value) m_Materials.Add(null); while (m_Materials.Count > value) m_Materials.RemoveAt(m_Materials.Count - 1); } }
        public int popMaterialCount { get; set; }
        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() { return m_Color; }
        public void SetAlpha(float alpha) { m_Alpha = alpha; }
        public float GetAlpha() { return m_Alpha; }
        public float GetInheritedAlpha()
        {
            float a = m_Alpha;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) { a *= g.alpha; if (g.ignoreParentGroups) break; }
            }
            return a;
        }
        public void SetMaterial(Material material, int index) { materialCount = Math.Max(materialCount, index + 1); m_Materials[index] = material; }
        public void SetMaterial(Material material, Texture texture) { SetMaterial(material, 0); m_Texture = texture; }
        public Material GetMaterial() { return m_Materials.Count > 0 ? m_Materials[0] : null; }
        public Material GetMaterial(int index) { return index < m_Materials.Count ? m_Materials[index] : null; }
        public void SetTexture(Texture texture) { m_Texture = texture; }
        public void SetAlphaTexture(Texture texture) { }
        public void SetMesh(Mesh mesh) { }
        public void Clear() { }
        public void EnableRectClipping(Rect rect) { }
        public void DisableRectClipping() { }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 world;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) return false;
            Vector3 l = rect.InverseTransformPoint(world);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            if (cam == null)
            {
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local)) return false;
            return rect.rect.Contains(local);
        }
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) { return point; }
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) { return rectTransform.rect; }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) { return CalculateRelativeRectTransformBounds(trans, trans); }
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3[] corners = new Vector3[4];
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            bool first = true;
            Bounds b = new Bounds();
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
            }
            return b;
        }
        public static void FlipLayoutOnAxis(RectTransform rect, int axis, bool keepPositioning, bool recursive) { }
        public static void FlipLayoutAxes(RectTransform rect, bool keepPositioning, bool recursive) { }
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
        public int glyphWidth;
        public int glyphHeight;
        public int minX;
        public int maxX;
        public int minY;
        public int maxY;
    }

    public sealed class Font : Object
    {
        private readonly string[] m_FontNames;
        public Font() { m_FontNames = new string[0]; }
        public Font(string name) { this.name = name; m_FontNames = new[] { name }; }
        private Font(string[] names, int size)
        {
            m_FontNames = names ?? new string[0];
            name = m_FontNames.Length > 0 ? m_FontNames[0] : "";
            fontSize = size;
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(new[] { fontname }, size); }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font(fontnames, size); }
        public static string[] GetOSInstalledFontNames() { return new[] { "Arial", "Liberation Sans", "DejaVu Sans" }; }
        public static string[] GetPathsToOSFonts() { return new string[0]; }
        public static event Action<Font> textureRebuilt { add { } remove { } }
        public string[] fontNames { get { return (string[])m_FontNames.Clone(); } set { } }
        public int fontSize { get; private set; } = 16;
        public bool dynamic { get { return true; } }
        public int ascent { get { return (int)Math.Round(fontSize * 0.9f); } }
        public int lineHeight { get { return (int)Math.Round(fontSize * 1.15f); } }
        public Material material { get; set; }
        public bool HasCharacter(char c) { return c >= 32 || c == '\n' || c == '\t'; }
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) { return GetCharacterInfo(ch, out info, fontSize, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) { return GetCharacterInfo(ch, out info, size, FontStyle.Normal); }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = fontSize;
            info = new CharacterInfo();
            info.index = ch;
            info.size = size;
            info.style = style;
            info.advance = (int)Math.Round(size * (ch == ' ' ? 0.28f : 0.55f));
            info.glyphWidth = info.advance;
            info.glyphHeight = size;
            info.maxX = info.advance;
            info.maxY = (int)Math.Round(size * 0.75f);
            info.minY = -(int)Math.Round(size * 0.25f);
            return HasCharacter(ch);
        }
    }
}

namespace UnityEngine
{
    // ------------------------------------------------------------------------------------------
    // Physics: colliders keep their shapes; queries answer from the colliders that exist.
    // Nothing is simulated.
    // ------------------------------------------------------------------------------------------

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicMaterialCombine { Average, Minimum = 2, Multiply = 1, Maximum = 3 }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider { get { return m_Collider; } }
        public int colliderInstanceID { get { return m_Collider != null ? m_Collider.GetInstanceID() : 0; } }
        public Transform transform { get { return m_Collider != null ? m_Collider.transform : null; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get { return -1; } }
        public Vector2 textureCoord { get { return Vector2.zero; } }
        public Vector2 lightmapCoord { get { return Vector2.zero; } }
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public bool providesContacts { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }
        public bool hasModifiableContacts { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }

        // the local shape's box, for bounds and simple queries
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds bounds
        {
            get
            {
                if (transform == null) return LocalBox();
                return EngineGeometry.TransformBounds(LocalBox(), transform.localToWorldMatrix);
            }
        }
        internal virtual float DistanceTo(Vector3 p)
        {
            Bounds b = bounds;
            return (float)Math.Sqrt(b.SqrDistance(p));
        }
        internal virtual bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float d;
            Bounds b = bounds;
            if (!b.IntersectRay(ray, out d) || d > maxDistance) return false;
            hit.m_Collider = this;
            hit.m_Distance = d;
            hit.m_Point = ray.GetPoint(d);
            hit.m_Normal = BoxNormal(b.center, b.extents, hit.m_Point);
            return true;
        }
        internal static Vector3 BoxNormal(Vector3 center, Vector3 extents, Vector3 p)
        {
            Vector3 d = p - center;
            float bx = extents.x > 0f ? Math.Abs(d.x) / extents.x : 0f;
            float by = extents.y > 0f ? Math.Abs(d.y) / extents.y : 0f;
            float bz = extents.z > 0f ? Math.Abs(d.z) / extents.z : 0f;
            if (bx >= by && bx >= bz) return new Vector3(Math.Sign(d.x), 0f, 0f);
            if (by >= bz) return new Vector3(0f, Math.Sign(d.y), 0f);
            return new Vector3(0f, 0f, Math.Sign(d.z));
        }
        public Vector3 ClosestPoint(Vector3 position) { return ClosestPointOnBounds(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return RayHit(ray, maxDistance, out hitInfo); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() { return new Bounds(center, size); }
        internal override float DistanceTo(Vector3 p)
        {
            if (transform == null) return base.DistanceTo(p);
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 local = toWorld.inverse.MultiplyPoint3x4(p);
            Bounds b = LocalBox();
            Vector3 closest = b.ClosestPoint(local);
            return Vector3.Distance(toWorld.MultiplyPoint3x4(closest), p);
        }
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            if (transform == null) return base.RayHit(ray, maxDistance, out hit);
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Matrix4x4 toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Bounds b = LocalBox();
            float t;
            if (!new Bounds(b.center, b.size).IntersectRay(new Ray(o, d), out t)) return false;
            // t is measured along the normalised local direction
            Vector3 localHit = o + d.normalized * t;
            Vector3 worldHit = toWorld.MultiplyPoint3x4(localHit);
            float dist = Vector3.Distance(ray.origin, worldHit);
            if (dist > maxDistance) return false;
            hit.m_Collider = this;
            hit.m_Distance = dist;
            hit.m_Point = worldHit;
            hit.m_Normal = transform.rotation * BoxNormal(b.center, b.extents, localHit);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius()
        {
            Vector3 s = transform != null ? transform.lossyScale : Vector3.one;
            return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        private Vector3 WorldCenter() { return transform != null ? transform.TransformPoint(center) : center; }
        internal override Bounds LocalBox() { return new Bounds(center, Vector3.one * radius * 2f); }
        internal override float DistanceTo(Vector3 p) { return Math.Max(0f, Vector3.Distance(WorldCenter(), p) - WorldRadius()); }
        internal override bool RayHit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 c = WorldCenter();
            float r = WorldRadius();
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float cc = oc.sqrMagnitude - r * r;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = cc <= 0f ? 0f : -b + (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            hit.m_Collider = this;
            hit.m_Distance = t;
            hit.m_Point = ray.GetPoint(t);
            hit.m_Normal = (hit.m_Point - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox() { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
    }

    public class TerrainCollider : Collider { }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }
        internal override Bounds LocalBox() { return new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f)); }
        public void Move(Vector3 motion)
        {
            if (transform == null) return;
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }

    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get { return transform != null ? transform.position : Vector3.zero; }
            set { if (transform != null) transform.position = value; }
        }
        public Quaternion rotation
        {
            get { return transform != null ? transform.rotation : Quaternion.identity; }
            set { if (transform != null) transform.rotation = value; }
        }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get { return linearDamping; } set { linearDamping = value; } }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get { return angularDamping; } set { angularDamping = value; } }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform != null ? transform.TransformPoint(centerOfMass) : centerOfMass; } }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        private bool m_Sleeping;

        public void MovePosition(Vector3 position) { this.position = position; }
        public void MoveRotation(Quaternion rot) { rotation = rot; }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / Math.Max(mass, 1E-06f) * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / Math.Max(mass, 1E-06f); break;
                default: linearVelocity += force; break;
            }
            m_Sleeping = false;
        }
        public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z)); }
        public void AddRelativeForce(Vector3 force) { AddForce(rotation * force); }
        public void AddRelativeForce(Vector3 force, ForceMode mode) { AddForce(rotation * force, mode); }
        public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            angularVelocity += mode == ForceMode.Force ? torque / Math.Max(mass, 1E-06f) * Time.fixedDeltaTime : torque;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForce(force); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) { AddForce(force, mode); }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
        {
            Vector3 d = position - explosionPosition;
            if (d.magnitude > explosionRadius) return;
            AddForce(d.normalized * explosionForce, ForceMode.Impulse);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) { return GetPointVelocity(transform != null ? transform.TransformPoint(relativePoint) : relativePoint); }
        public void Sleep() { m_Sleeping = true; }
        public void WakeUp() { m_Sleeping = false; }
        public bool IsSleeping() { return m_Sleeping; }
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; }
    }

    public struct LayerMask
    {
        private int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        // the project's layer names
        private static readonly string[] s_Names = BuildNames();
        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "effect"; n[9] = "character"; n[10] = "piece"; n[11] = "terrain"; n[12] = "item"; n[13] = "ghost";
            n[14] = "character_trigger"; n[15] = "static_solid"; n[16] = "piece_nonsolid"; n[17] = "character_ghost";
            n[18] = "hitbox"; n[19] = "skybox"; n[20] = "Default_small"; n[21] = "WaterVolume"; n[22] = "weapon";
            n[23] = "blocker"; n[24] = "pathblocker"; n[25] = "viewblock"; n[26] = "character_net"; n[27] = "character_noenv";
            n[28] = "vehicle"; n[29] = "smoke";
            return n;
        }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : ""; }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_Names[i] != null && s_Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float bounceThreshold { get; set; } = 2f;
        public static int defaultSolverIterations { get; set; } = 6;
        private static readonly HashSet<long> s_IgnoredLayers = new HashSet<long>();

        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> list = new List<Collider>();
            foreach (Object o in EngineCore.FindObjects(typeof(Collider), false))
            {
                Collider c = (Collider)o;
                if (!c.enabled) continue;
                if (c.isTrigger && !triggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.DistanceTo(position) <= radius) r.Add(c);
            }
            return r.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) { return OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) { return OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius) { return OverlapSphere(position, radius).Length > 0; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask).Length > 0; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) { return OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) { return OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) { return OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds query = EngineGeometry.TransformBounds(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(query)) r.Add(c);
            }
            return r.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            Collider[] all = OverlapBox(center, halfExtents, orientation, mask);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask)
        {
            return OverlapBox(center, halfExtents, orientation, layermask).Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) { return RaycastAll(origin, direction, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) { return RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                RaycastHit h;
                if (c.RayHit(ray, maxDistance, out h)) hits.Add(h);
            }
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray) { return RaycastAll(ray.origin, ray.direction); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) { return RaycastAll(ray.origin, ray.direction, maxDistance); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask); }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (all.Length == 0) return false;
            hitInfo = all[0];
            foreach (RaycastHit h in all) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction) { RaycastHit h; return Raycast(origin, direction, out h, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { RaycastHit h; return Raycast(origin, direction, out h, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { RaycastHit h; return Raycast(origin, direction, out h, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { RaycastHit h; return Raycast(origin, direction, out h, maxDistance, layerMask, queryTriggerInteraction); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Raycast(origin, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static bool Raycast(Ray ray) { return Raycast(ray.origin, ray.direction); }
        public static bool Raycast(Ray ray, float maxDistance) { return Raycast(ray.origin, ray.direction, maxDistance); }
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray.origin, ray.direction, out hitInfo); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Linecast(Vector3 start, Vector3 end) { RaycastHit h; return Linecast(start, end, out h, DefaultRaycastLayers); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { RaycastHit h; return Linecast(start, end, out h, layerMask); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) { return Linecast(start, end, out hitInfo, DefaultRaycastLayers); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, QueryTriggerInteraction.UseGlobal);
        }
        // a sphere swept along a ray: the ray against shapes grown by the radius (bounds)
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            if (direction.sqrMagnitude < 1E-12f) return false;
            Ray ray = new Ray(origin, direction);
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                b.Expand(radius * 2f);
                float d;
                if (b.IntersectRay(ray, out d) && d <= maxDistance && (!found || d < hitInfo.distance))
                {
                    found = true;
                    hitInfo.m_Collider = c;
                    hitInfo.m_Distance = d;
                    hitInfo.m_Point = ray.GetPoint(d);
                    hitInfo.m_Normal = -ray.direction;
                }
            }
            return found;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask);
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                Bounds b = c.bounds;
                b.Expand(radius * 2f);
                float d;
                if (b.IntersectRay(ray, out d) && d <= maxDistance)
                {
                    RaycastHit h = new RaycastHit();
                    h.m_Collider = c;
                    h.m_Distance = d;
                    h.m_Point = ray.GetPoint(d);
                    h.m_Normal = -ray.direction;
                    hits.Add(h);
                }
            }
            return hits.ToArray();
        }
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            if (!a.Intersects(b)) return false;
            Vector3 d = a.center - b.center;
            direction = d.sqrMagnitude > 0f ? d.normalized : Vector3.up;
            distance = Math.Min(a.max.x, b.max.x) - Math.Max(a.min.x, b.min.x);
            return true;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }
        public static void IgnoreLayerCollision(int layer1, int layer2) { IgnoreLayerCollision(layer1, layer2, true); }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            long key = ((long)Math.Min(layer1, layer2) << 32) | (uint)Math.Max(layer1, layer2);
            if (ignore) s_IgnoredLayers.Add(key); else s_IgnoredLayers.Remove(key);
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return s_IgnoredLayers.Contains(((long)Math.Min(layer1, layer2) << 32) | (uint)Math.Max(layer1, layer2));
        }
        public static void SyncTransforms() { }
        public static void Simulate(float step) { }
    }

    // ------------------------------------------------------------------------------------------
    // Services
    // ------------------------------------------------------------------------------------------

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310,
        LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317,
        Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333,
        JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345,
        JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349
    }

    /// <summary>
    /// Keyboard and mouse state. The host presses keys (PressKey / SetKey); a key press shows as
    /// GetKeyDown during the next frame of EngineLoop.Step, GetKey while held, GetKeyUp the frame it
    /// is released.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, bool>> s_Queue = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly List<KeyCode> s_ReleaseNext = new List<KeyCode>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static string s_PendingString = "";

        /// <summary>Host: the key goes down in the next frame and comes up in the frame after.</summary>
        public static void PressKey(KeyCode key)
        {
            s_Queue.Add(new KeyValuePair<KeyCode, bool>(key, true));
            s_ReleaseNext.Add(key);
        }
        /// <summary>Host: holds the key down (true) or lets it go (false) from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool down) { s_Queue.Add(new KeyValuePair<KeyCode, bool>(key, down)); }
        /// <summary>Host: text typed during the next frame (Input.inputString).</summary>
        public static void TypeText(string text) { s_PendingString += text ?? ""; }
        /// <summary>Host: the mouse position in screen pixels.</summary>
        public static void SetMousePosition(Vector3 position) { mousePosition = position; }

        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            List<KeyValuePair<KeyCode, bool>> queue = new List<KeyValuePair<KeyCode, bool>>(s_Queue);
            s_Queue.Clear();
            // presses from the previous frame are released now
            foreach (KeyCode k in s_PendingRelease)
            {
                if (s_Held.Remove(k)) s_Up.Add(k);
            }
            s_PendingRelease.Clear();
            foreach (KeyValuePair<KeyCode, bool> e in queue)
            {
                if (e.Value)
                {
                    if (s_Held.Add(e.Key)) s_Down.Add(e.Key);
                }
                else if (s_Held.Remove(e.Key))
                {
                    s_Up.Add(e.Key);
                }
            }
            s_PendingRelease.AddRange(s_ReleaseNext);
            s_ReleaseNext.Clear();
            inputString = s_PendingString;
            s_PendingString = "";
        }
        private static readonly List<KeyCode> s_PendingRelease = new List<KeyCode>();

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(KeyFromName(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static bool GetButton(string buttonName) { return false; }
        public static bool GetButtonDown(string buttonName) { return false; }
        public static bool GetButtonUp(string buttonName) { return false; }
        public static float GetAxis(string axisName) { float v; return s_Axes.TryGetValue(axisName, out v) ? v : 0f; }
        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }
        public static void ResetInputAxes() { s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); s_Axes.Clear(); }
        public static bool anyKey { get { return s_Held.Count > 0; } }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool mousePresent { get { return true; } }
        public static int touchCount { get { return 0; } }
        public static bool touchSupported { get { return false; } }
        public static bool multiTouchEnabled { get; set; }
        public static bool simulateMouseWithTouches { get; set; }
        public static string compositionString { get { return ""; } }
        public static Vector2 compositionCursorPos { get; set; }
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string[] GetJoystickNames() { return new string[0]; }

        private static KeyCode KeyFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            string n = name.Trim().ToLowerInvariant();
            switch (n)
            {
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "enter": case "return": return KeyCode.Return;
                case "escape": return KeyCode.Escape;
                case "space": return KeyCode.Space;
                case "backspace": return KeyCode.Backspace;
                case "tab": return KeyCode.Tab;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
            }
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            KeyCode k;
            if (Enum.TryParse(n.Replace(" ", ""), true, out k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { s_Values[key] = value; }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { object o; return s_Values.TryGetValue(key, out o) && o is int ? (int)o : defaultValue; }
        public static void SetFloat(string key, float value) { s_Values[key] = value; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { object o; return s_Values.TryGetValue(key, out o) && o is float ? (float)o : defaultValue; }
        public static void SetString(string key, string value) { s_Values[key] = value ?? ""; }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue) { object o; return s_Values.TryGetValue(key, out o) && o is string ? (string)o : defaultValue; }
        public static bool HasKey(string key) { return s_Values.ContainsKey(key); }
        public static void DeleteKey(string key) { s_Values.Remove(key); }
        public static void DeleteAll() { s_Values.Clear(); }
        public static void Save() { }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, Switch = 32,
        GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, LinuxServer = 43, WindowsServer = 44, OSXServer = 45
    }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian = 18, Icelandic, Indonesian, Italian, Japanese,
        Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;

        public static bool isBatchMode { get; set; }
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isFocused { get; set; } = true;
        public static bool isMobilePlatform { get { return false; } }
        public static bool isConsolePlatform { get { return false; } }
        public static RuntimePlatform platform { get; set; } = DefaultPlatform();
        public static string version { get; set; } = "0.219.16";
        public static string unityVersion { get { return "2022.3.17f1"; } }
        public static string productName { get; set; } = "Valheim";
        public static string companyName { get; set; } = "IronGate";
        public static string identifier { get; set; } = "com.IronGate.Valheim";
        public static string buildGUID { get { return "00000000000000000000000000000000"; } }
        public static bool genuine { get { return true; } }
        public static bool genuineCheckAvailable { get { return false; } }
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim");
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
        public static string temporaryCachePath { get; set; } = Path.GetTempPath();
        public static string consoleLogPath { get { return ""; } }
        public static string absoluteURL { get { return ""; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        /// <summary>Set once Quit was called (the stand-in process keeps running).</summary>
        public static bool quitRequested { get; private set; }
        public static int quitExitCode { get; private set; }

        private static RuntimePlatform DefaultPlatform()
        {
            if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
            if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
            return RuntimePlatform.LinuxPlayer;
        }

        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            }
            quitRequested = true;
            quitExitCode = exitCode;
            System.Console.WriteLine("[Application] Quit(" + exitCode + ")");
            EngineLoop.CallOnAll("OnApplicationQuit");
            if (quitting != null) quitting();
        }
        public static void OpenURL(string url) { System.Console.WriteLine("[OpenURL] " + url); }
        public static bool CanStreamedLevelBeLoaded(string levelName) { return true; }
        public static bool CanStreamedLevelBeLoaded(int levelIndex) { return true; }
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
        public static StackTraceLogType GetStackTraceLogType(LogType logType) { return StackTraceLogType.ScriptOnly; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived != null) logMessageReceived(condition, stackTrace, type);
            if (logMessageReceivedThreaded != null) logMessageReceivedThreaded(condition, stackTrace, type);
        }
        internal static void RaiseFocus(bool focus) { if (focusChanged != null) focusChanged(focus); }
        internal static void RaiseLowMemory() { if (lowMemory != null) lowMemory(); }
    }

    public enum StackTraceLogType { None, ScriptOnly, Full }

    /// <summary>Unity's log: every line goes to standard output as "[Level  :Unity Log] text".</summary>
    public static class Debug
    {
        public static bool isDebugBuild { get { return false; } }
        public static bool developerConsoleVisible { get; set; }

        private static void Write(LogType type, object message)
        {
            string text = message != null ? message.ToString() : "Null";
            string level;
            switch (type)
            {
                case LogType.Warning: level = "Warning"; break;
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert: level = "Error  "; break;
                default: level = "Info   "; break;
            }
            System.Console.WriteLine("[" + level + ":Unity Log] " + text);
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogFormat(Object context, string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogWarningFormat(Object context, string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            System.Console.WriteLine("[Error  :Unity Log] " + exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void LogAssertion(object message) { Write(LogType.Assert, message); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    /// <summary>Assets by path: what the host registered with Add, plus the engine's built-ins.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> s_Assets = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Host: makes an asset loadable under a Resources path.</summary>
        public static void Add(string path, Object asset)
        {
            List<Object> list;
            if (!s_Assets.TryGetValue(path, out list)) s_Assets[path] = list = new List<Object>();
            list.Add(asset);
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type systemTypeInstance)
        {
            List<Object> list;
            if (path == null || !s_Assets.TryGetValue(path, out list)) return null;
            foreach (Object o in list) if (o != null && systemTypeInstance.IsInstanceOfType(o)) return o;
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> r = new List<T>();
            foreach (KeyValuePair<string, List<Object>> kv in s_Assets)
            {
                if (path != null && path.Length > 0 && !kv.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Object o in kv.Value) if (o is T && o != null) r.Add((T)o);
            }
            return r.ToArray();
        }
        public static Object[] LoadAll(string path) { return LoadAll<Object>(path); }
        public static ResourceRequest LoadAsync(string path) { return new ResourceRequest(Load(path)); }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return new ResourceRequest(Load<T>(path)); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return EngineCore.Cast<T>(EngineCore.FindObjectsOfTypeAll(typeof(T))); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return EngineCore.FindObjectsOfTypeAll(type); }
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        public static Object GetBuiltinResource(Type type, string path)
        {
            Object o;
            if (s_Builtin.TryGetValue(path, out o) && o != null) return o;
            if (type == typeof(Font) || path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
            {
                o = new Font(Path.GetFileNameWithoutExtension(path));
            }
            else if (type == typeof(Mesh))
            {
                PrimitiveType p;
                if (!Enum.TryParse(Path.GetFileNameWithoutExtension(path), true, out p)) return null;
                o = EnginePrimitives.MeshFor(p);
            }
            else if (type == typeof(Shader))
            {
                o = Shader.Find(Path.GetFileNameWithoutExtension(path));
            }
            else
            {
                return null;
            }
            s_Builtin[path] = o;
            return o;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
    }

    public class ResourceRequest : AsyncOperation
    {
        private readonly Object m_Asset;
        internal ResourceRequest(Object asset) { m_Asset = asset; }
        public Object asset { get { return m_Asset; } }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        private static int s_Width = 1920, s_Height = 1080;
        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static int sleepTimeout { get; set; }
        public static Rect safeArea { get { return new Rect(0f, 0f, s_Width, s_Height); } }
        public static Resolution currentResolution { get { return new Resolution { width = s_Width, height = s_Height, refreshRate = 60 }; } }
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = Math.Max(1, width);
            s_Height = Math.Max(1, height);
            fullScreen = fullscreen;
        }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { SetResolution(width, height, fullscreenMode != FullScreenMode.Windowed); fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) { SetResolution(width, height, fullscreen); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string deviceUniqueIdentifier { get; set; } = "stand-in-device";
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return "stand-in"; } }
        public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static int systemMemorySize { get { return 16384; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceVendor { get { return ""; } }
        public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        public static int graphicsShaderLevel { get { return 50; } }
        public static bool supportsComputeShaders { get { return false; } }
        public static bool supportsInstancing { get { return true; } }
        public static int maxTextureSize { get { return 16384; } }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int masterTextureLimit { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }
        public static int GetQualityLevel() { return 0; }
        public static void SetQualityLevel(int index) { }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }
}

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        private int m_Left, m_Right, m_Top, m_Bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }
        public int left { get { return m_Left; } set { m_Left = value; } }
        public int right { get { return m_Right; } set { m_Right = value; } }
        public int top { get { return m_Top; } set { m_Top = value; } }
        public int bottom { get { return m_Bottom; } set { m_Bottom = value; } }
        public int horizontal { get { return m_Left + m_Right; } }
        public int vertical { get { return m_Top + m_Bottom; } }
        public Rect Add(Rect rect) { return new Rect(rect.x - m_Left, rect.y - m_Top, rect.width + horizontal, rect.height + vertical); }
        public Rect Remove(Rect rect) { return new Rect(rect.x + m_Left, rect.y + m_Top, rect.width - horizontal, rect.height - vertical); }
        public override string ToString() { return "RectOffset (l:" + m_Left + " r:" + m_Right + " t:" + m_Top + " b:" + m_Bottom + ")"; }
    }
}
