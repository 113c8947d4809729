// Stand-in of the Unity engine: UnityEngine.SceneManagement.SceneManager, scenes built by the builders registered with Engine.RegisterScene.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// Like Unity, the load happens on the next frame: at the start of the next Engine.RunFrame every
        /// root object not marked DontDestroyOnLoad is destroyed, the registered builder makes the scene,
        /// then Awake/OnEnable run on its objects.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (!Engine.HasScene(sceneBuildIndex))
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Engine.s_PendingScene = sceneBuildIndex;
        }
    }
}
