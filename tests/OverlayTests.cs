using RoR2;
using UnityEngine;
using Xunit;

namespace InternalResolutionDownscaling.Tests
{
    public class OverlayTests
    {
        // A game script that reads the scene camera during Update, as health bars do.
        private class Probe : MonoBehaviour
        {
            public Camera cam;
            public RenderTexture seenTarget;
            public Vector3 seenPoint;

            private void Update()
            {
                // Reads inside Update, the window in which ReleaseTargetDuringUpdate acts, so it
                // records what game scripts see then.
                seenTarget = cam.targetTexture;
                seenPoint = cam.WorldToScreenPoint(new Vector3(0f, 0f, 10f));
            }
        }

        [Fact]
        public void WorldToScreenPointAnswersInScreenPixelsOnceThroughEitherOverload()
        {
            using (Host host = new Host())
            {
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);
                // 1920 x 0.5 gives the 960-pixel-wide target.
                Assert.Equal(960, host.sceneCam.targetTexture.width);
                Vector3 centre = new Vector3(0f, 0f, 10f);
                // A point 10 units straight ahead lands at the centre of the 1920x1080 screen,
                // (960, 540), not at the centre of the 960x540 target, (480, 270). Both overloads
                // must give the same answer.
                Assert.Equal(new Vector3(960f, 540f, 10f), host.sceneCam.WorldToScreenPoint(centre));
                Assert.Equal(new Vector3(960f, 540f, 10f), host.sceneCam.WorldToScreenPoint(centre, MonoOrStereoscopicEye.Mono));
            }
        }

