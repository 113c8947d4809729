// Stand-in of the Unity engine: Component, Behaviour, MonoBehaviour (life cycle driven by Engine.RunFrame, coroutines, SendMessage).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            m_GameObject.SendMessage(methodName, value, options);
        }

        public void SendMessage(string methodName, SendMessageOptions options) { m_GameObject.SendMessage(methodName, null, options); }
    }

    public class Behaviour : Component
    {
        [SerializeField]
        bool m_Enabled = true;

        /// <summary>On a MonoBehaviour of an active object, enabling runs OnEnable and disabling OnDisable.</summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb == null)
                    return;
                if (value)
                    Engine.ActivateSelf(m_GameObject);
                else if (mb.m_Enabled_Called)
                    Engine.Disable(mb);
            }
        }

        public bool isActiveAndEnabled { get { return m_Enabled && m_GameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Enabled_Called;
        internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>Runs the routine now up to its first yield. Not on an inactive object (logs an error, returns null).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            c.Step();
            return c;
        }


        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
                c.Stop();
        }

    }

    public class YieldInstruction
    {
    }

    /// <summary>
    /// A running coroutine. What it yields decides when it goes on: a Coroutine - when that one ends;
    /// an IEnumerator (so a CustomYieldInstruction) - run as a nested coroutine started at once;
    /// an AsyncOperation - the
    /// first later frame in which isDone; null or anything else - the next frame (the coming one when
    /// yielded between frames). Resuming happens in
    /// Engine.RunFrame after Update.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        Coroutine m_Parent;
        int m_ReadyFrame;
        AsyncOperation m_Operation;
        bool m_WaitingChild;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        internal bool Ready
        {
            get
            {
                return !m_Done && !m_WaitingChild && Time.frameCount >= m_ReadyFrame
                    && (m_Operation == null || m_Operation.isDone);
            }
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        internal void Step()
        {
            while (!m_Done)
            {
                m_Operation = null;
                m_ReadyFrame = Engine.s_InFrame ? Time.frameCount + 1 : Time.frameCount;
                bool more;
                try
                {
                    more = m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (m_Done)
                    return;
                if (!more)
                {
                    Stop();
                    if (m_Parent != null && !m_Parent.m_Done)
                    {
                        m_Parent.m_WaitingChild = false;
                        m_Parent.Step();
                    }
                    return;
                }
                object y = m_Routine.Current;
                Coroutine child = y as Coroutine;
                if (child == null && y is IEnumerator)
                {
                    child = new Coroutine(m_Owner, (IEnumerator)y);
                    m_Owner.m_Coroutines.Add(child);
                    child.m_Parent = this;
                    m_WaitingChild = true;
                    child.Step();
                    return;
                }
                if (child != null)
                {
                    if (child.m_Done)
                        continue;
                    child.m_Parent = this;
                    m_WaitingChild = true;
                    return;
                }
                m_Operation = y as AsyncOperation;
                return;
            }
        }
    }

    /// <summary>Base of waits that a coroutine polls every frame until keepWaiting is false.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    /// <summary>
    /// Base of asynchronous operations (asset-bundle loads, web requests). The stand-in's operations
    /// finish synchronously, so one is done (isDone true, progress 1) from its construction; a derived
    /// class that works over several frames sets isDone false until its work ends. A coroutine that
    /// yields one goes on in the first frame after the yield in which isDone is true.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; } = true;
    }
}
