/*
 * Draws a player's floor claim as a projected handprint decal, a red light-pool decal and a point
 * light, all kept on the surface the claim stands on. ClaimMark.Render runs once per frame with a
 * destination surface. It moves the pose through UpdatePose and eases opacity and warning through
 * FloorClaimEvent.Appearance. It rebuilds the two ProjectedMark meshes only when growth, curl,
 * support or pose change past small thresholds. ClaimSurface stores its point in the local space
 * of a lift, bridge deck or moving body, and writes a network id so peers can rebuild the same
 * frame. ClaimGround runs the raycasts that pick walkable footing and limit which colliders a
 * projection may land on.
 */
using System.Reflection;
using System.Collections.Generic;
using KinematicCharacterController;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;

namespace EndlessContainment;

/// <summary>Handprint with curling fingertips, a red light pool on the surface, and a warning lamp.</summary>
internal sealed class ClaimMark : System.IDisposable
{
    /// <summary>
    /// Opacity is quantised into these steps so the handprint mesh is rebuilt only when a step
    /// changes. Opacity 0.25 gives RoundToInt(32.25) = 32, so the diameter is 2.1 * 32 / 129, about
    /// 0.52.
    /// </summary>
    internal const int GrowthSteps = 129;
    internal const float LightRadius = 0.5f;
    private readonly GameObject root;
    private readonly ProjectedMark hand;
    private readonly ProjectedMark pool;
    private readonly Light light;
    /// <summary>
    /// Turns the starting heading per player by (player % 17) * 21 degrees, which ranges from 0 to
    /// 336. For example, player 20 gives 3 * 21 = 63 degrees.
    /// </summary>
    private readonly float turn;
    private ClaimSurface current;
    /// <summary>
    /// The heading is kept in the local space of the current frame, so a rotating lift or mover
    /// turns the print with it.
    /// </summary>
    private Transform headingFrame;
    private Vector3 localHeading;
    private Vector3 point;
    private Vector3 normal;
    private Vector3 direction;
    /// <summary>
    /// These hold the pose used by the last handprint projection and are compared against the
    /// current pose to decide whether to reproject.
    /// </summary>
    private Vector3 projectedPoint;
    private Vector3 projectedNormal;
    private Vector3 projectedDirection;
    private Vector3 lastPoolPoint;
    private Vector3 lastPoolNormal;
    private Collider support;
    private Collider projectedSupport;
    private Collider poolSupport;
    private float markOpacity;
    /// <summary>
    /// The -1 sentinels differ from every real step and curl, so the first visible frame always
    /// projects.
    /// </summary>
    private int lastGrowth = -1;
    private float lastCurl = -1f;
    private float warning;
    /// <summary>
    /// Stays false until the first Render, which snaps straight to the destination instead of
    /// travelling there.
    /// </summary>
    private bool positioned;
    private bool poolDrawn;

    internal ClaimMark(Transform parent, Texture2D handprint, Texture2D lightPool, uint player)
    {
        turn = player % 17u * 21f;
        root = new GameObject("Floor Claim handprint");
        root.transform.SetParent(parent, false);
        // The hand uses a 14-cell grid and the pool a coarser 6-cell grid, with queues 3110 and
        // 3111 ordering them. Create returns null when no material can be made, so Render
        // null-checks both marks.
        hand = ProjectedMark.Create(root.transform, "Handprint", handprint, 14, 3110);
        pool = ProjectedMark.Create(root.transform, "Red light on surface", lightPool, 6, 3111);
        GameObject lampObject = new GameObject("Floor Claim warning lamp");
        lampObject.transform.SetParent(root.transform, false);
        light = lampObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new(1f, 0.022f, 0.038f);
        light.range = LightRadius;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        // The layer mask is set both on the Light and on its URP additional data, so renderers on
        // any rendering layer receive it.
        light.renderingLayerMask = RenderingLayerMask.everything;
        light.GetUniversalAdditionalLightData().renderingLayers = RenderingLayerMask.everything;
        light.bounceIntensity = 0f;
        // The light stays off until Render sees a positive warning strength.
        light.enabled = false;
    }

