// Does for each test what BepInEx and the game do (as example/ does), in a working folder of its
// own, and puts the stand-in engine back as it found it.
using BepInEx;
using BepInEx.Bootstrap;
using InternalResolutionDownscaling;
using RoR2;
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternalResolutionDownscaling.Tests
{
    /// <summary>
    /// Construction sets the working folder and the 1920x1080 screen before it adds the plugin. It
    /// then builds a scene camera, a UI camera drawn above it (depth 1, solid-colour clear) and a
    /// rig that links the two.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private readonly string oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// The folder name comes from a new GUID, so two hosts never share a working folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ird-" + Guid.NewGuid().ToString("N"));
        public readonly InternalResolutionDownscalingPlugin plugin;
        public readonly Camera sceneCam;
        public readonly Camera uiCam;

        public Host(bool riskOfOptions = false)
        {
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            Screen.width = 1920;
            Screen.height = 1080;
            // Entering the Risk Of Options GUID before the plugin is added makes that mod look
            // loaded; Dispose clears the table again.
            if (riskOfOptions) Chainloader.PluginInfos[InternalResolutionDownscalingPlugin.RiskOfOptionsGuid] = new PluginInfo();
            new Shader("Hidden/BlitCopy");
            plugin = new GameObject("BepInEx_Manager").AddComponent<InternalResolutionDownscalingPlugin>();
            sceneCam = new GameObject("Scene Camera").AddComponent<Camera>();
            uiCam = new GameObject("UI Camera").AddComponent<Camera>();
            uiCam.clearFlags = CameraClearFlags.SolidColor;
            uiCam.depth = 1f;
            CameraRigController rig = new GameObject("Camera Rig").AddComponent<CameraRigController>();
            rig.sceneCam = sceneCam;
            rig.uiCam = uiCam;
        }

        public string ConfigText => File.ReadAllText(plugin.Config.ConfigFilePath);

        /// <summary>
        /// Bind returns the entry already bound under that section and key, so this sets the
        /// plugin's live setting. The value also serves as the default if the key is new.
        /// </summary>
        public void Set<T>(string section, string key, T value) { plugin.Config.Bind(section, key, value).Value = value; }

        /// <summary>
        /// Each pass is one engine frame whose time step is seconds. The default is one 60 Hz
        /// frame, so Frames(30) spans half a second.
        /// </summary>
        public void Frames(int count, float seconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(seconds);
        }

        public void Dispose()
        {
            // Destroying every object, the plugin's own included, lets the plugin unload as in the
            // lifecycle test. The statics after this line go back to the values each test starts
            // from.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
            Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
            Application.targetFrameRate = -1;
            Application.isFocused = true;
            PauseManager.isPaused = false;
            Chainloader.PluginInfos.Clear();
            RiskOfOptions.ModSettingsManager.options.Clear();
            RiskOfOptions.ModSettingsManager.SetModDescription(null);
            RiskOfOptions.ModSettingsManager.SetModIcon(null);
            // Layers 0 to 7 keep their built-in names; user layers that a test named, such as 31,
            // are cleared.
            for (int l = 8; l < 32; l++) LayerMask.layerNames[l] = null;
            // The old directory is restored before the delete, so the folder is no longer the
            // working directory when it is removed.
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }
    }
}
