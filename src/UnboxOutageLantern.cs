/*
 * Intercepts delivery spawns for the outage lantern key during an active run and spawns through
 * EmergencyLanterns instead, while other keys and inactive runs fall through to the game.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EndlessContainment;

[HarmonyPatch(typeof(IncrementalTools), nameof(IncrementalTools.ServerSpawnDelivered))]
internal static class UnboxOutageLantern {
    static bool Prefix(string key, Vector3 at, Quaternion facing, ref bool __result) {
        if (!Run.Active || key != "crack.endlesscontainment.outage-lantern") return true;
        __result = EmergencyLanterns.Unbox(at, facing);
        // Returning false skips the game's spawn, so __result comes only from Unbox.
        return false;
    }
}
