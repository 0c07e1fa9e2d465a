/*
 * Shares host settings with remote crew who unlock them with a code. Session access keeps
 * overrides in static nullable fields and a per-event dictionary, which Clear drops. Permanent
 * access writes through to configuration. Handle rate-limits read and edit requests per
 * connection, Apply validates and routes each field, and Publish sends a fresh snapshot to every
 * unlocked viewer after a successful edit.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace EndlessContainment {
internal static class HostSessionSettings {
    internal enum Field { Agitation, Tremor, Sedation, Event, ToolAgitation }
    internal enum Access { None, Session, Permanent }
    internal const string Code = "hostsloth", PermanentCode = "hostslothtrue";

    /// <summary>
    /// Session-only on/off overrides per event type; Includes uses them on the server and otherwise
    /// returns the configured value.
    /// </summary>
    static readonly Dictionary<Type, bool> events = new Dictionary<Type, bool>();
    /// <summary>
    /// Each viewer's access level and the earliest time its next request is accepted.
    /// </summary>
    static readonly Dictionary<NetworkConnectionToClient, (Access access, double limitedUntil)>
        viewers = new Dictionary<NetworkConnectionToClient, (Access, double)>();
    /// <summary>
    /// Null means no session override, so the saved value applies.
    /// </summary>
    internal static int? Agitation, Sedation;
    internal static bool? Toss;
    internal static FacilityWire.HostSettings? Remote;

    internal static bool Includes(WorldEvent hazard, bool configured) =>
        NetworkServer.active && events.TryGetValue(hazard.GetType(), out bool enabled) ? enabled : configured;
    internal static void Clear() {
        Remote = null;
        Agitation = Sedation = null; Toss = null; events.Clear();
        viewers.Clear();
        ToolAgitationSettings.ClearSession();
    }
    internal static void Forget(NetworkConnectionToClient peer) => viewers.Remove(peer);
    /// <summary>
    /// Exact, case-sensitive comparison.
    /// </summary>
    internal static Access Unlock(string code) =>
        string.Equals(code, PermanentCode, StringComparison.Ordinal) ? Access.Permanent
        : string.Equals(code, Code, StringComparison.Ordinal) ? Access.Session : Access.None;
    /// <summary>
    /// Code is a prefix of PermanentCode, so one counter tracks both: reaching Code's length grants
    /// Session, typing on to the full length grants Permanent and resets the counter.
    /// </summary>
    internal static Access MatchShortcut(ref int matched, char typed) {
        matched = LabDebug.Match(PermanentCode, matched, typed);
        if (matched == Code.Length) return Access.Session;
        if (matched != PermanentCode.Length) return Access.None;
        matched = 0;
        return Access.Permanent;
    }
    static FacilityWire.HostSettings Snapshot() {
        FacilityWire.HostSettings snapshot = new FacilityWire.HostSettings {
            agitation = FacilityMenu.AgitationPercent, sedation = FacilityMenu.SedationPercent,
            toss = FacilityMenu.TossPlayers, toolMultipliers = ToolAgitationSettings.Snapshot() };
        IReadOnlyList<WorldEvent> registry = EventDirector.instance?.Events;
        // Bit i stands for registry index i, so only the first 32 events fit the uint masks.
        for (int i = 0; registry != null && i < registry.Count && i < 32; i++) {
            WorldEvent hazard = registry[i];
            if (!Hazards.EligibleType(hazard)) continue;
            snapshot.available |= 1u << i;
            if (AgitationPool.Includes(hazard)) snapshot.enabled |= 1u << i;
        }
        return snapshot;
    }
    internal static void Publish() {
        if (!Run.Active || !NetworkServer.active || viewers.Count == 0) return;
        FacilityWire.HostSettings snapshot = Snapshot();
        foreach (NetworkConnectionToClient conn in viewers.Keys)
            if (FacilityWire.IsCrew(conn)) conn.Send(snapshot);
    }
    /// <summary>
    /// Tremor and Event are 0/1 flags; no value may be negative.
    /// </summary>
    internal static bool ValidValue(Field field, int value) =>
        value >= 0 && (field == Field.Agitation && value <= Hazards.MaxAgitationPercent
            || field == Field.Sedation && value <= 100
            || field == Field.ToolAgitation && ToolAgitationSettings.IsValid(value)
            || (field == Field.Tremor || field == Field.Event) && value <= 1);
    internal static void Handle(NetworkConnectionToClient peer, FacilityWire.Request request) {
        // The host's own connection is excluded.
        if (!NetworkServer.active || !FacilityWire.IsCrew(peer) || peer == NetworkServer.localConnection) return;
        double now = Time.unscaledTime;
        bool hadAccess = viewers.TryGetValue(peer, out var existing);
        if (request.kind == FacilityWire.Action.ReadHostSettings) {
            Access access = Unlock(request.settingsCode);
            if (access == Access.None) return;
            // A first unlock or a change of access level is answered immediately; repeated reads
            // at the same level are limited to one per 0.08 s.
            bool escalating = !hadAccess || existing.access != access;
            if (!escalating && now < existing.limitedUntil) return;
            // Escalation sets the limit to now, so an edit right after unlocking is not throttled.
            viewers[peer] = (access, escalating ? now : now + 0.08);
            peer.Send(Snapshot());
        } else if (request.kind == FacilityWire.Action.EditHostSettings && hadAccess && now >= existing.limitedUntil) {
            viewers[peer] = (existing.access, now + 0.08);
            // The request reuses index as the field, revision as the value and subject as the
            // slot; on failure the requester is sent the unchanged values.
            if (Apply((Field)request.index, request.revision, request.subject, existing.access)) Publish(); else peer.Send(Snapshot());
        }
    }
    /// <summary>
    /// Permanent writes the config entry and drops any session override so that config applies; it
    /// fails when the event has no config entry.
    /// </summary>
    internal static bool SetEvent(WorldEvent hazard, bool enabled, bool permanent) {
        if (permanent) {
            var entry = AgitationPool.Setting(hazard);
            if (entry == null) return false;
            entry.Value = enabled;
            events.Remove(hazard.GetType());
        } else events[hazard.GetType()] = enabled;
        return true;
    }
    internal static bool Apply(Field field, int value, ulong slot, Access access) {
        if (!ValidValue(field, value) || (access != Access.Permanent && access != Access.Session)) return false;
        bool save = access == Access.Permanent;
        // Bounding the slot before the int cast keeps large ulongs out.
        if (field == Field.ToolAgitation) return slot < ToolAgitationSettings.MaxModels
            && ToolAgitationSettings.Apply((int)slot, value, save);
        if (field == Field.Event) {
            IReadOnlyList<WorldEvent> registry = EventDirector.instance?.Events;
            // The slot must also be under 32 to match the snapshot bitmasks.
            return registry != null && slot < 32 && slot < (uint)registry.Count
                && Hazards.EligibleType(registry[(int)slot]) && SetEvent(registry[(int)slot], value == 1, save);
        }
        // The value is saved first, so a failed save changes nothing; saved fields then clear
        // their session override.
        if (save && !FacilityMenu.SaveHostValue(field, value)) return false;
        switch (field) {
            case Field.Agitation: Agitation = save ? (int?)null : value; break;
            case Field.Tremor: Toss = save ? (bool?)null : value == 1; break;
            case Field.Sedation: Sedation = save ? (int?)null : value; break;
            default: return false;
        }
        return true;
    }
}
}
