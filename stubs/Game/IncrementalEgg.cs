// Stand-in for the game's IncrementalEgg (host program, not rebuilt): which egg of the endless mode
// is in play, the recipe for egg N (authored sequence, then overtime), and applying that recipe to
// the lab scene's egg: shape, terrain grid and layers, density pass, membrane, shell, deposits and
// progress.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class IncrementalEgg
{
    public const float BaseRadius = 2f;
    public const float BaseHeight = 2.6f;
    public const float SurfacePadding = 0.02f;

    private static float s_r0;
    private static float s_pad = 0.25f;
    private static int s_points;
    private static Vector3Int s_c0;
    private static EggSequence s_sequence;
    private static Scene s_scene;

    public static int Number { get; set; }
    public static int DepositSeed { get; set; } = 1;
    public static EggRecipe Applied { get; private set; }

    public static EggSequence Recipes
    {
        get
        {
            if (s_sequence == null) s_sequence = Resources.Load<EggSequence>("Incremental/EggSequence");
            return s_sequence;
        }
        set { s_sequence = value; }
    }

    // Chooses the egg the host starts on: 0 for a new game, else the egg saved in the slot (or the
    // fallback when the slot cannot be read).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ResolveForHost(int slot, bool newGame, int fallbackNumber)
    {
        if (newGame)
        {
            Number = 0;
            return;
        }
        Number = fallbackNumber;
        SaveSlots.ContinueRead read = SaveSlots.ReadForContinue(slot);
        if (!read.ok || string.IsNullOrEmpty(read.json)) return;
        IncrementalWorldSaveData saved = JsonUtility.FromJson<IncrementalWorldSaveData>(read.json);
        if (saved != null && saved.egg != null) Number = Mathf.Max(0, saved.egg.number);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EggRecipe RecipeFor(int number)
    {
        EggSequence sequence = Recipes;
        if (sequence == null) return null;
        if (number >= 0 && sequence.eggs != null && number < sequence.eggs.Length && sequence.eggs[number] != null)
            return sequence.eggs[number];
        return sequence.overtime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EggRecipe LookRecipeFor(int number)
    {
        return RecipeFor(number);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject CreatureFor(int number)
    {
        EggRecipe recipe = RecipeFor(number);
        return recipe != null ? recipe.creature : null;
    }

    public static bool HasOvertime
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Recipes != null && Recipes.overtime != null; }
    }

    public static bool HardMaterialReached
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Number >= 2; }
    }

    // Detail of the sack (the skin around the flesh), from the egg's size.
    public static float SackDetail
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mathf.Clamp(s_r0 * 0.3f, 0.05f, 1f); }
    }

    // How much finer than the base grid the terrain must be for the recipe's smallest feature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float FinerFor(EggRecipe recipe)
    {
        if (s_r0 <= 0f || s_c0.x <= 0 || recipe == null) return 1f;
        float cell = 2f * (s_r0 + s_pad) / (s_c0.x * Mathf.Max(1, s_points - 1));
        float smallest = s_r0 * Mathf.Max(0.01f, recipe.sharpness) * 0.25f;
        return Mathf.Max(1f, 2f * cell / smallest);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyShape(EggRecipe recipe, EggMeshGenerator mesh, EggTerrain terrain)
    {
        mesh.ApplyRecipeShape(BaseRadius * recipe.scale, BaseHeight * recipe.scale, recipe.bottomHeight,
            mesh.Resolution, recipe.sharpness);
        s_r0 = mesh.Radius;
        s_points = terrain.PointsPerChunk;
        s_c0 = terrain.AuthoredChunks;
        Fineness = FinerFor(recipe);
        terrain.ApplyRecipeGrid(ProposeGrid(terrain));
        terrain.EggMesh = mesh;
        terrain.ApplyRecipeThickness(recipe.fleshDepth);
    }

    public static float Fineness { get; private set; } = 1f;

    // The terrain grid the recipe needs: the authored chunk counts made finer by Fineness.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Vector3Int ProposeGrid(EggTerrain terrain)
    {
        return Vector3Int.CeilToInt((Vector3)terrain.AuthoredChunks * Fineness);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyLayers(EggTerrain terrain, EggRecipe recipe)
    {
        TerrainTypeRegistry registry = terrain.TypeRegistry;
        if (registry == null) return;
        registry.ApplyRecipeForms(null);
        registry.ApplyRecipeWarble(recipe.warbleStrength);
        registry.ApplyRecipeHue(null);
    }

    // Applies egg Number's recipe to the egg in the scene.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(Scene scene)
    {
        s_scene = scene;
        EggRecipe recipe = RecipeFor(Number);
        EggMeshGenerator mesh = Find<EggMeshGenerator>(scene);
        EggTerrain terrain = Find<EggTerrain>(scene);
        if (recipe == null || mesh == null || terrain == null) return;
        Applied = recipe;
        ApplyShape(recipe, mesh, terrain);
        ApplyLayers(terrain, recipe);
        terrain.Initialize();
        EggMembrane membrane = Find<EggMembrane>(scene);
        if (membrane != null) membrane.Generate(mesh, SurfacePadding, terrain.Thickness);
        EggShellManager shell = Find<EggShellManager>(scene);
        if (shell != null) shell.Regrow(mesh);
        TerrainDepositManager deposits = Find<TerrainDepositManager>(scene);
        if (deposits != null)
        {
            if (deposits.Terrain == null) deposits.Terrain = terrain;
            deposits.ApplyRecipe(recipe, DepositSeed * 7919 + Number);
        }
        EggProgress progress = Find<EggProgress>(scene);
        if (progress != null)
        {
            if (progress.Terrain == null) progress.Terrain = terrain;
            progress.Restart();
        }
    }

    // Moves on to the next egg in the scene last applied; false when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ApplyForSwap()
    {
        if (!s_scene.IsValid()) return false;
        Number++;
        Apply(s_scene);
        return Applied != null;
    }

    private static T Find<T>(Scene scene) where T : Component
    {
        if (!scene.IsValid()) return null;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            T found = root.GetComponentInChildren<T>(true);
            if (found != null) return found;
        }
        return null;
    }
}
