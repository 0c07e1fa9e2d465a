// Stand-in for the game's AgitationManager (host program, not rebuilt): the egg's agitation gauge.
// Activity from digs, mining and shell hits fills it on the server; each marked threshold it rises past
// is reported to the creature warning; it cools down over time and is full at its maximum.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class AgitationManager : NetworkBehaviour
{
    public static AgitationManager instance;

    [SerializeField] float maxAgitation = 100f;
    [SerializeField] float coolPerSecond = 0.5f;
    [SerializeField] float shellActivityPerHit = 1f;
    [SerializeField] float terrainActivityPerDig = 0.5f;
    [SerializeField] float activityPerDig = 0.25f;
    [SerializeField] float markSpacing = 10f;
    float _agitation;
    bool _gridReady;
    Vector3 _lastHotSpot;

    public float MaxAgitation => maxAgitation;
    public float Agitation => _agitation;
    public bool IsFull => _agitation >= maxAgitation;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!NetworkServer.active) return;
        if (!_gridReady) { _gridReady = true; return; }
        if (!IsFull) _agitation = Mathf.Max(0f, _agitation - coolPerSecond * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddActivity(Vector3 worldPos, float activity)
    {
        if (!NetworkServer.active || activity <= 0f) return;
        _lastHotSpot = worldPos;
        float before = _agitation;
        _agitation = Mathf.Min(maxAgitation, _agitation + activity);
        for (int marks = Mathf.FloorToInt(_agitation / markSpacing) - Mathf.FloorToInt(before / markSpacing); marks > 0; marks--)
            CreatureWarningDirector.instance.ServerReportSolve();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnServerMined(Vector3 worldPos, float volume)
    {
        AddActivity(worldPos, terrainActivityPerDig * Mathf.Max(0f, volume));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnServerShellHit(Vector3 worldPos)
    {
        AddActivity(worldPos, shellActivityPerHit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerAddDigs(Vector3 worldPos, int digs)
    {
        AddActivity(worldPos, activityPerDig * Mathf.Max(0, digs));
    }

    public void SetAgitation(float value) => _agitation = Mathf.Clamp(value, 0f, maxAgitation);

    public void ServerClearHeat()
    {
        _agitation = 0f;
        _lastHotSpot = Vector3.zero;
    }
}
