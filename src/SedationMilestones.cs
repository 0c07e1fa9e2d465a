/*
 * Gates the server's creature warning raise behind a percentage roll per solve step while a run is
 * active. A passing roll is remembered by director and step, so later calls for that step proceed
 * until one succeeds. After that success, or after a failed roll, the step is skipped by restoring
 * the cycle to step + 1. Any cycle restore clears the remembered roll.
 */
using HarmonyLib;
using UnityEngine;

namespace EndlessContainment
{
    [HarmonyPatch(typeof(CreatureWarningDirector), nameof(CreatureWarningDirector.ServerRaise))]
    internal static class SedationMilestones
    {
        private static CreatureWarningDirector rolledDirector;
        private static int rolledStep = -1;
        private static bool spawned;

        internal static bool Passes(int chance, int roll)
        {
            // A roll passes when it lies in [0, min(chance, 100)). For example, chance 30 passes a
            // roll of 29 but not 30, and a chance of 0 or less never passes.
            return roll >= 0 && roll < chance && roll < 100;
        }

        internal static void Clear()
        {
            rolledDirector = null;
            rolledStep = -1;
            spawned = false;
        }

        private static bool Prefix(CreatureWarningDirector __instance)
        {
            if (!Run.Active || !Mirror.NetworkServer.active)
            {
                return true;
            }
            // During loads, egg swaps, or with no unfinished egg progress, the raise is suppressed
            // without advancing the cycle.
            if (SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping
                || IncrementalEggSwap.ServerEggComing || EggProgress.Instance == null
                || EggProgress.Instance.Finished)
            {
                return false;
            }
            int step = __instance.SolvesThisCycle;
            // For the step already rolled, the raise is allowed again until the postfix records a
            // success. Once it has spawned, control falls through to advance the step.
            if (ReferenceEquals(rolledDirector, __instance) && rolledStep == step)
            {
                if (!spawned)
                {
                    return true;
                }
            }
            else if (Passes(FacilityMenu.SedationPercent, UnityEngine.Random.Range(0, 100)))
            {
                rolledDirector = __instance;
                rolledStep = step;
                spawned = false;
                return true;
            }
            // The ResetSedationRoll postfix on this call clears the remembered roll.
            __instance.ServerRestoreCycle(step + 1);
            return false;
        }

        private static void Postfix(CreatureWarningDirector __instance, bool __result)
        {
            if (Run.Active && __result && ReferenceEquals(rolledDirector, __instance))
            {
                spawned = true;
            }
        }
    }

    [HarmonyPatch(typeof(CreatureWarningDirector), nameof(CreatureWarningDirector.ServerRestoreCycle))]
    internal static class ResetSedationRoll
    {
        private static void Postfix()
        {
            if (Run.Active)
            {
                SedationMilestones.Clear();
            }
        }
    }
}
