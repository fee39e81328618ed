/*
 * Harmony-style Prefix/Postfix hooks and MonoBehaviours that support rendering the 3D view at a
 * different internal resolution than the screen. WorldToScreenFix rescales projected screen points
 * by a per-camera factor from the plugin, and HologramHook passes patched instances to the same
 * plugin singleton. TargetGateEarly and TargetGateLate sit at opposite ends of Unity's execution
 * order: targets are released at the start of Update and LateUpdate, then reassigned after every
 * other LateUpdate. Upscaler copies a source texture to the screen after its camera renders, and
 * RiskOfOptionsCompat exposes the config entries in the RiskOfOptions settings menu.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InternalResolutionDownscaling
{
    /// <summary>
    /// Corrects only the x and y of a world-to-screen result, leaving z (the depth) as the original
    /// call computed it.
    /// </summary>
    internal static class WorldToScreenFix
    {
        // This [ThreadStatic] counter tracks nested calls so that only the
        // outermost call applies the correction.
        [ThreadStatic] private static int depth;

        /// <summary>
        /// Runs before the original method, so every call raises the counter before any nested call
        /// can happen inside it.
        /// </summary>
        public static void Prefix()
        {
            depth++;
        }

        // The postfix runs after __result has been populated,
        // so we apply our correction here and then unwind the guard.
        public static void Postfix(Camera __instance, ref Vector3 __result)
        {
            // Example: an outer call sets depth to 1, and a nested call inside it raises it to 2.
            // The nested postfix drops it to 1 and returns unchanged. The outer postfix drops it
            // to 0 and applies the factor once, so the result is never scaled twice.
            if (--depth > 0) return;   // still inside one of our nested calls
            if (depth < 0) depth = 0;  // safety net against an unbalanced counter

            InternalResolutionDownscalingPlugin plugin = InternalResolutionDownscalingPlugin.Instance;
            // The factor is applied only when the plugin exists and reports one for this camera.
            // With horiz 0.5, an x of 800 becomes 400.
            if (plugin != null && plugin.TryGetProjectionFactor(__instance, out float horiz, out float vert))
            {
                __result.x *= horiz;
                __result.y *= vert;
            }
        }
    }

    /// <summary>
    /// Forwards each patched instance to the plugin after the original method returns. Nothing
    /// happens while no plugin instance exists.
    /// </summary>
    internal static class HologramHook
    {
        public static void Postfix(object __instance)
        {
            InternalResolutionDownscalingPlugin plugin = InternalResolutionDownscalingPlugin.Instance;
            if (plugin != null)
            {
                plugin.OnHologramSeen(__instance);
            }
        }
    }

    /// <summary>
    /// An order of -32000 makes Update and LateUpdate here run before scripts with a higher order.
    /// Targets are therefore released at the start of both phases.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public class TargetGateEarly : MonoBehaviour
    {
        internal InternalResolutionDownscalingPlugin plugin;
        void Update() { Run(); }
        void LateUpdate() { Run(); }
        void Run()
        {
            if (!plugin) return;
            plugin.ReleaseTargets();
        }
    }

    /// <summary>
    /// An order of 32000 runs this LateUpdate after the others, so targets are assigned just before
    /// the frame renders, once game scripts have finished.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class TargetGateLate : MonoBehaviour
    {
        internal InternalResolutionDownscalingPlugin plugin;
        void LateUpdate()
        {
            if (!plugin) return;
            plugin.AssignTargets();
        }
    }

    /// <summary>
    /// Unity calls OnPostRender after the camera this component is attached to has rendered. The
    /// source is then drawn to the screen across its full size.
    /// </summary>
    public class Upscaler : MonoBehaviour
    {
        public Camera cam;
        public Texture source;
        public bool useDrawTexture;
        public Material opaqueMat;
        public bool flipVertical = true;

        void OnPostRender()
        {
            if (source == null) return;
            RenderTexture tex = source as RenderTexture;
            // A RenderTexture that is not created has no contents to draw, so the frame is
            // skipped.
            if (tex != null && !tex.IsCreated()) return;
            if (!useDrawTexture)
            {
                // Blitting to a null target writes to the screen, stretching the source to fit.
                Graphics.Blit(source, (RenderTexture)null);
            }
            else
            {
                // The pixel matrix maps coordinates to screen pixels. flipVertical puts y=0 at the
                // top, which turns the drawn image upside down relative to the unflipped case.
                GL.PushMatrix();
                if (flipVertical)
                {
                    GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
                }
                else
                {
                    GL.LoadPixelMatrix(0, Screen.width, 0, Screen.height);
                }
                Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), source, opaqueMat);
                GL.PopMatrix();
            }
        }
    }

    internal static class RiskOfOptionsCompat
    {
        /// <summary>
        /// NoInlining keeps this method's references to RiskOfOptions types in its own body. That
        /// assembly is therefore only needed once Register is actually called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(
            ConfigEntry<bool> enabled,
            ConfigEntry<float> scale,
            ConfigEntry<bool> customRes,
            ConfigEntry<int> customWidth,
            ConfigEntry<int> customHeight,
            ConfigEntry<int> pausedFps,
            ConfigEntry<bool> clearBackbuffer,
            ConfigEntry<bool> opaqueMat,
            ConfigEntry<bool> noAlpha,
            ConfigEntry<FilterMode> filter,
            ConfigEntry<bool> exclusiveFullscreen,
            ConfigEntry<bool> damageNumbers,
            ConfigEntry<bool> prices,
            ConfigEntry<bool> drawTexture,
            ConfigEntry<bool> testPattern,
            ConfigEntry<bool> flip,
            ConfigEntry<bool> releaseTarget,
            ConfigEntry<bool> overlayCamera,
            ConfigEntry<bool> overlayForward,
            ConfigEntry<bool> priceOcclusion,
            ConfigEntry<float> priceBrightness,
            ConfigEntry<KeyboardShortcut> increaseKey,
            ConfigEntry<KeyboardShortcut> decreaseKey)
        {
            RiskOfOptions.ModSettingsManager.SetModDescription(
                "Change the internal 3D render resolution without affecting the UI.");
            TrySetIcon();

            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(enabled));
            // Scale slider runs from 0.01 to 2.0 in steps of 0.01 and displays, for example,
            // "0.50x".
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(
                scale, new RiskOfOptions.OptionConfigs.StepSliderConfig
                {
                    min = 0.01f,
                    max = 2.0f,
                    increment = 0.01f,
                    FormatString = "{0:0.00}x"
                }));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(customRes));
            // Custom width is limited to 16–3840 and height to 16–2160. The paused frame rate
            // allows 0–500.
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(customWidth,
                new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 16, max = 3840 }));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(customHeight,
                new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 16, max = 2160 }));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(pausedFps,
                new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 500 }));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.ChoiceOption(filter));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(exclusiveFullscreen));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(damageNumbers));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(prices));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(
                priceBrightness, new RiskOfOptions.OptionConfigs.StepSliderConfig
                {
                    min = 0.5f,
                    max = 3.0f,
                    increment = 0.05f,
                    FormatString = "{0:0.00}x"
                }));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(drawTexture));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(testPattern));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(flip));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(clearBackbuffer));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(opaqueMat));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(noAlpha));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(releaseTarget));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(overlayCamera));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(overlayForward));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(priceOcclusion));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(increaseKey));
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.KeyBindOption(decreaseKey));
        }

        /// <summary>
        /// Loads the embedded icon.png as the menu icon. If the resource is missing, the image
        /// fails to decode or any exception occurs, registration goes on without an icon.
        /// </summary>
        private static void TrySetIcon()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("InternalResolutionDownscaling.icon.png"))
                {
                    if (s == null) return;
                    // LoadImage takes a byte array, so the resource stream is first copied into
                    // memory.
                    byte[] data;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, data)) return;
                    // The sprite covers the whole texture with its pivot at the centre.
                    RiskOfOptions.ModSettingsManager.SetModIcon(
                        Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)));
                }
            }
            catch { }
        }
    }
}
