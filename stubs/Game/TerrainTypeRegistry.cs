// Stand-in for the game's TerrainTypeRegistry (host program, not rebuilt): the terrain's list of
// material types, their ids, depth bands and the recipe's warbled render materials.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainTypeRegistry : MonoBehaviour
{
    [SerializeField] private TerrainType[] types = Array.Empty<TerrainType>();
    private TerrainType[] _sceneTypes;
    private Dictionary<Material, Material> _warbled = new Dictionary<Material, Material>();
    private float _warble;

    public TerrainType[] Types => types;

    public TerrainType[] AllTypes => _sceneTypes ?? types;

    public void SetTypes(TerrainType[] value)
    {
        types = value ?? Array.Empty<TerrainType>();
        _sceneTypes = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetTypeId(TerrainType terrainType)
    {
        if (terrainType == null || types == null) return -1;
        return Array.IndexOf(types, terrainType);
    }

    public TerrainType GetType(int id)
    {
        return types != null && id >= 0 && id < types.Length ? types[id] : null;
    }

    public Material[] GetMaterials()
    {
        var result = new Material[types.Length];
        for (int i = 0; i < types.Length; i++)
        {
            Material source = types[i] != null ? types[i].material : null;
            result[i] = source != null && _warbled.TryGetValue(source, out Material warbled) ? warbled : source;
        }
        return result;
    }

    // Band of a normalised depth (0 at the surface, 1 at the centre): the non-vein type with the
    // highest threshold not above the depth.
    public int CPUBandType(float depth, Vector3 local)
    {
        int best = -1;
        float bestThreshold = float.MinValue;
        for (int i = 0; i < types.Length; i++)
        {
            TerrainType type = types[i];
            if (type == null || type.isVein || type.depthThreshold > depth) continue;
            if (best < 0 || type.depthThreshold >= bestThreshold)
            {
                best = i;
                bestThreshold = type.depthThreshold;
            }
        }
        return best;
    }

    public bool IsSealedBand(int id)
    {
        TerrainType type = GetType(id);
        return type != null && type.sealedFromVeins;
    }

    public void ApplyRecipeForms(TerrainType[] forms)
    {
        if (forms != null && forms.Length > 0) types = forms;
    }

    // Each type's material gets a warbled copy while the strength is positive.
    public void ApplyRecipeWarble(float strength)
    {
        foreach (Material copy in _warbled.Values)
            if (copy != null) Destroy(copy);
        _warbled.Clear();
        _warble = strength;
        if (strength <= 0f) return;
        foreach (TerrainType type in types)
        {
            if (type == null || type.material == null || _warbled.ContainsKey(type.material)) continue;
            var copy = new Material(type.material) { name = type.material.name + " (warbled)" };
            if (copy.HasProperty("_Warble")) copy.SetFloat("_Warble", strength);
            _warbled[type.material] = copy;
        }
    }

    public void ApplyRecipeHue(float[] hueShifts)
    {
        if (hueShifts == null) return;
        Material[] materials = GetMaterials();
        for (int i = 0; i < materials.Length && i < hueShifts.Length; i++)
            if (materials[i] != null && materials[i].HasProperty("_Hue")) materials[i].SetFloat("_Hue", hueShifts[i]);
    }
}
