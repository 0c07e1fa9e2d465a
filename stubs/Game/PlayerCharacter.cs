// Stand-in for the game's PlayerCharacter (host program, not rebuilt): the player's body, moved by a
// kinematic character motor, with a stance and a model.
using KinematicCharacterController;
using UnityEngine;

public class PlayerCharacter : MonoBehaviour
{
    public struct CharacterState
    {
        public Stance stance;
    }

    [SerializeField] KinematicCharacterMotor motor;
    [SerializeField] float standHeight = 1.8f;
    [SerializeField] PlayerCharacterModel model;
    CharacterState _state;
    Vector3 _impulse;

    void Awake()
    {
        if (motor == null) motor = GetComponent<KinematicCharacterMotor>();
        if (model == null) model = GetComponentInChildren<PlayerCharacterModel>(true);
    }

    public PlayerCharacterModel GetModel() => model;
    public CharacterState GetState() => _state;

    public bool TryGetGroundedCollider(out Collider collider)
    {
        collider = null;
        if (motor != null && motor.GroundingStatus.IsStableOnGround) collider = motor.GroundingStatus.GroundCollider;
        if (collider == null && Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.6f))
            collider = hit.collider;
        return collider != null;
    }

    public bool TryGetCapsuleAxisPoint(Vector3 from, out Vector3 point)
    {
        float height = _state.stance == Stance.Normal ? standHeight : standHeight * 0.5f;
        Vector3 bottom = transform.position + Vector3.up * 0.3f;
        Vector3 top = transform.position + Vector3.up * Mathf.Max(0.3f, height - 0.3f);
        Vector3 axis = top - bottom;
        float t = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(from - bottom, axis) / axis.sqrMagnitude) : 0f;
        point = bottom + axis * t;
        return true;
    }

    internal void OnTeleported(Vector3 position, Quaternion rotation)
    {
        if (motor != null) motor.SetPositionAndRotation(position, rotation);
    }

    internal void ApplyRagdollImpulse(Vector3 impulse, Vector3 point) => _impulse = impulse;
}

public enum Stance
{
    Normal
}
