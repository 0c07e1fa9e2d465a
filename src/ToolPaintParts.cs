/*
 * Chooses which material slots of a held tool's renderers may be painted and returns them as a map
 * from renderer to submesh indices. Prepare keeps renderers with a paintable material and no
 * grip-named or preserved node up to the item root. It then marks materials or nodes named as
 * working parts; failing that, it cuts headed tools by a plane facing away from the primary grip,
 * and paints the largest renderer of any other tool. The plane cut can give a renderer a mesh copy
 * with its paintable submeshes split in two and a duplicated material appended. Installed copies
 * are added to ownedMeshes, and unused copies are destroyed here.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EndlessContainment;

/// <summary>Finds the contact end, including models that merge head and grip in one prop.</summary>
internal static class ToolPaintParts
{
    private static readonly string[] workingParts = { "head", "blade", "scoop", "spade", "bucket", "drillbit", "bit", "ram", "jaws", "claw", "nozzle", "muzzle", "wreckerball", "strikingface", "hammerface" };
    private static readonly string[] grips = { "handle", "handgrip", "grip", "shaft", "strap", "wood", "rubber" };

    private static bool Named(string name, string[] parts)
    {
        // Parts of four letters or fewer must equal a whole word or end the name key, so "ram" is
        // not found inside "frame". Longer parts may appear anywhere in the key.
        string[] words = (name ?? "").Split(new[] { ' ', '_', '-', '.', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        string key = RoomScene.NameKey(name);
        return parts.Any(part => part.Length <= 4
            ? words.Any(word => string.Equals(word, part, StringComparison.OrdinalIgnoreCase))
              || key.EndsWith(part, StringComparison.Ordinal)
            : key.Contains(part));
    }

    internal static bool ProtectedPart(string name) => Named(name, grips);

    private static bool NamedHead(Renderer renderer, Transform root, Material material)
    {
        // The material name decides first. Then nodes are checked from the renderer upward,
        // excluding the root, so a grip name nearer the renderer overrides a working-part name
        // higher up, and nodes whose key starts with "pfitem" never count as working parts.
        if (Named(material.name, workingParts)) return true;
        for (Transform node = renderer.transform;
             node != null && node != root;
             node = node.parent)
        {
            if (ProtectedPart(node.name)) return false;
            if (Named(node.name, workingParts)
                && !RoomScene.NameKey(node.name).StartsWith("pfitem", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    internal static bool ProtectedBranch(Renderer renderer, Transform root)
    {
        // Any grip-named or preserved node between the renderer and the root excludes the whole
        // renderer.
        for (Transform node = renderer.transform;
             node != null && node != root;
             node = node.parent)
            if (ProtectedPart(node.name) || ToolPaint.Preserve(node.name)) return true;
        return false;
    }

    internal static Dictionary<Renderer, int[]> Prepare(HeldItem item, List<Mesh> ownedMeshes)
    {
        var parts = new Dictionary<Renderer, int[]>();
        Transform root = item.transform;
        // Includes inactive children, but only mesh and skinned renderers.
        Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true)
            .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer)
                && !ProtectedBranch(r, root)
                && r.sharedMaterials.Any(ToolPaint.Paintable))
            .ToArray();
        if (renderers.Length == 0) return parts;

        // Named working parts win. Headed tools without them are cut across, away from the
        // held grip; any other tool paints its largest renderer.
        bool named = renderers.Any(r => r.sharedMaterials.Any(m => ToolPaint.Paintable(m) && NamedHead(r, root, m)));
        bool head = item is Pickaxe || item is Shovel || item is Chisel || item is Maddock || item is Hammer;
        if (!named && head)
        {
            MarkGripEnd(item, renderers, parts, ownedMeshes);
            return parts;
        }
        // With no named parts, the renderer with the largest local bounds diagonal is the one
        // painted.
        Renderer housing = named ? null
            : renderers.OrderByDescending(r => r.localBounds.size.sqrMagnitude).First();
        foreach (Renderer renderer in renderers)
        {
            Material[] materials = renderer.sharedMaterials;
            // Keeps the indices of paintable materials that qualify under the chosen rule.
            int[] active = Enumerable.Range(0, materials.Length)
                .Where(i => ToolPaint.Paintable(materials[i])
                    && (named ? NamedHead(renderer, root, materials[i]) : renderer == housing))
                .ToArray();
            if (active.Length != 0) parts[renderer] = active;
        }
        return parts;
    }

    private static void MarkGripEnd(HeldItem item, Renderer[] renderers,
                                    Dictionary<Renderer, int[]> parts, List<Mesh> ownedMeshes)
    {
        // Merges the eight corners of every renderer's local bounds, mapped into item space, into
        // one box for the whole model.
        Bounds bounds = new Bounds();
        bool first = true;
        foreach (Renderer renderer in renderers)
        {
            Bounds local = renderer.localBounds;
            Matrix4x4 map = item.transform.worldToLocalMatrix * renderer.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                Vector3 point = map.MultiplyPoint3x4(corner);
                if (first)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    first = false;
                }
                else bounds.Encapsulate(point);
            }
        }

        // The grip position in item space, or the item origin when there is no primary grip.
        Vector3 grip = item.PrimaryGripTransform != null
            ? item.transform.InverseTransformPoint(item.PrimaryGripTransform.position) : Vector3.zero;
        Vector4 plane = HeadPlane(bounds, grip);
        foreach (Renderer renderer in renderers)
        {
            int[] active = SplitHead(renderer, item.transform, plane, ownedMeshes);
            if (active.Length != 0) parts[renderer] = active;
        }
    }

    /// <summary>
    /// Returns a plane as normal xyz and offset w; a point is on the head side when dot(normal,
    /// point) ≥ w. The grip-to-centre direction picks the axis when it is longer than a fifth of
    /// the largest box side (0.04 squared); otherwise the box shape decides.
    /// </summary>
    internal static Vector4 HeadPlane(Bounds bounds, Vector3 grip)
    {
        Vector3 direction = bounds.center - grip;
        float extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        Vector3 normal = UniformMesh.ClosestAxis(
            direction.sqrMagnitude > extent * extent * 0.04f
                ? new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z))
                : bounds.size);
        int axis = normal.x > 0f ? 0 : normal.y > 0f ? 1 : 2;
        // The sign makes the normal point away from the grip.
        float sign = grip[axis] <= bounds.center[axis] ? 1f : -1f;
        normal *= sign;

        // Keep roughly the outer third of the model, counted from the end away from the grip.
        float workFace = sign > 0f ? bounds.max[axis] : -bounds.min[axis];
        // Example along y with bounds 0 to 1 and the grip at 0.1: sign +1, work face 1, w = 0.68,
        // so y ≥ 0.68 is head. With sign −1, negating min keeps the same test on the low end.
        return new Vector4(normal.x, normal.y, normal.z,
                           workFace - bounds.size[axis] * 0.32f);
    }

    // Emits the paintable submeshes lying on the normal's positive side and leaves grip
    // materials on the original mesh. Vertex positions stay unchanged, including deformations.
    private static int[] SplitHead(Renderer renderer, Transform root, Vector4 plane,
                                    List<Mesh> ownedMeshes)
    {
        // Takes the mesh from the skinned renderer, or from the mesh filter otherwise. A renderer
        // with neither gets nothing painted.
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
        Mesh source = skinned != null ? skinned.sharedMesh
            : filter != null ? filter.sharedMesh : null;
        if (source == null) return Array.Empty<int>();
        var materials = renderer.sharedMaterials.ToList();

        Matrix4x4 map = root.worldToLocalMatrix * renderer.localToWorldMatrix;
        var normal = new Vector3(plane.x, plane.y, plane.z);
        // Turns the plane normal into renderer space, so the box half-extents project onto it as
        // normalRadius.
        Vector3 normalInLocal = map.transpose.MultiplyVector(normal);
        Bounds local = renderer.localBounds;
        Vector3 extent = local.extents;
        float normalRadius = Mathf.Abs(normalInLocal.x) * extent.x
            + Mathf.Abs(normalInLocal.y) * extent.y + Mathf.Abs(normalInLocal.z) * extent.z;
        float normalCentre = Vector3.Dot(normal, map.MultiplyPoint3x4(local.center));
        // A box wholly behind the plane paints nothing. One wholly in front paints every paintable
        // slot without copying the mesh.
        if (normalCentre + normalRadius < plane.w) return Array.Empty<int>();
        if (normalCentre - normalRadius >= plane.w)
            return Enumerable.Range(0, materials.Count)
                .Where(i => ToolPaint.Paintable(materials[i])).ToArray();

        var active = new List<int>();
        Mesh copy = null;
        try
        {
            // Unreadable meshes are read back through UniformMesh.ReadMesh. Readable ones are
            // simply duplicated.
            copy = source.isReadable
                ? UnityEngine.Object.Instantiate(source) : UniformMesh.ReadMesh(source);
            if (copy == null) return Array.Empty<int>();
            Vector3[] points = copy.vertices;
            // Splitting needs one material per submesh, because the appended submesh's index must
            // equal the material count.
            bool aligned = materials.Count == source.subMeshCount;
            for (int i = 0; i < points.Length; i++) points[i] = map.MultiplyPoint3x4(points[i]);

            int count = Math.Min(source.subMeshCount, materials.Count);
            for (int i = 0; i < count; i++)
            {
                if (!ToolPaint.Paintable(materials[i])
                    || copy.GetTopology(i) != MeshTopology.Triangles) continue;
                int[] triangles = copy.GetTriangles(i);
                var keep = new List<int>();
                var leave = new List<int>();
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                    Vector3 centroid = (points[a] + points[b] + points[c]) / 3f;
                    // Each triangle is sorted by its centroid, so a triangle crossing the plane
                    // goes whole to one side.
                    List<int> destination = Vector3.Dot(normal, centroid) >= plane.w ? keep : leave;
                    destination.Add(a); destination.Add(b); destination.Add(c);
                }
                if (keep.Count == 0) continue;
                // A submesh lying wholly on the head side is marked by its own index without
                // splitting.
                if (leave.Count == 0) active.Add(i);
                else if (aligned)
                {
                    // The original submesh keeps the grip triangles. A new last submesh takes the
                    // head triangles with a copy of the same material, and only that new index is
                    // painted.
                    int appended = materials.Count;
                    copy.subMeshCount = appended + 1;
                    copy.SetTriangles(leave, i, false);
                    copy.SetTriangles(keep, appended, false);
                    materials.Add(materials[i]);
                    active.Add(appended);
                }
            }

            // The copy is installed only if a submesh was appended; otherwise finally destroys it.
            if (copy.subMeshCount != source.subMeshCount)
            {
                copy.hideFlags = HideFlags.DontSave;
                if (skinned != null) skinned.sharedMesh = copy;
                else filter.sharedMesh = copy;
                renderer.sharedMaterials = materials.ToArray();
                ownedMeshes.Add(copy);
                // Clearing the reference keeps finally from destroying the installed mesh.
                copy = null;
            }
            return active.ToArray();
        }
        catch (Exception ex)
        {
            // On failure this renderer gets no paintable slots, and any indices collected so far
            // are dropped.
            Plugin.Log?.LogWarning((object)$"Could not isolate the working end of {source.name}. {ex.Message}");
            return Array.Empty<int>();
        }
        finally
        {
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }
    }
}
