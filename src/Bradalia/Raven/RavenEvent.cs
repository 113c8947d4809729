using System;
using TorraNex.Platform.Primitives;

namespace Bradalia.Raven {
    /// <summary>
    /// One event on a track: when it starts and how long it lasts (seconds), the property
    /// component it drives and the name of the actor parameter that component acts on. On a
    /// bookmark track the event instead names a start point.
    /// </summary>
    [ObjectClass("Bradalia::Raven::RavenEvent")]
    [Serializable]
    public sealed class RavenEvent
    {
        public Double m_StartTime;

        public Double m_Duration;

        public RavenPropertyComponent m_PropertyComponent;

        public String m_TargetActor;

        public String m_BookmarkName;

        public Double EndTime
        {
            get { return m_StartTime + m_Duration; }
        }
    }
}
