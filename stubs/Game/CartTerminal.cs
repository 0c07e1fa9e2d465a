// Stand-in for the game's CartTerminal (host program, not rebuilt): the golf cart's garage terminal;
// unlocking spawns the cart and upgrades raise its level.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CartTerminal : NetworkBehaviour
{
    [SerializeField] private GameObject cartPrefab;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private int upgradeCents = 10000;
    private int _level;
    private GameObject _cart;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerUpgrade()
    {
        if (IncrementalTools.CrewMoney < upgradeCents)
            return false;
        IncrementalTools.CrewMoney -= upgradeCents;
        _level++;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerUnlocked()
    {
        if (_cart != null || cartPrefab == null)
            return;
        Transform at = spawnPoint != null ? spawnPoint : transform;
        _cart = Object.Instantiate(cartPrefab, at.position, at.rotation);
        if (_cart.GetComponent<NetworkIdentity>() != null)
            NetworkServer.Spawn(_cart);
    }
}
