/*
 * Checks plugin startup: the load message in the log, that each type carrying a HarmonyPatch
 * attribute in the plugin's assembly has a patch applied under the plugin's id, that the config
 * file holds the agitation sections and the F7 key, and that the menu component sits on the
 * plugin.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EndlessContainment.Tests;

public class StartTests : SessionTest
{
    [Fact]
    public void AwakeAppliesEveryPatchBindsConfigAndAddsTheMenu()
    {
        Assert.Contains("Endless Containment 1.3.24 loaded.", LogSince(0));
        // Collects the declaring types of every prefix, postfix, transpiler and finalizer owned by
        // the plugin's Harmony id.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.Id).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var declared = typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
        Assert.True(declared.Length > 200);
        Assert.All(declared, type => Assert.Contains(type, applied));

        Plugin plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
        AgitationPool.Setting(new GameObject("Cut").AddComponent<PowerCutEvent>());
        ToolAgitationSettings.Current("pickaxe2");
        string config = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("[Agitation Events]", config);
        Assert.Contains("[Tool Agitation]", config);
        Assert.Contains("SettingsKey = F7", config);
        Assert.NotNull(plugin.GetComponent<FacilityMenu>());
    }
}
