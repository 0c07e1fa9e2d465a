// Stand-in for the game's Dynamite (host program, not rebuilt): a stick that is lit, counts down
// and explodes, digging the egg terrain and breaking shell around it.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Dynamite : HeldItem
{
    [SerializeField] private float fuseSeconds = 3f;
    [SerializeField] private float blastRadius = 1.2f;
    [SerializeField] private float blastWeight = 1f;
    private bool _lit;
    private float _explodeAt;
    private ulong _credit;

    public bool Lit => _lit;
    public bool Exploded { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ignite(ulong credit)
    {
        if (_lit) return;
        _lit = true;
        _credit = credit;
        _explodeAt = Time.time + fuseSeconds;
    }

    private void Update()
    {
        if (_lit && !Exploded && isServer && Time.time >= _explodeAt) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        if (Exploded) return;
        Exploded = true;
        Vector3 at = transform.position;
        foreach (EggTerrainSync terrain in Object.FindObjectsByType<EggTerrainSync>(FindObjectsSortMode.None))
            terrain.RequestExplosionDig(at, blastWeight, blastRadius, _credit);
        foreach (EggShellSync shell in Object.FindObjectsByType<EggShellSync>(FindObjectsSortMode.None))
            StartCoroutine(ProcessShellSplits(shell, at, blastRadius));
    }

    // Breaks the shell chunks in reach one per frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ProcessShellSplits(EggShellSync shell, Vector3 centre, float radius)
    {
        if (shell == null) yield break;
        shell.ServerBlastBreak(centre, radius);
        yield return null;
    }
}
