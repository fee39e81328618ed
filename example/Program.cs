// The host's part: does what BepInEx and the game do for the plugin, with the stand-ins in stubs/.
// It loads the plugin, gives the game one camera rig, runs some frames and prints what the plugin
// did. The settings come from BepInEx/config/minozo.InternalResolutionDownscaling.cfg, which the
// plugin writes on its first run: edit it and run again.
using BepInEx.Bootstrap;
using InternalResolutionDownscaling;
using RoR2;
using System;
using UnityEngine;

Screen.width = 1920;
Screen.height = 1080;
Chainloader.PluginInfos[InternalResolutionDownscalingPlugin.PluginGuid] = new BepInEx.PluginInfo();
// The game ships the opaque copy shader the upscaler asks for.
new Shader("Hidden/BlitCopy");

InternalResolutionDownscalingPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<InternalResolutionDownscalingPlugin>();

GameObject rigGo = new GameObject("Camera Rig");
Camera sceneCam = new GameObject("Scene Camera").AddComponent<Camera>();
Camera uiCam = new GameObject("UI Camera").AddComponent<Camera>();
uiCam.clearFlags = CameraClearFlags.SolidColor;
uiCam.depth = 1f;
CameraRigController rig = rigGo.AddComponent<CameraRigController>();
rig.sceneCam = sceneCam;
rig.uiCam = uiCam;

for (int i = 0; i < 10; i++) EngineLoop.RunFrame(1f / 60f);

Console.WriteLine($"Settings: {plugin.Config.ConfigFilePath}");
RenderTexture target = sceneCam.targetTexture;
Console.WriteLine(target == null
    ? $"Scene camera: renders at native size, {Screen.width}x{Screen.height}, to the screen (depth {sceneCam.depth})"
    : $"Scene camera: renders into {target.name}, {target.width}x{target.height} {target.format} (depth {sceneCam.depth}); UI camera clears {uiCam.clearFlags}");
Console.WriteLine(Graphics.screenSource == null
    ? "Upscaler: draws nothing"
    : $"Upscaler: {Graphics.screenCall} of {Graphics.screenSource.name} ({Graphics.screenSource.width}x{Graphics.screenSource.height}, {Graphics.screenSource.filterMode}) over {Graphics.screenRect}, "
      + $"{(Graphics.screenFlipped ? "flipped" : "not flipped")}, material {(Graphics.screenMaterial ? Graphics.screenMaterial.shader.name : "none")}");
Vector3 point = new Vector3(1f, 1f, 10f);
Console.WriteLine($"WorldToScreenPoint{point} = {sceneCam.WorldToScreenPoint(point)}");
