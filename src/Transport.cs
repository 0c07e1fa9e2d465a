/*
 * Holds the configured run (seed, first generated egg and an optional saved terrain grid) and
 * carries it to clients by wrapping Mirror's serializers for the game's mode message. The host
 * sets Run from the slot header through Select and SelectLayout. Clients set it in ReadHeader from
 * bytes that WriteHeader appends after the base fields, so the two must stay in the same order and
 * length. Protocol.Install swaps in those serializers and defines the Ready message that the
 * version handshake uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using Text = UnityEngine.UI.Text;

namespace EndlessContainment
{
    internal static class Run
    {
        /// <summary>
        /// Written as containmentSchema. A value of 0 means the save carries no mod fields.
        /// </summary>
        internal const int Schema = 1;
        /// <summary>
        /// WriteHeader writes this value before the run fields, and ReadHeader checks it.
        /// </summary>
        private const uint Magic = 0x31434E45;
        /// <summary>
        /// The saved grid applies only to the egg numbered savedEgg. TerrainGrid returns null for
        /// any other egg.
        /// </summary>
        private static int savedEgg;
        private static SavedTerrainGrid savedGrid;

        internal static int Seed { get; private set; }

        internal static int FirstEgg { get; private set; }

        internal static bool Configured { get; private set; }

        internal static bool Active
        {
            // Both conditions are required: clearing Configured or leaving the incremental mode
            // deactivates every run-dependent patch.
            get { return Configured && GameMode.IsIncremental; }
        }

        internal static bool Current
        {
            get { return Generated(IncrementalEgg.Number); }
        }

        internal static bool Generated(int number)
        {
            // Eggs from FirstEgg onward are generated. For example, with FirstEgg 4, egg 4 is
            // generated and egg 3 is not.
            return Active && number >= FirstEgg;
        }

        private static SavedTerrainGrid TerrainGrid(int number)
        {
            if (!Configured || number != savedEgg)
            {
                return null;
            }
            return savedGrid;
        }

        internal static Vector3Int RecipeGrid(int number, int points, Vector3Int proposed)
        {
            // The saved chunk counts apply only when the egg matches and the points per chunk
            // agree. For example, a saved 32 with a caller's 32 returns the saved counts, while a
            // caller's 16 gets its proposal back.
            SavedTerrainGrid grid = TerrainGrid(number);
            if (grid == null || grid.pointsPerChunk != points)
            {
                return proposed;
            }
            return grid.numChunks;
        }

        internal static void Set(int seed, int first)
        {
            Seed = seed;
            FirstEgg = first;
            // The grid is dropped here, so callers that keep one assign it after calling Set.
            savedGrid = null;
            Configured = true;
        }

        internal static void Clear()
        {
            // Seed and FirstEgg keep their values, but Active turns false. TerrainGrid also checks
            // Configured, so a stale savedEgg is never used.
            Configured = false;
            savedGrid = null;
            Eggs.Clear();
            Hazards.Clear();
            HostSessionSettings.Clear();
            StalkerKnockdown.Clear();
            FacilityMenu.Close();
            Protocol.Verified.Clear();
        }

        internal static void Select(int slot, bool newGame)
        {
            // Clears first, so no state from a previous run survives into another slot or mode.
            Clear();
            if (!GameMode.IsIncremental)
            {
                return;
            }
            LayoutHeader header = null;
            // For a new game the header stays null, so a fresh seed with first egg 0 is chosen.
            if (!newGame)
            {
                SaveSlots.ContinueRead read = SaveSlots.ReadForContinue(slot);
                if (read.ok)
                {
                    header = JsonUtility.FromJson<LayoutHeader>(read.json);
                }
            }
            SelectLayout(header, IncrementalEgg.Number, newGame);
        }

        internal static void SelectLayout(LayoutHeader header, int egg, bool newGame)
        {
            if (header != null && header.containmentSchema == Schema)
            {
                Set(header.containmentSeed, header.containmentFirstEgg);
            }
            else
            {
                // Schema 0 means the save has no mod fields. Any other unknown schema refuses to
                // load.
                if (header != null && header.containmentSchema != 0)
                {
                    throw new InvalidDataException("This save needs a different Endless Containment version.");
                }
                // The seed comes from the first four bytes of a random GUID. Continuing a save
                // without mod fields begins generation at the next egg: egg 7 gives a first egg of
                // 8. checked throws if egg is int.MaxValue.
                Set(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0), newGame ? 0 : checked(egg + 1));
            }
            SavedTerrainHeader terrain = header?.egg?.terrain;
            // The saved grid is adopted only for continued saves with terrain format 1 or lower
            // and a valid snapshot.
            if (!newGame && terrain != null && terrain.formatVersion <= 1
                && (terrain.snapshot?.IsValid ?? false))
            {
                savedEgg = egg;
                savedGrid = terrain.snapshot;
            }
        }

        internal static void WriteHeader(NetworkWriter writer, VersionAuthenticator.ModeMessage value)
        {
            // Base fields come first. Run data follows only for a configured incremental mode: 16
            // bytes (marker, version 1, seed, first egg), plus 16 more when a grid exists for the
            // announced egg, for a total of 32.
            Protocol.BaseWrite(writer, value);
            if (value.mode != GameModeKind.Incremental || !Configured)
            {
                return;
            }
            writer.WriteUInt(Magic);
            writer.WriteInt(1);
            writer.WriteInt(Seed);
            writer.WriteInt(FirstEgg);
            SavedTerrainGrid grid = TerrainGrid(value.eggNumber);
            if (grid != null)
            {
                writer.WriteInt(grid.numChunks.x);
                writer.WriteInt(grid.numChunks.y);
                writer.WriteInt(grid.numChunks.z);
                writer.WriteInt(grid.pointsPerChunk);
            }
        }

        internal static VersionAuthenticator.ModeMessage ReadHeader(NetworkReader reader)
        {
            VersionAuthenticator.ModeMessage mode = Protocol.BaseRead(reader);
            // With no trailing bytes or a non-incremental mode, a pure client drops its run. The
            // host keeps its own run.
            if (mode.mode != GameModeKind.Incremental || reader.Remaining == 0)
            {
                if (!NetworkServer.active)
                {
                    Configured = false;
                }
                return mode;
            }
            int remaining = reader.Remaining;
            // The remaining byte count alone decides whether a grid follows. Short-circuiting
            // throws on a bad length before any read.
            if ((remaining != 16 && remaining != 32)
                || reader.ReadUInt() != Magic || reader.ReadInt() != 1)
            {
                throw new InvalidDataException("Incompatible Endless Containment recipe protocol.");
            }
            int seed = reader.ReadInt();
            int first = reader.ReadInt();
            if (first < 0)
            {
                throw new InvalidDataException("Invalid first procedural egg.");
            }
            SavedTerrainGrid grid = null;
            if (remaining == 32)
            {
                grid = new SavedTerrainGrid
                {
                    numChunks = new Vector3Int(reader.ReadInt(), reader.ReadInt(), reader.ReadInt()),
                    pointsPerChunk = reader.ReadInt()
                };
                if (!grid.IsValid)
                {
                    throw new InvalidDataException("Invalid saved terrain grid.");
                }
            }
            // Set clears the grid, so the received grid is assigned only after it.
            Set(seed, first);
            savedEgg = mode.eggNumber;
            savedGrid = grid;
            return mode;
        }
    }

    internal static class Protocol
    {
        internal const int PeerVersion = 25;
        /// <summary>
        /// These hold the serializers that were registered before replacement. WriteHeader and
        /// ReadHeader call them first.
        /// </summary>
        internal static Action<NetworkWriter, VersionAuthenticator.ModeMessage> BaseWrite;
        internal static Func<NetworkReader, VersionAuthenticator.ModeMessage> BaseRead;
        internal struct Ready : NetworkMessage
        {
            public int version;
        }
        internal static readonly HashSet<NetworkConnectionToClient> Verified
            = new HashSet<NetworkConnectionToClient>();

        internal static void Install()
        {
            // Comparing delegates makes Install repeatable. Without the check, a second call would
            // store Run.WriteHeader as BaseWrite and make it call itself.
            if (Writer<VersionAuthenticator.ModeMessage>.write
                != (Action<NetworkWriter, VersionAuthenticator.ModeMessage>)Run.WriteHeader)
            {
                BaseWrite = Writer<VersionAuthenticator.ModeMessage>.write
                    ?? throw new InvalidOperationException("Missing game-mode writer.");
                Writer<VersionAuthenticator.ModeMessage>.write = Run.WriteHeader;
            }
            if (Reader<VersionAuthenticator.ModeMessage>.read
                != (Func<NetworkReader, VersionAuthenticator.ModeMessage>)Run.ReadHeader)
            {
                BaseRead = Reader<VersionAuthenticator.ModeMessage>.read
                    ?? throw new InvalidOperationException("Missing game-mode reader.");
                Reader<VersionAuthenticator.ModeMessage>.read = Run.ReadHeader;
            }
            // Ready travels as a single int.
            Writer<Ready>.write = (w, m) => w.WriteInt(m.version);
            Reader<Ready>.read = r => new Ready { version = r.ReadInt() };
            FacilityWire.Install();
        }
    }
}
