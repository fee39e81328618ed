// Stand-in for Unity's Screen, Application, Time and Input, and the engine's frame loop. Unity
// cannot run here; the host sets the screen, presses keys and runs frames with EngineLoop.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; set; } = true;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        // Asks every wantsToQuit handler; if none refuses, scripts get OnApplicationQuit and
        // quitting is raised.
        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            foreach (MonoBehaviour m in Object.live.OfType<MonoBehaviour>().ToArray()) Object.SendMessage(m, "OnApplicationQuit");
            quitting?.Invoke();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // The key is down for the next frame only.
        public static void PressKey(KeyCode key) { pressed.Add(key); }
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        internal static void EndFrame() { pressed.Clear(); }
    }

    public static class EngineLoop
    {
        // One frame as the engine runs it: Update, then LateUpdate, on every enabled script of an
        // active GameObject in [DefaultExecutionOrder] order, then each enabled camera by depth:
        // Camera.onPreCull, Camera.onPreRender, and OnPostRender on the camera's GameObject.
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            Graphics.BeginFrame();
            MonoBehaviour[] scripts = Object.live.OfType<MonoBehaviour>().OrderBy(Order).ToArray();
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour m in scripts)
                    if (m && m.enabled && m.gameObject.activeInHierarchy) Object.SendMessage(m, message);

            foreach (Camera cam in Object.live.OfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => c.depth).ToArray())
            {
                Camera.onPreCull?.Invoke(cam);
                Camera.onPreRender?.Invoke(cam);
                foreach (MonoBehaviour m in cam.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (m.enabled) Object.SendMessage(m, "OnPostRender");
            }
            Input.EndFrame();
        }

        private static int Order(MonoBehaviour m) =>
            m.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;
    }
}
