/*
 * Draws fog over a scene's floors until a deadline and keeps energy items visible through it.
 * Initialize gathers flat floor decks, then builds a room layer and a thin ground layer, each with
 * a texture giving opacity by height and slice depth. Whenever the view camera moves, LateUpdate
 * rebuilds each layer as camera-facing slices at fixed depth steps, clipped to a box above every
 * deck; the thinner final slice samples a weaker texture column. Reaching Deadline deactivates the
 * object, and OnDisable then restores the crystal materials that ParcelCrystalFog moved below the
 * fog's render queues.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace EndlessContainment;

internal sealed class ParcelFog : MonoBehaviour
{
    /// <summary>
    /// Height of the room fog box above each deck; OpacityAt gives 0 at or above it.
    /// </summary>
    internal const float Height = 4f;
    internal const float FloorLayer = 0.3f;
    internal const float GroundHeight = 0.4f;
    /// <summary>
    /// Both queues lie above Unity's default transparent queue, so fog draws after ordinary
    /// transparent geometry with ground fog last; crystal materials are capped two below the ground
    /// queue.
    /// </summary>
    internal const int RoomRenderQueue = 3998;
    internal const int GroundRenderQueue = 3999;
    /// <summary>
    /// Game time at which LateUpdate deactivates the fog object.
    /// </summary>
    internal double Deadline { private get; set; }
    /// <summary>
    /// Depth of fog over which a slice reaches the opacity OpacityAt returns; DepthOpacity scales
    /// by depth over this.
    /// </summary>
    private const float Sightline = 4f;
    private const float Spacing = 0.875f;
    private const float GroundSpacing = 0.16f;
    /// <summary>
    /// One fog volume kind: its height, slice spacing, height profile texture, material and a child
    /// mesh that Rebuild rewrites.
    /// </summary>
    private sealed class FogLayer
    {
        internal readonly float height, spacing;
        internal readonly Mesh mesh;
        private readonly Texture2D texture;
        private readonly Material surface;
        internal FogLayer(Transform parent, Shader shader, bool configureBlend, bool ground)
        {
            height = ground ? GroundHeight : Height;
            spacing = ground ? GroundSpacing : Spacing;
            string name = ground ? "Parcel ground fog" : "Parcel room fog";
            texture = MakeProfile(height, spacing, ground);
            surface = new Material(shader) { name = name, mainTexture = texture, hideFlags = HideFlags.DontSave };
            // Only the URP unlit fallback needs setup: the material is made transparent, gets the
            // profile as base map, and _Cull 0 turns culling off so slices show from either side.
            if (configureBlend)
            {
                HazardSurface.SetTransparent(surface);
                surface.SetTexture("_BaseMap", texture);
                surface.SetFloat("_Cull", 0f);
            }
            surface.renderQueue = ground ? GroundRenderQueue : RoomRenderQueue;
            // 32-bit indices let one rebuild exceed 65,535 vertices when many floors and slices
            // are in view.
            mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.MarkDynamic();
            GameObject layer = new GameObject(name);
            layer.transform.SetParent(parent, false);
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = layer.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = surface;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        internal void Dispose()
        {
            Destroy(mesh);
            Destroy(surface);
            Destroy(texture);
        }
    }

    /// <summary>
    /// Zero-height decks at floor top surfaces, the main floor first; the lists after it are
    /// buffers reused by every rebuild.
    /// </summary>
    private readonly List<Bounds> floors = new List<Bounds>();
    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();
    private readonly List<int> triangles = new List<int>();
    /// <summary>
    /// A convex quad clipped by six planes gains at most one vertex per plane, so 4 + 6 = 10 fits
    /// in 12; the arrays swap roles as clip source and result.
    /// </summary>
    private readonly Vector3[] polygon = new Vector3[12], clipped = new Vector3[12];
    private readonly ParcelCrystalFog crystals = new ParcelCrystalFog();
    private FogLayer roomFog, groundFog;
    /// <summary>
    /// Camera pose at the last rebuild; an unchanged pose skips rebuilding.
    /// </summary>
    private Camera lastCamera;
    private Vector3 lastPosition;
    private Quaternion lastRotation;
    private float refreshCrystalsAt;

    internal static float OpacityAt(float height)
    {
        // Example: 0.3 gives 0.8, just above it 0.4, 2 gives 0.4 × 2 / 3.7 ≈ 0.22, and 4 gives 0,
        // so opacity steps down above the floor layer then fades linearly.
        if (height < 0f || height >= Height) return 0f;
        if (height <= FloorLayer) return 0.8f;
        return 0.4f * (Height - height) / (Height - FloorLayer);
    }

    internal static float SliceOpacity(float height, float depth)
    {
        return DepthOpacity(OpacityAt(height), depth);
    }

    internal static float GroundOpacityAt(float height)
    {
        if (height < 0f) return 0f;
        // Example: 0 gives 0.88, 0.3 gives 0.88 × 0.1 / 0.16 = 0.55, and 0.4 or more gives 0.
        return 0.88f * Mathf.Clamp01((GroundHeight - height) / GroundSpacing);
    }

    internal static float GroundSliceOpacity(float height, float depth)
    {
        return DepthOpacity(GroundOpacityAt(height), depth);
    }

    private static float DepthOpacity(float alpha, float depth)
    {
        // The alpha holds across a Sightline of depth and compounds: 0.8 at depth 0.875 gives 1 −
        // 0.2^0.219 ≈ 0.30, at depth 4 gives 0.8, and depth 0 gives 0.
        return 1f - Mathf.Pow(1f - alpha, depth / Sightline);
    }

    internal static ParcelFog Create(Transform parent, Bounds mainFloor)
    {
        GameObject gameObject = new GameObject("Parcel fog");
        gameObject.transform.SetParent(parent, false);
        ParcelFog fog = gameObject.AddComponent<ParcelFog>();
        fog.Initialize(mainFloor);
        return fog;
    }

    private void Initialize(Bounds mainFloor)
    {
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        bool configureBlend = shader == null;
        if (configureBlend) shader = Shader.Find("Universal Render Pipeline/Unlit");
        // Without any shader no layers exist, so LateUpdate only enforces the deadline.
        if (shader == null) return;
        floors.Add(mainFloor);
        // The main floor goes in first, so decks at its height merge into it.
        CoverRoomFloors(gameObject.scene, floors);
        roomFog = new FogLayer(transform, shader, configureBlend, false);
        groundFog = new FogLayer(transform, shader, configureBlend, true);
        crystals.Refresh(gameObject.scene);
        refreshCrystalsAt = Time.unscaledTime + 0.5f;
    }

    private static void CoverRoomFloors(Scene scene, List<Bounds> floors)
    {
        foreach (MeshRenderer renderer in scene.InScene<MeshRenderer>())
        {
            if (renderer == null || !renderer.gameObject.activeInHierarchy || !IsFloor(renderer.transform)) continue;
            Bounds bounds = renderer.bounds;
            // Only flat slabs pass: 4 × 0.2 × 3 is kept since 0.2 ≤ 1.5, while 1 × 0.8 × 1 is
            // dropped since 0.8 > 0.5.
            if (bounds.size.x < 0.85f || bounds.size.z < 0.85f ||
                bounds.size.y > Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f) continue;
            float top = bounds.max.y;
            Bounds deck = new Bounds(new Vector3(bounds.center.x, top, bounds.center.z),
                new Vector3(bounds.size.x, 0f, bounds.size.z));
            IncludeFloor(floors, deck);
        }
    }

    private static bool IsFloor(Transform mesh)
    {
        for (Transform current = mesh; current != null; current = current.parent)
        {
            string name = RoomScene.NameKey(current.name);
            // Any ancestor counts, tested on the key RoomScene.NameKey returns.
            if (name.Contains("floor") && !name.Contains("light") && !name.Contains("ceiling")) return true;
        }
        return false;
    }

    private static void IncludeFloor(List<Bounds> floors, Bounds deck)
    {
        for (int i = 0; i < floors.Count; i++)
        {
            Bounds floor = floors[i];
            float y = floor.center.y;
            // A deck within 0.18 of an existing floor widens the first such floor to the rectangle
            // covering both, so any gap between them is fogged; otherwise it becomes a new floor.
            if (Mathf.Abs(y - deck.center.y) > 0.18f) continue;
            floor.Encapsulate(new Vector3(deck.min.x, y, deck.min.z));
            floor.Encapsulate(new Vector3(deck.max.x, y, deck.max.z));
            floors[i] = floor;
            return;
        }
        floors.Add(deck);
    }

    private static Texture2D MakeProfile(float height, float spacing, bool ground)
    {
        // Columns hold slice depth fraction, rows height; Rebuild's UVs address texel centres.
        Texture2D texture = new Texture2D(16, 256, TextureFormat.RGBA32, false)
        {
            name = "Parcel fog height profile",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.DontSave
        };
        Color[] pixels = new Color[16 * 256];
        for (int y = 0; y < 256; y++)
        {
            // Row 0 is the deck and row 255 the top of the layer; column 15 is a full-spacing
            // slice.
            float worldHeight = height * y / 255f;
            for (int depth = 0; depth < 16; depth++)
            {
                float worldDepth = spacing * depth / 15f;
                float alpha = ground ? GroundSliceOpacity(worldHeight, worldDepth)
                    : SliceOpacity(worldHeight, worldDepth);
                pixels[y * 16 + depth] = new Color(0.83f, 0.86f, 0.81f, alpha);
            }
        }
        texture.SetPixels(pixels);
        // Uploads without mipmaps and frees the CPU copy, so the pixels cannot be changed
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    private void LateUpdate()
    {
        // Checked first so the fog expires even without layers or a camera; deactivation fires
        // OnDisable.
        if (GameTime.Now >= Deadline)
        {
            gameObject.SetActive(false);
            return;
        }
        Player player = Player.Local;
        Camera camera = player != null ? player.ViewCamera : null;
        if (roomFog == null || camera == null) return;
        // Half-second rescans catch energy items that appear after Initialize.
        if (Time.unscaledTime >= refreshCrystalsAt)
        {
            refreshCrystalsAt = Time.unscaledTime + 0.5f;
            crystals.Refresh(gameObject.scene);
        }
        Transform head = camera.transform;
        // Floors never change after Initialize, so an unchanged camera pose means the meshes are
        // still correct.
        if (camera == lastCamera && head.position == lastPosition && head.rotation == lastRotation) return;
        lastCamera = camera;
        lastPosition = head.position;
        lastRotation = head.rotation;
        Rebuild(camera, roomFog);
        Rebuild(camera, groundFog);
    }

    private void Rebuild(Camera camera, FogLayer layer)
    {
        vertices.Clear();
        uv.Clear();
        triangles.Clear();
        Transform head = camera.transform;
        Vector3 forward = head.forward;
        Matrix4x4 local = transform.worldToLocalMatrix;
        foreach (Bounds floor in floors)
        {
            Bounds box = new Bounds(floor.center + Vector3.up * (layer.height * 0.5f),
                new Vector3(floor.size.x, layer.height, floor.size.z));
            Vector3 extents = box.extents;
            // Half the box's extent along the view direction, so centre ± depthExtent spans every
            // depth the box covers.
            float depthExtent = Mathf.Abs(forward.x) * extents.x + Mathf.Abs(forward.y) * extents.y +
                Mathf.Abs(forward.z) * extents.z;
            float centre = Vector3.Dot(box.center - head.position, forward);
            // Slices start just past the near plane and stop at the far plane; a box wholly behind
            // the camera gives first ≥ last and no slices.
            float first = Mathf.Max(camera.nearClipPlane + 0.005f, centre - depthExtent);
            float last = Mathf.Min(camera.farClipPlane, centre + depthExtent);
            // A quad of half-size equal to the full box diagonal covers the box's cross-section at
            // any angle; clipping trims the excess.
            float side = extents.magnitude * 2f;
            Vector3 right = head.right * side;
            Vector3 up = head.up * side;
            // Example: depths 1 to 3 with spacing 0.875 give slices at 1, 1.875 and 2.75, the last
            // 0.25 thick with fraction ≈ 0.29.
            for (float depth = first; depth < last; depth += layer.spacing)
            {
                float thickness = Mathf.Min(layer.spacing, last - depth);
                // Places the slice at the middle of its depth band.
                Vector3 sliceCentre = box.center + forward * (depth + thickness * 0.5f - centre);
                AddSlice(box, sliceCentre, right, up, thickness / layer.spacing, local);
            }
        }
        layer.mesh.Clear();
        layer.mesh.SetVertices(vertices);
        layer.mesh.SetUVs(0, uv);
        layer.mesh.SetTriangles(triangles, 0);
    }

    private void AddSlice(Bounds box, Vector3 centre, Vector3 side, Vector3 up, float depthFraction,
        Matrix4x4 local)
    {
        polygon[0] = centre - side - up;
        polygon[1] = centre - side + up;
        polygon[2] = centre + side + up;
        polygon[3] = centre + side - up;
        int count = 4;
        for (int axis = 0; axis < 3 && count >= 3; axis++)
        {
            // Each axis clips against its min plane into clipped, then its max plane back into
            // polygon, stopping once under three vertices remain.
            count = Clip(polygon, count, clipped, axis, box.min[axis], 1f);
            count = Clip(clipped, count, polygon, axis, box.max[axis], -1f);
        }
        if (count < 3) return;
        int first = vertices.Count;
        // Fraction 0 maps to the first column centre, 0.5/16, and 1 to the last, 15.5/16.
        float depthU = (depthFraction * 15f + 0.5f) / 16f;
        for (int i = 0; i < count; i++)
        {
            vertices.Add(local.MultiplyPoint3x4(polygon[i]));
            float height = Mathf.Clamp01((polygon[i].y - box.min.y) / box.size.y);
            uv.Add(new Vector2(depthU, (height * 255f + 0.5f) / 256f));
        }
        // The clipped polygon is convex, so a fan from its first vertex triangulates it.
        for (int vertex = 1; vertex < count - 1; vertex++)
        {
            triangles.Add(first); triangles.Add(first + vertex); triangles.Add(first + vertex + 1);
        }
    }

    private static int Clip(Vector3[] source, int count, Vector3[] result, int axis, float limit, float direction)
    {
        if (count == 0) return 0;
        int output = 0;
        Vector3 previous = source[count - 1];
        // Direction +1 keeps points at or above limit and −1 at or below, so distances ≥ 0 are
        // inside.
        float previousDistance = direction * (previous[axis] - limit);
        for (int i = 0; i < count; i++)
        {
            Vector3 current = source[i];
            float currentDistance = direction * (current[axis] - limit);
            // Strict tests add a crossing only when an edge truly changes side, so a vertex on the
            // plane is kept once.
            if ((previousDistance < 0f && currentDistance > 0f) || (previousDistance > 0f && currentDistance < 0f))
                result[output++] = Vector3.LerpUnclamped(previous, current,
                    previousDistance / (previousDistance - currentDistance));
            if (currentDistance >= 0f) result[output++] = current;
            previous = current;
            previousDistance = currentDistance;
        }
        return output;
    }

    private void OnDestroy()
    {
        roomFog?.Dispose();
        groundFog?.Dispose();
    }

    private void OnDisable()
    {
        // Material swaps are undone whenever the fog stops showing, including at the deadline.
        crystals.Restore();
    }
}

/// <summary>
/// Lowers energy item materials to just under the fog's render queues and turns on depth writing
/// for alpha-blended meshes, keeping what it changed so Restore can undo it.
/// </summary>
internal sealed class ParcelCrystalFog
{
    private const string DepthWrite = "_ZWrite";
    private const string DestinationBlend = "_DstBlend";

    /// <summary>
    /// examined stops rescans reprocessing renderers; copies shares one altered material per source
    /// and depth flag; changed keeps each renderer's original and replacement arrays.
    /// </summary>
    private readonly HashSet<Renderer> examined = new HashSet<Renderer>();
    private readonly Dictionary<(Material, bool), Material> copies = new Dictionary<(Material, bool), Material>();
    private readonly Dictionary<Renderer, (Material[] original, Material[] replacement)> changed = new Dictionary<Renderer, (Material[], Material[])>();

    internal void Refresh(Scene scene)
    {
        // Inactive objects and other scenes are skipped.
        foreach (FreedDeposit deposit in Object.FindObjectsByType<FreedDeposit>(FindObjectsSortMode.None))
            if (deposit.Resource == ResourceType.EnergyComponent && deposit.gameObject.scene == scene) Apply(deposit.transform);
        foreach (GenericPickup pickup in Object.FindObjectsByType<GenericPickup>(FindObjectsSortMode.None))
            if (pickup.Resource == ResourceType.EnergyComponent && pickup.gameObject.scene == scene) Apply(pickup.transform);
        foreach (ResourcePickup pickup in Object.FindObjectsByType<ResourcePickup>(FindObjectsSortMode.None))
            if (pickup.Type == ResourceType.EnergyComponent && pickup.gameObject.scene == scene) Apply(pickup.transform);
    }

    /// <summary>
    /// Example: queue 3000, ZWrite 0 and OneMinusSrcAlpha is true; an additive destination of One
    /// is false.
    /// </summary>
    internal static bool NeedsDepth(int queue, float depthWrite, BlendMode destination) =>
        queue > 2500 && depthWrite < 0.5f && destination == BlendMode.OneMinusSrcAlpha;

    private void Apply(Transform root)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!examined.Add(renderer)) continue;
            // Depth writing is only added for mesh and skinned mesh renderers.
            bool isMesh = renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
            Material[] original = renderer.sharedMaterials;
            Material[] replacement = null;
            for (int i = 0; i < original.Length; i++)
            {
                Material source = original[i];
                if (source == null) continue;
                // Example: queue 3000 becomes 3997, below both fog queues; 2000 stays unchanged.
                int queue = Mathf.Min(source.renderQueue, ParcelFog.GroundRenderQueue - 2);
                bool depth = isMesh && source.HasProperty(DepthWrite) &&
                    source.HasProperty(DestinationBlend) &&
                    NeedsDepth(queue, source.GetFloat(DepthWrite), (BlendMode)source.GetInt(DestinationBlend));
                // A material needing neither change keeps its slot, and the array is cloned only
                // on the first change.
                if (!depth && queue == source.renderQueue) continue;
                var key = (source, depth);
                if (!copies.TryGetValue(key, out Material copy))
                {
                    copy = new Material(source)
                    {
                        hideFlags = HideFlags.DontSave,
                        renderQueue = queue
                    };
                    if (depth) copy.SetFloat(DepthWrite, 1f);
                    copies.Add(key, copy);
                }
                if (replacement == null) replacement = (Material[])original.Clone();
                replacement[i] = copy;
            }
            if (replacement == null) continue;
            renderer.sharedMaterials = replacement;
            // examined ensures each renderer is recorded once, so Add meets no duplicate key.
            changed.Add(renderer, (original, replacement));
        }
    }

    internal void Restore()
    {
        foreach (var record in changed)
        {
            Renderer renderer = record.Key;
            if (renderer == null) continue;
            Material[] current = renderer.sharedMaterials;
            (Material[] original, Material[] replacement) = record.Value;
            bool restored = false;
            for (int i = 0; i < Mathf.Min(replacement.Length, current.Length); i++)
                if (original[i] != replacement[i] && current[i] == replacement[i])
                {
                    current[i] = original[i];
                    restored = true;
                }
            if (restored) renderer.sharedMaterials = current;
        }
        changed.Clear();
        examined.Clear();
        // Clearing everything lets the next Refresh redo every renderer from scratch.
        foreach (Material copy in copies.Values) Object.Destroy(copy);
        copies.Clear();
    }
}
