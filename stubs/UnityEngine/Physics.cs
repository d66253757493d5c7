// Stand-in for the Unity engine's physics: colliders with axis-aligned bounds from position and lossy
// scale, Physics.Raycast, and OnTriggerEnter when a trigger starts to overlap another collider.
// Nothing is simulated beyond that; Rigidbody keeps its values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum RigidbodyInterpolation { None, Interpolate }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;

        /// <summary>
        /// An axis-aligned box: the center follows the rotation but the extents do not, and
        /// capsules and character controllers count as boxes, unlike Unity, which tests each
        /// collider's real oriented shape.
        /// </summary>
        internal (Vector3 min, Vector3 max) Bounds()
        {
            var c = transform.TransformPoint(LocalCenter);
            var s = Vector3.Scale(transform.lossyScale, LocalSize);
            var e = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
            return (c - e, c + e);
        }

        internal static Vector3 CapsuleSize(float radius, float height, int direction)
        {
            float d = radius * 2f, h = Math.Max(height, d);
            return new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => CapsuleSize(radius, height, direction);
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => CapsuleSize(radius, height, 1);
    }

    /// <summary>The primitive quad's collider: a flat square in its local XY plane.</summary>
    public class MeshCollider : Collider
    {
        internal override Vector3 LocalSize => new Vector3(1f, 1f, 0f);
    }

    public static class Physics
    {
        private static HashSet<(Collider, Collider)> _overlapping = new HashSet<(Collider, Collider)>();

        private static List<Collider> Colliders() => Engine.SceneComponents(typeof(Collider)).Cast<Collider>().Where(c => c.enabled).ToList();

        /// <summary>The nearest enabled collider along the ray; one that holds the origin, its surface included, is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask is ignored, so colliders on every layer can be hit, unlike Unity, which
            // only tests layers in the mask.
            hitInfo = default;
            var d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z };
            foreach (var c in Colliders())
            {
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var (min, max) = c.Bounds();
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                const float eps = 1e-4f;
                if (Enumerable.Range(0, 3).All(i => o[i] >= lo[i] - eps && o[i] <= hi[i] + eps)) continue;
                float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(dir[i]) < 1e-9f) { miss = o[i] < lo[i] || o[i] > hi[i]; continue; }
                    float t1 = (lo[i] - o[i]) / dir[i], t2 = (hi[i] - o[i]) / dir[i];
                    if (Math.Min(t1, t2) > tNear) { tNear = Math.Min(t1, t2); axis = i; }
                    tFar = Math.Min(tFar, Math.Max(t1, t2));
                }
                if (miss || axis < 0 || tNear > tFar || tNear < 0f || tNear > best) continue;
                best = tNear;
                found = true;
                var n = new float[3];
                n[axis] = dir[axis] > 0 ? -1f : 1f;
                hitInfo = new RaycastHit { point = origin + d * tNear, normal = new Vector3(n[0], n[1], n[2]) };
            }
            return found;
        }

        /// <summary>One physics step: OnTriggerEnter for each trigger that starts to overlap another collider.</summary>
        internal static void Step()
        {
            // Only OnTriggerEnter is sent, only on the trigger's side, and no Rigidbody is
            // required, unlike Unity, which also sends stay and exit messages, notifies both
            // objects and needs a Rigidbody on one of them.
            var colliders = Colliders();
            var now = new HashSet<(Collider, Collider)>();
            var entered = new List<(Collider, Collider)>();
            foreach (var t in colliders.Where(c => c.isTrigger))
            {
                var (tMin, tMax) = t.Bounds();
                foreach (var other in colliders)
                {
                    if (other.gameObject == t.gameObject) continue;
                    var (oMin, oMax) = other.Bounds();
                    if (tMin.x >= oMax.x || oMin.x >= tMax.x || tMin.y >= oMax.y || oMin.y >= tMax.y || tMin.z >= oMax.z || oMin.z >= tMax.z) continue;
                    now.Add((t, other));
                    if (!_overlapping.Contains((t, other))) entered.Add((t, other));
                }
            }
            _overlapping = now;
            foreach (var (t, other) in entered)
            {
                if (!t || !other) continue;
                var targets = new List<GameObject> { t.gameObject };
                for (var p = t.transform; p != null; p = p.parent)
                    if (p.gameObject.GetComponent<Rigidbody>() != null) { if (p.gameObject != t.gameObject) targets.Add(p.gameObject); break; }
                foreach (var go in targets)
                    foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                        if (mb && mb.enabled) mb.Send("OnTriggerEnter", other);
            }
        }
    }
}
