// Stand-in for the game's LabFlood (host program, not rebuilt): the water that rises on the lab floor
// while a pipe leaks; the server holds its depth and the water surface follows it.
using Mirror;
using UnityEngine;

public class LabFlood : NetworkBehaviour
{
    public static LabFlood instance;

    [SerializeField] Renderer waterRenderer;
    [SerializeField] float riseRate = 0.01f;
    [SerializeField] float maxDepth = 0.4f;
    [SerializeField] float floorY;
    float _depth;
    bool _rising;

    public float ServerDepth => _depth;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (NetworkServer.active)
        {
            _rising = BurstPipe.AnyLeaking || (_rising && _depth < maxDepth && BurstPipe.AnyLeaking);
            if (_rising) _depth = Mathf.Min(maxDepth, _depth + riseRate * Time.deltaTime);
        }
        if (waterRenderer != null)
        {
            waterRenderer.enabled = _depth > 0.001f;
            Vector3 p = waterRenderer.transform.position;
            waterRenderer.transform.position = new Vector3(p.x, floorY + _depth, p.z);
        }
    }

    public void ServerRestore(float depth, bool rising)
    {
        _depth = Mathf.Clamp(depth, 0f, maxDepth);
        _rising = rising;
    }
}
