// Stand-in for UnityEngine.AI's NavMesh and NavMeshAgent (host engine, not rebuilt): no baked mesh
// exists, so SamplePosition finds the nearest walkable collider surface (a non-trigger surface facing
// up) within the distance, by casting down around the point.
using System.Linq;
using UnityEngine;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (areaMask == 0) return false;
            // Walkable surfaces are non-trigger collider tops facing up at 45 degrees or less.
            RaycastHit[] below = Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down, maxDistance * 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            RaycastHit best = below.Where(candidate => candidate.normal.y >= 0.7f && candidate.collider.attachedRigidbody == null)
                .OrderBy(candidate => (candidate.point - sourcePosition).sqrMagnitude).FirstOrDefault();
            if (best.collider == null || (best.point - sourcePosition).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = best.point, normal = best.normal, distance = (best.point - sourcePosition).magnitude, mask = 1, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 m_Destination;

        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float speed { get; set; } = 3.5f;
        public bool hasPath { get; private set; }
        public Vector3 destination
        {
            get => m_Destination;
            set => SetDestination(value);
        }

        public bool SetDestination(Vector3 target)
        {
            m_Destination = target;
            hasPath = true;
            return true;
        }
    }
}
