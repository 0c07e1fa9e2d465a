using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class ShopTests : SessionTest
{
    private const float Coarse = 0.1f;

    private static T Spawned<T>(string name, Vector3 at, params System.Type[] with) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        foreach (var type in with) go.AddComponent(type);
        T component = go.AddComponent<T>();
        NetworkServer.Spawn(go);
        return component;
    }

    [Fact]
    public void ALanternDroppedIntoTheRecyclerIsTakenForAThousandCents()
    {
        HostSession.Start(34, true);
        var recycler = Spawned<ToolRecycler>("Recycler", new Vector3(5f, 0f, 0f));
        var hopper = new GameObject("Hopper");
        hopper.transform.SetParent(recycler.transform, false);
        hopper.AddComponent<BoxCollider>().isTrigger = true;
        recycler.DetectionTrigger = hopper.AddComponent<CollisionEventForwarder>();
        var lantern = Spawned<Flashlight>("Lantern", hopper.transform.position, typeof(BoxCollider));
        long money = IncrementalTools.CrewMoney;

        // The lantern falls into the hopper: the engine reports it to the hopper's trigger.
        recycler.DetectionTrigger.Forward(lantern.GetComponent<Collider>());
        Host.Run(2.5f, Coarse);
        Assert.Equal(("lantern", "Lantern", 1000), (recycler.LastRecycledKey, recycler.LastRecycledName, recycler.LastPaidCents));
        Assert.Equal(money + 1000, IncrementalTools.CrewMoney);
        Assert.True(lantern == null);
    }
}
