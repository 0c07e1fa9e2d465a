/*
 * Makes the game save and load the extended ContainmentSave type. Two transpilers swap the
 * IncrementalWorldSaveData constructor in CollectWorld and the FromJson type argument in
 * ParseWorld. The postfixes then fill the extra fields after Collect, and on the host they push
 * them into Hazards and EmergencyLanterns after Apply.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CollectWorld))]
internal static class SaveClass {
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) {
        var ctor = typeof(IncrementalWorldSaveData).GetConstructor(System.Type.EmptyTypes);
        int found = 0;
        foreach (var instruction in input) {
            // Exactly one match is required; zero or several throw, so patching fails instead of
            // rewriting an unexpected method body.
            if (instruction.opcode == OpCodes.Newobj && Equals(instruction.operand, ctor)) {
                // ContainmentSave derives from IncrementalWorldSaveData, so code after the swapped
                // constructor still works with the object.
                instruction.operand = typeof(ContainmentSave).GetConstructor(System.Type.EmptyTypes);
                found++;
            }
            yield return instruction;
        }
        if (found != 1) throw new System.MissingMethodException("Unexpected incremental save constructor in CollectWorld.");
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ParseWorld))]
internal static class ReadSaveClass {
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) {
        int found = 0;
        foreach (var instruction in input) {
            if (instruction.operand is MethodInfo method
                && method.DeclaringType == typeof(JsonUtility) && method.Name == nameof(JsonUtility.FromJson)
                && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(IncrementalWorldSaveData)) {
                instruction.operand = method.GetGenericMethodDefinition()
                    .MakeGenericMethod(typeof(ContainmentSave));
                found++;
            }
            yield return instruction;
        }
        if (found != 1) throw new System.MissingMethodException("Unexpected incremental save reader in ParseWorld.");
    }
}

[HarmonyPatch(typeof(IncrementalSave), nameof(IncrementalSave.Collect))]
internal static class SaveLayout {
    static void Postfix(IncrementalWorldSaveData data) {
        // Inactive runs leave the extra fields at zero, which Select later reads as a save with no
        // header.
        if (!Run.Active || data is not ContainmentSave save) return;
        save.containmentSchema = 1;
        save.containmentSeed = Run.Seed;
        save.containmentFirstEgg = Run.FirstEgg;
        save.containmentPowerSeconds = Hazards.Remaining;
        // The lantern flag is stored only while an outage still has time left, so a finished
        // outage never carries it.
        save.containmentOutageLanternsIssued = save.containmentPowerSeconds > 0f && EmergencyLanterns.Issued;
    }
}

[HarmonyPatch(typeof(IncrementalSave), nameof(IncrementalSave.Apply))]
internal static class LoadBlackout {
    static void Postfix(IncrementalWorldSaveData data) {
        // Only the host restores hazards, and clients return without touching them.
        if (!Run.Active || !NetworkServer.active) return;
        var save = data as ContainmentSave;
        // Saves without the extra fields give 0 seconds, and stored values are clamped to 0–180,
        // so 250 restores as 180.
        Hazards.RestoreSeconds = Mathf.Clamp(data is ContainmentSave cs ? cs.containmentPowerSeconds : 0f, 0f, 180f);
        EmergencyLanterns.Issued = save?.containmentOutageLanternsIssued == true;
    }
}
