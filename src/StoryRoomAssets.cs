/*
 * Swaps the specimen egg's shell, terrain chunks, tendrils and membrane to a steel material,
 * undoes that, and patches the game so the hardened egg cannot break or be dug. Apply is throttled
 * for repeated calls: it looks up missing scene objects again and coats renderers that are not yet
 * steel. Restore puts back each saved material array, and Dispose also frees the steel. Three
 * Harmony patches read SpecimenBreachEvent.Hardened to force shell chunks unbreakable, both sync
 * components busy, and digging on egg terrain too hard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace EndlessContainment;

// Coats the egg shell, terrain, tendrils and membrane in steel and can restore their own materials.
internal sealed class SteelEggAppearance : IDisposable
{
    Material steel;
    EggTerrain terrain;
    EggShellManager shell;
    EggMembrane membrane;
    Renderer core;
    GameObject coreSkin;
    bool coreWasHidden;
    /// <summary>
    /// Unscaled time before which Apply does nothing. Restore resets it to 0 so the next Apply runs
    /// at once.
    /// </summary>
    float refreshAt;
    /// <summary>
    /// Each coated renderer's material array from before coating.
    /// </summary>
    readonly Dictionary<Renderer, Material[]> materials = new();

    internal void Apply(UnityEngine.SceneManagement.Scene scene)
    {
        if (Time.unscaledTime < refreshAt)
        {
            return;
        }
        // Runs at most every 0.45 s of unscaled time, so a paused time scale does not stop it. If
        // steel cannot be made, the next try also waits out this interval.
        refreshAt = Time.unscaledTime + 0.45f;
        if (steel == null)
        {
            steel = HardenedTissue.MakeSteel(false);
        }
        if (steel == null)
        {
            return;
        }
        if (!terrain)
        {
            terrain = Members.InScene<EggTerrain>(scene).FirstOrDefault();
        }
        if (!shell)
        {
            shell = Members.InScene<EggShellManager>(scene).FirstOrDefault();
        }
        if (!membrane)
        {
            membrane = Members.InScene<EggMembrane>(scene).FirstOrDefault();
        }
        if (shell)
        {
            foreach (MeshRenderer renderer in shell.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only shell renderers whose rendering layer mask has bit value 2 set are coated.
                if ((renderer.renderingLayerMask & 2) != 0)
                {
                    Coat(renderer);
                }
            }
        }
        if (terrain && terrain.Chunks != null)
        {
            foreach (EggTerrainChunk chunk in terrain.Chunks)
            {
                if (chunk?.Transform && chunk.Transform.TryGetComponent(out MeshRenderer mesh))
                {
                    Coat(mesh);
                }
            }
        }

        if (Facility.Instance?.Tendrils)
        {
            foreach (TendrilPiece tendril in Facility.Instance.Tendrils.GetComponentsInChildren<TendrilPiece>())
            {
                if (tendril.TryGetComponent(out MeshRenderer mesh))
                {
                    Coat(mesh);
                }
            }
        }

        CoatCore();
    }

    void Coat(Renderer renderer)
    {
        // A renderer that already shows steel is skipped, so its saved array is never overwritten
        // with steel.
        if (renderer.sharedMaterial == steel)
        {
            return;
        }
        Material[] stock = renderer.sharedMaterials;
        if (stock.Length == 0)
        {
            return;
        }
        materials[renderer] = stock;
        renderer.sharedMaterials = Enumerable.Repeat(steel, stock.Length).ToArray();
    }

    void CoatCore()
    {
        GameObject source = membrane ? membrane.Membrane : null;
        // The membrane is not recoloured in place. A steel child draws the same mesh while the
        // membrane renderer is forced off, and it is rebuilt only when the membrane object
        // changes.
        if (coreSkin && core && source == core.gameObject)
        {
            return;
        }
        ClearCore();
        if (!source || !source.TryGetComponent(out core) || !source.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh)
        {
            return;
        }
        coreSkin = new GameObject("Steel membrane");
        coreSkin.transform.SetParent(source.transform, false);
        coreSkin.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        MeshRenderer renderer = coreSkin.AddComponent<MeshRenderer>();
        renderer.renderingLayerMask = core.renderingLayerMask;
        renderer.sharedMaterials = Enumerable.Repeat(steel, filter.sharedMesh.subMeshCount).ToArray();
        // The prior forceRenderingOff is saved so ClearCore restores it rather than always turning
        // rendering back on.
        coreWasHidden = core.forceRenderingOff;
        core.forceRenderingOff = true;
    }

    void ClearCore()
    {
        if (coreSkin)
        {
            if (core)
            {
                core.forceRenderingOff = coreWasHidden;
            }
            // Deactivated before the deferred Destroy so it stops drawing immediately.
            coreSkin.SetActive(false);
            Object.Destroy(coreSkin);
        }
        coreSkin = null;
        core = null;
    }

    internal void Restore()
    {
        foreach (KeyValuePair<Renderer, Material[]> entry in materials)
        {
            // Only renderers still showing steel get their old array back. Destroyed renderers, or
            // ones changed since, are left alone.
            if (entry.Key && entry.Key.sharedMaterial == steel)
            {
                entry.Key.sharedMaterials = entry.Value;
            }
        }
        materials.Clear();
        ClearCore();
        refreshAt = 0;
    }

    public void Dispose()
    {
        Restore();
        if (steel)
        {
            Object.Destroy(steel);
        }
    }
}

// While the breach hardens the specimen, its shell cannot break and its tissue refuses digging.
[HarmonyPatch(typeof(EggShellManager), nameof(EggShellManager.IsUnbreakable))]
internal static class BreachShellBounce
{
    static void Postfix(EggShellChunk chunk, ref bool __result)
    {
        // Overrides the result only for a real chunk while hardening lasts.
        if (chunk && SpecimenBreachEvent.Hardened)
        {
            __result = true;
        }
    }
}

[HarmonyPatch]
internal static class BreachEggHardening
{
    /// <summary>
    /// Patches both ServerWorldBusy getters with the one postfix below.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return Members.Method<EggShellSync>("get_ServerWorldBusy");
        yield return Members.Method<EggTerrainSync>("get_ServerWorldBusy");
    }

    static void Postfix(ref bool __result)
    {
        // Both sync components report busy for as long as hardening lasts.
        if (SpecimenBreachEvent.Hardened)
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(TerrainDigging), nameof(TerrainDigging.Evaluate))]
internal static class BreachTissueBounce
{
    static bool Prefix(RaycastHit hit, ref TerrainType refusedType, ref IDiggableTerrain terrain, ref TerrainDigging.Result __result)
    {
        // Only hits under an EggTerrainSync are refused. The stock Evaluate is then skipped, its
        // out references are cleared, and TerrainTooHard is returned.
        if (!SpecimenBreachEvent.Hardened || !hit.collider || !hit.collider.GetComponentInParent<EggTerrainSync>())
        {
            return true;
        }
        refusedType = null;
        terrain = null;
        __result = TerrainDigging.Result.TerrainTooHard;
        return false;
    }
}
