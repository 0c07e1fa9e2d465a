// Stand-in for the game's ToolStrike (host program, not rebuilt): resolves a hand tool's swing
// against what it hit, sending a hit to the egg's shell, or a dig to diggable terrain and playing the
// terrain layer's hit effect.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ToolStrike
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SwingOutcome PickWork(RaycastHit hit, TerrainType[] breakable, float strength, float radius)
    {
        EggShellSync shell = hit.collider != null ? hit.collider.GetComponentInParent<EggShellSync>() : null;
        if (shell != null)
        {
            shell.CmdHitShell(hit.point);
            return SwingOutcome.Work;
        }
        TerrainDigging.Result result = TerrainDigging.Evaluate(hit, false, out TerrainType refused,
            out IDiggableTerrain terrain, breakable);
        switch (result)
        {
            case TerrainDigging.Result.Dig:
            case TerrainDigging.Result.Mine:
            case TerrainDigging.Result.Terraform:
                PlayHitEffect(hit, terrain.TypeAt(hit.point), true);
                terrain.RequestDig(hit.point, strength, radius, hit.normal, breakable);
                return SwingOutcome.Work;
            case TerrainDigging.Result.Refused:
            case TerrainDigging.Result.TerrainTooHard:
                PlayHitEffect(hit, refused, false);
                return SwingOutcome.Refused;
            default:
                return hit.collider != null ? SwingOutcome.Hit : SwingOutcome.Miss;
        }
    }

    // The game's hit effects (Resources "HitEffects"): the one for the layer struck plays where the swing landed.
    private static void PlayHitEffect(RaycastHit hit, TerrainType layer, bool effective)
    {
        HitEffectProfileSet effects = Resources.Load<HitEffectProfileSet>("HitEffects");
        HitEffectProfile profile = effects != null ? effects.Resolve(new ImpactSurface(SurfaceType.Terrain, layer, effective)) : null;
        if (profile != null) SoundFX.PlayAt(profile.Sound, hit.point, 1f, 1f, 0f);
    }

    // The same decision without sending anything (client-side prediction).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SwingOutcome PredictPickWork(RaycastHit hit, TerrainType[] breakable)
    {
        TerrainDigging.Result result = TerrainDigging.Evaluate(hit, true, out TerrainType refused,
            out IDiggableTerrain terrain, breakable);
        if (result == TerrainDigging.Result.Dig || result == TerrainDigging.Result.Mine
            || result == TerrainDigging.Result.Terraform) return SwingOutcome.Work;
        if (result == TerrainDigging.Result.Refused || result == TerrainDigging.Result.TerrainTooHard)
            return SwingOutcome.Refused;
        return hit.collider != null ? SwingOutcome.Hit : SwingOutcome.Miss;
    }
}
