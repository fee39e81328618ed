// Stand-in for Unity's colliders, raycasts and layer table. Unity cannot run here; a ray is tested
// against each live collider's world bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        // Hits of the ray (direction of length 1) with colliders on a layer in the mask, up to
        // maxDistance, nearest first; returns how many were written.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Enter(c.bounds, origin, direction, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        // Slab test: where the ray enters the box, 0 when it starts inside.
        private static bool Enter(Bounds b, Vector3 o, Vector3 d, out float dist)
        {
            float near = 0f, far = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < lo[i] || os[i] > hi[i]) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - os[i]) / ds[i], t2 = (hi[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            dist = near;
            return near <= far;
        }
    }

    public struct LayerMask
    {
        // The project's layer names; the host names the game's layers here.
        public static readonly string[] layerNames = new string[32];

        static LayerMask()
        {
            layerNames[0] = "Default";
            layerNames[1] = "TransparentFX";
            layerNames[2] = "Ignore Raycast";
            layerNames[4] = "Water";
            layerNames[5] = "UI";
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? layerNames[layer] ?? "" : "";

        public static int GetMask(params string[] names) =>
            names.Select(n => Array.IndexOf(layerNames, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | (1 << i));
    }
}
