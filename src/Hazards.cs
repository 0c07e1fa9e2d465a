/*
 * Runs an endless-mode hazard loop on the server. Every EventDirector frame, Tick first resumes a
 * saved outage and any saved hazard state, then, once the agitation gauge is full and nothing else
 * is busy, starts one random eligible hazard that differs from the last one. Harmony patches
 * switch off the director's own scheduling and limit forced runs to eligible types. They also
 * scale agitation gain and replace the power cut's coroutine with a deadline timer that hands out
 * lanterns. During an outage, lamps in the scene are switched off and remembered in a shared list
 * so they can be switched back on, while rigs, collectors and depot timers are held still. Egg
 * carry, egg swap and the debug stop all tear hazard state down through the same helpers, and
 * HazardSurface builds materials through a chain of shader fallbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    internal static class Hazards
    {
        /// <summary>
        /// Private director members are looked up by name once and then called through reflection;
        /// BeforeCarry invokes this one with no arguments.
        /// </summary>
        private static readonly MethodInfo cancelLead = Members.Method<EventDirector>("ServerCancelLeadIn");

        /// <summary>
        /// BeginImmediately builds this method's single argument from the parameter's own type, so
        /// that type must expose index, fromHeat and forced fields.
        /// </summary>
        private static readonly MethodInfo beginNow = Members.Method<EventDirector>("BeginNow");

        /// <summary>
        /// NewEgg sets this to false right after clearing the gauge's heat.
        /// </summary>
        private static readonly FieldInfo gridReady = Members.Field<AgitationManager>("_gridReady");
        /// <summary>
        /// Holds the running heal Coroutine or null; StopEyeHealing and BeforeCarry stop that
        /// coroutine before nulling the field.
        /// </summary>
        private static readonly FieldInfo eyeHealPump = Members.Field<EyeballEvent>("_healPump");
        private static readonly FieldInfo eyeHealQueue = Members.Field<EyeballEvent>("_healQueue");
        /// <summary>
        /// Resolved on the queue field's declared type, so whatever collection it holds is emptied
        /// through its public parameterless Clear.
        /// </summary>
        private static readonly MethodInfo clearEyeHeals = eyeHealQueue.FieldType.GetMethod("Clear", System.Type.EmptyTypes);
        /// <summary>
        /// Only lamps that were enabled when cut are recorded, so RestoreLights turns back on
        /// exactly those and leaves lights that were already off alone.
        /// </summary>
        private static readonly List<Light> cutLamps = new List<Light>();

        /// <summary>
        /// -1 means no outage is waiting to resume. A value of 0 or more is consumed on the next
        /// Tick, which ends any running cut and restarts one for that many seconds if the value is
        /// above 0.05.
        /// </summary>
        internal static float RestoreSeconds = -1f;
        /// <summary>
        /// OutageLength copies this into the power cut's shakeOutageSeconds; ResumeOutage swaps it
        /// in only for the duration of one start call.
        /// </summary>
        internal static float NextOutageLength = 180f;
        /// <summary>
        /// True only inside ResumeOutage's start call. OutageLength then keeps the lantern flag,
        /// and NoHealingAtCompletion skips closing hot spots.
        /// </summary>
        internal static bool ResumingOutage { get; private set; }
        private static System.Type lastEvent;
        /// <summary>
        /// Time.time before which selection is not tried again; it is pushed one second ahead after
        /// each pass through the gates, after a debug stop and after a new egg.
        /// </summary>
        private static float nextCheck;
        internal static bool StoppingForDebug { get; private set; }
        internal const int MaxAgitationPercent = 500;

        /// <summary>
        /// A pending resume value wins, so the saved time is reported even before Tick turns it
        /// back into a running outage; with no director the result is 0.
        /// </summary>
        internal static float Remaining => RestoreSeconds >= 0f
            ? RestoreSeconds
            : EventDirector.instance != null ? EventDirector.instance.PowerRestoreSecondsLeft : 0f;

        /// <summary>
        /// A positive restore time on the director means a blackout is scheduled to end, which is
        /// what counts as power being out.
        /// </summary>
        internal static bool PowerOut => Run.Active && EventDirector.instance != null
            && EventDirector.instance.Network_powerRestoreAtNetTime > 0;

        /// <summary>
        /// Eyeball and magnetic field events qualify only when their ShakeConsequence is set.
        /// AccessibleEvents uses this to refuse ServerForceRun, and BeforeCarry uses it to pick
        /// what to end.
        /// </summary>
        internal static bool EligibleType(WorldEvent e) =>
            e is BeetleSwarmEvent
            || e is TentacleEvent
            || e is PowerCutEvent
            || e is PipeBurstEvent
            || e is ConveyorJamEvent
            || e is ContainmentTremorEvent
            || e is SurveyEchoEvent
            || e is ListeningEvent
            || e is HitchhikerEvent
            || e is UnmanifestedParcelEvent
            || e is TissueTendrilEvent
            || e is BackbeatEvent
            || e is SpecimenBreachEvent
            || e is LanternRefugeEvent
            || e is FloorClaimEvent
            || ((e is EyeballEvent || e is MagneticFieldEvent) && e.ShakeConsequence);

        /// <summary>
        /// Linear in the host percent: 100 gives 0.2, 250 gives 0.5, and 500 or anything above
        /// gives 1.0. Negative input clamps to 0, which makes ScaleEggActivity drop the activity.
        /// </summary>
        internal static float AgitationRate(int hostPercent) => 0.2f
            * (Mathf.Clamp(hostPercent, 0, MaxAgitationPercent) / 100f);

        /// <summary>
        /// Returns every piece of shared static state to its default and switches back on any lamps
        /// this code had cut.
        /// </summary>
        internal static void Clear()
        {
            SedationMilestones.Clear();
            RestoreSeconds = -1f;
            NextOutageLength = 180f;
            ResumingOutage = false;
            EmergencyLanterns.Clear();
            lastEvent = null;
            nextCheck = 0f;
            RestoreLights();
        }

        /// <summary>
        /// Runs after every director Update, but only on the server, during a run and outside save
        /// loading. The steps are: pending outage restore, then resuming saved hazards, then the
        /// gated random pick.
        /// </summary>
        internal static void Tick(EventDirector director)
        {
            if (!Run.Active || !director.isServer || SaveManager.LoadInProgress) return;
            PipeRepairs.Tick(director);

            if (RestoreSeconds >= 0f)
            {
                // RestoreSeconds is cleared before anything else, so the restart below can't see
                // it and loop on it.
                float remaining = RestoreSeconds;
                RestoreSeconds = -1f;
                // A running cut is ended first so the resumed one starts fresh rather than
                // stacking on top of it.
                if (PowerOut)
                {
                    foreach (WorldEvent active in director.Events)
                        if (active is PowerCutEvent) director.ServerEnd(active);
                }
                // At 0.05 seconds or less, the outage is simply left ended instead of restarted.
                if (remaining > 0.05f) ResumeOutage(director, remaining);
            }
            // These run every frame before the gates, so saved hazards come back even while the
            // gauge is not full.
            Facility.Instance?.Jam?.ResumeIfReady(director);
            Facility.Instance?.Parcel?.ResumeIfReady(director);
            Facility.Instance?.Backbeat?.ResumeIfReady(director);
            Facility.Instance?.Specimens?.ResumeIfReady(director);

            // Any one blocked condition stops selection for this frame. Because nextCheck only
            // moves once all gates pass, a full gauge is acted on with at most one second of
            // delay.
            if (Time.time < nextCheck || !IncrementalScene.WorkHudShown || IncrementalEggSwap.ServerSwapping
                || IncrementalEggSwap.ServerEggComing || director.RunningCount > 0
                || director.ServerAnnouncing || BurstPipe.AnyLeaking || EggProgress.Instance == null || EggProgress.Instance.Finished
                || AgitationManager.instance == null || !AgitationManager.instance.IsFull) return;

            nextCheck = Time.time + 1f;
            // Candidates must be allowed by the pool setting, enabled, runnable now, within the
            // player count and not blocked by another event.
            List<WorldEvent> pool = director.Events
                .Where(e => AgitationPool.Includes(e) && e.isActiveAndEnabled
                    && e.ServerCanRun() && GameManager.PlayerCount >= e.MinPlayers
                    && director.ServerBlockedBy(e) == null)
                .ToList();
            // Drops repeats of the last type only if some other type remains. For example, the
            // pool {BeetleSwarm, PipeBurst} after a beetle swarm becomes {PipeBurst}, but
            // {BeetleSwarm} alone is kept.
            if (pool.Count > 1 && pool.Any(e => e.GetType() != lastEvent))
                pool.RemoveAll(e => e.GetType() == lastEvent);
            if (pool.Count == 0) return;

            // A tissue tendril event is always chosen whenever it is a candidate; otherwise the
            // pick is uniform over the pool.
            WorldEvent hazard = pool.FirstOrDefault(e => e is TissueTendrilEvent)
                ?? pool[UnityEngine.Random.Range(0, pool.Count)];
            lastEvent = hazard.GetType();
            // Tremors and parcels are started through BeginNow at their index in director.Events;
            // every other hazard goes through ServerForceRun.
            if (hazard is ContainmentTremorEvent || hazard is UnmanifestedParcelEvent)
            {
                for (int i = 0; i < director.Events.Count; i++)
                    if (director.Events[i] == hazard) { BeginImmediately(director, i); break; }
            }
            else
                director.ServerForceRun(hazard, true);
        }

        /// <summary>
        /// index must be the event's position in director.Events. The argument object is created
        /// with Activator, its three fields are filled in, and BeginNow is invoked on the director.
        /// </summary>
        internal static void BeginImmediately(EventDirector director, int index)
        {
            System.Type record = beginNow.GetParameters()[0].ParameterType;
            object entry = System.Activator.CreateInstance(record);
            record.GetField("index").SetValue(entry, index);
            record.GetField("fromHeat").SetValue(entry, true);
            record.GetField("forced").SetValue(entry, true);
            beginNow.Invoke(director, new[] { entry });
        }

        /// <summary>
        /// Applies the same gates as Tick apart from the gauge, but checks WorkStarted instead of
        /// WorkHudShown. It does nothing if the hazard is not found in director.Events.
        /// </summary>
        internal static void ResumeWhenReady(EventDirector director, WorldEvent hazard)
        {
            if (!IncrementalScene.WorkStarted || IncrementalEggSwap.ServerSwapping
                || IncrementalEggSwap.ServerEggComing
                || EggProgress.Instance == null || EggProgress.Instance.Finished
                || director.RunningCount > 0 || director.ServerAnnouncing
                || BurstPipe.AnyLeaking || !hazard.ServerCanRun()) return;
            for (int i = 0; i < director.Events.Count; i++)
                if (director.Events[i] == hazard) { BeginImmediately(director, i); return; }
        }

        /// <summary>
        /// Returns false without touching anything unless the caller is the host, on the server,
        /// outside loading, and something hazard-related is actually active; returns true after a
        /// teardown.
        /// </summary>
        internal static bool StopForDebug(EventDirector director)
        {
            if (!LabDebug.IsHost || director == null || !director.isServer || SaveManager.LoadInProgress)
                return false;

            Facility facility = Facility.Instance;
            CreatureWarningDirector warning = CreatureWarningDirector.instance;
            Beetle[] beetles = Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None);
            // Any pipe repair hold, saved repair, or flood deeper than 0.001 counts as a leak.
            bool leaking = PipeRepairs.HoldShell || PipeRepairs.HasSavedRepair
                || LabFlood.instance?.ServerDepth > 0.001f;
            // A pending resume time counts as an outage even before Tick has restarted it.
            bool poweredOut = PowerOut || RestoreSeconds > 0f;
            bool healingEye = director.Events.OfType<EyeballEvent>()
                .Any(e => e != null && eyeHealPump.GetValue(e) != null);
            // Saved hazard state (a non-null Save) counts as active, as do server-owned beetles
            // and a live creature warning.
            bool activeEvent = director.RunningCount > 0 || director.ServerAnnouncing || poweredOut
                || leaking || TissueTendrilEvent.HasGrowth || Tremor.HasFlights || healingEye
                || facility?.Jam?.Save() != null || facility?.Parcel?.Save() != null
                || facility?.Backbeat?.Save() != null || facility?.Specimens?.Save() != null
                || warning?.WarningActive == true
                || beetles.Any(beetle => beetle.isServer);
            if (!activeEvent) return false;

            // The flag stays raised during teardown so NoHealingAtCompletion skips closing hot
            // spots; finally lowers it even if a step throws.
            StoppingForDebug = true;
            try
            {
                director.ServerEndAll("stopped by the host");
                EggShakeEvent.instance?.StopAllCoroutines();
                foreach (WorldEvent active in director.Events)
                    if (active is EyeballEvent eyes && eyes != null) StopEyeHealing(eyes);

                RemoveBeetles(beetles);
                if (leaking) PipeRepairs.Cancel();
                // Clears both the pending resume and the director's restore time, so neither Tick
                // nor PowerOut brings the blackout back.
                if (poweredOut)
                {
                    RestoreSeconds = -1f;
                    NextOutageLength = 180f;
                    director.ServerSetPowerRestoreTime(0);
                    RestoreLights();
                }
                facility?.Jam?.Load(null);
                facility?.Parcel?.Cancel();
                facility?.Backbeat?.Load(null);
                facility?.Specimens?.Load(null);
                if (TissueTendrilEvent.HasGrowth) facility?.Tendrils?.Reset(true);
                if (Tremor.HasFlights) Tremor.StopFlights();
                AgitationManager gauge = AgitationManager.instance;
                // A full gauge drops to half of its maximum, so the next Tick does not start a new
                // hazard straight away.
                if (gauge != null && gauge.IsFull) gauge.SetAgitation(gauge.MaxAgitation * 0.5f);
                warning?.ServerCancelWarning();
                nextCheck = Time.time + 1f;
                return true;
            }
            finally { StoppingForDebug = false; }
        }

        /// <summary>
        /// Restarts the first PowerCutEvent found with the given length. For example, 42.5 makes
        /// OutageLength set a 42.5-second timer, and the defaults of false and 180 come back
        /// afterwards. With no power cut event present, nothing happens.
        /// </summary>
        private static void ResumeOutage(EventDirector director, float seconds)
        {
            for (int i = 0; i < director.Events.Count; i++)
            {
                if (!(director.Events[i] is PowerCutEvent)) continue;
                NextOutageLength = seconds;
                ResumingOutage = true;
                try { BeginImmediately(director, i); }
                finally
                {
                    ResumingOutage = false;
                    NextOutageLength = 180f;
                }
                return;
            }
        }

        /// <summary>
        /// Server only. Power cuts, pipe bursts, conveyor jams and parcels are left running through
        /// the carry; every other eligible hazard is ended, and eye healing, beetles and the
        /// creature warning are cleared.
        /// </summary>
        internal static void BeforeCarry()
        {
            if (!Run.Active || !NetworkServer.active) return;
            SedationMilestones.Clear();
            EventDirector director = EventDirector.instance;
            if (director != null)
            {
                // Cancels any lead-in before the loop ends events, so nothing queued can start
                // during the carry.
                cancelLead.Invoke(director, null);
                foreach (WorldEvent active in director.Events)
                {
                    if (active != null && !(active is PowerCutEvent) && !(active is PipeBurstEvent)
                        && !(active is ConveyorJamEvent) && !(active is UnmanifestedParcelEvent) && EligibleType(active)) director.ServerEnd(active);
                    if (active is EyeballEvent eyes && eyes != null)
                    {
                        if (eyeHealPump.GetValue(eyes) is Coroutine pump) eyes.StopCoroutine(pump);
                        eyeHealPump.SetValue(eyes, null);
                        clearEyeHeals.Invoke(eyeHealQueue.GetValue(eyes), null);
                    }
                }
            }
            RemoveBeetles(Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None));
            CreatureWarningDirector.instance?.ServerCancelWarning();
        }

        /// <summary>
        /// Stops the running heal coroutine if there is one, then empties the pending heal queue.
        /// </summary>
        private static void StopEyeHealing(EyeballEvent eyes)
        {
            if (eyeHealPump.GetValue(eyes) is Coroutine pump)
            {
                eyes.StopCoroutine(pump);
                eyeHealPump.SetValue(eyes, null);
            }
            clearEyeHeals.Invoke(eyeHealQueue.GetValue(eyes), null);
        }

        /// <summary>
        /// Only server-side instances are destroyed, through NetworkServer.Destroy, which removes
        /// them for connected clients as well.
        /// </summary>
        private static void RemoveBeetles(Beetle[] beetles)
        {
            foreach (Beetle beetle in beetles)
                if (beetle != null && beetle.isServer) NetworkServer.Destroy(beetle.gameObject);
        }

        /// <summary>
        /// Called after a successful egg swap. It empties the gauge, marks the grid not ready,
        /// resets the warning cycle and the tendrils, and delays the next selection by a second.
        /// </summary>
        internal static void NewEgg()
        {
            if (!Run.Active || !NetworkServer.active) return;
            SedationMilestones.Clear();
            AgitationManager gauge = AgitationManager.instance;
            if (gauge != null) { gauge.ServerClearHeat(); gridReady.SetValue(gauge, false); }
            CreatureWarningDirector.instance?.ServerCancelWarning();
            CreatureWarningDirector.instance?.ServerResetCycle();
            Facility.Instance?.Tendrils?.Reset(true);
            nextCheck = Time.time + 1f;
        }

        /// <summary>
        /// Restoring first keeps the list free of duplicates if this runs twice. Inactive children
        /// are included, and Distinct covers lights reached through more than one bake light.
        /// </summary>
        internal static void CutLights(Scene scene)
        {
            RestoreLights();
            foreach (Light lamp in Members.InScene<IncrementalBakeLight>(scene)
                .SelectMany(b => b.GetComponentsInChildren<Light>(true)).Distinct())
                if (lamp.enabled) { cutLamps.Add(lamp); lamp.enabled = false; }
        }

        internal static void RestoreLights()
        {
            foreach (Light lamp in cutLamps) if (lamp != null) lamp.enabled = true;
            cutLamps.Clear();
        }
    }

    /// <summary>
    /// Drives the hazard loop from the director's own frame update.
    /// </summary>
    [HarmonyPatch(typeof(EventDirector), "Update")]
    internal static class IncrementalHeatClock
    {
        private static void Postfix(EventDirector __instance) => Hazards.Tick(__instance);
    }

    /// <summary>
    /// During a run the director's own day plan and heat events are skipped entirely, leaving
    /// hazard starts to Tick.
    /// </summary>
    [HarmonyPatch(typeof(EventDirector), "ServerPlanDay")]
    internal static class NoStorySchedule
    {
        private static bool Prefix() => !Run.Active;
    }

    [HarmonyPatch(typeof(EventDirector), "ServerTryHeatEvent")]
    internal static class UseRoomEvents
    {
        private static bool Prefix() => !Run.Active;
    }

    /// <summary>
    /// During a run, event hours are simply whether work has started.
    /// </summary>
    [HarmonyPatch(typeof(EventDirector), "InEventHours")]
    internal static class WorkClock
    {
        private static bool Prefix(ref bool __result)
        {
            if (!Run.Active) return true;
            __result = IncrementalScene.WorkStarted;
            return false;
        }
    }

    /// <summary>
    /// During a run, ServerForceRun only proceeds for types that EligibleType accepts.
    /// </summary>
    [HarmonyPatch(typeof(EventDirector), "ServerForceRun")]
    internal static class AccessibleEvents
    {
        private static bool Prefix(WorldEvent evt) => !Run.Active || Hazards.EligibleType(evt);
    }

    [HarmonyPatch(typeof(IncrementalEggSwap), "ServerCarryOutThenSwap")]
    internal static class EggLeaving
    {
        private static void Prefix() => Hazards.BeforeCarry();
    }

    /// <summary>
    /// While a run is active on the server, the swap's Update is skipped whenever tendril growth
    /// exists. Once the egg is finished, it is also skipped until terrain healing and the heal
    /// director are both idle.
    /// </summary>
    [HarmonyPatch(typeof(IncrementalEggSwap), "Update")]
    internal static class WaitForHealing
    {
        private static bool Prefix(EggTerrainSync ____terrainSync)
        {
            if (Run.Active && NetworkServer.active && TissueTendrilEvent.HasGrowth) return false;
            if (!Run.Active || !NetworkServer.active || EggProgress.Instance == null
                || !EggProgress.Instance.Finished) return true;
            return (____terrainSync == null || !____terrainSync.ServerHealBusy)
                && (EggHealDirector.instance == null || !EggHealDirector.instance.IsHealing);
        }
    }

    /// <summary>
    /// Outside a run, the original always runs. For a finished egg it never runs. Otherwise it runs
    /// unless an outage is resuming, a debug stop is underway or an egg is on its way.
    /// </summary>
    [HarmonyPatch(typeof(WorldEvent), "ServerCloseHotSpots")]
    internal static class NoHealingAtCompletion
    {
        private static bool Prefix() => !Run.Active
            || (EggProgress.Instance != null && EggProgress.Instance.Finished)
                ? !Run.Active : (!Hazards.ResumingOutage && !Hazards.StoppingForDebug
                    && !IncrementalEggSwap.ServerEggComing);
    }

    [HarmonyPatch(typeof(IncrementalEgg), "ApplyForSwap")]
    internal static class EggHeatReset
    {
        private static void Postfix(bool __result) { if (__result) Hazards.NewEgg(); }
    }

    [HarmonyPatch(typeof(AgitationManager), "Update")]
    internal static class HoldHeatGrid
    {
        /// <summary>
        /// Freezes gauge updates while an egg is on its way during a run.
        /// </summary>
        private static bool Prefix() => !Run.Active || !IncrementalEggSwap.ServerEggComing;
    }

    /// <summary>
    /// On the server during a run, activity is dropped while an egg is coming and otherwise scaled.
    /// For example, 10 at 150 percent becomes 10 × 0.3 = 3. Activity that ends up at zero skips the
    /// original.
    /// </summary>
    [HarmonyPatch(typeof(AgitationManager), "AddActivity")]
    internal static class ScaleEggActivity
    {
        private static bool Prefix(ref float activity)
        {
            if (!Run.Active || !NetworkServer.active) return true;
            if (IncrementalEggSwap.ServerEggComing) return false;
            activity *= Hazards.AgitationRate(FacilityMenu.AgitationPercent);
            return activity > 0f;
        }
    }

    [HarmonyPatch(typeof(PowerCutEvent), "OnServerBegin")]
    internal static class OutageLength
    {
        /// <summary>
        /// The lantern flag is cleared only for a fresh outage, so a resumed outage doesn't hand
        /// out lanterns a second time.
        /// </summary>
        private static void Prefix(ref float ___shakeOutageSeconds)
        {
            if (!Run.Active) return;
            ___shakeOutageSeconds = Hazards.NextOutageLength;
            if (!Hazards.ResumingOutage) EmergencyLanterns.Issued = false;
        }
    }

    [HarmonyPatch(typeof(WorldEvent), "ServerBegin")]
    internal static class UseTimedBlackout
    {
        /// <summary>
        /// During a run, every power cut begins with fromShake set, whatever the caller passed.
        /// </summary>
        private static void Prefix(WorldEvent __instance, ref bool fromShake)
        {
            if (Run.Active && __instance is PowerCutEvent) fromShake = true;
        }
    }

    [HarmonyPatch(typeof(PowerCutEvent), "ServerShakeOutage")]
    internal static class OutageTimer
    {
        /// <summary>
        /// Replaces the outage coroutine with UntilRestored, using a deadline of the current
        /// GameTime plus the configured seconds.
        /// </summary>
        private static bool Prefix(PowerCutEvent __instance,
            ref System.Collections.IEnumerator __result,
            float ___shakeOutageSeconds, int ___maxLanterns)
        {
            if (!Run.Active) return true;
            __result = UntilRestored(__instance,
                GameTime.Now + ___shakeOutageSeconds, ___maxLanterns);
            return false;
        }

        /// <summary>
        /// For example, starting at GameTime 100 with 180 seconds, lanterns are first tried at 105
        /// and then every 5 seconds until issued, and the outage ends at 280. Lanterns are not
        /// tried during save loading.
        /// </summary>
        private static System.Collections.IEnumerator UntilRestored(PowerCutEvent outage,
            double deadline, int lanternLimit)
        {
            double retryAt = GameTime.Now + 5d;
            while (GameTime.Now < deadline)
            {
                if (!EmergencyLanterns.Issued && GameTime.Now >= retryAt && !SaveManager.LoadInProgress)
                {
                    retryAt = GameTime.Now + 5d;
                    EmergencyLanterns.Supply(lanternLimit);
                }
                yield return null;
            }
            if (EventDirector.instance != null) EventDirector.instance.ServerEnd(outage);
        }
    }

    [HarmonyPatch(typeof(PowerCutEvent), "OnEventStarted")]
    internal static class LabBlackout
    {
        private static void Postfix(PowerCutEvent __instance)
        {
            if (Run.Active) Hazards.CutLights(__instance.gameObject.scene);
        }
    }

    [HarmonyPatch(typeof(PowerCutEvent), "OnEventStopped")]
    internal static class LabPowerRestored
    {
        private static void Postfix() { if (Run.Active) Hazards.RestoreLights(); }
    }

    [HarmonyPatch(typeof(PowerCutController), "Start")]
    internal static class KeepBlackoutOnStartup
    {
        /// <summary>
        /// Records the controller's reasons before Start runs, or None outside a run. For an
        /// outage, lamps are restored first so CutLights can record them again afterwards.
        /// </summary>
        private static void Prefix(PowerCutController __instance, out PowerCutReason __state)
        {
            __state = Run.Active ? __instance.Reasons : PowerCutReason.None;
            if ((__state & PowerCutReason.Outage) != 0) Hazards.RestoreLights();
        }

        /// <summary>
        /// Reapplies the recorded reasons after Start and switches the scene's lamps off again for
        /// an outage.
        /// </summary>
        private static void Postfix(PowerCutController __instance, PowerCutReason __state)
        {
            if (__state == PowerCutReason.None) return;
            __instance.SetReason(__state, true);
            if ((__state & PowerCutReason.Outage) != 0)
                Hazards.CutLights(__instance.gameObject.scene);
        }
    }

    [HarmonyPatch(typeof(MiningRig), "Update")]
    internal static class RigPower
    {
        /// <summary>
        /// Built once from the private StopLoops as an open instance delegate, so each call passes
        /// the rig in directly.
        /// </summary>
        private static readonly System.Action<MiningRig> stop = (System.Action<MiningRig>)
            System.Delegate.CreateDelegate(typeof(System.Action<MiningRig>),
                Members.Method<MiningRig>("StopLoops"));

        /// <summary>
        /// Only planted rigs are held. During an outage, or while this rig is infested, its loops
        /// are stopped and its Update is skipped.
        /// </summary>
        private static bool Prefix(MiningRig __instance)
        {
            if (!__instance.IsPlanted) return true;
            if (!Hazards.PowerOut && !HitchhikerEvent.Infested(__instance.netId)) return true;
            stop(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(IncrementalCollector), "ServerUpdate")]
    internal static class RobotPower
    {
        /// <summary>
        /// A collector with no power, or one that is infested, has its driver frozen instead of
        /// running its server update.
        /// </summary>
        private static bool Prefix(IncrementalCollector __instance, CollectorDriver ____driver)
        {
            if (!Hazards.PowerOut && !HitchhikerEvent.Infested(__instance.netId)) return true;
            ____driver.Freeze();
            return false;
        }
    }

    [HarmonyPatch(typeof(CollectorDepot), "ServerTick")]
    internal static class DepotPower
    {
        /// <summary>
        /// Shifting every timestamp forward by the frame time pauses the depot. For example, with
        /// phaseEnds at 30 and a 0.02 frame it becomes 30.02, so the time left until it is reached
        /// stays the same.
        /// </summary>
        private static bool Prefix(ref float ____phaseEnds, ref float ____fillFrom,
            ref float ____claimedAt, ref float ____nextSell)
        {
            if (!Hazards.PowerOut) return true;
            float delta = Time.deltaTime;
            ____phaseEnds += delta; ____fillFrom += delta;
            ____claimedAt += delta; ____nextSell += delta;
            return false;
        }
    }

    internal static class HazardSurface
    {
        /// <summary>
        /// Tries shaders in this order: Unlit if requested, Lit, the pipeline's default material
        /// shader, Unlit, Unlit/Color, then Standard; returns null if none is supported. The
        /// material is DontSave, so the caller owns its lifetime.
        /// </summary>
        internal static Material Create(string name, Color color, bool emissive = false, bool unlit = false)
        {
            Shader shader = unlit ? SupportedShader("Universal Render Pipeline/Unlit") : null;
            if (shader == null) shader = SupportedShader("Universal Render Pipeline/Lit");
            if (shader == null && UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null)
            {
                Material pipelineMaterial = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline.defaultMaterial;
                if (pipelineMaterial != null && pipelineMaterial.shader != null
                    && pipelineMaterial.shader.isSupported) shader = pipelineMaterial.shader;
            }
            if (shader == null) shader = SupportedShader("Universal Render Pipeline/Unlit");
            if (shader == null) shader = SupportedShader("Unlit/Color");
            if (shader == null) shader = SupportedShader("Standard");
            if (shader == null) return null;

            Material material = new Material(shader) { name = name, color = color, hideFlags = HideFlags.DontSave };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (emissive && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color);
            }
            // Lit materials get a smoothness of 0.43 and unlit ones 0.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", unlit ? 0f : 0.43f);
            if (unlit)
            {
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            return material;
        }

        private static Shader SupportedShader(string name)
        {
            Shader shader = Shader.Find(name);
            return shader != null && shader.isSupported ? shader : null;
        }

        /// <summary>
        /// Sets both the URP surface property and the built-in _Mode when each is present, with
        /// alpha blending, no depth writes and the transparent queue.
        /// </summary>
        internal static void SetTransparent(Material material)
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend",
                (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend",
                (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>
        /// If no usable material has a texture slot, it falls back to Sprites/Default, which skips
        /// SetTransparent. _Cull 0 draws both faces, and the queue passed in overrides whatever
        /// queue was set before.
        /// </summary>
        internal static Material CreateMasked(string name, Texture texture, Color tint, int queue)
        {
            Material material = Create(name, tint, false, true);
            if (material == null || (!material.HasProperty("_BaseMap") && !material.HasProperty("_MainTex")))
            {
                if (material != null) Object.Destroy(material);
                Shader sprite = SupportedShader("Sprites/Default");
                if (sprite == null) return null;
                material = new Material(sprite)
                { name = name, hideFlags = HideFlags.DontSave };
            }
            else SetTransparent(material);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            Tint(material, tint);
            material.renderQueue = queue;
            return material;
        }

        /// <summary>
        /// Writes the tint to whichever of the built-in and URP color properties the shader has.
        /// </summary>
        internal static void Tint(Material material, Color tint)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
        }
    }
}
