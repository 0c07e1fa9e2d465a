// Stand-in for the game's CollisionEventForwarder (host program, not rebuilt): passes the trigger and
// collision callbacks of its object on to whoever listens.
using System;
using UnityEngine;

public class CollisionEventForwarder : MonoBehaviour
{
    public event Action<Collider> TriggerEntered;
    public event Action<Collider> TriggerExited;

    private void OnTriggerEnter(Collider other)
    {
        TriggerEntered?.Invoke(other);
    }

    private void OnTriggerExit(Collider other)
    {
        TriggerExited?.Invoke(other);
    }

    public void Forward(Collider other)
    {
        TriggerEntered?.Invoke(other);
    }
}
