// Stand-in for the game's PlayerFootstepEmitter (host program, not rebuilt): while the character
// moves at walking speed, each stride over ground (on the ground layers) counts a footstep with the
// emitter's fallback impact material.
using ImpactCFX;
using UnityEngine;

public class PlayerFootstepEmitter : MonoBehaviour
{
    [SerializeField] LayerMask groundLayer = ~0;
    [SerializeField] ImpactMaterialAuthoring fallbackMaterial;
    [SerializeField] float walkVelocity = 1.5f;
    [SerializeField] float strideLength = 0.7f;
    Vector3 _last;
    float _travelled;

    public int Steps { get; private set; }

    void Start() => _last = transform.position;

    void Update()
    {
        Vector3 now = transform.position;
        float moved = (now - _last).magnitude;
        _last = now;
        if (Time.deltaTime <= 0f || moved / Time.deltaTime < walkVelocity * 0.5f) return;
        _travelled += moved;
        if (_travelled < strideLength) return;
        _travelled = 0f;
        if (!Physics.Raycast(now + Vector3.up * 0.2f, Vector3.down, out RaycastHit _, 0.6f, groundLayer)) return;
        Steps++;
    }
}
