/*
 * Searches the current level for a spot for an extra entrance pair: an outside hatch with a
 * standing point beside it, and an inside standing point under a flat ceiling. The constructor
 * records existing entrance positions and the ship's inner-room bounds. The Find coroutine then
 * samples outdoor AI nodes until Outside accepts one, and only after that samples indoor AI nodes.
 * Each candidate passes through Ground, FarFromDoors, Connected and the space checks, which are
 * built on raycasts, overlap tests and NavMesh queries. Results land in the internal fields, Found
 * becomes true only when both sides succeed, and rejection counters feed Diagnostics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace AnotherEntrance
{
    internal sealed class EntrancePlacement
    {
        /// <summary>
        /// Layers hit by every placement ray, box and capsule test; Dangerous is the exception and
        /// scans all layers, including triggers.
        /// </summary>
        internal readonly static int GeometryMask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry");
        internal bool Found;
        internal Vector3 OutsideHatch;
        internal Vector3 OutsideFeet;
        internal float OutsideYaw;
        internal Vector3 InsideFeet;
        internal float InsideYaw;
        internal float Ceiling;
        /// <summary>
        /// Shared scratch buffer for Dangerous; it grows by doubling when full and is cleared after
        /// each use.
        /// </summary>
        private static Collider[] overlaps = new Collider[64];

        private readonly System.Random random;
        /// <summary>
        /// Stored squared so FarFromDoors can compare against sqrMagnitude without a square root.
        /// </summary>
        private readonly float distanceSquared;
        private readonly List<Vector3> outsideDoors = new List<Vector3>();
        private readonly List<Vector3> insideDoors = new List<Vector3>();
        /// <summary>
        /// Reused by every Connected call, so its contents only describe the most recent
        /// CalculatePath.
        /// </summary>
        private readonly NavMeshPath path = new NavMeshPath();
        private readonly Bounds shipBounds;
        private readonly bool hasShip;
        /// <summary>
        /// Rejection counters, each incremented once per attempt at the first check that failed;
        /// indoorGround also covers the indoor door, path and landing checks.
        /// </summary>
        private int outdoorGround;
        private int outdoorDoors;
        private int outdoorPaths;
        private int outdoorSpace;
        private int indoorGround;
        private int indoorCeiling;
        internal string Diagnostics
        {
            get
            {
                return "Rejected: outdoor ground=" + outdoorGround + ", outdoor space=" + outdoorSpace + ", outdoor doors=" + outdoorDoors + ", outdoor paths=" + outdoorPaths + ", indoor ground=" + indoorGround + ", ceiling=" + indoorCeiling;
            }
        }

        /// <summary>
        /// Takes a snapshot of entrance teleports at construction, so doors spawned later are not
        /// considered. Teleports flagged isEntranceToBuilding count as outside doors and the rest
        /// as inside doors. Ship bounds are only used when StartOfRound and its inner-room collider
        /// both exist.
        /// </summary>
        internal EntrancePlacement(System.Random random, float distance)
        {
            this.random = random;
            distanceSquared = distance * distance;
            EntranceTeleport[] teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < teleports.Length; i++)
            {
                (teleports[i].isEntranceToBuilding ? outsideDoors : insideDoors).Add(teleports[i].transform.position);
            }
            StartOfRound round = StartOfRound.Instance;
            if (round && round.shipInnerRoomBounds)
            {
                hasShip = true;
                shipBounds = round.shipInnerRoomBounds.bounds;
            }
        }

        /// <summary>
        /// Coroutine that must run to completion before Found is read. It yields one frame every 12
        /// attempts, spreading up to 640 outdoor and 640 indoor attempts over many frames.
        /// </summary>
        internal IEnumerator Find()
        {
            // Flushes pending transform changes so the physics queries below see current object
            // positions.
            Physics.SyncTransforms();
            RoundManager roundManager = RoundManager.Instance;
            List<Vector3> outside = Nodes(roundManager.outsideAINodes, "OutsideAINode");
            List<Vector3> inside = Nodes(roundManager.insideAINodes, "AINode");
            // With no nodes on either side, the search ends with Found still false.
            if (outside.Count == 0 || inside.Count == 0)
            {
                yield break;
            }

            bool haveOutside = false;
            for (int i = 0; i < 640 && !haveOutside; i++)
            {
                if (i % 12 == 0) { yield return null; }
                Vector3 node = outside[random.Next(outside.Count)];
                Vector3 floor;
                // Every fourth attempt (i = 0, 4, 8…) probes the node itself; the others probe up
                // to 9 units away.
                if (!Ground(Jitter(node, i % 4 == 0 ? 0f : 9f), 3f, out floor))
                {
                    outdoorGround++;
                    continue;
                }
                if (!FarFromDoors(floor, true))
                {
                    outdoorDoors++;
                    continue;
                }
                if (!Connected(node, floor))
                {
                    outdoorPaths++;
                    continue;
                }

                // Outside tries this yaw and three quarter-turns from it for the standing point.
                float yaw = (float)random.NextDouble() * 360f;
                if (!Outside(floor, yaw))
                {
                    outdoorSpace++;
                    continue;
                }
                // On success, Outside has already written OutsideHatch, OutsideFeet and
                // OutsideYaw.
                haveOutside = true;
            }
            // The indoor search runs only once an outdoor spot exists, so Found implies both sides
            // were placed.
            if (!haveOutside)
            {
                yield break;
            }

            for (int i = 0; i < 640; i++)
            {
                if (i % 12 == 0) { yield return null; }
                Vector3 node = inside[random.Next(inside.Count)];
                Vector3 floor;
                // Indoors, the door distance check ignores the ship, and any failure here counts
                // as indoorGround.
                if (!Ground(Jitter(node, i % 4 == 0 ? 0f : 4.5f), 2.5f, out floor) || !FarFromDoors(floor, false) || !Connected(node, floor) || !ClearLanding(floor + Vector3.up * 0.04f))
                {
                    indoorGround++;
                    continue;
                }
                float top;
                if (!FindCeiling(floor, out top))
                {
                    indoorCeiling++;
                    continue;
                }

                // Feet are lifted 0.04 above the hit point, the same offset at which ClearLanding
                // was just tested.
                InsideFeet = floor + Vector3.up * 0.04f;
                InsideYaw = OpenDirection(floor);
                Ceiling = top;
                Found = true;
                yield break;
            }
        }

        /// <summary>
        /// Prefers the cached node array and skips inactive or destroyed nodes. If cached nodes
        /// existed but none were active, a tag search is tried. When cached was null or empty, the
        /// first search already used the tag, so it is not repeated.
        /// </summary>
        private static List<Vector3> Nodes(GameObject[] cached, string tag)
        {
            List<Vector3> origins = new List<Vector3>();
            GameObject[] nodes = cached != null && cached.Length > 0 ? cached : GameObject.FindGameObjectsWithTag(tag);
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] && nodes[i].activeInHierarchy) { origins.Add(nodes[i].transform.position); }
            }
            if (origins.Count == 0 && cached != null && cached.Length > 0)
            {
                GameObject[] fallback = GameObject.FindGameObjectsWithTag(tag);
                for (int i = 0; i < fallback.Length; i++)
                {
                    if (fallback[i] && fallback[i].activeInHierarchy) { origins.Add(fallback[i].transform.position); }
                }
            }
            return origins;
        }

        /// <summary>
        /// Returns a uniform point in a horizontal disc: taking the square root of a uniform value
        /// spreads points evenly by area instead of bunching them at the centre. For example,
        /// NextDouble 0.25 with radius 9 gives a distance of 0.5 × 9 = 4.5.
        /// </summary>
        private Vector3 Jitter(Vector3 position, float radius)
        {
            double angle = random.NextDouble() * Math.PI * 2d;
            float distance = Mathf.Sqrt((float)random.NextDouble()) * radius;
            return position + new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
        }

        private bool FarFromDoors(Vector3 point, bool outdoors)
        {
            List<Vector3> doors = outdoors ? outsideDoors : insideDoors;
            for (int i = 0; i < doors.Count; i++)
            {
                if ((doors[i] - point).sqrMagnitude < distanceSquared) { return false; }
            }
            // Outdoors, the point must also be at least 6 units from the ship interior bounds (36
            // is 6 squared); this check passes when no ship was found.
            return !outdoors || !hasShip || shipBounds.SqrDistance(point) >= 36f;
        }

        /// <summary>
        /// Snaps origin to ground using a 4-unit navmesh radius, then to the navmesh within 1 unit,
        /// and requires a complete path to destination across all areas.
        /// </summary>
        private bool Connected(Vector3 origin, Vector3 destination)
        {
            Vector3 floor;
            NavMeshHit hit;
            return Ground(origin, 4f, out floor) && NavMesh.SamplePosition(floor, out hit, 1f, -1) && NavMesh.CalculatePath(hit.position, destination, -1, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Three-stage floor probe. First, a downward ray from 2 units above, 18 long, must hit a
        /// surface with normal.y of at least 0.78. Next, the nearest navmesh point within navRadius
        /// must be within 0.65 vertically of that hit. Finally, a second ray from 0.6 above the
        /// navmesh point, reaching 0.7 below it, must hit similarly flat ground. That last hit
        /// becomes floor, and the probe still fails if Dangerous.
        /// </summary>
        private static bool Ground(Vector3 probe, float navRadius, out Vector3 floor)
        {
            floor = default(Vector3);
            RaycastHit hit;
            if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out hit, 18f, GeometryMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.78f)
            {
                return false;
            }
            NavMeshHit navigation;
            if (!NavMesh.SamplePosition(hit.point, out navigation, navRadius, -1) || Mathf.Abs(hit.point.y - navigation.position.y) > 0.65f)
            {
                return false;
            }
            RaycastHit verified;
            if (!Physics.Raycast(navigation.position + Vector3.up * 0.6f, Vector3.down, out verified, 1.3f, GeometryMask, QueryTriggerInteraction.Ignore) || verified.normal.y < 0.78f)
            {
                return false;
            }
            floor = verified.point;
            return !Dangerous(floor);
        }

        /// <summary>
        /// Casts a 3×3 grid of rays 0.94 apart, rotated by yaw, from 1.7 above to 2 below floor.
        /// Every ray must hit ground with normal.y of at least 0.7 and no dangerous spot, and the
        /// spread of hit heights must stay within 0.95. The hatch sits 0.14 above the highest hit.
        /// </summary>
        private bool Outside(Vector3 floor, float yaw)
        {
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            float lowest = floor.y;
            float highest = floor.y;
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    RaycastHit hit;
                    Vector3 local = rotation * new Vector3(x * 0.94f, 0f, z * 0.94f);
                    if (!Physics.Raycast(floor + local + Vector3.up * 1.7f, Vector3.down, out hit, 3.7f, GeometryMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f || Dangerous(hit.point))
                    {
                        return false;
                    }
                    lowest = Mathf.Min(lowest, hit.point.y);
                    highest = Mathf.Max(highest, hit.point.y);
                }
            }
            if (highest - lowest > 0.95f)
            {
                return false;
            }
            Vector3 hatch = new Vector3(floor.x, highest + 0.14f, floor.z);
            // The box spans hatch.y + 0.05 to + 1.25 and 2.02 across, aligned with yaw; any
            // geometry inside it rejects the spot.
            if (Physics.CheckBox(hatch + Vector3.up * 0.65f, new Vector3(1.01f, 0.6f, 1.01f), rotation, GeometryMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Tries yaw, then yaw + 90, + 180 and + 270, and keeps the first side that passes
            // every test. Its point 1.85 ahead must ground within 1.2 of the intended spot (1.44
            // squared, height included) and sit within 0.8 vertically. It must also have a clear
            // landing, be reachable on the navmesh and have a line of sight to the hatch.
            for (int step = 0; step < 4; step++)
            {
                float candidateYaw = yaw + step * 90f;
                Vector3 offset = Quaternion.Euler(0f, candidateYaw, 0f) * Vector3.forward * 1.85f;
                Vector3 candidateFloor;
                if (Ground(floor + offset, 0.65f, out candidateFloor) && (candidateFloor - floor - offset).sqrMagnitude <= 1.44f && Mathf.Abs(candidateFloor.y - floor.y) <= 0.8f && ClearLanding(candidateFloor + Vector3.up * 0.04f) && Connected(floor, candidateFloor) && !Physics.Linecast(candidateFloor + Vector3.up * 1.2f, hatch + Vector3.up * 0.2f, GeometryMask, QueryTriggerInteraction.Ignore))
                {
                    OutsideHatch = hatch;
                    OutsideFeet = candidateFloor + Vector3.up * 0.04f;
                    // OutsideYaw is the direction from the hatch centre toward the standing point.
                    OutsideYaw = candidateYaw;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A centre ray from 1.9 above floor, reaching 9.5 above it, must hit a downward-facing
        /// surface (normal.y at most -0.9). The ceiling is set 0.025 below that hit and must be 2.6
        /// to 9.3 above floor; for example, a hit 4 above floor gives 3.975 and passes.
        /// </summary>
        private static bool FindCeiling(Vector3 floor, out float ceiling)
        {
            ceiling = 0f;
            RaycastHit center;
            if (!Physics.Raycast(floor + Vector3.up * 1.9f, Vector3.up, out center, 7.6f, GeometryMask, QueryTriggerInteraction.Ignore) || center.normal.y > -0.9f)
            {
                return false;
            }
            ceiling = center.point.y - 0.025f;
            if (ceiling - floor.y < 2.6f || ceiling - floor.y > 9.3f)
            {
                return false;
            }
            // Four rays at world-aligned corners ±1 on x and z must hit ceiling within 0.12 of the
            // centre hit, so the ceiling is flat over that square.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 start = new Vector3(x * 1.0f, 1.9f, z * 1.0f);
                    RaycastHit hit;
                    if (!Physics.Raycast(floor + start, Vector3.up, out hit, 7.6f, GeometryMask, QueryTriggerInteraction.Ignore) || hit.normal.y > -0.9f || Mathf.Abs(hit.point.y - center.point.y) > 0.12f)
                    {
                        return false;
                    }
                }
            }
            // A thin column from 0.75 above floor to 0.25 below the ceiling must be free of
            // geometry.
            return !Physics.CheckCapsule(floor + Vector3.up * 0.75f, new Vector3(floor.x, ceiling - 0.25f, floor.z), 0.16f, GeometryMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Casts 12 rays 30 degrees apart from 1 above floor, each capped at 8, and returns the yaw
        /// with the longest free distance. The strict comparison keeps the earliest yaw on ties, so
        /// a fully open spot returns 0.
        /// </summary>
        private float OpenDirection(Vector3 floor)
        {
            float best = 0f;
            float bestDistance = -1f;
            for (int step = 0; step < 12; step++)
            {
                float yaw = step * 30f;
                Vector3 direction = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                RaycastHit hit;
                float distance = Physics.Raycast(floor + Vector3.up, direction, out hit, 8f, GeometryMask, QueryTriggerInteraction.Ignore) ? hit.distance : 8f;
                if (distance > bestDistance) { best = yaw; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// The capsule's end spheres cover feet + 0.08 to feet + 2.05 with radius 0.4. That volume
        /// must be empty, the spot must not be dangerous, and ground with normal.y of at least 0.78
        /// must lie within 0.3 below feet.
        /// </summary>
        internal static bool ClearLanding(Vector3 feet)
        {
            return !Physics.CheckCapsule(feet + Vector3.up * 0.48f, feet + Vector3.up * 1.65f, 0.4f, GeometryMask, QueryTriggerInteraction.Ignore)
                && !Dangerous(feet)
                && Physics.Raycast(feet + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.4f, GeometryMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.78f;
        }

        /// <summary>
        /// True when a capsule around the feet overlaps any collider, trigger or not, whose object
        /// or parents carry a QuicksandTrigger or KillLocalPlayer.
        /// </summary>
        private static bool Dangerous(Vector3 feet)
        {
            int count;
            // A full buffer may mean results were cut off, so the buffer doubles and the query
            // repeats until the count is below its length.
            while ((count = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * 0.3f, feet + Vector3.up * 1.5f, 0.55f, overlaps, ~0, QueryTriggerInteraction.Collide)) == overlaps.Length)
            {
                Array.Resize(ref overlaps, overlaps.Length * 2);
            }
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                if (overlaps[i] && (overlaps[i].GetComponentInParent<QuicksandTrigger>() != null || overlaps[i].GetComponentInParent<KillLocalPlayer>() != null))
                {
                    found = true;
                    break;
                }
            }
            // Clears the whole buffer so no collider references are kept between calls.
            Array.Clear(overlaps, 0, overlaps.Length);
            return found;
        }
    }
}
