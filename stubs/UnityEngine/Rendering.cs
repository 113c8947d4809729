// Stand-in of the Unity engine: Camera and Screen (720 x 1280) maths, Physics.Raycast against collider bounds, Material/Shader property stores, Mesh, Renderer, Sprite/Texture (blank), ParticleSystem flags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get { return 720; } }
        public static int height { get { return 1280; } }
    }

    /// <summary>An orthographic camera looking along its transform's forward (+z). Screen points are
    /// pixels from the bottom-left of the 720 x 1280 screen, z the distance in front of the camera.</summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;

        /// <summary>Width over height: the screen's (0.5625).</summary>
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float h = orthographicSize;
            Vector3 local = new Vector3((p.x / Screen.width * 2 - 1) * h * aspect, (p.y / Screen.height * 2 - 1) * h, p.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 p)
        {
            return new Ray(ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), transform.forward);
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The nearest enabled collider of an active object (not on layer 2, Ignore Raycast)
        /// whose world bounds the ray enters.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit();
            float nearest = float.PositiveInfinity;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                float d;
                if (c.enabled && c.gameObject.layer != 2 && c.bounds.IntersectRay(ray, out d) && d < nearest)
                {
                    nearest = d;
                    hitInfo.collider = c;
                }
            }
            return hitInfo.collider != null;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        /// <summary>World axis-aligned bounds.</summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The world box around the eight transformed corners of the local box.</summary>
        public override Bounds bounds
        {
            get
            {
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
                }
                return b;
            }
        }
    }

    public class Texture : Object
    {
    }

    /// <summary>A blank texture (the art is blank).</summary>
    public sealed class Texture2D : Texture
    {
    }

    /// <summary>A blank sprite (the art is blank).</summary>
    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        /// <summary>The same id for the same name, a new one for a new name.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_Ids.TryGetValue(name, out id))
                s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) { s_Globals[nameID] = value; }

        public static float GetGlobalFloat(int nameID)
        {
            object v;
            return s_Globals.TryGetValue(nameID, out v) ? (float)v : 0f;
        }
    }

    /// <summary>A store of named shader properties; one never set reads as 0, clear, zero or null.</summary>
    public sealed class Material : Object
    {
        Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<int, object>(source.m_Values);
        }

        public Shader shader { get; set; }

        internal override Object CloneAsset() { return new Material(this); }

        T Get<T>(int id)
        {
            object v;
            return m_Values.TryGetValue(id, out v) && v is T ? (T)v : default(T);
        }

        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public float GetFloat(int nameID) { return Get<float>(nameID); }
        public void SetColor(int nameID, Color value) { m_Values[nameID] = value; }
        public Color GetColor(int nameID) { return Get<Color>(nameID); }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public Vector4 GetVector(int nameID) { return Get<Vector4>(nameID); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
    }

    public class Renderer : Component
    {
        [SerializeField] Material m_Material;
        bool m_Instanced;

        /// <summary>This renderer's own copy of the material it shares (e.g. with the object it was copied
        /// from), made on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (!m_Instanced && m_Material != null)
                {
                    m_Material = new Material(m_Material);
                    m_Material.name += " (Instance)";
                }
                m_Instanced = true;
                return m_Material;
            }
            set
            {
                m_Material = value;
                m_Instanced = true;
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];

        /// <summary>The local box around the vertices.</summary>
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0)
                    return new Bounds();
                Bounds b = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 v in vertices)
                    b.Encapsulate(v);
                return b;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh;
    }

    /// <summary>Only its flags: no particles are simulated, so Clear has none to remove.</summary>
    public sealed class ParticleSystem : Component
    {
        public uint randomSeed;
        public bool isPlaying { get; private set; }

        public void Stop() { isPlaying = false; }
        public void Clear() { }
    }
}
