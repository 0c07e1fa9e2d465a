// Stand-in for the game's BeetleSwarmEvent (host program, not rebuilt): beetles crawl out of the egg,
// one spawn attempt at a time, until the swarm is complete; an attempt fails where the egg's foot has no
// walkable floor for the beetle to climb out onto.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public class BeetleSwarmEvent : WorldEvent
{
    [SerializeField] Beetle beetlePrefab;
    [SerializeField] EggMeshGenerator egg;
    [SerializeField] int swarmSize = 6;
    [SerializeField] float spawnInterval = 1.5f;
    int _spawned;
    float _nextSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ServerCanRun()
    {
        return beetlePrefab != null && egg != null && egg.isActiveAndEnabled;
    }

    protected override void OnServerBegin()
    {
        _spawned = 0;
        _nextSpawn = Time.time;
    }

    public override void ServerTick()
    {
        if (Time.time < _nextSpawn) return;
        _nextSpawn = Time.time + spawnInterval;
        if (TrySpawnOne()) _spawned++;
        if (_spawned >= swarmSize) ServerRequestEnd();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySpawnOne()
    {
        if (!NetworkServer.active || beetlePrefab == null || egg == null) return false;
        Vector3 at = egg.transform.position + Random.insideUnitSphere * 0.5f;
        if (!NavMesh.SamplePosition(at, out NavMeshHit floor, 1f, NavMesh.AllAreas)) return false;
        Beetle beetle = Instantiate(beetlePrefab, floor.position, Quaternion.identity);
        NetworkServer.Spawn(beetle.gameObject);
        return true;
    }
}
