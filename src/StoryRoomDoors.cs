/*
 * While a run is active, doors toggle only into rooms that Facility.CanEnterRoom accepts. Doors
 * that Facility.Opens marks can be opened but not closed. Workbot garage and storage doors cannot
 * be opened.
 */
using HarmonyLib;

namespace EndlessContainment;

[HarmonyPatch(typeof(Door), nameof(Door.ServerToggle))]
internal static class KeepWorkRoomsOpen
{
    static bool Prefix(Door __instance) => !Run.Active || (Facility.CanEnterRoom(__instance) && (!Facility.Opens(__instance) || !__instance.IsOpen));
}

[HarmonyPatch(typeof(GarageDoor), nameof(GarageDoor.ServerOpen))]
internal static class KeepWorkbotGarageClosed
{
    static bool Prefix(GarageDoor __instance) => !Run.Active || !RoomScene.IsWorkbotDoor(__instance);
}

[HarmonyPatch(typeof(SwingDoor), nameof(SwingDoor.ServerOpen))]
internal static class KeepWorkbotStorageClosed
{
    static bool Prefix(SwingDoor __instance) => !Run.Active || !RoomScene.IsWorkbotDoor(__instance);
}