    /// <summary>
    /// Call once per frame. It returns the eased warning, which is also what drives finger curl,
    /// light and pool. Appearance receives the previous opacity and warning, so the easing depends
    /// on these fields carrying over between calls.
    /// </summary>
    internal float Render(ClaimSurface destination, bool travelling, float age, float build)
    {
        UpdatePose(destination, travelling);
        (markOpacity, warning) = FloorClaimEvent.Appearance(age, build, markOpacity, warning);
        float strength = Mathf.SmoothStep(0f, 1f, warning);
        // Lifts the lamp 0.09 along the normal so it sits just above the surface it lights.
        light.transform.position = point + normal * 0.09f;
        light.enabled = strength > 0f;
        light.intensity = strength * 7f;
        int step = GrowthStep(markOpacity);
        float curl = Grasp(warning);
        if (hand != null)
        {
            // Invariant: looking behind a partial handprint must draw the whole
            // already-claimed prefix, not just the newest palm. Unseen dynamic
            // meshes retain their previous vertices, so this remains cheap.
            hand.Show(new(0f, 0f, 0f, markOpacity * 0.92f), step > 0);
            // Reprojects only on a new growth step, a curl change over 0.022, a new support
            // collider, a move over 8 mm (0.008 squared = 0.000064), or a normal or heading turn
            // of roughly 2.6 degrees (dot below 0.999).
            if (step > 0 && (step != lastGrowth || Mathf.Abs(curl - lastCurl) > 0.022f ||
                             support != projectedSupport || (point - projectedPoint).sqrMagnitude > 0.000064f ||
                             Vector3.Dot(normal, projectedNormal) < 0.999f ||
                             Vector3.Dot(direction, projectedDirection) < 0.999f))
            {
                // The diameter grows linearly with the step, up to 2.1 at step 129. The lift of
                // 0.012 keeps the print off the surface.
                hand.Project(point, normal, direction, 2.1f * step / GrowthSteps, curl, 0.012f, support);
                lastGrowth = step;
                lastCurl = curl;
                projectedPoint = point;
                projectedNormal = normal;
                projectedDirection = direction;
                projectedSupport = support;
            }
        }
        if (pool != null)
        {
            pool.Show(new(1f, 0.015f, 0.027f, strength * 0.65f), strength > 0f);
            // The pool ignores growth and curl, so it reprojects only on first draw, a new
            // support, a 1 cm move (0.01 squared) or a normal change.
            if (strength > 0f && (!poolDrawn || support != poolSupport || (point - lastPoolPoint).sqrMagnitude > 0.0001f ||
                                  Vector3.Dot(normal, lastPoolNormal) < 0.999f))
            {
                // The pool uses a fixed world-based facing instead of the player heading, and sits
                // at lift 0.019, slightly above the hand's 0.012.
                pool.Project(point, normal, Facing(normal), 1f, 0f, 0.019f, support);
                lastPoolPoint = point;
                lastPoolNormal = normal;
                poolSupport = support;
                poolDrawn = true;
            }
        }
        return warning;
    }

