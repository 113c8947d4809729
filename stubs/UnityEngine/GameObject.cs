// Stand-in of the Unity engine: GameObject (components, activation, Find, SendMessage).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroy;
        internal bool m_Template;
        Transform m_Transform;

        /// <summary>
        /// In Unity, layer is a property that only accepts 0 to 31 and logs an error for other
        /// values. This stub's plain field stores any int unchecked.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.s_Objects.Add(this);
            foreach (Type t in components)
                AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_ActiveSelf; } }

        /// <summary>False for prefab templates: they are kept out of the scene and never run.</summary>
        public bool activeInHierarchy { get { return ActiveInTree && !m_Template && !m_Destroyed; } }

        /// <summary>This object and all above it are active (templates included).</summary>
        internal bool ActiveInTree
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_ActiveSelf)
                        return false;
                }
                return true;
            }
        }

        /// <summary>Activating runs Awake (once) and OnEnable on the behaviours that become active;
        /// deactivating runs OnDisable and stops their coroutines.</summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was && !activeInHierarchy)
                Engine.DeactivateTree(this);
            else if (!was && activeInHierarchy)
                Engine.ActivateTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!req.m_Type0.IsAbstract && GetComponent(req.m_Type0) == null)
                    AddComponent(req.m_Type0);
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogError("Can't add component '" + type.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            Component c = AddComponentRaw(type);
            Engine.ActivateSelf(this);
            return c;
        }

        /// <summary>Adds without running Awake/OnEnable (Instantiate copies first, then activates).
        /// A RectTransform replaces the Transform.</summary>
        internal Component AddComponentRaw(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(m_Transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour)
                Engine.s_Behaviours.Add((MonoBehaviour)c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform child in t.m_Children)
                child.m_Parent = t;
            m_Components[0] = t;
            m_Transform = t;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T)
                    list.Add((T)(object)c);
            }
            return list.ToArray();
        }

        /// <summary>This object first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.ActiveInTree)
                return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.m_Transform.m_Children)
                Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>The first active scene object with that name.</summary>
        public static GameObject Find(string name)
        {
            // Unity's Find treats a name containing '/' as a path through the hierarchy. This stub
            // compares the whole string with each object's name only.
            foreach (GameObject go in Engine.s_Objects)
            {
                if (go.name == name && go.activeInHierarchy)
                    return go;
            }
            return null;
        }

        /// <summary>Calls methodName (any visibility, also inherited) on every MonoBehaviour here that has
        /// it with no parameter or with one that takes value.</summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // Unity sends no message to an inactive object. This stub never checks activeSelf or
            // activeInHierarchy, so an inactive object's behaviours still receive the call.
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.m_Destroyed)
                    continue;
                for (Type t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = FindReceiver(t, methodName, value);
                    if (m == null)
                        continue;
                    received = true;
                    Engine.Call(c, m, m.GetParameters().Length == 0 ? null : new[] { value });
                    break;
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        static MethodInfo FindReceiver(Type t, string methodName, object value)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != methodName)
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0 || (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))))
                    return m;
            }
            return null;
        }
    }
}
