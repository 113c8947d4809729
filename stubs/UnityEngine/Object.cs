// Stand-in of the Unity engine: UnityEngine.Object (identity, "== null" after Destroy, Instantiate as a deep copy, DontDestroyOnLoad, FindObject(s)OfType).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        int m_Id = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        internal static bool IsDead(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        public static implicit operator bool(Object o) { return !IsDead(o); }

        /// <summary>
        /// Two different destroyed objects compare equal here, since both count as dead. Unity,
        /// once neither reference is null, compares their instance ids and finds them unequal.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a), bDead = IsDead(b);
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
                return false;
            return this == (Object)other;
        }

        public override int GetHashCode() { return m_Id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroyed at the end of the frame (after LateUpdate), or t seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsDead(obj))
                Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }

        /// <summary>Only a root GameObject (or a component on one) survives SceneManager.LoadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Component c = target as Component;
            GameObject go = c != null ? c.gameObject : target as GameObject;
            if (IsDead(go))
                return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_DontDestroy = true;
        }

        /// <summary>Live objects of active GameObjects in the scene (prefab templates excluded).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.s_Objects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T)
                    found.Add((T)(Object)go);
                foreach (Component c in go.m_Components)
                {
                    if (c is T && !c.m_Destroyed && (!(c is Behaviour) || ((Behaviour)c).enabled))
                        found.Add((T)(Object)c);
                }
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateCore(original, null, false, true, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        /// <summary>A copy of an asset (Material, Sprite...): same fields, new identity.</summary>
        internal virtual Object CloneAsset()
        {
            // The memberwise copy shares every reference field with the original. A copied Mesh
            // here therefore shares its vertex, triangle and uv arrays with its source, unlike
            // Unity, which gives an instantiated mesh its own data.
            Object copy = (Object)MemberwiseClone();
            copy.m_Id = ++s_NextId;
            return copy;
        }

        /// <summary>
        /// Copies the whole GameObject tree of original (or of the GameObject a component is on): every
        /// GameObject, every component with its serialized fields (public or [SerializeField], not
        /// [NonSerialized]). References to objects inside the copied tree are remapped to their copies;
        /// lists, arrays and [Serializable] classes are copied; other references are shared. The copy is
        /// named "name(Clone)". Awake/OnEnable run on it after the whole copy is made, when it is active.
        /// Without a parent it keeps the original's world pose (or the given one).
        /// </summary>
        static Object InstantiateCore(Object original, Transform parent, bool pose, bool worldStays, Vector3 position, Quaternion rotation)
        {
            if (IsDead(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            Component comp = original as Component;
            GameObject source = comp != null ? comp.gameObject : original as GameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null)
                t.SetParentRaw(parent);
            if (pose)
            {
                t.position = position;
                t.rotation = rotation;
            }
            else if (parent == null || worldStays)
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }
            Engine.ActivateTree(copy);
            return comp != null ? map[comp] : copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject dst = new GameObject(src.name);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            map[src] = dst;
            if (src.transform is RectTransform)
                dst.ReplaceTransform(new RectTransform());
            map[src.transform] = dst.transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                    continue;
                map[c] = dst.AddComponentRaw(c.GetType());
            }
            foreach (Transform child in src.transform.m_Children)
                CopyTree(child.gameObject, map).transform.SetParentRaw(dst.transform);
            return dst;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(f))
                        f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            return !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            Object obj = value as Object;
            if (!ReferenceEquals(obj, null))
            {
                Object mapped;
                return map.TryGetValue(obj, out mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (value is Array)
            {
                Array src = (Array)value;
                Array dst = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++)
                    dst.SetValue(CopyValue(src.GetValue(i), map), i);
                return dst;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList dst = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                    dst.Add(CopyValue(item, map));
                return dst;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type))
            {
                object dst = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, dst, map);
                return dst;
            }
            // Any other reference is shared with the copy here. Unity does not serialize such a
            // field, so its clone keeps the value set by the field initializer or constructor.
            return value;
        }
    }
}
