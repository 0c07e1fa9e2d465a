/*
 * Serializable save data for a repair supply delivery and each remaining shell's player and units.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EndlessContainment;

[Serializable]
public sealed class RepairSupplySave
{
    public int delivery;
    public int layers;
    public float remainingInLayer;
    public Vector3 position;
    public bool initialOrder;
    public List<RepairShellSave> remaining;
}

[Serializable]
public sealed class RepairShellSave
{
    public ulong player;
    public float units;
}
