/*
 * BepInEx entry point that keeps the logger for the other classes and applies every Harmony patch
 * in this assembly under the plugin Id.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EndlessContainment;

[BepInPlugin(Id, "Endless Containment", "1.0.2")]
public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "crack.endlesscontainment";
    public const string Version = "1.0.2";
    /// <summary>
    /// Set in Awake, and other classes log through it, so they rely on Awake having run first.
    /// </summary>
    internal static ManualLogSource Log;
    Harmony patches;

    void Awake() {
        Log = Logger;
        patches = new Harmony(Id);
        try {
            // If any patch throws, the catch removes every patch under this Id before rethrowing.
            patches.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Endless Containment 1.0.2 loaded.");
        } catch {
            // A partially applied rewrite must never outlive its exception.
            patches.UnpatchSelf();
            throw;
        }
    }
}
