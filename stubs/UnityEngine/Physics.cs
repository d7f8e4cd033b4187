// Stand-in for the Unity engine: colliders (BoxCollider) and Physics.Raycast against boxes that
// turn and scale with their transform.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Always gives the collider's own transform, where Unity gives the transform of the
        /// attached Rigidbody when the collider has one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Distance along the ray to the first hit, in the collider's own space.
        internal virtual bool Hit(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                }
                return b;
            }
        }

        // Slab test in local space: the local ray o + t*d keeps the world parameter t.
        internal override bool Hit(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            var o = toLocal.MultiplyPoint3x4(ray.origin);
            var d = toLocal.MultiplyVector(ray.direction);
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > max) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            hit = new RaycastHit
            {
                collider = this, distance = enter, point = ray.GetPoint(enter),
                normal = transform.localToWorldMatrix.MultiplyVector(n).normalized
            };
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Does nothing in this stub, where Unity pushes pending transform changes into the physics
        /// scene; no sync is needed here because each raycast reads the current transform directly.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            var best = float.PositiveInfinity;
            foreach (Collider c in EngineHost.SceneObjectsOf(typeof(Collider), false))
            {
                if (c.enabled && c.Hit(ray, maxDistance, out var h) && h.distance < best)
                {
                    best = h.distance;
                    hitInfo = h;
                }
            }
            return hitInfo.collider != null;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity) => Raycast(ray, out _, maxDistance);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance);
    }
}
