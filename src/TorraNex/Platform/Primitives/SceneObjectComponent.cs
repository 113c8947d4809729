using System;
using UnityEngine;

namespace TorraNex.Platform.Primitives {
    /// <summary>
    /// Base of every platform object that lives in a scene: a behaviour attached to a GameObject.
    /// </summary>
    public abstract class SceneObjectComponent : MonoBehaviour
    {
    }

    /// <summary>
    /// Names the class under which the platform stores an object, e.g. "Bradalia::Raven::RavenTrack".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ObjectClassAttribute : Attribute
    {
        public ObjectClassAttribute(String className)
        {
        }
    }

    /// <summary>
    /// Marks a field the platform stores with its object, with how it is stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ObjectPropertyAttribute : Attribute
    {
        public ObjectPropertyAttribute(TorraNexProperty.PropertyAttribute attributes)
        {
        }
    }

    public static class TorraNexProperty
    {
        /// <summary>
        /// Preload: the value is loaded together with its object rather than on first use.
        /// </summary>
        [Flags]
        public enum PropertyAttribute
        {
            Preload = 1
        }
    }
}
