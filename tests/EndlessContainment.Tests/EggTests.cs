/*
 * Checks how each containment egg is built on hosted runs started from fixed slots. The recipe is
 * rolled from the run seed over the lab's templates, the hollow core is carved and heals and
 * deposits keep clear of it, dynamite restocks once per egg with matching shop text, and
 * procedural terrain layers resolve hit effects. Each test calls HostSession.Start first. It then
 * reads the state that start set up (HostSession.Lab, IncrementalEgg, IncrementalTools.Instance)
 * and advances time with Host.Step or Host.Run.
 */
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
        // Rolling with the run seed and egg index 0 gives separate size and look indices, so the
        // recipe's scale and warble can come from two different templates.
        Layout roll = Layout.Roll(Run.Seed, 0, LabScene.Templates.Length);
        EggRecipe recipe = IncrementalEgg.Applied;
        Assert.Equal("Containment Egg 1", recipe.name);
        Assert.Same(recipe, IncrementalEgg.RecipeFor(0));
        Assert.Equal(LabScene.Templates[roll.SizeIndex].scale, recipe.scale);
        Assert.Equal(LabScene.Templates[roll.LookIndex].warbleStrength, recipe.warbleStrength);
        // The comparison is by sequence, so the position of each type matters, including Flesh
        // appearing twice.
        Assert.Equal(new[] { ResourceType.Flesh, ResourceType.Metal, ResourceType.Meat, ResourceType.Flesh, ResourceType.Food,
            ResourceType.Bone, ResourceType.Organ, ResourceType.Plastic }, egg.Registry.Types.Select(t => t.resourceType));
        Assert.Equal(new[] { LabScene.Ore, LabScene.Geode, LabScene.Crystal }, recipe.deposits.Select(d => d.type));
        Assert.All(recipe.deposits, d => Assert.True(d.count >= 1));
        Assert.Contains(egg.Deposits.Deposits, d => d.type == LabScene.Geode);
        // RecipeFor takes a zero-based index while names count from 1: index 5 gives "Containment
        // Egg 6".
        Assert.Equal("Containment Egg 6", IncrementalEgg.RecipeFor(5).name);
        // Moving Number to the template count puts the run past the last template. ServerBegin
        // then returns false and HasOvertime reports true.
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
        // The last dispatch on the terrain's edit shader is the core carve. Its brush radius must
        // equal CoreRadius and its type mask 255, which has all eight low bits set.
        ComputeShader.DispatchRecord carve = egg.Terrain.EditCompute.dispatches.Last();
        Assert.Equal(core, (float)carve.uniforms["brushWorldRadius"]);
        Assert.Equal(255, (int)carve.uniforms["allowedTypeMask"]);
        // The membrane's radius is compared to 4 decimal places.
        Assert.Equal(core, egg.Membrane.GeneratedRadius, 4);

        // Eyes open on the egg after a shake; once they close, their wound heals back around the hollow core.
        EyeballEvent eyes = HostSession.Director.Events.OfType<EyeballEvent>().Single();
        Assert.True(HostSession.Director.ServerForceRun(eyes, false));
        // The eyes run for 3.5 s in 0.5 s steps. After ServerEnd, one more frame lets the heal
        // happen before LastHealPockets is read.
        Host.Run(3.5f, 0.5f);
        HostSession.Director.ServerEnd(eyes);
        Host.Step(HostSession.Frame);
        Assert.Equal(new[] { CarvePrimitive.Sphere(Vector3.zero, core) }, egg.Terrain.LastHealPockets);

        Assert.NotEmpty(egg.Deposits.Deposits);
        Assert.All(egg.Deposits.Deposits, d =>
        {
            // Each deposit lies beyond the core radius, inside the egg surface (negative
            // distance), and outside a sealed band at its depth.
            Assert.True(d.localPosition.magnitude > core);
            Assert.True(egg.Terrain.DistanceOutsideEgg(d.localPosition) < 0f);
            Assert.False(egg.Registry.IsSealedBand(egg.Registry.CPUBandType(d.depth, d.localPosition)));
        });
        // The hash ends with "-EC1-", the seed as eight uppercase hex digits, then eight zeros.
        Assert.EndsWith("-EC1-" + Run.Seed.ToString("X8") + "-00000000", egg.Terrain.BaselineHash());
    }

    [Fact]
    public void DynamiteRefillsToThreeOncePerEgg()
    {
        HostSession.Start(52, true);
        IncrementalTools tools = IncrementalTools.Instance;
        int stick = LabScene.Tools.IndexOf("dynamite1");
        Host.Step(HostSession.Frame);
        // One frame after start, the dynamite stock already reads 3.
        Assert.Equal(3, tools.Stock(stick));

        // The crew gets exactly enough money for three sticks, and each buy message carries the
        // current price as its payment.
        IncrementalTools.CrewMoney = 3 * tools.PriceOf(stick);
        for (int i = 0; i < 3; i++) NetworkServer.Receive(NetworkServer.localConnection, new IncrementalTools.BuyMessage { tier = stick, cents = tools.PriceOf(stick) });
        Host.Run(300f, 10f);
        Assert.Equal(0, tools.Stock(stick));

        UpgradePanel panel = HostSession.Lab.Upgrades;
        UpgradeRow row = panel.GetComponentsInChildren<UpgradeRow>().Single(r => r.Index == stick);
        Use(HostSession.Player, panel.transform.parent.position + Vector3.up * 0.6f, Vector3.right * 1.5f);
        Assert.True(panel.IsOpen);
        // With the stock at 0, the row's state text reads "Next egg".
        Assert.Equal("Next egg", row.stateText.text);
        panel.Focus(row);
        Assert.Equal(("Next egg", "Three sticks of each type restock with each egg."),
            (panel.transform.Find("Now value").GetComponent<TMPro.TMP_Text>().text, panel.transform.Find("Detail note").GetComponent<TMPro.TMP_Text>().text));

        // Raising the egg number and stepping one frame refills the stick to 3, while tier 0 stays
        // at 0.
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
        // The game's hit effects: the tissue's, the plating's, and any terrain's.
        HitEffectProfileSet effects = Resources.Load<HitEffectProfileSet>("HitEffects");
        HitEffectProfile tissueHit = effects.entries[0].profile, platingHit = effects.entries[1].profile, anyHit = effects.entries[2].profile;
        // Resolves the hit profile for a terrain surface whose type is the registry entry at the
        // given slot.
        HitEffectProfile Hit(int slot) => effects.Resolve(new ImpactSurface(SurfaceType.Terrain, egg.Registry.Types[slot], true));
        // Slots 0 and 3 resolve to the tissue profile, slot 1 to plating and slot 4 to the
        // catch-all. Slot 2 is not checked.
        Assert.Equal(new[] { tissueHit, platingHit, tissueHit, anyHit }, new[] { Hit(0), Hit(1), Hit(3), Hit(4) });
        // A shovel swing at the egg's tissue sounds like the authored tissue.
        Player host = HostSession.Player;
        Hand(host, LabScene.Tools.tiers[0].prefab);
        // The host is placed one unit beyond the egg mesh radius along x, so the swing toward the
        // egg's centre reaches its surface.
        host.ServerTeleport(egg.Terrain.transform.position + Vector3.right * (egg.Terrain.EggMesh.Radius + 1f), Quaternion.identity);
        Assert.Equal(SwingOutcome.Work, Swing(host, egg.Terrain.transform.position + Vector3.up));
        Assert.Same(tissueHit.Sound, SoundFX.Played[^1].sound);

        // The game's role upgrades hold a ToolBudget upgrade; the shop offers the others.
        Assert.Contains(Resources.Load<RoleUpgradeList>("Incremental/RoleUpgrades").upgrades, u => u.stat == RoleUpgradeList.Stat.ToolBudget);
        // The shop's upgrade keys are only "speed", so the ToolBudget role upgrade is not for
        // sale.
        Assert.Equal(new[] { "speed" }, IncrementalTools.Instance.Upgrades.upgrades.Select(u => u.key));
    }
}
