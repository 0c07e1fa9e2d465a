/*
 * Runs a timed two-stage event on the server. It orders a rush crate under a fixed key and waits
 * up to 70 seconds for it to be unboxed, then holds a 60-second fog window before ending. Stage
 * and absolute deadline are broadcast to clients, which build or tear down the fog view from them.
 * Saves keep the stage and remaining seconds, and a later load resumes the event through the
 * director. The Harmony patches send unboxing of the keyed crate into the event, silence its
 * landing and hatch doors, and drop its pending orders from restored shop state so the event
 * orders the crate again.
 */
using System;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

// Three steps, all vanilla: deliver a replacement crate, unbox it while it still has cargo, then
// let the emptied crate vent for its known 60-second fog.
internal sealed class UnmanifestedParcelEvent : WorldEvent
{
    internal const string ParcelKey = "crack.endlesscontainment.unmanifested";
    internal const float FogSeconds = 60f;
    const float DeliveryWait = 70f;
    /// <summary>
    /// Stage 0 means not running; Cancel, Save and Render all treat it as idle.
    /// </summary>
    const byte AwaitingBox = 1, Venting = 2;

    byte stage;
    /// <summary>
    /// endsAt is an absolute GameTime deadline for the current stage. checkDeliveryAt limits crate
    /// re-ordering checks to one every 2 seconds.
    /// </summary>
    double endsAt, checkDeliveryAt;
    ParcelFog view;
    /// <summary>
    /// Holds loaded data from Load until OnServerBegin or ResumeIfReady consumes it.
    /// </summary>
    UnmanifestedParcelSave restore;

    public override float LeadInSeconds => 0;
    // This is only an inbound crate. The dangerous smoke appears once the crate is unboxed, never now.
    public override bool ReadsAsHazard => false;

    public override bool ServerCanRun() =>
        ShopDelivery.Instance != null && ShopDelivery.Instance.isActiveAndEnabled &&
        ShopDelivery.Instance.MatPoint != null && !Hazards.PowerOut;

    protected override void OnServerBegin()
    {
        var saved = restore; restore = null;
        // Restored data is used only with positive seconds and a known stage; anything else starts
        // fresh.
        if (saved != null && saved.seconds > 0 && saved.stage is AwaitingBox or Venting)
        {
            // Clamp keeps a restored window inside its stage limit, so a saved 90 in AwaitingBox
            // becomes 70. The 0.05 floor keeps the deadline just ahead of now.
            stage = (byte)saved.stage; endsAt = GameTime.Now + Mathf.Clamp(saved.seconds,
                0.05f, stage == AwaitingBox ? DeliveryWait : FogSeconds);
        }
        else
        {
            stage = AwaitingBox; endsAt = GameTime.Now + DeliveryWait;
            // Only a fresh start clears heat and pending warnings; a resumed event leaves them
            // alone.
            AgitationManager.instance?.ServerClearHeat();
            CreatureWarningDirector.instance?.ServerCancelWarning();
        }
        // Only EnsureParcel depends on the stage check; Publish runs for both stages.
        if (stage == AwaitingBox) EnsureParcel(GameTime.Now); Publish();
    }

    void EnsureParcel(double now)
    {
        checkDeliveryAt = now + 2;
        // Skips ordering while a crate under this key already exists, so repeated checks never
        // stack crates.
        if (ShopDelivery.Instance == null || HazardParcels.HasDelivery(ParcelKey)) return;
        ShopDelivery.ServerOrder(new ShopDelivery.Order
            { kind = ShopDelivery.Kind.Morsel, key = ParcelKey, rush = true });
    }

    protected override void OnServerEnd()
    {
        Cancel();
    }

    // Used when a run is cleared or unloaded: remove the parcel instead of leaving a valueless
    // crate to be collected by the facility's normal restore path.
    internal void Cancel()
    {
        restore = null;
        HazardParcels.Cancel(ParcelKey);
        // The parcel is removed on every call, but the state is published only when leaving a
        // running stage.
        if (stage == 0) return;
        stage = 0; endsAt = 0; Publish();
    }

    public override void ServerTick()
    {
        // Ticks are skipped while a save loads, so no deadline is judged mid-load.
        if (SaveManager.LoadInProgress) return;
        double now = GameTime.Now;
        // A passed deadline in either stage ends the event, and OnServerEnd then removes any
        // unopened crate through Cancel.
        if (now >= endsAt) { ServerRequestEnd(); return; }
        if (stage == AwaitingBox && now >= checkDeliveryAt) EnsureParcel(now);
    }

