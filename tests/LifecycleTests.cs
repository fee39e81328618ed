/*
 * Tests plugin load and unload. Loading must write the config, add two disabled child cameras and
 * the two gate components, set the camera callbacks, and patch every WorldToScreenPoint overload.
 * Destroying the plugin's GameObject must then undo each of these, restore the frame rate it
 * capped and return the scene and UI cameras to their earlier state.
 */
using HarmonyLib;
using RoR2;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace InternalResolutionDownscaling.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Collected by reflection over Camera's public methods, so the test covers whatever
        /// overloads exist; it expects two.
        /// </summary>
        private static MethodInfo[] WorldToScreenOverloads() =>
            typeof(Camera).GetMethods().Where(m => m.Name == nameof(Camera.WorldToScreenPoint)).ToArray();

        [Fact]
        public void LoadBindsSettingsCreatesDisabledCamerasAndPatchesEveryOverload()
        {
            using (Host host = new Host())
            {
                string cfg = host.ConfigText;
                // Counts lines that start a setting (name, space, equals) and lines that start a
                // description, so each of the 24 settings has a description; 6 of them carry a
                // range.
                Assert.Equal(24, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
                Assert.Equal(24, Regex.Matches(cfg, @"^## ", RegexOptions.Multiline).Count);
                Assert.Equal(6, Regex.Matches(cfg, "Acceptable value range").Count);
                // Each line is matched with its newline, so RenderScale = 1 fails if the file
                // holds RenderScale = 1.5.
                foreach (string line in new[] { "RenderScale = 1", "CustomWidth = 1920", "PausedFpsLimit = 60", "UpscaleFilter = Point",
                    "UnscaledPriceBrightness = 1.3", "OpaqueUpscaleMaterial = true", "IncreaseScale = None", "Step = 0.05" })
                    Assert.Contains(line + "\n", cfg);

                Camera[] cams = host.plugin.GetComponentsInChildren<Camera>(true);
                // The order comes from GetComponentsInChildren: the first camera sits at -99, and
                // the second, which OverlayTests uses as the overlay camera, at -98.
                Assert.Equal(new[] { -99f, -98f }, cams.Select(c => c.depth).ToArray());
                Assert.All(cams, c => Assert.False(c.enabled));
                Assert.NotNull(host.plugin.GetComponent<TargetGateEarly>());
                Assert.NotNull(host.plugin.GetComponent<TargetGateLate>());
                Assert.NotNull(Camera.onPreCull);
                Assert.NotNull(Camera.onPreRender);
                MethodInfo[] overloads = WorldToScreenOverloads();
                Assert.Equal(2, overloads.Length);
                foreach (MethodInfo mi in overloads)
                {
                    Patches patches = Harmony.GetPatchInfo(mi);
                    // Each overload needs exactly one prefix, owned by the plugin's GUID, and one
                    // postfix; a second patch of either kind fails Single.
                    Assert.Equal(InternalResolutionDownscalingPlugin.PluginGuid, Assert.Single(patches.Prefixes).owner);
                    Assert.Single(patches.Postfixes);
                }
            }
        }

        [Fact]
        public void UnloadRemovesPatchesAndCallbacksAndRestoresFrameRateAndRendering()
        {
            using (Host host = new Host())
            {
                new GameObject("Run").AddComponent<Run>();
                host.Set("General", "RenderScale", 0.5f);
                Application.targetFrameRate = 144;
                PauseManager.isPaused = true;
                // 30 frames of 1/60 s make 0.5 s of pause, past the 0.3 s settle, so the cap of 60
                // is on before the plugin goes.
                host.Frames(30);
                Assert.NotNull(host.sceneCam.targetTexture);
                Assert.Equal(60, Application.targetFrameRate);

                Object.Destroy(host.plugin.gameObject);

                // Passes both when no method stays patched and when patched methods have no owners
                // left.
                Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
                Assert.Null(Camera.onPreCull);
                Assert.Null(Camera.onPreRender);
                Assert.Equal(144, Application.targetFrameRate);
                Assert.Null(host.sceneCam.targetTexture);
                // A null target and depth 0 are the scene camera's state before the plugin ran;
                // the UI camera keeps the SolidColor clear the Host gave it.
                Assert.Equal(0f, host.sceneCam.depth);
                Assert.Equal(CameraClearFlags.SolidColor, host.uiCam.clearFlags);
                host.Frames(1);
                // One more frame is run so that any per-frame work left behind after unload would
                // show in Graphics.screenSource.
                Assert.Null(Graphics.screenSource);
            }
        }
    }
}
