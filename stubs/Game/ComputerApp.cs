// Stand-in for the game's ComputerApp (host program, not rebuilt): an app on a computer station's
// screen; puzzle apps report solved, or cancelled when closed unsolved, to whoever opened them.
using System;
using Mirror;
using UnityEngine;

public class ComputerApp : NetworkBehaviour
{
    public static int CurrentDay;

    [SerializeField] private ComputerStation ownerStation;
    private GameObject _source;
    private Action _onSolved;
    private Action _onCancelled;
    private bool _finished;

    public ComputerStation OwnerStation { get => ownerStation; set => ownerStation = value; }

    public static int GetCurrentDay()
    {
        return CurrentDay;
    }

    // One puzzle per day in turn, skipping empty slots.
    public static GameObject PickPuzzlePrefab(GameObject[] prefabs, int day)
    {
        if (prefabs == null || prefabs.Length == 0)
            return null;
        int start = ((day % prefabs.Length) + prefabs.Length) % prefabs.Length;
        for (int i = 0; i < prefabs.Length; i++)
        {
            GameObject prefab = prefabs[(start + i) % prefabs.Length];
            if (prefab != null)
                return prefab;
        }
        return null;
    }

    // A shop app's checkout: the basket goes to the delivery queue as orders of the given kind.
    protected static void Checkout(System.Collections.Generic.List<string> basket, ref int basketCents, bool rush, ShopDelivery.Kind kind)
    {
        if (basket.Count == 0)
            return;
        foreach (string key in basket)
            ShopDelivery.ServerOrder(new ShopDelivery.Order { kind = kind, key = key, rush = rush, paidCents = basketCents / basket.Count });
        basket.Clear();
        basketCents = 0;
    }

    internal void Open(ComputerStation station, GameObject source, int difficulty, Action onSolved, Action onCancelled)
    {
        ownerStation = station;
        _source = source;
        _onSolved = onSolved;
        _onCancelled = onCancelled;
        _finished = false;
    }

    public void Solve()
    {
        if (_finished)
            return;
        _finished = true;
        PuzzleHistory.Record(_source, true);
        _onSolved?.Invoke();
    }

    internal void Closed()
    {
        if (_finished)
            return;
        _finished = true;
        _onCancelled?.Invoke();
    }
}
