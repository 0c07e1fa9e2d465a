/*
 * Lets server-side beetles in a run hunt loose deposits, chew them and destroy them, and caps how
 * many beetles a swarm can add to. A DepositForager is attached when a beetle starts on the
 * server; the UpdateFeeding prefix hands each tick to Feed, and the original runs only when Feed
 * reports it did nothing. A static set of reserved netIds keeps two beetles from chasing the same
 * deposit, and every exit path goes through Release so the reservation is dropped. Beetle state is
 * driven by writing the private enum values found by name.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace EndlessContainment
{
    // Server-side helper that lets a beetle hunt and eat loose deposits.
    internal sealed class DepositForager : MonoBehaviour
    {
        static readonly FieldInfo mode = Members.Field<Beetle>("_state");
        static readonly FieldInfo pause = Members.Field<Beetle>("_pauseTimeRemaining");
        /// <summary>
        /// Enum values of the beetle's private state field, parsed once by name.
        /// </summary>
        static readonly object hunting = Enum.Parse(mode.FieldType, "Hunting");
        static readonly object eating = Enum.Parse(mode.FieldType, "Eating");
        static readonly object wandering = Enum.Parse(mode.FieldType, "Wandering");
        static readonly FieldInfo packClaims = Members.Field<IncrementalTank>("_claims");
        static readonly Func<Beetle, Vector3, bool> approach = (Func<Beetle, Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Beetle, Vector3, bool>), Members.Method<Beetle>("TrySetDestination"));
        static readonly Action<Beetle> eatFx = (Action<Beetle>)Delegate.CreateDelegate(typeof(Action<Beetle>), Members.Method<Beetle>("PlayEatEffect"));
        /// <summary>
        /// Shared by every forager, so a reservation is visible to all beetles on the server.
        /// </summary>
        static readonly HashSet<uint> reservations = new();
        Beetle beetle;
        FreedDeposit meal;
        uint reserved;
        /// <summary>
        /// biteAt of -1 means no bite is under way.
        /// </summary>
        float nextSearch, nextRoute, routeUntil, biteAt = -1;
        Vector3 routedTo;

        void Awake() => beetle = GetComponent<Beetle>();
        void OnDestroy() => Release(false);
        /// <summary>
        /// Food is an active, loose, unheld, unlocked deposit that fits the tank and is not already
        /// in the tank's claims.
        /// </summary>
        internal static bool IsFood(FreedDeposit item) =>
            item != null && item.gameObject.activeInHierarchy && item.LiesLoose && !item.IsPocketed && item.Holder == null && !item.PickupLocked && IncrementalTank.GoesInTank(item)
            && (IncrementalTank.Instance == null || !((Dictionary<FreedDeposit, ulong>)packClaims.GetValue(IncrementalTank.Instance)).ContainsKey(item));
        internal static bool FloorNear(EggMeshGenerator egg, out Vector3 position)
        {
            position = default;
            if (egg == null) return false;
            // Eight probes at 45-degree steps at lab floor height; radius 2 at scale 1.5 gives
            // 4.25 from the egg centre, and the first probe within 2 of the navmesh wins.
            float radius = egg.Radius * Mathf.Abs(egg.transform.lossyScale.x) + 1.25f;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * .25f; var start = egg.transform.position;
                start.x += Mathf.Cos(angle) * radius; start.z += Mathf.Sin(angle) * radius;
                start.y = IncrementalLab.Instance != null ? IncrementalLab.Instance.transform.position.y : 0;
                if (NavMesh.SamplePosition(start, out var hit, 2f, -1)) { position = hit.position; return true; }
            }
            return false;
        }

        internal bool Feed(NavMeshAgent agent, Transform mouth, float range,
            ref float hunger, float threshold, float fullness, float chewTime)
        {
            // A reserved meal that stopped being food is dropped before anything else.
            if (reserved != 0 && !IsFood(meal)) Release(true);
            if (reserved == 0)
            {
                // Searches are throttled to one per 1.25 seconds and only while not eating and
                // hunger reaches the threshold.
                if (beetle.IsEating || hunger < threshold || Time.time < nextSearch) return false;
                nextSearch = Time.time + 1.25f;
                if (!FindMeal(agent, range)) return false;
                mode.SetValue(beetle, hunting); pause.SetValue(beetle, 0f);
            }
            var at = meal.transform.position;
            // Gives up when the 24-second budget runs out, or when the meal moved over 0.4 units
            // (0.16 squared) and a re-route, tried at most every 0.6 seconds, fails.
            if (Time.time >= routeUntil || (Time.time >= nextRoute && (at - routedTo).sqrMagnitude > .16f && !Route(agent, at)))
            { Release(true); return false; }
            var face = mouth != null ? mouth.position : beetle.transform.position;
            var collider = meal.GetComponentInChildren<Collider>();
            // Reach is 0.55 units from the collider bounds, or from the meal's position if it has
            // no collider.
            if ((collider != null ? collider.bounds.SqrDistance(face) : (face - at).sqrMagnitude) > .55f * .55f)
            {
                // Drifting out of reach cancels any bite and returns the beetle to hunting.
                if (biteAt >= 0) mode.SetValue(beetle, hunting); biteAt = -1; return true;
            }
            // Chewing lasts at least 0.2 seconds even if chewTime is smaller.
            if (biteAt < 0) { biteAt = Time.time + Mathf.Max(.2f, chewTime); mode.SetValue(beetle, eating); }
            if (Time.time < biteAt) return true;
            // The reservation is released first, then the meal is checked again, since it may have
            // been picked up or despawned while chewing.
            var spent = meal; Release(true);
            if (!IsFood(spent) || !NetworkServer.spawned.ContainsKey(spent.netId)) return true;
            // Hunger 0.8 with fullness 0.5 drops to 0.3; the clamp keeps it within 0 to 1.
            hunger = Mathf.Clamp01(hunger - fullness); eatFx(beetle); NetworkServer.Destroy(spent.gameObject);
            return true;
        }
        bool FindMeal(NavMeshAgent agent, float range)
        {
            var found = new List<FreedDeposit>();
            // Candidates are food, unreserved and within range of this beetle.
            foreach (var item in ItemRestSync.ServerItems) if (item is FreedDeposit d && IsFood(d) && !reservations.Contains(d.netId) && (d.transform.position - transform.position).sqrMagnitude <= range * range) found.Add(d);
            found.Sort((a, b) => (a.transform.position - transform.position).sqrMagnitude.CompareTo((b.transform.position - transform.position).sqrMagnitude));
            foreach (var candidate in found)
            {
                // The nearest candidate with a usable route is taken.
                if (!Route(agent, candidate.transform.position)) continue;
                meal = candidate; reserved = candidate.netId; reservations.Add(reserved);
                routeUntil = Time.time + 24f; return true;
            }
            return false;
        }
        bool Route(NavMeshAgent agent, Vector3 point)
        {
            nextRoute = Time.time + .6f;
            // The point must be within 1.2 units of the navmesh and at most 1 unit above or below
            // the hit.
            if (!NavMesh.SamplePosition(point, out var hit, 1.2f, agent.areaMask) || Mathf.Abs(point.y - hit.position.y) > 1f
                || !approach(beetle, hit.position)) return false;
            routedTo = point; return true;
        }
        internal void Release(bool resetMode)
        {
            // Does nothing without a reservation, so repeated calls are harmless.
            if (reserved == 0) return; reservations.Remove(reserved); reserved = 0; meal = null; biteAt = -1;
            if (resetMode && beetle != null) mode.SetValue(beetle, wandering);
        }
    }

    [HarmonyPatch(typeof(Beetle), "OnStartServer")]
    internal static class BeetleDiet
    {
        static void Postfix(Beetle __instance)
        {
            // Only beetles started during an active run get a forager.
            if (Run.Active) __instance.gameObject.AddComponent<DepositForager>();
        }
    }
    [HarmonyPatch(typeof(Beetle), "UpdateFeeding")]
    internal static class BeetleFeed
    {
        static bool Prefix(Beetle __instance, NavMeshAgent ___agent, Transform ___mouthPoint, ResourcePickup ____target,
            float ____noFoodUntil, float ____fleeUntil, float ___senseRadiusPeckish, float ___senseRadiusStarving,
            float ___huntAbove, float ___fullnessPerMeal, float ___chewTime, ref float ___hunger)
        {
            // The original runs whenever the beetle already has its own target, a load is under
            // way, a no-food or flee timer is active, or there is no forager.
            if (!Run.Active || ____target != null || SaveManager.LoadInProgress || ____noFoodUntil > Time.time || ____fleeUntil > Time.time || !__instance.TryGetComponent(out DepositForager forager)) return true;
            // Range grows with hunger: peckish 6, starving 14 and hunger 0.5 give 10.
            var range = Mathf.Lerp(___senseRadiusPeckish, ___senseRadiusStarving, ___hunger);
            // The original UpdateFeeding is skipped exactly when Feed handled the tick.
            return !forager.Feed(___agent, ___mouthPoint, range, ref ___hunger, ___huntAbove, ___fullnessPerMeal, ___chewTime);
        }
    }
    [HarmonyPatch(typeof(Beetle), "ReleaseTarget")]
    internal static class LetGoOfFood
    {
        /// <summary>
        /// Dropping the beetle's own target also frees any deposit reservation.
        /// </summary>
        static void Prefix(Beetle __instance)
        { if (Run.Active && __instance.TryGetComponent(out DepositForager forager)) forager.Release(true); }
    }

    [HarmonyPatch(typeof(BeetleSwarmEvent), "ServerCanRun")]
    internal static class FloorSwarmEligible
    {
        /// <summary>
        /// Adjusts the original result only during a run with a beetle prefab present.
        /// </summary>
        static void Postfix(ref bool __result, Beetle ___beetlePrefab, EggMeshGenerator ___egg)
        {
            if (!Run.Active || ___beetlePrefab == null) return;
            // No new swarm while twelve or more beetles are already out.
            if (UnityEngine.Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length >= 12)
            { __result = false; return; }
            // Otherwise allow the swarm when there is floor beside the egg.
            if (!__result && DepositForager.FloorNear(___egg, out _)) __result = true;
        }
    }
    [HarmonyPatch(typeof(Beetle), "ServerArriveFromEgg")]
    internal static class SkipStoryEggStand
    {
        /// <summary>
        /// During a run, beetles arriving from the egg get no stand.
        /// </summary>
        static void Prefix(ref EggStand stand) { if (Run.Active) stand = null; }
    }
}
