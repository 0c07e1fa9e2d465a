using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace EndlessContainment
{
    // the mode rolls its own hazards once the heat is full
    [HarmonyPatch(typeof(EventDirector), "Update")]
    static class IncrementalHeatClock
    {
        /// <summary>
        /// runs after every director Update; Tick returns early on clients and outside a run
        /// </summary>
        static void Postfix(EventDirector __instance) =>
            Hazards.Tick(__instance);
    }

    // a run has no story, so no day is planned
    [HarmonyPatch(typeof(EventDirector), "ServerPlanDay")]
    static class NoStorySchedule
    {
        /// <summary>
        /// returning false skips the original; outside a run it runs unchanged
        /// </summary>
        static bool Prefix() => !Run.Active;
    }

    // the heat's own events are replaced by the mode's rolls
    [HarmonyPatch(typeof(EventDirector), "ServerTryHeatEvent")]
    static class UseRoomEvents
    {
        static bool Prefix() => !Run.Active;
    }

    // event hours are the hours the work has started
    [HarmonyPatch(typeof(EventDirector), "InEventHours")]
    static class WorkClock
    {
        /// <summary>
        /// during a run the original is skipped and the answer is just whether work has started
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Run.Active) return true;
            __result = IncrementalScene.WorkStarted;
            return false;
        }
    }

    // only the eligible hazards may be forced during a run
    [HarmonyPatch(typeof(EventDirector), "ServerForceRun")]
    static class AccessibleEvents
    {
        /// <summary>
        /// during a run any event that is not eligible is refused, whoever asks for it
        /// </summary>
        static bool Prefix(WorldEvent evt) => !Run.Active || Hazards.EligibleType(evt);
    }

    // before the egg is carried out, so the grid still holds its heat
    [HarmonyPatch(typeof(IncrementalEggSwap), "ServerCarryOutThenSwap")]
    static class EggLeaving
    {
        /// <summary>
        /// a prefix, so it runs before the carry begins
        /// </summary>
        static void Prefix() => Hazards.BeforeCarry();
    }

    // the completion waits for terrain to be healed first
    [HarmonyPatch(typeof(IncrementalEggSwap), "Update")]
    static class WaitForHealing
    {
        /// <summary>
        /// the original Update is skipped only in a run on the server once the egg is finished, and
        /// while either the terrain sync or the heal director is still healing
        /// </summary>
        static bool Prefix(EggTerrainSync ____terrainSync) =>
            !Run.Active || !NetworkServer.active || EggProgress.Instance == null
            || !EggProgress.Instance.Finished || (!(____terrainSync != null
                && ____terrainSync.ServerHealBusy)
                && (EggHealDirector.instance == null
                    || !EggHealDirector.instance.IsHealing));
    }

    // once the egg is finished, while an outage is resumed, or while the
    // new egg is coming, the hot spots are left alone
    [HarmonyPatch(typeof(WorldEvent), "ServerCloseHotSpots")]
    static class NoHealingAtCompletion
    {
        /// <summary>
        /// returning false leaves the hot spots open; outside a run they always close
        /// </summary>
        static bool Prefix() => !Run.Active ||
            (!(EggProgress.Instance != null && EggProgress.Instance.Finished)
            && !Hazards.ResumingOutage
            && !IncrementalEggSwap.ServerEggComing);
    }

    // the grid is reset when a new egg is applied
    [HarmonyPatch(typeof(IncrementalEgg), "ApplyForSwap")]
    static class EggHeatReset
    {
        /// <summary>
        /// only a swap that actually applied resets the heat
        /// </summary>
        static void Postfix(bool __result) { if (__result) Hazards.NewEgg(); }
    }

    /// <summary>
    /// the grid's Update is skipped entirely while the new egg is coming
    /// </summary>
    [HarmonyPatch(typeof(AgitationManager), "Update")]
    static class HoldHeatGrid
    {
        // held while the new egg is still coming
        static bool Prefix() => !Run.Active || !IncrementalEggSwap.ServerEggComing;
    }

    // and activity logged while the new egg is still coming is ignored, so
    // it cannot refill the meter
    [HarmonyPatch(typeof(AgitationManager), "AddActivity")]
    static class QuietDelivery
    {
        static bool Prefix() => !Run.Active || !IncrementalEggSwap.ServerEggComing;
    }

    // its timer is only ever set when the cut starts, so the remainder of a
    // resumed outage is loaded into it before that happens
    [HarmonyPatch(typeof(PowerCutEvent), "OnServerBegin")]
    static class OutageLength
    {
        /// <summary>
        /// the stored length is overwritten with 180, or with the remainder during a resume
        /// </summary>
        static void Prefix(ref float ___shakeOutageSeconds)
        {
            if (!Run.Active) return;
            ___shakeOutageSeconds = Hazards.NextOutageLength;
            // a resumed outage keeps the lanterns already issued
            if (!Hazards.ResumingOutage) EmergencyLanterns.Issued = false;
        }
    }

    // a cut can also be a timed outage. the mode always passes the timed form
    [HarmonyPatch(typeof(WorldEvent), "ServerBegin")]
    static class UseTimedBlackout
    {
        static void Prefix(WorldEvent __instance, ref bool fromShake)
        {
            // forced to true for every cut in a run, so it takes the timed path
            if (Run.Active && __instance is PowerCutEvent) fromShake = true;
        }
    }

    // the outage lasts until its deadline, handing out lanterns meanwhile
    [HarmonyPatch(typeof(PowerCutEvent), "ServerShakeOutage")]
    static class OutageTimer
    {
        static bool Prefix(PowerCutEvent __instance, ref IEnumerator __result,
            float ___shakeOutageSeconds, int ___maxLanterns)
        {
            if (!Run.Active) return true;
            // the deadline is absolute game time, e.g. 180 s started at 1000 ends at 1180
            __result = UntilRestored(__instance,
                GameTime.Now + ___shakeOutageSeconds, ___maxLanterns);
            return false;
        }

        static IEnumerator UntilRestored(PowerCutEvent outage, double deadline,
            int lanternLimit)
        {
            // the first lantern attempt comes 5 s after the outage starts
            var retryAt = GameTime.Now + 5d;
            while (GameTime.Now < deadline)
            {
                // retried every few seconds until issued, never while a save
                // is still loading
                if (!EmergencyLanterns.Issued && GameTime.Now >= retryAt
                    && !SaveManager.LoadInProgress)
                {
                    // the next try is set before Supply runs, so an attempt that throws still
                    // waits 5 s
                    retryAt = GameTime.Now + 5d;
                    EmergencyLanterns.Supply(lanternLimit);
                }
                yield return null;
            }
            // reached only when the deadline passes with the coroutine still running
            if (EventDirector.instance != null)
                EventDirector.instance.ServerEnd(outage);
        }
    }

    // the lab's lamps go out with the outage
    [HarmonyPatch(typeof(PowerCutEvent), "OnEventStarted")]
    static class LabBlackout
    {
        static void Postfix(PowerCutEvent __instance)
        {
            if (Run.Active) Hazards.CutLights(__instance.gameObject.scene);
        }
    }

    // and back on once it stops
    [HarmonyPatch(typeof(PowerCutEvent), "OnEventStopped")]
    static class LabPowerRestored
    {
        static void Postfix()
        {
            if (Run.Active) Hazards.RestoreLights();
        }
    }

    // the reasons the power is cut are kept through the controller's start
    [HarmonyPatch(typeof(PowerCutController), "Start")]
    static class KeepBlackoutOnStartup
    {
        static void Prefix(PowerCutController __instance, out PowerCutReason __state)
        {
            // __state carries the reasons to the postfix; None outside a run makes the postfix do
            // nothing
            __state = Run.Active ? __instance.Reasons : PowerCutReason.None;
            // the cut lamps are lit again before Start runs and cut again after it
            if ((__state & PowerCutReason.Outage) != 0) Hazards.RestoreLights();
        }

        static void Postfix(PowerCutController __instance, PowerCutReason __state)
        {
            if (__state == PowerCutReason.None) return;
            // the reasons held before Start are set again afterwards
            __instance.SetReason(__state, true);
            if ((__state & PowerCutReason.Outage) != 0)
                Hazards.CutLights(__instance.gameObject.scene);
        }
    }

    // the machines that draw power stop while it is out

    [HarmonyPatch(typeof(MiningRig), "Update")]
    static class RigPower
    {
        /// <summary>
        /// bound once, so each frame does not pay for reflection
        /// </summary>
        static readonly Action<MiningRig> stop = (Action<MiningRig>)
            Delegate.CreateDelegate(typeof(Action<MiningRig>),
                Members.Method<MiningRig>("StopLoops"));

        static bool Prefix(MiningRig __instance)
        {
            // only a planted rig stops; unplanted ones update as usual
            if (!Hazards.PowerOut || !__instance.IsPlanted) return true;
            stop(__instance);
            return false;
        }
    }
    [HarmonyPatch(typeof(IncrementalCollector), "ServerUpdate")]
    static class RobotPower
    {
        static bool Prefix(CollectorDriver ____driver)
        {
            // frozen while the power is out
            if (!Hazards.PowerOut) return true;
            ____driver.Freeze();
            return false;
        }
    }
    [HarmonyPatch(typeof(CollectorDepot), "ServerTick")]
    static class DepotPower
    {
        static bool Prefix(ref float ____phaseEnds, ref float ____fillFrom,
            ref float ____claimedAt, ref float ____nextSell)
        {
            // the depot's clock is frozen rather than run, so every instant
            // of the outage is held back until the grid is back
            if (!Hazards.PowerOut) return true;
            // every stored timestamp moves forward by the frame's time, e.g. a 30 s outage makes
            // the next sale come 30 s later
            var elapsed    = Time.deltaTime;
            ____phaseEnds += elapsed;
            ____fillFrom  += elapsed;
            ____claimedAt += elapsed;
            ____nextSell  += elapsed;
            return false;
        }
    }
}
