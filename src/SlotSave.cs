/*
 * Ties the run layout to save slots, networking and world saves through Harmony patches. Choosing
 * a slot configures Run. Server and client start install the replaced serializers, and a remote
 * peer that has not sent a matching Ready is disconnected at OnServerReady. Mod fields ride on the
 * world save JSON: ParseWorld reads them into a weak table keyed by the save object, Collect fills
 * that entry, and the JsonUtility.ToJson postfix splices it into the game's output.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace EndlessContainment
{
    /// <summary>Fields appended to the world save document.</summary>
    [Serializable]
    public sealed class ContainmentSave
    {
        public int containmentSchema;
        public int containmentSeed;
        public int containmentFirstEgg;
        public float containmentPowerSeconds;
        public bool containmentOutageLanternsIssued;
        public RepairSupplySave containmentRepairSupply;
        public ConveyorJamSave containmentConveyorJam;
        public UnmanifestedParcelSave containmentParcel;
        public TendrilSegmentSave[] containmentTendrils;
        public BlackoutStalkerSave containmentStalker;
        public BackbeatSave containmentBackbeat;
        public SpecimenBreachSave containmentSpecimenBreach;
        /// <summary>
        /// Entries are keyed by object identity and are released with their save object, so the
        /// extra fields live exactly as long as that save data instance.
        /// </summary>
        internal static readonly ConditionalWeakTable<IncrementalWorldSaveData, ContainmentSave> Snapshots
            = new ConditionalWeakTable<IncrementalWorldSaveData, ContainmentSave>();
    }

    /// <summary>
    /// JsonUtility fills only the fields whose names appear, so reading slot JSON into this class
    /// picks up the run fields and terrain grid and ignores the rest of the save.
    /// </summary>
    [Serializable]
    internal sealed class LayoutHeader
    {
        public int containmentSchema;
        public int containmentSeed;
        public int containmentFirstEgg;
        public SavedEggHeader egg;
    }

    [Serializable]
    internal sealed class SavedEggHeader
    {
        public SavedTerrainHeader terrain;
    }

    [Serializable]
    internal sealed class SavedTerrainHeader
    {
        public int formatVersion;
        public SavedTerrainGrid snapshot;
    }

    [Serializable]
    internal sealed class SavedTerrainGrid
    {
        public Vector3Int numChunks;
        public int pointsPerChunk;
        internal bool IsValid
        {
            get
            {
                // The product is computed in double so that it cannot overflow, and the total
                // point count must fit in an int. For example, 4x4x4 chunks at 32 points give
                // 2,097,152, which is valid, while 100x100x100 chunks at 64 points exceed
                // int.MaxValue.
                return pointsPerChunk >= 2
                    && numChunks.x > 0
                    && numChunks.y > 0
                    && numChunks.z > 0
                    && (double)numChunks.x * numChunks.y * numChunks.z
                        * pointsPerChunk * pointsPerChunk * pointsPerChunk
                        <= int.MaxValue;
            }
        }
    }

    /// <summary>Selects the run layout stored in the chosen save slot.</summary>
    [HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.ResolveForHost))]
    internal static class SlotPatch
    {
        private static void Postfix(int slot, bool newGame)
        {
            Run.Select(slot, newGame);
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStartServer))]
    internal static class ServerStart
    {
        private static void Postfix()
        {
            // This call reaches SlotPatch, which configures Run. A slot that does not exist yet is
            // treated as a new game.
            if (GameMode.IsIncremental && !Run.Configured)
            {
                // Make a seed visible even if launched outside the new-run page.
                IncrementalEgg.ResolveForHost(SaveSlots.SelectedSlot, !SaveSlots.SlotExists(SaveSlots.SelectedSlot), 0);
            }
            // Installs the replaced serializers and the Ready serializer before the handler is
            // registered.
            Protocol.Install();
            Mirror.NetworkServer.RegisterHandler<Protocol.Ready>(
                (conn, message) =>
                {
                    // Only Protocol.PeerVersion marks the connection verified. Other versions are
                    // ignored, so that peer is disconnected at OnServerReady. The trailing true is
                    // Mirror's requireAuthentication flag.
                    if (message.version == Protocol.PeerVersion)
                    {
                        Protocol.Verified.Add(conn);
                    }
                }, true);
            FacilityWire.RegisterServer();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStartClient))]
    internal static class ClientStart
    {
        private static void Postfix()
        {
            Protocol.Install();
            FacilityWire.RegisterClient();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnClientConnect))]
    internal static class ClientHello
    {
        private static void Prefix()
        {
            // Runs before the base connect handling, so Ready reaches the server before the client
            // readies. A host skips it because its local connection is exempt.
            if (Run.Active && !Mirror.NetworkServer.active)
            {
                Mirror.NetworkClient.Send(new Protocol.Ready { version = Protocol.PeerVersion });
            }
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnServerReady))]
    internal static class CheckRecipeVersion
    {
        private static bool Prefix(Mirror.NetworkConnectionToClient conn)
        {
            // The host's local connection and verified peers proceed, as does every connection
            // while no run is active.
            if (!Run.Active || ReferenceEquals(conn, Mirror.NetworkServer.localConnection)
                || Protocol.Verified.Contains(conn))
            {
                return true;
            }
            Plugin.Log.LogWarning("A crew member needs the same Endless Containment mod to load this egg.");
            // Skipping the original leaves the connection never marked ready.
            conn.Disconnect();
            return false;
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnServerDisconnect))]
    internal static class ForgetPeer
    {
        private static void Postfix(Mirror.NetworkConnectionToClient conn)
        {
            // Drops the connection's verification and host settings, so nothing outlives the
            // connection.
            Protocol.Verified.Remove(conn);
            HostSessionSettings.Forget(conn);
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStopClient))]
    internal static class SessionEndClient
    {
        private static void Postfix()
        {
            // A host's own client stopping leaves the run intact; OnStopServer clears it instead.
            if (!Mirror.NetworkServer.active)
            {
                Run.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnStopServer))]
    internal static class SessionEndServer
    {
        private static void Postfix()
        {
            Run.Clear();
        }
    }

    [HarmonyPatch(typeof(SaveManager), "ParseWorld")]
    internal static class ReadLayout
    {
        private static void Postfix(string json, WorldSaveData __result)
        {
            if (__result is IncrementalWorldSaveData data)
            {
                // Reads the same world JSON again as ContainmentSave. A save without mod fields
                // still yields an object, with containmentSchema 0 and null sections.
                ContainmentSave save = JsonUtility.FromJson<ContainmentSave>(json);
                if (save != null)
                {
                    ContainmentSave.Snapshots.Add(data, save);
                }
            }
        }
    }

    [HarmonyPatch(typeof(IncrementalSave), "Collect")]
    internal static class SaveLayout
    {
        private static void Postfix(IncrementalWorldSaveData data)
        {
            if (!Run.Active)
            {
                return;
            }
            // Reuses the entry parsed at load when there is one, or creates one for a fresh save
            // object.
            ContainmentSave save = ContainmentSave.Snapshots.GetOrCreateValue(data);
            save.containmentSchema = Run.Schema;
            save.containmentSeed = Run.Seed;
            save.containmentFirstEgg = Run.FirstEgg;
            save.containmentPowerSeconds = Hazards.Remaining;
            // The lantern flag and the stalker state are stored only while outage time remains.
            // Otherwise they are saved as false and null.
            save.containmentOutageLanternsIssued =
                save.containmentPowerSeconds > 0f && EmergencyLanterns.Issued;
            save.containmentRepairSupply = PipeRepairs.Save();
            save.containmentConveyorJam = Facility.Instance?.Jam?.Save();
            save.containmentParcel = Facility.Instance?.Parcel?.Save();
            save.containmentTendrils = Facility.Instance?.Tendrils?.Save();
            save.containmentStalker = save.containmentPowerSeconds > 0f
                ? Facility.Instance?.Stalker?.Save()
                : null;
            save.containmentBackbeat = Facility.Instance?.Backbeat?.Save();
            save.containmentSpecimenBreach = Facility.Instance?.Specimens?.Save();
        }
    }

    /// <summary>
    /// Every ToJson(object, bool) call is intercepted. The inner ToJson of a ContainmentSave does
    /// not recurse, because that object is not IncrementalWorldSaveData.
    /// </summary>
    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.ToJson), new Type[] { typeof(object), typeof(bool) })]
    internal static class WriteLayout
    {
        private static void Postfix(object obj, bool prettyPrint, ref string __result)
        {
            if (obj is IncrementalWorldSaveData data &&
                ContainmentSave.Snapshots.TryGetValue(data, out ContainmentSave save))
            {
                __result = SaveJson.AppendFields(
                    __result, JsonUtility.ToJson(save, prettyPrint));
            }
        }
    }
}
