using System;
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {
    /// <summary>
    /// What an event drives. The sequence calls OnEnter once when the playhead enters the event,
    /// then OnProcess on every frame it is inside (and once at its end) for each target actor.
    /// </summary>
    [ObjectClass("Bradalia::Raven::RavenPropertyComponent")]
    public abstract class RavenPropertyComponent : RavenComponent
    {
        public virtual void OnEnter()
        {
        }

        /// <summary>
        /// progress runs from 0 at the event's start to 1 at its end.
        /// </summary>
        public virtual void OnProcess(Single progress, UnityEngine.Object target)
        {
        }

        /// <summary>
        /// Linear blend for the value types the property components animate.
        /// </summary>
        protected static T Lerp<T>(T from, T to, Single progress)
        {
            System.Object value;
            if (from is Single)
                value = Mathf.Lerp((Single)(System.Object)from, (Single)(System.Object)to, progress);
            else if (from is Color)
                value = Color.Lerp((Color)(System.Object)from, (Color)(System.Object)to, progress);
            else
                value = Vector4.Lerp((Vector4)(System.Object)from, (Vector4)(System.Object)to, progress);
            return (T)value;
        }
    }

    /// <summary>
    /// Sets a material property on the target actor to the value between m_StartValue and
    /// m_EndValue at the event's progress. ProcessValueComponents may keep some channels at the
    /// material's current value.
    /// </summary>
    public abstract class RavenMaterialPropertyBase<T> : RavenPropertyComponent
    {
        public Int32 m_TargetMaterialPropertyId;

        public T m_StartValue;

        public T m_EndValue;

        public override void OnProcess(Single progress, UnityEngine.Object target)
        {
            T value = Lerp(m_StartValue, m_EndValue, progress);
            SetValue(ProcessValueComponents(value, target), target);
        }

        /// <summary>
        /// The target is a Material, a Renderer, or a GameObject whose Renderer is used.
        /// </summary>
        protected Material GetMaterial(UnityEngine.Object targetComponent)
        {
            Material material = targetComponent as Material;
            if (material != null)
                return material;

            GameObject actor = targetComponent as GameObject;
            Renderer renderer = actor != null ? actor.GetComponent<Renderer>() : (Renderer)targetComponent;
            return renderer.material;
        }

        public abstract T GetValue(UnityEngine.Object targetComponent);

        protected virtual T ProcessValueComponents(T value, UnityEngine.Object targetComponent)
        {
            return value;
        }

        protected abstract void SetValue(T value, UnityEngine.Object targetComponent);
    }

    /// <summary>
    /// Like the material base, but the value goes to a shader global, so no target is needed.
    /// </summary>
    public abstract class RavenShaderGlobalPropertyBase<T> : RavenPropertyComponent
    {
        public Int32 m_TargetShaderPropertyId;

        public T m_StartValue;

        public T m_EndValue;

        public override void OnProcess(Single progress, UnityEngine.Object target)
        {
            SetValue(Lerp(m_StartValue, m_EndValue, progress), target);
        }

        protected abstract void SetValue(T value, UnityEngine.Object targetComponent);
    }

    /// <summary>
    /// A one-shot: OnEnter runs once per play when the playhead enters the event.
    /// </summary>
    public abstract class RavenTriggerPropertyComponentBase : RavenPropertyComponent
    {
        public abstract override void OnEnter();
    }
}
