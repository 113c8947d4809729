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
        [SerializeField] float m_Aspect = -1;

        /// <summary>Width over height: the screen's (0.5625) unless set.</summary>
        public float aspect { get { return m_Aspect > 0 ? m_Aspect : (float)Screen.width / Screen.height; } set { m_Aspect = value; } }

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
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest enabled collider of an active object (not on layer 2, Ignore Raycast) whose world
        /// bounds the ray enters within maxDistance.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = new RaycastHit();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                float d;
                if (c.enabled && c.gameObject.layer != 2 && c.bounds.IntersectRay(ray, out d) && d <= maxDistance
                    && (hitInfo.collider == null || d < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) };
                }
            }
            return hitInfo.collider != null;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        /// <summary>World axis-aligned bounds.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        /// <summary>World bounds of a local box: the box around its eight transformed corners.</summary>
        internal Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
            }
            return b;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds { get { return WorldBounds(center, size); } }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    /// <summary>A blank texture: only its size.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>A blank sprite over a texture.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        internal Sprite(Texture2D texture) { this.texture = texture; }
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
        public static void SetGlobalFloat(string name, float value) { s_Globals[PropertyToID(name)] = value; }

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
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return Get<float>(nameID); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public void SetColor(int nameID, Color value) { m_Values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(int nameID) { return Get<Color>(nameID); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public Vector4 GetVector(int nameID) { return Get<Vector4>(nameID); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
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

    public sealed class MeshRenderer : Renderer
    {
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

        public void Play() { isPlaying = gameObject.activeInHierarchy; }
        public void Stop() { isPlaying = false; }
        public void Clear() { }
    }
}
