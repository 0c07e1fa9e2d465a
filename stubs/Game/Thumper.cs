// Stand-in for the game's Thumper (host program, not rebuilt): a chargeable striking tool; holding
// use charges it, releasing fires a charged strike, and it can smash geodes.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Thumper : HeldItem
{
    [SerializeField] private float chargeSeconds = 1f;
    protected bool predictedCharging;
    protected bool charging;
    private bool _autoCharging;
    private float _chargeStarted;

    public bool Charging => charging || predictedCharging;
    public int Releases { get; private set; }
    public int GeodesSmashed { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginCharge()
    {
        predictedCharging = true;
        _chargeStarted = Time.time;
        CmdSetCharging(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release()
    {
        if (!Charging) return;
        Releases++;
        CancelCharge();
    }

    private void CancelCharge()
    {
        predictedCharging = false;
        _autoCharging = false;
        charging = false;
    }

    public float Charge01 => Charging ? Mathf.Clamp01((Time.time - _chargeStarted) / chargeSeconds) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnUpdate()
    {
        if (_autoCharging && !charging) charging = true;
    }

    private void Update()
    {
        OnUpdate();
    }

    public void CmdSetCharging(bool on)
    {
        UserCode_CmdSetCharging__Boolean(on);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdSetCharging__Boolean(bool on)
    {
        charging = on;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SwingOutcome OnSwingHit(RaycastHit hit)
    {
        if (hit.collider == null) return SwingOutcome.Miss;
        return Charge01 >= 1f ? SwingOutcome.Work : SwingOutcome.Hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdSmashGeode__NetworkIdentity__Vector3__Single__NetworkConnectionToClient(
        NetworkIdentity geode, Vector3 point, float force, NetworkConnectionToClient sender)
    {
        if (geode == null || !geode.TryGetComponent(out Geode target)) return;
        GeodesSmashed++;
        if (target.Pickup != null)
            Object.Instantiate(target.Pickup, target.transform.position, Quaternion.identity);
        NetworkServer.Destroy(target.gameObject);
    }
}
