/*
 * Scales the agitation that server-side mining adds according to the tool that did the digging. A
 * Source carries the tool's key, a starter flag and any launcher key, and its Multiplier is the
 * product of the two configured settings, each divided by 100,000. Capture sets the thread-static
 * Terrain slot and WithBlast sets Blast around the work they wrap, each restoring the previous
 * value afterward. MeasureTerrainActivity reads Terrain when the stock handler runs. Launcher keys
 * are attached to charges through a weak table, so they follow a charge without keeping it alive.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    internal static class MiningAgitation
    {
        internal readonly struct Source
        {
            internal readonly string key, launcher; internal readonly bool starter;
            internal Source(string key, bool starter = false, string launcher = null)
            { this.key = key; this.starter = starter; this.launcher = launcher; }
            /// <summary>
            /// Both settings are read on every access, e.g. 150,000 and 100,000 give 1.5 × 1.0 =
            /// 1.5.
            /// </summary>
            internal float Multiplier => ToolAgitationSettings.Current(key) / (float)ToolAgitationSettings.One
                * (ToolAgitationSettings.Current(launcher) / (float)ToolAgitationSettings.One);
        }

        /// <summary>
        /// ThreadStatic keeps one slot per thread; a thread that never sets a slot reads the
        /// default Source.
        /// </summary>
        [ThreadStatic] internal static Source Terrain;
        [ThreadStatic] internal static Source Rig;
        [ThreadStatic] internal static Source? Blast;

        internal static Source FromItem(HeldItem item)
        {
            if (item == null) return default;
            // Items without a network identity have no tier; an untiered item counts as a starter
            // only if it is a pickaxe or a shovel.
            int tier = item.netIdentity != null ? IncrementalTools.TierIndexOf(item) : -1;
            if (tier < 0) return new Source(null, item is Pickaxe || item is Shovel);
            ToolTierList.Tier type = ToolAgitationSettings.Tiers[tier];
            // Only adjustable tiers pass their key into the Multiplier; other tiers get a null
            // key.
            return new Source(ToolAgitationSettings.IsAdjustable(type) ? type.key : null, ToolAgitationSettings.IsStarter(type.key));
        }

        internal static Source FromPeer(NetworkConnectionToClient peer)
        {
            // Outside a run, or with no player behind the connection, the result is the default
            // Source.
            return Run.Active && peer?.identity != null && peer.identity.TryGetComponent(out PlayerController controller)
                && controller.player != null ? FromItem(controller.player.HeldItem) : default;
        }

        internal static Source FromHost() { return FromPeer(NetworkServer.localConnection); }

        internal static Source FromRig() { return Rig; }

        internal static Source FromBlast() { return Blast ?? default; }

        static readonly ConditionalWeakTable<Dynamite, Launch> launches
            = new ConditionalWeakTable<Dynamite, Launch>();

        sealed class Launch { internal string key; }

        internal static Source ForCharge(Dynamite charge)
        {
            // A charge's own key comes from FromItem on the charge itself; it has a launcher key
            // only if it was fired through IgniteFromLauncher.
            return new Source(FromItem(charge).key, false,
                launches.TryGetValue(charge, out Launch launch) ? launch.key : null);
        }

        internal static void IgniteFromLauncher(Dynamite charge, ulong credit, DynamiteLauncher launcher)
        {
            // The launcher is recorded before ignition, so the charge already carries it when the
            // blast begins.
            if (Run.Active)
                launches.GetOrCreateValue(charge).key = FromItem(launcher).key;
            charge.Ignite(credit);
        }

        // The native scoop volume normalizes area and hardness. Blasts remove
        // far more and therefore use the matching explosion reference.
        internal static float Measure(float nativeActivity, float removed, float reference, float multiplier)
        {
            // The negated comparisons also turn a NaN removal or reference into zero. For example,
            // native activity 2.0 with 0.5 removed of a 1.0 reference and multiplier 1.5 gives
            // 1.5.
            return !(removed > 0f) || float.IsInfinity(removed) || !(reference > 0f)
                ? 0f : nativeActivity * (removed / reference) * multiplier;
        }

        internal static System.Action<float, int> Capture(System.Action<float, int> onMined, Source source)
        {
            // Outside a run the callback is returned unwrapped.
            return !Run.Active || onMined == null ? onMined : new System.Action<float, int>((volume, layer) => {
                // Restoring the old value in finally keeps nested or throwing callbacks from
                // leaving the wrong source set.
                Source old = Terrain; Terrain = source;
                try { onMined(volume, layer); } finally { Terrain = old; }
            });
        }

        internal static IEnumerator WithBlast(IEnumerator routine, Source source)
        {
            try
            {
                while (true)
                {
                    // Blast is set only during each MoveNext, so other code that runs between
                    // steps on the same thread never sees this charge's source.
                    Source? old = Blast; Blast = source;
                    bool moved;
                    try
                    {
                        moved = routine.MoveNext();
                    }
                    finally { Blast = old; }
                    if (!moved) break;
                    yield return routine.Current;
                }
            }
            finally { (routine as System.IDisposable)?.Dispose(); }
        }
    }

    [HarmonyPatch(typeof(AgitationManager), "OnServerMined")]
    internal static class MeasureTerrainActivity
    {
        static bool Prefix(AgitationManager __instance, Vector3 worldPos, float volume, float ___terrainActivityPerDig)
        {
            MiningAgitation.Source source = MiningAgitation.Terrain;
            // Starter tools, and any call outside a run or off the server, fall back to the stock
            // handler.
            if (!Run.Active || !NetworkServer.active || source.starter) return true;
            float measured = MiningAgitation.Measure(___terrainActivityPerDig, volume,
                ToolAgitationSettings.ScoopVolume, source.Multiplier);
            // The stock handler is skipped from here on, even when nothing is added.
            if (measured > 0f) __instance.AddActivity(worldPos, measured);
            return false;
        }
    }
}
