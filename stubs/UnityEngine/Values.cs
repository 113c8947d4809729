// Stand-in of the Unity engine: Color, Rect, Bounds, Ray, Mathf, Random (seedable), Time (1/60 s a frame) and Debug (console).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1, 1, 1, 1); } }

        /// <summary>
        /// Any index other than 0, 1 or 2 reads or writes a here, where Unity throws
        /// IndexOutOfRangeException.
        /// </summary>
        public float this[int i]
        {
            get { return i == 0 ? r : i == 1 ? g : i == 2 ? b : a; }
            set { if (i == 0) r = value; else if (i == 1) g = value; else if (i == 2) b = value; else a = value; }
        }

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        /// <summary>
        /// This stub compares the four floats exactly, while Unity compares colours as Vector4
        /// within a small tolerance, so two colours that differ by rounding are unequal here.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 size { get { return new Vector2(width, height); } }
        public Vector2 center { get { return new Vector2(x + width / 2, y + height / 2); } }
        public Vector2 min { get { return new Vector2(xMin, yMin); } }
        /// <summary>
        /// For a negative width or height these give the smaller or larger edge, while Unity's xMin
        /// and yMin return x and y as set and yMax returns y + height.
        /// </summary>
        public float xMin { get { return Math.Min(x, x + width); } }
        public float yMin { get { return Math.Min(y, y + height); } }
        public float yMax { get { return Math.Max(y, y + height); } }
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center { get { return m_Center; } }
        public Vector3 size { get { return m_Extents * 2; } }
        public Vector3 min { get { return m_Center - m_Extents; } }
        public Vector3 max { get { return m_Center + m_Extents; } }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }

        /// <summary>Slab test: true and the distance along the ray when the ray enters or starts inside the box.</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            Vector3 lo = min, hi = max;
            distance = 0;
            for (int i = 0; i < 3; i++)
            {
                double o = ray.origin[i], d = ray.direction[i];
                if (Math.Abs(d) < 1e-9)
                {
                    if (o < lo[i] || o > hi[i])
                        return false;
                    continue;
                }
                double t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (far < Math.Max(near, 0))
                return false;
            distance = (float)Math.Max(near, 0);
            return true;
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int i) { return Math.Abs(i); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0, 1); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Repeat(float t, float length) { return Clamp(t - Floor(t / length) * length, 0, length); }
    }

    /// <summary>System.Random behind Unity's calls.</summary>
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        /// <summary>min inclusive, max exclusive; min when max is not above min.</summary>
        public static int Range(int min, int max) { return max <= min ? min : min + s_Random.Next(max - min); }
    }

    /// <summary>Game time: every Engine.RunFrame is 1/60 s; time is that times the frames run before this one.</summary>
    public static class Time
    {
        internal static int s_Frames;

        /// <summary>
        /// Fixed at 1/60 s whatever the real elapsed time, unlike Unity, which measures the time
        /// the last frame took.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }
        public static float time { get { return s_Frames / 60f; } }
        public static int frameCount { get { return s_Frames; } }
    }

    /// <summary>Writes to the console: logs to standard output, warnings and errors to standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }
}
