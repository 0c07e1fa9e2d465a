/*
 * Harmony patches that, while Run.Active is set, block the stock server paths for selling,
 * shredding, shop checkout, toolbox refills, dispensing, scanning, garage bays, cart terminals,
 * inactive stations, the lab gateway and the exit door. Outside a run, every prefix returns true
 * and the original runs. A prefix that returns false skips the original. Where the original
 * returns a bool, the patch sets it false so the caller sees a refusal.
 */
using HarmonyLib;
using Mirror;

namespace EndlessContainment;

[HarmonyPatch(typeof(DepositMachine), nameof(DepositMachine.HandleTriggerEnter))]
internal static class NoStorySales
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(ShreddingMachine), nameof(ShreddingMachine.HandleTriggerEnter))]
internal static class NoStoryShredding
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(ShopApp), "UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient")]
internal static class NoStoryShop
{
    static bool Prefix(NetworkConnectionToClient sender) => StoryEquipment.Allow(sender);
}

[HarmonyPatch(typeof(ToolboxShopApp), "UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient")]
internal static class NoStoryToolShop
{
    static bool Prefix(NetworkConnectionToClient sender) => StoryEquipment.Allow(sender);
}

[HarmonyPatch(typeof(ScannerShopApp), "UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient")]
internal static class NoStoryScannerShop
{
    static bool Prefix(NetworkConnectionToClient sender) => StoryEquipment.Allow(sender);
}

internal static class StoryEquipment
{
    /// <summary>
    /// Returns whether checkout may proceed. During a run it instead sends the sender an
    /// out-of-service message and skips checkout.
    /// </summary>
    internal static bool Allow(NetworkConnectionToClient sender)
    {
        if (!Run.Active)
        {
            return true;
        }
        FacilityWire.To(sender, "This shop is out of service.");
        return false;
    }
}

[HarmonyPatch(typeof(ToolboxRefillMachine), nameof(ToolboxRefillMachine.ServerStartRefill))]
internal static class NoStoryRefills
{
    /// <summary>
    /// Skips the refill and reports false to the caller.
    /// </summary>
    static bool Prefix(ref bool __result)
    {
        if (!Run.Active)
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ShopDispenser), nameof(ShopDispenser.ServerDispense))]
internal static class NoStoryDispensing
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(ScannerRig), nameof(ScannerRig.ServerScan))]
internal static class NoStoryScanning
{
    static bool Prefix(ref bool __result)
    {
        if (!Run.Active)
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(GarageTerminal), nameof(GarageTerminal.ServerBeginHold))]
internal static class NoBayPurchase
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(GarageTerminal), nameof(GarageTerminal.ServerForceUnlock))]
internal static class NoStoryBayUnlock
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(GarageTerminal), "OnStartServer")]
internal static class NoStoryBayStartup
{
    /// <summary>
    /// During a run, garage terminals also skip server startup and save loading, so no stock bay
    /// logic runs by either path.
    /// </summary>
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(GarageTerminal), nameof(GarageTerminal.LoadSaveData))]
internal static class NoStoryBayRestore
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(CartTerminal), nameof(CartTerminal.ServerUpgrade))]
internal static class NoStoryCartUpgrade
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(CartTerminal), nameof(CartTerminal.ServerUnlocked))]
internal static class NoStoryCartSpawn
{
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(InteractionStation), nameof(InteractionStation.CanEnter))]
internal static class NoStoryEquipmentPrompt
{
    /// <summary>
    /// Stations that StoryRoomContents.IsInactive flags report they cannot be entered during a run.
    /// Other stations keep the stock answer.
    /// </summary>
    static void Postfix(InteractionStation __instance, ref bool __result)
    {
        if (Run.Active && StoryRoomContents.IsInactive(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(InteractionStation), "UserCode_CmdRequestEnter__UInt32__Double__NetworkConnectionToClient")]
internal static class NoStoryEquipmentUse
{
    /// <summary>
    /// The same stations also refuse the enter command on the server, so a request that arrives
    /// despite the prompt does nothing.
    /// </summary>
    static bool Prefix(InteractionStation __instance) => !Run.Active || !StoryRoomContents.IsInactive(__instance);
}

[HarmonyPatch(typeof(LabGateway), nameof(LabGateway.ServerOpen))]
internal static class KeepEndingGateClosed
{
    static bool Prefix(ref bool __result)
    {
        // The gateway does not open during a run, and the caller gets false.
        if (!Run.Active)
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ExitDoor), nameof(ExitDoor.ServerReceiveChicken))]
internal static class NoStoryEnding
{
    /// <summary>
    /// Both exit door entry points are skipped during a run.
    /// </summary>
    static bool Prefix() => !Run.Active;
}

[HarmonyPatch(typeof(ExitDoor), nameof(ExitDoor.ServerDebugRun))]
internal static class NoStoryDebugEnding
{
    static bool Prefix() => !Run.Active;
}
