// Stand-in for the game's EggRecipe (host program, not rebuilt): the authored description of one
// egg (size, shape, flesh depth, deposits, creature, warble).
using System;
using UnityEngine;

public class EggRecipe : ScriptableObject
{
    [Serializable]
    public struct DepositEntry
    {
        public TerrainDepositType type;
        public int count;
    }

    public float scale = 1f;
    public float bottomHeight;
    public float sharpness = 1f;
    public float fleshDepth = 1f;
    public float warbleStrength;
    public DepositEntry[] deposits = Array.Empty<DepositEntry>();
    public TerrainDepositManager.SpecialDeposit[] specialDeposits = Array.Empty<TerrainDepositManager.SpecialDeposit>();
    public GameObject creature;
}
