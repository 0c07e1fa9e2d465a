// Stand-in for the game's collector robots (host program, not rebuilt): IncrementalCollector bots
// drive (through a CollectorDriver) to loose deposits and bring them to the CollectorDepot, which
// sells what it holds in timed phases.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CollectorDriver : MonoBehaviour
{
    [SerializeField] private float speed = 1.5f;
    private Vector3 _target;
    private bool _driving;

    public bool Frozen { get; private set; }
    public bool Driving => _driving && !Frozen;

    public void DriveTo(Vector3 target)
    {
        _target = target;
        _driving = true;
        Frozen = false;
    }

    public void Freeze()
    {
        Frozen = true;
    }

    public bool Step(float dt)
    {
        if (!Driving) return false;
        transform.position = Vector3.MoveTowards(transform.position, _target, speed * dt);
        if ((transform.position - _target).sqrMagnitude < 0.0001f) _driving = false;
        return true;
    }
}

public class IncrementalCollector : NetworkBehaviour
{
    private static readonly List<IncrementalCollector> all = new List<IncrementalCollector>();
    public static IReadOnlyList<IncrementalCollector> All => all;

    [SerializeField] private CollectorDriver _driver;
    [SerializeField] private CollectorDepot depot;

    private void OnEnable() { all.Add(this); }
    private void OnDisable() { all.Remove(this); }

    private void Update()
    {
        if (isServer) ServerUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerUpdate()
    {
        if (_driver == null) _driver = GetComponent<CollectorDriver>();
        if (_driver == null) return;
        if (!_driver.Driving && depot != null) _driver.DriveTo(depot.transform.position);
        _driver.Step(Time.deltaTime);
    }
}

public class CollectorDepot : NetworkBehaviour
{
    [SerializeField] private float phaseSeconds = 30f;
    [SerializeField] private float sellEvery = 5f;
    private float _phaseEnds;
    private float _fillFrom;
    private float _claimedAt;
    private float _nextSell;

    public int Sales { get; private set; }

    private void Update()
    {
        if (isServer) ServerTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerTick()
    {
        float now = Time.time;
        if (now >= _phaseEnds)
        {
            _fillFrom = now;
            _phaseEnds = now + phaseSeconds;
        }
        if (now >= _nextSell)
        {
            _nextSell = now + sellEvery;
            _claimedAt = now;
            Sales++;
        }
    }
}
