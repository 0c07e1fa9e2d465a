/*
 * Runs a timed server event in which a handprint grows under each crew member who stands still,
 * chases or shrinks as they move, and sends them back to their quarters once full. It also builds
 * overlay meshes over egg terrain and removes gear orders from the shop's delivery lists. On the
 * server, ServerTick calls StepClaims every 0.06 s. StepClaims updates each player's Claim through
 * UpdateMotion and StepMark, copies the result into Print snapshots and broadcasts them with
 * Write. Viewers read the snapshots in OnEventMessage and draw them in LateUpdate and OnGUI. The
 * present and expired collections are scratch space; StepClaims and LateUpdate each clear them
 * before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    // Each crew member who stands still on the floor away from their quarters grows a handprint
    // over five to eight seconds. Moving makes it recede, or run after them along their trail. A full
    // print followed by the two-second warning sends them back to their spawn point. The server
    // simulates; viewers get the samples and advance the display between them.
    [DefaultExecutionOrder(110)]
    internal sealed class FloorClaimEvent : WorldEvent
    {
        /// <summary>
        /// Build times and Warning are in seconds. RunSpeed multiplied by the sample dt gives how
        /// far a running print may travel in one sample, for example 3.2 × 0.06 = 0.192.
        /// </summary>
        internal const float MinBuild = 5f, MaxBuild = 8f, Warning = 2f, ReverseRate = .75f, Diameter = 2.1f, RunSpeed = 3.2f;
        /// <summary>
        /// Sent to viewers as a byte. It decides how Advance changes age: Growing adds dt, Receding
        /// subtracts 0.75 dt, and Running holds age where it is.
        /// </summary>
        internal enum Motion : byte { Growing, Receding, Running }
        /// <summary>
        /// Step is the server sampling interval, about sixteen samples per second.
        /// </summary>
        private const float Duration = 180f, Step = .06f, MoveDistance = .085f, FrameMotion = .037f, ArriveDistance = .095f, TrailSpacing = .23f;
        /// <summary>
        /// Snapshot of one claim that the server broadcasts, keyed by the player's netId.
        /// </summary>
        private struct Print
        {
            internal uint id;
            internal ClaimSurface location;
            internal float build, age;
            internal Motion motion;
            internal bool settled;
        }
        /// <summary>
        /// Per-player state kept only on the server. A Claim is created on a player's first
        /// eligible sample and dropped once the player is no longer eligible. trail holds footing
        /// samples at least 0.23 apart, at most 160 of them, for a running print to follow.
        /// </summary>
        private sealed class Claim
        {
            internal ClaimSurface location, lastTrail;
            internal readonly Queue<ClaimSurface> trail = new Queue<ClaimSurface>();
            internal Transform playerFrame;
            /// <summary>
            /// Feet positions in playerFrame's local space, or in world space when there is no
            /// frame.
            /// </summary>
            internal Vector3 steady, previous;
            /// <summary>
            /// blockedFor counts the seconds a running print has failed to advance. retryAt blocks
            /// new prints for two seconds after a teleport.
            /// </summary>
            internal float build, age, blockedFor;
            internal double retryAt;
            internal Motion motion = Motion.Growing;
            internal bool tracked, settled;
        }

        /// <summary>
        /// Example: with build 6 and age 4, Growing with dt 0.06 gives 4.06 and Receding gives
        /// 3.955. age is clamped to 0..build+Warning, here 0..8.
        /// </summary>
        internal static float Advance(float age, float dt, float build, Motion motion) =>
            motion == Motion.Running ? age : Mathf.Clamp(age + dt * (motion == Motion.Receding ? -ReverseRate : 1), 0, build + Warning);

        /// <summary>
        /// The glow only starts if the previous mark was already full. While glow is lit, the mark
        /// stays at 1 even if age drops below build. Example: build 6, age 7 and previousMark 1
        /// give (1, 0.5).
        /// </summary>
        internal static (float mark, float glow) Appearance(float age, float build, float previousMark, float previousGlow) =>
            age >= build ? (1, previousMark >= 1 ? Mathf.Clamp01((age - build) / Warning) : 0)
            : (previousGlow > 0 ? 1 : Mathf.Clamp01(age / build), 0);
        /// <summary>
        /// downwards is the camera's dot product with straight down. Looking straight down gives
        /// 0.8 of the screen height, level gives 0.2, and straight up gives 0.
        /// </summary>
        internal static float ScreenShare(float downwards) =>
            Mathf.Clamp01(.2f + Mathf.Clamp(downwards, -1, 1) * (downwards > 0 ? .6f : .2f));

        private readonly Dictionary<uint, Claim> claims = new Dictionary<uint, Claim>();
        private readonly HashSet<uint> present = new HashSet<uint>();
        private readonly List<uint> expired = new List<uint>();
        private readonly List<Print> prints = new List<Print>();
        /// <summary>
        /// Viewer-side marks keyed by netId, disposed when their print stops arriving.
        /// </summary>
        private readonly Dictionary<uint, ClaimMark> marks = new Dictionary<uint, ClaimMark>();
        /// <summary>
        /// On viewers, an endsAt of zero or in the past means the event is over. sampledAt is the
        /// server time of the latest snapshot and is used to extrapolate age.
        /// </summary>
        private double endsAt, sampledAt, nextSample;
        private Texture2D handprint, redGradient, lightPool;
        /// <summary>
        /// Reveal of the local player's own print; OnGUI uses it to scale the red overlay.
        /// </summary>
        private float red;

        public override float LeadInSeconds => .25f;
        public override bool ServerCanRun() => EggProgress.Instance != null && !EggProgress.Instance.Finished;
        /// <summary>
        /// Samples at once so prints start on the first tick. dt is clamped, so a stale sampledAt
        /// adds at most 0.25 s.
        /// </summary>
        protected override void OnServerBegin() { endsAt = GameTime.Now + Duration; nextSample = GameTime.Now; StepClaims(GameTime.Now); }

        public override void ServerTick()
        {
            // Skips the whole tick during loads; prints neither age nor expire.
            if (SaveManager.LoadInProgress) return;
            double now = GameTime.Now;
            if (now >= endsAt) { ServerRequestEnd(); return; }
            if (now >= nextSample) StepClaims(now);
        }

        private void StepClaims(double now)
        {
            // Caps dt at 0.25 s so a late sample cannot jump a print forward by more than that.
            float dt = Mathf.Clamp((float)(now - sampledAt), 0, .25f);
            nextSample = now + Step; sampledAt = now;
            present.Clear();
            // Remembers whether prints existed, so one more broadcast goes out when the last one
            // vanishes and viewers can clear it.
            bool hadPrints = prints.Count > 0;
            prints.Clear();
            foreach (Player player in Player.All)
            {
                if (player == null || !FacilityWire.IsCrew(player.connectionToClient) || player.playerController == null || player.GetCharacter() == null) continue;
                Transform spawn = QuartersRoom.Get(player.playerController.index)?.SpawnPoint;
                // A skipped player is left out of present, so their claim is removed below.
                if (spawn == null) continue;
                uint id = player.netId;
                present.Add(id);
                Vector3 feet = player.WorldPosition;
                if (!claims.TryGetValue(id, out Claim claim)) { claim = new Claim(); claims.Add(id, claim); }
                bool grounded = false; ClaimSurface surface = default;
                // Footing is only looked for outside the retry window, while the player is
                // upright, and more than 0.8 from the spawn point (0.64 is 0.8 squared). Otherwise
                // grounded stays false and an existing print recedes.
                if (claim.retryAt <= now && !player.IsRagdolled && !player.IsAsleep && !player.IsDetached
                    && (feet - spawn.position).sqrMagnitude > .64f) grounded = ClaimGround.UnderPlayer(player, out surface);
                // Runs on every sample so the motion reference stays current. When not grounded,
                // the frame passed is the default surface's frame.
                bool frameMoving = UpdateMotion(claim, feet, surface.MovementFrame, grounded);

                if (claim.build <= 0)
                {
                    // A new print only starts on footing while the player is still, with a random
                    // build time of 5 to 8 s.
                    if (grounded && !frameMoving)
                    {
                        claim.location = claim.lastTrail = surface;
                        claim.build = UnityEngine.Random.Range(MinBuild, MaxBuild); claim.age = 0;
                        claim.motion = Motion.Growing; claim.settled = true;
                    }
                }
                else
                {
                    StepMark(claim, grounded, frameMoving, surface, dt);
                }

                // Only a settled print can send the player back. A running print has its age
                // frozen and settled false. Example: with build 6.5, the teleport comes when age
                // reaches 8.5.
                if (claim.build > 0 && claim.settled && claim.age >= claim.build + Warning)
                { Reset(claim); claim.retryAt = now + 2; player.ServerTeleport(spawn.position, spawn.rotation); }
                if (claim.build > 0) prints.Add(new Print { id = id, location = claim.location, build = claim.build, age = claim.age, motion = claim.motion, settled = claim.settled });
            }
            expired.Clear();
            // Claims are collected first and removed afterwards, because the dictionary cannot be
            // changed while it is being enumerated.
            foreach (uint id in claims.Keys) if (!present.Contains(id)) expired.Add(id);
            foreach (uint id in expired) claims.Remove(id);
            if (hadPrints || prints.Count > 0) ServerBroadcast(Write);
        }

        private static bool UpdateMotion(Claim claim, Vector3 feet, Transform frame, bool grounded)
        {
            // Working in the frame's local space means riding a moving surface does not count as
            // moving.
            Vector3 local = frame != null ? frame.InverseTransformPoint(feet) : feet;
            // A first sample or a change of frame resets both references, so that sample never
            // counts as movement.
            if (!claim.tracked || claim.playerFrame != frame) { claim.steady = claim.previous = local; claim.playerFrame = frame; claim.tracked = true; }
            bool moving = HasMoved(local, claim.previous, claim.steady);
            claim.previous = local;
            // The steady reference only follows the feet while they move or leave the ground, so slow
            // creeping still adds up to movement.
            if (moving || !grounded) claim.steady = local;
            return moving;
        }
        /// <summary>
        /// A step over 0.037 between samples, or a drift over 0.085 from the steady point, counts
        /// as movement.
        /// </summary>
        internal static bool HasMoved(Vector3 position, Vector3 previous, Vector3 steady) =>
            (position - previous).sqrMagnitude > FrameMotion * FrameMotion || (position - steady).sqrMagnitude > MoveDistance * MoveDistance;

        private static void StepMark(Claim claim, bool grounded, bool moving, ClaimSurface surface, float dt)
        {
            Vector3 target = grounded ? surface.Point : default;
            // Crumbs are only recorded while grounded and at least 0.23 from the last one, up to
            // 160 in total.
            if (grounded && claim.trail.Count < 160 && (target - claim.lastTrail.Point).sqrMagnitude >= TrailSpacing * TrailSpacing)
            {
                claim.trail.Enqueue(surface);
                claim.lastTrail = surface;
            }
            // A print that was settled on the same moving frame as the current footing stays
            // settled even if its point has drifted.
            bool settledOnFrame = claim.settled && surface.MovementFrame != null && claim.location.MovementFrame == surface.MovementFrame;
            // Cleared first so that only the growing branch can leave the print settled.
            claim.settled = false;
            if (!grounded || moving)
            {
                claim.motion = Motion.Receding;
                claim.blockedFor = 0;
            }
            else if (settledOnFrame || Reached(claim.location.Point, target))
            {
                // The player stands still where the print sits, within 0.095, or stays on the
                // frame it settled on. Growth resumes and the print snaps to the current footing.
                claim.motion = Motion.Growing; claim.settled = true;
                claim.blockedFor = 0; claim.trail.Clear(); claim.location = claim.lastTrail = surface;
            }
            else
            {
                // Blocked time only builds up while the run makes no progress. After 0.65 s
                // blocked, the print recedes instead.
                claim.blockedFor = RunAlongTrail(claim, target, dt) ? 0 : claim.blockedFor + dt;
                claim.motion = claim.blockedFor < .65f ? Motion.Running : Motion.Receding;
            }
            claim.age = Advance(claim.age, dt, claim.build, claim.motion);
            // A receded print is removed, so a later still sample can start a fresh one.
            if (claim.motion == Motion.Receding && claim.age <= 0) Reset(claim);
        }
        private static bool Reached(Vector3 from, Vector3 to) => (from - to).sqrMagnitude <= ArriveDistance * ArriveDistance;
        private static bool RunAlongTrail(Claim claim, Vector3 destination, float dt)
        {
            // Example: dt 0.06 gives a budget of 0.192, spent as one 0.16 step and one 0.032 step.
            float budget = RunSpeed * dt; bool advanced = false;
            while (budget > .001f)
            {
                bool haveCrumb = claim.trail.Count > 0; Vector3 from = claim.location.Point;
                Vector3 target = haveCrumb ? claim.trail.Peek().Point : destination;
                // Reached crumbs are dropped and the loop moves on to the next one. Reaching the
                // destination ends the run.
                if (Reached(from, target)) { if (!haveCrumb) break; claim.trail.Dequeue(); continue; }
                if (!StepTowards(from, target, budget, out ClaimSurface next, out float used))
                {
                    // A stale crumb can fail its line check. Fall back to heading straight for the
                    // destination before giving up on the cycle.
                    if (!haveCrumb || !StepTowards(from, destination, budget, out next, out used)) break;
                    claim.trail.Clear();
                }
                // Only the distance actually stepped is taken from the budget.
                advanced = true; claim.location = next; budget -= used;
            }
            return advanced;
        }
        private static bool StepTowards(Vector3 point, Vector3 target, float budget, out ClaimSurface surface, out float step)
        {
            // Each step is at most 0.16, the remaining budget, and the distance left, so a step
            // never overshoots.
            step = Mathf.Min(Mathf.Min(budget, 0.16f), Vector3.Distance(point, target));
            return ClaimGround.FindFooting(Vector3.MoveTowards(point, target, step), out surface)
                && (point - surface.Point).sqrMagnitude > .000001f
                && Facility.ClearLine(point + Vector3.up * .15f, surface.Point + Vector3.up * .15f, null);
        }
        /// <summary>
        /// A build of zero marks the claim as having no print. retryAt is left unchanged here.
        /// </summary>
        private static void Reset(Claim claim) { claim.age = claim.build = 0; claim.blockedFor = 0; claim.settled = false; claim.trail.Clear(); }
        /// <summary>
        /// Sends the current state to a joining connection while the event is still running.
        /// </summary>
        public override void ServerReplayTo(NetworkConnectionToClient conn)
        { if (endsAt > GameTime.Now) ServerSendTo(conn, Write); }
        private void Write(NetworkWriter writer)
        {
            // Field order must match OnEventMessage exactly. The count is written as a single
            // byte.
            writer.WriteDouble(endsAt); writer.WriteDouble(sampledAt); writer.WriteByte((byte)prints.Count);
            foreach (Print print in prints)
            {
                writer.WriteUInt(print.id); print.location.Write(writer);
                writer.WriteFloat(print.build); writer.WriteFloat(print.age);
                writer.WriteByte((byte)print.motion); writer.WriteBool(print.settled);
            }
        }
        protected override void OnEventMessage(NetworkReader reader)
        {
            // The host already simulates the prints itself; its own broadcasts would only overwrite them.
            if (!Run.Active || NetworkServer.active) return;
            endsAt = reader.ReadDouble(); sampledAt = reader.ReadDouble();
            prints.Clear(); int count = reader.ReadByte();
            // A count over 32 leaves the list empty and reads no further.
            if (count > 32) return;
            for (int i = 0; i < count; i++) prints.Add(new Print
            {
                id = reader.ReadUInt(), location = ClaimSurface.Read(reader),
                build = reader.ReadFloat(), age = reader.ReadFloat(), motion = (Motion)reader.ReadByte(), settled = reader.ReadBool()
            });
            // A snapshot with a past endsAt, such as the one from OnServerEnd, removes all marks.
            if (endsAt <= GameTime.Now) ClearMarks();
        }

        private void LateUpdate()
        {
            if (!Run.Active || endsAt <= GameTime.Now)
            {
                if (marks.Count > 0) ClearMarks();
                return;
            }
            // Only clients draw, and the host counts as one.
            if (!NetworkClient.active) return;
            red = 0; present.Clear();
            foreach (Print print in prints)
            {
                // Extrapolates age from the snapshot by at most 0.14 s, a little over two sample
                // intervals, so display never drifts far ahead.
                float age = Advance(print.age, Mathf.Clamp((float)(GameTime.Now - sampledAt), 0, .14f), print.build, print.motion);
                // Textures are created lazily on first use and destroyed in OnDisable.
                if (handprint == null) handprint = ClaimMark.Handprint();
                if (lightPool == null) lightPool = ClaimMark.LightPool();
                if (!marks.TryGetValue(print.id, out ClaimMark mark))
                {
                    mark = new ClaimMark(transform, handprint, lightPool, print.id);
                    marks.Add(print.id, mark);
                }
                ClaimSurface surface = print.location;
                // A settled print follows the player's current footing when it is close to the sampled one.
                if (print.settled
                    && NetworkClient.spawned.TryGetValue(print.id, out NetworkIdentity identity)
                    && identity.TryGetComponent(out Player player)
                    && ClaimGround.UnderPlayer(player, out ClaimSurface settled)
                    && (surface.Point - settled.Point).sqrMagnitude <= .42f * .42f)
                    surface = settled;
                float reveal = mark.Render(surface, print.motion == Motion.Running, age, print.build);
                // Only the local player's own print drives the screen overlay.
                if (Player.Local != null && Player.Local.netId == print.id) red = reveal;
                present.Add(print.id);
            }
            expired.Clear();
            foreach (uint id in marks.Keys) if (!present.Contains(id)) expired.Add(id);
            // Marks whose print no longer arrives are disposed before being removed from the
            // dictionary.
            foreach (uint id in expired) { marks[id].Dispose(); marks.Remove(id); }
        }

        private void OnGUI()
        {
            // Draws only on the repaint pass, and not while the game menu is open.
            if (red <= 0 || Event.current.type != EventType.Repaint || !Run.Active
                || (GameMenu.instance != null && GameMenu.instance.IsOpen)) return;
            Camera camera = Player.Local?.ViewCamera;
            if (camera == null) return;
            float downwards = Vector3.Dot(camera.transform.forward, Vector3.down);
            // Example: a camera pitched halfway down (dot 0.5) covers 0.5 of the screen height.
            float size = Screen.height * ScreenShare(downwards);
            if (size < 1) return;
            if (redGradient == null) redGradient = ClaimMark.Gradient();
            Color original = GUI.color;
            // Opacity reaches at most 0.78 when the print is fully revealed.
            GUI.color = new Color(.92f, .012f, .026f, .78f * red);
            GUI.DrawTexture(new Rect(0, Screen.height - size, Screen.width, size), redGradient);
            GUI.color = original;
        }

        protected override void OnServerEnd()
        { endsAt = 0; claims.Clear(); prints.Clear(); ClearMarks(); ServerBroadcast(Write); }
        /// <summary>
        /// On viewers only; the server clears its state in OnServerEnd.
        /// </summary>
        protected override void OnEventStopped() { if (!NetworkServer.active) { endsAt = 0; ClearMarks(); } }
        private void ClearMarks() { foreach (ClaimMark mark in marks.Values) mark.Dispose(); marks.Clear(); red = 0; }
        private void OnDisable()
        {
            endsAt = 0; prints.Clear(); claims.Clear(); ClearMarks();
            if (handprint != null) UnityEngine.Object.Destroy(handprint);
            if (redGradient != null) UnityEngine.Object.Destroy(redGradient);
            if (lightPool != null) UnityEngine.Object.Destroy(lightPool);
            // Fields are set to null so the lazy creation in LateUpdate and OnGUI can rebuild the
            // textures if the component runs again.
            handprint = redGradient = lightPool = null;
        }
    }

    /// <summary>
    /// Overlay mesh that copies egg-terrain triangles lying within 1.2 of its origin, clips them to
    /// that sphere, lifts them slightly along their normals and fades a steel tint toward Hardness.
    /// </summary>
    internal sealed class HardenedTissue : MonoBehaviour
    {
        private struct Vertex { internal Vector3 position, normal; }
        private static readonly Color Steel = new Color(.62f, .71f, .77f);
        /// <summary>
        /// Reusable buffers, so rebuilds do not allocate new lists or arrays.
        /// </summary>
        private readonly List<Vector3> sourceVertices = new List<Vector3>(), sourceNormals = new List<Vector3>();
        private readonly List<int> sourceIndices = new List<int>();
        private readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        private readonly List<int> indices = new List<int>();
        private readonly Vertex[] triangle = new Vertex[3], clipped = new Vertex[4];
        private EggTerrain terrain;
        private Vector3 centre;
        private Mesh mesh;
        private MeshRenderer skin;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Starts true so the first LateUpdate builds the mesh.
        /// </summary>
        private bool dirty = true;
        private float refreshAt, blend;
        internal float Hardness { private get; set; }
        internal bool Locked { get; set; }
        private const float Radius = 1.2f;
        private const float RadiusSquared = 1.44f;

        /// <summary>
        /// Returns null when HazardSurface.Create does; otherwise it sets whichever metallic and
        /// smoothness properties the shader has.
        /// </summary>
        internal static Material MakeSteel(bool overlay = true)
        {
            Material material = HazardSurface.Create("Hardened egg tissue", Steel, false, false);
            if (material == null) return null;
            if (overlay) HazardSurface.SetTransparent(material);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .92f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .65f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .65f);
            return material;
        }
        internal static HardenedTissue Create(Transform parent, EggTerrain terrain, Vector3 at, Material material)
        {
            var go = new GameObject("Steel tissue"); go.transform.SetParent(parent, false); go.transform.position = at;
            var tissue = go.AddComponent<HardenedTissue>();
            tissue.terrain = terrain; tissue.centre = at;
            tissue.mesh = new Mesh
            { name = "Hardened egg surface", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.DontSave };
            tissue.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = tissue.mesh;
            tissue.skin = go.AddComponent<MeshRenderer>();
            tissue.skin.sharedMaterial = material;
            tissue.skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tissue.skin.renderingLayerMask = 8;
            tissue.block = new MaterialPropertyBlock();
            return tissue;
        }
        /// <summary>
        /// Subscribing only while enabled means a disabled tissue ignores chunk rebuilds.
        /// </summary>
        private void OnEnable() { EggTerrainChunk.MeshBuilt += OnChunkMesh; }
        private void OnDisable() { EggTerrainChunk.MeshBuilt -= OnChunkMesh; }
        private void OnChunkMesh(EggTerrainChunk chunk) { if (terrain != null && Overlaps(chunk)) dirty = true; }
        private bool Overlaps(EggTerrainChunk chunk)
        {
            Transform child = chunk?.Transform;
            if (child == null || !child.IsChildOf(terrain.transform)) return false;
            Vector3 scale = child.lossyScale;
            // Divides by the smallest absolute scale to turn the world radius into chunk-local
            // units, clamped to avoid dividing by zero. Example: scale 0.5 gives a local radius of
            // 2.4.
            float smallest = Mathf.Max(.001f, Mathf.Min(new[] { Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z) }));
            float radius = Radius / smallest;
            Bounds bounds = new Bounds(chunk.centre, chunk.size);
            return bounds.SqrDistance(child.InverseTransformPoint(centre)) <= radius * radius;
        }
        private void LateUpdate()
        {
            if (terrain == null) return;
            // Rebuilds at most every 0.1 s of unscaled time, however many chunks report.
            if (dirty && Time.unscaledTime >= refreshAt && terrain.Chunks != null)
            { dirty = false; refreshAt = Time.unscaledTime + .1f; Rebuild(); }
            // Fades at 0.95 per second, so going from 0 to 1 takes about 1.05 s. The property
            // block is only updated while the value is still changing.
            float target = Mathf.MoveTowards(blend, Hardness, Time.unscaledDeltaTime * 0.95f);
            if (blend == target) return;
            blend = target;
            Color color = new Color(Steel.r, Steel.g, Steel.b, blend * .98f);
            block.SetColor("_BaseColor", color); block.SetColor("_Color", color); skin.SetPropertyBlock(block);
        }
        private void Rebuild()
        {
            vertices.Clear(); normals.Clear(); indices.Clear();
            // Vertices are built in this object's local space, so the sphere test is the squared
            // length from its origin.
            Matrix4x4 into = transform.worldToLocalMatrix;
            foreach (EggTerrainChunk chunk in terrain.Chunks)
            {
                if (chunk == null || !chunk.HasVertices || !chunk.mesh.isReadable || !Overlaps(chunk)) continue;
                Matrix4x4 source = into * chunk.Transform.localToWorldMatrix;
                chunk.mesh.GetVertices(sourceVertices);
                chunk.mesh.GetNormals(sourceNormals);
                // Chunks whose normal count does not match their vertex count are skipped.
                if (sourceNormals.Count != sourceVertices.Count) continue;
                for (int submesh = 0; submesh < chunk.mesh.subMeshCount; submesh++)
                {
                    chunk.mesh.GetTriangles(sourceIndices, submesh);
                    for (int index = 0; index < sourceIndices.Count; index += 3)
                    {
                        for (int corner = 0; corner < 3; corner++) { int sourceIndex = sourceIndices[index + corner]; triangle[corner] = new Vertex { position = source.MultiplyPoint3x4(sourceVertices[sourceIndex]), normal = source.MultiplyVector(sourceNormals[sourceIndex]) }; }
                        AddTriangle();
                    }
                }
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetTriangles(indices, 0);
        }
        private void AddTriangle()
        {
            // Clips the triangle against the sphere edge by edge, starting from the edge between
            // the last corner and the first. Each edge that crosses the boundary adds a crossing
            // point, and each inside corner is kept, giving at most four points.
            int count = 0;
            Vertex previous = triangle[2];
            bool insideBefore = previous.position.sqrMagnitude <= RadiusSquared;
            foreach (Vertex current in triangle)
            {
                bool insideNow = current.position.sqrMagnitude <= RadiusSquared;
                if (insideBefore != insideNow)
                {
                    float t = Boundary(previous.position, current.position, insideBefore);
                    clipped[count++] = new Vertex
                    {
                        position = Vector3.LerpUnclamped(previous.position, current.position, t),
                        normal = Vector3.LerpUnclamped(previous.normal, current.normal, t)
                    };
                }
                if (insideNow) clipped[count++] = current;
                previous = current; insideBefore = insideNow;
            }
            // A triangle lying wholly outside the sphere leaves fewer than three points and is
            // dropped.
            if (count < 3) return;
            int baseIndex = vertices.Count;
            for (int i = 0; i < count; i++)
            {
                Vector3 normal = clipped[i].normal.normalized;
                // Lifting each point 0.004 along its normal keeps the overlay just above the
                // terrain surface.
                vertices.Add(clipped[i].position + normal * .004f); normals.Add(normal);
            }
            // Fans the clipped polygon from its first point: three points give one triangle and
            // four give two.
            for (int i = 1; i < count - 1; i++)
            { indices.Add(baseIndex); indices.Add(baseIndex + i); indices.Add(baseIndex + i + 1); }
        }
        /// <summary>
        /// Solves |a + t(b − a)|² = 1.44 for t; rayLength is the squared length. Example: a =
        /// (0,0,0), b = (2,0,0) and inside true give root 2.4 and t = 0.6, the point (1.2,0,0).
        /// </summary>
        internal static float Boundary(Vector3 a, Vector3 b, bool inside)
        {
            Vector3 ray = b - a;
            float rayLength = ray.sqrMagnitude;
            float heading = Vector3.Dot(a, ray);
            float root = Mathf.Sqrt(Mathf.Max(0, heading * heading
                - rayLength * (a.sqrMagnitude - RadiusSquared)));
            // The root chosen is the crossing through which the segment actually travels.
            return Mathf.Clamp01(((inside ? root : -root) - heading) / rayLength);
        }
        /// <summary>
        /// The mesh is not destroyed with the GameObject, so it is released here.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }

    /// <summary>
    /// Reads and edits ShopDelivery's private static order lists by reflection.
    /// </summary>
    internal static class HazardParcels
    {
        private static readonly System.Reflection.FieldInfo
            queue = Members.Field<ShopDelivery>("s_queue"), boxes = Members.Field<ShopDelivery>("s_boxes"),
            savedOrders = Members.Field<ShopDelivery>("s_pending");
        private static readonly System.Reflection.MethodInfo recount = Members.Method<ShopDelivery>("Recount");

        /// <summary>
        /// Returns the first queued order, or the default value when the queue is empty.
        /// </summary>
        internal static ShopDelivery.Order NextOrder =>
            ((List<ShopDelivery.Order>)queue.GetValue(null)).FirstOrDefault();

        /// <summary>
        /// An order key counts as delivered if it appears in the queue, in a spawned box, or in the
        /// saved orders.
        /// </summary>
        internal static bool HasDelivery(string key)
            => ((List<ShopDelivery.Order>)queue.GetValue(null)).Any(order => order.key == key)
            || ((List<DeliveryBox>)boxes.GetValue(null)).Any(box => box != null && box.Order?.key == key)
            || (savedOrders.GetValue(null) is ShopDelivery.SaveData[] saved
                && saved.Any(order => order != null && order.key == key));

        /// <summary>
        /// Destroys boxes through NetworkServer, so this is for server use.
        /// </summary>
        internal static void Cancel(string key)
        {
            bool changed = RemoveQueued(key);
            // Matching boxes are copied to an array first, so the loop never walks the live list
            // while destroying.
            foreach (DeliveryBox box in ((List<DeliveryBox>)boxes.GetValue(null)).Where(box =>
                box != null && box.Order?.key == key).ToArray())
            {
                NetworkServer.Destroy(box.gameObject);
                changed = true;
            }
            // Recount is only invoked when something was actually removed.
            if (changed) recount.Invoke(null, null);
        }

        /// <summary>
        /// Removes only queued and saved orders, never boxes, and does not call Recount itself.
        /// </summary>
        internal static bool RemoveQueued(string key)
        {
            bool changed = ((List<ShopDelivery.Order>)queue.GetValue(null))
                .RemoveAll(order => order.key == key) > 0;
            if (savedOrders.GetValue(null) is ShopDelivery.SaveData[] saved)
            {
                var remaining = saved.Where(order => order.key != key).ToArray();
                if (remaining.Length != saved.Length)
                {
                    // When no saved orders remain, null is stored instead of an empty array.
                    savedOrders.SetValue(null, remaining.Length == 0 ? null : remaining);
                    changed = true;
                }
            }
            return changed;
        }
    }
}
