// Stand-in of the Unity engine: the player loop. Engine is the host the Player and the tests drive; it holds the scene's objects, the registered scene builders and prefabs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Host of the engine stand-in.
    /// RunFrame: pending scene load; Start on behaviours that have not started; FixedUpdate; Update;
    /// coroutines; LateUpdate; due Destroy calls; then Time moves on 1/60 s.
    /// Awake and OnEnable run when a behaviour is added to (or its object becomes) active in the scene,
    /// except while a scene builder runs: then they run for the whole scene after the builder returns.
    /// Exceptions thrown by callbacks and coroutines are logged (Debug.LogException) and the frame goes on.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<int, Action> s_Scenes = new Dictionary<int, Action>();
        internal static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();
        static readonly List<KeyValuePair<Object, float>> s_Destroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, MethodInfo[]> s_Callbacks = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] s_CallbackNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        const int AwakeCb = 0, OnEnableCb = 1, StartCb = 2, FixedUpdateCb = 3, UpdateCb = 4, LateUpdateCb = 5, OnDisableCb = 6, OnDestroyCb = 7;
        static bool s_Loading;
        internal static bool s_InFrame;
        internal static int s_PendingScene = -1;

        public static void RunFrame()
        {
            s_InFrame = true;
            if (s_PendingScene >= 0)
                LoadSceneNow();
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                if (b.m_Enabled_Called && !b.m_Started)
                {
                    b.m_Started = true;
                    Invoke(b, StartCb);
                }
            }
            Tick(FixedUpdateCb);
            Tick(UpdateCb);
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                foreach (Coroutine c in b.m_Coroutines.ToArray())
                {
                    if (c.Ready && b.gameObject.activeInHierarchy)
                        c.Step();
                }
            }
            Tick(LateUpdateCb);
            foreach (KeyValuePair<Object, float> d in s_Destroys.ToArray())
            {
                if (d.Value <= Time.time)
                {
                    s_Destroys.Remove(d);
                    DestroyNow(d.Key);
                }
            }
            Time.s_Frames++;
            s_InFrame = false;
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
                RunFrame();
        }

        /// <summary>SceneManager.LoadScene(index) calls build at the start of the next RunFrame.</summary>
        public static void RegisterScene(int index, Action build) { s_Scenes[index] = build; }

        internal static bool HasScene(int index) { return s_Scenes.ContainsKey(index); }

        /// <summary>
        /// Makes prefab (and its children) a template that Resources.Load(resourcesPath) returns and
        /// Instantiate copies: kept out of the scene (not found, not updated, not destroyed by scene
        /// loads), never run. Build it inside a scene builder, or with its root inactive (SetActive(false)
        /// before adding children and components) so no Awake runs; registering turns the root active
        /// again, so copies come out active. Any name may serve as path for a prefab only a field refers to.
        /// </summary>
        public static void RegisterPrefab(string resourcesPath, GameObject prefab)
        {
            DeactivateTree(prefab);
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.m_Template = true;
                s_Objects.Remove(t.gameObject);
                s_Behaviours.RemoveAll(b => b.gameObject == t.gameObject);
            }
            prefab.m_ActiveSelf = true;
            s_Prefabs[resourcesPath] = prefab;
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy run), forgets scenes, prefabs, pending
        /// destroys, loaded resources and shader globals; Time back to 0.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.transform.parent == null)
                    DestroyNow(go);
            }
            s_Objects.Clear();
            s_Behaviours.Clear();
            s_Scenes.Clear();
            s_Prefabs.Clear();
            s_Destroys.Clear();
            Resources.s_Cache.Clear();
            Shader.s_Globals.Clear();
            s_PendingScene = -1;
            s_Loading = false;
            s_InFrame = false;
            Time.s_Frames = 0;
        }

        static void LoadSceneNow()
        {
            int index = s_PendingScene;
            s_PendingScene = -1;
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.transform.parent == null && !go.m_DontDestroy)
                    DestroyNow(go);
            }
            s_Loading = true;
            try
            {
                s_Scenes[index]();
            }
            finally
            {
                s_Loading = false;
            }
            foreach (GameObject go in s_Objects.ToArray())
                ActivateSelf(go);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_Destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        /// <summary>A GameObject: OnDisable, then OnDestroy (on behaviours that had Awake) for it and its
        /// children; it leaves its parent. A component: the same for it alone. Anything else is marked destroyed.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj))
                return;
            GameObject go = obj as GameObject;
            Component comp = obj as Component;
            if (comp is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (go != null)
            {
                if (go.activeInHierarchy)
                    DeactivateTree(go);
                DestroyTree(go);
                go.transform.SetParentRaw(null);
            }
            else if (comp is MonoBehaviour)
            {
                MonoBehaviour b = (MonoBehaviour)comp;
                if (b.m_Enabled_Called)
                    Disable(b);
                DestroyBehaviour(b);
                comp.gameObject.m_Components.Remove(comp);
            }
            else if (comp != null)
            {
                comp.gameObject.m_Components.Remove(comp);
            }
            obj.m_Destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour)
                    DestroyBehaviour((MonoBehaviour)c);
                c.m_Destroyed = true;
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                DestroyTree(child.gameObject);
            go.m_Destroyed = true;
            s_Objects.Remove(go);
        }

        static void DestroyBehaviour(MonoBehaviour b)
        {
            b.StopAllCoroutines();
            if (b.m_Awoken && !b.m_Destroyed)
                Invoke(b, OnDestroyCb);
            b.m_Destroyed = true;
            s_Behaviours.Remove(b);
        }

        /// <summary>Awake (once) then OnEnable (if enabled) for each behaviour of go, when go is active in the scene.</summary>
        internal static void ActivateSelf(GameObject go)
        {
            if (s_Loading)
                return;
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null || b.m_Destroyed || !go.activeInHierarchy)
                    continue;
                if (!b.m_Awoken)
                {
                    b.m_Awoken = true;
                    Invoke(b, AwakeCb);
                }
                if (b.enabled && !b.m_Enabled_Called && !b.m_Destroyed && go.activeInHierarchy)
                {
                    b.m_Enabled_Called = true;
                    Invoke(b, OnEnableCb);
                }
            }
        }

        internal static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy)
                return;
            ActivateSelf(go);
            foreach (Transform child in go.transform.m_Children.ToArray())
                ActivateTree(child.gameObject);
        }

        internal static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && b.m_Enabled_Called)
                    Disable(b);
                if (b != null)
                    b.StopAllCoroutines();
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                DeactivateTree(child.gameObject);
        }

        internal static void Disable(MonoBehaviour b)
        {
            b.m_Enabled_Called = false;
            Invoke(b, OnDisableCb);
        }

        static void Tick(int callback)
        {
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                if (b.m_Started && b.m_Enabled_Called)
                    Invoke(b, callback);
            }
        }

        static void Invoke(MonoBehaviour b, int callback)
        {
            MethodInfo[] methods;
            Type type = b.GetType();
            if (!s_Callbacks.TryGetValue(type, out methods))
            {
                methods = new MethodInfo[s_CallbackNames.Length];
                for (int i = 0; i < methods.Length; i++)
                {
                    for (Type t = type; methods[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        methods[i] = t.GetMethod(s_CallbackNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_Callbacks[type] = methods;
            }
            if (methods[callback] != null)
                Call(b, methods[callback], null);
        }

        /// <summary>Calls a script method the way the engine does: an exception is logged, a returned
        /// IEnumerator (a coroutine Start) is started.</summary>
        internal static void Call(Component target, MethodInfo method, object[] args)
        {
            try
            {
                System.Collections.IEnumerator routine = method.Invoke(target, args) as System.Collections.IEnumerator;
                if (routine != null)
                    ((MonoBehaviour)target).StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
