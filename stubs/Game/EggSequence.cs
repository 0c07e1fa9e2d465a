// Stand-in for the game's EggSequence (host program, not rebuilt): the authored list of egg
// recipes played in order, plus the overtime recipe used past the end.
using System;
using UnityEngine;

public class EggSequence : ScriptableObject
{
    public EggRecipe[] eggs = Array.Empty<EggRecipe>();
    public EggRecipe overtime;
}
