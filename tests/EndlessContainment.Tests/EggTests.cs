using System;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class EggTests : SessionTest
{
    [Fact]
    public void EggsFromTheFirstAreRolledFromTheSeedAndTheRunNeverEnds()
    {
        HostSession.Start(50, true);
        LabScene egg = HostSession.Lab;
        Layout roll = Layout.Roll(Run.Seed, 0, LabScene.Templates.Length);
        EggRecipe recipe = IncrementalEgg.Applied;
        Assert.Equal("Containment Egg 1", recipe.name);
        Assert.Same(recipe, IncrementalEgg.RecipeFor(0));
        Assert.Equal(LabScene.Templates[roll.SizeIndex].scale, recipe.scale);
        Assert.Equal(LabScene.Templates[roll.LookIndex].warbleStrength, recipe.warbleStrength);
        Assert.Equal(new[] { ResourceType.Flesh, ResourceType.Metal, ResourceType.Meat, ResourceType.Flesh, ResourceType.Food,
            ResourceType.Bone, ResourceType.Organ, ResourceType.Plastic }, egg.Registry.Types.Select(t => t.resourceType));
        Assert.Equal(new[] { LabScene.Ore, LabScene.Geode, LabScene.Crystal }, recipe.deposits.Select(d => d.type));
        Assert.All(recipe.deposits, d => Assert.True(d.count >= 1));
        Assert.Contains(egg.Deposits.Deposits, d => d.type == LabScene.Geode);
        Assert.Equal("Containment Egg 6", IncrementalEgg.RecipeFor(5).name);
        IncrementalEgg.Number = LabScene.Templates.Length;
        Assert.False(new GameObject("Finale").AddComponent<IncrementalFinale>().ServerBegin());
        Assert.True(IncrementalEgg.HasOvertime);
    }

    [Fact]
    public void TheCoreIsCarvedKeptHollowAndClearOfDeposits()
    {
        HostSession.Start(51, true);
        LabScene egg = HostSession.Lab;
        float core = Eggs.CoreRadius;
        Assert.True(core > 0f);
        ComputeShader.DispatchRecord carve = egg.Terrain.EditCompute.dispatches.Last();
        Assert.Equal(core, (float)carve.uniforms["brushWorldRadius"]);
        Assert.Equal(255, (int)carve.uniforms["allowedTypeMask"]);
        Assert.Equal(core, egg.Membrane.GeneratedRadius, 4);

        // Eyes open on the egg after a shake; once they close, their wound heals back around the hollow core.
        EyeballEvent eyes = HostSession.Director.Events.OfType<EyeballEvent>().Single();
        eyes.ShakeConsequence = true;
        Assert.True(HostSession.Director.ServerForceRun(eyes, false));
        Host.Run(3.5f, 0.5f);
        HostSession.Director.ServerEnd(eyes);
        Host.Step(HostSession.Frame);
        Assert.Equal(new[] { CarvePrimitive.Sphere(Vector3.zero, core) }, egg.Terrain.LastHealPockets);

        Assert.NotEmpty(egg.Deposits.Deposits);
        Assert.All(egg.Deposits.Deposits, d =>
        {
            Assert.True(d.localPosition.magnitude > core);
            Assert.True(egg.Terrain.DistanceOutsideEgg(d.localPosition) < 0f);
            Assert.False(egg.Registry.IsSealedBand(egg.Registry.CPUBandType(d.depth, d.localPosition)));
        });
        Assert.EndsWith("-EC1-" + Run.Seed.ToString("X8") + "-00000000", egg.Terrain.BaselineHash());
    }

    [Fact]
    public void DynamiteRefillsToThreeOncePerEgg()
    {
        HostSession.Start(52, true);
        IncrementalTools tools = IncrementalTools.Instance;
        int stick = LabScene.Tools.IndexOf("dynamite1");
        Host.Step(HostSession.Frame);
        Assert.Equal(3, tools.Stock(stick));

        IncrementalTools.CrewMoney = 3 * tools.PriceOf(stick);
        for (int i = 0; i < 3; i++) NetworkServer.Receive(NetworkServer.localConnection, new IncrementalTools.BuyMessage { tier = stick, cents = tools.PriceOf(stick) });
        Host.Run(300f, 10f);
        Assert.Equal(0, tools.Stock(stick));

        UpgradeRow row = HostSession.Lab.Upgrades.GetComponentsInChildren<UpgradeRow>().Single(r => r.Index == stick);
        HostSession.Lab.Upgrades.Open();
        Assert.Equal("Next egg", row.stateText.text);

        IncrementalEgg.Number++;
        Host.Step(HostSession.Frame);
        Assert.Equal(3, tools.Stock(stick));
        Assert.Equal(0, tools.Stock(0));
    }

    [Fact]
    public void ProceduralLayersHitLikeTheirMaterialAndTheShopSellsNoToolBudget()
    {
        HostSession.Start(53, true);
        LabScene egg = HostSession.Lab;
        HitEffectProfile tissueHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfile platingHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfile anyHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfileSet effects = ScriptableObject.CreateInstance<HitEffectProfileSet>();
        effects.entries = new[]
        {
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(LabScene.Tissue), profile = tissueHit },
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(LabScene.Plating), profile = platingHit },
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, profile = anyHit },
        };
        HitEffectProfile Hit(int slot) => effects.Resolve(new ImpactSurface(SurfaceType.Terrain, egg.Registry.Types[slot], true));
        Assert.Equal(new[] { tissueHit, platingHit, tissueHit, anyHit }, new[] { Hit(0), Hit(1), Hit(3), Hit(4) });

        // The game's role upgrades hold a ToolBudget upgrade; the shop offers the others.
        Assert.Contains(Resources.Load<RoleUpgradeList>("Incremental/RoleUpgrades").upgrades, u => u.stat == RoleUpgradeList.Stat.ToolBudget);
        Assert.Equal(new[] { "speed" }, IncrementalTools.Instance.Upgrades.upgrades.Select(u => u.key));
    }
}
