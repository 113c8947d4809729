using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class EngineTests
    {
        static readonly List<string> Calls = new List<string>();

        class Probe : MonoBehaviour
        {
            public Probe Self;
            public GameObject Child;
            public List<Probe> Others = new List<Probe>();

            void Awake() { Calls.Add("Awake " + name); }
            void OnEnable() { Calls.Add("OnEnable " + name); }
            void Start() { Calls.Add("Start " + name); }
            void Update() { Calls.Add("Update " + name); }
            void OnDisable() { Calls.Add("OnDisable " + name); }
            void OnDestroy() { Calls.Add("OnDestroy " + name); }

            public IEnumerator Waits()
            {
                Calls.Add("co " + Time.frameCount);
                yield return null;
                Calls.Add("co " + Time.frameCount);
                yield return null;
                Calls.Add("co " + Time.frameCount);
                yield return StartCoroutine(Nested());
                Calls.Add("co end " + Time.frameCount);
            }

            IEnumerator Nested()
            {
                yield return 0;
                Calls.Add("nested " + Time.frameCount);
            }
        }

        public EngineTests()
        {
            Engine.Reset();
            Calls.Clear();
        }

        [Fact]
        public void SceneLoadWakesAfterBuildThenStartsBeforeUpdateAndUnloadsOnNextLoad()
        {
            Engine.RegisterScene(0, () =>
            {
                GameObject root = new GameObject("root");
                Probe probe = root.AddComponent<Probe>();
                probe.Child = new GameObject("child");
                probe.Child.transform.SetParent(root.transform);
                Calls.Add("built");
            });
            SceneManager.LoadScene(0);
            Assert.Empty(Calls);
            Engine.RunFrame();
            Assert.Equal(new[] { "built", "Awake root", "OnEnable root", "Start root", "Update root" }, Calls);

            Probe loaded = GameObject.Find("root").GetComponent<Probe>();
            Calls.Clear();
            SceneManager.LoadScene(0);
            Engine.RunFrame();
            Assert.True(loaded == null);
            Assert.Equal(new[] { "OnDisable root", "OnDestroy root", "built", "Awake root", "OnEnable root", "Start root", "Update root" }, Calls);
        }

        [Fact]
        public void CoroutineWaitsFramesAndNestedCoroutines()
        {
            Probe probe = new GameObject("p").AddComponent<Probe>();
            probe.StartCoroutine(probe.Waits());
            Engine.RunFrames(10);
            Calls.RemoveAll(c => !c.StartsWith("co") && !c.StartsWith("nested"));
            // Yielded between frames: resumes in the coming frame 0; yielded in frame 0: resumes in frame 1.
            Assert.Equal(new[] { "co 0", "co 0", "co 1", "nested 2", "co end 2" }, Calls);
        }

        [Fact]
        public void InstantiateCopiesTreeRemapsInnerReferencesAndWakesCopy()
        {
            GameObject template = new GameObject("t");
            template.SetActive(false);
            Probe probe = template.AddComponent<Probe>();
            probe.Child = new GameObject("c");
            probe.Child.transform.SetParent(template.transform);
            probe.Self = probe;
            probe.Others.Add(probe);
            Engine.RegisterPrefab("t", template);
            Assert.Empty(Calls);

            Probe copy = Object.Instantiate(Resources.Load<GameObject>("t")).GetComponent<Probe>();
            Assert.Equal("t(Clone)", copy.name);
            Assert.Same(copy, copy.Self);
            Assert.Same(copy, copy.Others[0]);
            Assert.NotSame(probe.Others, copy.Others);
            Assert.Same(copy.transform, copy.Child.transform.parent);
            Assert.Equal(new[] { "Awake t(Clone)", "OnEnable t(Clone)" }, Calls);

            Object.Destroy(copy.gameObject);
            Assert.True(copy != null);
            Engine.RunFrame();
            Assert.True(copy == null);
            Assert.True(copy.Child == null);
        }
    }
}
