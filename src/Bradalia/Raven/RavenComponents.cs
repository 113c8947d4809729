/*
 * Writes float, color and four-component vector values, either to a shader global or to a property
 * of a material obtained from a target object. The material variants read with GetValue and write
 * with SetValue. On a null target, reads return a zero value and writes are skipped. The color and
 * vector variants also override ProcessValueComponents, so that channels switched off in
 * m_ApplyValues keep the material's current values instead of taking the incoming ones.
 */
using System;
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {
    /// <summary>
    /// Unlike the material variants, this one neither checks nor uses the target object.
    /// </summary>
    public sealed class RavenShaderGlobalPropertyFloat : RavenShaderGlobalPropertyBase<float>
    {
        

        protected override void SetValue(float value, UnityEngine.Object targetComponent)
        {
            // The value applies to every shader that reads this global property id, not to one
            // material.
            Shader.SetGlobalFloat(m_TargetShaderPropertyId, value);
        }
    }

    [ObjectClass("Bradalia::Raven::RavenMaterialPropertyFloat")]
    public sealed class RavenMaterialPropertyFloat : RavenMaterialPropertyBase<float>
    {
        #region Behavior

        /// <summary>
        /// A null target yields 0 without touching any material.
        /// </summary>
        public override float GetValue(UnityEngine.Object targetComponent)
        {
            if (targetComponent == null)
                return 0;

            Material material = GetMaterial(targetComponent);

            return material.GetFloat(m_TargetMaterialPropertyId);
        }

        /// <summary>
        /// A null target is ignored; otherwise the float is written straight to the target's
        /// material.
        /// </summary>
        protected override void SetValue(float value, UnityEngine.Object targetComponent)
        {
            if (targetComponent == null)
                return;

            Material material = GetMaterial(targetComponent);

            material.SetFloat(m_TargetMaterialPropertyId, value);
        }

        #endregion
    }

    [ObjectClass("Bradalia::Raven::RavenMaterialPropertyColor")]
    public sealed class RavenMaterialPropertyColor : RavenMaterialPropertyBase<Color>
    {
        #region Constants

        private const Int32 c_ValueCount = 4;

        #endregion

        /// <summary>
        /// Must hold at least four entries, because ProcessValueComponents indexes it up to 3
        /// without a length check. A new component applies every channel.
        /// </summary>
        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private Boolean[] m_ApplyValues = new Boolean[] { true, true, true, true };

        #region Behavior

        /// <summary>
        /// Masks the incoming color per channel, with indices 0 to 3 as red, green, blue and alpha.
        /// The material is read at most once, and only when some flag is false. Example: flags
        /// {true, false, true, true}, value (1, 1, 1, 1) and material color (0.2, 0.4, 0.6, 0.8)
        /// give (1, 0.4, 1, 1).
        /// </summary>
        protected override Color ProcessValueComponents(Color value, UnityEngine.Object targetComponent)
        {
            Boolean getCachedValue = false;
            Color cachedValue = new Color();

            for (Int32 i = 0; i < RavenMaterialPropertyColor.c_ValueCount; i++)
            {
                if (!m_ApplyValues[i])
                {
                    if (!getCachedValue)
                    {
                        getCachedValue = true;
                        // With a null target, GetValue returns an all-zero color, so masked
                        // channels become 0.
                        cachedValue = GetValue(targetComponent);
                    }
                    value[i] = cachedValue[i];
                }
            }

            return value;
        }

        public override Color GetValue(UnityEngine.Object targetComponent)
        {
            // new Color() is (0, 0, 0, 0).
            if (targetComponent == null)
                return new Color();

            Material material = GetMaterial(targetComponent);

            return material.GetColor(m_TargetMaterialPropertyId);
        }

        protected override void SetValue(Color value, UnityEngine.Object targetComponent)
        {
            if (targetComponent == null)
                return;

            Material material = GetMaterial(targetComponent);

            material.SetColor(m_TargetMaterialPropertyId, value);
        }

        #endregion
    }

    [ObjectClass("Bradalia::Raven::RavenMaterialPropertyVector4")]
    public sealed class RavenMaterialPropertyVector4 : RavenMaterialPropertyBase<Vector4>
    {
        #region Constants

        private const Int32 c_ValueCount = 4;

        #endregion

        /// <summary>
        /// Per-component apply flags for x, y, z and w. ProcessValueComponents indexes them 0 to 3
        /// unchecked, so the array needs at least four entries.
        /// </summary>
        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private Boolean[] m_ApplyValues = new Boolean[] { true, true, true, true };

        #region Behavior

        /// <summary>
        /// Same masking as the color variant: components whose flag is false are copied from the
        /// vector currently stored on the material, fetched once on demand. With a null target they
        /// become 0.
        /// </summary>
        protected override Vector4 ProcessValueComponents(Vector4 value, UnityEngine.Object targetComponent)
        {
            Boolean getCachedValue = false;
            Vector4 cachedValue = new Vector4();

            for (Int32 i = 0; i < RavenMaterialPropertyVector4.c_ValueCount; i++)
            {
                if (!m_ApplyValues[i])
                {
                    if (!getCachedValue)
                    {
                        getCachedValue = true;
                        cachedValue = GetValue(targetComponent);
                    }
                    value[i] = cachedValue[i];
                }
            }

            return value;
        }

        public override Vector4 GetValue(UnityEngine.Object targetComponent)
        {
            if (targetComponent == null)
                return new Vector4();

            Material material = GetMaterial(targetComponent);

            return material.GetVector(m_TargetMaterialPropertyId);
        }

        /// <summary>
        /// A null target is ignored; otherwise all four components are written in one call.
        /// </summary>
        protected override void SetValue(Vector4 value, UnityEngine.Object targetComponent)
        {
            if (targetComponent == null)
                return;

            Material material = GetMaterial(targetComponent);

            material.SetVector(m_TargetMaterialPropertyId, value);
        }

        #endregion
    }
}
