/*
 * Checks three host-facing settings through a full plugin host: the frame-rate cap while a run is
 * paused, the exclusive fullscreen switch and the Risk Of Options settings page. Each test drives
 * time with host.Frames and changes settings with host.Set. It plays the game's part by setting
 * PauseManager.isPaused, Application.targetFrameRate and Application.isFocused directly.
 * Host.Dispose resets those statics, so each test starts unpaused and focused with a target of -1.
 */
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace InternalResolutionDownscaling.Tests
{
    public class HostSettingsTests
    {
        // A run is live, the game's target is 144 and the game pauses.
        private static void PauseInARun()
        {
            new GameObject("Run").AddComponent<Run>();
            Application.targetFrameRate = 144;
            PauseManager.isPaused = true;
        }

        // One unpaused frame, then a pause that lasts past the 0.3 s settle.
        private static void UnpauseAndSettleAPause(Host host)
        {
            PauseManager.isPaused = false;
            host.Frames(1);
            PauseManager.isPaused = true;
            host.Frames(3, 0.2f);
        }

        [Fact]
        public void SettledPauseInARunCapsTheFrameRateUntilUnpauseSceneChangeQuitOrTheGamesOwnTarget()
        {
            using (Host host = new Host())
            {
                PauseInARun();
                host.Frames(1);
                // 1/60 s plus 0.15 s is about 0.17 s of pause, short of the settle, so the game's
                // 144 holds. The next 0.2 s frame brings it to about 0.37 s, and the default limit
                // of 60 applies.
                host.Frames(1, 0.15f);
                Assert.Equal(144, Application.targetFrameRate);
                host.Frames(1, 0.2f);
                Assert.Equal(60, Application.targetFrameRate);

                PauseManager.isPaused = false;
                // One unpaused frame is enough to put the game's 144 back.
                host.Frames(1);
                Assert.Equal(144, Application.targetFrameRate);

                PauseManager.isPaused = true;
                host.Frames(3, 0.2f);
                Assert.Equal(60, Application.targetFrameRate);
                // The scene load restores 144 at once, with no frame run. A pause that is still
                // standing afterwards is not capped again, even after 0.6 s.
                SceneManager.LoadScene("stage2");
                Assert.Equal(144, Application.targetFrameRate);
                host.Frames(3, 0.2f);
                Assert.Equal(144, Application.targetFrameRate);

                // A target the game sets while capped is kept; the cap comes back only after an
                // unpause, and quitting puts the game's target back.
                UnpauseAndSettleAPause(host);
                Application.targetFrameRate = 90;
                host.Frames(3, 0.2f);
                // Three 0.2 s frames while still paused leave the game's 90 alone.
                Assert.Equal(90, Application.targetFrameRate);
                UnpauseAndSettleAPause(host);
                Assert.Equal(60, Application.targetFrameRate);
                // Quit restores the newest target the game set, 90, not the earlier 144.
                Application.Quit();
                Assert.Equal(90, Application.targetFrameRate);
            }
        }

        [Fact]
        public void WithNoRunOrNoLimitTheFrameRateIsNeverTouched()
        {
            using (Host host = new Host())
            {
                Application.targetFrameRate = 144;
                PauseManager.isPaused = true;
                // 0.6 s of pause, twice the settle, still leaves 144 because no Run object exists.
                host.Frames(3, 0.2f);
                Assert.Equal(144, Application.targetFrameRate);

                new GameObject("Run").AddComponent<Run>();
                // A limit of 0 turns the cap off, even with a run live and the pause settled.
                host.Set("General", "PausedFpsLimit", 0);
                host.Frames(3, 0.2f);
                Assert.Equal(144, Application.targetFrameRate);
            }
        }

        [Fact]
        public void ExclusiveFullscreenSwitchesTheModeAndReappliesItOnlyWhileFocused()
        {
            using (Host host = new Host())
            {
                host.Set("General", "ExclusiveFullscreen", true);
                // The mode switches as soon as the setting changes, with no frame run, and the
                // 1920x1080 size from Host is kept.
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
                Assert.Equal((1920, 1080), (Screen.width, Screen.height));

                Screen.fullScreenMode = FullScreenMode.Windowed;
                // After the mode is changed from outside, one 1 s frame is enough for the plugin
                // to switch back.
                host.Frames(1, 1f);
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);

                Application.isFocused = false;
                Screen.fullScreenMode = FullScreenMode.Windowed;
                // While unfocused, two 1 s frames leave the outside change in place.
                host.Frames(2, 1f);
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);

                host.Set("General", "ExclusiveFullscreen", false);
                // Turning the setting off goes to FullScreenWindow, not back to the Windowed mode
                // that was current.
                Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
            }
        }

        [Fact]
        public void RiskOfOptionsPageGetsDescriptionIconAndOptionsOnlyWhenLoaded()
        {
            using (new Host(riskOfOptions: true))
            {
                Assert.StartsWith("Change the internal 3D render resolution", ModSettingsManager.description);
                Assert.Equal((16, 16), (ModSettingsManager.icon.texture.width, ModSettingsManager.icon.texture.height));
                // 23 options, one fewer than the 24 entries the lifecycle test counts in the
                // config file.
                Assert.Equal(23, ModSettingsManager.options.Count);
                // Slider ranges are compared in registration order, so reordering the options
                // fails these asserts.
                var steps = ModSettingsManager.options.Select(o => o.config).OfType<StepSliderConfig>().Select(c => (c.min, c.max, c.increment));
                Assert.Equal(new[] { (0.01f, 2f, 0.01f), (0.5f, 3f, 0.05f) }, steps);
                var ints = ModSettingsManager.options.Select(o => o.config).OfType<IntSliderConfig>().Select(c => (c.min, c.max));
                Assert.Equal(new[] { (16, 3840), (16, 2160), (0, 500) }, ints);
                // Index 1 is RenderScale, so it is the second option on the page.
                Assert.Equal("RenderScale", ModSettingsManager.options[1].entry.Key);
            }
            using (new Host())
            {
                // These checks rely on the first host's Dispose having cleared the manager; with
                // no Risk Of Options entry, this host registers nothing.
                Assert.Empty(ModSettingsManager.options);
                Assert.Null(ModSettingsManager.description);
                Assert.Null(ModSettingsManager.icon);
            }
        }
    }
}
