// Stand-in for the game's DeliveryDrone (host program, not rebuilt): a drone that lands at a pad, waits
// there a while and takes off again; the server starts it landed, and it lands again after each round.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class DeliveryDrone : NetworkBehaviour
{
    [SerializeField] private float waitSeconds = 5f;
    [SerializeField] private float roundSeconds = 20f;
    [SerializeField] private bool purchased;
    private bool _landed;
    private float _landedFor;
    private float _flownFor;

    public bool Landed => _landed;
    public bool IsPurchased { get => purchased; set => purchased = value; }

    public void ServerLand()
    {
        _landed = true;
        _landedFor = 0f;
        _flownFor = 0f;
    }

    public override void OnStartServer() => ServerLand();

    private void Update()
    {
        if (!NetworkServer.active) return;
        if (_landed)
            TickLanded();
        else if ((_flownFor += Time.deltaTime) >= roundSeconds)
            ServerLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickLanded()
    {
        _landedFor += Time.deltaTime;
        if (_landedFor >= waitSeconds)
            _landed = false;
    }
}
