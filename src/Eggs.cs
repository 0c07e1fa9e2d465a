/*
 * Builds rolled egg recipes and interior terrain palettes for an endless run, and uses Harmony to
 * hook the game's incremental egg, terrain registry and tool code so the rolled values replace the
 * authored ones. Eggs holds the shared state: recipes cached by egg number, the deposit types
 * found in the loaded scene, the palette objects it created and the registry they were installed
 * into. The patches feed Eggs as the game handles an egg: Apply captures scene deposits, recipe
 * lookups build or reuse a recipe, ApplyShape records core and flesh depth, and ApplyLayers builds
 * the palette. Later tool and break-mask queries read that palette through Registry, and Clear
 * destroys the recipes and palette objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    /// <summary>
    /// Static state and builders shared by every patch below; nothing here is reset except through
    /// Clear and ClearPalette.
    /// </summary>
    static class Eggs
    {
        /// <summary>
        /// Palette slot indices; slots from FleshVeinSlot upward are vein bands, so with eight
        /// slots there are four veins (4 to 7).
        /// </summary>
        const int HardPlatingSlot = 1;
        const int MembraneSlot = 2;
        const int InnerTissueSlot = 3;
        const int FleshVeinSlot = 4;
        /// <summary>
        /// Generated recipes keyed by zero-based egg number; Recipe trims this to egg 0, the
        /// requested egg and the current egg.
        /// </summary>
        static readonly Dictionary<int, EggRecipe> recipes = new Dictionary<int, EggRecipe>();
        /// <summary>
        /// Deposit types gathered by CaptureDeposits; they are added to the catalog that Deposits
        /// searches for geode and crystal types.
        /// </summary>
        static TerrainDepositType[] sceneDeposits = Array.Empty<TerrainDepositType>();
        static readonly FieldInfo geodeLoot = Members.Field<Geode>("pickup");
        /// <summary>
        /// Every TerrainType and Material made by BuildPalette, so ClearPalette can destroy them.
        /// </summary>
        static readonly List<UnityEngine.Object> paletteObjects = new List<UnityEngine.Object>();
        /// <summary>
        /// ExpandTools results keyed by the stock array reference (tuple equality compares arrays
        /// by reference) and the tool mode; emptied whenever the palette is rebuilt.
        /// </summary>
        static readonly Dictionary<(TerrainType[] stock, int mode), TerrainType[]> toolMasks =
            new Dictionary<(TerrainType[] stock, int mode), TerrainType[]>();
        static readonly FieldInfo types = Members.Field<TerrainTypeRegistry>("types");
        static readonly FieldInfo sceneTypes = Members.Field<TerrainTypeRegistry>("_sceneTypes");
        static readonly FieldInfo warbled = Members.Field<TerrainTypeRegistry>("_warbled");
        /// <summary>
        /// Layout of the egg last passed to ConfigureShape; BuildPalette reads its depth
        /// thresholds.
        /// </summary>
        internal static Layout CurrentLayout;
        internal static float CoreRadius;
        /// <summary>
        /// Smaller of mesh radius and height, set in ConfigureShape and used to scale vein spacing.
        /// </summary>
        static float extent;
        // Slot order: base tissue, hard plating, membrane, inner tissue, then four vein bands.
        static readonly ResourceType[] Palette =
        {
            ResourceType.Flesh, ResourceType.Metal, ResourceType.Meat, ResourceType.Flesh,
            ResourceType.Food, ResourceType.Bone,
            ResourceType.Organ, ResourceType.Plastic
        };
        /// <summary>
        /// Tint per palette slot, used only when no stock terrain type exists for that slot's
        /// resource and a recoloured copy of the tissue material is made.
        /// </summary>
        static readonly Color[] colours =
        {
            new Color(.86F, .49F, .43F), new Color(.48F, .51F, .54F), new Color(.86F, .72F, .60F),
            new Color(.86F, .49F, .43F),
            new Color(.93F, .63F, .44F), new Color(.30F, .65F, .68F),
            new Color(.36F, .25F, .40F), new Color(.84F, .83F, .71F)
        };
        /// <summary>
        /// Registry holding the current palette; set at the end of BuildPalette and nulled by
        /// ClearPalette, and the patches use it to tell whether they are looking at the egg
        /// terrain.
        /// </summary>
        internal static TerrainTypeRegistry Registry;
        internal static void Clear()
        {
            // Null checks skip entries whose Unity objects were already destroyed.
            foreach (var recipe in recipes.Values)
                if (recipe != null) UnityEngine.Object.Destroy(recipe);
            recipes.Clear();
            ClearPalette();
            CoreRadius = 0F;
            sceneDeposits = Array.Empty<TerrainDepositType>();
        }
        internal static void CaptureDeposits(Scene scene)
        {
            // Collects deposit types from every TerrainDepositManager in the scene plus all
            // TerrainDepositType resources, drops nulls and duplicates.
            sceneDeposits = Members.InScene<TerrainDepositManager>(scene)
                .Where(m => m.DepositTypes != null).SelectMany(m => m.DepositTypes)
                .Concat(Resources.LoadAll<TerrainDepositType>(string.Empty))
                .Where(d => d != null).Distinct().ToArray();
            // Recipes made before the scene loaded had their deposits built without these scene
            // types, so each one is rebuilt below with the same Layout.Roll arguments Recipe used.
            if (recipes.Count == 0) return;
            var sequence = IncrementalEgg.Recipes;
            var templates = sequence.eggs.Where(e => e != null && e.scale > 0F).ToArray();
            foreach (var pair in recipes)
            {
                var layout = Layout.Roll(Run.Seed, pair.Key, templates.Length);
                pair.Value.deposits = Deposits(sequence, templates[layout.SizeIndex], layout.Richness);
            }
        }

        internal static bool IsCurrentRecipe(EggRecipe recipe) =>
            Run.Current && recipes.TryGetValue(IncrementalEgg.Number, out var current) && current == recipe;
        /// <summary>
        /// Restores and destroys the previous palette. Each palette material that has an entry in
        /// the registry's _warbled map has that entry removed and its value destroyed, and then the
        /// palette object itself is destroyed. It must run before Registry is replaced, because it
        /// reads the old registry.
        /// </summary>
        static void ClearPalette()
        {
            var replaced = Registry != null
                ? (Dictionary<Material, Material>)warbled.GetValue(Registry) : null;
            foreach (var item in paletteObjects)
            {
                if (item is Material material && replaced != null &&
                    replaced.TryGetValue(material, out var original))
                {
                    replaced.Remove(material);
                    if (original != null) UnityEngine.Object.Destroy(original);
                }
                if (item != null) UnityEngine.Object.Destroy(item);
            }
            paletteObjects.Clear();
            toolMasks.Clear();
            Registry = null;
        }
        /// <summary>
        /// Returns the cached recipe for an egg number or builds one. Size fields come from the
        /// template at SizeIndex, while the copied object (and so its look) comes from LookIndex,
        /// so an egg can pair one template's size with another's appearance.
        /// </summary>
        internal static EggRecipe Recipe(int number)
        {
            if (recipes.TryGetValue(number, out var existing) && existing != null) return existing;
            var sequence = IncrementalEgg.Recipes;
            var templates = sequence.eggs.Where(e => e != null && e.scale > 0F).ToArray();
            if (templates.Length == 0) throw new InvalidOperationException(
                "The incremental egg sequence has no size templates.");

            var layout = Layout.Roll(Run.Seed, number, templates.Length);
            var template = templates[layout.SizeIndex];
            var visual = templates[layout.LookIndex];
            var recipe = UnityEngine.Object.Instantiate(visual);
            // Number is zero-based, so egg 0 is shown as "Containment Egg 1".
            recipe.name = "Containment Egg " + (number + 1);
            recipe.hideFlags = HideFlags.DontSave;
            recipe.scale = template.scale;
            recipe.bottomHeight = template.bottomHeight;
            recipe.sharpness = template.sharpness;
            // Provisional depth: scale 2 with a core of .25 gives 2 × 5 × .75 = 7.5.
            // ConfigureShape replaces it once the real mesh size is known.
            recipe.fleshDepth = recipe.scale * 5F * (1F - layout.Core);
            recipe.specialDeposits = Array.Empty<TerrainDepositManager.SpecialDeposit>();
            recipe.deposits = Deposits(sequence, template, layout.Richness);
            recipes.Add(number, recipe);

            // Evicts everything except egg 0, this egg and the current egg. The keys are copied
            // with ToArray first because the dictionary is modified inside the loop.
            foreach (var key in recipes.Keys.Where(k => k != 0 && k != number &&
                     k != IncrementalEgg.Number).ToArray())
            {
                UnityEngine.Object.Destroy(recipes[key]);
                recipes.Remove(key);
            }
            return recipe;
        }
        /// <summary>
        /// Keeps the template's deposits that have a type and a positive count, then makes sure a
        /// geode and a crystal deposit are present. Their counts scale with the square of the
        /// template scale and with richness.
        /// </summary>
        static EggRecipe.DepositEntry[] Deposits(EggSequence sequence,
            EggRecipe template, float richness)
        {
            var list = new List<EggRecipe.DepositEntry>();
            foreach (var deposit in template.deposits ?? Array.Empty<EggRecipe.DepositEntry>())
                if (deposit.type != null && deposit.count > 0) list.Add(deposit);

            var prices = Resources.Load<MaterialPriceList>("Incremental/MaterialPrices");
            // This local list of authored recipes (the eggs plus overtime) hides the recipes field
            // inside this method.
            var recipes = sequence.eggs.Concat(new[] { sequence.overtime })
                .Where(r => r != null).ToArray();
            // Catalog of every known deposit type that has a freed prefab, sorted by name with
            // ordinal comparison. Each FirstOrDefault below therefore picks the alphabetically
            // first match, whatever order the sources came in.
            var catalog = recipes.SelectMany(r => r.deposits ?? Array.Empty<EggRecipe.DepositEntry>())
                .Select(d => d.type)
                .Concat(recipes.SelectMany(r => r.specialDeposits ?? Array.Empty<TerrainDepositManager.SpecialDeposit>())
                    .Where(s => s != null).Select(s => s.type))
                .Concat(sceneDeposits)
                .Concat(prices == null ? Enumerable.Empty<TerrainDepositType>() :
                    prices.deposits.Select(p => p.type))
                .Where(t => t != null && t.freedDepositPrefab != null)
                .Distinct().OrderBy(t => t.name, StringComparer.Ordinal).ToArray();

            foreach (var kind in new[] { ResourceType.Geode, ResourceType.Crystal })
            {
                // First looks for a type with the wanted resource whose prefab is a Geode, then
                // for any Geode prefab whose pickup field holds that resource. Crystal alone may
                // also fall back to any crystal type, even one without a Geode prefab.
                var geode = catalog.FirstOrDefault(t => t.resourceType == kind &&
                    t.freedDepositPrefab is Geode) ??
                    catalog.FirstOrDefault(t => t.freedDepositPrefab is Geode prefab &&
                        geodeLoot.GetValue(prefab) is GenericPickup pickup && pickup.Resource == kind);
                if (geode == null && kind == ResourceType.Crystal)
                    geode = catalog.FirstOrDefault(t => t.resourceType == kind);
                if (geode == null)
                {
                    Plugin.Log.LogWarning("No authored geode asset for " + kind + ".");
                    continue;
                }
                // For example, scale 1.5 and richness 1.2 give round(4 × 2.25 × 1.2) = 11 geodes
                // and round(2 × 2.25 × 1.2) = 5 crystals. The result is never below 1.
                int count = Math.Max(1, Mathf.RoundToInt((kind == ResourceType.Crystal ? 2F : 4F) *
                    template.scale * template.scale * richness));
                int index = list.FindIndex(d => d.type == geode);
                // An existing entry for the same type is replaced, not duplicated, and it keeps
                // the larger of its own count and the computed one.
                if (index >= 0) count = Math.Max(list[index].count, count);
                var deposit = new EggRecipe.DepositEntry { type = geode, count = count };
                if (index < 0) list.Add(deposit); else list[index] = deposit;
            }
            return list.ToArray();
        }
        /// <summary>
        /// Rolls the current egg's layout and turns its core fraction into world units. For
        /// example, radius 10, shell thickness 1 and core .3 give CoreRadius 3 and fleshDepth 10 −
        /// 1 − 3 = 6, which is clamped to at least .01.
        /// </summary>
        internal static void ConfigureShape(EggRecipe recipe, EggMeshGenerator mesh)
        {
            CurrentLayout = Layout.Roll(Run.Seed, IncrementalEgg.Number,
                IncrementalEgg.Recipes.eggs.Count(e => e != null && e.scale > 0F));
            CoreRadius = mesh.Radius * CurrentLayout.Core;
            extent = Mathf.Min(mesh.Radius, mesh.Height);
            recipe.fleshDepth = Mathf.Max(.01F, mesh.Radius - mesh.ShellThickness - CoreRadius);
        }
        /// <summary>
        /// Replaces the registry's terrain types with an eight-slot palette: base tissue, hard
        /// plating, membrane, inner tissue and four vein bands. Each slot is a copy of a stock type
        /// with the slot's resource, or of the tissue type with a tinted material. It throws if the
        /// registry or a flesh material is missing.
        /// </summary>
        internal static void BuildPalette(EggTerrain terrain, EggRecipe recipe)
        {
            var registry = terrain.TypeRegistry;
            if (registry == null) throw new InvalidOperationException(
                "Missing egg terrain material registry.");
            var sceneMaterials = registry.AllTypes;
            // Stock types are the scene's types followed by the "Terrain Types" resources in name
            // order, each mapped to its paintAs target and then made distinct, so earlier sources
            // win.
            var stock = sceneMaterials.Where(t => t != null).Concat(
                    Resources.LoadAll<TerrainType>("Terrain Types").Where(t => t != null)
                        .OrderBy(t => t.name, StringComparer.Ordinal))
                .Select(t => t.paintAs != null ? t.paintAs : t).Distinct().ToArray();
            var source = stock.FirstOrDefault(t => t.resourceType == ResourceType.Flesh &&
                t.material != null);
            if (source == null) throw new InvalidOperationException(
                "Missing tissue terrain material.");

            // Form overrides are cleared and the old palette destroyed before the new one is
            // built, so no stale objects stay in the registry.
            registry.ApplyRecipeForms(null);
            ClearPalette();
            var chosen = new TerrainType[8];
            // Vein randomness depends only on the run seed and the egg number, so rebuilding the
            // same egg gives the same veins.
            var random = new LayoutRandom(Run.Seed ^ 0x21A39C, IncrementalEgg.Number);
            for (int slot = 0; slot < chosen.Length; slot++)
            {
                var resource = Palette[slot];
                // Slots 0 and 3 both use Flesh, so they copy the same stock type but each gets its
                // own instance.
                var template = stock.FirstOrDefault(t => t.resourceType == resource &&
                    t.material != null);
                var layer = UnityEngine.Object.Instantiate(template != null ? template : source);
                paletteObjects.Add(layer);
                layer.hideFlags = HideFlags.DontSave;
                layer.name = resource.ToString();
                layer.resourceType = resource;
                layer.isVein = slot >= FleshVeinSlot;
                layer.paintAs = null;
                // Plating and membrane are marked sealed from veins, and only slots 4 to 7 are
                // marked as veins.
                layer.sealedFromVeins = slot == HardPlatingSlot || slot == MembraneSlot;
                layer.boundaryNoiseAmplitude = 0F;
                layer.boundaryNoiseFrequency = 0F;
                if (template == null)
                {
                    var material = new Material(source.material);
                    material.name = layer.name;
                    material.hideFlags = HideFlags.DontSave;
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colours[slot]);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", colours[slot]);
                    paletteObjects.Add(material);
                    layer.material = material;
                    layer.hard = slot == HardPlatingSlot || resource == ResourceType.Bone ||
                        resource == ResourceType.Plastic;
                }
                if (slot == HardPlatingSlot) layer.hard = true;
                if (slot == HardPlatingSlot) layer.depthThreshold = CurrentLayout.PlatingStart;
                if (slot == MembraneSlot) layer.depthThreshold = CurrentLayout.MembraneStart;
                if (slot == InnerTissueSlot) layer.depthThreshold = CurrentLayout.InnerTissueStart;
                if (layer.isVein)
                {
                    // For example, extent 2 and a roll of .35 give spacing .7, cluster radii from
                    // .133 to .217 and cluster length .35. The spacing never goes below .42.
                    float spacing = Mathf.Max(.42F, extent * random.Between(.30F, .43F));
                    layer.veinShape = TerrainType.VeinShape.Curve;
                    layer.veinSeed = random.Between(1F, 450F);
                    layer.clusterSpacing = spacing;
                    layer.clusterChance = .90F;
                    layer.clusterPiecesMin = 2;
                    layer.clusterPiecesMax = 4;
                    layer.clusterRadiusMin = spacing * .19F;
                    layer.clusterRadiusMax = spacing * .31F;
                    layer.clusterLength = spacing * .50F;
                    layer.veinMinDepth = .02F;
                    layer.veinMaxDepth = .98F;
                    layer.veinMinHeight = 0F;
                }
                chosen[slot] = layer;
            }
            // The scene's original list is stored as the scene types, while the types list becomes
            // the new palette, so slot i here is type id i.
            sceneTypes.SetValue(registry, sceneMaterials);
            types.SetValue(registry, chosen);
            Registry = registry;
            registry.ApplyRecipeWarble(recipe.warbleStrength);
            registry.ApplyRecipeHue(null);
            Plugin.Log.LogInfo(string.Format(
                "Egg {0}, scale {1:F3}, core {2:P1}, layout seed {3}.",
                IncrementalEgg.Number + 1, recipe.scale, CurrentLayout.Core, Run.Seed));
        }
        /// <summary>
        /// Adds palette types to the list a tool can break. Sharp tools (mode 1) get every hard
        /// slot, soft tools (mode 2) every non-hard slot, and any other tool gets the slots whose
        /// resource matches something it could already break. The input is returned unchanged when
        /// it is empty or no palette is installed.
        /// </summary>
        internal static TerrainType[] ExpandTools(TerrainType[] stock, HeldItem tool)
        {
            if (stock == null || stock.Length == 0 || Registry == null) return stock;
            bool familyKnown = IncrementalTools.TryGetRole(tool, out var role);
            int mode = familyKnown && role == ToolTierList.Role.Sharp ? 1 :
                familyKnown && role == ToolTierList.Role.Soft ? 2 : 0;
            var key = (stock, mode);
            if (toolMasks.TryGetValue(key, out var cached)) return cached;
            var result = stock.Concat(Registry.Types.Where(t =>
                mode == 1 ? t.hard :
                mode == 2 ? !t.hard :
                stock.Any(s => s != null && s.resourceType == t.resourceType)))
                .Distinct().ToArray();
            toolMasks[key] = result;
            return result;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.Apply))]
    static class CheckDepositAssets
    {
        /// <summary>
        /// Runs before Apply so deposits are known before the egg's recipe deposits are used.
        /// </summary>
        static void Prefix(Scene scene)
        {
            if (Run.Active) Eggs.CaptureDeposits(scene);
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "FinerFor")]
    static class ResolveCoreGrid
    {
        /// <summary>
        /// Replaces FinerFor for the current generated egg, using the private static fields
        /// injected by Harmony. It falls back to the game's method when the radius or the grid x
        /// count is not positive, which would otherwise divide by zero.
        /// </summary>
        static bool Prefix(EggRecipe recipe, ref float __result,
            float ___s_r0, float ___s_pad, int ___s_points, Vector3Int ___s_c0)
        {
            if (!Eggs.IsCurrentRecipe(recipe)) return true;
            if (___s_r0 <= 0F || ___s_c0.x <= 0) return true;
            // For example, r0 10, pad 2, 4 chunks and 17 points give a cell of 24 / (4 × 16) =
            // .375. At scale 1 the smallest feature is 1, so the result is max(1, 1.5) = 1.5.
            float cell = 2F * (___s_r0 + ___s_pad) / (___s_c0.x *
                Mathf.Max(1, ___s_points - 1));
            float smallest = ___s_r0 * recipe.scale * .1F;
            __result = Mathf.Max(1F, 4F * cell / smallest);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "ProposeGrid")]
    static class KeepSavedGrid
    {
        // The saved egg keeps the grid its terrain snapshot was taken on.
        static void Postfix(EggTerrain terrain, ref Vector3Int __result) =>
            __result = Run.RecipeGrid(IncrementalEgg.Number, terrain.PointsPerChunk, __result);
    }

    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.RecipeFor))]
    static class RecipeLookup
    {
        /// <summary>
        /// For generated egg numbers this returns the rolled recipe and skips the game's lookup;
        /// other numbers keep the authored recipe.
        /// </summary>
        static bool Prefix(int number, ref EggRecipe __result)
        {
            if (!Run.Generated(number)) return true;
            __result = Eggs.Recipe(number);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.LookRecipeFor))]
    static class LookLookup
    {
        /// <summary>
        /// Looks use the same generated recipe, which already carries the look template's
        /// appearance.
        /// </summary>
        static bool Prefix(int number, ref EggRecipe __result)
        {
            if (!Run.Generated(number)) return true;
            __result = Eggs.Recipe(number);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.CreatureFor))]
    static class CreatureLookup
    {
        static bool Prefix(int number, ref GameObject __result)
        {
            if (!Run.Generated(number)) return true;
            __result = Eggs.Recipe(number).creature;
            // Fall back to the first authored creature when the generated recipe has none.
            if (__result == null)
                __result = IncrementalEgg.Recipes.eggs.FirstOrDefault(e => e != null &&
                    e.creature != null)?.creature;
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "ApplyShape")]
    static class RecordShape
    {
        /// <summary>
        /// After the game applies the shape, the core and flesh depth are recomputed from the real
        /// mesh, and the recipe thickness adjustment is set to zero.
        /// </summary>
        static void Postfix(EggRecipe recipe, EggMeshGenerator mesh, EggTerrain terrain)
        {
            if (!Run.Current) return;
            Eggs.ConfigureShape(recipe, mesh);
            terrain.ApplyRecipeThickness(0F);
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "ApplyLayers")]
    static class ApplyInterior
    {
        /// <summary>
        /// Replaces the game's layer setup for the current run egg with the generated palette.
        /// </summary>
        static bool Prefix(EggTerrain terrain, EggRecipe recipe)
        {
            if (!Run.Current) return true;
            Eggs.BuildPalette(terrain, recipe);
            return false;
        }
    }

    [HarmonyPatch(typeof(TerrainTypeRegistry), nameof(TerrainTypeRegistry.GetTypeId))]
    static class ResolveAuthoredMaterial
    {
        /// <summary>
        /// When a type is not found in the palette registry, it falls back to the first slot with
        /// the same resource (after paintAs). Flesh therefore resolves to slot 0 rather than slot
        /// 3. The result stays -1 if no slot has that resource.
        /// </summary>
        static void Postfix(TerrainTypeRegistry __instance, TerrainType terrainType, ref int __result)
        {
            if (__result >= 0 || !Run.Current || __instance != Eggs.Registry ||
                terrainType == null) return;
            var source = terrainType.paintAs != null ? terrainType.paintAs : terrainType;
            __result = Array.FindIndex(__instance.Types, t => t.resourceType == source.resourceType);
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), nameof(IncrementalTools.LayersFor))]
    static class ToolMaterials
    {
        /// <summary>
        /// Runs on whatever list LayersFor produced, so the palette slots are added on top of the
        /// tool's authored layers.
        /// </summary>
        static void Postfix(HeldItem tool, ref TerrainType[] __result)
        {
            if (Run.Current) __result = Eggs.ExpandTools(__result, tool);
        }
    }

    [HarmonyPatch(typeof(EggTerrainSync), "BuildBreakMask")]
    static class MatchingBands
    {
        /// <summary>
        /// Sets bit i for each palette slot i whose resource matches any breakable type. For
        /// example, a breakable Flesh type sets bits 0 and 3.
        /// </summary>
        static void Postfix(TerrainType[] breakable, ref byte __result)
        {
            if (!Run.Current || Eggs.Registry == null ||
                breakable == null || breakable.Length == 0) return;
            var slots = Eggs.Registry.Types;
            for (int i = 0; i < slots.Length; i++)
                if (Array.Exists(breakable, t => t != null && t.resourceType == slots[i].resourceType))
                    __result = (byte)(__result | (1 << i));
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), nameof(IncrementalTools.Init))]
    static class RemoveToolBudgetUpgrades
    {
        /// <summary>
        /// Init receives a DontSave copy of the upgrade list without ToolBudget entries, so the
        /// shared asset is left as it was; null entries are kept.
        /// </summary>
        static void Prefix(ref RoleUpgradeList upgrades)
        {
            if (!Run.Active) return;
            upgrades = UnityEngine.Object.Instantiate(upgrades);
            upgrades.hideFlags = HideFlags.DontSave;
            upgrades.upgrades = upgrades.upgrades
                .Where(u => u == null || u.stat != RoleUpgradeList.Stat.ToolBudget).ToArray();
        }

        static void Postfix(IncrementalTools __instance)
        {
            // The component destroys the list the tools hold once their object is destroyed, which
            // on active runs is the copy made above.
            if (Run.Active) __instance.gameObject.AddComponent<OwnedShopList>().List = __instance.Upgrades;
        }
    }

    sealed class OwnedShopList : MonoBehaviour
    {
        internal RoleUpgradeList List;
        void OnDestroy() { if (List != null) UnityEngine.Object.Destroy(List); }
    }

    [HarmonyPatch(typeof(IncrementalFinale), "ServerBegin")]
    static class ContinuousShift
    {
        /// <summary>
        /// Makes ServerBegin report false and skip its body, so an active run carries on instead of
        /// starting the finale.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Run.Active) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "get_HasOvertime")]
    static class SuccessorAvailable
    {
        /// <summary>
        /// Active runs always report an overtime successor.
        /// </summary>
        static void Postfix(ref bool __result) { if (Run.Active) __result = true; }
    }


    [HarmonyPatch(typeof(IncrementalEgg), "get_HardMaterialReached")]
    static class HardLayersPresent
    {
        /// <summary>
        /// The current run egg always counts as having reached hard material.
        /// </summary>
        static void Postfix(ref bool __result) { if (Run.Current) __result = true; }
    }
}
