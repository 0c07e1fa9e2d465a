/*
 * Runs a timed server hazard that cuts power tools in five-second pulses at random gaps until the
 * sedation puzzle is solved or 180 seconds pass, and mirrors its timing to clients. The server
 * owns endsAt, pulseAt and powerUntil and broadcasts them; each client rebuilds the waypoint, the
 * reversed magnetic-pull sound and the ripple from those three values. Harmony prefixes on the
 * tool classes read ToolsOff to refuse or cancel use while a pulse is active. Save captures the
 * remaining times, Load stores them as pending, and OnServerBegin consumes pending to resume
 * instead of starting fresh.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace EndlessContainment
{
    /// <summary>
    /// All three values are seconds remaining at the moment of saving, not clock readings, so they
    /// can be laid onto a new GameTime after loading.
    /// </summary>
    [Serializable]
    public sealed class BackbeatSave
    {
        public float seconds;
        public float untilPulse;
        public float toolsOff;
    }

    // Solving the sedation puzzle ends the event; until then power tools cut out for five seconds every seven to twelve seconds.
    internal sealed class BackbeatEvent : WorldEvent
    {
        internal const float Duration = 180f;
        internal const float PulseSeconds = 5f;
        internal const float MinGap = 7f;
        internal const float MaxGap = 12f;

        static readonly FieldInfo terminalField = Members.Field<CreatureWarningDirector>("calmingStation");
        static readonly FieldInfo prefabField = Members.Field<CreatureWarningDirector>("puzzlePrefabs");
        static readonly FieldInfo rippleField = Members.Field<MagneticFieldEvent>("ripple");
        static readonly FieldInfo originField = Members.Field<MagneticFieldEvent>("egg");
        static readonly FieldInfo speedField = Members.Field<MagneticFieldRipple>("pullSpeed");
        static readonly FieldInfo intensityTarget = Members.Field<MagneticFieldRipple>("_target");
        static readonly FieldInfo pullSound = Members.Field<MagneticFieldEvent>("startSound");
        static readonly FieldInfo releaseSound = Members.Field<MagneticFieldEvent>("releaseSound");
        /// <summary>
        /// Seconds the reversed ripple runs before its intensity target is set to zero.
        /// </summary>
        const float RippleHold = .66f;
        const string Marker = "ec-backbeat-sedation";
        /// <summary>
        /// Times in GameTime seconds; endsAt of zero or less means no event is running, and
        /// playedAt of -1 means no pulse sound has played yet.
        /// </summary>
        double endsAt;
        double pulseAt;
        double playedAt = -1;
        double powerUntil;
        double nextPulse;
        /// <summary>
        /// Both measured in unscaled real time, unlike the GameTime fields above.
        /// </summary>
        float retryPuzzleAt;
        float fadeAt;
        /// <summary>
        /// Each spawned puzzle's callbacks capture this value, so callbacks from an older or closed
        /// puzzle are ignored.
        /// </summary>
        int puzzleGeneration;
        bool marked, fading;
        CreatureWarningDirector.Terminal terminal;
        MagneticFieldEvent magnetic;
        MagneticFieldRipple ripple;
        ComputerApp puzzle;
        BackbeatSave pending;
        SoundDefinition reversedCue;
        AudioClip reversedClip;

        public override float LeadInSeconds => .25f;
        /// <summary>
        /// Puzzles() runs first and refreshes the terminal field, so the station checks that follow
        /// see the current director's terminal; a netId of zero means the station is not spawned on
        /// the network.
        /// </summary>
        public override bool ServerCanRun() => Puzzles() is { } p
            && terminal?.station != null && terminal.station.isActiveAndEnabled && terminal.station.netId != 0
            && p.Any(prefab => prefab != null);
        protected override void OnServerBegin()
        {
            // Pending is consumed here, so only the first begin after a load resumes.
            var restored = pending; pending = null;
            var now = GameTime.Now;
            // A fresh start ends at now + 180; a restore with seconds = 40 ends at now + 40.
            endsAt = now + (restored == null ? Duration : Mathf.Clamp(restored.seconds, .05f, Duration));
            if (restored != null)
            {
                // Zero keeps clients from replaying the pull sound for a pulse that happened
                // before the save.
                pulseAt = 0;
                // With toolsOff = 3.2 and only 2 seconds left, powerUntil becomes now + 2.
                powerUntil = Math.Min(endsAt, now + Mathf.Clamp(restored.toolsOff, 0, PulseSeconds));
                // A stored untilPulse of 0 makes the first tick pulse at once.
                nextPulse = now + Mathf.Clamp(restored.untilPulse, 0, MaxGap);
            }
            CreatureWarningDirector.instance?.ServerCancelWarning();
            OpenPuzzle();
            if (restored == null)
            {
                // A fresh event pulses immediately; a restored one only republishes its stored
                // timing.
                Pulse(now);
                FacilityWire.Inform("Backbeat. Solve the puzzle on the sedation computer to stop the pulses.", false);
            }
            else Publish();
        }
        public override void ServerTick()
        {
            if (SaveManager.LoadInProgress) return;
            var now = GameTime.Now;
            if (now >= endsAt) { ServerRequestEnd(); return; }
            // Reopens the puzzle every 2 real seconds while none is open, after a cancel or a
            // failed spawn.
            if (puzzle == null && Time.unscaledTime >= retryPuzzleAt) OpenPuzzle();
            if (now >= nextPulse) Pulse(now);
        }
        void Pulse(double now)
        {
            // At now = 178 with endsAt = 180, the cut lasts only until 180.
            pulseAt = now; powerUntil = PulseEnd(now, endsAt);
            // The 7 to 12 second gap counts from this pulse's start, so the 5-second cut always
            // ends before the next pulse.
            nextPulse = now + UnityEngine.Random.Range(MinGap, MaxGap);
            Publish();
        }
        void OpenPuzzle()
        {
            // Set before the early returns, so a failed attempt also waits 2 seconds before
            // retrying.
            retryPuzzleAt = Time.unscaledTime + 2;
            var all = Puzzles();
            if (terminal?.station == null || all == null || all.Length == 0) return;
            var prefab = ComputerApp.PickPuzzlePrefab(all, ComputerApp.GetCurrentDay());
            if (prefab == null) return;
            int generation = ++puzzleGeneration;
            // Difficulty is held to 1 or 2 whatever the history suggests.
            puzzle = terminal.station.SpawnApp(prefab,
                Mathf.Clamp(PuzzleHistory.NextDifficulty(prefab), 1, 2),
                () => { if (generation == puzzleGeneration) PuzzleSolved(); },
                () => { if (generation == puzzleGeneration) PuzzleCancelled(); });
        }
        void PuzzleSolved()
        {
            // A solve arriving after time ran out gives no work-order credit.
            if (endsAt <= GameTime.Now) return;
            DailyTaskManager.instance?.ServerReport(WorkOrderVerb.Solve, 1);
            ServerRequestEnd();
        }
        void PuzzleCancelled()
        {
            // Bumped before closing, so any callback fired by CloseApp fails its generation check
            // and cannot re-enter.
            puzzleGeneration++;
            if (puzzle != null && terminal?.station != null) terminal.station.CloseApp(puzzle);
            puzzle = null;
        }
        protected override void OnServerEnd()
        { endsAt = powerUntil = pulseAt = nextPulse = 0; PuzzleCancelled(); Publish(); }
        internal static bool ToolsOff => Run.Active && Facility.Instance?.Backbeat?.PowerCutAt(GameTime.Now) == true;
        /// <summary>
        /// Every Thumper counts except the DynamiteLauncher subtype.
        /// </summary>
        internal static bool CutsPower(HeldItem item) => item is PowerTool || item is Thumper t && t is not DynamiteLauncher;
        /// <summary>
        /// Server-side check on the player behind a connection, using what that player currently
        /// holds.
        /// </summary>
        internal static bool BlocksUser(NetworkConnectionToClient peer) =>
            ToolsOff && peer?.identity != null && peer.identity.TryGetComponent(out PlayerController player)
            && player.player != null && CutsPower(player.player.HeldItem);
        bool PowerCutAt(double now) => endsAt > now && powerUntil > now;
        internal static double PulseEnd(double now, double deadline) => Math.Min(now + PulseSeconds, deadline);
        /// <summary>
        /// Also refreshes the cached terminal as a side effect; returns null when there is no
        /// director.
        /// </summary>
        GameObject[] Puzzles()
        {
            var d = CreatureWarningDirector.instance;
            if (d == null) return null;
            terminal = (CreatureWarningDirector.Terminal)terminalField.GetValue(d);
            return (GameObject[])prefabField.GetValue(d);
        }

        /// <summary>
        /// Returns pending unchanged if a loaded event has not resumed yet, and null once the event
        /// has ended.
        /// </summary>
        internal BackbeatSave Save() =>
            pending != null ? pending : endsAt <= GameTime.Now ? null :
            new BackbeatSave { seconds = (float)(endsAt - GameTime.Now), untilPulse = (float)Math.Max(0, nextPulse - GameTime.Now), toolsOff = (float)Math.Max(0, powerUntil - GameTime.Now) };
        /// <summary>
        /// Saves with 0.05 seconds or less left are discarded.
        /// </summary>
        internal void Load(BackbeatSave saved) => pending = saved is { seconds: > .05f } ? saved : null;
        internal void ResumeIfReady(EventDirector director) { if (pending != null) Hazards.ResumeWhenReady(director, this); }
        /// <summary>
        /// RefreshClient covers the host's own client before the message goes to the others.
        /// </summary>
        void Publish() { RefreshClient(); ServerBroadcast(Write); }
        /// <summary>
        /// Write order must match the read order in OnEventMessage.
        /// </summary>
        void Write(NetworkWriter writer) { writer.WriteDouble(endsAt); writer.WriteDouble(pulseAt); writer.WriteDouble(powerUntil); }
        public override void ServerReplayTo(NetworkConnectionToClient conn) => ServerSendTo(conn, Write);
        /// <summary>
        /// The server ignores its own broadcast because it already holds these values.
        /// </summary>
        protected override void OnEventMessage(NetworkReader reader)
        { if (NetworkServer.active) return; endsAt = reader.ReadDouble(); pulseAt = reader.ReadDouble(); powerUntil = reader.ReadDouble(); RefreshClient(); }
        /// <summary>
        /// Runs every frame so the ripple fade and expiry happen without further messages.
        /// </summary>
        void Update() => RefreshClient();
        void RefreshClient()
        {
            if (!NetworkClient.active || !Run.Active || endsAt <= 0 || endsAt <= GameTime.Now)
            {
                ClearEffects();
                return;
            }
            // The marker is placed once per run of the event, at the terminal's waypoint if it has
            // one, else 1.2 units above the station.
            if (!marked && HudWaypoints.instance != null)
            {
                Puzzles(); var p = terminal?.waypoint;
                if (terminal?.station != null)
                {
                    HudWaypoints.Show(Marker, p != null ? p.transform.position : terminal.station.transform.position + Vector3.up * 1.2f, 1f, new Color(1f, .74f, .32f), true);
                    marked = true;
                }
            }
            // Each pulse plays once, and only if it is under a second old, so a late join or
            // replay stays silent.
            if (pulseAt > 0 && pulseAt != playedAt)
            {
                playedAt = pulseAt;
                if (GameTime.Now - pulseAt < 1) PlayReversedPull();
            }
            if (ripple != null && !fading && Time.unscaledTime >= fadeAt)
            {
                intensityTarget.SetValue(ripple, 0f);
                fading = true;
            }
        }
        void PlayReversedPull()
        {
            // Caches the first MagneticFieldEvent in this object's scene.
            if (magnetic == null) magnetic = Members.InScene<MagneticFieldEvent>(gameObject.scene).FirstOrDefault();
            if (magnetic == null) return;
            ripple = (MagneticFieldRipple)rippleField.GetValue(magnetic);
            if (ripple != null) { BeginReversed(ripple); fadeAt = Time.unscaledTime + RippleHold; fading = false; }
            var origin = (EggMeshGenerator)originField.GetValue(magnetic);
            if (origin == null) return;
            // Until a reversed clip exists, the release sound plays instead; the first attempt may
            // only start loading the clip.
            if (reversedCue == null) PrepareAudio((SoundDefinition)pullSound.GetValue(magnetic));
            var source = reversedCue != null ? reversedCue : (SoundDefinition)releaseSound.GetValue(magnetic);
            if (source != null) SoundFX.PlayAt(source, origin.transform.position, 1f, 1f, 0f);
        }
        internal static void BeginReversed(MagneticFieldRipple visual)
        {
            // The speed is negated only for Begin and restored in finally, so an exception cannot
            // leave the ripple reversed.
            float speed = (float)speedField.GetValue(visual);
            speedField.SetValue(visual, -Mathf.Abs(speed));
            try { visual.Begin(); } finally { speedField.SetValue(visual, speed); }
        }
        void PrepareAudio(SoundDefinition source)
        {
            var clip = source != null ? source.PickClip() : null;
            // Only decompress-on-load clips of at most 12 seconds are reversed; at 48000 Hz that
            // allows up to 576000 samples.
            if (clip == null || clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.samples <= 0
                || clip.samples > clip.frequency * 12) return;
            // Starts loading and gives up for now; a later pulse tries again because reversedCue
            // is still null.
            if (clip.loadState != AudioDataLoadState.Loaded) { clip.LoadAudioData(); return; }
            var pcm = new float[clip.samples * clip.channels];
            if (!clip.GetData(pcm, 0)) return;
            ReverseFrames(pcm, clip.channels);
            reversedClip = AudioClip.Create("Reversed magnetic pull", clip.samples, clip.channels, clip.frequency, false);
            reversedClip.SetData(pcm, 0);
            // A copy of the source definition pointing at the reversed clip, marked DontSave and
            // destroyed in OnDestroy.
            reversedCue = Instantiate(source);
            reversedCue.hideFlags = HideFlags.DontSave;
            reversedCue.clips = new[] { reversedClip };
            reversedCue.loop = false;
        }
        internal static void ReverseFrames(float[] pcm, int channels)
        {
            // Swaps whole frames and keeps channel order inside each frame: stereo
            // [L0,R0,L1,R1,L2,R2] becomes [L2,R2,L1,R1,L0,R0], with the middle frame left in
            // place.
            for (int a = 0, b = pcm.Length - channels; a < b; a += channels, b -= channels)
                for (int c = 0; c < channels; c++)
                    (pcm[a + c], pcm[b + c]) = (pcm[b + c], pcm[a + c]);
        }
        void ClearEffects()
        {
            if (marked) { HudWaypoints.Clear(Marker); marked = false; }
            if (ripple != null) ripple.Stop();
            ripple = null;
        }
        void OnDestroy()
        {
            ClearEffects();
            // Only these two objects were created here, so only they are destroyed.
            if (reversedCue != null) Destroy(reversedCue);
            if (reversedClip != null) Destroy(reversedClip);
        }
    }

    [HarmonyPatch(typeof(PowerTool), "OnUseStart")] internal static class BackbeatPowerSwitch
    { static bool Prefix() => !BackbeatEvent.ToolsOff; }
    [HarmonyPatch(typeof(PowerTool), "Update")] internal static class StopPoweredTool
    {
        static readonly System.Action<PowerTool> stop = (System.Action<PowerTool>)Delegate.CreateDelegate(typeof(System.Action<PowerTool>), Members.Method<PowerTool>("StopRunning"));
        /// <summary>
        /// Any running, predicted or latched state is stopped on every frame of a pulse.
        /// </summary>
        static void Prefix(PowerTool __instance, bool ___predictedRunning, bool ___isRunning, bool ____clickLatched)
        { if ((___predictedRunning | ___isRunning | ____clickLatched) && BackbeatEvent.ToolsOff) stop(__instance); }
    }
    [HarmonyPatch(typeof(PowerTool), "OnStrike")] internal static class BackbeatStrike
    { static bool Prefix() => !BackbeatEvent.ToolsOff; }
    /// <summary>
    /// The server forces a run request to false during a pulse, whatever the client sent.
    /// </summary>
    [HarmonyPatch(typeof(PowerTool), "UserCode_CmdSetRunning__Boolean")] internal static class BackbeatServerPower
    { static void Prefix(ref bool running) { if (running && BackbeatEvent.ToolsOff) running = false; } }
    /// <summary>
    /// Blocks the Thumper's charge, release and geode-smash entry points during a pulse; a Release
    /// cancels the charge instead of firing it.
    /// </summary>
    [HarmonyPatch] internal static class BackbeatCharging
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<Thumper>("BeginCharge");
            yield return Members.Method<Thumper>("Release");
            yield return Members.Method<Thumper>("UserCode_CmdSmashGeode__NetworkIdentity__Vector3__Single__NetworkConnectionToClient");
        }
        static readonly System.Action<Thumper> cancel = (System.Action<Thumper>)Delegate.CreateDelegate(typeof(System.Action<Thumper>), Members.Method<Thumper>("CancelCharge"));
        static bool Prefix(Thumper __instance, MethodBase __originalMethod)
        {
            if (!BackbeatEvent.ToolsOff || !BackbeatEvent.CutsPower(__instance)) return true;
            if (__originalMethod.Name == "Release") cancel(__instance);
            return false;
        }
    }
    [HarmonyPatch(typeof(Thumper), "OnUpdate")] internal static class BackbeatChargeReset
    {
        static readonly System.Action<Thumper> cancel = (System.Action<Thumper>)Delegate.CreateDelegate(typeof(System.Action<Thumper>), Members.Method<Thumper>("CancelCharge"));
        /// <summary>
        /// The plain charging flag is acted on only on the server; predicted and auto charging are
        /// checked on any side.
        /// </summary>
        static void Prefix(Thumper __instance, bool ___predictedCharging, bool ____autoCharging, bool ___charging)
        { if ((___predictedCharging || ____autoCharging || (___charging && __instance.isServer)) && BackbeatEvent.ToolsOff && BackbeatEvent.CutsPower(__instance)) cancel(__instance); }
    }
    [HarmonyPatch(typeof(Thumper), "UserCode_CmdSetCharging__Boolean")] internal static class BackbeatServerCharge
    { static void Prefix(Thumper __instance, ref bool on) { if (on && BackbeatEvent.ToolsOff && BackbeatEvent.CutsPower(__instance)) on = false; } }
    [HarmonyPatch(typeof(Thumper), "OnSwingHit")] internal static class BackbeatChargedStrike
    {
        /// <summary>
        /// During a pulse the swing reports a plain Hit and the original handler is skipped.
        /// </summary>
        static bool Prefix(Thumper __instance, ref SwingOutcome __result)
        { if (!BackbeatEvent.ToolsOff || !BackbeatEvent.CutsPower(__instance)) return true; __result = SwingOutcome.Hit; return false; }
    }
    /// <summary>
    /// Wrecker landing, launch and player strikes are skipped whenever ToolsOff holds, without a
    /// CutsPower check.
    /// </summary>
    [HarmonyPatch] internal static class BackbeatWrecker
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<Wrecker>("Land"); yield return Members.Method<Wrecker>("UserCode_CmdLaunch__Vector3__Single__Boolean");
            yield return Members.Method<Wrecker>("UserCode_CmdStrikePlayer__NetworkIdentity__Vector3__Single__NetworkConnectionToClient");
        }
        static bool Prefix() => !BackbeatEvent.ToolsOff;
    }
    /// <summary>
    /// Peel hits and shell charges are refused per connection, by what that connection's player
    /// holds.
    /// </summary>
    [HarmonyPatch(typeof(EggShellSync), "ServerProcessPeelHit")] internal static class BackbeatShellPeel
    { static bool Prefix(NetworkConnectionToClient earner) => !BackbeatEvent.BlocksUser(earner); }
    [HarmonyPatch] internal static class BackbeatShellCharge
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() { yield return Members.Method<EggShellSync>("ServerStartBreak"); yield return Members.Method<EggShellSync>("ServerProcessHit"); }
        static bool Prefix(NetworkConnectionToClient hitter) => !BackbeatEvent.BlocksUser(hitter);
    }
}
