/*
 * After the game resolves a host slot, Run.Select loads that slot's run settings or rolls new
 * ones.
 */
using HarmonyLib;

namespace EndlessContainment;

[HarmonyPatch(typeof(IncrementalEgg), nameof(IncrementalEgg.ResolveForHost))]
internal static class SlotPatch {
    static void Postfix(int slot, bool newGame) => Run.Select(slot, newGame);
}
