/*
 * Abstract scene-object component base for the Raven types, registered by its object class name,
 * holding no state or behavior.
 */
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {
    [ObjectClass("Bradalia::Raven::RavenComponent")]
    public abstract class RavenComponent : SceneObjectComponent
    {
        #region Lifecycle

        protected RavenComponent()
        {
        }

        #endregion
    }
}
