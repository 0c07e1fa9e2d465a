// Stand-in for the game's CollisionEventForwarder (host program, not rebuilt): passes the engine's
// trigger entries on its object on to whoever listens.
using System;
using UnityEngine;

public class CollisionEventForwarder : MonoBehaviour
{
    public event Action<Collider> TriggerEntered;

    private void OnTriggerEnter(Collider other)
    {
        TriggerEntered?.Invoke(other);
    }
}
