// Stand-in for UnityEngine's Physics (host engine, not rebuilt): queries answered from the enabled colliders
// of active objects in loaded scenes, honouring layer masks and trigger handling; casts test the
// shapes grown by the cast radius. Simulate moves non-kinematic Rigidbodies (gravity, landing, sleeping)
// and tells a trigger that a body moved into it (OnTriggerEnter).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider collider in Object.FindAll<Collider>(false).ToArray())
            {
                if (!collider.Live || (collider.isTrigger && !withTriggers)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                yield return collider;
            }
        }

        private static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f) return hits;
            direction /= length;
            foreach (Collider collider in Candidates(layerMask, triggers))
            {
                if (radius > 0f && (collider.Closest(origin) - origin).sqrMagnitude <= radius * radius)
                {
                    hits.Add(new RaycastHit { m_Collider = collider, m_Point = Vector3.zero, m_Normal = -direction, m_Distance = 0f, m_Triangle = -1 });
                    continue;
                }
                if (!collider.RayTest(origin, direction, radius, out float distance, out Vector3 normal, out int triangle) || distance > maxDistance) continue;
                Vector3 at = origin + direction * distance;
                Vector3 point = radius > 0f ? collider.Closest(at) : at;
                hits.Add(new RaycastHit { m_Collider = collider, m_Point = point, m_Normal = normal, m_Distance = distance, m_Triangle = triangle });
            }
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // The capsule sweep is the union of sphere sweeps from points along its segment.
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Dictionary<Collider, RaycastHit> nearest = new Dictionary<Collider, RaycastHit>();
            int samples = Mathf.Clamp(Mathf.CeilToInt((point2 - point1).magnitude / Mathf.Max(radius, 0.01f)) + 1, 2, 32);
            for (int i = 0; i < samples; i++)
            {
                Vector3 origin = Vector3.Lerp(point1, point2, i / (samples - 1f));
                foreach (RaycastHit hit in Sweep(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction))
                    if (!nearest.TryGetValue(hit.collider, out RaycastHit known) || hit.distance < known.distance) nearest[hit.collider] = hit;
            }
            return nearest.Values.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(collider => (collider.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(collider => SegmentDistance(collider, point0, point1) <= radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Vector3 half = Collider.Abs(halfExtents);
            return Candidates(layerMask, queryTriggerInteraction).Where(collider => BoxOverlaps(collider, center, orientation, half)).ToArray();
        }

        public static void SyncTransforms()
        {
        }

        // Distance from the collider to a segment: a ternary search on the convex distance along it.
        private static float SegmentDistance(Collider collider, Vector3 a, Vector3 b)
        {
            float Distance(float s)
            {
                Vector3 p = Vector3.Lerp(a, b, s);
                return (collider.Closest(p) - p).magnitude;
            }
            float best = Mathf.Min(Distance(0f), Distance(1f));
            for (int seed = 0; seed < 4; seed++)
            {
                float low = seed / 4f, high = (seed + 1) / 4f;
                for (int i = 0; i < 30; i++)
                {
                    float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                    if (Distance(m1) < Distance(m2)) high = m2;
                    else low = m1;
                }
                best = Mathf.Min(best, Distance((low + high) * 0.5f));
            }
            return best;
        }

        private static bool BoxOverlaps(Collider collider, Vector3 centre, Quaternion rotation, Vector3 half)
        {
            switch (collider)
            {
                case BoxCollider box:
                    return BoxesOverlap(centre, rotation, half, box.WorldCentre, box.transform.rotation, box.WorldHalf);
                case SphereCollider sphere:
                {
                    Vector3 c = sphere.WorldCentre;
                    float r = sphere.WorldRadius;
                    return (Collider.ClosestOnBox(centre, rotation, half, c) - c).sqrMagnitude <= r * r;
                }
                case CapsuleCollider capsule:
                {
                    capsule.World(out Vector3 a, out Vector3 b, out float r);
                    float low = 0f, high = 1f;
                    float Distance(float s)
                    {
                        Vector3 p = Vector3.Lerp(a, b, s);
                        return (Collider.ClosestOnBox(centre, rotation, half, p) - p).magnitude;
                    }
                    for (int i = 0; i < 40; i++)
                    {
                        float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                        if (Distance(m1) < Distance(m2)) high = m2;
                        else low = m1;
                    }
                    return Mathf.Min(Distance((low + high) * 0.5f), Mathf.Min(Distance(0f), Distance(1f))) <= r;
                }
                default:
                {
                    Bounds bounds = collider.bounds;
                    return BoxesOverlap(centre, rotation, half, bounds.center, Quaternion.identity, bounds.extents);
                }
            }
        }

        // Separating axis test for two oriented boxes.
        internal static bool BoxesOverlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 offset = cb - ca;
            List<Vector3> axes = new List<Vector3>(a);
            axes.AddRange(b);
            foreach (Vector3 u in a)
                foreach (Vector3 v in b)
                {
                    Vector3 cross = Vector3.Cross(u, v);
                    if (cross.sqrMagnitude > 1e-8f) axes.Add(cross.normalized);
                }
            foreach (Vector3 axis in axes)
            {
                float projectionA = Mathf.Abs(Vector3.Dot(a[0], axis)) * ha.x + Mathf.Abs(Vector3.Dot(a[1], axis)) * ha.y + Mathf.Abs(Vector3.Dot(a[2], axis)) * ha.z;
                float projectionB = Mathf.Abs(Vector3.Dot(b[0], axis)) * hb.x + Mathf.Abs(Vector3.Dot(b[1], axis)) * hb.y + Mathf.Abs(Vector3.Dot(b[2], axis)) * hb.z;
                if (Mathf.Abs(Vector3.Dot(offset, axis)) > projectionA + projectionB + 1e-5f) return false;
            }
            return true;
        }

        // One fixed step for every awake, non-kinematic body: gravity, motion, and landing on the first
        // non-trigger collider below its own colliders (then it slows and falls asleep once still); a trigger
        // that one of its colliders comes to overlap gets OnTriggerEnter with that collider.
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindAll<Rigidbody>(false).ToArray())
            {
                if (body == null || body.isKinematic || body.IsSleeping() || !body.gameObject.activeInHierarchy) continue;
                Collider[] own = body.GetComponentsInChildren<Collider>().Where(collider => collider.Live && !collider.isTrigger).ToArray();
                Vector3 velocity = body.linearVelocity;
                if (body.useGravity) velocity += gravity * step;
                Vector3 move = velocity * step;
                bool landed = false;
                Bounds bounds = own.Length > 0 ? own[0].bounds : default;
                foreach (Collider collider in own) bounds.Encapsulate(collider.bounds);
                Vector3 across = new Vector3(move.x, 0f, move.z);
                if (own.Length > 0 && across.sqrMagnitude > 1e-12f)
                {
                    // Sideways, the body stops at a wall met from its centre and bounces back weakly.
                    float reach = across.magnitude, half = Mathf.Max(bounds.extents.x, bounds.extents.z);
                    RaycastHit wall = Sweep(bounds.center, across, 0f, reach + half, DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        .Where(hit => !own.Contains(hit.collider) && hit.collider.attachedRigidbody != body).OrderBy(hit => hit.distance).FirstOrDefault();
                    if (wall.collider != null)
                    {
                        Vector3 along = across / reach * Mathf.Max(0f, wall.distance - half);
                        move = new Vector3(along.x, move.y, along.z);
                        Vector3 side = new Vector3(wall.normal.x, 0f, wall.normal.z);
                        velocity -= side * (1.3f * Vector3.Dot(velocity, side));
                    }
                }
                if (own.Length > 0 && move.y < 0f)
                {
                    // The ray starts at the centre, so a foot that turned into the floor still finds it and comes back up.
                    float lift = bounds.extents.y;
                    float reach = -move.y;
                    RaycastHit floor = Sweep(bounds.center, Vector3.down, 0f, reach + lift, DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        .Where(hit => !own.Contains(hit.collider) && hit.collider.attachedRigidbody != body).OrderBy(hit => hit.distance).FirstOrDefault();
                    if (floor.collider != null)
                    {
                        move.y = -(floor.distance - lift);
                        velocity = new Vector3(velocity.x * 0.5f, 0f, velocity.z * 0.5f);
                        landed = true;
                    }
                }
                body.transform.position += move;
                if (body.angularVelocity.sqrMagnitude > 1e-8f)
                {
                    body.transform.rotation = Quaternion.AngleAxis(body.angularVelocity.magnitude * Mathf.Rad2Deg * step, body.angularVelocity.normalized) * body.transform.rotation;
                    if (landed) body.angularVelocity *= 0.5f;
                }
                body.linearVelocity = velocity;
                List<Collider> inside = new List<Collider>();
                foreach (Collider collider in own)
                    foreach (Collider trigger in OverlapBox(collider.bounds.center, collider.bounds.extents, Quaternion.identity, AllLayers, QueryTriggerInteraction.Collide))
                        if (trigger.isTrigger && trigger.attachedRigidbody != body && !inside.Contains(trigger))
                        {
                            inside.Add(trigger);
                            if (!body.triggers.Contains(trigger)) Host.Send(trigger.gameObject, "OnTriggerEnter", collider);
                        }
                body.triggers = inside;
                body.stillSteps = landed && velocity.sqrMagnitude < 0.0025f && body.angularVelocity.sqrMagnitude < 0.01f ? body.stillSteps + 1 : 0;
                if (body.stillSteps >= 10) body.Sleep();
            }
        }
    }
}
