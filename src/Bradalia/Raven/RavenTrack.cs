/*
 * Defines an abstract Raven track that holds a serialized list of events, an enabled flag and
 * editor foldout state. Alongside it are three sealed track kinds that add nothing, and a test
 * trigger with an empty OnEnter.
 */
using System;
using System.Collections.Generic;
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {

    [ObjectClass("Bradalia::Raven::RavenTrack")]
    public abstract class RavenTrack : RavenComponent
    {
        /// <summary>
        /// Starts empty for a new track and is filled by serialization or through Events.
        /// </summary>
        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private List<RavenEvent> m_Events;

        [SerializeField]
        private RavenFoldoutData m_FoldoutData;

        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private Boolean m_IsEnabled;

        #region Lifecycle

        /// <summary>
        /// Defaults for a new track: an expanded foldout 60 high, an empty event list, and enabled.
        /// </summary>
        protected RavenTrack()
        {
            m_FoldoutData = new RavenFoldoutData();
            m_Events = new List<RavenEvent>();
            m_IsEnabled = true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live list, not a copy, so callers adding or removing events change the track
        /// itself.
        /// </summary>
        public List<RavenEvent> Events
        {
            get { return m_Events; }
        }

        /// <summary>
        /// Read-only here; the shown code sets the flag only in the constructor and through
        /// serialization.
        /// </summary>
        public Boolean IsEnabled
        {
            get { return m_IsEnabled; }
        }

        #endregion

        [Serializable]
        public sealed class RavenFoldoutData
        {
            public Boolean m_Enabled = true;

            /// <summary>
            /// Stored height of the track's editor foldout, 60 by default.
            /// </summary>
            public Single m_Height = 60.0f;
        }
    }

    [ObjectClass("Bradalia::Raven::RavenAudioTrack")]
    public sealed class RavenAudioTrack : RavenTrack
    {
    }

    [ObjectClass("Bradalia::Raven::RavenBookmarkTrack")]
    public sealed class RavenBookmarkTrack : RavenTrack
    {
    }

    [ObjectClass("Bradalia::Raven::RavenPropertyTrack")]
    public sealed class RavenPropertyTrack : RavenTrack
    {
    }

    #region Test

    /// <summary>
    /// Test-only trigger whose OnEnter does nothing.
    /// </summary>
    public sealed class DummyTriggerNonBase : RavenTriggerPropertyComponentBase
    {
        public override void OnEnter()
        {
        }
    }

    #endregion
}