    private void UpdatePose(ClaimSurface destination, bool travelling)
    {
        // The heading is re-derived from the previous frame's local heading first, so platform
        // rotation since the last frame is applied before any steering.
        if (headingFrame != null) direction = headingFrame.TransformDirection(localHeading);
        if (!positioned)
        {
            current = destination;
            // The first placement faces world forward projected onto the surface, rotated by the
            // per-player turn about the normal.
            direction = Quaternion.AngleAxis(turn, current.Normal) * Facing(current.Normal);
            positioned = true;
        }
        else if (travelling)
        {
            // Clamping dt to 0.08 limits how far a frame hitch can move the mark. The speed is 3.2
            // * 1.4 = 4.48 per second, so a 0.02 s frame moves about 0.09.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.08f);
            Vector3 from = current.Point,
                to = Vector3.MoveTowards(from, destination.Point,
                    dt * 3.2f * 1.4f);
            // The mark advances only if it moved over 1 mm and the new spot has footing. Otherwise
            // it stays on the current surface for this frame.
            if ((to - from).sqrMagnitude > 0.000001f && ClaimGround.FindFooting(to, out ClaimSurface segment))
            {
                Vector3 desired = Vector3.ProjectOnPlane(segment.Point - from, segment.Normal).normalized;
                current = segment;
                // The heading turns toward the travel direction at up to 10 radians per second
                // rather than snapping.
                if (desired.sqrMagnitude > 0.1f) direction = Vector3.RotateTowards(direction, desired, dt * 10f, 0f);
            }
        }
        else current = destination;
        point = current.Point;
        normal = current.Normal;
        support = current.Collider;
        // Surfaces rebuilt from the network may carry no collider. A footing ray within 0.15
        // (0.0225 = 0.15 squared) of the point then supplies one for projection filtering.
        if (support == null && ClaimGround.FindFooting(point, out ClaimSurface anchored) &&
            (point - anchored.Point).sqrMagnitude < 0.0225f) support = anchored.Collider;
        direction = Vector3.ProjectOnPlane(direction, normal).normalized;
        // If the heading was nearly parallel to the normal, projecting it gives almost nothing, so
        // it falls back to the world-based facing.
        if (direction.sqrMagnitude < 0.01f) direction = Facing(normal);
        headingFrame = current.Frame;
        localHeading = headingFrame != null ? headingFrame.InverseTransformDirection(direction) : direction;
        root.transform.position = point;
    }

    /// <summary>
    /// World forward is projected onto the surface plane. When the normal is close to forward, for
    /// example on a wall facing +Z, the projection collapses and world right is used instead.
    /// </summary>
    private static Vector3 Facing(Vector3 normal)
    {
        Vector3 forward = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        return forward.sqrMagnitude < 0.01f
            ? Vector3.ProjectOnPlane(Vector3.right, normal).normalized
            : forward;
    }

    internal static int GrowthStep(float progress) =>
        Mathf.RoundToInt(Mathf.Clamp01(progress) * GrowthSteps);

    /// <summary>
    /// Smoothstep of warning * 2.6, so curl is full from a warning of about 0.385. A warning of 0.2
    /// gives a weight of 0.52 and a curl of 0.2704 * 1.96, about 0.53.
    /// </summary>
    internal static float Grasp(float warning)
    {
        float weight = Mathf.Clamp01(warning * 2.6f);
        return weight * weight * (3f - 2f * weight);
    }

    /// <summary>
    /// Only UVs with y above 0.46 bend, and they bend fully from 0.97. Bent points are squeezed
    /// toward the centre line by up to 32% and pulled down by 0.19. With curl 1, (0.8, 1) becomes
    /// (0.704, 0.81).
    /// </summary>
    internal static Vector2 CurlFingers(Vector2 uv, float curl)
    {
        float local = Mathf.InverseLerp(0.46f, 0.97f, uv.y);
        float bend = curl * local * local * (3f - 2f * local);
        return new(0.5f + (uv.x - 0.5f) * (1f - 0.32f * bend), uv.y - 0.19f * bend);
    }

