using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace EndlessContainment.Tests;

public class StartTests : SessionTest
{
    [Fact]
    public void AwakeAppliesEveryPatchBindsConfigAndAddsTheMenu()
    {
        Assert.Contains("Endless Containment 1.3.24 loaded.", LogSince(0));
        Assert.Contains(Plugin.Id, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct());
        Plugin plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
        string config = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("SettingsKey = F7", config);
        Assert.NotNull(plugin.GetComponent<FacilityMenu>());
    }
}
