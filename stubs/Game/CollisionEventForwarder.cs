// Stand-in for the game's CollisionEventForwarder (host program, not rebuilt): passes a trigger entry
// forwarded to it on to whoever listens.
using System;
using UnityEngine;

public class CollisionEventForwarder : MonoBehaviour
{
    public event Action<Collider> TriggerEntered;

    public void Forward(Collider other)
    {
        TriggerEntered?.Invoke(other);
    }
}