        [Fact]
        public void ReleaseTargetDuringUpdateDetachesTheSceneCameraWhileScriptsRun()
        {
            using (Host host = new Host())
            {
                Probe probe = new GameObject("Health Bars").AddComponent<Probe>();
                probe.cam = host.sceneCam;
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);
                // During Update the scene camera shows no target, yet its points still come out in
                // full-screen pixels.
                Assert.Null(probe.seenTarget);
                Assert.Equal(new Vector3(960f, 540f, 10f), probe.seenPoint);
                RenderTexture rt = host.sceneCam.targetTexture;
                Assert.NotNull(rt);

                host.Set("Troubleshooting", "ReleaseTargetDuringUpdate", false);
                host.Frames(1);
                // With the option off, the target stays attached through Update and the probe sees
                // the same texture; screen points are unchanged.
                Assert.Same(rt, probe.seenTarget);
                Assert.Equal(new Vector3(960f, 540f, 10f), probe.seenPoint);
            }
        }

        /// <summary>
        /// Builds a manager with live particles and a child, so the root's layer and the child's
        /// layer can both be checked.
        /// </summary>
        private static (ParticleSystem ps, GameObject child) DamageNumbers()
        {
            GameObject go = new GameObject("DamageNumberManager");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            go.AddComponent<DamageNumberManager>();
            GameObject child = new GameObject("Trail");
            child.transform.SetParent(go.transform, false);
            // Five live particles keep the overlay camera on.
            ps.particleCount = 5;
            return (ps, child);
        }

        [Fact]
        public void DamageNumbersMoveToTheOverlayLayerThatTheOverlayCameraAloneDraws()
        {
            using (Host host = new Host())
            {
                // With layer 31 named, the plugin takes 30 instead, as asserted below; in the next
                // test 31 is unnamed and is used.
                LayerMask.layerNames[31] = "Taken";
                var (ps, child) = DamageNumbers();
                // (0, 0.6, 0, 0.8) is a unit quaternion (0.36 + 0.64 = 1), so the overlay camera's
                // copy of this pose can be compared exactly.
                host.sceneCam.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), new Quaternion(0f, 0.6f, 0f, 0.8f));
                host.sceneCam.fieldOfView = 75f;
                host.Set("General", "RenderScale", 0.5f);
                host.Frames(2);

                Camera overlay = host.plugin.GetComponentsInChildren<Camera>(true)[1];
                // The manager and its child both move to the overlay layer.
                Assert.Equal(30, ps.gameObject.layer);
                Assert.Equal(30, child.layer);
                // The overlay camera draws layer 30 alone and the scene camera stops drawing it,
                // so the numbers are drawn only once.
                Assert.Equal(1 << 30, overlay.cullingMask);
                Assert.Equal(0, host.sceneCam.cullingMask & (1 << 30));
                Assert.True(overlay.enabled);
                Assert.Equal(-98f, overlay.depth);
                // The overlay camera copies the scene camera's position, rotation and field of
                // view.
                Assert.Equal(new Vector3(1f, 2f, 3f), overlay.transform.position);
                Assert.Equal(new Quaternion(0f, 0.6f, 0f, 0.8f), overlay.transform.rotation);
                Assert.Equal(75f, overlay.fieldOfView);

                // The camera stays on for 0.25 s after the last particle.
                ps.particleCount = 0;
                host.Frames(1, 0.2f);
                Assert.True(overlay.enabled);
                // 0.2 s after the last particle the camera is still on; 0.1 s more makes 0.3 s,
                // past 0.25, and it turns off.
                host.Frames(1, 0.1f);
                Assert.False(overlay.enabled);

                // Turning the plugin off gives the overlay layer back to the scene camera.
                host.Set("General", "Enabled", false);
                host.Frames(1);
                // -1 sets every bit, so the scene camera draws all 32 layers again.
                Assert.Equal(-1, host.sceneCam.cullingMask);
            }
        }

        [Fact]
        public void DamageNumberOptionsRestoreTheLayersKeepTheCameraOffOrChangeItsPath()
        {
            using (Host host = new Host())
            {
                var (ps, child) = DamageNumbers();
                Camera overlay = host.plugin.GetComponentsInChildren<Camera>(true)[1];
                host.Set("General", "RenderScale", 0.5f);
                host.Set("Troubleshooting", "OverlayCameraRender", false);
                host.Set("Troubleshooting", "OverlayForwardRendering", false);
                host.Frames(2);
                // The numbers still go to layer 31 when the overlay camera is kept off.
                Assert.Equal(31, child.layer);
                Assert.False(overlay.enabled);
                // With forward rendering off, the overlay camera keeps UsePlayerSettings.
                Assert.Equal(RenderingPath.UsePlayerSettings, overlay.renderingPath);

                host.Set("General", "UnscaledDamageNumbers", false);
                host.Frames(1);
                // Turning the option off returns the root and the child to layer 0, where they
                // were created.
                Assert.Equal(0, ps.gameObject.layer);
                Assert.Equal(0, child.layer);
            }
        }

        /// <summary>
        /// The text bounds are 2 x 1 x 0.1 around at, so the half-size is 1 across and 0.5 up.
        /// </summary>
        private static Renderer Hologram(Vector3 at)
        {
            GameObject go = new GameObject("CostHologram");
            CostHologramContent content = go.AddComponent<CostHologramContent>();
            GameObject text = new GameObject("Text");
            text.transform.SetParent(go.transform, false);
            content.targetTextMesh = text.AddComponent<TextMeshRenderer>();
            content.targetTextMesh.sharedMaterial = new Material(new Shader("TextMeshPro/Distance Field"));
            content.targetTextMesh.bounds = new Bounds(at, new Vector3(2f, 1f, 0.1f));
            return content.targetTextMesh;
        }

        /// <summary>
        /// A 0.2 cube collider, so it spans 0.1 either side of at on each axis.
        /// </summary>
        private static Collider Wall(Vector3 at)
        {
            Collider c = new GameObject("Wall").AddComponent<Collider>();
            c.bounds = new Bounds(at, new Vector3(0.2f, 0.2f, 0.2f));
            return c;
        }

        [Fact]
        public void PricesGoToTheOverlayAfterThreeClearFramesAndBackWhenBlocked()
        {
            using (Host host = new Host())
            {
                Renderer text = Hologram(new Vector3(0f, 0f, 10f));
                host.Set("General", "RenderScale", 0.5f);
                host.Set("General", "UnscaledInteractablePrices", true);
                // After two frames the text is still on layer 0; the third clear frame moves it.
                host.Frames(2);
                Assert.Equal(0, text.gameObject.layer);
                host.Frames(1);
                Assert.Equal(31, text.gameObject.layer);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                text.GetPropertyBlock(block);
                // On the overlay, the face texture is white and the face colour uses the default
                // UnscaledPriceBrightness of 1.3 on r, g and b, with alpha 1.
                Assert.Same(Texture2D.whiteTexture, block.GetTexture("_FaceTex"));
                Assert.Equal(new Color(1.3f, 1.3f, 1.3f, 1f), block.GetColor("_FaceColor"));

                // Side rays end at 80% of the text's half-size; at z = 9 they pass x = +-0.72.
                Collider centre = Wall(new Vector3(0f, 0f, 9f));
                host.Frames(1);
                // One blocked frame is enough to send the text back, and its property block is
                // emptied.
                Assert.Equal(0, text.gameObject.layer);
                text.GetPropertyBlock(block);
                Assert.True(block.isEmpty);

                Object.Destroy(centre.gameObject);
                // This wall spans x 0.62 to 0.82 and blocks one side ray only; that does not keep
                // the text off the overlay, which is on 31 again after three frames.
                Wall(new Vector3(0.72f, 0f, 9f));
                host.Frames(3);
                Assert.Equal(31, text.gameObject.layer);
                // With both side rays blocked, the text returns to layer 0 in one frame.
                Wall(new Vector3(-0.72f, 0f, 9f));
                host.Frames(1);
                Assert.Equal(0, text.gameObject.layer);
            }
        }

        [Fact]
        public void PricesWithoutOcclusionCheckStayOnTheOverlayAndLateHologramsAreFoundByTheHook()
        {
            using (Host host = new Host())
            {
                host.Set("General", "RenderScale", 0.5f);
                host.Set("General", "UnscaledInteractablePrices", true);
                host.Set("Troubleshooting", "PriceOcclusionCheck", false);
                host.Frames(2);
                Wall(new Vector3(0f, 0f, 9f));
                // The hologram is made after the plugin has already run frames, with a wall
                // straight in front of it.
                Renderer text = Hologram(new Vector3(0f, 0f, 10f));
                host.Frames(1);
                // One frame moves it, with no three-frame wait and in spite of the wall.
                Assert.Equal(31, text.gameObject.layer);

                host.Set("General", "UnscaledInteractablePrices", false);
                host.Frames(1);
                // Turning prices off returns the text to layer 0 and clears its property block.
                Assert.Equal(0, text.gameObject.layer);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                text.GetPropertyBlock(block);
                Assert.True(block.isEmpty);
            }
        }
    }
}
