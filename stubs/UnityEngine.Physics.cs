// Stand-in for UnityEngine's physics queries: colliders (spheres and axis-aligned boxes) that exist in the
// scene, overlap, line and ray casts that honour the layer mask, and one small table of layer names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>
    /// Unity's LayerMask holds a value and converts to and from int. This stub carries only the
    /// static name lookups over a fixed table of layer names.
    /// </summary>
    public struct LayerMask {
        // Players stand on layer 3, so the mask 8 finds them.
        private static readonly string[] names = {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "Foliage",
            "Room", "Colliders", "Enemies", "NavigationSurface", "MiscLevelGeometry", "Terrain",
        };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    public abstract class Collider : Component {
        public bool isTrigger;

        /// <summary>
        /// Every collider joins this list when it is built and is never removed, and no query
        /// checks whether it is enabled. Unity, by contrast, leaves disabled and destroyed
        /// colliders out of its queries.
        /// </summary>
        protected Collider() => Physics.colliders.Add(this);

        internal abstract Vector3 ClosestPoint(Vector3 position);

        // The entry point along a normalized ray; a ray that starts inside misses, as in Unity.
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    public class SphereCollider : Collider {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);
        private float WorldRadius {
            get {
                Vector3 scale = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            }
        }

        internal override Vector3 ClosestPoint(Vector3 position) =>
            WorldCenter + Vector3.ClampMagnitude(position - WorldCenter, WorldRadius);

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) {
            Vector3 toOrigin = origin - WorldCenter;
            float b = Vector3.Dot(toOrigin, direction);
            float c = toOrigin.sqrMagnitude - WorldRadius * WorldRadius;
            float discriminant = b * b - c;
            distance = -b - Mathf.Sqrt(Mathf.Max(0f, discriminant));
            normal = (origin + direction * distance - WorldCenter).normalized;
            return c > 0f && discriminant >= 0f && distance >= 0f;
        }
    }

    // Axis-aligned: the transform's rotation is not applied to the box.
    public class BoxCollider : Collider {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        private void Bounds(out Vector3 min, out Vector3 max) {
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = Vector3.Scale(size, transform.lossyScale) / 2f;
            Vector3 half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            min = c - half;
            max = c + half;
        }

        internal override Vector3 ClosestPoint(Vector3 position) {
            Bounds(out Vector3 min, out Vector3 max);
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y),
                Mathf.Clamp(position.z, min.z, max.z));
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) {
            Bounds(out Vector3 min, out Vector3 max);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++) {
                float o = Axis(origin, axis), d = Axis(direction, axis), lo = Axis(min, axis), hi = Axis(max, axis);
                if (Math.Abs(d) < 1e-8f) {
                    if (o < lo || o > hi) exit = float.NegativeInfinity;
                    continue;
                }
                float near = ((d > 0f ? lo : hi) - o) / d, far = ((d > 0f ? hi : lo) - o) / d;
                if (near > enter) {
                    enter = near;
                    normal = axis == 0 ? new Vector3(-Math.Sign(d), 0f, 0f)
                        : axis == 1 ? new Vector3(0f, -Math.Sign(d), 0f) : new Vector3(0f, 0f, -Math.Sign(d));
                }
                exit = Math.Min(exit, far);
            }
            distance = enter;
            return enter >= 0f && enter <= exit;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public static class Physics {
        internal static readonly List<Collider> colliders = new List<Collider>();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            colliders.Where(c => InMask(c, layerMask) && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) {
            List<RaycastHit> hits = Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        // Hits come unordered, and those beyond the buffer are lost.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (Collider collider in colliders) {
                if (!InMask(collider, layerMask) || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) {
                    continue;
                }
                if (collider.Raycast(origin, direction, out float distance, out Vector3 normal) && distance <= maxDistance) {
                    hits.Add(new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = collider });
                }
            }
            return hits;
        }

        private static bool InMask(Collider collider, int layerMask) => (layerMask & 1 << collider.gameObject.layer) != 0;
    }
}
