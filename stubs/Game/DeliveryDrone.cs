// Stand-in for the game's DeliveryDrone (host program, not rebuilt): a drone that lands at a pad, waits
// there a while and takes off again.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class DeliveryDrone : NetworkBehaviour
{
    [SerializeField] private float waitSeconds = 5f;
    [SerializeField] private bool purchased;
    private bool _landed;
    private float _landedFor;

    public bool Landed => _landed;
    public bool IsPurchased { get => purchased; set => purchased = value; }

    public void ServerLand()
    {
        _landed = true;
        _landedFor = 0f;
    }

    private void Update()
    {
        if (NetworkServer.active && _landed)
            TickLanded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickLanded()
    {
        _landedFor += Time.deltaTime;
        if (_landedFor >= waitSeconds)
            _landed = false;
    }
}
