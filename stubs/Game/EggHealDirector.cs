// Stand-in for the game's EggHealDirector (host program, not rebuilt): runs the terrain's heal pass
// (filling dug tunnels back in) and says whether one is under way.
using System.Collections;
using UnityEngine;

public class EggHealDirector : MonoBehaviour
{
    public static EggHealDirector instance;

    [SerializeField] private EggTerrain terrain;
    private int _running;

    public bool IsHealing => _running > 0;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ServerHeal(CarvePrimitive[] pockets)
    {
        if (terrain == null) terrain = FindFirstObjectByType<EggTerrain>();
        if (terrain != null) StartCoroutine(Run(pockets));
    }

    private IEnumerator Run(CarvePrimitive[] pockets)
    {
        _running++;
        try
        {
            yield return terrain.HealRoutine(pockets);
        }
        finally
        {
            _running--;
        }
    }
}
