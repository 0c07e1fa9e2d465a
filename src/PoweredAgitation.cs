/*
 * Boosts mining agitation while a powered tool is in use by setting a per-thread flag around the
 * game's own callbacks, which Multiplier then reads as 1.25 instead of 1. Two Harmony transpilers
 * splice calls into the dig and shell-hit methods. Terrain mining wraps the callback passed to
 * ApplyTerraform with Capture, and shell strikes route their report delegate through ReportShell.
 * Power is judged from the connection that issued the work, and the flag is set only while that
 * work's callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    internal static class PoweredAgitation
    {
        internal const float Boost = 1.25f;

        /// <summary>
        /// The flag is per thread, so a callback on another thread never sees it; every setter
        /// saves the prior value and restores it in finally, so nested wraps unwind correctly and
        /// an exception cannot leave it on.
        /// </summary>
        [ThreadStatic]
        private static bool powered;

        internal static float Multiplier => powered ? Boost : 1f;

        /// <summary>
        /// False for a null peer, a peer with no identity or PlayerController, or a controller with
        /// no player; otherwise true only during an active run when CutsPower holds for the held
        /// item.
        /// </summary>
        internal static bool FromPeer(NetworkConnectionToClient peer)
        {
            return Run.Active
                && peer?.identity != null
                && peer.identity.TryGetComponent(out PlayerController controller)
                && controller.player != null
                && BackbeatEvent.CutsPower(controller.player.HeldItem);
        }

        /// <summary>
        /// The host's player is reached through the server's local connection, so host digs are
        /// judged like peer digs.
        /// </summary>
        internal static bool FromHost()
        {
            return FromPeer(NetworkServer.localConnection);
        }

        /// <summary>
        /// When no boost applies, the original delegate is returned unchanged, so a null callback
        /// stays null and no wrapper is allocated.
        /// </summary>
        internal static Action<float, int> Capture(Action<float, int> onMined, bool usePower)
        {
            if (!Run.Active || !usePower || onMined == null)
            {
                return onMined;
            }
            return (volume, layer) =>
            {
                bool before = powered;
                powered = true;
                try { onMined(volume, layer); }
                finally { powered = before; }
            };
        }

        /// <summary>
        /// Unlike Capture, this always invokes report, setting the flag from the hitter (possibly
        /// to false) for that call.
        /// </summary>
        internal static void ReportShell(Action<Vector3> report, Vector3 point, NetworkConnectionToClient hitter)
        {
            bool before = powered;
            powered = FromPeer(hitter);
            try { report(point); }
            finally { powered = before; }
        }
    }

    [HarmonyPatch]
    internal static class PoweredTerrainActivity
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<EggTerrainSync>(nameof(EggTerrainSync.RequestDig));
            yield return Members.Method<EggTerrainSync>(
                nameof(EggTerrainSync.UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient));
            yield return Members.Method<EggTerrainSync>(nameof(EggTerrainSync.ServerRigDig));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo terraform = Members.Method<EggTerrain>(nameof(EggTerrain.ApplyTerraform));
            // Exactly one ApplyTerraform call must exist; with none or several, the method is left
            // untouched and a warning is logged.
            int index = code.FindIndex(instruction => instruction.Calls(terraform));
            if (index < 0 || code.Count(instruction => instruction.Calls(terraform)) != 1)
            {
                Plugin.Log?.LogWarning($"Powered agitation cannot identify terrain mining in {__originalMethod.Name}.");
                return code;
            }

            MethodInfo capture = AccessTools.Method(typeof(PoweredAgitation), nameof(PoweredAgitation.Capture));
            // The inserted code pushes a bool above the callback, which must be the last argument
            // already on the stack for ApplyTerraform; Capture consumes both and leaves the
            // wrapped callback in its place.
            List<CodeInstruction> load = new List<CodeInstruction>();
            if (__originalMethod.Name == nameof(EggTerrainSync.ServerRigDig))
            {
                // Rig digs always count as powered.
                load.Add(new CodeInstruction(OpCodes.Ldc_I4_1));
            }
            else if (__originalMethod.Name == nameof(EggTerrainSync.RequestDig))
            {
                load.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PoweredAgitation), nameof(PoweredAgitation.FromHost))));
            }
            else
            {
                // Single throws unless the handler has exactly one connection parameter.
                ParameterInfo connection = __originalMethod.GetParameters().Single(parameter => parameter.ParameterType == typeof(NetworkConnectionToClient));
                // An instance method's arg0 is this, so parameter position n is argument n + 1.
                load.Add(new CodeInstruction(OpCodes.Ldarg_S, (byte)(connection.Position + 1)));
                load.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PoweredAgitation), nameof(PoweredAgitation.FromPeer))));
            }
            // Labels move to the first inserted instruction, so branches that targeted the call
            // run the wrapping too instead of skipping it with an unbalanced stack.
            load[0].labels.AddRange(code[index].labels);
            code[index].labels.Clear();
            load.Add(new CodeInstruction(OpCodes.Call, capture));
            code.InsertRange(index, load);
            return code;
        }
    }

    [HarmonyPatch]
    internal static class PoweredShellActivity
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerProcessHit));
            yield return Members.Method<EggShellSync>(nameof(EggShellSync.ServerStartBreak));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo invoke = AccessTools.Method(typeof(Action<Vector3>), nameof(Action<Vector3>.Invoke));
            int index = code.FindIndex(instruction => instruction.Calls(invoke));
            if (index < 0 || code.Count(instruction => instruction.Calls(invoke)) != 1)
            {
                Plugin.Log?.LogWarning($"Powered agitation cannot identify the shell strike in {__originalMethod.Name}.");
                return code;
            }

            ParameterInfo connection = __originalMethod.GetParameters().Single(parameter => parameter.ParameterType == typeof(NetworkConnectionToClient));
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_S, (byte)(connection.Position + 1));
            load.labels.AddRange(code[index].labels);
            code[index].labels.Clear();
            // With the delegate and point already on the stack and the hitter pushed before this
            // call, ReportShell receives (report, point, hitter) and performs the invocation
            // itself.
            code[index].opcode = OpCodes.Call;
            code[index].operand = AccessTools.Method(typeof(PoweredAgitation), nameof(PoweredAgitation.ReportShell));
            code.Insert(index, load);
            return code;
        }
    }
}
