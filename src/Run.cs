/*
 * Holds the procedural run settings, the seed and the first generated egg, and decides which eggs
 * are generated. Select fills them when a host picks a slot, either from the save header or with a
 * fresh random seed. WriteHeader and ReadHeader carry them to clients inside the game-mode
 * message. Clear resets them together with egg, hazard and verified-peer state.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

internal static class Run {
    internal const int Schema = 1;
    const uint Magic = 0x31434E45;
    internal static int Seed { get; private set; }
    internal static int FirstEgg { get; private set; }
    internal static bool Configured { get; private set; }
    internal static bool Active => Configured && GameMode.IsIncremental;
    /// <summary>
    /// Eggs below FirstEgg keep the game's own content: with FirstEgg 5, egg 4 is not generated and
    /// egg 5 is.
    /// </summary>
    internal static bool Generated(int number) => Active && number >= FirstEgg;
    internal static bool Current => Generated(IncrementalEgg.Number);

    internal static void Set(int seed, int first) {
        Seed = seed; FirstEgg = first; Configured = true;
    }

    internal static void Clear() {
        Configured = false;
        Eggs.Clear();
        Hazards.Clear();
        Protocol.Verified.Clear();
    }

    internal static void Select(int slot, bool newGame) {
        Clear();
        if (!GameMode.IsIncremental) return;
        if (!newGame) {
            var loaded = SaveSlots.ReadForContinue(slot);
            if (loaded.ok) {
                var header = JsonUtility.FromJson<LayoutHeader>(loaded.json);
                // A schema 1 header restores the stored run, while no header or a schema 0 header
                // falls through to a new seed.
                if (header != null && header.containmentSchema == Schema) {
                    Set(header.containmentSeed, header.containmentFirstEgg);
                    return;
                }
                // Any other nonzero schema throws instead of overwriting the save with a new seed.
                if (header != null && header.containmentSchema != 0)
                    throw new InvalidDataException("This save needs a different Endless Containment version.");
            }
        }
        // New games generate from egg 0, and a continued save without a header starts after the
        // current egg, so eggs already reached keep their layout; checked throws if Number is
        // int.MaxValue.
        Set(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0),
            newGame ? 0 : checked(IncrementalEgg.Number + 1));
    }

    internal static void WriteHeader(NetworkWriter writer, VersionAuthenticator.ModeMessage value) {
        Protocol.BaseWrite(writer, value);
        // The header is appended only in incremental mode with a configured run, and ReadHeader
        // detects its absence because no bytes remain.
        if (value.mode != GameModeKind.Incremental || !Configured) return;
        writer.WriteUInt(Magic);
        writer.WriteInt(Schema);
        writer.WriteInt(Seed);
        writer.WriteInt(FirstEgg);
    }

    internal static VersionAuthenticator.ModeMessage ReadHeader(NetworkReader reader) {
        var value = Protocol.BaseRead(reader);
        // With no trailing bytes the host sent no run, so a client drops any stale setting while a
        // host keeps its own.
        if (value.mode != GameModeKind.Incremental || reader.Remaining == 0) {
            if (!NetworkServer.active) Configured = false;
            return value;
        }
        // The 16 bytes cover magic, schema, seed and first egg at four bytes each.
        if (reader.Remaining < 16 || reader.ReadUInt() != Magic || reader.ReadInt() != Schema)
            throw new InvalidDataException("Incompatible Endless Containment recipe protocol.");
        int seed = reader.ReadInt();
        int first = reader.ReadInt();
        if (first < 0) throw new InvalidDataException("Invalid first procedural egg.");
        Set(seed, first);
        return value;
    }
}
