using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace EndlessContainment
{
    /// <summary>
    /// runs the mode's own hazard rolls once the heat is full, carries an outage's remaining time
    /// across the egg swap, and remembers which lamps a blackout switched off
    /// </summary>
    internal static class Hazards
    {
        static readonly MethodInfo cancelLead = Members.Method<EventDirector>("ServerCancelLeadIn");
        static readonly MethodInfo beginNow = Members.Method<EventDirector>("BeginNow");
        static readonly FieldInfo gridReady = Members.Field<AgitationManager>("_gridReady");
        static readonly FieldInfo eyeHealPump = Members.Field<EyeballEvent>("_healPump");
        static readonly FieldInfo eyeHealQueue = Members.Field<EyeballEvent>("_healQueue");
        // the object it holds varies per version, but Clear does not
        static readonly MethodInfo clearEyeHeals = eyeHealQueue.FieldType.GetMethod("Clear", Type.EmptyTypes);
        // restore the exact lights, rather than finding them again
        // afterwards, so furnishings that are off stay off
        static readonly List<Light> cutLamps = new List<Light>();
        /// <summary>
        /// -1 means no remainder is pending. A value of 0 or more is picked up by the next server
        /// Tick, e.g. 42.5 ends any running cut and begins a new one lasting 42.5 s
        /// </summary>
        internal static float RestoreSeconds = -1f;
        /// <summary>
        /// read by the OnServerBegin prefix; it differs from 180 only while ResumeOutage is running
        /// </summary>
        internal static float NextOutageLength = 180f;
        internal static bool ResumingOutage { get; private set; }
        static Type lastEvent;
        static float nextCheck;
        internal static float Remaining
        {
            get
            {
                // a pending remainder is reported ahead of the director's own countdown; with no
                // director the answer is zero
                if (RestoreSeconds >= 0f) return RestoreSeconds;
                var director   = EventDirector.instance;
                return director != null ? director.PowerRestoreSecondsLeft : 0f;
            }
        }
        /// <summary>
        /// a positive restore time on the director marks an outage in progress
        /// </summary>
        internal static bool PowerOut => Run.Active && EventDirector.instance != null
            && EventDirector.instance.Network_powerRestoreAtNetTime > 0d;
        internal static bool EligibleType(WorldEvent e)
        {
            // the eye and the magnetic field count only when their ShakeConsequence is set
            return e is BeetleSwarmEvent || e is TentacleEvent || e is PowerCutEvent
                || ((e is EyeballEvent || e is MagneticFieldEvent) && e.ShakeConsequence);
        }
        /// <summary>
        /// back to the idle state, with the lantern bookkeeping reset and any cut lamps lit again
        /// </summary>
        internal static void Clear()
        {
            RestoreSeconds = -1f;
            NextOutageLength = 180f;
            ResumingOutage = false;
            EmergencyLanterns.Clear();
            lastEvent = null;
            nextCheck = 0f;
            RestoreLights();
        }
        internal static void Tick(EventDirector director)
        {
            // the time left on an outage is saved across the egg swap,
            // and the fresh egg picks up where it left off after the swap
            if (!Run.Active || !director.isServer || SaveManager.LoadInProgress) return;
            if (RestoreSeconds >= 0f)
            {
                // copied and cleared first, so a resume that throws is not retried every frame
                var seconds = RestoreSeconds;
                RestoreSeconds = -1f;
                // a cut still running is ended before the resumed one begins with its own timer
                if (PowerOut)
                    foreach (var at in director.Events)
                        if (at is PowerCutEvent) director.ServerEnd(at);
                // a remainder of 0.05 s or less is dropped, not resumed
                if (seconds > 0.05f) ResumeOutage(director, seconds);
            }

            if (Time.time < nextCheck) return;
            // an egg can be finishing in an agitated room, with the grid
            // still lit; the timer must wait for the clean replacement
            if (!IncrementalScene.WorkHudShown || IncrementalEggSwap.ServerSwapping
                || IncrementalEggSwap.ServerEggComing || director.RunningCount > 0
                || director.ServerAnnouncing || EggProgress.Instance == null
                || EggProgress.Instance.Finished || AgitationManager.instance == null
                || !AgitationManager.instance.IsFull) return;

            // only once the heat is full, and rolled at most once a second
            nextCheck = Time.time + 1f;
            // the candidates: eligible, active, allowed to run now, enough players for them, and
            // not blocked by another event
            var able = director.Events.Where(e => e != null && EligibleType(e)
                && e.isActiveAndEnabled && e.ServerCanRun()
                && GameManager.PlayerCount >= e.MinPlayers
                && director.ServerBlockedBy(e) == null).ToList();

            // never the same one twice in a row, if there is a choice
            if (able.Count > 1 && able.Any(e=>e.GetType()!=lastEvent))
                able.RemoveAll(e=>e.GetType()==lastEvent);
            // nextCheck is already a second ahead, so an empty list waits that long before the
            // next roll
            if (able.Count==0) return;
            var chosen     = able[UnityEngine.Random.Range(0, able.Count)];
            lastEvent      = chosen.GetType();
            // the ServerForceRun prefix lets this through because the chosen event is always
            // eligible
            director.ServerForceRun(chosen, true);
        }
        /// <summary>
        /// only the first power cut in the list is resumed; with none, the remainder is lost, since
        /// RestoreSeconds was already cleared
        /// </summary>
        static void ResumeOutage(EventDirector director, float seconds)
        {
            for (int i = 0; i < director.Events.Count; i++)
                if (director.Events[i] is PowerCutEvent)
                {
                    // a freshly built request, not cached
                    var type        = beginNow.GetParameters()[0].ParameterType;
                    var request     = Activator.CreateInstance(type);
                    // index is the event's position in director.Events
                    type.GetField("index").SetValue(request, i);
                    type.GetField("fromHeat").SetValue(request, true);
                    type.GetField("forced").SetValue(request, true);
                    // the timer is fixed when the outage starts, so preload it
                    NextOutageLength = seconds;
                    ResumingOutage   = true;
                    // the defaults come back even if the call throws, so a later ordinary cut gets
                    // 180 s and fresh lanterns
                    try { beginNow.Invoke(director, new[] { request }); }
                    finally { ResumingOutage = false; NextOutageLength = 180f; }
                    return;
                }
        }

        // before the egg is carried out, the lead-in is cancelled and every
        // live hazard but an outage is ended, so the next egg does not start
        // out shaking. an outage is left running, so its timer carries over
        internal static void BeforeCarry()
        {
            if (!Run.Active || !NetworkServer.active) return;
            var director = EventDirector.instance;
            if (director != null)
            {
                cancelLead.Invoke(director, null);
                foreach (var ev in director.Events)
                {
                    if (ev != null && !(ev is PowerCutEvent) && EligibleType(ev))
                        director.ServerEnd(ev);
                    // an eye's heal sweep must not linger into the next egg,
                    // or everything it healed would be healed again
                    if (ev is EyeballEvent eye && eye != null)
                    {
                        // the running sweep is stopped, and its field is set to null even when no
                        // sweep was stored
                        var pump = eyeHealPump.GetValue(eye) as Coroutine;
                        if (pump != null) eye.StopCoroutine(pump);
                        eyeHealPump.SetValue(eye, null);
                        clearEyeHeals.Invoke(eyeHealQueue.GetValue(eye), null);
                    }
                }
            }
            // a creature pending from an agitation, which would otherwise
            // land on the next egg
            foreach (var beetle in UnityEngine.Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None))
                if (beetle.isServer) NetworkServer.Destroy(beetle.gameObject);
            CreatureWarningDirector.instance?.ServerCancelWarning();
        }

        // a new egg means nothing of the old one's is still underway, not
        // the heat, nor a creature warning
        internal static void NewEgg()
        {
            if (!Run.Active || !NetworkServer.active) return;
            var grid = AgitationManager.instance;
            if (grid != null)
            {
                grid.ServerClearHeat();
                // the grid is marked not ready along with the cleared heat
                gridReady.SetValue(grid, false);
            }
            CreatureWarningDirector.instance?.ServerCancelWarning();
            CreatureWarningDirector.instance?.ServerResetCycle();
            // the first roll on a new egg waits at least a second
            nextCheck = Time.time + 1f;
        }

        internal static void CutLights(Scene scene)
        {
            // a second blackout must not enable the lamps it already cut,
            // which would end it at once
            RestoreLights();
            // only lights under a bake light, inactive children included. Only lamps that were lit
            // are recorded, so RestoreLights never turns on one that was off
            foreach (var bake in Members.InScene<IncrementalBakeLight>(scene))
                foreach (var light in bake.GetComponentsInChildren<Light>(true))
                    if (light.enabled) { cutLamps.Add(light); light.enabled = false; }
        }

        // put back exactly the lamps that were cut, rather than switching
        // every light in the lab on
        internal static void RestoreLights()
        {
            // lamps destroyed since the cut are skipped
            foreach (var light in cutLamps)
                if (light != null) light.enabled = true;
            cutLamps.Clear();
        }
    }
}
