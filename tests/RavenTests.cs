/*
 * Tests the Raven sequence player: tracks of timed events whose property components set material
 * floats, colours, vectors and shader globals, along with triggers, bookmarks, instant play and
 * looping. The constructor builds a sequence with one property track, counts end callbacks in
 * ends, and registers a gpBlock actor whose material the events reach through m_TargetActor.
 * AddEvent and AddFloat attach components to a track and wrap them in events, with start and
 * duration in seconds. The frame counts below assume 60 frames per game second, so 15 frames is
 * 0.25 s.
 */
using System.Reflection;
using Bradalia.Raven;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class RavenTests
    {
        /// <summary>
        /// Counts OnEnter calls, to show that a trigger fires once when its event starts.
        /// </summary>
        class CountingTrigger : RavenTriggerPropertyComponentBase
        {
            public int Entered;

            public override void OnEnter()
            {
                Entered++;
            }
        }

        /// <summary>
        /// Property ids are resolved once, and material and global values are read back through
        /// them.
        /// </summary>
        static readonly int ValueId = Shader.PropertyToID("_Value");
        static readonly int GlobalId = Shader.PropertyToID("_GlobalShine");
        static readonly int EarlyId = Shader.PropertyToID("_Early");

        RavenSequence sequence;
        RavenPropertyTrack track;
        Material material;
        int ends;

        public RavenTests()
        {
            Engine.Reset();
            GameObject root = new GameObject("Sequence");
            sequence = root.AddComponent<RavenSequence>();
            // Tests check that this goes up by exactly one for each play.
            sequence.e_OnEndDelegate += s => ends++;
            track = root.AddComponent<RavenPropertyTrack>();
            // Listed in Tracks, so the sequence plays this track.
            sequence.Tracks.Add(track);

            GameObject actor = new GameObject("gpBlock");
            // A material without a shader still stores properties. The actor is registered under
            // the name the events use.
            material = new Material((Shader)null);
            actor.AddComponent<Renderer>().material = material;
            sequence.SetActorParameter("gpBlock", actor);
        }

        RavenEvent AddEvent(RavenTrack onTrack, RavenPropertyComponent component, double start, double duration)
        {
            RavenEvent ravenEvent = new RavenEvent
            {
                m_StartTime = start, m_Duration = duration, m_PropertyComponent = component, m_TargetActor = "gpBlock"
            };
            onTrack.Events.Add(ravenEvent);
            return ravenEvent;
        }

        RavenMaterialPropertyFloat AddFloat(RavenTrack onTrack, double start, double duration, float from, float to)
        {
            RavenMaterialPropertyFloat property = onTrack.gameObject.AddComponent<RavenMaterialPropertyFloat>();
            property.m_TargetMaterialPropertyId = ValueId;
            property.m_StartValue = from;
            property.m_EndValue = to;
            AddEvent(onTrack, property, start, duration);
            return property;
        }

        // Stands in for Unity filling a private serialized field.
        static void SetField<T>(T target, string field, object value)
        {
            // GetField looks at T, not at the runtime type, so callers name the class that
            // declares the private field, such as RavenTrack for m_IsEnabled.
            typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        [Fact]
        public void SequencePlaysEventsOverGameTimeAndEndsOnce()
        {
            AddFloat(track, 0, 0.5, 0, 1);
            CountingTrigger trigger = track.gameObject.AddComponent<CountingTrigger>();
            AddEvent(track, trigger, 0.2, 0);
            RavenShaderGlobalPropertyFloat global = track.gameObject.AddComponent<RavenShaderGlobalPropertyFloat>();
            global.m_TargetShaderPropertyId = GlobalId;
            global.m_StartValue = 2;
            global.m_EndValue = 4;
            AddEvent(track, global, 0, 1);

            // A disabled track's events never run.
            RavenPropertyTrack disabled = track.gameObject.AddComponent<RavenPropertyTrack>();
            SetField<RavenTrack>(disabled, "m_IsEnabled", false);
            sequence.Tracks.Add(disabled);
            RavenMaterialPropertyVector4 vector = disabled.gameObject.AddComponent<RavenMaterialPropertyVector4>();
            vector.m_TargetMaterialPropertyId = Shader.PropertyToID("_Offset");
            vector.m_EndValue = new Vector4(1, 1, 1, 1);
            SetField(vector, "m_ApplyValues", new[] { true, true, true, true });
            AddEvent(disabled, vector, 0, 0.1);

            // The global event runs from 0 to 1 s, past the float's 0.5 s, so the duration is 1.
            // The disabled track's 0.1 s event is shorter.
            Assert.Equal(1.0, sequence.Duration, 5);
            sequence.Play();
            Engine.RunFrames(15);
            // At 0.25 s the float is halfway through its 0.5 s ramp, giving 0.5. The global is a
            // quarter of the way from 2 to 4, giving 2.5, and the trigger at 0.2 has fired.
            Assert.Equal(0.5f, material.GetFloat(ValueId), 2);
            Assert.Equal(2.5f, Shader.GetGlobalFloat(GlobalId), 2);
            Assert.Equal(1, trigger.Entered);
            Assert.True(sequence.Playing);

            // At 0.75 s the float has finished at 1 and the global reads 3.5. The sequence lasts 1
            // s, so it hasn't ended yet.
            Engine.RunFrames(30);
            Assert.Equal(1f, material.GetFloat(ValueId));
            Assert.Equal(3.5f, Shader.GetGlobalFloat(GlobalId), 2);
            Assert.Equal(0, ends);

            // At about 1.08 s the sequence has ended once, the global holds its end value 4, and
            // the trigger hasn't fired again. _Offset is still zero because the disabled track
            // never set it.
            Engine.RunFrames(20);
            Assert.False(sequence.Playing);
            Assert.Equal(1, ends);
            Assert.Equal(4f, Shader.GetGlobalFloat(GlobalId));
            Assert.Equal(1, trigger.Entered);
            Assert.Equal(Vector4.zero, material.GetVector("_Offset"));
        }

        [Fact]
        public void ColourChannelsWithoutApplyFlagKeepTheMaterialValue()
        {
            RavenMaterialPropertyColor color = track.gameObject.AddComponent<RavenMaterialPropertyColor>();
            color.m_TargetMaterialPropertyId = ValueId;
            color.m_StartValue = new Color(1, 0, 0, 1);
            color.m_EndValue = new Color(1, 0, 0, 1);
            // The green flag is off, so the material's 0.5 green stays while the event supplies
            // red, blue and alpha, giving (1, 0.5, 0, 1).
            SetField(color, "m_ApplyValues", new[] { true, false, true, true });
            AddEvent(track, color, 0, 0.2);
            material.SetColor(ValueId, new Color(0.2f, 0.5f, 0.7f, 0.3f));

            // A new colour or vector component, its flags left as they are, applies every channel.
            RavenMaterialPropertyColor whole = track.gameObject.AddComponent<RavenMaterialPropertyColor>();
            whole.m_TargetMaterialPropertyId = EarlyId;
            whole.m_EndValue = new Color(0.1f, 0.2f, 0.3f, 0.4f);
            AddEvent(track, whole, 0, 0.2);
            RavenMaterialPropertyVector4 vector = track.gameObject.AddComponent<RavenMaterialPropertyVector4>();
            vector.m_TargetMaterialPropertyId = Shader.PropertyToID("_Offset");
            vector.m_EndValue = new Vector4(1, 2, 3, 4);
            AddEvent(track, vector, 0, 0.2);

            // The second argument makes the play instant, as in the instant-play test, so the
            // values are final without running frames.
            sequence.Play(true, true);

            Assert.Equal(new Color(1, 0.5f, 0, 1), material.GetColor(ValueId));
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), material.GetColor(EarlyId));
            Assert.Equal(new Vector4(1, 2, 3, 4), material.GetVector("_Offset"));
        }

        [Fact]
        public void BookmarkPlaysItsSectionAndSkipsEarlierEvents()
        {
            RavenBookmarkTrack bookmarks = track.gameObject.AddComponent<RavenBookmarkTrack>();
            bookmarks.Events.Add(new RavenEvent { m_StartTime = 0, m_BookmarkName = "Show" });
            bookmarks.Events.Add(new RavenEvent { m_StartTime = 0.5, m_BookmarkName = "Hide" });
            sequence.Tracks.Add(bookmarks);
            // The EarlyId float goes from 5 to 6 over 0.4 s. The ValueId float goes from 1 to 0
            // over 1 s.
            AddFloat(track, 0, 0.4, 5, 6).m_TargetMaterialPropertyId = EarlyId;
            AddFloat(track, 0, 1, 1, 0);

            // A section runs from its bookmark to the next one, then ends once.
            sequence.Play("Show");
            // Sixty frames pass the end of the Show section at 0.5 s, so the 1-to-0 float stops at
            // its midpoint.
            Engine.RunFrames(60);
            Assert.Equal(0.5f, material.GetFloat(ValueId));
            Assert.False(sequence.Playing);
            Assert.Equal(1, ends);

            // The last section jumps to the end at once and skips the events before it.
            material.SetFloat(EarlyId, 0);
            // Hide starts at 0.5 s, after the early event ends at 0.4 s. So EarlyId keeps the 0
            // set just before, and ValueId jumps to its end value of 0.
            sequence.Play("Hide", true);
            Assert.Equal(0f, material.GetFloat(ValueId));
            Assert.Equal(0f, material.GetFloat(EarlyId));
            Assert.Equal(2, ends);

            // An unknown bookmark plays the whole sequence from the start.
            sequence.Play("NO_DELAY");
            Engine.RunFrame();
            // One frame into the full play, the early float has just left 5.
            Assert.InRange(material.GetFloat(EarlyId), 5f, 5.1f);
            Engine.RunFrames(60);
            Assert.Equal(0f, material.GetFloat(ValueId));
            Assert.Equal(3, ends);
        }

        [Fact]
        public void InstantPlayJumpsToTheEndAndEndsOnce()
        {
            AddFloat(track, 0, 2, 0, 8);
            sequence.Play();
            Engine.RunFrames(30);
            // After 30 frames, 0.5 s, the 0-to-8 ramp over 2 s reads about 2.
            Assert.InRange(material.GetFloat(ValueId), 1.9f, 2.1f);

            // Playing instantly in the middle of a run jumps to 8 and ends once. Later frames
            // don't end the sequence again.
            sequence.Play(false, true);

            Assert.False(sequence.Playing);
            Assert.Equal(8f, material.GetFloat(ValueId));
            Assert.Equal(1, ends);
            Engine.RunFrames(200);
            Assert.Equal(1, ends);
        }

        [Fact]
        public void EmptySequenceEndsOnTheNextFrame()
        {
            // With no events, the end comes on the next frame and not inside Play.
            sequence.Play();
            Assert.Equal(0, ends);
            Engine.RunFrame();
            Assert.Equal(1, ends);
            Assert.False(sequence.Playing);
        }

        [Fact]
        public void LoopingSequenceRestartsUntilLoopIsCleared()
        {
            CountingTrigger trigger = track.gameObject.AddComponent<CountingTrigger>();
            AddEvent(track, trigger, 0, 0.1);
            sequence.Loop = true;
            sequence.Play();

            // A 0.1 s sequence looping for 0.5 s re-enters the trigger about five times. The range
            // allows for frame rounding.
            Engine.RunFrames(30);
            Assert.True(sequence.Playing);
            Assert.InRange(trigger.Entered, 4, 6);
            Assert.Equal(0, ends);

            // Once Loop is cleared, the current pass finishes and ends once within 10 frames.
            sequence.Loop = false;
            Engine.RunFrames(10);
            Assert.False(sequence.Playing);
            Assert.Equal(1, ends);
        }
    }
}
