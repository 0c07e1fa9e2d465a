// Stand-in for the game's CashInMachine (host program, not rebuilt): a deposit box where a player cashes
// in the tank; each sale runs for a while on the machine's conveyor and then credits the crew. A sale may
// come in from another box (its origin).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CashInMachine : NetworkBehaviour
{
    public class Seller
    {
        public CashInMachine origin;
        public ulong steamId;
        public int key;
        public float endsAt;
    }

    private static readonly List<CashInMachine> s_all = new List<CashInMachine>();

    [SerializeField] private byte index;
    [SerializeField] private float secondsPerSale = 1.5f;
    private readonly List<Seller> _sellers = new List<Seller>();
    private readonly Dictionary<ulong, int> _selling = new Dictionary<ulong, int>();

    public static IReadOnlyList<CashInMachine> All => s_all;
    public byte Index { get => index; set => index = value; }
    public float SecondsPerSale { get => secondsPerSale; set => secondsPerSale = value; }
    public IReadOnlyList<Seller> Sellers => _sellers;
    public int CompletedSales { get; private set; }

    private void OnEnable() { s_all.Add(this); }
    private void OnDisable() { s_all.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanInteract(PlayerItemHolder holder)
    {
        return isActiveAndEnabled && holder != null && holder.Player != null && holder.Player.playerController != null;
    }

    public void Interact(PlayerItemHolder holder)
    {
        if (NetworkServer.active && CanInteract(holder))
            ServerStartSelling(holder.Player.playerController.steamId, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerStartSelling(ulong steamId, CashInMachine origin)
    {
        if (steamId == 0 || _sellers.Exists(seller => seller.steamId == steamId))
            return;
        int key = NextToSell(steamId);
        if (key < 0)
            return;
        _sellers.Add(new Seller { origin = origin != null ? origin : this, steamId = steamId, key = key, endsAt = Time.time + secondsPerSale });
    }

    // The material the player sells next: the one already chosen, else the tank's next.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NextToSell(ulong id)
    {
        if (_selling.TryGetValue(id, out int chosen))
            return chosen;
        if (IncrementalTank.Instance != null && IncrementalTank.Instance.ServerNextToSell(id, out int key, out float units))
        {
            _selling[id] = key;
            return key;
        }
        return -1;
    }

    private void Update()
    {
        if (NetworkServer.active)
            ServerTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerTick()
    {
        for (int i = _sellers.Count - 1; i >= 0; i--)
        {
            Seller seller = _sellers[i];
            if (Time.time < seller.endsAt)
                continue;
            _selling.Remove(seller.steamId);
            if (IncrementalTank.Instance != null)
                IncrementalTools.CrewMoney += IncrementalTank.Instance.ServerSell(seller.steamId, seller.key);
            CompletedSales++;
            int next = NextToSell(seller.steamId);
            if (next < 0)
            {
                ServerStop(i);
                continue;
            }
            seller.key = next;
            seller.endsAt = Time.time + secondsPerSale;
        }
    }

    public void ServerStop(int index)
    {
        if (index < 0 || index >= _sellers.Count)
            return;
        _selling.Remove(_sellers[index].steamId);
        _sellers.RemoveAt(index);
    }
}
