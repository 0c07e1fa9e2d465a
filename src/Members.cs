/*
 * Darkens level surfaces and the room during a lantern refuge event. RefugeEggShadow collects
 * renderers from the egg terrain, shell, membrane and tendrils, and keeps a Skin record for each.
 * On every Render call it either swaps a renderer's materials to opaque black or drives a child
 * coating mesh whose per-vertex UVs pick an opacity from a 256-texel alpha ramp. The collection is
 * rescanned on a timer or when chunks, shell or batch report changes. RefugeRoomLight lowers post
 * exposure through a global URP volume, or halves fixture lights when the camera renders no
 * post-processing; both must be disposed to restore the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment;

/// <summary>
/// Field and Method throw instead of returning null, so a missing member fails at lookup rather
/// than later at use.
/// </summary>
internal static class Members
{
    internal static FieldInfo Field<T>(string name)
        => AccessTools.Field(typeof(T), name)
           ?? throw new MissingFieldException(typeof(T).FullName, name);

    internal static MethodInfo Method<T>(string name)
        => AccessTools.Method(typeof(T), name)
           ?? throw new MissingMethodException(typeof(T).FullName, name);

    /// <summary>
    /// Lazily yields matching components under every root of the scene, inactive objects included.
    /// </summary>
    internal static IEnumerable<T> InScene<T>(this Scene scene) where T : Component
    {
        foreach (var root in scene.GetRootGameObjects())
        foreach (var component in root.GetComponentsInChildren<T>(true))
            yield return component;
    }
}

internal sealed class RefugeEggShadow : IDisposable
{
    /// <summary>
    /// Per-renderer state: points holds the unshifted local vertices used for exposure sampling, uv
    /// is the per-vertex opacity buffer, original keeps the materials replaced by black, indices is
    /// the summed index count used to detect edits, and uniform caches one opacity shared by all
    /// vertices, or -1 when they differ.
    /// </summary>
    private sealed class Skin
    {
        internal Mesh source;
        internal Mesh overlay;
        internal MeshRenderer draw;
        internal Vector3[] points;
        internal Vector2[] uv;
        internal Material[] original;
        internal uint indices;
        internal int uniform = -1;
    }

    private Material masked, dark;
    private Texture2D alpha;
    private EggTerrain terrain;
    private EggShellManager shell;
    private EggMembrane membrane;
    private readonly Dictionary<MeshRenderer, Skin> skins = new();
    /// <summary>
    /// Rebuilt on every scan; any renderer in skins that is not in live gets its record destroyed.
    /// </summary>
    private readonly HashSet<MeshRenderer> live = new();
    private readonly HashSet<Transform> rebuilt = new();
    private readonly List<MeshRenderer> unused = new();
    private readonly List<LanternRefugeEvent.LightSource> nearby = new();
    private float refreshAt;
    private bool shellChanged, batchChanged, initialized;

    /// <summary>
    /// Subscribes to a static event, which keeps this instance reachable until Dispose
    /// unsubscribes.
    /// </summary>
    internal RefugeEggShadow()
    {
        EggTerrainChunk.MeshBuilt += TerrainChanged;
    }

    private void TerrainChanged(EggTerrainChunk chunk)
    {
        if (chunk?.Transform != null) rebuilt.Add(chunk.Transform);
    }

    internal void ShellChanged() => shellChanged = true;
    internal void BatchChanged(EggTerrain egg)
    {
        if (egg == terrain) batchChanged = true;
    }

    internal void Render(Scene scene, IReadOnlyList<LanternRefugeEvent.LightSource> lights, float fade)
    {
        if (!initialized) Initialize();
        if (masked == null && dark == null) return;
        float now = Time.unscaledTime;
        // Rescans at most every 0.3 seconds of unscaled time, or at once when a chunk, the shell
        // or the batch flagged a change.
        if (now >= refreshAt || rebuilt.Count > 0 || shellChanged || batchChanged)
        {
            refreshAt = now + 0.3f;
            FindSkins(scene);
        }
        foreach (var (renderer, skin) in skins)
        {
            if (renderer == null) continue;
            // Hidden or inactive sources only hide their coating; their material state is left
            // until they are painted again.
            if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy)
            {
                Paint(renderer, skin, lights, fade);
            }
            else if (skin.draw != null)
            {
                skin.draw.enabled = false;
            }
        }
    }

    private void Initialize()
    {
        initialized = true;
        dark = HazardSurface.Create("Lantern Refuge opaque black", Color.black, false, true);
        alpha = new(256, 1, TextureFormat.RGBA32, false, true)
        {
            name = "Lantern Refuge opacity",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        var pixels = new Color32[256];
        // Texel i carries alpha i, so the U coordinate alone selects an opacity from 0 to 255.
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(255, 255, 255, (byte)i);
        alpha.SetPixels32(pixels);
        alpha.Apply(false, true);
        masked = HazardSurface.CreateMasked("Lantern Refuge penumbra", alpha, Color.black, 3100);
    }

    private void FindSkins(Scene scene)
    {
        // Scene lookups are cached and repeated only while the result is still null.
        if (terrain == null) terrain = Members.InScene<EggTerrain>(scene).FirstOrDefault();
        if (shell == null) shell = Members.InScene<EggShellManager>(scene).FirstOrDefault();
        if (membrane == null) membrane = Members.InScene<EggMembrane>(scene).FirstOrDefault();

        live.Clear();
        if (terrain != null)
        {
            if (terrain.BatchedRenderer != null) Add(terrain.BatchedRenderer, batchChanged);
            if (terrain.Chunks != null)
            {
                foreach (var chunk in terrain.Chunks)
                    if (chunk?.Transform != null && chunk.Transform.TryGetComponent(out MeshRenderer renderer))
                        Add(renderer, rebuilt.Contains(chunk.Transform));
            }
        }
        if (shell != null)
        {
            // Only shell renderers with the rendering-layer bit of value 2 set are collected.
            foreach (var renderer in shell.GetComponentsInChildren<MeshRenderer>(true))
                if ((renderer.renderingLayerMask & 2u) != 0)
                    Add(renderer, shellChanged);
        }
        if (membrane?.Membrane != null && membrane.Membrane.TryGetComponent(out MeshRenderer egg))
            Add(egg, false);
        if (Facility.Instance?.Tendrils != null)
        {
            foreach (var tendril in Facility.Instance.Tendrils.GetComponentsInChildren<TendrilPiece>())
                if (tendril.TryGetComponent(out MeshRenderer renderer))
                    Add(renderer, false);
        }

        // Change flags are cleared after the scan, so each reported change forces exactly one
        // rebuild.
        rebuilt.Clear();
        shellChanged = batchChanged = false;
        // Stale keys are gathered into a separate list because removing from skins while
        // enumerating it would throw.
        unused.Clear();
        foreach (var pair in skins)
            if (!live.Contains(pair.Key)) unused.Add(pair.Key);
        foreach (var renderer in unused)
        {
            DestroySkin(renderer, skins[renderer]);
            skins.Remove(renderer);
        }
    }

    private void Add(MeshRenderer renderer, bool rebuild)
    {
        // Coatings are parented under their sources and copy their rendering layer mask, so a
        // shell scan finds them too; skipping masked renderers keeps coatings from being coated.
        if (masked != null && renderer.sharedMaterial == masked) return;
        if (!renderer.TryGetComponent(out MeshFilter filter)) return;
        var mesh = filter.sharedMesh;
        if (mesh == null || mesh.vertexCount == 0 || mesh.subMeshCount == 0) return;

        live.Add(renderer);
        uint indexCount = 0;
        for (int i = 0; i < mesh.subMeshCount; i++)
            indexCount += mesh.GetIndexCount(i);
        if (skins.TryGetValue(renderer, out var existing))
        {
            // The record is kept when mesh and index count match; points is null until a coating
            // exists, so the vertex check then compares the count with itself and passes.
            if (!rebuild && mesh == existing.source
                && mesh.vertexCount == (existing.points?.Length ?? mesh.vertexCount)
                && indexCount == existing.indices) return;
            DestroySkin(renderer, existing);
        }
        skins[renderer] = new Skin { source = mesh, indices = indexCount };
    }

    private void MakeOverlay(MeshRenderer source, Skin skin)
    {
        var mesh = skin.source;
        // Unreadable or empty meshes get no coating, and Paint falls back to whole-renderer black
        // swapping.
        if (masked == null || !mesh.isReadable || skin.indices == 0) return;
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var points = (Vector3[])vertices.Clone();
        if (normals.Length == vertices.Length)
        {
            // The coating is pushed along normals; dividing by the X scale keeps the world offset
            // near 0.004, so at scale 2 the local push is 0.002.
            float push = 0.004f / Mathf.Max(0.001f,
                Mathf.Abs(source.transform.lossyScale.x));
            for (int i = 0; i < vertices.Length; i++)
                points[i] += normals[i] * push;
        }
        var overlay = new Mesh
        {
            name = "Lantern Refuge surface",
            indexFormat = mesh.indexFormat,
            hideFlags = HideFlags.DontSave
        };
        overlay.MarkDynamic();
        overlay.vertices = points;
        if (normals.Length == vertices.Length) overlay.normals = normals;
        overlay.triangles = mesh.triangles;

        var go = new GameObject("Lantern Refuge coating") { layer = source.gameObject.layer };
        // Parenting without keeping world position lets the copied local vertices line up with the
        // source mesh.
        go.transform.SetParent(source.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = overlay;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = masked;
        renderer.renderingLayerMask = source.renderingLayerMask;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Unshifted vertices are kept, so exposure is sampled on the real surface rather than the
        // pushed coating.
        skin.points = vertices;
        skin.uv = new Vector2[vertices.Length];
        skin.overlay = overlay;
        skin.draw = renderer;
    }

    private void Paint(MeshRenderer source, Skin skin, IReadOnlyList<LanternRefugeEvent.LightSource> lights, float fade)
    {
        var bounds = source.bounds;
        nearby.Clear();
        foreach (var light in lights)
            if (bounds.SqrDistance(light.position) < LanternRefugeEvent.Radius * LanternRefugeEvent.Radius) nearby.Add(light);
        // Zero fade restores the original materials; full fade with no light in reach swaps to
        // opaque black, which needs dark to exist.
        if (fade <= 0f || (fade >= 1f && nearby.Count == 0 && dark != null))
        {
            SetBlack(source, skin, fade >= 1f);
            if (skin.draw != null) skin.draw.enabled = false;
            return;
        }
        if (skin.draw == null) MakeOverlay(source, skin);
        // Without a coating only whole-renderer black is possible, chosen when fully faded and the
        // bounds centre is almost unlit.
        if (skin.draw == null)
        {
            SetBlack(source, skin, fade >= 1f && LanternRefugeEvent.Exposure(bounds.center, nearby) <= 0.002f);
            return;
        }

        bool dirty = false;
        int minimum = 255, maximum = 0;
        // With no nearby lights every vertex shares the fade's opacity, for example fade 0.5 gives
        // 128, and the buffer is refilled only when that value changes.
        if (nearby.Count == 0)
        {
            int value = Mathf.RoundToInt(fade * 255f);
            minimum = maximum = value;
            if (skin.uniform != value)
            {
                Array.Fill(skin.uv, MaskUv(value));
                dirty = true;
                skin.uniform = value;
            }
        }
        else
        {
            var world = source.localToWorldMatrix;
            for (int i = 0; i < skin.points.Length; i++)
            {
                float exposure = LanternRefugeEvent.Exposure(world.MultiplyPoint3x4(skin.points[i]), nearby);
                int opacity = Mathf.RoundToInt(LanternRefugeEvent.ShadowOpacity(fade, exposure) * 255f);
                minimum = Math.Min(minimum, opacity);
                maximum = Math.Max(maximum, opacity);
                var uv = MaskUv(opacity);
                if (skin.uv[i] != uv)
                {
                    skin.uv[i] = uv;
                    dirty = true;
                }
            }
            // Records a shared value so a later uniform pass can skip refilling when it matches.
            skin.uniform = minimum == maximum ? minimum : -1;
        }
        if (dirty) skin.overlay.uv = skin.uv;
        // A coating that is opaque everywhere is replaced by swapping the source to dark; one that
        // is fully transparent, with maximum 0, is simply hidden.
        bool opaque = minimum == 255 && dark != null;
        SetBlack(source, skin, opaque);
        skin.draw.enabled = !opaque && maximum != 0;
    }

    /// <summary>
    /// Samples the texel centre: opacity 128 gives U = 128.5 / 256, about 0.502, whose alpha is
    /// 128.
    /// </summary>
    internal static Vector2 MaskUv(int opacity)
        => new((opacity + 0.5f) / 256f, 0.5f);

    /// <summary>
    /// Originals are saved only on the first swap, because a renderer already showing dark returns
    /// early; they are put back only while dark is still its first material.
    /// </summary>
    private void SetBlack(Renderer renderer, Skin skin, bool black)
    {
        if (renderer == null) return;
        if (!black)
        {
            if (skin.original != null && renderer.sharedMaterial == dark)
                renderer.sharedMaterials = skin.original;
            skin.original = null;
            return;
        }
        if (dark == null || renderer.sharedMaterial == dark) return;
        var materials = renderer.sharedMaterials;
        if (materials.Length == 0) return;
        skin.original = materials;
        renderer.sharedMaterials = Enumerable.Repeat(dark, materials.Length).ToArray();
    }

    private void DestroySkin(Renderer renderer, Skin skin)
    {
        // Materials are restored before the coating is destroyed, so a dropped renderer never
        // stays black.
        SetBlack(renderer, skin, false);
        if (skin.draw != null)
        {
            skin.draw.enabled = false;
            UnityEngine.Object.Destroy(skin.draw.gameObject);
        }
        if (skin.overlay != null) UnityEngine.Object.Destroy(skin.overlay);
    }

    public void Dispose()
    {
        // Unsubscribing first stops chunk rebuilds from reaching a disposed instance.
        EggTerrainChunk.MeshBuilt -= TerrainChanged;
        foreach (var pair in skins) DestroySkin(pair.Key, pair.Value);
        skins.Clear();
        if (masked != null) UnityEngine.Object.Destroy(masked);
        if (dark != null) UnityEngine.Object.Destroy(dark);
        if (alpha != null) UnityEngine.Object.Destroy(alpha);
    }
}

internal sealed class RefugeRoomLight : IDisposable
{
    private readonly Scene scene;
    private UnityEngine.Rendering.Volume volume;
    private UnityEngine.Rendering.VolumeProfile profile;
    private readonly Dictionary<Light, float> fixtures = new();
    private bool dimmedFixtures;
    private Camera lastCamera;

    internal RefugeRoomLight(Scene scene) { this.scene = scene; }

    internal void Render()
    {
        var camera = Player.Local?.ViewCamera;
        // Work is done only when the local view camera changes; later calls with the same camera
        // return at once.
        if (camera == null || camera == lastCamera) return;
        lastCamera = camera;
        var data = camera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        // The mask is zero when the camera has no URP data or post-processing is off.
        int mask = data != null && data.renderPostProcessing ? data.volumeLayerMask.value : 0;
        if (mask == 0)
        {
            // A volume would have no effect here, so it is switched off and fixture lights are
            // dimmed instead.
            if (volume != null) volume.enabled = false;
            DimFixtures();
            return;
        }
        RestoreFixtures();
        if (volume == null)
        {
            var go = new GameObject("Lantern Refuge ambient dimming");
            // Moved into the event's scene so the volume unloads with it.
            SceneManager.MoveGameObjectToScene(go, scene);
            volume = go.AddComponent<UnityEngine.Rendering.Volume>();
            volume.isGlobal = true;
            volume.priority = 80;
            profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            var adjustments = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(false);
            // Post exposure is set 0.8 below the value in the volume stack when the volume is
            // first built, or to -0.8 if the stack has none; later changes to that value are not
            // followed.
            float exposure = UnityEngine.Rendering.VolumeManager.instance.stack
                .GetComponent<UnityEngine.Rendering.Universal.ColorAdjustments>()
                ?.postExposure.value ?? 0f;
            adjustments.postExposure.Override(exposure - 0.8f);
            volume.sharedProfile = profile;
        }
        // The volume goes on the lowest layer in the camera's volume mask, so the camera picks it
        // up; mask 0b1010 puts it on layer 1.
        for (int layer = 0; layer < 32; layer++)
        {
            if ((mask & (1 << layer)) == 0) continue;
            volume.gameObject.layer = layer;
            break;
        }
        volume.enabled = true;
    }

    private void DimFixtures()
    {
        // Runs once until restored; each enabled light stores its first intensity, so dimming
        // cannot compound: 2.0 becomes 1.0 and is later restored to 2.0.
        if (dimmedFixtures) return;
        dimmedFixtures = true;
        foreach (var fixture in Members.InScene<IncrementalBakeLight>(scene))
            foreach (var light in fixture.GetComponentsInChildren<Light>(true))
                if (light != null && light.enabled && !fixtures.ContainsKey(light))
                {
                    fixtures.Add(light, light.intensity);
                    light.intensity *= 0.5f;
                }
    }

    private void RestoreFixtures()
    {
        // Lights destroyed since dimming are skipped.
        foreach (var pair in fixtures)
            if (pair.Key != null) pair.Key.intensity = pair.Value;
        fixtures.Clear();
        dimmedFixtures = false;
    }

    public void Dispose()
    {
        RestoreFixtures();
        if (volume != null)
        {
            volume.enabled = false;
            UnityEngine.Object.Destroy(volume.gameObject);
        }
        if (profile != null)
        {
            // Components added through the profile are separate objects and are destroyed along
            // with it.
            foreach (var component in profile.components) UnityEngine.Object.Destroy(component);
            UnityEngine.Object.Destroy(profile);
        }
    }
}