    /// <summary>
    /// Builds a 128x128 white texture whose alpha holds the print. It is created linear with no mip
    /// chain.
    /// </summary>
    internal static Texture2D Handprint()
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false, true)
        {
            name = "Floor Claim handprint",
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] pixels = new Color32[128 * 128];

        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Maps pixel indices onto the square from -1 to 1, so shape centres and sizes
                // below are in that space.
                Vector2 point = new(x / 127f * 2f - 1f, y / 127f * 2f - 1f);
                // The palm ellipse, combined by Max with five tapered finger segments and a lower
                // heel ellipse, so overlapping shapes merge instead of adding up.
                float hand = Ellipse(point, -0.04f, -0.26f, 0.42f, 0.37f);
                hand = Mathf.Max(hand, Finger(point, -0.33f, -0.30f, -0.73f, 0.09f, 0.125f));
                hand = Mathf.Max(hand, Finger(point, -0.30f, -0.02f, -0.49f, 0.59f, 0.10f));
                hand = Mathf.Max(hand, Finger(point, -0.12f, 0.04f, -0.19f, 0.86f, 0.095f));
                hand = Mathf.Max(hand, Finger(point, 0.08f, 0.04f, 0.12f, 0.77f, 0.091f));
                hand = Mathf.Max(hand, Finger(point, 0.27f, -0.06f, 0.42f, 0.53f, 0.083f));
                hand = Mathf.Max(hand, Ellipse(point, -0.015f, -0.51f, 0.27f, 0.28f));
                // Perlin grain scales alpha between 0.68 and 1 to break up the solid fill.
                float grain = Mathf.PerlinNoise(x * 0.13f, y * 0.13f);
                pixels[y * 128 + x] = new(255, 255, 255,
                    (byte)Mathf.RoundToInt(255f * hand * Mathf.Lerp(0.68f, 1f, grain)));
            }

        texture.SetPixels32(pixels);
        // Uploads without mipmaps and marks the texture no longer readable, releasing the CPU-side
        // pixel copy.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Returns 1 inside 0.72 of the normalised radius and 0 beyond 1.02, with a smooth edge between
    /// them.
    /// </summary>
    private static float Ellipse(Vector2 p, float x, float y, float width, float height)
    {
        Vector2 q = new((p.x - x) / width, (p.y - y) / height);
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1.02f, q.magnitude));
    }

    /// <summary>
    /// Measures distance to the nearest point on the segment from base to tip. The width tapers
    /// from 1.15 times at the base to 0.8 times at the tip, and the edge fades between 0.67 and
    /// 1.05 of that width.
    /// </summary>
    private static float Finger(Vector2 p, float x, float y, float tx, float ty, float width)
    {
        Vector2 start = new(x, y), target = new(tx, ty), line = target - start;
        float near = Mathf.Clamp01(Vector2.Dot(p - start, line) / line.sqrMagnitude);
        float distance = (p - (start + line * near)).magnitude / (width * Mathf.Lerp(1.15f, 0.8f, near));
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.67f, 1.05f, distance));
    }

    /// <summary>
    /// The alpha is (1 - r squared) squared, zero from radius 1 outward. The centre gives 255 and r
    /// squared = 0.5 gives 0.25 * 255, about 64.
    /// </summary>
    internal static Texture2D LightPool()
    {
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, false, true)
        {
            name = "Floor Claim light falloff",
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                Vector2 p = new(x / 63f * 2f - 1f, y / 63f * 2f - 1f);
                float light = Mathf.Clamp01(1f - p.sqrMagnitude);
                pixels[y * 64 + x] = new(255, 255, 255, (byte)Mathf.RoundToInt(255f * light * light));
            }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// A 1x64 column whose alpha falls linearly from 255 at index 0 to 0 at index 63.
    /// </summary>
    internal static Texture2D Gradient()
    {
        Texture2D texture = new(1, 64, TextureFormat.RGBA32, false, true)
        {
            name = "Floor Claim warning gradient",
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] pixels = new Color32[64];
        for (int i = 0; i < 64; i++)
            pixels[i] = new(255, 255, 255, (byte)Mathf.RoundToInt(255f * (1f - i / 63f)));
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    public void Dispose()
    {
        // Deactivating first hides the renderers and light at once, because Destroy takes effect
        // at the end of the frame.
        root.SetActive(false);
        Object.Destroy(root);
        // The runtime mesh and material are separate objects, so they are destroyed through the
        // marks as well as the GameObject.
        hand?.Dispose();
        pool?.Dispose();
    }

    /// <summary>
    /// A (grid + 1) by (grid + 1) vertex sheet that is rebuilt in place each time it is projected.
    /// Its arrays are allocated once and reused.
    /// </summary>
    private sealed class ProjectedMark : System.IDisposable
    {
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly Material material;
        private readonly int grid;
        private readonly Vector3[] vertices;
        private readonly Vector3[] normals;
        private readonly Vector2[] uv;
        private readonly bool[] hitSurface;
        private readonly List<int> triangles;

        internal static ProjectedMark Create(Transform parent, string name, Texture texture, int grid, int queue)
        {
            Material material = HazardSurface.CreateMasked(name, texture, Color.white, queue);
            if (material == null) return null;
            return new(parent, name, material, grid);
        }

        private ProjectedMark(Transform parent, string name, Material material, int grid)
        {
            this.grid = grid;
            this.material = material;
            // Grid 14 gives 225 vertices and at most 14 * 14 * 6 = 1176 triangle indices, which is
            // the list's starting capacity.
            int count = (grid + 1) * (grid + 1);
            vertices = new Vector3[count];
            normals = new Vector3[count];
            uv = new Vector2[count];
            hitSurface = new bool[count];
            triangles = new(grid * grid * 6);
            for (int y = 0; y <= grid; y++)
                for (int x = 0; x <= grid; x++)
                    uv[y * (grid + 1) + x] = new((float)x / grid, (float)y / grid);
            GameObject holder = new(name);
            holder.transform.SetParent(parent, false);
            mesh = new() { name = name, hideFlags = HideFlags.DontSave };
            // MarkDynamic hints that the buffers are rewritten often. DontSave keeps the runtime
            // mesh out of saved scenes.
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
        }

        /// <summary>
        /// The tint is pushed only while visible, so a hidden mark keeps its last tint.
        /// </summary>
        internal void Show(Color tint, bool visible)
        {
            renderer.enabled = visible;
            if (visible) HazardSurface.Tint(material, tint);
        }

        /// <summary>
        /// Vertices are offsets from at, and the root is placed at that same point. Curl changes
        /// only the positions while the UVs stay fixed, which draws the texture's fingertips toward
        /// the palm.
        /// </summary>
        internal void Project(Vector3 at, Vector3 normal, Vector3 forward, float diameter,
            float curl, float lift, Collider collider)
        {
            // Builds the print's axes on the surface, with right as normal crossed with forward
            // and both extents scaled by the diameter.
            Vector3 right = Vector3.Cross(normal, forward),
                extentX = right * diameter, extentY = forward * diameter;
            ClaimGround.ProjectionSurface support = new(collider);
            // When nine probes agree the spot is flat, every vertex is placed on the plane with no
            // further raycasts.
            bool coherent = FlatSurface(at, normal, extentX, extentY, support);
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector2 visual = ClaimMark.CurlFingers(uv[i], curl);
                Vector3 local = (right * (visual.x - 0.5f) + forward * (visual.y - 0.5f)) * diameter;
                if (coherent)
                {
                    hitSurface[i] = true;
                    vertices[i] = local + normal * lift;
                    normals[i] = normal;
                }
                else
                {
                    // Each vertex casts from 0.5 above along -normal for 1.1, and accepts faces
                    // within about 64 degrees (dot of at least 0.44) on the chosen support.
                    hitSurface[i] = ClaimGround.TrySurface(at + local + normal * 0.5f, -normal, 1.1f, 0.44f,
                        out RaycastHit hit, support);
                    // A missed vertex keeps its flat position but is flagged, so Triangle drops
                    // every triangle touching it.
                    vertices[i] = hitSurface[i] ? hit.point + hit.normal * lift - at : local;
                    normals[i] = hitSurface[i] ? hit.normal : normal;
                }
            }
            triangles.Clear();
            for (int y = 0; y < grid; y++)
                for (int x = 0; x < grid; x++)
                {
                    // a is the lower-left corner of a cell and b the vertex one row above it. Each
                    // cell yields two triangles.
                    int a = y * (grid + 1) + x, b = a + grid + 1;
                    // Skipping a triangle with a missing or stretched vertex
                    // prevents a bogus long bridge triangle on an organic rim.
                    Triangle(a, b, a + 1);
                    Triangle(a + 1, b, b + 1);
                }
            // Clearing first lets the triangle count change between projections. SetTriangles also
            // recalculates the bounds.
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.SetTriangles(triangles, 0, true);
        }

        /// <summary>
        /// Probes a 3x3 grid over the print at half extents. Each probe must hit within 0.075 of
        /// the plane, nearly parallel (dot of at least 0.998) and within 6 mm (0.006 squared =
        /// 0.000036), or the slow per-vertex path is used.
        /// </summary>
        private static bool FlatSurface(Vector3 point, Vector3 normal,
            Vector3 width, Vector3 length, ClaimGround.ProjectionSurface support)
        {
            for (int z = -1; z <= 1; z++)
                for (int x = -1; x <= 1; x++)
                {
                    Vector3 probe = point + (width * x + length * z) * 0.5f;
                    if (!ClaimGround.TrySurface(probe + normal * 0.075f, -normal, 0.15f, 0.998f,
                            out RaycastHit sample, support) ||
                        (probe - sample.point).sqrMagnitude > 0.000036f) return false;
                }
            return true;
        }

        private void Triangle(int a, int b, int c)
        {
            // An edge longer than about 0.41 (0.17 squared) marks a vertex that landed on a
            // different height.
            if (!hitSurface[a] || !hitSurface[b] || !hitSurface[c] ||
                (vertices[a] - vertices[b]).sqrMagnitude > 0.17f ||
                (vertices[b] - vertices[c]).sqrMagnitude > 0.17f ||
                (vertices[a] - vertices[c]).sqrMagnitude > 0.17f) return;
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        public void Dispose()
        {
            Object.Destroy(mesh);
            Object.Destroy(material);
        }
    }
}

