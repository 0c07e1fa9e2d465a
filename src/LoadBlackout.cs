/*
 * After an incremental save is applied on a running server, copies the containment snapshot
 * recorded for that save data back into the static power, lantern and repair state and into each
 * facility subsystem that exists.
 */
using HarmonyLib;
using UnityEngine;

namespace EndlessContainment;

/// <summary>
/// Restores the power budget and one-shot hazards together with the world state when an
/// incremental save is applied.
/// </summary>
[HarmonyPatch(typeof(IncrementalSave), nameof(IncrementalSave.Apply))]
static class LoadBlackout
{
    static void Postfix(IncrementalWorldSaveData data)
    {
        if (!Run.Active || !Mirror.NetworkServer.active) return;
        ContainmentSave save;
        ContainmentSave.Snapshots.TryGetValue(data, out save);
        // With no snapshot for this data, save stays null and every value falls back: power
        // seconds become 0, lanterns count as not issued, and each Load receives null. A stored
        // 250 is clamped to 180, and a negative value to 0.
        Hazards.RestoreSeconds = Mathf.Clamp(save?.containmentPowerSeconds ?? 0f, 0f, 180f);
        EmergencyLanterns.Issued = save?.containmentOutageLanternsIssued ?? false;
        PipeRepairs.Load(save?.containmentRepairSupply);
        Facility.Instance?.Jam?.Load(save?.containmentConveyorJam);
        Facility.Instance?.Parcel?.Load(save?.containmentParcel);
        Facility.Instance?.Tendrils?.Load(save?.containmentTendrils);
        Facility.Instance?.Stalker?.Load(save?.containmentStalker);
        Facility.Instance?.Backbeat?.Load(save?.containmentBackbeat);
        Facility.Instance?.Specimens?.Load(save?.containmentSpecimenBreach);
    }
}
