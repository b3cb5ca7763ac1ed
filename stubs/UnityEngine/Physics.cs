// Stand-in for the Unity engine's physics queries: rays against box colliders on named layers.
using System;

namespace UnityEngine
{
    public static class LayerMask
    {
        // Layer numbers as the game's project names them; index = layer.
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Distance along the ray to the first entry into this collider, or -1.</summary>
        internal virtual float Intersect(Vector3 origin, Vector3 direction) => -1f;
    }

    /// <summary>A box in the object's own space, turning with the object.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float Intersect(Vector3 origin, Vector3 direction)
        {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 o = inv * (origin - transform.position) - center;
            Vector3 d = inv * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { size.x / 2f, size.y / 2f, size.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1E-8f)
                {
                    if (Math.Abs(os[i]) > hs[i]) return -1f;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0f) return -1f;
            // A ray that starts inside the box hits it at distance 0 here. The engine's raycast
            // does not detect a collider that contains the ray's origin.
            return Math.Max(near, 0f);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;

        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled collider on an active object, on a layer in layerMask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float t = c.Intersect(origin, dir);
                if (t < 0f || t > best) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
            }
            return hitInfo.collider != null;
        }
    }
}
