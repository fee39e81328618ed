/*
 * Renders each camera rig's scene camera into one off-screen render texture, sized either by a
 * scale of the screen or by a fixed width and height, while a separate upscaler camera stretches
 * that texture over the full-resolution screen and the UI stays native. LateUpdate drives each
 * frame in a fixed order: the fullscreen check, hotkeys and the paused frame-rate cap, then either
 * Deactivate or EnsureTexture, SyncRigs and SyncOverlayObjects. Global Camera.onPreCull and
 * onPreRender callbacks point adopted scene cameras back at the texture, strip a spare overlay
 * layer from them and run price occlusion rays. An overlay camera redraws damage-number particles
 * and price holograms on that spare layer at native resolution. The rig table, the texture, the
 * chosen layer and the hologram tables are shared by all of these, and Deactivate undoes every
 * layer, depth, mask and clear-flag change before freeing the texture.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InternalResolutionDownscaling
{
    /// <summary>
    /// BepInEx plugin component. Because the dependency is soft, the plugin loads whether or not
    /// the options plugin is installed, and Awake checks at runtime whether it is present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(RiskOfOptionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class InternalResolutionDownscalingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "minozo.InternalResolutionDownscaling";
        public const string PluginName = "InternalResolutionDownscaling";
        public const string PluginVersion = "1.0.1";
        public const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Adopted scene cameras are forced to depth -100 and the upscaler camera sits at -99, so
        /// each frame every scene camera fills the texture before the upscaler copies it to the
        /// screen. The overlay camera at -98 then draws on top of both.
        /// </summary>
        private const float SceneCamDepth = -100f;
        private const float UpscalerDepth = -99f;

        // --- config (RoR2-relevant only) ---
        private ConfigEntry<bool> enabledCfg;
        private ConfigEntry<float> scaleCfg;
        private ConfigEntry<FilterMode> filterCfg;
        private ConfigEntry<bool> exclusiveFullscreenCfg;
        private ConfigEntry<bool> clearBackbufferCfg;
        private ConfigEntry<bool> opaqueMatCfg;
        private ConfigEntry<bool> noAlphaCfg;
        private ConfigEntry<int> pausedFpsCfg;
        // paused-FPS-limit state
        private float pausedSince = -1f;
        /// <summary>
        /// Application.targetFrameRate as it was before the cap was applied. RestoreFpsLimit and
        /// the unpause branch write it back.
        /// </summary>
        private int savedTargetFps = -1;
        private bool fpsLimited;
        /// <summary>
        /// The value this code last wrote to targetFrameRate. If targetFrameRate differs from it
        /// while the cap is active, another writer changed the rate.
        /// </summary>
        private int lastAppliedFps = -2;
        /// <summary>
        /// Once set, no cap is applied again until the game is seen unpaused.
        /// </summary>
        private bool fpsUserOverride;
        /// <summary>
        /// Set by any of the quit paths. From then on ApplyPausedFpsLimit treats the game as
        /// unpaused, so the cap is lifted.
        /// </summary>
        private bool exiting;
        private RenderTextureFormat rtFormat;
        /// <summary>
        /// Unscaled time of the next retry of the opaque shader lookup in EnsureTexture.
        /// </summary>
        private float nextShaderRetry;
        private Material opaqueMat;

        // reflection: pause state + run instance, resolved once
        private Func<bool> pauseGetter;
        private Func<object> runGetter;
        private bool runResolved;
        private bool pauseResolved;


        // unscaled damage numbers
        private ConfigEntry<bool> damageNumbersCfg;
        private ConfigEntry<bool> pricesCfg;
        private ConfigEntry<bool> drawTextureCfg;
        private ConfigEntry<bool> testPatternCfg;
        private ConfigEntry<KeyboardShortcut> increaseKeyCfg;
        private ConfigEntry<KeyboardShortcut> decreaseKeyCfg;
        private ConfigEntry<float> stepCfg;
        private ConfigEntry<bool> customResCfg;
        private ConfigEntry<int> customWidthCfg;
        private ConfigEntry<int> customHeightCfg;
        private ConfigEntry<bool> flipCfg;
        private ConfigEntry<bool> releaseCfg;
        private ConfigEntry<bool> overlayCamCfg;
        private ConfigEntry<bool> overlayForwardCfg;
        private ConfigEntry<bool> occlusionCfg;
        private ConfigEntry<float> priceBrightnessCfg;
        /// <summary>
        /// Starts at -1, which lies outside the 0.5–3 range, so the first frame with prices enabled
        /// always counts as a change.
        /// </summary>
        private float appliedPriceBrightness = -1f;
        // price-object tracking (interactable prices, shrines, scrappers, chests)
        private readonly Dictionary<Component, HoloState> holos = new Dictionary<Component, HoloState>();
        /// <summary>
        /// Scratch list of destroyed keys. They are collected first and removed afterwards because
        /// the dictionary can't be changed while it is being enumerated.
        /// </summary>
        private readonly List<Component> holoDead = new List<Component>();
        private int overlayHolos;                 // # of tracked objects currently rendered at native res
        private int occlusionMask = -2;           // -2 = not computed
        /// <summary>
        /// Filled on the first SyncPrices call by looking the type up by name. If it stays null,
        /// the price feature does nothing.
        /// </summary>
        private Type costHoloType;
        private bool costHoloTypeResolved;
        /// <summary>
        /// Periodic work in SyncPrices (refresh, pruning and fallback scans) runs at most every 0.5
        /// seconds of unscaled time.
        /// </summary>
        private float nextHoloScan;
        /// <summary>
        /// True when at least one hologram lifecycle method got a Harmony postfix. Repeated full
        /// scene scans are then skipped, and only the initial or post-restore scan runs.
        /// </summary>
        private bool holoHooked;

        /// <summary>
        /// Queue filled by OnHologramSeen and drained into holos on the next SyncPrices call.
        /// </summary>
        private readonly List<Component> holoNew = new List<Component>();
        /// <summary>
        /// Every component ever queued. It stops the same hologram from being queued twice and is
        /// cleared by ForgetHolo and RestorePrices.
        /// </summary>
        private readonly HashSet<Component> holoKnown = new HashSet<Component>();
        private readonly List<Transform> tmpTransforms = new List<Transform>();
        private bool holoNeedsScan = true; // catch holograms that already exist
        /// <summary>
        /// Shared hit buffer for RaycastNonAlloc, so at most 16 hits per ray are seen. RayBlocker
        /// treats any hit outside the hologram's own root as blocking, so the order of hits does
        /// not matter.
        /// </summary>
        private readonly RaycastHit[] rayHits = new RaycastHit[16];

        /// <summary>
        /// One static block reused for every TextMeshPro renderer. ApplyHoloLook reloads it from
        /// each renderer with GetPropertyBlock before editing it.
        /// </summary>
        private static readonly MaterialPropertyBlock flatFaceBlock = new MaterialPropertyBlock();
        private static readonly int FaceTexId = Shader.PropertyToID("_FaceTex");
        private static readonly int FaceColorId = Shader.PropertyToID("_FaceColor");

        // second camera for the overlay layer (numbers + prices share it)
        private Camera overlayCam;
        private GameObject dmgGo;
        private ParticleSystem dmgPs;
        private int dmgOrigLayer;
        /// <summary>
        /// Starts far in the past, so the overlay camera stays off until a damage particle is seen.
        /// </summary>
        private float dmgLastActive = -999f;
        /// <summary>
        /// The spare layer shared by damage numbers and prices, or -1 while none has been chosen.
        /// Once picked, it is never changed.
        /// </summary>
        private int dmgLayer = -1;
        /// <summary>
        /// While the particle system is not yet found, FindObjectOfType runs at most twice a
        /// second.
        /// </summary>
        private float nextDmgSearch;
        private float nextFullscreenCheck;
        // --- internals ---
        private Texture2D testTex;
        private RenderTexture rt;
        /// <summary>
        /// HDR state the texture was created with. A change forces a full release and recreation in
        /// EnsureTexture.
        /// </summary>
        private bool rtHdr;
        private Upscaler upscaler;
        /// <summary>
        /// One entry per rig whose scene camera has been moved to SceneCamDepth and redirected to
        /// the texture. Only rigs listed here are touched by EnforceTarget, ReleaseTargets and
        /// AssignTargets.
        /// </summary>
        private readonly Dictionary<CameraRigController, RigState> states = new Dictionary<CameraRigController, RigState>();
        private readonly List<CameraRigController> deadRigs = new List<CameraRigController>();
        private bool isActive;
        /// <summary>
        /// Set at the end of Awake. OnDestroy clears it only if it still refers to this object.
        /// </summary>
        internal static InternalResolutionDownscalingPlugin Instance;
        private Harmony harmony;

        /// <summary>
        /// What Deactivate needs to put one rig's cameras back: the scene camera's depth and
        /// culling mask, plus the UI camera's clear flags if they were changed.
        /// </summary>
        private class RigState
        {
            public Camera sceneCam;
            public Camera uiCam;
            public float originalSceneDepth;
            public int originalSceneMask;
            public CameraClearFlags originalUiClear;
            /// <summary>
            /// originalUiClear is meaningful only when this is true, because the UI clear flags are
            /// changed only when they were Skybox or SolidColor.
            /// </summary>
            public bool uiClearChanged;
        }

        /// <summary>
        /// Binds every config entry first, because the cameras and callbacks created below read
        /// them. It then creates the disabled upscaler and overlay cameras, adds the two helper
        /// components and subscribes to global camera and application events. Harmony patching
        /// comes last, and an exception there is swallowed, so the plugin still runs unpatched.
        /// </summary>
        private void Awake()
        {
            enabledCfg = Config.Bind("General", "Enabled", true,
                "Turn this off (or set render scale to exactly 1.0) to render the game normally.");
            scaleCfg = Config.Bind("General", "RenderScale", 1.0f, new ConfigDescription(
                "Internal 3D resolution multiplier. 0.5 = half resolution, 1.0 = native, 2.0 = supersampled. The UI is never scaled.",
                new AcceptableValueRange<float>(0.01f, 2f)));
            customResCfg = Config.Bind("General", "UseCustomResolution", false,
                "Ignore RenderScale and render the 3D scene at exactly CustomWidth x CustomHeight pixels. Keep the same aspect ratio as your screen or the image will be stretched and the field of view will change.");
            customWidthCfg = Config.Bind("General", "CustomWidth", 1920, new ConfigDescription(
                "Internal render width in pixels (used when UseCustomResolution is on).",
                new AcceptableValueRange<int>(16, 8192)));
            customHeightCfg = Config.Bind("General", "CustomHeight", 1080, new ConfigDescription(
                "Internal render height in pixels (used when UseCustomResolution is on).",
                new AcceptableValueRange<int>(16, 8192)));
            pausedFpsCfg = Config.Bind("General", "PausedFpsLimit", 60, new ConfigDescription(
                "Cap the frame rate while the game is paused (0 = no cap). Has no effect if VSync is on (VSync already sets the frame rate).",
                new AcceptableValueRange<int>(0, 500)));
            clearBackbufferCfg = Config.Bind("Troubleshooting", "ClearBackbuffer", false,
                "Clear the screen to black before drawing the upscaled image. Prevents after-images from semi-transparent pixels. Turn on if you see after-images; leave off if the screen goes black or flickers.");
            opaqueMatCfg = Config.Bind("Troubleshooting", "OpaqueUpscaleMaterial", true,
                "Draw the upscaled image with a blend-off copy shader (Hidden/BlitCopy) instead of Unity's default alpha-blended one, so the scene's alpha channel is ignored. This is the proper fix for both after-images and dark outlines. Only used with UseDrawTexture. Check the log for 'Opaque copy material created'.");
            noAlphaCfg = Config.Bind("Troubleshooting", "NoAlphaSceneTexture", false,
                "Fallback if OpaqueUpscaleMaterial can't find its shader: render the scene into a texture with no alpha channel (R11G11B10) so alpha is always 1. May affect effects that rely on scene alpha.");
            damageNumbersCfg = Config.Bind("General", "UnscaledDamageNumbers", true,
                "Draw damage numbers at native resolution (like the UI) instead of through the scaled 3D image.");
            pricesCfg = Config.Bind("General", "UnscaledInteractablePrices", false,
                "Draw the price shown near chests, shrines and other interactables at native resolution instead of through the scaled 3D image.");
            flipCfg = Config.Bind("Troubleshooting", "FlipVertical", true,
                "Flip the upscaled image vertically. Leave on unless the image appears upside down.");
            releaseCfg = Config.Bind("Troubleshooting", "ReleaseTargetDuringUpdate", true,
                "Detach the scene camera from the render texture while the game's Update/LateUpdate scripts run, so things positioned with sceneCam.WorldToScreenPoint (enemy health bars) use screen coordinates. Turn off if the image looks wrong; health bars will then disappear again.");
            overlayCamCfg = Config.Bind("Troubleshooting", "OverlayCameraRender", true,
                "Diagnostic: when off, the camera that draws the unscaled damage numbers and prices is never enabled (they will simply not be drawn).");
            overlayForwardCfg = Config.Bind("Troubleshooting", "OverlayForwardRendering", true,
                "Diagnostic: the overlay camera uses forward rendering (cheap). Turn off to make it use the game's own rendering path (deferred, slower).");
            occlusionCfg = Config.Bind("Troubleshooting", "PriceOcclusionCheck", true,
                "Switches out native resolution prices for downscaled when obscured by geometry. Turning this off will result in native resolution prices being visible through geometry.");
            priceBrightnessCfg = Config.Bind("General", "UnscaledPriceBrightness", 1.3f,
                new ConfigDescription("Brightness multiplier for the price text rendered at native resolution.",
                    new AcceptableValueRange<float>(0.5f, 3f)));
            filterCfg = Config.Bind("General", "UpscaleFilter", FilterMode.Point,
                "How the scaled image is stretched to the screen. Point = crisp pixels, Bilinear = smooth.");
            exclusiveFullscreenCfg = Config.Bind("General", "ExclusiveFullscreen", false,
                "Force exclusive fullscreen instead of the game's default borderless window.");
            // Forced, so that turning the option off also switches the window back to
            // FullScreenWindow; the periodic check only acts while the option is on.
            exclusiveFullscreenCfg.SettingChanged += (sender, args) => ApplyFullscreenMode(force: true);
            drawTextureCfg = Config.Bind("Troubleshooting", "UseDrawTexture", true,
                "Upscale with Graphics.DrawTexture instead of Graphics.Blit. On some setups Graphics.Blit to the backbuffer never shows up or stays smooth even with UpscaleFilter = Point, while DrawTexture gives crisp pixels. Turn off to fall back to Blit.");
            testPatternCfg = Config.Bind("Troubleshooting", "TestPattern", false,
                "Diagnostic: draw a coarse checkerboard through the upscaler instead of the game image.");
            increaseKeyCfg = Config.Bind("Hotkeys", "IncreaseScale", new KeyboardShortcut(KeyCode.None),
                "Raise the render scale by one step.");
            decreaseKeyCfg = Config.Bind("Hotkeys", "DecreaseScale", new KeyboardShortcut(KeyCode.None),
                "Lower the render scale by one step.");
            stepCfg = Config.Bind("Hotkeys", "Step", 0.05f,
                new ConfigDescription("How much each hotkey press changes the scale.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));

            // Registration with the options UI happens only when that plugin is loaded. The soft
            // dependency makes BepInEx load it before this one whenever it is present.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGuid))
                RiskOfOptionsCompat.Register(
                    enabledCfg, scaleCfg, customResCfg, customWidthCfg, customHeightCfg,
                    pausedFpsCfg, clearBackbufferCfg, opaqueMatCfg, noAlphaCfg,
                    filterCfg, exclusiveFullscreenCfg, damageNumbersCfg, pricesCfg, drawTextureCfg, testPatternCfg,
                    flipCfg, releaseCfg, overlayCamCfg, overlayForwardCfg, occlusionCfg, priceBrightnessCfg,
                    increaseKeyCfg, decreaseKeyCfg);

            // --- upscaler camera: draws the scaled image to the full-res device ---
            GameObject upscalerGo = new GameObject("InternalResolutionDownscaling_Upscaler");
            upscalerGo.transform.SetParent(transform, false);
            Camera upCam = upscalerGo.AddComponent<Camera>();
            // This camera draws no scene objects and starts disabled. EnsureTexture enables it,
            // sets whether it clears, and feeds its Upscaler component each frame.
            upCam.cullingMask = 0;
            upCam.clearFlags = CameraClearFlags.Nothing;
            upCam.backgroundColor = Color.black;
            upCam.depth = UpscalerDepth;
            upCam.allowHDR = false;
            upCam.allowMSAA = false;
            upCam.useOcclusionCulling = false;
            upCam.renderingPath = RenderingPath.Forward;
            upCam.depthTextureMode = DepthTextureMode.None;
            upCam.allowDynamicResolution = false;
            upCam.enabled = false;
            upscaler = upscalerGo.AddComponent<Upscaler>();
            upscaler.cam = upCam;
            // Lookup failures at startup are swallowed. EnsureTexture retries once a second while
            // opaqueMat is still null and the option is on.
            try
            {
                Shader opaqueShader = FindOpaqueCopyShader();
                if (opaqueShader != null)
                {
                    opaqueMat = new Material(opaqueShader) { hideFlags = HideFlags.HideAndDontSave };
                }
            }
            catch (Exception) { }

            // second camera for the unscaled damage numbers
            GameObject overlayGo = new GameObject("InternalResolutionDownscaling_DamageNumbers");
            overlayGo.transform.SetParent(transform, false);
            overlayCam = overlayGo.AddComponent<Camera>();
            // The mask stays 0 until SyncOverlayObjects picks a spare layer. Clearing only depth
            // keeps the upscaled image underneath, while the overlay objects are depth-tested
            // among themselves.
            overlayCam.cullingMask = 0;
            overlayCam.clearFlags = CameraClearFlags.Depth;
            overlayCam.depth = UpscalerDepth + 1;
            overlayCam.allowHDR = false;
            overlayCam.allowMSAA = false;
            overlayCam.useOcclusionCulling = false;
            overlayCam.renderingPath = RenderingPath.Forward;
            overlayCam.depthTextureMode = DepthTextureMode.None;
            overlayCam.allowDynamicResolution = false;
            overlayCam.enabled = false;

            gameObject.AddComponent<TargetGateEarly>().plugin = this;

            gameObject.AddComponent<TargetGateLate>().plugin = this;

            // These fire for every camera in the process. EnforceTarget filters out anything that
            // is not the overlay camera or an adopted scene camera.
            Camera.onPreCull += OnAnyCamPreCull;
            Application.wantsToQuit += OnWantsToQuit;
            Application.quitting += OnQuitting;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            Camera.onPreRender += OnAnyCamPreRender;
            Instance = this;

            // patch every public WorldToScreenPoint overload that returns a Vector3
            try
            {
                harmony = new Harmony(PluginGuid);
                foreach (MethodInfo mi in typeof(Camera).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only overloads named WorldToScreenPoint that return Vector3 are patched, so
                    // every such public instance overload gets the same prefix and postfix.
                    if (mi.Name != nameof(Camera.WorldToScreenPoint) || mi.ReturnType != typeof(Vector3))
                        continue;
                    harmony.Patch(mi, prefix: new HarmonyMethod(typeof(WorldToScreenFix), nameof(WorldToScreenFix.Prefix)),
                        postfix: new HarmonyMethod(typeof(WorldToScreenFix), nameof(WorldToScreenFix.Postfix)));
                }
            }
            catch (Exception) { }
        }

        // opaque copy shader: Shader.Find first, then every loaded shader by name
        private Shader FindOpaqueCopyShader()
        {
            try
            {
                Shader s = Shader.Find("Hidden/BlitCopy");
                if (s != null && s.isSupported)
                    return s;
            }
            catch (Exception) { }
            // Runs when Shader.Find returned nothing, returned an unsupported shader or threw.
            // Every loaded Shader object is then checked for the same name.
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s && s.name == "Hidden/BlitCopy" && s.isSupported)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Reports how many screen pixels one texture pixel spans on each axis, for a camera
        /// currently drawing into the texture. For example, a 1920x1080 screen at scale 0.5 gives a
        /// 960x540 texture and fx = fy = 2. If the plugin is inactive or the camera targets
        /// anything else, it returns false with both factors at 1.
        /// </summary>
        internal bool TryGetProjectionFactor(Camera c, out float fx, out float fy)
        {
            fx = fy = 1f;
            if (!isActive || rt == null || c == null || c.targetTexture != rt)
                return false;
            fx = (float)Screen.width / rt.width;
            fy = (float)Screen.height / rt.height;
            return true;
        }

        /// <summary>
        /// Removes the patches and all global subscriptions before undoing camera changes. A
        /// destroyed plugin therefore stops receiving camera callbacks, and the frame rate, layers,
        /// depths and texture are all put back.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchAll(PluginGuid);
            if (Instance == this) Instance = null;
            Camera.onPreCull -= OnAnyCamPreCull;
            Camera.onPreRender -= OnAnyCamPreRender;
            Application.wantsToQuit -= OnWantsToQuit;
            Application.quitting -= OnQuitting;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            RestoreFpsLimit();
            Deactivate();
        }

        // ---- paused FPS limit ----
        private bool OnWantsToQuit() { exiting = true; RestoreFpsLimit(); return true; }
        /// <summary>
        /// Three quit paths (wantsToQuit, quitting and the OnApplicationQuit message) all mark the
        /// exit and lift the cap, so the saved frame rate is back whichever of them runs first.
        /// </summary>
        private void OnQuitting() { exiting = true; RestoreFpsLimit(); }
        private void OnApplicationQuit() { exiting = true; RestoreFpsLimit(); }

        /// <summary>
        /// A scene change while the cap is active restores the saved rate and marks an override, so
        /// the cap is not reapplied until the game is next seen unpaused.
        /// </summary>
        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            if (fpsLimited) fpsUserOverride = true;
            RestoreFpsLimit();
        }

        /// <summary>
        /// Does nothing unless the cap is active, so repeated calls from several quit paths write
        /// savedTargetFps at most once.
        /// </summary>
        private void RestoreFpsLimit()
        {
            if (!fpsLimited) return;
            fpsLimited = false;
            Application.targetFrameRate = savedTargetFps;
        }

        /// <summary>
        /// Both render stages funnel into EnforceTarget. The stage text lets it run occlusion only
        /// at pre-cull.
        /// </summary>
        private void OnAnyCamPreRender(Camera c) { EnforceTarget(c, "Camera.onPreRender"); }
        private void OnAnyCamPreCull(Camera c) { EnforceTarget(c, "Camera.onPreCull"); }

        /// <summary>
        /// Copies pose, field of view, clip planes and viewport from the first live scene camera in
        /// the rig table, so overlay objects line up with the scaled scene. Only that one rig is
        /// matched.
        /// </summary>
        private void SyncOverlay()
        {
            foreach (var kv in states)
            {
                Camera cam = kv.Value.sceneCam;
                if (cam)
                {
                    overlayCam.transform.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);
                    overlayCam.fieldOfView = cam.fieldOfView;
                    overlayCam.nearClipPlane = cam.nearClipPlane;
                    overlayCam.farClipPlane = cam.farClipPlane;
                    overlayCam.rect = cam.rect;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs every active frame. It restores whichever overlay feature is switched off, chooses
        /// the spare layer once, finds the damage particle system, tracks prices, and enables the
        /// overlay camera only while something needs it.
        /// </summary>
        private void SyncOverlayObjects()
        {
            bool wantNumbers = damageNumbersCfg.Value;
            bool wantPrices = pricesCfg.Value;
            if (!wantNumbers) RestoreDamageNumbers();
            if (!wantPrices) RestorePrices();
            if (!wantNumbers && !wantPrices)
            {
                overlayCam.enabled = false;
                return;
            }

            if (dmgLayer < 0)
            {
                // The highest unnamed layer from 31 down to 8 is taken. For example, if 31 and 30
                // have names and 29 does not, layer 29 is used.
                for (int l = 31; l >= 8; l--)
                {
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                    {
                        dmgLayer = l;
                        break;
                    }
                }
                if (dmgLayer < 0)
                {
                    // If every layer from 8 to 31 has a name, the least populated one among active
                    // GameObjects is chosen. Ties keep the higher layer, because the comparison is
                    // strict and the scan runs downward.
                    int[] counts = new int[32];
                    foreach (var g in FindObjectsOfType<GameObject>()) counts[g.layer]++;
                    int best = -1;
                    for (int l = 31; l >= 8; l--)
                        if (best < 0 || counts[l] < counts[best]) best = l;
                    dmgLayer = best;
                }
                // The overlay camera renders only this layer. EnforceTarget removes the same bit
                // from the scene cameras, so each object is drawn only once.
                overlayCam.cullingMask = 1 << dmgLayer;
            }

            if (wantNumbers && !dmgGo && Time.unscaledTime >= nextDmgSearch)
            {
                nextDmgSearch = Time.unscaledTime + 0.5f;
                DamageNumberManager mgr = FindObjectOfType<DamageNumberManager>();
                if (mgr)
                {
                    // probe the private `ps` field first: it's the actual
                    // particle system
                    ParticleSystem found = null;
                    // The private field is read through reflection. If it is absent or holds no
                    // particle system, components on the manager itself and then on its children
                    // (inactive ones included) are tried.
                    FieldInfo f = typeof(DamageNumberManager).GetField("ps", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (f != null && typeof(ParticleSystem).IsAssignableFrom(f.FieldType))
                        found = f.GetValue(mgr) as ParticleSystem;
                    if (!found) found = mgr.GetComponent<ParticleSystem>();
                    if (!found) found = mgr.GetComponentInChildren<ParticleSystem>(true); // include inactive
                    if (found)
                    {
                        dmgGo = found.gameObject;
                        dmgPs = found;
                        dmgOrigLayer = dmgGo.layer;
                        // The whole hierarchy moves to the spare layer. RestoreDamageNumbers later
                        // puts every child back to the root's original layer.
                        foreach (Transform t in dmgGo.GetComponentsInChildren<Transform>(true))
                            t.gameObject.layer = dmgLayer;
                    }
                }
            }

            if (wantPrices) SyncPrices();

            // Brightness is pushed to holograms already on the overlay only when the setting
            // changes. Holograms moving to the overlay get the current value through SetHoloLayer.
            if (wantPrices && !Mathf.Approximately(appliedPriceBrightness, priceBrightnessCfg.Value))
            {
                appliedPriceBrightness = priceBrightnessCfg.Value;
                foreach (var kv in holos)
                    if (kv.Value.onOverlay) ApplyHoloLook(kv.Value);
            }

            // The camera stays on for 0.25 seconds after the last live particle. With the last
            // particle at t=10.0, it switches off from t=10.25 unless holograms still need it.
            if (dmgPs && dmgPs.particleCount > 0) dmgLastActive = Time.unscaledTime;
            RenderingPath want = overlayForwardCfg.Value ? RenderingPath.Forward : RenderingPath.UsePlayerSettings;
            if (overlayCam.renderingPath != want) overlayCam.renderingPath = want;
            overlayCam.enabled = overlayCamCfg.Value && ((Time.unscaledTime - dmgLastActive) < 0.25f || HoloWantsCamera());
        }

        /// <summary>
        /// Resolves the hologram type and hooks it once. It scans the scene when a scan is pending,
        /// or every 0.5 seconds if hooking failed, then drains the queue into holos. On each 0.5
        /// second tick it also refreshes living entries and forgets destroyed ones.
        /// </summary>
        private void SyncPrices()
        {
            if (!costHoloTypeResolved)
            {
                costHoloTypeResolved = true;
                costHoloType = typeof(DamageNumberManager).Assembly.GetType("RoR2.CostHologramContent");
                if (costHoloType != null) holoHooked = HookHologram(costHoloType);
            }
            if (costHoloType == null) return;

            float now = Time.unscaledTime;
            bool scan = now >= nextHoloScan;
            if (scan) nextHoloScan = now + 0.5f;
            // OnHologramSeen ignores input until the plugin is active, so the first pass or a pass
            // after RestorePrices picks up holograms that already exist.
            if (holoNeedsScan || (!holoHooked && scan))
            {
                holoNeedsScan = false;
                foreach (UnityEngine.Object o in FindObjectsOfType(costHoloType))
                    OnHologramSeen(o);
            }

            // Queued components may have been destroyed or tracked already since they were queued,
            // so both cases are skipped.
            for (int i = 0; i < holoNew.Count; i++)
                if (holoNew[i] && !holos.ContainsKey(holoNew[i])) AddHolo(holoNew[i]);
            holoNew.Clear();
            if (scan)
            {
                holoDead.Clear();
                foreach (var kv in holos)
                {
                    if (!kv.Key) { holoDead.Add(kv.Key); continue; }
                    RefreshHolo(kv.Value);
                }
                foreach (Component c in holoDead) ForgetHolo(c);
            }
        }

        /// <summary>
        /// A new entry starts off the overlay. RefreshHolo records every child's current layer, and
        /// UpdateHoloOcclusion decides later whether the hologram moves.
        /// </summary>
        private void AddHolo(Component comp)
        {
            HoloState h = new HoloState { comp = comp };
            holos[comp] = h;
            RefreshHolo(h);
        }

        /// <summary>
        /// Decrements the overlay counter only if the entry was on the overlay, keeping
        /// overlayHolos equal to the number of entries with onOverlay set.
        /// </summary>
        private void ForgetHolo(Component comp)
        {
            if (holos.TryGetValue(comp, out HoloState h))
            {
                if (h.onOverlay) overlayHolos--;
                holos.Remove(comp);
            }
            holoKnown.Remove(comp);
        }

        /// <summary>
        /// Records the original layer of any transform seen for the first time. While the hologram
        /// is on the overlay, it moves new children, and any whose layer was changed back, onto the
        /// spare layer. Renderers are collected again, inactive ones included, because text objects
        /// can appear or change between refreshes.
        /// </summary>
        private void RefreshHolo(HoloState h)
        {
            if (!h.comp) return;
            h.comp.GetComponentsInChildren<Transform>(true, tmpTransforms);
            for (int i = 0; i < tmpTransforms.Count; i++)
            {
                Transform t = tmpTransforms[i];
                if (!h.orig.ContainsKey(t))
                {
                    h.orig[t] = t.gameObject.layer;
                    if (h.onOverlay && dmgLayer >= 0) t.gameObject.layer = dmgLayer;
                }
                else if (h.onOverlay && dmgLayer >= 0 && t.gameObject.layer != dmgLayer)
                    t.gameObject.layer = dmgLayer;
            }
            tmpTransforms.Clear();
            // The renderer list is what FindOccluder measures and what ApplyHoloLook tints. While
            // it is null, both do nothing.
            h.renderers = h.comp.GetComponentsInChildren<Renderer>(true);
            if (h.onOverlay) ApplyHoloLook(h);
        }

        /// <summary>
        /// Does nothing when the state is unchanged or no spare layer exists. The counter is
        /// therefore adjusted only on a real transition.
        /// </summary>
        private void SetHoloLayer(HoloState h, bool overlay)
        {
            if (h.onOverlay == overlay || dmgLayer < 0) return;
            h.onOverlay = overlay;
            // Moving to the overlay sends every recorded transform to the spare layer. Moving back
            // restores each transform's recorded layer, and destroyed transforms are skipped.
            overlayHolos += overlay ? 1 : -1;
            foreach (var kv in h.orig)
                if (kv.Key) kv.Key.gameObject.layer = overlay ? dmgLayer : kv.Value;
            ApplyHoloLook(h);
        }

        /// <summary>
        /// Only affects renderers whose shared shader name contains TextMeshPro. While the hologram
        /// is on the overlay, the face texture becomes plain white and the face color becomes the
        /// brightness as grey. For example, 1.3 gives (1.3, 1.3, 1.3, 1). A property block is used,
        /// so the shared material is left untouched.
        /// </summary>
        private void ApplyHoloLook(HoloState h)
        {
            if (h.renderers == null) return;
            foreach (Renderer r in h.renderers)
            {
                if (!r) continue;
                Material m = r.sharedMaterial; // never instantiates
                if (m && m.shader && m.shader.name.IndexOf("TextMeshPro", StringComparison.Ordinal) >= 0)
                {
                    if (h.onOverlay)
                    {
                        // The block is reloaded from this renderer first, so overrides it already
                        // carries are kept along with the two set here.
                        r.GetPropertyBlock(flatFaceBlock);
                        flatFaceBlock.SetTexture(FaceTexId, Texture2D.whiteTexture);
                        float br = priceBrightnessCfg.Value;
                        flatFaceBlock.SetColor(FaceColorId, new Color(br, br, br, 1f));
                        r.SetPropertyBlock(flatFaceBlock);
                    }
                    else r.SetPropertyBlock(null);
                }
            }
        }

        /// <summary>
        /// True while any hologram is on the overlay, or while any has one or more consecutive
        /// unblocked checks. The latter also covers the case where the occlusion check is off,
        /// since every entry is then held at 3.
        /// </summary>
        private bool HoloWantsCamera()
        {
            if (overlayHolos > 0) return true;
            foreach (var kv in holos)
                if (kv.Value.clearFrames > 0) return true;
            return false;
        }

        /// <summary>
        /// Switching uses hysteresis. A blocked result sends the hologram back into the scaled
        /// image at once and resets its count, while three consecutive clear results are needed
        /// before it moves to native resolution. The sequence clear, clear, blocked, clear
        /// therefore leaves it scaled with a count of 1.
        /// </summary>
        private void UpdateHoloOcclusion(Camera cam)
        {
            if (dmgLayer < 0) return;
            Transform camT = cam.transform;
            Vector3 eye = camT.position;
            bool doCheck = occlusionCfg.Value;
            foreach (var kv in holos)
            {
                HoloState h = kv.Value;
                if (!h.comp) continue;
                // With the check off, every tracked hologram goes straight to the overlay and
                // stays visible through geometry.
                if (!doCheck) { h.clearFrames = 3; SetHoloLayer(h, true); continue; }

                Collider blocker = FindOccluder(eye, camT, h);
                if (blocker != null)
                {
                    h.clearFrames = 0;
                    SetHoloLayer(h, false);
                }
                else if (++h.clearFrames >= 3)
                {
                    SetHoloLayer(h, true);
                }
            }
        }

        // ray: hit between camera and point, ignoring the hologram's own root
        private Collider RayBlocker(Vector3 eye, Vector3 p, Transform ownRoot)
        {
            // The ray runs from the camera toward the point and stops 0.25 units short of it, so a
            // point 10 units away is tested up to 9.75. Points closer than 0.5 units give a
            // non-positive range and are reported as unblocked. Trigger colliders are ignored.
            Vector3 dir = p - eye;
            float dist = dir.magnitude;
            float maxDist = dist - 0.25f;
            if (maxDist < 0.25f) return null; // target is on top of the camera

            int n = Physics.RaycastNonAlloc(eye, dir / dist, rayHits, maxDist,
                GetOcclusionMask(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = rayHits[i].collider;
                if (!c) continue;
                if (ownRoot && c.transform.root == ownRoot) continue;
                return c;
            }
            return null;
        }

        /// <summary>
        /// Combines the bounds of the hologram's enabled, active renderers and casts five rays: one
        /// to the centre and four to points offset along the camera's right and up axes. A blocked
        /// centre decides on its own. Otherwise at least two of the four offset rays must be
        /// blocked, and the first blocker found is returned.
        /// </summary>
        private Collider FindOccluder(Vector3 eye, Transform camT, HoloState h)
        {
            if (h.renderers == null) return null; // RefreshHolo hasn't run yet
            bool any = false;
            Bounds b = default;
            for (int i = 0; i < h.renderers.Length; i++)
            {
                Renderer r = h.renderers[i];
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return null;

            Vector3 right = camT.right, up = camT.up;
            Vector3 ext = b.extents;
            // Half the bounds' width and height as seen along the camera's right and up axes,
            // shrunk to 80%. With right = (1,0,0) and extents (0.5, 0.2, 0.1), rx = 0.5 × 0.8 =
            // 0.4.
            float rx = (Mathf.Abs(right.x) * ext.x + Mathf.Abs(right.y) * ext.y + Mathf.Abs(right.z) * ext.z) * 0.8f;
            float uy = (Mathf.Abs(up.x) * ext.x + Mathf.Abs(up.y) * ext.y + Mathf.Abs(up.z) * ext.z) * 0.8f;

            Vector3 c0 = b.center;
            Transform ownRoot = h.comp.transform.root;
            Collider first = null;
            int blocked = 0;
            for (int i = 0; i < 5; i++)
            {
                Vector3 c = c0;
                if (i == 1) c += right * rx;
                else if (i == 2) c -= right * rx;
                else if (i == 3) c += up * uy;
                else if (i == 4) c -= up * uy;
                Collider col = RayBlocker(eye, c, ownRoot);
                if (col == null) continue;
                if (i == 0) return col; // center is sacred
                if (first == null) first = col;
                blocked++;
            }
            return blocked >= 2 ? first : null;
        }

        private int GetOcclusionMask()
        {
            // Computed on first use and cached afterwards. UpdateHoloOcclusion only runs once a
            // spare layer exists, so that layer is always part of the ignored set.
            if (occlusionMask != -2) return occlusionMask;
            int ignore = LayerMask.GetMask(
                "Debris", "Projectile", "Pickup", "Ragdoll",
                "Bullet", "Fluid", "NoCollision", "UI", "TransparentFX", "Water");
            if (dmgLayer >= 0) ignore |= 1 << dmgLayer;
            occlusionMask = Physics.DefaultRaycastLayers & ~ignore;
            return occlusionMask;
        }

        /// <summary>
        /// Attaches the same postfix to each parameterless instance method from the list that the
        /// type itself declares. Each patch failure is swallowed, and the result is true if at
        /// least one method was patched.
        /// </summary>
        private bool HookHologram(Type t)
        {
            if (harmony == null) return false;
            int hooked = 0;
            const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (string name in new[] { "Awake", "OnEnable", "Start", "FixedUpdate", "Update" })
            {
                MethodInfo mi = t.GetMethod(name, bf, null, Type.EmptyTypes, null);
                if (mi == null) continue;
                try
                {
                    harmony.Patch(mi, postfix: new HarmonyMethod(typeof(HologramHook), nameof(HologramHook.Postfix)));
                    hooked++;
                }
                catch (Exception) { }
            }
            return hooked > 0;
        }

        /// <summary>
        /// Returns every recorded transform to its original layer, clears the text tint and forgets
        /// all holograms. The counter is reset and a fresh full scan is requested for the next time
        /// prices are enabled.
        /// </summary>
        private void RestorePrices()
        {
            foreach (var kv in holos)
            {
                foreach (var o in kv.Value.orig)
                    if (o.Key) o.Key.gameObject.layer = o.Value;
                kv.Value.onOverlay = false;
                ApplyHoloLook(kv.Value);
            }
            holos.Clear();
            holoNew.Clear();
            holoKnown.Clear();
            overlayHolos = 0;
            holoNeedsScan = true;
        }

        /// <summary>
        /// Turns the overlay camera off and returns the whole particle hierarchy to the root's
        /// original layer. The references are cleared so the next SyncOverlayObjects call searches
        /// again.
        /// </summary>
        private void RestoreDamageNumbers()
        {
            if (overlayCam) overlayCam.enabled = false;
            if (dmgGo)
            {
                foreach (Transform t in dmgGo.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = dmgOrigLayer;
            }
            dmgGo = null;
            dmgPs = null;
        }

        /// <summary>
        /// Runs for every camera at pre-cull and pre-render, but only while an adopted texture
        /// exists. The overlay camera gets its pose synced. Each adopted scene camera gets
        /// occlusion tests, the spare layer removed from its mask and the texture reassigned.
        /// Reassigning matters because ReleaseTargets may have detached the camera during Update.
        /// </summary>
        private void EnforceTarget(Camera c, string stage)
        {
            if (!isActive || rt == null || !rt.IsCreated()) return;
            if (c == overlayCam)
            {
                SyncOverlay();
                return;
            }
            bool firstRig = true;
            foreach (var kv in states)
            {
                bool isFirst = firstRig;
                firstRig = false;
                if (kv.Value.sceneCam != c) continue;
                // Occlusion runs once per frame: only for the first rig in dictionary order and
                // only at the pre-cull stage.
                if (isFirst && holos.Count > 0 && stage == "Camera.onPreCull")
                    UpdateHoloOcclusion(c);
                if (dmgGo || overlayHolos > 0)
                {
                    // Removing the bit changes the camera's own culling mask until Deactivate.
                    // Deactivate ORs back only the original value of that bit.
                    if (dmgLayer >= 0) c.cullingMask &= ~(1 << dmgLayer);
                }
                if (c.targetTexture != rt) c.targetTexture = rt;
            }
        }

        internal void OnHologramSeen(object o)
        {
            if (!isActive || costHoloType == null || !pricesCfg.Value) return;
            Component c = o as Component;
            // holoKnown.Add returns false for a component already queued or tracked, so duplicate
            // notifications do nothing.
            if (!c || !holoKnown.Add(c)) return;
            holoNew.Add(c);
        }

        /// <summary>
        /// When the ReleaseTargetDuringUpdate option is on, scene cameras drawing into the texture
        /// are detached. Screen-space calls made before the next render then use screen dimensions,
        /// and EnforceTarget or AssignTargets reattach the cameras.
        /// </summary>
        internal void ReleaseTargets()
        {
            if (!isActive || !releaseCfg.Value) return;
            foreach (var kv in states)
            {
                Camera cam = kv.Value.sceneCam;
                if (cam && cam.targetTexture == rt)
                    cam.targetTexture = null;
            }
        }

        /// <summary>
        /// Puts the texture back on every adopted scene camera that is not currently using it.
        /// </summary>
        internal void AssignTargets()
        {
            if (!isActive || rt == null) return;
            foreach (var kv in states)
            {
                Camera cam = kv.Value.sceneCam;
                if (cam && cam.targetTexture != rt) cam.targetTexture = rt;
            }
        }

        private class HoloState
        {
            public Component comp;
            public Renderer[] renderers;
            public bool onOverlay;
            /// <summary>
            /// Number of consecutive unblocked occlusion checks. It reaches 3 before the hologram
            /// moves to native resolution.
            /// </summary>
            public int clearFrames;
            /// <summary>
            /// Original layer of each transform the first time RefreshHolo saw it. This map is the
            /// only source used to restore layers.
            /// </summary>
            public readonly Dictionary<Transform, int> orig = new Dictionary<Transform, int>();
        }

        /// <summary>
        /// The fullscreen check runs at most once a second. Hotkeys and the frame-rate cap run even
        /// when scaling is off. The plugin is inactive when disabled, or when the scale is
        /// approximately 1 and no custom resolution is set; a custom resolution keeps it active
        /// even at scale 1.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.unscaledTime >= nextFullscreenCheck)
            {
                nextFullscreenCheck = Time.unscaledTime + 1f;
                ApplyFullscreenMode(force: false);
            }
            HandleHotkeys();
            ApplyPausedFpsLimit(IsPaused());

            if (!enabledCfg.Value || (!customResCfg.Value && Mathf.Approximately(scaleCfg.Value, 1f)))
            {
                if (isActive) Deactivate();
                return;
            }

            isActive = true;
            EnsureTexture();
            SyncRigs();
            SyncOverlayObjects();
        }

        // Re-applies exclusive fullscreen when the game leaves it. Unless
        // forced, only acts while the option is on and the game has focus.
        private void ApplyFullscreenMode(bool force)
        {
            // Only the mode changes: the current resolution width, height and refresh rate are
            // passed through unchanged. Nothing happens when the mode already matches.
            FullScreenMode want = exclusiveFullscreenCfg.Value ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
            if (!force)
            {
                if (!exclusiveFullscreenCfg.Value) return;
                if (!Application.isFocused) return;
            }
            if (Screen.fullScreenMode == want) return;
            Resolution r = Screen.currentResolution;
            Screen.SetResolution(r.width, r.height, want, r.refreshRate);
        }

        // is the game paused right now: PauseManager.isPaused via
        // reflection (resolved once), Time.timeScale as the fallback
        // where the type or member is missing
        private bool IsPaused()
        {
            // The isPaused property is preferred over a field of that name, and either must be a
            // bool. The lookup is attempted once. A getter that throws is dropped, and
            // Time.timeScale <= 0 is used from then on.
            if (!pauseResolved)
            {
                pauseResolved = true;
                try
                {
                    Type pm = typeof(DamageNumberManager).Assembly.GetType("RoR2.PauseManager");
                    if (pm != null)
                    {
                        const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                        PropertyInfo pp = pm.GetProperty("isPaused", bf);
                        FieldInfo pf = pm.GetField("isPaused", bf);
                        if (pp != null && pp.PropertyType == typeof(bool) && pp.GetGetMethod(true) != null)
                            pauseGetter = () => (bool)pp.GetValue(null, null);
                        else if (pf != null && pf.FieldType == typeof(bool))
                            pauseGetter = () => (bool)pf.GetValue(null);
                    }
                }
                catch (Exception) { pauseGetter = null; }
            }
            if (pauseGetter != null)
            {
                try { return pauseGetter(); }
                catch (Exception) { pauseGetter = null; }
            }
            return Time.timeScale <= 0f;
        }

        // is a run active right now (Run.instance): the limit only applies
        // in-game
        private bool InRun()
        {
            // Looks up the static instance property first, then a field of that name. If neither
            // exists, or reading one throws, the cap is not blocked.
            if (!runResolved)
            {
                runResolved = true;
                try
                {
                    Type t = typeof(DamageNumberManager).Assembly.GetType("RoR2.Run");
                    if (t != null)
                    {
                        const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                        PropertyInfo pp = t.GetProperty("instance", bf);
                        FieldInfo pf = t.GetField("instance", bf);
                        if (pp != null && pp.GetGetMethod(true) != null) runGetter = () => pp.GetValue(null, null);
                        else if (pf != null) runGetter = () => pf.GetValue(null);
                    }
                }
                catch (Exception) { runGetter = null; }
            }
            if (runGetter == null) return true; // type/member missing: don't block
            // The Unity object bool conversion is false for null and for destroyed objects, so a
            // torn-down run counts as no run.
            try { return (bool)(runGetter() as UnityEngine.Object); }
            catch (Exception) { runGetter = null; return true; }
        }

        // PausedFpsLimit: caps the frame rate while the game is paused.
        private void ApplyPausedFpsLimit(bool paused)
        {
            // the limit only applies with a run active
            if (!InRun() || exiting) paused = false;

            // Capping starts only after 0.3 seconds of continuous pause. A pause beginning at
            // t=5.0 is capped from the first LateUpdate at or after t=5.3, and unpausing restores
            // the saved rate.
            float now = Time.unscaledTime;
            if (paused)
            {
                if (pausedSince < 0f) pausedSince = now;
            }
            else
            {
                pausedSince = -1f;
            }
            bool settled = paused && (now - pausedSince) >= 0.3f;

            // unpaused: a fresh pause is allowed to limit again
            if (!paused) fpsUserOverride = false;

            // someone else changed the target fps while we were limiting -
            // stop limiting and keep theirs
            if (fpsLimited && Application.targetFrameRate != lastAppliedFps)
            {
                // The other writer's value is adopted as the one to keep, and the override stops
                // this code from capping again until the game unpauses.
                savedTargetFps = Application.targetFrameRate;
                fpsLimited = false;
                fpsUserOverride = true;
                return;
            }

            int limit = pausedFpsCfg.Value;
            if (settled && limit > 0 && !fpsUserOverride)
            {
                if (!fpsLimited)
                {
                    int cur = Application.targetFrameRate;
                    // If the target already equals the limit, nothing is recorded as capped, so
                    // there is nothing to restore on unpause.
                    if (cur == limit) return; // the limit is already in place
                    fpsLimited = true;
                    savedTargetFps = cur;
                }
                if (Application.targetFrameRate != limit) Application.targetFrameRate = limit;
                lastAppliedFps = limit;
            }
            else if (fpsLimited)
            {
                fpsLimited = false;
                Application.targetFrameRate = savedTargetFps;
            }
        }

        /// <summary>
        /// New values are rounded to hundredths to stop float drift, then clamped to the allowed
        /// 0.01–2 range. For example, 0.95 + 0.05 becomes exactly 1.00, which makes LateUpdate
        /// deactivate the plugin. Increase takes precedence if both keys fire in the same frame.
        /// </summary>
        private void HandleHotkeys()
        {
            if (increaseKeyCfg.Value.IsDown())
                scaleCfg.Value = Mathf.Clamp(Mathf.Round((scaleCfg.Value + stepCfg.Value) * 100f) / 100f, 0.01f, 2f);
            else if (decreaseKeyCfg.Value.IsDown())
                scaleCfg.Value = Mathf.Clamp(Mathf.Round((scaleCfg.Value - stepCfg.Value) * 100f) / 100f, 0.01f, 2f);
        }

        /// <summary>
        /// The first live rig's scene camera decides the result, and false is returned when there
        /// are no rigs.
        /// </summary>
        private static bool AnySceneCamHdr()
        {
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.sceneCam) return rig.sceneCam.allowHDR;
            }
            return false;
        }

        /// <summary>
        /// Works out the texture size, either from the custom width and height or from the screen
        /// times the scale. For example, 2560x1440 at 0.5 gives 1280x720, and both sides are
        /// clamped to 16–8192. A change of format or HDR recreates the texture, while a change of
        /// size only resizes it. The current upscaler settings are pushed every frame.
        /// </summary>
        private void EnsureTexture()
        {
            float scale = scaleCfg.Value;
            int w, h;
            if (customResCfg.Value)
            {
                w = Mathf.Clamp(customWidthCfg.Value, 16, 8192);
                h = Mathf.Clamp(customHeightCfg.Value, 16, 8192);
            }
            else
            {
                w = Mathf.Clamp(Mathf.RoundToInt(Screen.width * scale), 16, 8192);
                h = Mathf.Clamp(Mathf.RoundToInt(Screen.height * scale), 16, 8192);
            }

            bool wantHdr = AnySceneCamHdr();
            RenderTextureFormat wantFormat = wantHdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            // The no-alpha fallback overrides the HDR choice, and only when the device supports
            // the R11G11B10 float format.
            if (noAlphaCfg.Value && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float))
                wantFormat = RenderTextureFormat.RGB111110Float;

            // ReleaseTexture detaches the cameras before destroying the texture, and the rt ==
            // null branch below rebuilds it with the new format.
            if (rt != null && (rtHdr != wantHdr || rtFormat != wantFormat)) { ReleaseTexture(); }

            // Resizing in place keeps the same RenderTexture object, so cameras already pointing
            // at it stay attached.
            if (rt != null && (rt.width != w || rt.height != h))
            {
                rt.Release();
                rt.width = w;
                rt.height = h;
                rt.Create();
            }

            // retry the shader lookup once per second until it is found
            if (opaqueMatCfg.Value && opaqueMat == null && Time.unscaledTime >= nextShaderRetry)
            {
                // The retry happens at most once per second and stops once a material exists.
                nextShaderRetry = Time.unscaledTime + 1f;
                try
                {
                    Shader shader = FindOpaqueCopyShader();
                    if (shader != null)
                        opaqueMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                catch (Exception) { }
            }

            if (rt == null)
            {
                rtHdr = wantHdr;
                rtFormat = wantFormat;
                // A 24-bit depth buffer, no MSAA and no mipmaps. The texture is only sampled flat
                // by the upscaler.
                rt = new RenderTexture(w, h, 24, wantFormat)
                {
                    name = "InternalResolutionDownscaling_SceneRT",
                    antiAliasing = 1,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                    autoGenerateMips = false,
                    anisoLevel = 0,
                };
                rt.Create();
            }

            rt.filterMode = filterCfg.Value;
            rt.anisoLevel = 0;
            // The test pattern replaces only what the upscaler shows. The scene cameras still
            // render into the texture.
            upscaler.source = testPatternCfg.Value ? GetTestTexture() : rt;
            upscaler.useDrawTexture = drawTextureCfg.Value;
            upscaler.flipVertical = flipCfg.Value;
            upscaler.opaqueMat = opaqueMatCfg.Value ? opaqueMat : null;
            // SolidColor clears to the camera's black background before drawing. Nothing leaves
            // the previous backbuffer contents in place.
            upscaler.cam.clearFlags = clearBackbufferCfg.Value ? CameraClearFlags.SolidColor : CameraClearFlags.Nothing;
            upscaler.cam.enabled = true;
        }

        /// <summary>
        /// Built once as a 64x36 grid: white where x + y is even and red where it is odd, so
        /// neighbouring texels always differ. The filter mode follows the config each call, which
        /// makes Point and Bilinear easy to tell apart.
        /// </summary>
        private Texture2D GetTestTexture()
        {
            if (testTex == null)
            {
                testTex = new Texture2D(64, 36, TextureFormat.RGBA32, false)
                {
                    name = "InternalResolutionDownscaling_TestPattern",
                    wrapMode = TextureWrapMode.Clamp,
                };
                Color32[] px = new Color32[64 * 36];
                for (int y = 0; y < 36; y++)
                    for (int x = 0; x < 64; x++)
                        px[y * 64 + x] = ((x + y) & 1) == 0
                            ? new Color32(255, 255, 255, 255)
                            : new Color32(255, 0, 0, 255);
                testTex.SetPixels32(px);
                testTex.Apply(false);
            }
            testTex.filterMode = filterCfg.Value;
            return testTex;
        }

        private void ReleaseTexture()
        {
            foreach (var kv in states)
            {
                Camera cam = kv.Value.sceneCam;
                if (cam && cam.targetTexture == rt) cam.targetTexture = null;
            }
            // The upscaler's source is cleared before the texture is destroyed, and after the
            // cameras, so nothing is left referring to it.
            if (upscaler) upscaler.source = null;
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
                rt = null;
            }
        }

        /// <summary>
        /// First prunes rigs whose controller or scene camera has been destroyed. It then adopts
        /// each new rig whose scene camera has no target texture yet, recording its depth and mask
        /// and moving it to SceneCamDepth. The texture itself is attached later by EnforceTarget or
        /// AssignTargets.
        /// </summary>
        private void SyncRigs()
        {
            deadRigs.Clear();
            foreach (var kv in states)
                if (!kv.Key || !kv.Value.sceneCam) deadRigs.Add(kv.Key);
            foreach (CameraRigController key in deadRigs) states.Remove(key);

            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || !rig.sceneCam) continue;
                if (states.ContainsKey(rig)) continue;
                // A scene camera that already draws into some other texture is left alone and
                // never adopted.
                if (rig.sceneCam.targetTexture != null) continue;

                RigState state = new RigState
                {
                    sceneCam = rig.sceneCam,
                    uiCam = rig.uiCam,
                    originalSceneDepth = rig.sceneCam.depth,
                    originalSceneMask = rig.sceneCam.cullingMask,
                };
                // Original depth and mask are stored above so Deactivate can restore them.
                rig.sceneCam.depth = SceneCamDepth;

                // UI camera would clear what the upscaler just wrote
                if (state.uiCam && (state.uiCam.clearFlags == CameraClearFlags.Skybox || state.uiCam.clearFlags == CameraClearFlags.SolidColor))
                {
                    // Clearing only depth keeps the upscaled image while still letting the UI
                    // depth-test correctly.
                    state.originalUiClear = state.uiCam.clearFlags;
                    state.uiCam.clearFlags = CameraClearFlags.Depth;
                    state.uiClearChanged = true;
                }
                states[rig] = state;
            }
        }

        /// <summary>
        /// The flag is cleared first so the camera callbacks stop acting. Overlay layers are then
        /// restored before cameras, and each adopted camera gets its target, depth, overlay-layer
        /// bit and UI clear flags back. The texture is freed last and the upscaler camera is turned
        /// off.
        /// </summary>
        private void Deactivate()
        {
            isActive = false;
            RestoreDamageNumbers();
            RestorePrices();
            foreach (var kv in states)
            {
                RigState s = kv.Value;
                if (s.sceneCam)
                {
                    s.sceneCam.targetTexture = null;
                    s.sceneCam.depth = s.originalSceneDepth;
                    // EnforceTarget may have removed the overlay layer; its bit is put back as it was.
                    if (dmgLayer >= 0) s.sceneCam.cullingMask |= s.originalSceneMask & (1 << dmgLayer);
                }
                if (s.uiCam && s.uiClearChanged) s.uiCam.clearFlags = s.originalUiClear;
            }
            // Clearing the table means the next activation adopts every rig afresh and records its
            // current values again.
            states.Clear();
            ReleaseTexture();
            if (upscaler && upscaler.cam) upscaler.cam.enabled = false;
        }
    }
}