/// <summary>A real point on horizontal terrain, or the authored deck of a bridge.</summary>
internal readonly struct ClaimSurface
{
    /// <summary>
    /// The lift's platform transform and deck box are read by field name through reflection.
    /// </summary>
    private static readonly FieldInfo bridgeTransform = Members.Field<ScissorLift>("_platform");
    private static readonly FieldInfo deckCollider = Members.Field<ScissorLift>("_deckBox");
    private readonly Vector3 worldPoint;
    private readonly Vector3 worldNormal;
    private readonly Vector3 localPoint;
    private readonly Vector3 localNormal;
    /// <summary>
    /// The network id of the lift or moving body, or 0 for a plain world point.
    /// </summary>
    private readonly uint frameId;
    private readonly bool bridge;
    internal readonly Transform Frame;
    internal readonly Transform MovementFrame;
    internal readonly Collider Collider;
    /// <summary>
    /// Recomputed on each access, so a point stored on a moving frame follows it.
    /// </summary>
    internal Vector3 Point => Frame != null ? Frame.TransformPoint(localPoint) : worldPoint;
    internal Vector3 Normal => Frame != null ? Frame.TransformDirection(localNormal) : worldNormal;

    internal ClaimSurface(Vector3 point, Vector3 normal, Collider collider)
    {
        worldPoint = point;
        worldNormal = normal;
        Collider = collider;
        Frame = MovementFrame = null;
        frameId = 0u;
        bridge = false;
        if (collider != null)
        {
            // On a lift, a collider under the platform transform counts as the bridge deck and
            // uses the platform as its frame. Otherwise the frame is the lift root.
            if (collider.GetComponentInParent<ScissorLift>() is { } lift)
            {
                Transform platform = (Transform)bridgeTransform.GetValue(lift);
                bridge = platform != null && collider.transform.IsChildOf(platform);
                MovementFrame = lift.transform;
                Frame = bridge ? platform : MovementFrame;
                frameId = lift.netId;
            }
            else if (collider.attachedRigidbody is { } body &&
                     body.transform.TryGetComponent(out PhysicsMover _))
            {
                Frame = MovementFrame = body.transform;
                // A mover without NetworkIdentity still gets a local frame, but its id stays 0, so
                // Write sends only world values.
                if (body.transform.TryGetComponent(out NetworkIdentity identity)) frameId = identity.netId;
            }
        }
        localPoint = Frame != null ? Frame.InverseTransformPoint(point) : point;
        localNormal = Frame != null ? Frame.InverseTransformDirection(normal) : normal;
    }

    /// <summary>
    /// Rebuilds a received surface. If the id is unknown or not spawned on this client, Frame stays
    /// null and Point returns the sent world point.
    /// </summary>
    private ClaimSurface(Vector3 point, Vector3 normal, uint id, bool bridge,
        Vector3 local, Vector3 normalLocal)
    {
        worldPoint = point;
        worldNormal = normal;
        frameId = id;
        this.bridge = bridge;
        localPoint = local;
        localNormal = normalLocal;
        Collider = null;
        MovementFrame = Frame = null;
        if (id == 0u || !NetworkClient.spawned.TryGetValue(id, out NetworkIdentity identity) || identity == null) return;
        MovementFrame = identity.transform;
        Frame = MovementFrame;
        if (identity.TryGetComponent(out ScissorLift lift))
        {
            if (bridge) Frame = (Transform)bridgeTransform.GetValue(lift);
            // Received lift surfaces take the deck collider as support. All other received
            // surfaces have a null Collider.
            Collider = (Collider)deckCollider.GetValue(lift);
        }
    }

    /// <summary>
    /// The wire format is point, normal and id, followed by bridge, local point and local normal
    /// only when the id is nonzero. Read must consume the same order.
    /// </summary>
    internal void Write(NetworkWriter writer)
    {
        writer.WriteVector3(Point);
        writer.WriteVector3(Normal);
        // A surface without a resolved frame writes id 0 even if an id was stored.
        uint id = Frame != null ? frameId : 0;
        writer.WriteUInt(id);
        if (id == 0u) return;
        writer.WriteBool(bridge);
        writer.WriteVector3(localPoint);
        writer.WriteVector3(localNormal);
    }

    internal static ClaimSurface Read(NetworkReader reader)
    {
        Vector3 point = reader.ReadVector3(), normal = reader.ReadVector3();
        uint id = reader.ReadUInt();
        return id == 0u ?
            new(point, normal, null) :
            new(point, normal, id, reader.ReadBool(), reader.ReadVector3(), reader.ReadVector3());
    }
}

