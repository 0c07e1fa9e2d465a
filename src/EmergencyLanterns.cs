/*
 * Replaces the power-cut lantern dispenser during a run with free rush tool deliveries of the
 * lantern that the room's power-cut event already uses, and keeps a lantern refuge topped up the
 * same way. Register finds that lantern prefab in the loaded scene and records its network asset
 * id and order key. Supply and RestockRefuge count usable lanterns on the server, add pending tool
 * deliveries of that key, and queue only the shortfall through QueueMissing. When an order placed
 * under DeliveryKey arrives, Unbox spawns the lantern in place of the stock delivered tool. All of
 * this state is static and lasts until Clear resets it.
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
    // Host-side outage lanterns. Instead of the power-cut dispenser, the
    // server's live lantern identity is ordered as free rush deliveries.
    internal static class EmergencyLanterns
    {
        /// <summary>
        /// Fallback order key used when the lantern has no tool-tier key. Pending deliveries under
        /// it also count as lanterns on the way, and UnboxOutageLantern takes over its arrival.
        /// </summary>
        internal const string DeliveryKey = "crack.endlesscontainment.outage-lantern";
        /// <summary>
        /// Reflection handle for PowerCutEvent's lanternItem field, read per event in Register.
        /// </summary>
        static readonly FieldInfo lanternItem = Members.Field<PowerCutEvent>("lanternItem");
        static Flashlight prefab;
        static uint assetId;
        static string orderKey;
        /// <summary>
        /// Keeps the retry warning to one log line per run of consecutive failures; any successful
        /// Supply or RestockRefuge clears it.
        /// </summary>
        static bool reportedFailure;
        /// <summary>
        /// Set once the outage order has been placed, so later power cuts order nothing until
        /// Clear.
        /// </summary>
        internal static bool Issued;

        internal static bool Available => prefab != null;

        internal static void Clear()
        {
            prefab = null;
            assetId = 0;
            orderKey = null;
            reportedFailure = false;
            Issued = false;
        }

        internal static void Register(Scene scene)
        {
            // Takes the first power-cut event whose lantern item has a spawn prefab carrying both
            // a Flashlight and a nonzero network asset id; events failing any check are skipped.
            foreach (PowerCutEvent cut in Members.InScene<PowerCutEvent>(scene))
            {
                ShopItemData item = (ShopItemData)lanternItem.GetValue(cut);
                if (item == null || item.spawnPrefab == null) continue;
                if (!item.spawnPrefab.TryGetComponent(out Flashlight light)) continue;
                if (!item.spawnPrefab.TryGetComponent(out NetworkIdentity net) || net.assetId == 0) continue;
                prefab = light;
                assetId = net.assetId;
                // Prefers the key of the tool tier whose prefab is this same Flashlight; a null
                // Instance or List, or no matching tier, falls back to DeliveryKey.
                ToolTierList.Tier tier = IncrementalTools.Instance?.List?.tiers.FirstOrDefault(t => t != null && t.prefab == light);
                orderKey = string.IsNullOrEmpty(tier?.key) ? DeliveryKey : tier.key;
                // Adds the prefab to Mirror's client prefab table only when its asset id is not
                // already there, so it is never registered twice.
                if (!NetworkClient.prefabs.ContainsKey(net.assetId)) NetworkClient.RegisterPrefab(item.spawnPrefab);
                return;
            }
            Plugin.Log.LogWarning("No network lantern prefab was found on the room's power-cut event.");
        }

        internal static int Supply(int limit)
        {
            if (Issued || !NetworkServer.active || prefab == null || ShopDelivery.Instance == null) return 0;
            try
            {
                // Counts server-tracked lanterns with the outage asset id that are not broken.
                int usable = ItemRestSync.ServerItems.Count(item =>
                    item is Flashlight light && light != null && light.netIdentity.assetId == assetId && !light.IsBroken);
                int count = OrderMissing(GameManager.PlayerCount, limit, usable, ShopDelivery.Collect(), orderKey,
                    ShopDelivery.ServerOrder);
                reportedFailure = false;
                return count;
            }
            catch (Exception e)
            {
                if (!reportedFailure) Plugin.Log.LogWarning("Emergency lantern delivery will retry: " + e.Message);
                reportedFailure = true;
                return 0;
            }
        }

        internal static int OrderMissing(int crew, int limit, int usable, ShopDelivery.SaveData[] deliveries,
            string key, Action<ShopDelivery.Order> submit)
        {
            if (Issued) return 0;
            // Crew size is capped by the dispenser limit and floored at one, e.g. crew 5 with
            // limit 3 asks for 3, and crew 0 asks for 1. Issued is set even when nothing was
            // queued, so a full stock still uses up the single order.
            int count = QueueMissing(Math.Max(1, Math.Min(crew, limit)), usable, deliveries, key, submit);
            Issued = true;
            return count;
        }

        internal static int RefugeTarget(int crew)
        {
            // One and a half lanterns per crew member, rounded up: crew 1 gives (3+1)/2 = 2, crew
            // 2 gives 7/2 = 3, crew 3 gives 10/2 = 5. A negative crew counts as zero and gives 0.
            return (3 * Math.Max(0, crew) + 1) / 2;
        }

        internal static int RestockRefuge(int crew)
        {
            if (!NetworkServer.active || prefab == null || ShopDelivery.Instance == null) return 0;
            try
            {
                int targetCount = RefugeTarget(crew);
                // The refuge count is stricter: only spawned (nonzero netId), active, unbroken
                // lanterns that are not pickup-locked count. Any lantern identity counts here, not
                // just the outage asset id.
                int usable = ItemRestSync.ServerItems.Count(item =>
                    item is Flashlight light && light != null && light.netId != 0 && light.isActiveAndEnabled
                    && !light.IsBroken && !light.PickupLocked);
                int count = usable >= targetCount ? 0
                    : QueueMissing(targetCount, usable, ShopDelivery.Collect(), orderKey, ShopDelivery.ServerOrder);
                reportedFailure = false;
                return count;
            }
            catch (Exception e)
            {
                if (!reportedFailure) Plugin.Log.LogWarning("Lantern Refuge delivery will retry: " + e.Message);
                reportedFailure = true;
                return 0;
            }
        }

        internal static int QueueMissing(int target, int usable, ShopDelivery.SaveData[] deliveries,
            string key, Action<ShopDelivery.Order> submit)
        {
            // Pending tool deliveries count as lanterns already on the way, both through a
            // delivery's main key and through each matching entry in its more list; a null array
            // counts as empty.
            foreach (ShopDelivery.SaveData delivery in deliveries ?? Array.Empty<ShopDelivery.SaveData>())
            {
                if (delivery == null || delivery.kind != (int)ShopDelivery.Kind.Tool) continue;
                if (delivery.key == key || delivery.key == DeliveryKey) usable++;
                if (delivery.more != null) usable += delivery.more.Count(k => k == key || k == DeliveryKey);
            }

            // Only the shortfall is ordered and it is never negative, e.g. a target of 5 with 2
            // usable and 1 pending submits 2 free rush orders.
            int count = Math.Max(0, target - usable);
            for (int i = 0; i < count; i++)
                submit(new ShopDelivery.Order { kind = ShopDelivery.Kind.Tool, key = key, rush = true, paidCents = 0 });
            return count;
        }

        internal static bool Unbox(Vector3 position, Quaternion facing)
        {
            if (!NetworkServer.active || prefab == null) return false;
            // The lantern appears 0.3 units above the delivery point.
            Flashlight lantern = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.3f, facing);
            NetworkServer.Spawn(lantern.gameObject, null);
            if (lantern.netId != 0) return true;
            // Spawn can veto a malformed peer object without throwing. Never
            // return an unspawned local pickup as the completed order.
            UnityEngine.Object.Destroy(lantern.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), "Create")]
    internal static class RegisterOutageLantern
    {
        /// <summary>
        /// Runs after the tools are created for a scene, and only during an active run.
        /// </summary>
        static void Postfix(Scene scene)
        {
            if (Run.Active) EmergencyLanterns.Register(scene);
        }
    }

    [HarmonyPatch(typeof(PowerCutEvent), "ServerDispenseLanterns")]
    internal static class DeliverOutageLanterns
    {
        /// <summary>
        /// Harmony injects the dispenser's private maxLanterns field. Returning false skips the
        /// stock dispenser and reports the number of lanterns ordered as its result.
        /// </summary>
        static bool Prefix(int ___maxLanterns, ref int __result)
        {
            if (!Run.Active) return true;
            __result = EmergencyLanterns.Supply(___maxLanterns);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), "ServerSpawnDelivered")]
    internal static class UnboxOutageLantern
    {
        /// <summary>
        /// Only deliveries under DeliveryKey are taken over; orders under a tier's own key go
        /// through the normal delivered-tool spawn.
        /// </summary>
        static bool Prefix(string key, Vector3 at, Quaternion facing, ref bool __result)
        {
            if (!Run.Active || key != EmergencyLanterns.DeliveryKey) return true;
            __result = EmergencyLanterns.Unbox(at, facing);
            return false;
        }
    }
}