    internal void Unbox()
    {
        // Ignored after the delivery window has closed or once venting has begun, so a second
        // unbox cannot extend the fog.
        if (stage != AwaitingBox || endsAt <= GameTime.Now) return;
        // The two windows are sequential: delivery, then fog. Use the unpacking moment.
        endsAt = GameTime.Now + FogSeconds;
        stage = Venting; Publish();
    }

    internal UnmanifestedParcelSave Save()
    {
        // When idle, a still-pending restore is handed back unchanged, so saving before it resumes
        // keeps it.
        if (stage == 0) return restore;
        // Stores the time left rather than the deadline; OnServerBegin adds it back onto the clock
        // at resume.
        return new UnmanifestedParcelSave
            { stage = stage, seconds = (float)Math.Max(0, endsAt - GameTime.Now) };
    }

    internal void Load(UnmanifestedParcelSave saved) { restore = saved; }

    // The stage marker belongs to the loaded save, so a load raised during scene startup has to
    // resume this event once the director is idle and the scene has started.
    internal void ResumeIfReady(EventDirector director)
    {
        if (restore == null) return;
        // Unusable data cancels outright, clearing restore and removing any crate.
        if (restore.seconds <= 0 || restore.stage is < AwaitingBox or > Venting)
        {
            Cancel(); return;
        }
        // While other events run or the scene has not started, restore is kept for a later call.
        if (director.RunningCount > 0 || !IncrementalScene.WorkStarted || !ServerCanRun()) return;
        // Starts this event by its index in the director's list.
        for (int i = 0; i < director.Events.Count; i++)
            if (director.Events[i] == this) { Hazards.BeginImmediately(director, i); return; }
    }

    void Publish() { Render(); ServerBroadcast(Write); }
    public override void ServerReplayTo(NetworkConnectionToClient conn) => ServerSendTo(conn, Write);

    void Write(NetworkWriter writer)
    {
        // Field order must match the reads in OnEventMessage.
        writer.WriteByte(stage);
        writer.WriteDouble(endsAt);
    }

    protected override void OnEventMessage(NetworkReader reader)
    {
        // The server already holds the authoritative values, so a host ignores its own broadcast.
        if (NetworkServer.active) return;
        stage = reader.ReadByte(); endsAt = reader.ReadDouble(); Render();
    }

    /// <summary>
    /// Retries building the view on clients if Facility was not available when Render last ran.
    /// </summary>
    void Update() { if (stage == Venting && view == null && NetworkClient.active && endsAt > GameTime.Now) Render(); }

    void Render()
    {
        // The fog shows only on clients, host included, during venting before the deadline; any
        // other state removes it.
        if (stage == Venting && NetworkClient.active && endsAt > GameTime.Now)
        {
            if (view == null && Facility.Instance != null)
                view = ParcelFog.Create(transform, Facility.Instance.FogFloor);
            if (view != null) view.Deadline = endsAt;
        }
        else if (view != null)
        {
            // Deactivating first hides the fog at once, since Unity defers Destroy to the end of
            // the frame.
            view.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(view.gameObject);
            view = null;
        }
    }
}

// Unboxing the run parcel spawns nothing: it starts the fog and reports success to vanilla.
[HarmonyPatch(typeof(IncrementalTools), nameof(IncrementalTools.ServerSpawnDelivered))]
internal static class OpenUnmanifestedParcel
{
    static bool Prefix(string key, ref bool __result)
    {
        // Returning false skips vanilla, and __result true reports the unbox as successful.
        if (!Run.Active || key != UnmanifestedParcelEvent.ParcelKey) return true;
        Facility.Instance?.Parcel?.Unbox();
        __result = true; return false;
    }
}

// The box should arrive silently like this facility's other deliveries.
[HarmonyPatch(typeof(DeliveryBox), nameof(DeliveryBox.RpcLanded))]
internal static class SilentParcelLanding
{
    /// <summary>
    /// Skips the vanilla landing call only for this keyed crate during a run.
    /// </summary>
    static bool Prefix(DeliveryBox __instance) =>
        !Run.Active || __instance.Order?.key != UnmanifestedParcelEvent.ParcelKey;
}

