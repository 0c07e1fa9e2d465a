// Stand-in for the game's ShopDispenser (host program, not rebuilt): the story shop's dispensing hatch:
// two doors and a bulb; dispensing opens the doors and drops the bought item.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class ShopDispenser : NetworkBehaviour
{
    [SerializeField] private Transform _leftDoor;
    [SerializeField] private Transform _rightDoor;
    [SerializeField] private Renderer _bulbRenderer;
    [SerializeField] private Transform outlet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject ServerDispense(GameObject prefab)
    {
        if (prefab == null)
            return null;
        Transform from = outlet != null ? outlet : transform;
        GameObject item = Object.Instantiate(prefab, from.position, from.rotation);
        if (item.GetComponent<NetworkIdentity>() != null)
            NetworkServer.Spawn(item);
        return item;
    }
}
