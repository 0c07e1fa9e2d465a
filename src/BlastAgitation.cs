/*
 * Harmony patches that record what caused each terrain dig so it can be credited. A transpiler
 * inserts a MiningAgitation.Capture call just before the single ApplyTerraform call in four dig
 * paths, passing a source made for that path. Prefix/finalizer pairs set MiningAgitation.Rig or
 * Blast only while ServerDig or Explode runs during a run, then put the previous value back. Shell
 * coroutines, launched charges and flat agitation are adjusted so blasts keep their source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;

namespace EndlessContainment;

[HarmonyPatch]
internal static class CaptureTerrainSource
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Members.Method<EggTerrainSync>(nameof(EggTerrainSync.RequestDig));
        // This Mirror command body is the only target not named in the switch below, so it gets
        // the peer source built from its connection argument.
        yield return Members.Method<EggTerrainSync>("UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient");
        yield return Members.Method<EggTerrainSync>(nameof(EggTerrainSync.ServerRigDig));
        yield return Members.Method<EggTerrainSync>(nameof(EggTerrainSync.RequestExplosionDig));
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> original = instructions.ToList();
        MethodInfo terraform = Members.Method<EggTerrain>(nameof(EggTerrain.ApplyTerraform));
        int call = original.FindIndex(instruction => instruction.Calls(terraform));
        // With zero or several ApplyTerraform calls the method is returned unchanged with a
        // warning, so no source is captured there.
        if (call < 0 || original.Count(instruction => instruction.Calls(terraform)) != 1)
        {
            Plugin.Log?.LogWarning($"Cannot identify the mining result in {__originalMethod.Name}.");
            return original;
        }
        MethodInfo capture = AccessTools.Method(typeof(MiningAgitation), nameof(MiningAgitation.Capture));
        List<CodeInstruction> added = new List<CodeInstruction>();
        string source = __originalMethod.Name switch
        {
            nameof(EggTerrainSync.RequestDig) => nameof(MiningAgitation.FromHost),
            nameof(EggTerrainSync.ServerRigDig) => nameof(MiningAgitation.FromRig),
            nameof(EggTerrainSync.RequestExplosionDig) => nameof(MiningAgitation.FromBlast),
            _ => nameof(MiningAgitation.FromPeer)
        };
        if (source == nameof(MiningAgitation.FromPeer))
        {
            ParameterInfo connection = __originalMethod.GetParameters()
                .Single(parameter => parameter.ParameterType == typeof(NetworkConnectionToClient));
            // Slot 0 holds the instance, so parameter position + 1 loads the connection for
            // FromPeer.
            added.Add(new CodeInstruction(OpCodes.Ldarg_S, (byte)(connection.Position + 1)));
        }
        added.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MiningAgitation), source)));
        added.Add(new CodeInstruction(OpCodes.Call, capture));
        // The inserted code runs after ApplyTerraform's arguments are pushed but before the call;
        // moving the call's labels makes branches that targeted the call run the capture too.
        added[0].labels.AddRange(original[call].labels);
        original[call].labels.Clear();
        original.InsertRange(call, added);
        return original;
    }
}

[HarmonyPatch(typeof(MiningRig), nameof(MiningRig.ServerDig))]
internal static class CaptureRigSource
{
    private static void Prefix(MiningRig __instance, out MiningAgitation.Source __state)
    {
        __state = MiningAgitation.Rig;
        if (Run.Active) MiningAgitation.Rig = MiningAgitation.FromItem(__instance);
    }

    /// <summary>
    /// A finalizer runs even when ServerDig throws, so the saved value always returns.
    /// </summary>
    private static void Finalizer(MiningAgitation.Source __state) => MiningAgitation.Rig = __state;
}

[HarmonyPatch(typeof(Dynamite), nameof(Dynamite.Explode))]
internal static class CaptureBlastSource
{
    private static void Prefix(Dynamite __instance, out MiningAgitation.Source? __state)
    {
        __state = MiningAgitation.Blast;
        if (Run.Active) MiningAgitation.Blast = MiningAgitation.ForCharge(__instance);
    }

    private static void Finalizer(MiningAgitation.Source? __state) => MiningAgitation.Blast = __state;
}

[HarmonyPatch(typeof(Dynamite), nameof(Dynamite.ProcessShellSplits))]
internal static class CaptureBlastShellSource
{
    private static void Postfix(Dynamite __instance, ref IEnumerator __result)
    {
        // An iterator body runs only as it is enumerated, possibly after Explode's finalizer reset
        // Blast, so the source is fixed now: the current blast, else one made from this charge.
        if (Run.Active && __result != null)
            __result = MiningAgitation.WithBlast(__result, MiningAgitation.Blast ?? MiningAgitation.ForCharge(__instance));
    }
}

[HarmonyPatch(typeof(AgitationManager), nameof(AgitationManager.ServerAddDigs))]
internal static class SkipFlatBlastActivity
{
    /// <summary>
    /// Returning false makes Harmony skip ServerAddDigs while a blast source is set during a run.
    /// </summary>
    private static bool Prefix() => !Run.Active || !MiningAgitation.Blast.HasValue;
}

[HarmonyPatch]
internal static class CaptureLaunchedCharge
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        new MethodBase[] { Members.Method<DynamiteLauncher>("UserCode_CmdLaunch__NetworkIdentity__Vector3__Quaternion__Vector3__NetworkConnectionToClient") };

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo ignite = Members.Method<Dynamite>(nameof(Dynamite.Ignite));
        MethodInfo replacement = AccessTools.Method(typeof(MiningAgitation), nameof(MiningAgitation.IgniteFromLauncher));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(ignite))
            {
                // The launcher is pushed after Ignite's own arguments, so the static replacement
                // receives the charge, those arguments, then the launcher; labels move so branches
                // to the old call still reach the push.
                CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                self.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return self;
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}