/// <summary>
/// Measures whether the drawn handprint's own palm can rest on one real floor
/// surface.
/// </summary>
internal static class ClaimGround
{
    private static readonly FieldInfo characterMotor = Members.Field<PlayerCharacter>("motor");
    /// <summary>
    /// One shared hit buffer, so hits beyond 48 on a ray are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[48];
    private static readonly Vector3[] edges =
    {
        Vector3.right * 0.17f, Vector3.left * 0.17f, Vector3.forward * 0.17f, Vector3.back * 0.17f
    };

    /// <summary>
    /// Tries in order: a ray against the grounded collider, the motor's ground point, footing under
    /// the body, and then the nearest footing at four edge offsets.
    /// </summary>
    internal static bool UnderPlayer(Player player, out ClaimSurface surface)
    {
        surface = default;
        PlayerCharacter character = player.GetCharacter();
        if (character == null) return false;
        Vector3 playerPosition = player.WorldPosition;
        if (character.TryGetGroundedCollider(out Collider foot) && IsGround(foot))
        {
            KinematicCharacterMotor motor = (KinematicCharacterMotor)characterMotor.GetValue(character);
            // The motor's ground point counts only within 0.42 of the player.
            bool motorGround = motor != null && (motor.GroundingStatus.GroundPoint - playerPosition).sqrMagnitude <= 0.42f * 0.42f;
            // The character capsule is small. A real grounded collider under
            // the body is stronger evidence than the motor's separate probe,
            // which may still name a parent platform during a downward snap.
            if (foot.Raycast(new(playerPosition + Vector3.up * 0.32f, Vector3.down), out RaycastHit footedHit, 0.73f) &&
                footedHit.normal.y > 0.18f && (!motorGround ||
                    (footedHit.point - motor.GroundingStatus.GroundPoint).sqrMagnitude <= 0.28f * 0.28f))
            {
                surface = FromHit(footedHit);
                return true;
            }
            if (motorGround)
            {
                surface = new(motor.GroundingStatus.GroundPoint, motor.GroundingStatus.GroundNormal, foot);
                return true;
            }
        }
        if (FindFooting(playerPosition, out surface)) return true;
        // Otherwise use the nearest footing found at one of the contact edges.
        float bestDistance = 0.34f * 0.34f;
        bool foundNearByFooting = false;
        foreach (Vector3 footOffset in edges)
            if (FindFooting(playerPosition + footOffset, out ClaimSurface alternative))
            {
                float distance = (alternative.Point - playerPosition).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                surface = alternative;
                foundNearByFooting = true;
            }
        return foundNearByFooting;
    }

