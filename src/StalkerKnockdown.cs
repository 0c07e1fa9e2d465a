/*
 * Knocks the local player down when a stalker trip names them, by calling Player's own ragdoll
 * handler directly. Two Harmony prefixes stop that ragdoll from emptying or stowing the player's
 * hands. keepingItems marks the knocked player, and starting is true only while the handler runs.
 * Emptying hands is refused only during that call, and stowing only while the player stays
 * ragdolled. The first of these calls after that clears the mark and lets the stock method run.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

// A brief local ragdoll reuses the stock receiving handler while held items stay in hand.
internal static class StalkerKnockdown
{
    /// <summary>
    /// Bound once to Player's ragdoll receive handler; it is called with a null connection.
    /// </summary>
    static readonly Action<Player, NetworkConnectionToClient, float, Vector3, Vector3> ragdoll = (Action<Player, NetworkConnectionToClient, float, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Action<Player, NetworkConnectionToClient, float, Vector3, Vector3>), Members.Method<Player>("UserCode_TargetRagdoll__NetworkConnectionToClient__Single__Vector3__Vector3"));
    const float Duration = 1.1f;
    static Player keepingItems;
    static bool starting;

    internal static void Receive(FacilityWire.StalkerTrip trip)
    {
        Player player = Player.Local;
        // Trips for other players, or for players not ready, asleep, already ragdolled, detached
        // or at a station, are ignored.
        if (!player || !player.isOwned || !player.IsInputReady || player.netId != trip.playerId || player.IsAsleep || player.IsRagdolled || player.IsDetached || player.CurrentStation)
        {
            return;
        }
        keepingItems = player;
        starting = true;
        try
        {
            ragdoll(player, null, Duration, trip.impulse, trip.contact);
        }
        finally
        {
            starting = false;
            // If the handler did not leave the player ragdolled, there is nothing to keep, so the
            // mark is dropped at once.
            if (!player.IsRagdolled)
            {
                keepingItems = null;
            }
        }
    }

    internal static void Clear()
    {
        keepingItems = null;
        starting = false;
    }

    internal static bool AllowEmptyHands(Player player)
    {
        if (keepingItems != player)
        {
            return true;
        }
        if (starting)
        {
            return false;
        }
        Clear();
        return true;
    }

    internal static bool AllowHandStow(Player player)
    {
        if (keepingItems != player)
        {
            return true;
        }
        if (player.IsRagdolled)
        {
            return false;
        }
        Clear();
        return true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.EmptyHandsForRagdoll))]
internal static class KeepStalkerRagdollItems
{
    static bool Prefix(Player __instance) => StalkerKnockdown.AllowEmptyHands(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.StowFromRagdollHands))]
internal static class KeepStalkerRagdollHands
{
    static bool Prefix(Player __instance) => StalkerKnockdown.AllowHandStow(__instance);
}
