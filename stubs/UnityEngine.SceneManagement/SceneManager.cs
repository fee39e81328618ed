// Stand-in for Unity's scene manager. Unity cannot run here; the host changes the active scene with
// LoadScene, which raises activeSceneChanged.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "splash" };

        public static event Action<Scene, Scene> activeSceneChanged;

        public static void LoadScene(string sceneName)
        {
            Scene from = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(from, active);
        }
    }
}
