/*
 * Holds an agitation multiplier per tool tier key as an integer, where One means 1.0 and Max means
 * 2.0. The host's values live in BepInEx entries bound lazily under "Tool Agitation", while values
 * applied off-host sit in a session override table that wins over config. Current resolves an
 * override first, then config, then One. Snapshot gives one value per tier slot, with -1 for tiers
 * that cannot be adjusted. Reference scoop volume and shell area are recomputed from the starter
 * shovel and pickaxe whenever the tool list instance changes. Until Install runs, Setting returns
 * null and every key reads as One.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EndlessContainment;

/// <summary>Per-tool agitation multipliers, stored as integers scaled by 100,000 so five decimal places stay exact.</summary>
internal static class ToolAgitationSettings
{
    internal const int One = 100000;
    internal const int Max = 200000;
    internal const int MaxModels = 512;

    private const string StarterPickaxe = "pickaxe1";
    private const string StarterShovel = "shovel1";

    private static readonly Dictionary<string, ConfigEntry<string>> settings = new Dictionary<string, ConfigEntry<string>>();
    private static readonly Dictionary<string, int> overrides = new Dictionary<string, int>();

    private static ConfigFile config;

    internal static ToolTierList.Tier[] Tiers
    {
        get
        {
            IncrementalTools tools = IncrementalTools.Instance;
            return tools != null ? tools.List?.tiers : null;
        }
    }

    internal static void Install(ConfigFile file)
    {
        config = file;
        // Drops cached entries so later keys bind against the new file.
        settings.Clear();
    }

    internal static void ClearSession() => overrides.Clear();
    internal static bool IsStarter(string key) => key == StarterPickaxe || key == StarterShovel;

    internal static bool IsAdjustable(ToolTierList.Tier tier)
    {
        // Starter tools, hidden tiers, tiers without a key or prefab, and prefabs of any unlisted
        // type are never adjustable.
        if (tier == null || tier.hidden || string.IsNullOrEmpty(tier.key) || IsStarter(tier.key)
            || tier.prefab == null) return false;
        return tier.prefab is Pickaxe || tier.prefab is Shovel || tier.prefab is Maddock
            || tier.prefab is PowerTool || tier.prefab is Thumper
            || tier.prefab is MiningRig || tier.prefab is Dynamite;
    }

    internal static bool IsValid(int value) => value >= 0 && value <= Max;

    internal static string Format(int value)
    {
        // 150000 formats as "1.5" and 12345 as "0.12345". Decimal division keeps every digit
        // exact.
        decimal scaled = (decimal)value / One;
        return scaled.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    internal static bool TryParse(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A comma is read as the decimal point, so "0,5" gives 50000. More than five decimals is
        // rejected rather than rounded, so Format and TryParse round-trip exactly.
        text = text.Trim().Replace(',', '.');
        int dot = text.IndexOf('.');
        if (dot >= 0 && text.Length - dot - 1 > 5) return false;
        // Only digits and a decimal point are allowed, so signs and exponents fail, and anything
        // above 2 is refused.
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out decimal parsed)
            || parsed < 0 || parsed > 2) return false;
        value = (int)(parsed * One);
        return true;
    }

    private static ConfigEntry<string> Setting(string key)
    {
        if (config == null) return null;
        if (!settings.TryGetValue(key, out ConfigEntry<string> entry))
        {
            // Binds on first use of each key with a default of "1".
            entry = config.Bind("Tool Agitation", key, "1",
                "Multiplier for measured agitation from this tool. Enter 0 to 2 with up to five decimal places.");
            settings.Add(key, entry);
        }
        return entry;
    }

    internal static int Current(string key)
    {
        if (string.IsNullOrEmpty(key)) return One;
        if (overrides.TryGetValue(key, out int value)) return value;
        // Unreadable or out-of-range config text falls back to One.
        return TryParse(Setting(key)?.Value, out value) ? value : One;
    }

    internal static bool Apply(int slot, int value, bool host)
    {
        ToolTierList.Tier[] tiers = Tiers;
        if (!IsValid(value) || tiers == null || slot < 0 || slot >= tiers.Length
            || !IsAdjustable(tiers[slot])) return false;
        string key = tiers[slot].key;
        // The host writes the value to config and drops any override. Other callers only override
        // for the session until ClearSession.
        if (host)
        {
            ConfigEntry<string> entry = Setting(key);
            if (entry == null) return false;
            entry.Value = Format(value);
            overrides.Remove(key);
        }
        else overrides[key] = value;
        return true;
    }

    internal static int[] Snapshot()
    {
        ToolTierList.Tier[] tiers = Tiers;
        if (tiers == null) return Array.Empty<int>();
        // Reports at most MaxModels slots even if the list is longer.
        int[] values = new int[Math.Min(tiers.Length, MaxModels)];
        for (int i = 0; i < values.Length; i++)
            values[i] = IsAdjustable(tiers[i]) ? Current(tiers[i].key) : -1;
        return values;
    }

    /// <summary>
    /// Half-sphere volume 2/3·π·r³ scaled by strength clamped to 0..1, never below 1e-6. Radius 0.3
    /// with strength 0.7 gives about 0.0396.
    /// </summary>
    internal static float ReferenceScoop(float radius, float strength)
        => Math.Max(1e-6f, 2f * Mathf.PI / 3f * radius * radius * radius * Mathf.Clamp01(strength));

    private static float scoopVolume = ReferenceScoop(0.3f, 0.7f);
    private static float shellArea = 1f;
    private static ToolTierList catalog;

    internal static float ScoopVolume { get { RefreshReferences(); return scoopVolume; } }
    internal static float ShellArea { get { RefreshReferences(); return shellArea; } }

    private static void RefreshReferences()
    {
        IncrementalTools tools = IncrementalTools.Instance;
        ToolTierList list = tools != null ? tools.List : null;
        // Recomputes only when a different list instance appears. Defaults are restored first, so
        // a list without the starter tools keeps them.
        if (ReferenceEquals(list, catalog)) return; catalog = list;
        scoopVolume = ReferenceScoop(0.3f, 0.7f);
        shellArea = 1f;
        if (list == null) return;
        foreach (ToolTierList.Tier tier in list.tiers)
        {
            if (tier?.key == StarterShovel && tier.prefab is Shovel shovel)
                scoopVolume = ReferenceScoop(shovel.DigRadius, shovel.DigStrength * tier.power);
            if (tier?.key == StarterPickaxe && tier.prefab is Pickaxe pick)
                shellArea = Mathf.Max(1e-6f, pick.HitThreshold * tier.power);
        }
    }
}
