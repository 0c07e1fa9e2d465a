// Stand-in for UnityEngine's Rigidbody (host engine, not rebuilt): velocities and forces are stored and
// Physics.Simulate moves non-kinematic bodies (gravity, landing on colliders below, sleeping when still)
// and keeps the triggers each body is in.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds velocities and flags; force and torque calls change velocity directly and wake the
    /// body.
    /// </summary>
    public class Rigidbody : Component
    {
        internal int stillSteps;
        internal List<Collider> triggers = new List<Collider>();
        private bool sleeping;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Unity applies added force at the next physics step; here the velocity changes at
            // once.
            float step = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            linearVelocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / m : mode == ForceMode.Acceleration ? force * step : force * (step / m);
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            float step = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            angularVelocity += mode == ForceMode.VelocityChange ? torque : mode == ForceMode.Impulse ? torque / m : mode == ForceMode.Acceleration ? torque * step : torque * (step / m);
            WakeUp();
        }

        public void WakeUp()
        {
            sleeping = false;
            stillSteps = 0;
        }

        public void Sleep()
        {
            sleeping = true;
            linearVelocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public bool IsSleeping() => sleeping || isKinematic;
    }
}
