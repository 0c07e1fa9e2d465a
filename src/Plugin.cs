/*
 * Entry point that applies every Harmony patch in the assembly, then installs the agitation
 * settings, tool agitation settings and facility menu, binding them to the plugin's config.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EndlessContainment;

[BepInPlugin(Id, "Endless Containment", Version)]
[BepInDependency("crack.textchat", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "crack.endlesscontainment";
    public const string Version = "1.3.24";

    internal static BepInEx.Logging.ManualLogSource Log;
    private Harmony patches;

    private void Awake()
    {
        Log = Logger;
        patches = new Harmony(Id);
        try
        {
            patches.PatchAll(typeof(Plugin).Assembly);
            AgitationPool.Install(Config);
            ToolAgitationSettings.Install(Config);
            FacilityMenu.Install(this);
            Logger.LogInfo($"Endless Containment {Version} loaded.");
        }
        catch
        {
            // If any install step throws, every patch already applied is removed before the
            // exception is rethrown, so the game is not left partly hooked.
            patches.UnpatchAll(Id);
            throw;
        }
    }
}
