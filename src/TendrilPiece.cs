/*
 * Builds each tendril segment as its own mineable object and ties it into the native egg's digging
 * and progress. Create makes a GameObject with a private mesh copy, renderer, soft-stone hit tag
 * and mesh collider, and Shape then places and stretches that capsule between a section's two end
 * points. A dig on a piece sends a mine request with its id and revision over FacilityWire, while
 * blasts go to the facility's tendril system. Harmony patches let vanilla dig evaluation accept
 * pieces and forward native explosions on the server. They also add grown tendril volume to flesh
 * and whole-egg progress, and hold off completion and the manual flesh sweep while growth remains.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EndlessContainment;

/// <summary>One native-voxel-sized segment of a growing tendril. To the vanilla miner it behaves
/// like tissue, with a digging component.</summary>
internal sealed class TendrilPiece : MonoBehaviour, IDiggableTerrain
{
    private int id;
    /// <summary>
    /// Stored by Shape and sent beside the id with every mine request.
    /// </summary>
    private int revision;

    private TerrainType type;
    private Renderer skin;
    private Mesh mesh;
    private MeshCollider collision;

    /// <summary>The source capsule's vertices, axis +Y, before resizing.</summary>
    private Vector3[] template;
    /// <summary>
    /// Scratch buffer the size of template, rewritten by each Resize before it is assigned to the
    /// mesh.
    /// </summary>
    private Vector3[] vertices;
    /// <summary>
    /// The segment's end points, then the last applied size, which Resize compares against to skip
    /// reshapes that change nothing.
    /// </summary>
    private Vector3 a, b;
    private float startRadius, endRadius, length;

    internal int Id => id;

    /// <summary>One native voxel, so digging takes it away one piece at a time.</summary>
    public float VoxelSize => 0.0475f;

    /// <summary>
    /// Must run before Shape, since Shape and Resize use skin, mesh, collision and template without
    /// null checks. Length and radii start at zero, so the first Shape with a nonzero size always
    /// rebuilds the mesh.
    /// </summary>
    internal static TendrilPiece Create(Transform parent, int id, Mesh capsule, Material surface, int layer)
    {
        var root = new GameObject("Mineable tendril tissue") { layer = layer };
        root.transform.SetParent(parent, false);

        // Every segment resizes its own copy, so the meshes must not be shared.
        var shape = UnityEngine.Object.Instantiate(capsule);
        shape.MarkDynamic();

        root.AddComponent<MeshFilter>().sharedMesh = shape;
        MeshRenderer looks = root.AddComponent<MeshRenderer>();
        if (surface != null) looks.sharedMaterial = surface;
        looks.renderingLayerMask = 8u;

        // Scoops and melee weapons already know how to cut soft stone. Reporting the collider as
        // rock kept ordinary shovels at the normal damage of zero.
        HitSurfaceTag.Add(root, SurfaceType.SoftStone, false);

        var piece = root.AddComponent<TendrilPiece>();
        piece.id = id;
        piece.skin = looks;
        piece.mesh = shape;
        piece.collision = root.AddComponent<MeshCollider>();
        // Read from the shared capsule rather than the resized copy, so every Resize starts again
        // from the unscaled shape.
        piece.template = capsule.vertices;
        piece.vertices = new Vector3[piece.template.Length];
        return piece;
    }

    /// <summary>
    /// Health maps to a width factor between 0.6 and 1: health 0.5 gives 0.8, so a radius of 0.1 is
    /// drawn and collided as 0.08.
    /// </summary>
    internal void Shape(TendrilSegmentSave section, int revision, TerrainType tissue, Material surface)
    {
        this.revision = revision;
        type = tissue;
        a = section.start;
        b = section.end;

        // Worn tissue looks and cuts weaker, so its remains stay believable.
        float wear = Mathf.Lerp(0.6f, 1f, section.health);

        Vector3 axis = b - a;
        // The capsule's +Y is turned onto the axis and centred on the midpoint, so template
        // heights from -0.5 to 0.5, scaled by length, reach exactly from a to b.
        transform.SetPositionAndRotation((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, axis.normalized));
        Resize(axis.magnitude, section.radius * wear, section.EndRadius * wear);

        if (surface != null && skin.sharedMaterial != surface) skin.sharedMaterial = surface;
    }

    private void Resize(float newLength, float newStart, float newEnd)
    {
        // Skips the rebuild when all three sizes match, so an unchanged segment does not rebuild
        // its collider.
        if (Mathf.Approximately(length, newLength)
            && Mathf.Approximately(startRadius, newStart)
            && Mathf.Approximately(endRadius, newEnd)) return;
        length = newLength;
        startRadius = newStart;
        endRadius = newEnd;

        for (int i = 0; i < template.Length; i++)
        {
            Vector3 v = template[i];
            // Wider here, narrower there, while the round ends stay rounded.
            float along = Mathf.Clamp(v.y, -0.5f, 0.5f);
            // Width is twice the radius interpolated along the body, for example 0.2 at radius
            // 0.1, so a template x of 0.5 becomes 0.1.
            float widen = 2f * Mathf.Lerp(startRadius, endRadius, along + 0.5f);
            // Heights inside the body scale with length. The cap overhang beyond ±0.5 scales with
            // width: v.y 0.7 becomes 0.5·length + 0.2·width, so the end caps keep their roundness
            // at any length.
            vertices[i] = new Vector3(v.x * widen, along * length + (v.y - along) * widen, v.z * widen);
        }

        // The collider is detached before the vertices change and attached again afterwards, so it
        // takes up the new shape.
        collision.sharedMesh = null;
        mesh.vertices = vertices;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        collision.sharedMesh = mesh;
    }

    /// <summary>The inside of the tube, so the radial might always has somewhere to stand.</summary>
    internal Vector3 Closest(Vector3 point)
    {
        // Projects the point onto the segment. The clamped t keeps it between a and b, and the
        // floor on the squared length prevents dividing by zero when a equals b.
        Vector3 axis = b - a;
        float t = Mathf.Clamp01(Vector3.Dot(point - a, axis) / Mathf.Max(0.0001f, axis.sqrMagnitude));
        Vector3 centre = a + axis * t;
        float radius = Mathf.Lerp(startRadius, endRadius, t);
        // Moves at most 0.8 of the local radius toward the point. A point 1 unit out at radius 0.1
        // gives a spot 0.08 from the axis, and a point already that close is returned as it is.
        return Vector3.MoveTowards(centre, point, radius * 0.8f);
    }

    private void OnDestroy()
    {
        // Releases the per-piece mesh copy made in Create.
        if (mesh != null) Destroy(mesh);
    }

    /// <summary>
    /// The whole piece reports the single tissue type set by Shape, wherever it is hit.
    /// </summary>
    public TerrainType TypeAt(Vector3 worldPoint) => type;

    /// <summary>
    /// Position, radius and breakable types are ignored. Any positive strength sends one mine
    /// request for the whole piece, and zero or negative strength sends nothing.
    /// </summary>
    public void RequestDig(Vector3 worldPoint, float strength, float radius, Vector3 hitNormal, TerrainType[] breakable)
    {
        if (strength <= 0f) return;
        FacilityWire.Send(new FacilityWire.Request
        {
            kind = FacilityWire.Action.MineTendril,
            index = id,
            revision = revision
        });
    }

    public void ServerExplode(Vector3 worldCentre, float strength, float radius,
                              float maxVolumePerPickup, TerrainType[] breakable, ulong creditSteamId)
    {
        // Hands the blast to the facility's tendril set, or does nothing when either is absent.
        Facility.Instance?.Tendrils?.Blast(worldCentre, radius, strength, creditSteamId);
    }
}

/// <summary>Other people's mining must find the tendril exactly as it would find native tissue.</summary>
[HarmonyPatch(typeof(TerrainDigging), nameof(TerrainDigging.Evaluate))]
internal static class DigTendril
{
    /// <summary>
    /// Returning true lets the original evaluation run for non-tendril hits or outside a run.
    /// Otherwise the piece becomes the dig target and false skips the original.
    /// </summary>
    private static bool Prefix(RaycastHit hit, ref TerrainType refusedType,
                               ref IDiggableTerrain terrain, ref TerrainDigging.Result __result)
    {
        if (!Run.Active || hit.collider == null || !hit.collider.TryGetComponent<TendrilPiece>(out TendrilPiece piece)) return true;
        refusedType = null;
        terrain = piece;

        // A Hardened Specimen refuses tissue, just as it refuses the native body.
        __result = SpecimenBreachEvent.Hardened ? TerrainDigging.Result.Refused : TerrainDigging.Result.Dig;
        return false;
    }
}

/// <summary>Native detonations do not necessarily go through IDiggableTerrain.RequestDig.</summary>
[HarmonyPatch(typeof(EggTerrainSync), nameof(EggTerrainSync.RequestExplosionDig))]
internal static class BlastTendril
{
    /// <summary>
    /// Runs after the native explosion dig and only on an active server, passing the explosion
    /// weight as strength.
    /// </summary>
    private static void Postfix(Vector3 worldPoint, float weight, float radius, ulong creditSteamId)
    {
        if (!Run.Active || !Mirror.NetworkServer.active) return;
        Facility.Instance?.Tendrils?.Blast(worldPoint, radius, weight, creditSteamId);
    }
}

/// <summary>Tissue the tendrils grew counts as flesh still left to mine.</summary>
[HarmonyPatch(typeof(EggProgress), nameof(EggProgress.Flesh01), MethodType.Getter)]
internal static class TendrilFleshProgress
{
    /// <summary>The same arithmetic as Flesh01, with the tendril volume added to the flesh
    /// left and the result kept just below one.</summary>
    internal static float Fraction(uint nativeLeft,
                                   int nativeStart,
                                   float voxelVolume,
                                   float addedVolume)
    {
        // A zero start count or zero voxel volume yields 0. Example: start 1000, left 200, voxel
        // volume 0.001, added 0.1 gives 100 extra voxels, so 1 − 300/1000 = 0.7.
        if (nativeStart <= 0 || voxelVolume <= 0f) return 0f;
        // The cap at 0.9999 keeps grown tissue from ever reading as fully mined, and the floor at
        // 0 holds when growth exceeds the starting flesh.
        return Mathf.Clamp(1f - ((float)nativeLeft + addedVolume / voxelVolume) / nativeStart, 0f, 0.9999f);
    }

    private static void Postfix(EggProgress __instance, EggTerrain ____terrain,
                                int ____startSolid, ref float __result)
    {
        // The vanilla value stands when nothing has grown, there is no terrain, or the egg has no
        // flesh.
        if (!TissueTendrilEvent.HasGrowth || ____terrain == null || !__instance.HasFlesh) return;
        __result = Fraction(__instance.FleshVoxelsLeft, ____startSolid,
            ____terrain.VoxelVolume, TissueTendrilEvent.GrowthVolume);
    }
}

[HarmonyPatch(typeof(EggProgress), nameof(EggProgress.Whole01), MethodType.Getter)]
internal static class TendrilEggProgress
{
    private static void Postfix(EggProgress __instance, EggTerrain ____terrain,
                                int ____startSolid, ref float __result)
    {
        if (!TissueTendrilEvent.HasGrowth || ____terrain == null || !__instance.HasFlesh) return;
        // Whole progress is the mean of shell and flesh: shell 1 and flesh 0.7 give 0.85.
        __result = 0.5f * (__instance.Shell01
            + TendrilFleshProgress.Fraction(__instance.FleshVoxelsLeft, ____startSolid,
                ____terrain.VoxelVolume, TissueTendrilEvent.GrowthVolume));
    }
}

[HarmonyPatch(typeof(EggProgress), nameof(EggProgress.Finished), MethodType.Getter)]
internal static class MineTendrilsBeforeCompletion
{
    private static void Postfix(ref bool __result)
    {
        // Any remaining growth keeps the egg unfinished, whatever the native count says.
        if (TissueTendrilEvent.HasGrowth) __result = false;
    }
}

/// <summary>Manual cleanup beside a shell can otherwise end the run while tendrils remain.</summary>
[HarmonyPatch(typeof(EggSweep), "SweepFlesh")]
internal static class ManualTendrilCleanup
{
    private static bool Prefix(EggProgress ____progress)
    {
        // Returning false skips the sweep only while growth exists and the native flesh count is
        // already zero. In every other case the original sweep runs.
        return !TissueTendrilEvent.HasGrowth || ____progress == null || ____progress.FleshVoxelsLeft != 0u;
    }
}
