// Stand-in for the game's PlayerFootstepEmitter (host program, not rebuilt): plays a footstep
// impact under the character each stride while it walks.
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

    void Start() => _last = transform.position;

    void Update()
    {
        Vector3 now = transform.position;
        _travelled += (now - _last).magnitude;
        _last = now;
        if (_travelled < strideLength) return;
        _travelled = 0f;
        Physics.Raycast(now + Vector3.up * 0.2f, Vector3.down, out RaycastHit _, 0.6f, groundLayer);
    }
}
