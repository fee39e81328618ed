/*
 * These tests check the render scaling on a test Host. Each test changes config entries through
 * Host.Set (section, key, value), runs frames with Host.Frames, and then reads back the scene
 * camera's target texture, the depths and clear flags of the cameras, and the last screen draw
 * that Graphics recorded. Config changes only show up after frames have run. The using block
 * disposes each Host at the end of its test.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace InternalResolutionDownscaling.Tests
{
    public class RenderScaleTests
    {
        [Fact]
        public void HalfScaleDrawsTheSceneTextureOverTheScreenWithTheChosenOptions()
        {
            using (Host host = new Host())
            {
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);
                RenderTexture rt = host.sceneCam.targetTexture;
                // A scale of 0.5 on the 1920x1080 screen checked below gives 1920*0.5=960 and
                // 1080*0.5=540.
                Assert.Equal((960, 540), (rt.width, rt.height));
                Assert.Equal(RenderTextureFormat.DefaultHDR, rt.format);
                Assert.Equal(FilterMode.Point, rt.filterMode);
                // In Unity a lower camera depth renders first, so -100 puts the scene ahead of the
                // UI camera. Because the UI camera then clears only depth, the scene image stays
                // beneath the UI.
                Assert.Equal(-100f, host.sceneCam.depth);
                Assert.Equal(CameraClearFlags.Depth, host.uiCam.clearFlags);
                Assert.Equal("DrawTexture", Graphics.screenCall);
                Assert.Same(rt, Graphics.screenSource);
                Assert.Equal(new Rect(0, 0, 1920, 1080), Graphics.screenRect);
                Assert.True(Graphics.screenFlipped);
                Assert.Equal("Hidden/BlitCopy", Graphics.screenMaterial.shader.name);
                // The true argument also finds the Upscaler on an inactive object.
                Camera upscaler = host.plugin.GetComponentInChildren<Upscaler>(true).cam;
                Assert.Equal(CameraClearFlags.Nothing, upscaler.clearFlags);

                // All four options change together, and one frame is enough for the texture and
                // draw path to reflect them.
                host.Set("Troubleshooting", "UseDrawTexture", false);
                host.Set("General", "UpscaleFilter", FilterMode.Bilinear);
                host.Set("Troubleshooting", "ClearBackbuffer", true);
                host.Set("Troubleshooting", "NoAlphaSceneTexture", true);
                host.Frames(1);
                rt = host.sceneCam.targetTexture;
                Assert.Equal("Blit", Graphics.screenCall);
                Assert.Same(rt, Graphics.screenSource);
                Assert.Equal(FilterMode.Bilinear, rt.filterMode);
                Assert.Equal(CameraClearFlags.SolidColor, upscaler.clearFlags);
                // HDR with NoAlphaSceneTexture gives a float format that has no alpha channel.
                Assert.Equal(RenderTextureFormat.RGB111110Float, rt.format);

                // NoAlphaSceneTexture is reset first, so the expected format depends on allowHDR
                // alone.
                host.Set("Troubleshooting", "NoAlphaSceneTexture", false);
                host.sceneCam.allowHDR = false;
                host.Frames(1);
                Assert.Equal(RenderTextureFormat.Default, host.sceneCam.targetTexture.format);
            }
        }

        [Fact]
        public void EnabledOffOrScaleExactlyOneRestoresTheCameras()
        {
            using (Host host = new Host())
            {
                Camera upscaler = host.plugin.GetComponentInChildren<Upscaler>(true).cam;
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);
                RenderTexture rt = host.sceneCam.targetTexture;

                host.Set("General", "Enabled", false);
                host.Frames(1);
                Assert.Null(host.sceneCam.targetTexture);
                Assert.Equal(0f, host.sceneCam.depth);
                Assert.Equal(CameraClearFlags.SolidColor, host.uiCam.clearFlags);
                // Unity's bool conversion of an Object is false once it has been destroyed, so
                // this checks that the old scene texture was released.
                Assert.False(rt);
                Assert.False(upscaler.enabled);
                Assert.Null(Graphics.screenSource);

                host.Set("General", "Enabled", true);
                host.Frames(1);
                Assert.NotNull(host.sceneCam.targetTexture);
                // A scale of exactly 1 removes the scene texture, the same as turning the feature
                // off.
                host.Set("General", "RenderScale", 1f);
                host.Frames(1);
                Assert.Null(host.sceneCam.targetTexture);
                Assert.False(upscaler.enabled);
            }
        }

        [Fact]
        public void CameraDrawingIntoAnotherTextureIsLeftAlone()
        {
            using (Host host = new Host())
            {
                // The camera already targets its own texture, so the test expects it, its depth
                // and the UI clear flags to stay unchanged.
                RenderTexture own = new RenderTexture(256, 256, 24, RenderTextureFormat.Default);
                host.sceneCam.targetTexture = own;
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);
                Assert.Same(own, host.sceneCam.targetTexture);
                Assert.Equal(0f, host.sceneCam.depth);
                Assert.Equal(CameraClearFlags.SolidColor, host.uiCam.clearFlags);
            }
        }

        [Fact]
        public void CustomResolutionRendersAtItsSizeWhateverTheScale()
        {
            using (Host host = new Host())
            {
                // RenderScale is never set here, yet a 640x360 texture still appears, so the
                // custom size applies on its own.
                host.Set("General", "UseCustomResolution", true);
                host.Set("General", "CustomWidth", 640);
                host.Set("General", "CustomHeight", 360);
                host.Frames(2);
                RenderTexture rt = host.sceneCam.targetTexture;
                Assert.Equal((640, 360), (rt.width, rt.height));
                Assert.Same(rt, Graphics.screenSource);
            }
        }

        [Fact]
        public void HotkeysStepTheScaleRoundedAndClampedAndSaveIt()
        {
            using (Host host = new Host())
            {
                host.Set("Hotkeys", "IncreaseScale", new KeyboardShortcut(KeyCode.F1));
                host.Set("Hotkeys", "DecreaseScale", new KeyboardShortcut(KeyCode.F2));
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(1);

                Input.PressKey(KeyCode.F1);
                host.Frames(1);
                // Bind with an existing section and key returns the entry that is already bound,
                // so the default of 1 has no effect.
                ConfigEntry<float> scale = host.plugin.Config.Bind("General", "RenderScale", 1f);
                // F1 adds a 0.05 step: 0.5 becomes 0.55, and 1920*0.55=1056 and 1080*0.55=594.
                Assert.Equal(0.55f, scale.Value);
                Assert.Equal((1056, 594), (host.sceneCam.targetTexture.width, host.sceneCam.targetTexture.height));
                // The new scale must also be written to the saved config text.
                Assert.Contains("RenderScale = 0.55\n", host.ConfigText);

                Input.PressKey(KeyCode.F2);
                host.Frames(1);
                Assert.Equal(0.5f, scale.Value);

                // Stepping up from 1.98 gives 2.03, which is clamped to the upper bound of 2.
                scale.Value = 1.98f;
                Input.PressKey(KeyCode.F1);
                host.Frames(1);
                Assert.Equal(2f, scale.Value);
            }
        }

        [Fact]
        public void TestPatternShowsACheckerboardInsteadOfTheScene()
        {
            using (Host host = new Host())
            {
                host.Set("General", "RenderScale", 0.5f);
                host.Set("Troubleshooting", "TestPattern", true);
                host.Frames(2);
                Texture2D pattern = Assert.IsType<Texture2D>(Graphics.screenSource);
                // Pixel 0 is white, while pixel 1 and pixel 64 (the first pixel of the second row
                // of 64) are red, so the colour alternates with each step along x or y.
                Assert.Equal((64, 36), (pattern.width, pattern.height));
                Assert.Equal(new Color32(255, 255, 255, 255), pattern.pixels[0]);
                Assert.Equal(new Color32(255, 0, 0, 255), pattern.pixels[1]);
                Assert.Equal(new Color32(255, 0, 0, 255), pattern.pixels[64]);
            }
        }
    }
}