    internal static bool FindFooting(Vector3 point, out ClaimSurface surface)
    {
        // Searches from 0.23 above to 0.29 below, accepting surfaces whose normal is at least 0.29
        // toward up.
        bool found = TrySurface(point + Vector3.up * 0.23f, Vector3.down,
            0.52f, 0.29f, out RaycastHit hit);
        surface = found ? FromHit(hit) : default;
        return found;
    }

    private static ClaimSurface FromHit(RaycastHit hit)
    {
        return new(hit.point, hit.normal, hit.collider);
    }

    internal static bool TrySurface(Vector3 from, Vector3 direction, float distance,
        float minNormal, out RaycastHit closest, ProjectionSurface support = default)
    {
        // RaycastNonAlloc does not sort its hits, so the loop keeps the nearest one that passes
        // every filter.
        int count = Physics.RaycastNonAlloc(from, direction, hits, distance,
            ~0, QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        closest = default;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            Collider collider = hit.collider;
            // The default support has no collider and matches everything, so only the facing and
            // ground filters apply.
            if (hit.distance >= nearest || Vector3.Dot(-direction, hit.normal) < minNormal ||
                !IsGround(collider) ||
                !support.Matches(collider)) continue;
            nearest = hit.distance;
            closest = hit;
        }
        return nearest < float.PositiveInfinity;
    }

