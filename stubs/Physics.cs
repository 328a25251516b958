// Stand-in for Unity's physics and navigation (PhysicsModule, AIModule) over axis-aligned box colliders: only what src/ calls.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        // From the position and scale; the stand-in ignores rotation.
        public override Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.localScale));
    }

    public static class Physics
    {
        // The stand-in reads transforms on every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        // The nearest box the ray enters within maxDistance; a box it starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            direction = direction.normalized;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                float enter = float.NegativeInfinity;
                float exit = float.PositiveInfinity;
                int face = 0;
                // Slab test: the ray is in the box between the last entry and the first exit of the three axes.
                for (int i = 0; i < 3; i++)
                {
                    float near = (box.min[i] - origin[i]) / direction[i];
                    float far = (box.max[i] - origin[i]) / direction[i];
                    if (direction[i] == 0f)
                    {
                        near = origin[i] >= box.min[i] && origin[i] <= box.max[i] ? float.NegativeInfinity : float.PositiveInfinity;
                        far = float.PositiveInfinity;
                    }
                    if (near > far) { (near, far) = (far, near); }
                    if (near > enter)
                    {
                        enter = near;
                        face = i;
                    }
                    exit = Mathf.Min(exit, far);
                }
                if (enter <= exit && enter >= 0f && enter <= maxDistance && enter < hitInfo.distance)
                {
                    Vector3 normal = default(Vector3);
                    normal[face] = direction[face] > 0f ? -1f : 1f;
                    hitInfo = new RaycastHit { point = origin + direction * enter, normal = normal, distance = enter, collider = collider };
                }
            }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Tests the turned box's enclosing axis-aligned box.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 reach = default(Vector3);
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 side = default(Vector3);
                side[axis] = halfExtents[axis];
                side = orientation * side;
                for (int i = 0; i < 3; i++) { reach[i] += Mathf.Abs(side[i]); }
            }
            // For a box turned 45° about y with half extents (1, 1, 1), reach comes to about
            // (1.41, 1, 1.41), so colliders near the enclosing box's corners count as hits here
            // that Unity's exact turned-box test would miss.
            Bounds box = new Bounds(center, reach * 2f);
            return Colliders(layerMask, queryTriggerInteraction).Any(c => c.bounds.Intersects(box));
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Any(c => SqrDistance(c.bounds, start, end) <= radius * radius);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction).Where(c => SqrDistance(c.bounds, point0, point1) <= radius * radius).Take(results.Length))
            {
                results[count++] = collider;
            }
            return count;
        }

        // The squared distance to the box is convex along the segment, so a ternary search of 40
        // rounds finds its least value to well under a millimetre.
        private static float SqrDistance(Bounds box, Vector3 start, Vector3 end)
        {
            float low = 0f;
            float high = 1f;
            for (int i = 0; i < 40; i++)
            {
                float a = low + (high - low) / 3f;
                float b = high - (high - low) / 3f;
                if (box.SqrDistance(start + (end - start) * a) <= box.SqrDistance(start + (end - start) * b)) { high = b; } else { low = a; }
            }
            return box.SqrDistance(start + (end - start) * low);
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        // The walkable surface: the top faces of solid boxes.
        private static Bounds[] Faces() => Object.FindObjectsOfType<Collider>().Where(c => !c.isTrigger).Select(c => c.bounds).ToArray();

        /// <summary>
        /// The areaMask argument is ignored in this stub, unlike Unity, which samples only the
        /// areas it names.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            float best = float.PositiveInfinity;
            foreach (Bounds face in Faces())
            {
                Vector3 point = new Vector3(Mathf.Clamp(sourcePosition.x, face.min.x, face.max.x), face.max.y, Mathf.Clamp(sourcePosition.z, face.min.z, face.max.z));
                float distance = (point - sourcePosition).magnitude;
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit.position = point;
                }
            }
            return best <= maxDistance;
        }

        // Complete when a chain of touching faces, each at most 0.5 m above or below the last, joins the two ends.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            Bounds[] faces = Faces();
            bool[] reached = faces.Select(f => On(f, sourcePosition)).ToArray();
            for (bool grew = true; grew;)
            {
                grew = false;
                for (int i = 0; i < faces.Length; i++)
                {
                    for (int j = 0; j < faces.Length; j++)
                    {
                        if (reached[i] && !reached[j] && Mathf.Abs(faces[i].max.y - faces[j].max.y) <= 0.5f && Touching(faces[i], faces[j])) { reached[j] = grew = true; }
                    }
                }
            }
            path.status = faces.Where((f, i) => reached[i] && On(f, targetPosition)).Any() ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            // This stub always returns true, even when the start lies on no face, unlike Unity,
            // which returns false when it finds no path at all.
            return true;
        }

        // On a face: over it and within 0.1 m of its height.
        private static bool On(Bounds face, Vector3 point) => Touching(face, new Bounds(point, default(Vector3))) && Mathf.Abs(point.y - face.max.y) <= 0.1f;
        private static bool Touching(Bounds a, Bounds b) => a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.z <= b.max.z && b.min.z <= a.max.z;
    }
}
