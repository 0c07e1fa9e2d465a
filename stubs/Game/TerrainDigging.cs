// Stand-in for the game's TerrainDigging (host program, not rebuilt): decides what a tool strike on
// a collider does (dig, mine, terraform or refuse) and which terrain takes it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class TerrainDigging
{
    public enum Result
    {
        None,
        Dig,
        Mine,
        Terraform,
        Refused,
        TerrainTooHard
    }

    // Tools that can break the types named in the terrain's registry; hard types need hard tools.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Result Evaluate(RaycastHit hit, bool lookAround, out TerrainType refusedType,
        out IDiggableTerrain terrain, TerrainType[] breakable = null)
    {
        refusedType = null;
        terrain = null;
        if (hit.collider == null) return Result.None;
        foreach (MonoBehaviour behaviour in hit.collider.GetComponentsInParent<MonoBehaviour>())
            if (behaviour is IDiggableTerrain diggable)
            {
                terrain = diggable;
                break;
            }
        if (terrain == null) return Result.None;
        TerrainType type = terrain.TypeAt(hit.point);
        if (type == null) return Result.Dig;
        if (breakable != null && Array.IndexOf(breakable, type) < 0)
        {
            refusedType = type;
            return type.hard ? Result.TerrainTooHard : Result.Refused;
        }
        return type.isVein ? Result.Mine : Result.Dig;
    }
}
