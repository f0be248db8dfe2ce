/*
 * Stand-in for the Unity engine's value types and clocks (UnityEngine): vectors, rotations,
 * colours, rectangles, Mathf, Time and a seedable Random.
 */
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.x / b.x, a.y / b.y);
        public static implicit operator Vector3(Vector2 value) => new(value.x, value.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    /// <summary>
    /// This stub has no w component, so identity is all zeros and Euler keeps the raw angles;
    /// Unity's identity has a w of 1, and its Euler builds a real rotation.
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new() { x = x, y = y, z = z };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public Vector2 size => new(width, height);
        public Vector2 position => new(x, y);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));
        public static Color operator *(Color color, float scale) => new(color.r * scale, color.g * scale, color.b * scale, color.a * scale);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static void RGBToHSV(Color color, out float h, out float s, out float v)
        {
            float max = color.maxColorComponent, min = Math.Min(color.r, Math.Min(color.g, color.b)), delta = max - min;
            v = max;
            s = max > 0f ? delta / max : 0f;
            if (delta <= 0f) { h = 0f; return; }
            h = max == color.r ? (color.g - color.b) / delta : max == color.g ? 2f + (color.b - color.r) / delta : 4f + (color.r - color.g) / delta;
            h /= 6f;
            if (h < 0f) h += 1f;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (h - (float)Math.Floor(h)) * 6f, f = sector - (float)Math.Floor(sector);
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            return ((int)Math.Floor(sector) % 6) switch
            {
                0 => new Color(v, t, p), 1 => new Color(q, v, p), 2 => new Color(p, v, t),
                3 => new Color(p, q, v), 4 => new Color(t, p, v), _ => new Color(v, p, q)
            };
        }

        public static implicit operator Color(Color32 value) => new(value.r / 255f, value.g / 255f, value.b / 255f, value.a / 255f);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte Channel(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);
        public static implicit operator Color32(Color value) => new(Channel(value.r), Channel(value.g), Channel(value.b), Channel(value.a));
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float value) => (float)Math.Sin(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        /// <summary>
        /// time, unscaledTime and fixedTime are the same value here and move only through Advance;
        /// in Unity they differ under time scaling and the fixed step.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float fixedTime => time;
        private static readonly DateTime Started = System.Diagnostics.Process.GetCurrentProcess().StartTime;
        /// <summary>Real (wall-clock) seconds since the process started, untouched by frames and time scaling.</summary>
        public static float realtimeSinceStartup => (float)(DateTime.Now - Started).TotalSeconds;
        public static float deltaTime { get; private set; } = 0.02f;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
        }
    }

    public static class Random
    {
        private static System.Random _source = new();
        public static void InitState(int seed) => _source = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)_source.NextDouble();
    }
}
