/*
 * Changes how each egg is generated and played during a run. Terrain patches carve a sphere of
 * Eggs.CoreRadius at the egg centre after density is computed, keep that sphere among the healing
 * pockets, size the membrane and sack detail to it, and tag the baseline hash with the run seed
 * and egg number. Deposit patches skip placement on the sack and accept only candidates inside the
 * egg, clear of the core and outside sealed bands. Dynamite patches refill each stocked tier to
 * three sticks once per egg on the server and drop the timed restock. A transpiler and postfix let
 * procedural layers borrow authored hit effects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Bounds = UnityEngine.Bounds;
using Color = UnityEngine.Color;
using KeyCode = UnityEngine.KeyCode;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace EndlessContainment
{
    // ---------------------------------------------------------------
    // Terrain keeps a hollow core pocket
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(EggTerrain), "ComputeDensity")]
    internal static class CorePocket
    {
        /// <summary>
        /// Private EggTerrain methods looked up once by name and invoked by reflection in the carve
        /// below.
        /// </summary>
        private static readonly MethodInfo bindVirgin
            = Members.Method<EggTerrain>("BindVirginUniforms");
        private static readonly MethodInfo bindCarve
            = Members.Method<EggTerrain>("BindCarveUniforms");
        private static readonly MethodInfo bindShape
            = Members.Method<EggTerrain>("BindCarveShape");
        /// <summary>
        /// Zeros written into the removed-count buffer before each carve dispatch.
        /// </summary>
        private static readonly int[] clear = new int[17];

        private static void Postfix(EggTerrain __instance,
            ComputeShader ___editCompute, ComputeBuffer ___removedCountBuffer)
        {
            // Runs only during a run with a positive core radius, and only for terrain built from
            // the mod's type registry.
            if (!Run.Current || Eggs.CoreRadius <= 0f
                || __instance.TypeRegistry != Eggs.Registry)
                return;

            EggTerrain terrain = __instance;
            ComputeShader compute = ___editCompute;
            float radius = Eggs.CoreRadius;
            Vector3Int c = terrain.LocalToVoxel(Vector3.zero);
            Vector3Int size = terrain.TextureSize;
            // The voxel box bounds the sphere with a two-voxel margin on every side and is clamped
            // to the texture, so min never drops below zero and max never exceeds size - 1.
            Vector3Int min = Vector3Int.Max(Vector3Int.zero,
                terrain.LocalToVoxel(-Vector3.one * radius) - Vector3Int.one * 2);
            Vector3Int max = Vector3Int.Min(size - Vector3Int.one,
                terrain.LocalToVoxel(Vector3.one * radius) + Vector3Int.one * 2);
            // Inclusive counts per axis; for example, min 10 and max 20 give 11 voxels.
            Vector3Int span = max - min + Vector3Int.one;

            // Virgin and carve uniforms are bound before the sphere shape, and the shape binding
            // is cleared with null after the dispatch.
            bindVirgin.Invoke(terrain, new object[] { compute });
            bindCarve.Invoke(terrain, null);
            CarvePrimitive[] shape = { CarvePrimitive.Sphere(Vector3.zero, radius) };
            bindShape.Invoke(terrain, new object[] { shape });
            ___removedCountBuffer.SetData(clear);
            compute.SetFloat("weight", 1000000f);
            compute.SetFloat("deltaTime", 1f);
            // The brush is centred on the voxel at the local origin, with a radius equal to the
            // largest span so it covers the whole region; the type mask sets all eight bits so
            // every terrain type is affected.
            compute.SetInts("brushCentre", c.x, c.y, c.z);
            compute.SetFloats("brushPointLocal", 0f, 0f, 0f);
            compute.SetInt("brushRadius", Math.Max(span.x, Math.Max(span.y, span.z)));
            compute.SetFloat("brushWorldRadius", radius);
            compute.SetInt("allowedTypeMask", 255);
            compute.SetInts("regionMin", min.x, min.y, min.z);
            compute.GetKernelThreadGroupSizes(0, out uint gx, out uint gy, out uint gz);
            // Dispatches kernel 0 with enough thread groups per axis to cover the span.
            compute.Dispatch(0, Groups(span.x, gx), Groups(span.y, gy), Groups(span.z, gz));
            bindShape.Invoke(terrain, new object[] { null });
        }

        /// <summary>
        /// Ceiling division; for example, 37 voxels with 8 threads per group give (37 + 7) / 8 = 5
        /// groups.
        /// </summary>
        private static int Groups(int n, uint groupSize) => (n + (int)groupSize - 1) / (int)groupSize;
    }

    [HarmonyPatch(typeof(EggTerrain), "HealRoutine")]
    internal static class ProtectCore
    {
        /// <summary>
        /// Puts the core sphere first in the heal routine's pocket list, treating a null list as
        /// empty; for example, two pockets become three, with the core at index 0.
        /// </summary>
        private static void Prefix(ref CarvePrimitive[] localPockets)
        {
            if (!Run.Current) return;
            CarvePrimitive core = CarvePrimitive.Sphere(Vector3.zero, Eggs.CoreRadius);
            CarvePrimitive[] existing = localPockets ?? Array.Empty<CarvePrimitive>();
            localPockets = new CarvePrimitive[existing.Length + 1];
            localPockets[0] = core;
            Array.Copy(existing, 0, localPockets, 1, existing.Length);
        }
    }

    [HarmonyPatch(typeof(EggTerrain), "BaselineHash")]
    internal static class TerrainVersion
    {
        private static void Postfix(ref string __result)
        {
            // Appends the run seed and egg number as eight hex digits each (seed 255 becomes
            // 000000FF), so the hash differs between seeds, between eggs and from the unmodified
            // value.
            if (Run.Current)
                __result += "-EC1-" + Run.Seed.ToString("X8")
                    + "-" + IncrementalEgg.Number.ToString("X8");
        }
    }

    [HarmonyPatch(typeof(EggMembrane), "Generate")]
    internal static class CoreSkin
    {
        /// <summary>
        /// Swaps in a temporary, inactive, hidden mesh generator shaped as a sphere of the core
        /// radius at the original resolution, and sets padding to minus the inset with zero
        /// thickness, so the membrane is generated to the core's dimensions.
        /// </summary>
        private static void Prefix(ref EggMeshGenerator eggMesh,
            ref float surfacePadding, ref float terrainThickness,
            float ____inset, out GameObject __state)
        {
            __state = null;
            if (!Run.Current) return;
            __state = new GameObject("Core mesh dimensions") { hideFlags = HideFlags.HideAndDontSave };
            __state.SetActive(false);
            var replacement = __state.AddComponent<EggMeshGenerator>();
            replacement.ApplyRecipeShape(Eggs.CoreRadius, Eggs.CoreRadius, 0f, eggMesh.Resolution, 1f);
            eggMesh = replacement;
            surfacePadding = -____inset;
            terrainThickness = 0f;
        }

        /// <summary>
        /// State stays null outside a run; otherwise Harmony runs this even when Generate throws,
        /// so the temporary generator is always destroyed.
        /// </summary>
        private static void Finalizer(GameObject __state)
        {
            if (__state != null)
                Object.DestroyImmediate(__state);
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), "get_SackDetail")]
    internal static class SmallSackDetail
    {
        private static void Postfix(ref float __result)
        {
            // For example, a core radius of 1 gives 0.45, while 3 clamps to 1 and 0.1 clamps to
            // 0.05.
            if (Run.Current)
                __result = Mathf.Clamp(Eggs.CoreRadius * 0.45f, 0.05f, 1f);
        }
    }

    // ---------------------------------------------------------------
    // Resource nodes are always buried
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(TerrainDepositManager), "ApplyRecipeDepositsOnSack")]
    internal static class BuryNodes
    {
        /// <summary>
        /// Forces the sack flag off and skips the original, so no deposits are applied on the sack
        /// during a run.
        /// </summary>
        private static bool Prefix(ref bool ____onSack)
        {
            if (!Run.Current) return true;
            ____onSack = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), "get_Settings")]
    internal static class SizeNodes
    {
        private static void Postfix(ref DepositField.Settings __result)
        {
            if (!Run.Current || Eggs.CoreRadius <= 0f) return;
            // Limits scale with the core radius relative to the layout's core value: at scale 1
            // the largest deposit radius is 0.14, and at scale 0.2 it would be 0.028 but is
            // floored to 0.04. Attempts rise to at least 100, while margin and spacing can only
            // shrink.
            float scale = Eggs.CoreRadius / Eggs.CurrentLayout.Core;
            __result.maxDepositRadius = Mathf.Max(0.04f, scale * 0.14f);
            __result.maxAttemptsPerDeposit = Math.Max(100, __result.maxAttemptsPerDeposit);
            __result.burialMargin = Mathf.Min(__result.burialMargin, scale * 0.025f);
            __result.globalMinDistance = Mathf.Min(__result.globalMinDistance, scale * 0.1f);
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), "CandidateAllowed")]
    internal static class DepositInTissue
    {
        private static bool Prefix(EggTerrain ____terrain, Vector3 candidate,
            ref float depth, ref bool __result)
        {
            if (!Run.Current) return true;
            // Depth is always written before the tests, because it feeds the band lookup.
            depth = ____terrain.ComputeNormalizedDepth(candidate);
            // The squared comparison keeps candidates strictly outside the core sphere; the
            // conditions short-circuit in order, so Registry is null-checked before its band
            // lookup.
            __result = candidate.sqrMagnitude > Eggs.CoreRadius * Eggs.CoreRadius
                && ____terrain.DistanceOutsideEgg(candidate) < 0f
                && Eggs.Registry != null
                && !Eggs.Registry.IsSealedBand(Eggs.Registry.CPUBandType(depth, candidate));
            return false;
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), "PlacementSafe")]
    internal static class NodeCoreClearance
    {
        private static bool Prefix(Vector3 local, float boundRadius, ref bool __result)
        {
            if (!Run.Current) return true;
            // The whole deposit bound must clear the core; for example, with core 0.5 and bound
            // 0.1, sqrMagnitude must exceed 0.36.
            float min = Eggs.CoreRadius + boundRadius;
            __result = local.sqrMagnitude > min * min;
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Three sticks of each dynamite tier, restocked with each egg
    // ---------------------------------------------------------------
    [HarmonyPatch]
    internal static class DynamiteStock
    {
        internal const int PerType = 3;
        internal const string NextEgg = "Next egg";
        /// <summary>
        /// One refill record per tools instance, held weakly so the entry goes away with that
        /// instance.
        /// </summary>
        private static readonly ConditionalWeakTable<IncrementalTools, Refill> refills
            = new ConditionalWeakTable<IncrementalTools, Refill>();

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<IncrementalTools>("ServerRestock");
            yield return Members.Method<IncrementalTools>("OnBuy");
            yield return Members.Method<IncrementalTools>("CollectStock");
        }

        private static bool Prefix(IncrementalTools __instance, MethodBase __originalMethod,
            int[] ____stock, double[] ____restockAt, ref bool ____dirty)
        {
            // Outside an active run, the original methods run unchanged.
            if (!Run.Active) return true;
            bool load = SaveManager.LoadInProgress;
            // Only the server refills, and never while a save is loading; during a load,
            // ApplyStock's postfix records the egg instead.
            if (NetworkServer.active && !load)
            {
                Refill state = refills.GetValue(__instance, _ => new Refill());
                int number = IncrementalEgg.Number;
                // Runs once per egg number: every stocked tier is set to three, all restock timers
                // are cleared and the dirty flag is raised.
                if (state.egg != number)
                {
                    for (int i = 0; i < ____stock.Length; i++)
                        if (__instance.Stocked(i)) ____stock[i] = PerType;
                    Array.Clear(____restockAt, 0, ____restockAt.Length);
                    state.egg = number;
                    ____dirty = true;
                }
            }
            // During a run ServerRestock is always skipped, OnBuy is skipped only while loading,
            // and CollectStock always continues to the original.
            return __originalMethod.Name != "ServerRestock"
                && (!load || __originalMethod.Name != "OnBuy");
        }

        /// <summary>
        /// Marks the current egg as already refilled, so the next prefix keeps the loaded counts,
        /// and clears the timers.
        /// </summary>
        internal static void Restore(IncrementalTools tools, double[] restockAt)
        {
            refills.GetValue(tools, _ => new Refill()).egg = IncrementalEgg.Number;
            Array.Clear(restockAt, 0, restockAt.Length);
        }

        /// <summary>
        /// Starts at -1, so the first check for an instance refills unless the egg number is itself
        /// -1.
        /// </summary>
        private sealed class Refill { internal int egg = -1; }
    }

    [HarmonyPatch(typeof(IncrementalTools), "get_MostInStock")]
    internal static class DynamitePerType
    {
        /// <summary>
        /// Caps per-tier stock at three during a run.
        /// </summary>
        private static bool Prefix(ref int __result)
        {
            if (!Run.Active) return true;
            __result = DynamiteStock.PerType;
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), "ApplyStock")]
    internal static class KeepDynamiteStock
    {
        private static void Postfix(IncrementalTools __instance, double[] ____restockAt)
        {
            if (Run.Active) DynamiteStock.Restore(__instance, ____restockAt);
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), "ServerTakeFromStock")]
    internal static class NoDynamiteTimer
    {
        private static void Postfix(int tier, double[] ____restockAt)
        {
            // The taken tier's timer goes back to zero, so stock returns only through the per-egg
            // refill.
            if (Run.Active) ____restockAt[tier] = 0;
        }
    }

    [HarmonyPatch(typeof(UpgradePanel), "RefreshToolRow")]
    internal static class DynamiteStockRow
    {
        private static void Postfix(IncrementalTools tools, UpgradeRow row)
        {
            // An empty stocked tier shows "Next egg" in place of its normal state.
            if (Run.Active && tools.Stocked(row.Index) && tools.Stock(row.Index) == 0)
                row.stateText.text = DynamiteStock.NextEgg;
        }
    }

    [HarmonyPatch(typeof(UpgradePanel), "RefreshDetail")]
    internal static class DynamiteStockDetail
    {
        private static void Postfix(UpgradeRow ____focused, TMP_Text ___nowValue,
            TMP_Text ___detailNote, float ____refusedUntil)
        {
            var tools = IncrementalTools.Instance;
            // Applies only to a focused, stocked tool tier holding fewer than three sticks.
            if (!Run.Active || tools == null || ____focused == null
                || !____focused.IsTool || !tools.Stocked(____focused.Index)
                || tools.Stock(____focused.Index) >= DynamiteStock.PerType) return;
            ___nowValue.text = DynamiteStock.NextEgg;
            // The explanatory note is left alone while a discount applies or while a refusal
            // message is still within its display time.
            if (!tools.Discounted(____focused.Index)
                && UnityEngine.Time.unscaledTime >= ____refusedUntil)
                ___detailNote.text = "Three sticks of each type restock with each egg.";
        }
    }

    // ---------------------------------------------------------------
    // Procedural layers use the authored material's hit effects
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(HitEffectProfileSet), "Resolve")]
    internal static class EggHitEffects
    {
        /// <summary>
        /// Rewrites every call to TerrainLayerSet.Contains inside Resolve into a call to
        /// MatchesLayer. The ref set parameter lets the static method take the same stack arguments
        /// as the instance call, and the opcode is forced to Call because the target is static.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo contains = AccessTools.Method(typeof(TerrainLayerSet), "Contains");
            MethodInfo matches = AccessTools.Method(typeof(EggHitEffects), "MatchesLayer");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(contains))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = matches;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// True only for layers in the mod's registry during an active run.
        /// </summary>
        private static bool IsProceduralLayer(TerrainType layer)
            => layer != null && Eggs.Registry != null && Run.Active
                && Array.IndexOf(Eggs.Registry.Types, layer) >= 0;

        /// <summary>
        /// An authored layer counts as the same material as a procedural one when both resource
        /// type and hardness match.
        /// </summary>
        private static bool SameMaterial(TerrainType authored, TerrainType layer)
            => authored != null && authored.resourceType == layer.resourceType
                && authored.hard == layer.hard;

        private static bool MatchesLayer(ref TerrainLayerSet set, TerrainType layer)
        {
            // Exact membership keeps the original answer; otherwise a procedural layer matches an
            // authored layer, or that layer's paintAs, of the same material.
            if (set.Contains(layer)) return true;
            if (set.Layers == null || !IsProceduralLayer(layer)) return false;
            foreach (TerrainType authored in set.Layers)
                if (SameMaterial(authored, layer) || (authored != null
                    && SameMaterial(authored.paintAs, layer))) return true;
            return false;
        }

        private static void Postfix(HitEffectProfileSet __instance,
            ImpactSurface hit, ref HitEffectProfile __result)
        {
            // Only effective terrain hits on soft, non-copper procedural layers are reconsidered.
            if (hit.surface != SurfaceType.Terrain || !hit.effective
                || !IsProceduralLayer(hit.layer) || hit.layer.hard
                || hit.layer.resourceType == ResourceType.copper) return;
            // The profile resolved for terrain with no layer serves as the generic fallback, and
            // any other non-null result is kept. These nested Resolve calls re-enter this postfix
            // but return at once, since a null layer and the copper layer both fail the first
            // check.
            HitEffectProfile fallback = __instance.Resolve(
                new ImpactSurface(SurfaceType.Terrain, null, true));
            if (__result != null && __result != fallback) return;
            // Otherwise the registry's first soft copper layer is resolved, and its profile
            // replaces the result only when it differs from the fallback and has a sound.
            TerrainType authored = Array.Find(Eggs.Registry.Types, layer =>
                layer != null && !layer.hard && layer.resourceType == ResourceType.copper);
            if (authored == null) return;
            HitEffectProfile profile = __instance.Resolve(
                new ImpactSurface(SurfaceType.Terrain, authored, true));
            if (profile != null && profile != fallback && profile.Sound != null)
                __result = profile;
        }
    }
}
