/*
 * Harmony patches change beetles, the beetle swarm and egg terrain, but only while Run.Active or
 * Run.Current is set. On the server, each beetle gets a DepositForager, and the UpdateFeeding
 * prefix calls Feed every tick so the beetle hunts, chews and destroys loose deposits, skipping
 * the original whenever Feed reports it handled the tick. The swarm patches cap beetles at 12 and
 * can spawn one on the navmesh ring around the egg. The terrain patches carve a spherical core
 * pocket of Eggs.CoreRadius, keep it open while healing, build the membrane around the core and
 * keep deposit placement outside it.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace EndlessContainment {

    /// <summary>
    /// Holds at most one reserved deposit per beetle. The static reservations set is shared by
    /// every forager, so a netId claimed by one beetle is skipped by the others in FindMeal.
    /// </summary>
    internal sealed class DepositForager : MonoBehaviour {
        /// <summary>
        /// Private Beetle fields are reached by reflection, and the three states are parsed by name
        /// from the field's own enum type, so SetValue receives a matching boxed enum value.
        /// </summary>
        static readonly FieldInfo mode = Members.Field<Beetle>("_state");
        static readonly FieldInfo pause = Members.Field<Beetle>("_pauseTimeRemaining");
        static readonly object hunting = Enum.Parse(mode.FieldType, "Hunting");
        static readonly object eating = Enum.Parse(mode.FieldType, "Eating");
        static readonly object wandering = Enum.Parse(mode.FieldType, "Wandering");
        /// <summary>
        /// The tank's claim dictionary is read by IsFood so that deposits already claimed by the
        /// tank are not eaten.
        /// </summary>
        static readonly FieldInfo packClaims = Members.Field<IncrementalTank>("_claims");
        static readonly HashSet<uint> reservations = new HashSet<uint>();
        /// <summary>
        /// Open-instance delegates bound to private Beetle methods; the first argument is the
        /// beetle they act on.
        /// </summary>
        static readonly Func<Beetle, Vector3, bool> approach = (Func<Beetle, Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Beetle, Vector3, bool>), Members.Method<Beetle>("TrySetDestination"));
        static readonly Action<Beetle> eatFx = (Action<Beetle>)Delegate.CreateDelegate(typeof(Action<Beetle>), Members.Method<Beetle>("PlayEatEffect"));

        Beetle beetle;
        FreedDeposit meal;
        /// <summary>
        /// A netId of 0 means nothing is reserved; meal and biteAt are meaningful only while this
        /// is nonzero.
        /// </summary>
        uint reserved;
        /// <summary>
        /// Negative means chewing has not started; otherwise it holds the Time.time at which the
        /// bite completes.
        /// </summary>
        float biteAt = -1f;
        float nextSearch;
        float nextRoute;
        float routeUntil;
        Vector3 routedTo;

        void Awake() { beetle = GetComponent<Beetle>(); }
        /// <summary>
        /// Drops the reservation without touching beetle state, so a destroyed beetle never leaves
        /// its netId stuck in the shared set.
        /// </summary>
        void OnDestroy() { Release(false); }

        /// <summary>
        /// A deposit counts as food only when it is active, loose, not pocketed, not held, not
        /// pickup-locked, accepted by the tank, and absent from the tank's claims; without a tank
        /// instance the claim check is skipped.
        /// </summary>
        internal static bool IsFood(FreedDeposit item) {
            bool eligible = item != null && item.gameObject.activeInHierarchy && item.LiesLoose
                && !item.IsPocketed && item.Holder == null && !item.PickupLocked && IncrementalTank.GoesInTank(item);
            if (!eligible) {
                return false;
            }
            IncrementalTank tank = IncrementalTank.Instance;
            return tank == null || !((Dictionary<FreedDeposit, ulong>)packClaims.GetValue(tank)).ContainsKey(item);
        }

        /// <summary>
        /// Tries 8 points 45 degrees apart on a ring at the egg's scaled radius plus 1.25, at lab
        /// height or 0, and returns the first that lands on the navmesh within 2 units. Example:
        /// radius 2 and scale 1.5 give a distance of 4.25, and step 2 (angle pi/2) tests the point
        /// 4.25 along +z.
        /// </summary>
        internal static bool FloorNear(EggMeshGenerator egg, out Vector3 position) {
            position = default;
            if (egg == null) {
                return false;
            }
            float distance = egg.Radius * Mathf.Abs(egg.transform.lossyScale.x) + 1.25f;
            for (int step = 0; step < 8; step++) {
                float angle = step * Mathf.PI * .25f;
                Vector3 candidate = egg.transform.position;
                candidate.x += Mathf.Cos(angle) * distance;
                candidate.z += Mathf.Sin(angle) * distance;
                candidate.y = IncrementalLab.Instance != null ? IncrementalLab.Instance.transform.position.y : 0f;
                if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2f, NavMesh.AllAreas)) {
                    position = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the forager handled this tick, so the caller skips vanilla feeding,
        /// and false to let the original run. It reserves a meal, steers toward it, chews once in
        /// reach, then destroys it and lowers hunger.
        /// </summary>
        internal bool Feed(NavMeshAgent agent, Transform mouth, float range, ref float hunger,
                           float threshold, float fullness, float chewTime) {
            // The meal may have been picked up, claimed or destroyed since the last tick;
            // releasing resets the beetle to Wandering.
            if (reserved != 0 && !IsFood(meal)) {
                Release(true);
            }
            if (reserved == 0) {
                // Searches happen only when hunger has reached the threshold, and at most once per
                // 1.25 seconds, even when a search fails.
                if (beetle.IsEating || hunger < threshold || Time.time < nextSearch) {
                    return false;
                }
                nextSearch = Time.time + 1.25f;
                if (!FindMeal(agent, range)) {
                    return false;
                }
                mode.SetValue(beetle, hunting);
                // Clearing the pause lets the beetle start moving toward the meal at once.
                pause.SetValue(beetle, 0f);
            }
            Vector3 point = meal.transform.position;
            // Because && binds tighter than ||, this releases when the 24 second route budget has
            // run out, or when the 0.6 second reroute interval has passed, the meal has moved more
            // than 0.4 units (0.16 squared) and rerouting fails.
            if (Time.time >= routeUntil || Time.time >= nextRoute
                && (point - routedTo).sqrMagnitude > .16f && !Route(agent, point)) {
                Release(true);
                return false;
            }
            Vector3 mouthPoint = mouth != null ? mouth.position : transform.position;
            Collider collider = meal.GetComponentInChildren<Collider>();
            // Bounds distance is zero when the mouth is inside the collider's box; the 0.3025
            // limit equals 0.55 squared.
            float gap = collider != null ? collider.bounds.SqrDistance(mouthPoint) : (mouthPoint - point).sqrMagnitude;
            if (gap > .3025f) {
                // Moving out of reach after chewing began switches back to Hunting and restarts
                // the chew timer on the next contact.
                if (biteAt >= 0f) {
                    mode.SetValue(beetle, hunting);
                }
                biteAt = -1f;
                return true;
            }
            if (biteAt < 0f) {
                // Chewing lasts at least 0.2 seconds even when chewTime is smaller.
                biteAt = Time.time + Mathf.Max(.2f, chewTime);
                mode.SetValue(beetle, eating);
            }
            if (Time.time < biteAt) {
                return true;
            }
            // The meal is copied first because Release clears it and sets the beetle to Wandering.
            FreedDeposit target = meal;
            Release(true);
            // Rechecks after chewing; a deposit that stopped being food or is no longer spawned is
            // not eaten, yet the tick still counts as handled.
            if (!IsFood(target) || !NetworkServer.spawned.ContainsKey(target.netId)) {
                return true;
            }
            // Example: hunger 0.8 with fullness 0.5 leaves 0.3; the result never goes below 0.
            hunger = Mathf.Clamp01(hunger - fullness);
            eatFx(beetle);
            NetworkServer.Destroy(target.gameObject);
            return true;
        }

        /// <summary>
        /// Collects server items that are unreserved food within range (compared squared), sorts
        /// them nearest first, and reserves the first one that can be routed to. When none routes,
        /// nothing is reserved and false is returned.
        /// </summary>
        bool FindMeal(NavMeshAgent agent, float range) {
            List<FreedDeposit> near = new List<FreedDeposit>();
            foreach (HeldItem item in ItemRestSync.ServerItems) {
                FreedDeposit deposit = item as FreedDeposit;
                if (deposit != null && IsFood(deposit) && !reservations.Contains(deposit.netId)
                    && (deposit.transform.position - transform.position).sqrMagnitude <= range * range) {
                    near.Add(deposit);
                }
            }
            near.Sort((a, b) => {
                float d = (a.transform.position - transform.position).sqrMagnitude;
                return d.CompareTo((b.transform.position - transform.position).sqrMagnitude);
            });
            foreach (FreedDeposit candidate in near) {
                if (Route(agent, candidate.transform.position)) {
                    meal = candidate;
                    reserved = candidate.netId;
                    reservations.Add(reserved);
                    // Gives the beetle 24 seconds to reach the meal before Feed abandons it.
                    routeUntil = Time.time + 24f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// nextRoute is set before any check, so failed attempts also wait 0.6 seconds. The point
        /// must sample onto the agent's navmesh within 1.2 units and at most 1 unit vertically.
        /// routedTo keeps the deposit position rather than the sampled one, which Feed's movement
        /// check compares against.
        /// </summary>
        bool Route(NavMeshAgent agent, Vector3 point) {
            nextRoute = Time.time + .6f;
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 1.2f, agent.areaMask)
                || Mathf.Abs(point.y - hit.position.y) > 1f || !approach(beetle, hit.position)) {
                return false;
            }
            routedTo = point;
            return true;
        }

        /// <summary>
        /// Does nothing when no meal is reserved; resetMode false leaves the beetle's state
        /// untouched.
        /// </summary>
        internal void Release(bool resetMode) {
            if (reserved == 0) {
                return;
            }
            reservations.Remove(reserved);
            reserved = 0;
            meal = null;
            biteAt = -1f;
            if (resetMode && beetle != null) {
                mode.SetValue(beetle, wandering);
            }
        }
    }

    [HarmonyPatch(typeof(Beetle), nameof(Beetle.OnStartServer))]
    static class BeetleDiet {
        /// <summary>
        /// Foragers are added in OnStartServer, so they exist only on the server.
        /// </summary>
        static void Postfix(Beetle __instance) {
            if (Run.Active) {
                __instance.gameObject.AddComponent<DepositForager>();
            }
        }
    }

    [HarmonyPatch(typeof(Beetle), "UpdateFeeding")]
    static class BeetleFeed {
        /// <summary>
        /// Falls through to vanilla feeding when the run is inactive, the beetle already has a
        /// vanilla target, a load is in progress, a no-food or flee timer is running, or there is
        /// no forager. The search radius grows with hunger: peckish 4 and starving 10 at hunger 0.5
        /// give 7.
        /// </summary>
        static bool Prefix(Beetle __instance, NavMeshAgent ___agent, Transform ___mouthPoint, ResourcePickup ____target,
                           float ____noFoodUntil, float ____fleeUntil, float ___senseRadiusPeckish,
                           float ___senseRadiusStarving, float ___huntAbove, float ___fullnessPerMeal,
                           float ___chewTime, ref float ___hunger) {
            if (!Run.Active || ____target != null || SaveManager.LoadInProgress
                || ____noFoodUntil > Time.time || ____fleeUntil > Time.time
                || !__instance.TryGetComponent(out DepositForager forager)) {
                return true;
            }
            float radius = Mathf.Lerp(___senseRadiusPeckish, ___senseRadiusStarving, ___hunger);
            return !forager.Feed(___agent, ___mouthPoint, radius, ref ___hunger,
                                 ___huntAbove, ___fullnessPerMeal, ___chewTime);
        }
    }

    [HarmonyPatch(typeof(Beetle), "ReleaseTarget")]
    static class LetGoOfFood {
        /// <summary>
        /// Runs whenever the beetle releases its vanilla target, dropping any deposit reservation
        /// as well.
        /// </summary>
        static void Prefix(Beetle __instance) {
            if (Run.Active && __instance.TryGetComponent(out DepositForager forager)) {
                forager.Release(true);
            }
        }
    }

    [HarmonyPatch(typeof(BeetleSwarmEvent), "ServerCanRun")]
    static class FloorSwarmEligible {
        /// <summary>
        /// At 12 or more beetles the swarm is refused outright; below that, a vanilla refusal is
        /// overridden when a floor spot exists around the egg.
        /// </summary>
        static void Postfix(ref bool __result, Beetle ___beetlePrefab, EggMeshGenerator ___egg) {
            if (!Run.Active || ___beetlePrefab == null) {
                return;
            }
            if (UnityEngine.Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length >= 12) {
                __result = false;
                return;
            }
            if (!__result) {
                __result = DepositForager.FloorNear(___egg, out _);
            }
        }
    }

    [HarmonyPatch(typeof(BeetleSwarmEvent), "TrySpawnOne")]
    static class FloorSwarmSpawn {
        /// <summary>
        /// Blocks the vanilla spawn at the 12-beetle cap and reports failure.
        /// </summary>
        static bool Prefix(ref bool __result) {
            if (!Run.Active || UnityEngine.Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length < 12) {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// When the vanilla spawn failed and the cap has not been reached, a beetle is instantiated
        /// at a floor point around the egg and spawned over the network.
        /// </summary>
        static void Postfix(ref bool __result, Beetle ___beetlePrefab, EggMeshGenerator ___egg) {
            if (Run.Active && !__result && ___beetlePrefab != null && NetworkServer.active
                && UnityEngine.Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length < 12
                && DepositForager.FloorNear(___egg, out Vector3 position)) {
                NetworkServer.Spawn(UnityEngine.Object.Instantiate(___beetlePrefab, position, Quaternion.identity).gameObject);
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(EggTerrain), nameof(EggTerrain.ComputeDensity))]
    static class CorePocket {
        static readonly MethodInfo bindVirgin = Members.Method<EggTerrain>("BindVirginUniforms");
        static readonly MethodInfo bindCarve = Members.Method<EggTerrain>("BindCarveUniforms");
        static readonly MethodInfo bindShape = Members.Method<EggTerrain>("BindCarveShape");
        static readonly int[] clear = new int[17];

        /// <summary>
        /// After the density pass, runs compute kernel 0 once to carve a sphere of CoreRadius at
        /// the egg's local origin, only for terrain using Eggs.Registry. The voxel region spans
        /// minus to plus radius, padded by 2 voxels and clamped to the texture, with extent counted
        /// inclusively: origin 10 and maximum 30 give 21.
        /// </summary>
        static void Postfix(EggTerrain __instance, ComputeShader ___editCompute, ComputeBuffer ___removedCountBuffer) {
            if (!Run.Current || Eggs.CoreRadius <= 0f || __instance.TypeRegistry != Eggs.Registry) {
                return;
            }
            EggTerrain terrain = __instance;
            ComputeShader carve = ___editCompute;
            float radius = Eggs.CoreRadius;
            Vector3Int center = terrain.LocalToVoxel(Vector3.zero);
            Vector3Int textureSize = terrain.TextureSize;
            Vector3Int origin = Vector3Int.Max(Vector3Int.zero,
                terrain.LocalToVoxel(-Vector3.one * radius) - Vector3Int.one * 2);
            Vector3Int extent = Vector3Int.Min(textureSize - Vector3Int.one,
                terrain.LocalToVoxel(Vector3.one * radius) + Vector3Int.one * 2) - origin + Vector3Int.one;
            // Uniforms are bound first, then the shape list, and only then are the parameters set
            // and the kernel dispatched.
            bindVirgin.Invoke(terrain, new object[] { carve });
            bindCarve.Invoke(terrain, null);
            CarvePrimitive[] pockets = { CarvePrimitive.Sphere(Vector3.zero, radius) };
            bindShape.Invoke(terrain, new object[] { pockets });
            ___removedCountBuffer.SetData(clear);
            carve.SetFloat("weight", 1_000_000f);
            carve.SetFloat("deltaTime", 1f);
            carve.SetInts("brushCentre", center.x, center.y, center.z);
            carve.SetFloats("brushPointLocal", 0f, 0f, 0f);
            // brushRadius is the largest extent axis, in voxels.
            carve.SetInt("brushRadius", Math.Max(extent.x, Math.Max(extent.y, extent.z)));
            carve.SetFloat("brushWorldRadius", radius);
            carve.SetInt("allowedTypeMask", 0xFF);
            carve.SetInts("regionMin", origin.x, origin.y, origin.z);
            carve.GetKernelThreadGroupSizes(0, out uint tx, out uint ty, out uint tz);
            carve.Dispatch(0, Groups(extent.x, tx), Groups(extent.y, ty), Groups(extent.z, tz));
            // The shape binding is cleared afterward so that later carves do not reuse this
            // sphere.
            bindShape.Invoke(terrain, new object[] { null });
        }

        /// <summary>
        /// Ceiling division: 21 voxels with a group size of 8 give (21 + 7) / 8 = 3 groups.
        /// </summary>
        static int Groups(int n, uint span) { return (n + (int)span - 1) / (int)span; }
    }

    [HarmonyPatch(typeof(EggTerrain), "HealRoutine")]
    static class ProtectCore {
        /// <summary>
        /// Prepends the core sphere to the pockets passed to HealRoutine; a null array counts as
        /// empty, so 2 pockets become 3 with the core at index 0.
        /// </summary>
        static void Prefix(ref CarvePrimitive[] localPockets) {
            if (!Run.Current) {
                return;
            }
            CarvePrimitive core = CarvePrimitive.Sphere(Vector3.zero, Eggs.CoreRadius);
            CarvePrimitive[] pockets = localPockets ?? Array.Empty<CarvePrimitive>();
            localPockets = new CarvePrimitive[pockets.Length + 1];
            localPockets[0] = core;
            Array.Copy(pockets, 0, localPockets, 1, pockets.Length);
        }
    }

    [HarmonyPatch(typeof(EggTerrain), "BaselineHash")]
    static class TerrainVersion {
        static void Postfix(ref string __result) {
            if (Run.Current) {
                // Appends the run seed and egg number as 8-digit hex, so baselines from different
                // runs or eggs do not match.
                __result += "-EC1-" + Run.Seed.ToString("X8") + "-" + IncrementalEgg.Number.ToString("X8");
            }
        }
    }

    [HarmonyPatch(typeof(EggMembrane), nameof(EggMembrane.Generate))]
    static class CoreSkin {
        /// <summary>
        /// Generates the membrane around a hidden, inactive temporary mesh shaped to the core
        /// radius at the original resolution, with padding of minus the inset and zero thickness.
        /// __state passes the temporary object to the finalizer.
        /// </summary>
        static void Prefix(ref EggMeshGenerator eggMesh, ref float surfacePadding, ref float terrainThickness,
                           float ____inset, out GameObject __state) {
            __state = null;
            if (!Run.Current) {
                return;
            }
            __state = new GameObject("Core mesh dimensions") { hideFlags = HideFlags.HideAndDontSave };
            __state.SetActive(false);
            var core = __state.AddComponent<EggMeshGenerator>();
            core.ApplyRecipeShape(Eggs.CoreRadius, Eggs.CoreRadius, 0f, eggMesh.Resolution, 1f);
            eggMesh = core;
            surfacePadding = -____inset;
            terrainThickness = 0f;
        }

        /// <summary>
        /// The finalizer runs even when Generate throws, so the temporary object is always
        /// destroyed.
        /// </summary>
        static void Finalizer(GameObject __state) {
            if (__state != null) {
                UnityEngine.Object.DestroyImmediate(__state);
            }
        }
    }

    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.SackDetail), MethodType.Getter)]
    static class SmallSackDetail {
        static void Postfix(ref float __result) {
            if (Run.Current) {
                // Example: a core radius of 1 gives 0.45, while 4 is clamped to 1; the lower bound
                // is 0.05.
                __result = Mathf.Clamp(Eggs.CoreRadius * .45f, .05f, 1f);
            }
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), "ApplyRecipeDepositsOnSack")]
    static class BuryNodes {
        static bool Prefix(ref bool ____onSack) {
            if (!Run.Current) {
                return true;
            }
            // Skips the original entirely and leaves the on-sack flag false.
            ____onSack = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), nameof(TerrainDepositManager.Settings), MethodType.Getter)]
    static class SizeNodes {
        static void Postfix(ref DepositField.Settings __result) {
            if (!Run.Current || Eggs.CoreRadius <= 0f) {
                return;
            }
            // Scales by the current core radius relative to the layout's core value. Scale 0.5
            // gives a maximum deposit radius of 0.07 (never below 0.04); attempts are raised to at
            // least 100, and burial margin and minimum spacing can only shrink.
            float scale = Eggs.CoreRadius / Eggs.CurrentLayout.Core;
            __result.maxDepositRadius = Mathf.Max(.04f, scale * .14f);
            __result.maxAttemptsPerDeposit = Math.Max(100, __result.maxAttemptsPerDeposit);
            __result.burialMargin = Mathf.Min(__result.burialMargin, scale * .025f);
            __result.globalMinDistance = Mathf.Min(__result.globalMinDistance, scale * .1f);
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), "CandidateAllowed")]
    static class DepositInTissue {
        static bool Prefix(EggTerrain ____terrain, Vector3 candidate, ref float depth, ref bool __result) {
            if (!Run.Current) {
                return true;
            }
            // Depth is written back for the caller even when the candidate is rejected. The
            // candidate must lie strictly outside the core, inside the egg, and in a band that is
            // not sealed; the registry null check comes before its use.
            depth = ____terrain.ComputeNormalizedDepth(candidate);
            __result = candidate.sqrMagnitude > Eggs.CoreRadius * Eggs.CoreRadius
                && ____terrain.DistanceOutsideEgg(candidate) < 0f && Eggs.Registry != null
                && !Eggs.Registry.IsSealedBand(Eggs.Registry.CPUBandType(depth, candidate));
            return false;
        }
    }

    [HarmonyPatch(typeof(TerrainDepositManager), nameof(TerrainDepositManager.PlacementSafe))]
    static class NodeCoreClearance {
        static bool Prefix(Vector3 local, float boundRadius, ref bool __result) {
            if (!Run.Current) {
                return true;
            }
            // The deposit's bounding sphere must clear the core: with core 1 and bound 0.1, the
            // local distance must exceed 1.1.
            float clear = Eggs.CoreRadius + boundRadius;
            __result = local.sqrMagnitude > clear * clear;
            return false;
        }
    }
}
