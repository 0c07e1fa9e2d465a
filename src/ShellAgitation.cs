/*
 * Credits shell hits and queued shell breaks to the tool or peer that caused them, so loosened
 * chunks can add activity scaled by that source. Server hit processing and break start put a
 * source into the thread-static Strike, and every patch restores the previous value in a
 * finalizer. Breaks added to the pending list are keyed to their source in a weak table, and that
 * source becomes Strike again when AdvanceBreaks sends the break's hit. On a host, each SendHit
 * queues its source per shell. The chunk-hit RPC dequeues it into Release, which OnChunkLoose
 * reads.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EndlessContainment;

/// <summary>
/// Tracks which tool source caused each shell hit and each queued shell break.
/// </summary>
static class ShellAgitation
{
    /// <summary>
    /// ConditionalWeakTable keys by reference and does not keep a break entry or shell alive, so
    /// recorded sources disappear with their keys without explicit removal.
    /// </summary>
    static readonly ConditionalWeakTable<object, BreakSource> breaks = new();
    static readonly ConditionalWeakTable<EggShellSync, Queue<MiningAgitation.Source>> hits = new();

    /// <summary>
    /// Each thread has its own copy. Patches save the old value in __state and restore it in a
    /// finalizer, so nested or throwing calls unwind to the outer value.
    /// </summary>
    [ThreadStatic] internal static MiningAgitation.Source? Strike;
    [ThreadStatic] internal static MiningAgitation.Source? Release;

    sealed class BreakSource
    {
        internal MiningAgitation.Source tool;
    }

    /// <summary>
    /// Called in place of List&lt;Break&gt;.Add, so the list and entry already on the stack are its
    /// two arguments. Blast wins over Strike, and with neither the entry is added with no source
    /// recorded.
    /// </summary>
    internal static void AddBreak(System.Collections.IList pending, object entry)
    {
        // Remember the source that queued this break so it can be replayed when the break resolves.
        if ((MiningAgitation.Blast ?? Strike) is { } source) breaks.Add(entry, new BreakSource { tool = source });
        pending.Add(entry);
    }

    /// <summary>
    /// An entry with no recorded source sets Strike to the type's default, so an older strike is
    /// never reused for it.
    /// </summary>
    internal static void SelectBreak(object pending) =>
        Strike = breaks.TryGetValue(pending, out var source) ? source.tool : default;

    // A rig identifies the tool directly; otherwise the captured strike or blast is used, then the
    // hitting peer. A blast without a captured source gets a default one.
    internal static void Queue(EggShellSync shell, NetworkConnectionToClient hitter, MiningRig rig, bool blast)
    {
        var tool = rig != null
            ? MiningAgitation.FromItem(rig)
            : Strike ?? MiningAgitation.Blast ?? (blast ? default : MiningAgitation.FromPeer(hitter));
        // One FIFO queue per shell, created on first use, so the nth SendHit is paired with the
        // nth chunk-hit RPC on that shell.
        hits.GetOrCreateValue(shell).Enqueue(tool);
    }

    /// <summary>
    /// Returns null when the shell has no queue or it is empty, so an unmatched RPC leaves Release
    /// null and adds no measured activity.
    /// </summary>
    internal static MiningAgitation.Source? Take(EggShellSync shell) =>
        hits.TryGetValue(shell, out var queue) && queue.Count > 0 ? queue.Dequeue() : null;

    internal static void Clear(EggShellSync shell) => hits.Remove(shell);
}

/// <summary>
/// Captures the source of a hit while the server processes it or starts a break.
/// </summary>
[HarmonyPatch]
static class CaptureShellStrike
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerProcessHit));
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerStartBreak));
    }

    /// <summary>
    /// Saves the outer Strike even when no run is active, so the finalizer's restore never changes
    /// anything in that case. Blast takes priority over the hitting peer.
    /// </summary>
    static void Prefix(NetworkConnectionToClient hitter, out MiningAgitation.Source? __state)
    {
        __state = ShellAgitation.Strike;
        if (Run.Active) ShellAgitation.Strike = MiningAgitation.Blast ?? MiningAgitation.FromPeer(hitter);
    }

    static void Finalizer(MiningAgitation.Source? __state) => ShellAgitation.Strike = __state;
}

/// <summary>
/// Only a starter source lets a server shell hit run the vanilla handler; hits without a
/// captured source keep the vanilla behaviour.
/// </summary>
[HarmonyPatch(typeof(AgitationManager), nameof(AgitationManager.OnServerShellHit))]
static class StarterShellActivity
{
    /// <summary>
    /// No captured source runs the vanilla handler, a starter source runs it, and a non-starter
    /// source skips it.
    /// </summary>
    static bool Prefix()
    {
        if (!Run.Active || !NetworkServer.active) return true;
        return ShellAgitation.Strike is not { } source || source.starter;
    }
}

/// <summary>
/// Stores the current source with each break the server queues, so the break is later credited
/// to the source that queued it rather than to a later one.
/// </summary>
[HarmonyPatch]
static class CaptureShellBreak
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerStartBreak));
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerBlastBreak));
    }

    /// <summary>Redirects the pending list's Add to a helper that also records the source.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var breakType = AccessTools.Inner(typeof(EggShellSync), "Break");
        var listType = typeof(List<>).MakeGenericType(breakType);
        var add = AccessTools.Method(listType, "Add");
        var calls = code.Where(instruction => instruction.Calls(add)).ToArray();
        // Zero or several matching Add calls leave the method unchanged, and breaks it queues then
        // carry no recorded source.
        if (calls.Length != 1)
        {
            Plugin.Log?.LogWarning("Cannot identify a queued shell break.");
            return code;
        }
        // ShellAgitation.AddBreak adds the entry and records its tool source.
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.Method(typeof(ShellAgitation), nameof(ShellAgitation.AddBreak));
        return code;
    }
}

/// <summary>
/// Before AdvanceBreaks sends a break's hit, makes that break's recorded source current in Strike.
/// The outer Strike is restored afterwards.
/// </summary>
[HarmonyPatch(typeof(EggShellSync), "AdvanceBreaks")]
static class ReplayShellBreakSource
{
    static void Prefix(out MiningAgitation.Source? __state) => __state = ShellAgitation.Strike;
    static void Finalizer(MiningAgitation.Source? __state) => ShellAgitation.Strike = __state;

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var send = Members.Method<EggShellSync>(nameof(EggShellSync.SendHit));
        var pointField = AccessTools.Field(AccessTools.Inner(typeof(EggShellSync), "Break"), "point");
        var call = code.FindIndex(instruction => instruction.Calls(send));
        // Expects the break local to be loaded, its point field read, and SendHit called
        // immediately after, exactly once. Any other shape leaves the method untouched.
        if (call < 2 || !code[call-1].LoadsField(pointField) || !code[call-2].IsLdloc()
            || code.Count(instruction => instruction.Calls(send)) != 1)
        {
            Plugin.Log?.LogWarning("Cannot identify the tool for a queued shell hit.");
            return code;
        }
        // Reloads the same break local and passes it to SelectBreak. The call consumes it, so the
        // stack SendHit sees is unchanged.
        var source = new CodeInstruction(code[call-2].opcode, code[call-2].operand);
        // Moving the labels makes branches that targeted the SendHit call run SelectBreak first.
        source.labels.AddRange(code[call].labels);
        code[call].labels.Clear();
        code.InsertRange(call, new[]
        {
            source,
            new(OpCodes.Call, AccessTools.Method(typeof(ShellAgitation), nameof(ShellAgitation.SelectBreak)))
        });
        return code;
    }
}

/// <summary>
/// Queues the source of each hit the host sends, so the matching chunk handler can claim it.
/// </summary>
[HarmonyPatch(typeof(EggShellSync), nameof(EggShellSync.SendHit))]
static class QueueShellHitSource
{
    /// <summary>
    /// Queues only when server and client run in one process, where the server instance also
    /// receives the chunk-hit RPC that dequeues it.
    /// </summary>
    static void Prefix(EggShellSync __instance, NetworkConnectionToClient hitter, MiningRig rig, bool blast)
    {
        if (GameMode.IsIncremental && NetworkServer.active && NetworkClient.active)
            ShellAgitation.Queue(__instance, hitter, rig, blast);
    }
}

/// <summary>Makes the next queued hit source current while the server runs the chunk-hit RPC.</summary>
[HarmonyPatch(typeof(EggShellSync), "UserCode_RpcHitChunk__Int32__Single")]
static class ResolveShellHitSource
{
    static void Prefix(EggShellSync __instance, out MiningAgitation.Source? __state)
    {
        __state = ShellAgitation.Release;
        // Release is replaced only on the server instance, so client-side RPC handling consumes
        // nothing from the queue.
        if (GameMode.IsIncremental && __instance.isServer) ShellAgitation.Release = ShellAgitation.Take(__instance);
    }
    static void Finalizer(MiningAgitation.Source? __state) => ShellAgitation.Release = __state;
}

/// <summary>
/// Drops a shell's queued sources on egg swap and server stop, so stale sources are never paired
/// with later hits.
/// </summary>
[HarmonyPatch]
static class ResetShellHitSources
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.BeginEggSwap));
        yield return Members.Method<EggShellSync>(nameof(EggShellSync.OnStopServer));
    }
    static void Postfix(EggShellSync __instance) => ShellAgitation.Clear(__instance);
}

/// <summary>
/// A shell chunk that comes loose from a non-starter hit adds activity for its approximate area;
/// starter hits keep the vanilla shell activity. The last pending release must be this chunk.
/// </summary>
[HarmonyPatch(typeof(EggShellSync), nameof(EggShellSync.OnChunkLoose))]
static class MeasureShellActivity
{
    static readonly FieldInfo pending = Members.Field<EggShellManager>("_pendingRelease");
    static readonly FieldInfo vanilla = Members.Field<AgitationManager>("shellActivityPerHit");

    static void Postfix(int chunkId, EggShellManager ____shell)
    {
        // Only a captured non-starter source measures activity; starter or missing sources return
        // here.
        if (!Run.Active || !NetworkServer.active || ShellAgitation.Release is not { starter: false } source) return;
        var agitation = AgitationManager.instance;
        if (agitation == null) return;
        var releases = (List<(GameObject go, List<int> ids)>)pending.GetValue(____shell);
        if (releases.Count == 0) return;

        // The newest pending release must hold this chunk's id; otherwise nothing is added,
        // avoiding crediting a different chunk.
        var chunk = releases[releases.Count - 1].go;
        if (chunk == null || !chunk.TryGetComponent(out EggShellChunk part) || part.ChunkId != chunkId) return;
        // Combines the vanilla per-hit activity, the chunk's approximate area, the configured
        // shell area and the source multiplier; a non-positive result adds nothing.
        var activity = MiningAgitation.Measure((float)vanilla.GetValue(agitation), part.ApproximateArea, ToolAgitationSettings.ShellArea, source.Multiplier);
        if (activity > 0f) agitation.AddActivity(part.WorldCenter, activity);
    }
}
