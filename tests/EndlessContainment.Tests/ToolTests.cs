using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EndlessContainment.Tests;

public class ToolTests : SessionTest
{
    private const float Coarse = 0.1f;

    /// <summary>The lab floor: a walkable slab whose top is at height 0.</summary>
    private static void Floor()
    {
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.1f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(40f, 0.2f, 40f);
    }

    /// <summary>Prefabs are kept under an inactive holder, so they are not in the lab themselves.</summary>
    private static T Prefab<T>(string name, params System.Type[] with) where T : Component
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefab = new GameObject(name);
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<NetworkIdentity>();
        foreach (var type in with) prefab.AddComponent(type);
        return prefab.AddComponent<T>();
    }

    private static T Spawn<T>(T prefab, Vector3 at) where T : Component
    {
        T spawned = Object.Instantiate(prefab, at, Quaternion.identity);
        NetworkServer.Spawn(spawned.gameObject);
        return spawned;
    }

    private static int Beetles => Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length;

    [Fact]
    public void HungryBeetlesEachWalkToTheNearestFreeDepositAndEatIt()
    {
        HostSession.Start(28, true);
        Floor();
        var beetle = Prefab<Beetle>("Beetle", typeof(NavMeshAgent));
        var deposit = Prefab<FreedDeposit>("Deposit", typeof(BoxCollider));
        deposit.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
        deposit.Resource = ResourceType.Metal;
        Beetle first = Spawn(beetle, Vector3.zero), second = Spawn(beetle, new Vector3(0.5f, 0f, 0f));
        first.hunger = second.hunger = 0.9f;
        FreedDeposit near = Spawn(deposit, new Vector3(3f, 0.15f, 0f)), far = Spawn(deposit, new Vector3(-4f, 0.15f, 0f));

        Host.Step(Coarse);
        // Both beetles have the near deposit closest; the second finds it reserved and goes for the other.
        Assert.Equal(3f, first.GetComponent<NavMeshAgent>().destination.x, 3);
        Assert.Equal(-4f, second.GetComponent<NavMeshAgent>().destination.x, 3);
        Host.Run(4f, Coarse);
        Assert.True(near == null && far == null);
        Assert.Equal((1, 1), (first.EatEffects, second.EatEffects));
        Assert.True(first.hunger < 0.5f && second.hunger < 0.5f);
    }

    [Fact]
    public void ASwarmClimbsOutOnTheFloorWhenTheEggHasNoneAndStopsAtTwelveBeetles()
    {
        HostSession.Start(28, true);
        Floor();
        var egg = new GameObject("Egg").AddComponent<EggMeshGenerator>();
        egg.transform.position = new Vector3(0f, 3f, 0f);
        var beetle = Prefab<Beetle>("Beetle", typeof(NavMeshAgent));
        var swarm = HostSession.Director.gameObject.AddComponent<BeetleSwarmEvent>();
        typeof(BeetleSwarmEvent).GetField("beetlePrefab", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(swarm, beetle);
        typeof(BeetleSwarmEvent).GetField("egg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(swarm, egg);

        // The raised egg's foot has no floor, so the game's own attempt fails; one beetle lands on the floor beside it.
        Assert.True(swarm.TrySpawnOne());
        var landed = Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Single();
        Assert.Equal(0f, landed.transform.position.y, 3);
        Assert.Equal(egg.Radius + 1.25f, Vector3.Distance(landed.transform.position, new Vector3(0f, 0f, 0f)), 2);

        while (Beetles < 12) Spawn(beetle, new Vector3(Beetles, 0f, 5f));
        Assert.False(swarm.ServerCanRun());
        Assert.False(swarm.TrySpawnOne());
        Assert.Equal(12, Beetles);
    }
}