    private static bool IsGround(Collider collider)
    {
        // Triggers and colliders under the listed gameplay objects never count as floor.
        if (collider == null || collider.isTrigger ||
            collider.GetComponentInParent<RepairShell>() != null ||
            collider.GetComponentInParent<MaintenanceConsole>() != null ||
            collider.GetComponentInParent<Player>() != null ||
            collider.GetComponentInParent<HeldItem>() != null ||
            collider.GetComponentInParent<DeliveryBox>() != null) return false;
        Rigidbody body = collider.attachedRigidbody;
        // Colliders with a rigidbody count only if they are egg parts, belong to a lift, or carry
        // a PhysicsMover.
        return body == null || IsEgg(collider) || collider.GetComponentInParent<ScissorLift>() != null ||
               body.TryGetComponent(out PhysicsMover _);
    }

    private static bool IsEgg(Collider collider) =>
        collider.GetComponentInParent<EggShellChunk>() != null ||
        collider.GetComponentInParent<EggTerrain>() != null ||
        collider.GetComponentInParent<EggMembrane>() != null ||
        collider.GetComponentInParent<TendrilPiece>() != null;

    /// <summary>
    /// Limits projection rays to the surface chosen for the mark, so decal vertices do not climb
    /// onto other objects.
    /// </summary>
    internal readonly struct ProjectionSurface
    {
        private readonly Collider collider;
        private readonly ScissorLift lift;
        private readonly Rigidbody body;
        private readonly bool egg;

        internal ProjectionSurface(Collider collider)
        {
            this.collider = collider;
            lift = collider != null ? collider.GetComponentInParent<ScissorLift>() : null;
            body = collider != null ? collider.attachedRigidbody : null;
            egg = collider != null && ClaimGround.IsEgg(collider);
        }

        internal bool Matches(Collider candidate)
        {
            if (collider == null || candidate == collider) return true;
            // Colliders of one lift belong to the same chosen surface.
            if (lift != null) return candidate.GetComponentInParent<ScissorLift>() == lift;
            if (egg) return IsEgg(candidate);
            // With no lift or egg, a candidate matches when it shares the support's rigidbody. For
            // static support both are null, so any static non-egg collider matches.
            return candidate.attachedRigidbody == body && !IsEgg(candidate);
        }
    }
}

/// <summary>Player-visible Compatibility extension surface.</summary>
public static class Compatibility
{
    /// <summary>True while a modal Endless Containment menu is open.</summary>
    public static bool IsMenuOpen => FacilityMenu.HasModal;
}
