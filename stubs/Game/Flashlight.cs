// Stand-in for the game's Flashlight (host program, not rebuilt): a lantern item whose lamp the
// holder switches; a lantern left on the floor switches itself off at its drop-off time, and a
// broken one stays dark. Its on state is saved with the item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Flashlight : HeldItem
{
    [SerializeField] ToggleableLight lamp;
    [SerializeField] float floorSeconds = 60f;
    [SerializeField] bool broken;
    bool predictedOn;
    bool isOn;
    double dropOffAtTime;

    public bool IsBroken => broken;
    public bool NetworkisOn { get => isOn; set => isOn = value; }
    public double NetworkdropOffAtTime { get => dropOffAtTime; set => dropOffAtTime = value; }

    void Awake()
    {
        if (lamp == null) lamp = GetComponentInChildren<ToggleableLight>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (isServer && isOn && dropOffAtTime > 0 && GameTime.Now >= dropOffAtTime)
        {
            isOn = false;
            dropOffAtTime = 0;
        }
        if (isServer && isOn && dropOffAtTime <= 0 && Holder == null && !IsPocketed && floorSeconds > 0f)
            dropOffAtTime = GameTime.Now + floorSeconds;
        if (isServer && Holder != null) dropOffAtTime = 0;
        if (lamp != null) lamp.SetOn(isOn && !broken && !IsPocketed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStart()
    {
        if (broken) return;
        predictedOn = !isOn;
        UserCode_CmdSetOn__Boolean(predictedOn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdSetOn__Boolean(bool on)
    {
        if (broken) on = false;
        isOn = on;
        dropOffAtTime = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Dictionary<string, string> GetItemSaveData()
    {
        Dictionary<string, string> data = base.GetItemSaveData() ?? new Dictionary<string, string>();
        data["flashlightOn"] = isOn ? "1" : "0";
        return data;
    }

    public override void ApplyItemSaveData(Dictionary<string, string> data)
    {
        base.ApplyItemSaveData(data);
        if (data != null && data.TryGetValue("flashlightOn", out string on)) isOn = on == "1";
    }
}
