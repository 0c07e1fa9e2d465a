using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace EndlessContainment.Tests;

/// <summary>The host's egg: the authored sequence (three size templates, large enough that the run's
/// grid stays the authored one), the lab's egg object (mesh, terrain, material registry with a tissue
/// and a plating asset, membrane, deposits, progress) and the authored ore, geode and crystal.</summary>
internal sealed class EggScene
{
    internal EggRecipe[] Templates;
    internal EggTerrain Terrain;
    internal TerrainTypeRegistry Registry;
    internal EggMembrane Membrane;
    internal TerrainDepositManager Deposits;
    internal TerrainType Tissue, Plating;
    internal TerrainDepositType Ore, Geode, Crystal;

    internal static EggScene Build(Vector3Int chunks, int points = 23)
    {
        var egg = new EggScene();
        T Asset<T>(string name) where T : ScriptableObject { T a = ScriptableObject.CreateInstance<T>(); a.name = name; return a; }
        TerrainDepositType Deposit(string name, ResourceType resource)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<Mirror.NetworkIdentity>();
            Geode geode = prefab.AddComponent<Geode>();
            geode.Resource = resource;
            TerrainDepositType type = Asset<TerrainDepositType>(name);
            type.resourceType = resource;
            type.freedDepositPrefab = geode;
            return type;
        }
        egg.Ore = Deposit("Ore", ResourceType.Metal);
        egg.Geode = Deposit("Geode", ResourceType.Geode);
        egg.Crystal = Deposit("Crystal", ResourceType.Crystal);
        egg.Templates = new[] { 2f, 2.5f, 3f }.Select((s, i) =>
        {
            EggRecipe recipe = Asset<EggRecipe>("Egg " + (i + 1));
            recipe.scale = s;
            recipe.warbleStrength = i + 1;
            recipe.deposits = new[] { new EggRecipe.DepositEntry { type = egg.Ore, count = 2 } };
            return recipe;
        }).ToArray();
        EggSequence sequence = Asset<EggSequence>("EggSequence");
        sequence.eggs = egg.Templates;
        IncrementalEgg.Recipes = sequence;

        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        egg.Tissue = Asset<TerrainType>("Tissue");
        egg.Tissue.resourceType = ResourceType.Flesh;
        egg.Tissue.material = new Material(lit);
        egg.Plating = Asset<TerrainType>("Plating");
        egg.Plating.resourceType = ResourceType.Metal;
        egg.Plating.hard = true;
        egg.Plating.material = new Material(lit);

        GameObject root = new GameObject("Egg");
        EggMeshGenerator mesh = root.AddComponent<EggMeshGenerator>();
        egg.Registry = root.AddComponent<TerrainTypeRegistry>();
        egg.Registry.SetTypes(new[] { egg.Tissue, egg.Plating });
        egg.Terrain = root.AddComponent<EggTerrain>();
        egg.Terrain.EggMesh = mesh;
        egg.Terrain.TypeRegistry = egg.Registry;
        egg.Terrain.SetGrid(chunks, points);
        egg.Membrane = root.AddComponent<EggMembrane>();
        egg.Deposits = root.AddComponent<TerrainDepositManager>();
        egg.Deposits.Terrain = egg.Terrain;
        egg.Deposits.DepositTypes = new[] { egg.Geode, egg.Crystal };
        root.AddComponent<EggProgress>().Terrain = egg.Terrain;
        return egg;
    }

    internal static void Forget() => IncrementalEgg.Recipes = null;
}

public class EggTests : SessionTest
{
    public override void Dispose()
    {
        base.Dispose();
        EggScene.Forget();
    }

    private static (Scene, EggScene) Hosted(int slot)
    {
        Scene scene = HostSession.Start(slot, true);
        EggScene egg = EggScene.Build(new Vector3Int(2, 2, 2));
        IncrementalEgg.Apply(scene);
        return (scene, egg);
    }

    [Fact]
    public void EggsFromTheFirstAreRolledFromTheSeedAndTheRunNeverEnds()
    {
        (_, EggScene egg) = Hosted(50);
        Layout roll = Layout.Roll(Run.Seed, 0, egg.Templates.Length);
        EggRecipe recipe = IncrementalEgg.Applied;
        Assert.Equal("Containment Egg 1", recipe.name);
        Assert.Same(recipe, IncrementalEgg.RecipeFor(0));
        Assert.Equal(egg.Templates[roll.SizeIndex].scale, recipe.scale);
        Assert.Equal(egg.Templates[roll.LookIndex].warbleStrength, recipe.warbleStrength);
        Assert.Equal(new[] { ResourceType.Flesh, ResourceType.Metal, ResourceType.Meat, ResourceType.Flesh, ResourceType.Food,
            ResourceType.Bone, ResourceType.Organ, ResourceType.Plastic }, egg.Registry.Types.Select(t => t.resourceType));
        Assert.Equal(new[] { egg.Ore, egg.Geode, egg.Crystal }, recipe.deposits.Select(d => d.type));
        Assert.All(recipe.deposits, d => Assert.True(d.count >= 1));
        Assert.Contains(egg.Deposits.Deposits, d => d.type == egg.Geode);
        Assert.Equal("Containment Egg 6", IncrementalEgg.RecipeFor(5).name);
        Assert.False(new GameObject("Finale").AddComponent<IncrementalFinale>().ServerBegin());
        Assert.True(IncrementalEgg.HasOvertime);
    }

    [Fact]
    public void TheCoreIsCarvedKeptHollowAndClearOfDeposits()
    {
        (_, EggScene egg) = Hosted(51);
        float core = Eggs.CoreRadius;
        Assert.True(core > 0f);
        ComputeShader.DispatchRecord carve = egg.Terrain.EditCompute.dispatches.Last();
        Assert.Equal(core, (float)carve.uniforms["brushWorldRadius"]);
        Assert.Equal(255, (int)carve.uniforms["allowedTypeMask"]);
        Assert.Equal(core, egg.Membrane.GeneratedRadius, 4);

        CarvePrimitive pocket = CarvePrimitive.Sphere(Vector3.one, 0.1f);
        egg.Terrain.StartCoroutine(egg.Terrain.HealRoutine(new[] { pocket }));
        Host.Step(HostSession.Frame);
        Assert.Equal(new[] { CarvePrimitive.Sphere(Vector3.zero, core), pocket }, egg.Terrain.LastHealPockets);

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

        tools.ServerTakeFromStock(1);
        tools.ServerTakeFromStock(1);
        tools.ServerTakeFromStock(1);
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
        (_, EggScene egg) = Hosted(53);
        HitEffectProfile tissueHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfile platingHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfile anyHit = ScriptableObject.CreateInstance<HitEffectProfile>();
        HitEffectProfileSet effects = ScriptableObject.CreateInstance<HitEffectProfileSet>();
        effects.entries = new[]
        {
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(egg.Tissue), profile = tissueHit },
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(egg.Plating), profile = platingHit },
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
