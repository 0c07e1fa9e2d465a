// Stand-in for the Kinematic Character Controller package's motor (host library, not rebuilt): a capsule,
// a velocity, position setters and a grounding report probed from the colliders below the capsule.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Collider GroundCollider;
        public Vector3 GroundPoint;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public CharacterGroundingReport GroundingStatus;
        public Vector3 BaseVelocity;
        public float MaxStableSlopeAngle = 60f;
        public float GroundDetectionExtraDistance;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            ProbeGround();
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            transform.rotation = rotation;
            SetPosition(position, bypassInterpolation);
        }

        // Casts the capsule's bottom sphere down a short way, ignoring this character's own colliders.
        public void ProbeGround()
        {
            GroundingStatus = default;
            float radius = 0.3f;
            Vector3 bottom = transform.position + transform.up * radius;
            if (Capsule != null)
            {
                Capsule.World(out Vector3 a, out Vector3 b, out radius);
                bottom = Vector3.Dot(a - b, transform.up) < 0f ? a : b;
            }
            RaycastHit best = default;
            foreach (RaycastHit hit in Physics.SphereCastAll(bottom, radius * 0.95f, -transform.up, radius * 0.05f + 0.1f + GroundDetectionExtraDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f && hit.point == Vector3.zero) continue;
                if (best.collider == null || hit.distance < best.distance) best = hit;
            }
            if (best.collider == null) return;
            GroundingStatus.GroundCollider = best.collider;
            GroundingStatus.GroundPoint = best.point;
            GroundingStatus.GroundNormal = best.normal;
            GroundingStatus.IsStableOnGround = Vector3.Angle(transform.up, best.normal) <= MaxStableSlopeAngle;
        }

        private void FixedUpdate()
        {
            if (BaseVelocity != Vector3.zero) transform.position += BaseVelocity * Time.fixedDeltaTime;
            ProbeGround();
        }
    }

    public class PhysicsMover : MonoBehaviour
    {
    }
}
