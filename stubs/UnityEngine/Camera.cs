// Stand-in for Unity's Camera: the properties scripts set, the render callbacks and a perspective
// WorldToScreenPoint. Unity cannot run here; nothing is drawn, but the projection is computed.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;

        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowDynamicResolution { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // As in the engine, the one-argument form calls the two-argument one. Not inlined, so a
        // Harmony patch on either is seen at every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return WorldToScreenPoint(position, MonoOrStereoscopicEye.Mono);
        }

        // Pixels of the camera's target: the target texture's size when set, else the screen's. z
        // is the distance in front of the camera.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            Vector3 d = position - transform.position;
            float z = Vector3.Dot(d, transform.forward);
            float tan = (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
            float ny = Vector3.Dot(d, transform.up) / (z * tan);
            float nx = Vector3.Dot(d, transform.right) / (z * tan * w / h);
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, z);
        }
    }
}
