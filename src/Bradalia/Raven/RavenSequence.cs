using System;
using System.Collections.Generic;
using TorraNex.Platform.Primitives;
using UnityEngine;

namespace Bradalia.Raven {
    /// <summary>
    /// Plays its tracks' events over game time, advancing by Time.deltaTime each Update. Plays
    /// from the beginning to Duration, or a bookmark's section: from the bookmark to the next
    /// bookmark (or Duration). When the playhead reaches the end the sequence either restarts
    /// from the same start point (Loop) or stops and runs e_OnEndDelegate once.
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

        private Double m_EndTime;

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

        /// <summary>
        /// Where the current play ends: the bookmark section's end, or Duration.
        /// </summary>
        private Double PlayEnd
        {
            get { return Math.Min(Duration, m_EndTime); }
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
                Begin(0, Double.PositiveInfinity);
            }
            if (instant)
            {
                JumpToEnd();
            }
        }

        /// <summary>
        /// Plays the named bookmark's section, from the bookmark to the next bookmark of the
        /// sequence, or to Duration after the last one; events that end before the bookmark or
        /// start at the section's end are skipped. With instant it jumps to the section's end at
        /// once. A name no bookmark track holds plays the whole sequence from the beginning.
        /// </summary>
        public void Play(String bookmark, Boolean instant = false)
        {
            Double startTime = 0;
            Double endTime = Double.PositiveInfinity;
            Boolean found = false;
            List<Double> bookmarkTimes = new List<Double>();
            foreach (RavenTrack track in m_Tracks)
            {
                if (!(track is RavenBookmarkTrack))
                    continue;

                foreach (RavenEvent ravenEvent in track.Events)
                {
                    bookmarkTimes.Add(ravenEvent.m_StartTime);
                    if (ravenEvent.m_BookmarkName == bookmark)
                    {
                        startTime = ravenEvent.m_StartTime;
                        found = true;
                    }
                }
            }

            if (found)
            {
                foreach (Double bookmarkTime in bookmarkTimes)
                {
                    if (bookmarkTime > startTime)
                        endTime = Math.Min(endTime, bookmarkTime);
                }
            }

            Begin(startTime, endTime);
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

        private void Begin(Double startTime, Double endTime)
        {
            m_StartTime = startTime;
            m_EndTime = endTime;
            m_Time = startTime;
            m_EnteredEvents.Clear();
            m_FinishedEvents.Clear();
            m_Playing = true;
        }

        private void JumpToEnd()
        {
            m_Time = PlayEnd;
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

            Double end = PlayEnd;
            m_Time = Math.Min(m_Time + Time.deltaTime, end);
            Evaluate();

            // An event handler may have stopped or restarted the sequence meanwhile.
            if (!m_Playing || m_Time < end)
                return;

            if (m_Loop)
            {
                Begin(m_StartTime, m_EndTime);
            }
            else
            {
                End();
            }
        }

        /// <summary>
        /// Drives every event of the enabled tracks that the playhead has reached and not yet
        /// finished: OnEnter the first time, then OnProcess with the progress through the event
        /// for each target. Events lying wholly before the start point, or starting at or after the
        /// end of a bookmark's section, are left alone.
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
                    if (ravenEvent.m_StartTime >= m_EndTime)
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
