using System;
using System.Collections.Generic;
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {
    /// <summary>
    /// Plays its tracks' events over game time, advancing by Time.deltaTime each Update. Starts
    /// from the beginning or from a bookmark; when the playhead reaches Duration the sequence
    /// either restarts from the same start point (Loop) or stops and runs e_OnEndDelegate once.
    /// </summary>
    [ObjectClass("Bradalia::Raven::RavenSequence")]
    public class RavenSequence : RavenComponent
    {
        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private List<RavenTrack> m_Tracks = new List<RavenTrack>();

        [ObjectProperty(TorraNexProperty.PropertyAttribute.Preload)]
        [SerializeField]
        private Boolean m_Loop;

        /// <summary>
        /// Subscribers stay attached across plays; callers clear it by assigning null.
        /// </summary>
        public Action<RavenSequence> e_OnEndDelegate;

        /// <summary>
        /// Actors, actor lists and values set by name; events find their target here.
        /// </summary>
        private readonly Dictionary<String, System.Object> m_Parameters = new Dictionary<String, System.Object>();

        private readonly HashSet<RavenEvent> m_EnteredEvents = new HashSet<RavenEvent>();

        private readonly HashSet<RavenEvent> m_FinishedEvents = new HashSet<RavenEvent>();

        private Double m_StartTime;

        private Double m_Time;

        private Boolean m_Playing;

        #region Properties

        /// <summary>
        /// Returns the live list, like RavenTrack.Events.
        /// </summary>
        public List<RavenTrack> Tracks
        {
            get { return m_Tracks; }
        }

        public Boolean Loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        public Boolean Playing
        {
            get { return m_Playing; }
        }

        /// <summary>
        /// The end of the latest event on any track; zero for a sequence without events.
        /// </summary>
        public Double Duration
        {
            get
            {
                Double duration = 0;
                foreach (RavenTrack track in m_Tracks)
                {
                    foreach (RavenEvent ravenEvent in track.Events)
                    {
                        duration = Math.Max(duration, ravenEvent.EndTime);
                    }
                }
                return duration;
            }
        }

        #endregion

        #region Playback

        /// <summary>
        /// With restart false a playing sequence carries on from where it is; otherwise it starts
        /// from the beginning. With instant it then jumps to the end at once, applying every
        /// remaining event's end value and running the end delegate, even when looping.
        /// </summary>
        public void Play(Boolean restart = true, Boolean instant = false)
        {
            if (restart || !m_Playing)
            {
                Begin(0);
            }
            if (instant)
            {
                JumpToEnd();
            }
        }

        /// <summary>
        /// Starts from the named bookmark; events that end before it are skipped. A name no
        /// bookmark track holds starts from the beginning.
        /// </summary>
        public void Play(String bookmark, Boolean instant = false)
        {
            Double startTime = 0;
            foreach (RavenTrack track in m_Tracks)
            {
                if (!(track is RavenBookmarkTrack))
                    continue;

                foreach (RavenEvent ravenEvent in track.Events)
                {
                    if (ravenEvent.m_BookmarkName == bookmark)
                        startTime = ravenEvent.m_StartTime;
                }
            }

            Begin(startTime);
            if (instant)
            {
                JumpToEnd();
            }
        }

        /// <summary>
        /// Halts where it is; the end delegate does not run.
        /// </summary>
        public void Stop()
        {
            m_Playing = false;
        }

        private void Begin(Double startTime)
        {
            m_StartTime = startTime;
            m_Time = startTime;
            m_EnteredEvents.Clear();
            m_FinishedEvents.Clear();
            m_Playing = true;
        }

        private void JumpToEnd()
        {
            m_Time = Duration;
            Evaluate();
            End();
        }

        private void End()
        {
            m_Playing = false;

            if (e_OnEndDelegate != null)
            {
                e_OnEndDelegate(this);
            }
        }

        private void Update()
        {
            if (!m_Playing)
                return;

            Double duration = Duration;
            m_Time = Math.Min(m_Time + Time.deltaTime, duration);
            Evaluate();

            // An event handler may have stopped or restarted the sequence meanwhile.
            if (!m_Playing || m_Time < duration)
                return;

            if (m_Loop)
            {
                Begin(m_StartTime);
            }
            else
            {
                End();
            }
        }

        /// <summary>
        /// Drives every event of the enabled tracks that the playhead has reached and not yet
        /// finished: OnEnter the first time, then OnProcess with the progress through the event
        /// for each target. Events lying wholly before the start point are left alone.
        /// </summary>
        private void Evaluate()
        {
            foreach (RavenTrack track in m_Tracks)
            {
                if (!track.IsEnabled)
                    continue;

                foreach (RavenEvent ravenEvent in track.Events)
                {
                    RavenPropertyComponent component = ravenEvent.m_PropertyComponent;
                    if (component == null || m_Time < ravenEvent.m_StartTime || m_FinishedEvents.Contains(ravenEvent))
                        continue;
                    if (ravenEvent.m_StartTime < m_StartTime && ravenEvent.EndTime <= m_StartTime)
                        continue;

                    if (m_EnteredEvents.Add(ravenEvent))
                    {
                        component.OnEnter();
                    }

                    Single progress = ravenEvent.m_Duration > 0
                        ? (Single)Math.Min((m_Time - ravenEvent.m_StartTime) / ravenEvent.m_Duration, 1)
                        : 1;

                    System.Object target = null;
                    if (ravenEvent.m_TargetActor != null)
                    {
                        m_Parameters.TryGetValue(ravenEvent.m_TargetActor, out target);
                    }

                    List<GameObject> actors = target as List<GameObject>;
                    if (actors != null)
                    {
                        foreach (GameObject actor in actors)
                        {
                            component.OnProcess(progress, actor);
                        }
                    }
                    else
                    {
                        component.OnProcess(progress, target as UnityEngine.Object);
                    }

                    if (m_Time >= ravenEvent.EndTime)
                    {
                        m_FinishedEvents.Add(ravenEvent);
                    }
                }
            }
        }

        #endregion

        #region Parameters

        public void SetActorParameter(String name, GameObject actor)
        {
            m_Parameters[name] = actor;
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to it reach the sequence.
        /// </summary>
        public void SetActorListParameter(String name, List<GameObject> actors)
        {
            m_Parameters[name] = actors;
        }

        public void ClearActorListParameter(String name)
        {
            m_Parameters.Remove(name);
        }

        public void SetObjectParameter(String name, UnityEngine.Object value)
        {
            m_Parameters[name] = value;
        }

        public void SetIntParameter(String name, Int32 value)
        {
            m_Parameters[name] = value;
        }

        public void SetBoolParameter(String name, Boolean value)
        {
            m_Parameters[name] = value;
        }

        public void SetFloatParameter(String name, Single value)
        {
            m_Parameters[name] = value;
        }

        public void SetVectorParameter(String name, Vector4 value)
        {
            m_Parameters[name] = value;
        }

        #endregion
    }
}
