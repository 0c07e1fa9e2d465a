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
        egg.Terrain.gameObject.AddComponent<EggTerrainSync>();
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
        var stick = new ToolTierList.Tier { key = "dynamite", stocked = true };
        ToolTierList tiers = ScriptableObject.CreateInstance<ToolTierList>();
        tiers.tiers = new[] { new ToolTierList.Tier { key = "pickaxe" }, stick };
        HostSession.Start(52, true);
        IncrementalTools tools = IncrementalTools.Instance;
        tools.SetList(tiers);
        Host.Step(HostSession.Frame);
        Assert.Equal(3, tools.Stock(1));

        Spawn<ShopDelivery>("Delivery hatch", Vector3.up * 3);
        for (int i = 0; i < 3; i++) NetworkServer.Receive(NetworkServer.localConnection, new IncrementalTools.BuyMessage { tier = 1 });
        Host.Run(300f, 10f);
        Assert.Equal(0, tools.Stock(1));

        GameObject panel = new GameObject("Upgrades");
        UpgradeRow row = new GameObject("Dynamite row").AddComponent<UpgradeRow>();
        row.Bind(1, true);
        row.stateText = row.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        UpgradePanel upgrades = panel.AddComponent<UpgradePanel>();
        typeof(UpgradePanel).GetField("rows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(upgrades, new System.Collections.Generic.List<UpgradeRow> { row });
        upgrades.Open();
        Assert.Equal("Next egg", row.stateText.text);

        IncrementalEgg.Number++;
        Host.Step(HostSession.Frame);
        Assert.Equal(3, tools.Stock(1));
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

        RoleUpgradeList roles = ScriptableObject.CreateInstance<RoleUpgradeList>();
        roles.upgrades = new[]
        {
            new RoleUpgradeList.Upgrade { key = "speed", stat = RoleUpgradeList.Stat.MoveSpeed },
            new RoleUpgradeList.Upgrade { key = "budget", stat = RoleUpgradeList.Stat.ToolBudget },
        };
        IncrementalTools.Instance.Init(roles);
        Assert.Equal(new[] { "speed" }, IncrementalTools.Instance.Upgrades.upgrades.Select(u => u.key));
        Assert.Equal(2, roles.upgrades.Length);
    }
}
