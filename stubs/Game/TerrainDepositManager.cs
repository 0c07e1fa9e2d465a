// Stand-in for the game's TerrainDepositManager (host program, not rebuilt): buries the recipe's
// deposits in the egg terrain. Candidates are drawn inside the egg and kept when CandidateAllowed
// and PlacementSafe accept them and they keep the minimum spacing. A freed deposit comes out as its
// type's loose item at its spot, spawned for every client.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class TerrainDepositManager : MonoBehaviour, IDepositHost
{
    [Serializable]
    public class SpecialDeposit
    {
        public TerrainDepositType type;
    }

    public class Deposit
    {
        public TerrainDepositType type;
        public Vector3 localPosition;
        public float depth;
        public bool freed;
        public bool grabbed;
        internal float boundRadius;
    }

    [SerializeField] private EggTerrain _terrain;
    [SerializeField] private TerrainDepositType[] depositTypes = Array.Empty<TerrainDepositType>();
    [SerializeField] private DepositField.Settings settings = new DepositField.Settings
    {
        maxDepositRadius = 0.14f,
        maxAttemptsPerDeposit = 40,
        burialMargin = 0.025f,
        globalMinDistance = 0.1f
    };
    private bool _onSack;
    private DepositField _field;

    public EggTerrain Terrain
    {
        get { return _terrain; }
        set { _terrain = value; }
    }

    public TerrainDepositType[] DepositTypes
    {
        get { return depositTypes; }
        set { depositTypes = value; }
    }

    public DepositField Field => _field ?? (_field = new DepositField(this, 0));
    public List<Deposit> Deposits => Field.Deposits;
    public Transform HostTransform => _terrain != null ? _terrain.transform : transform;
    public int Freed { get; private set; }

    public DepositField.Settings Settings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return settings; }
    }

    public void OnDepositFreed(Deposit deposit)
    {
        Freed++;
        if (!NetworkServer.active || deposit.type == null || deposit.type.freedDepositPrefab == null) return;
        FreedDeposit item = Instantiate(deposit.type.freedDepositPrefab, HostTransform.TransformPoint(deposit.localPosition), Quaternion.identity);
        NetworkServer.Spawn(item.gameObject);
    }

    // Buries every deposit the recipe lists; the draw is seeded, so a seed gives the same layout.
    public void ApplyRecipe(EggRecipe recipe, int seed)
    {
        Deposits.Clear();
        _onSack = false;
        if (recipe == null || _terrain == null || _terrain.EggMesh == null) return;
        DepositField.Settings s = Settings;
        var random = new System.Random(seed);
        float extent = Mathf.Max(_terrain.EggMesh.Radius, _terrain.EggMesh.Height);
        foreach (EggRecipe.DepositEntry entry in recipe.deposits ?? Array.Empty<EggRecipe.DepositEntry>())
        {
            if (entry.type == null) continue;
            float bound = Mathf.Min(entry.type.radius, s.maxDepositRadius) + s.burialMargin;
            for (int n = 0; n < entry.count; n++)
                for (int attempt = 0; attempt < s.maxAttemptsPerDeposit; attempt++)
                {
                    var candidate = new Vector3((float)(random.NextDouble() * 2 - 1),
                        (float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() * 2 - 1)) * extent;
                    if (!CandidateAllowed(candidate, out float depth) || !PlacementSafe(candidate, bound)
                        || !Spaced(candidate, s.globalMinDistance)) continue;
                    Deposits.Add(new Deposit { type = entry.type, localPosition = candidate, depth = depth, boundRadius = bound });
                    break;
                }
        }
        ApplyRecipeDepositsOnSack();
    }

    private bool Spaced(Vector3 candidate, float distance)
    {
        foreach (Deposit other in Deposits)
            if ((other.localPosition - candidate).sqrMagnitude < distance * distance) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CandidateAllowed(Vector3 candidate, out float depth)
    {
        depth = _terrain.ComputeNormalizedDepth(candidate);
        return _terrain.DistanceOutsideEgg(candidate) < -Settings.burialMargin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacementSafe(Vector3 local, float boundRadius)
    {
        return _terrain.DistanceOutsideEgg(local) + boundRadius < 0f;
    }

    // Some deposits sit on the egg's sack (the outer skin) instead of in the terrain.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyRecipeDepositsOnSack()
    {
        _onSack = false;
        foreach (Deposit deposit in Deposits)
            if (deposit.depth < 0.02f) _onSack = true;
    }
}
