/*
 * Limits beetle swarm spawning to twelve live beetles during an active run. When the stock spawn
 * attempt still fails under that limit, the server places one beetle on a floor point found near
 * the swarm's egg mesh.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

// Floor spawns occur with free rooms and pair a swarm with its eggs; route discovered biology into the smarter mixed 12 cap.
[HarmonyPatch(typeof(BeetleSwarmEvent), nameof(BeetleSwarmEvent.TrySpawnOne))]
internal static class FloorSwarmSpawn
{
  static bool Prefix(ref bool __result)
  {
    // At twelve or more beetles, the original spawn is skipped and reported as failed. Harmony
    // still runs the postfix, but its own count check stops it.
    if (!Run.Active || Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length < 12) return true;
    __result = false; return false;
  }

  static void Postfix(ref bool __result, Beetle ___beetlePrefab, EggMeshGenerator ___egg)
  {
    // This runs only on the server, only after a failed attempt, and only while the count is below
    // twelve, so at most one extra beetle is added per call.
    if (!Run.Active || __result || ___beetlePrefab == null || !NetworkServer.active ||
        Object.FindObjectsByType<Beetle>(FindObjectsSortMode.None).Length >= 12 ||
        !DepositForager.FloorNear(___egg, out var p)) return;
    NetworkServer.Spawn(Object.Instantiate(___beetlePrefab, p, Quaternion.identity).gameObject);
    __result = true;
  }
}
