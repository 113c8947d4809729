// Stand-in of the Unity engine: UnityEngine.Events (UnityEvent with runtime listeners, UnityAction).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>Listeners added at run time, called in the order added. They are not serialized, so
    /// Instantiate does not copy them. Persistent listeners (what a scene or prefab file holds: a
    /// target and a method name) are serialized: a copy calls the target's copy. They run first.</summary>
    [Serializable]
    public class UnityEvent
    {
        [Serializable]
        class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        [NonSerialized] readonly List<UnityAction> m_Calls = new List<UnityAction>();
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public void AddListener(UnityAction call) { m_Calls.Add(call); }

        public void AddPersistentListener(Object target, string methodName)
        {
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });
        }

        public void Invoke()
        {
            foreach (PersistentCall p in m_PersistentCalls.ToArray())
                p.target.GetType().GetMethod(p.methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(p.target, null);
            foreach (UnityAction call in m_Calls.ToArray())
                call();
        }
    }
}
