// Stand-in for UnityEngine's physics and UnityEngine.AI's NavMesh (the engine cannot be had here):
// rays and lines against axis-aligned box colliders placed in the scene, and NavMesh samples onto
// the tops of those boxes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        /// <summary>
        /// Bounds come from the transform position alone, so rotation and scale never apply, unlike
        /// Unity, whose box collider turns and scales with its transform.
        /// </summary>
        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
        internal bool Contains(Vector3 p, float margin) =>
            p.x > Min.x + margin && p.y > Min.y + margin && p.z > Min.z + margin && p.x < Max.x - margin && p.y < Max.y - margin && p.z < Max.z - margin;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        static readonly List<string> names = new List<string> { "Default" };
        /// <summary>
        /// A name not yet seen is added and given the next free index, unlike Unity, which returns
        /// -1 for a layer name that is not defined.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(int mask) => Frames.live.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<BoxCollider>());

        /// <summary>Slab test against every box; a ray that starts inside a box does not hit it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default(RaycastHit); hit.distance = float.PositiveInfinity;
            var d = direction.normalized;
            if (d.sqrMagnitude == 0) return false;
            foreach (var box in Boxes(layerMask))
            {
                Vector3 min = box.Min, max = box.Max;
                float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1;
                for (int a = 0; a < 3; a++)
                {
                    float o = a == 0 ? origin.x : a == 1 ? origin.y : origin.z, v = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float lo = a == 0 ? min.x : a == 1 ? min.y : min.z, hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                    if (v == 0) { if (o < lo || o > hi) { near = float.PositiveInfinity; break; } continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                    if (t1 > near) { near = t1; axis = a; }
                    if (t2 < far) far = t2;
                }
                if (axis < 0 || near > far || near < 0 || near > maxDistance || near >= hit.distance) continue;
                float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1 : 1;
                hit.distance = near; hit.point = origin + d * near; hit.collider = box;
                hit.normal = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            }
            return hit.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; public float distance; }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point on a box top that no other box covers.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit); hit.distance = float.PositiveInfinity;
            var boxes = Physics.Boxes(-1).ToList();
            foreach (var box in boxes)
            {
                Vector3 min = box.Min, max = box.Max;
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), max.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float distance = (p - sourcePosition).magnitude;
                if (distance > maxDistance || distance >= hit.distance || boxes.Any(b => b.Contains(p + Vector3.up * 0.05f, 0))) continue;
                hit.position = p; hit.distance = distance;
            }
            return !float.IsPositiveInfinity(hit.distance);
        }
    }
}
