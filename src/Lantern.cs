/*
 * Lanterns for a blackout are found, counted and ordered here. When the tools are created during a
 * run, Register takes the lantern prefab from the room's power-cut event, records its network
 * asset id and the key to order it under, and registers the prefab with the client. The power
 * cut's own lantern dispensing is then replaced by Supply, which counts the working lanterns
 * already out and hands them to OrderMissing with the pending deliveries; only the shortfall is
 * ordered. Issued limits this to one order per outage, and Clear forgets everything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace EndlessContainment
{
    // The blackout's lanterns are ordered through the shop's delivery, counting
    // the usable ones already out and the ones already on order
    internal static class EmergencyLanterns
    {
        // the key the torch is ordered under when no tool tier names it
        internal const string DeliveryKey = "crack.endlesscontainment.outage-lantern";
        /// <summary>
        /// the shop item whose spawn prefab is the lantern, read from each power-cut event in the
        /// scene
        /// </summary>
        static readonly FieldInfo lanternItem = Members.Field<PowerCutEvent>("lanternItem");
        static Flashlight prefab;
        static uint assetId;
        // the tier's own key, resolved from the tool list at scan time,
        // falling back to the delivery key
        static string orderKey;
        static bool reportedFailure;
        /// <summary>
        /// set once the order has been worked out; while it is set, Supply and OrderMissing both
        /// return 0
        /// </summary>
        internal static bool Issued;
        internal static void Clear()
        {
            prefab        = null;
            assetId       = 0;
            orderKey      = null;
            reportedFailure = false;
            Issued        = false;
        }
        internal static void Register(Scene scene)
        {
            foreach (var outage in Members.InScene<PowerCutEvent>(scene))
            {
                var lightItem = (ShopItemData)lanternItem.GetValue(outage);
                if (lightItem == null || lightItem.spawnPrefab == null) continue;
                if (!lightItem.spawnPrefab.TryGetComponent(out Flashlight light)) continue;
                // a prefab with no network asset id cannot be spawned across the network, so that
                // event is skipped
                if (!lightItem.spawnPrefab.TryGetComponent(out NetworkIdentity asset)
                    || asset.assetId == 0) continue;
                prefab  = light;
                assetId = asset.assetId;
                // identified by its prefab rather than its name
                orderKey = IncrementalTools.Instance?.List?.tiers
                    .FirstOrDefault(t => t != null && t.prefab == light)?.key;
                if (string.IsNullOrEmpty(orderKey)) orderKey = DeliveryKey;
                // registered only if absent, so the same asset id is not registered twice
                if (!NetworkClient.prefabs.ContainsKey(asset.assetId))
                    NetworkClient.RegisterPrefab(lightItem.spawnPrefab);
                // the first usable event wins, and any later ones are ignored
                return;
            }
            Plugin.Log.LogWarning(
                "No network lantern prefab was found on the room's power-cut event.");
        }
        internal static int Supply(int limit)
        {
            if (Issued || !NetworkServer.active || prefab == null
                || ShopDelivery.Instance == null) return 0;
            try
            {
                // only unbroken flashlights spawned from this same prefab count as usable
                var lit = ItemRestSync.ServerItems.Count(item => item is Flashlight flash
                    && flash != null && flash.netIdentity.assetId == assetId
                    && !flash.IsBroken);
                int missing = OrderMissing(GameManager.PlayerCount, limit, lit,
                    ShopDelivery.Collect(), orderKey, ShopDelivery.ServerOrder);
                // a success clears the flag, so the next failure is reported again
                reportedFailure = false;
                return missing;
            }
            catch (System.Exception e)
            {
                // retried, and reported only once
                if (!reportedFailure)
                    Plugin.Log.LogWarning(
                        "Emergency lantern delivery will retry: " + e.Message);
                reportedFailure = true;
                // Issued stays false after a failure, so the outage's retry loop calls again later
                return 0;
            }
        }
        internal static int OrderMissing(int crew, int limit, int usable,
            ShopDelivery.SaveData[] deliveries, string key,
            System.Action<ShopDelivery.Order> submit)
        {
            if (Issued) return 0;
            // one per crew member up to the limit, but never fewer than one: crew 4 with limit 2
            // gives 2, and crew 0 gives 1
            int desired = System.Math.Max(1, System.Math.Min(crew, limit));
            int covered = usable;
            // both keys the lantern can be ordered or saved under
            foreach (var save in deliveries ?? System.Array.Empty<ShopDelivery.SaveData>())
                if (save != null && save.kind == ShopDelivery.Kind.Item)
                {
                    // a saved item delivery counts once for its own key and once more for each
                    // extra entry under either key
                    if (save.key == key || save.key == DeliveryKey) covered++;
                    if (save.more != null)
                        covered += save.more.Count(k => k == key || k == DeliveryKey);
                }
            // with desired 2, one usable lantern and one pending delivery give covered 2, so
            // nothing is ordered; with nothing pending, one free rush order is placed
            int missing = System.Math.Max(0, desired - covered);
            for (int i = 0; i < missing; i++)
                submit(new ShopDelivery.Order
                    { kind = ShopDelivery.Kind.Item, key = key, rush = true, paidCents = 0 });
            // set even when nothing was missing, so the count is done once per outage
            Issued = true;
            return missing;
        }
        internal static bool Unbox(Vector3 position, Quaternion facing)
        {
            if (!NetworkServer.active || prefab == null) return false;
            // spawned 0.3 units above the given position, with the given facing
            var light = Object.Instantiate(prefab,
                position + Vector3.up * 0.3f, facing);
            NetworkServer.Spawn(light.gameObject);
            // a zero net id means the spawn did not take, so the local copy is destroyed and false
            // is returned
            if (light.netId != 0) return true;
            Object.Destroy(light.gameObject);
            return false;
        }
    }
    [HarmonyPatch(typeof(IncrementalTools), "Create")]
    static class RegisterOutageLantern
    {
        static void Postfix(Scene scene)
        {
            // runs after the tools are created, since the order key is looked up in the tool list
            if (Run.Active) EmergencyLanterns.Register(scene);
        }
    }
    [HarmonyPatch(typeof(PowerCutEvent), "ServerDispenseLanterns")]
    static class DeliverOutageLanterns
    {
        static bool Prefix(int ___maxLanterns, ref int __result)
        {
            if (!Run.Active) return true;
            // the game's own dispensing is skipped, and the result is the number of lanterns
            // ordered
            __result = EmergencyLanterns.Supply(___maxLanterns);
            return false;
        }
    }
}
