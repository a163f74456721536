// Stand-in for Unity's scene management. Scenes are files in the engine; here the host hands in the code
// that builds a scene's objects (SceneManager.Builder), and a load replaces every object that
// DontDestroyOnLoad does not keep.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "MainScene" };
        private static Scene? loading;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        // Builds the objects of the named scene; set by the host, since there are no scene files.
        public static Action<string> Builder;

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int i) => active;
        public static void LoadScene(string name) { loading = new Scene { name = name }; }

        // At the end of the frame in which LoadScene was called.
        internal static void FinishLoad()
        {
            if (loading == null) return;
            Scene next = loading.Value;
            loading = null;
            EngineLoop.DestroyScene();
            active = next;
            Builder?.Invoke(next.name);
            sceneLoaded?.Invoke(next, LoadSceneMode.Single);
        }
    }
}
