// Stand-in for the game's IncrementalEggSwap (host program, not rebuilt): once the egg in play is
// finished (and healing is idle) the server carries it out and swaps in the next egg.
using System.Collections;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class IncrementalEggSwap : NetworkBehaviour
{
    public static bool ServerSwapping { get; private set; }
    public static bool ServerEggComing { get; private set; }

    [SerializeField] private EggTerrainSync _terrainSync;
    [SerializeField] private EggShellSync shellSync;
    [SerializeField] private float carrySeconds = 2f;
    [SerializeField] private float arriveSeconds = 2f;

    public int Swaps { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!NetworkServer.active || ServerSwapping) return;
        if (EggProgress.Instance != null && EggProgress.Instance.Finished) ServerCarryOutThenSwap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerCarryOutThenSwap()
    {
        ServerSwapping = true;
        if (shellSync != null) shellSync.BeginEggSwap();
        StartCoroutine(Swap());
    }

    private IEnumerator Swap()
    {
        yield return new WaitForSeconds(carrySeconds);
        ServerEggComing = true;
        bool applied = IncrementalEgg.ApplyForSwap();
        yield return new WaitForSeconds(arriveSeconds);
        ServerEggComing = false;
        ServerSwapping = false;
        if (shellSync != null) shellSync.EndEggSwap();
        if (applied) Swaps++;
    }

    private void OnDestroy()
    {
        ServerSwapping = false;
        ServerEggComing = false;
    }
}
