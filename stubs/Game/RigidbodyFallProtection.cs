// Stand-in for the game's RigidbodyFallProtection (host program, not rebuilt): puts a rigidbody that
// fell out of the world (below a floor height or at a non-finite position) back at its last safe
// point; IsFinite is its shared check.
using UnityEngine;

public class RigidbodyFallProtection : MonoBehaviour
{
    [SerializeField] float killY = -50f;
    Vector3 _safe;

    public static bool IsFinite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
        && !float.IsNaN(v.z) && !float.IsInfinity(v.z);

    void Start() => _safe = transform.position;

    void FixedUpdate()
    {
        Vector3 p = transform.position;
        if (IsFinite(p) && p.y > killY) { _safe = p; return; }
        transform.position = _safe;
        if (TryGetComponent(out Rigidbody body)) body.linearVelocity = Vector3.zero;
    }
}
