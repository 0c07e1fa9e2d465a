/*
 * Adds the run's seed, first generated egg, remaining outage time and lantern flag to the
 * incremental world save, while LayoutHeader reads back only the first three fields from the same
 * JSON.
 */
using System;

namespace EndlessContainment;

[Serializable]
public sealed class ContainmentSave : IncrementalWorldSaveData {
    public int containmentSchema;
    public int containmentSeed;
    public int containmentFirstEgg;
    public float containmentPowerSeconds;
    public bool containmentOutageLanternsIssued;
}

[Serializable]
internal sealed class LayoutHeader {
    public int containmentSchema;
    public int containmentSeed;
    public int containmentFirstEgg;
}
