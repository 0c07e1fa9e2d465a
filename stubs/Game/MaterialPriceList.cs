// Stand-in for the game's MaterialPriceList (host program, not rebuilt): prices of terrain
// materials and the deposit types it prices, loaded from Resources.
using System;
using UnityEngine;

public class MaterialPriceList : ScriptableObject
{
    [Serializable]
    public class DepositPrice
    {
        public TerrainDepositType type;
    }

    [Serializable]
    public class MaterialPrice
    {
        public ResourceType resource;
        public float centsPerUnit;
    }

    public DepositPrice[] deposits = Array.Empty<DepositPrice>();
    public MaterialPrice[] materials = Array.Empty<MaterialPrice>();
}
