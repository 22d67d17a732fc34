// Stand-in for the Unity engine's physics queries, colliders and rigidbodies (UnityEngine.dll); not the real engine. Queries test collider bounds.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds() => new(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Bounds here are the world box around the corners of a local box, so sphere and capsule
        /// colliders are treated as boxes; Unity computes bounds from each collider's real shape.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds(); var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (var i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new(center, size);
    }
    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new(center, Vector3.one * radius * 2f);
    }
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds() { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new(center, s); }
    }
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : default;
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Object.Live(typeof(Collider), false).Cast<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        /// <summary>
        /// Tests only each collider's world bounds grown by the radius, not its real shape as Unity
        /// does, and drops any collider whose grown bounds already hold the origin, where Unity's
        /// sphere cast reports such overlaps with distance zero.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var r = new List<RaycastHit>();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds; b.Expand(radius * 2f);
                if (b.Contains(origin) || !b.IntersectRay(ray, out var d) || d > maxDistance) continue;
                var p = ray.GetPoint(d); var rel = p - b.center; var n = Vector3.zero;
                var best = -1f; for (var i = 0; i < 3; i++) { var f = b.extents[i] > 0f ? Mathf.Abs(rel[i]) / b.extents[i] : 1f; if (f > best) { best = f; n = Vector3.zero; n[i] = Mathf.Sign(rel[i]); } }
                r.Add(new RaycastHit { point = p - n * radius, normal = n, distance = d, collider = c });
            }
            return r.ToArray();
        }
        /// <summary>
        /// Also tests bounds rather than shapes, so a point near the box corner of a sphere
        /// collider counts as overlapping.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction); var n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n); return n;
        }
    }
}
