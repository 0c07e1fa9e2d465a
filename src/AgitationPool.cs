/*
 * Keeps one on/off host setting per hazard type and answers whether a given hazard may be picked
 * at random. Install must run before Setting can create entries; until then Setting returns null
 * and Includes treats the setting as on.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace EndlessContainment
{
    // Per-event host settings that decide which hazards may be picked at random.
    internal static class AgitationPool
    {
        static readonly Dictionary<Type, ConfigEntry<bool>> settings = new();
        static ConfigFile config;

        internal static void Install(ConfigFile file)
        {
            config = file;
            // Clearing forgets entries bound to an earlier file, so each type is bound again
            // against the new one.
            settings.Clear();
        }

        internal static bool Includes(WorldEvent hazard) =>
            hazard != null && Hazards.EligibleType(hazard)
            && HostSessionSettings.Includes(hazard, Setting(hazard)?.Value ?? true);

        internal static ConfigEntry<bool> Setting(WorldEvent hazard)
        {
            if (config == null) return null;
            var type = hazard.GetType();
            if (!settings.TryGetValue(type, out var entry))
            {
                // Keyed by the type's full name with a default of true, so all instances of one
                // type share a single entry.
                entry = config.Bind("Agitation Events", type.FullName, true,
                    $"Include {LabDebug.Name(hazard)} in random agitation events when hosting.");
                settings.Add(type, entry);
            }
            return entry;
        }
    }
}