// Pending parcel crates are not restored from a save; the event orders its own crate again.
[HarmonyPatch(typeof(ShopDelivery), nameof(ShopDelivery.ServerRestore))]
internal static class RestoreQuietParcel
{
    /// <summary>
    /// ___s_pending is ShopDelivery's private pending list injected by Harmony; ref writes the
    /// filtered copy back.
    /// </summary>
    static void Prefix(ref ShopDelivery.SaveData[] ___s_pending)
    {
        if (!Run.Active || ___s_pending == null) return;
        if (!___s_pending.Any(IsParcel)) return;
        var kept = ___s_pending.Where(order => !IsParcel(order)).ToArray();
        // An array left empty becomes null, the same as having nothing pending.
        ___s_pending = kept.Length > 0 ? kept : null;
    }

    static bool IsParcel(ShopDelivery.SaveData order) => order != null &&
        order.kind == (int)ShopDelivery.Kind.Morsel && order.key == UnmanifestedParcelEvent.ParcelKey;
}

// Vanilla has no sound flag on the door. Mark this parcel's hatch actuation in the sent state,
// then read it back before vanilla plays the door sound.
internal static class QuietParcelHatch
{
    /// <summary>
    /// The high bit flags silence, so real hatch states must fit in the low seven bits.
    /// </summary>
    const byte Silent = 128;
    static ShopDelivery lastHatch;
    static byte lastState;
    static bool quietCycle;
    internal static bool MuteSound;

    internal static byte Encode(byte state, ShopDelivery hatch)
    {
        if (!Run.Active) return state;
        // Switching to another hatch resets tracking so its first state counts as a transition.
        if (!ReferenceEquals(lastHatch, hatch)) { lastHatch = hatch; lastState = 0; quietCycle = false; }
        // The quiet decision is made only on entering state 1 and holds until the next entry into
        // 1; for the parcel, states 1, 2, 0 go out as 129, 130, 128.
        if (state == 1 && lastState != state)
        {
            var order = HazardParcels.NextOrder;
            quietCycle = order != null && order.kind == ShopDelivery.Kind.Morsel &&
                order.key == UnmanifestedParcelEvent.ParcelKey;
        }
        lastState = state;
        return quietCycle ? (byte)(state | Silent) : state;
    }

    internal static bool Decode(ref ShopDelivery.StateMessage message)
    {
        bool silent = (message.state & Silent) != 0;
        // Strips the flag so vanilla sees the original state.
        message.state = (byte)(message.state & ~Silent); return silent;
    }
}

[HarmonyPatch(typeof(ShopDelivery), nameof(ShopDelivery.ServerSendState))]
internal static class SendQuietHatchState
{
    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(ShopDelivery.StateMessage), nameof(
            ShopDelivery.StateMessage.state));
        var encode = AccessTools.Method(typeof(QuietParcelHatch), nameof(QuietParcelHatch.Encode));
        int matches = 0;
        foreach (var instruction in instructions)
        {
            // Before the single store to state, pushes this and calls Encode, which takes the
            // value and hatch and leaves the flagged byte for the store. Any other match count
            // throws so the patch fails instead of misbehaving.
            if (instruction.StoresField(field))
            { yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0); yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, encode); matches++; }
            yield return instruction;
        }
        if (matches != 1) throw new InvalidOperationException("The delivery hatch state writer has changed.");
    }
}

[HarmonyPatch(typeof(ShopDelivery), nameof(ShopDelivery.OnState))]
internal static class ReceiveQuietHatchState
{
    static void Prefix(ref ShopDelivery.StateMessage message, out bool __state)
    {
        // Saves the previous flag in __state so the finalizer restores it even if OnState throws.
        __state = QuietParcelHatch.MuteSound; QuietParcelHatch.MuteSound = QuietParcelHatch.Decode(ref message);
    }

    static Exception Finalizer(bool __state, Exception __exception)
    {
        // Returning the exception unchanged lets any OnState failure propagate after the flag is
        // reset.
        QuietParcelHatch.MuteSound = __state; return __exception;
    }
}

[HarmonyPatch(typeof(ShopDelivery), nameof(ShopDelivery.SwingDoors))]
internal static class MuteParcelHatchSound
{
    static void Prefix(ref SoundDefinition sound)
    {
        // While a silent state is being applied, the door sound passed to SwingDoors is replaced
        // with null.
        if (QuietParcelHatch.MuteSound) sound = null;
    }
}
