/*
 * Runs a server-driven growth event: when a player stands near the egg terrain, a tendril sprouts
 * from tissue or rock and steers toward that player's body, and it knocks them back if it reaches
 * them. The server owns all growth state and keeps it as numbered tapered sections. After every
 * change it prunes invalid sections, rebuilds the local pieces and broadcasts the full list, which
 * clients replace wholesale. Mining and blasts lower section health and credit the dug volume.
 * Save and Load carry sections between sessions. The outbreak counter changes on every begin,
 * reset and load, so mining requests carrying an older revision are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

/// <summary>
/// Growth state lives in sections; arms are only the tips still growing during this run and are
/// never saved or sent.
/// </summary>
internal sealed class TissueTendrilEvent : WorldEvent
{
    internal const float InitialReach = 4.5f;
    internal const float HalfAngle = 8f;
    internal const float BaseRadius = 0.325f;
    internal const float RootRadius = 0.65f;
    internal const float SectionLength = 0.38f;
    const float MinSproutDistance = 0.82f;
    const float KnockbackSeconds = 1.20f;
    const float KnockbackStrength = 210f;
    const float Telegraph = 0.78f;
    const int MaxSegments = 450;
    const int MaxTargets = 24;
    /// <summary>
    /// One growing tip, tied to the player it chases and to the id of the section it is currently
    /// lengthening.
    /// </summary>
    sealed class Arm
    {
        internal Player player;
        internal Vector3 tip;
        internal Vector3 forward;
        /// <summary>
        /// Total grown so far, compared against budget; growth stops once length reaches budget.
        /// </summary>
        internal float length;
        internal float budget;
        /// <summary>
        /// Game time at which growth begins, set Telegraph seconds after sprouting so players see
        /// the root first.
        /// </summary>
        internal double startAt;
        internal int section;
    }
    /// <summary>
    /// Keyed by ids from sequence; pieces uses the same ids, so each section maps to at most one
    /// visible piece.
    /// </summary>
    readonly Dictionary<int, TendrilSegmentSave> sections = new();
    readonly List<Arm> arms = new();
    readonly Dictionary<int, TendrilPiece> pieces = new();
    /// <summary>
    /// Per-connection game time before which further TryMine calls from that peer are ignored.
    /// </summary>
    readonly Dictionary<NetworkConnectionToClient, double> nextHit = new();
    EggTerrain terrain;
    EggMeshGenerator egg;
    TerrainType tissue;
    Material surface;
    Mesh mesh;
    /// <summary>
    /// Only ever increases, and Reset does not clear it, so section ids stay unique across resets
    /// and loads.
    /// </summary>
    int sequence;
    /// <summary>
    /// Revision number sent to clients; TryMine rejects requests that carry any other value.
    /// </summary>
    int outbreak;
    double updateAt;
    double lastStep;
    double clientRefreshAt;
    /// <summary>
    /// Sum of volume times health over valid sections, recomputed by each RefreshView.
    /// </summary>
    float liveVolume;
    internal static bool HasGrowth => Run.Active && Facility.Instance?.Tendrils?.sections.Count > 0;

    internal static float GrowthVolume => Run.Active ? Facility.Instance?.Tendrils?.liveVolume ?? 0f : 0f;

    public override float LeadInSeconds => 0.25f;

    /// <summary>
    /// Length a tendril may reach: 1.5 times the standoff distance, capped at 6. A 3-unit standoff
    /// gives 4.5, and 5 units gives 6.
    /// </summary>
    internal static float GrowthBudget(float distance) => Mathf.Min(6f, distance * 1.5f);

    /// <summary>
    /// Speed ramps smoothly from 0.35 to 3.20 over the first 1.5 seconds; at 0.75 s SmoothStep
    /// gives 0.5, so the speed is 1.775.
    /// </summary>
    internal static float GrowthSpeed(float elapsed) => Mathf.Lerp(0.35f, 3.20f,
        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 1.5f)));

    /// <summary>
    /// Tapers from twice BaseRadius (0.65) at the root down to 0.75 times it (about 0.244) when
    /// length equals budget.
    /// </summary>
    internal static float RadiusAt(float length, float budget) => BaseRadius *
        Mathf.Lerp(2f, 0.75f, Mathf.Clamp01(length / budget));

    /// <summary>
    /// Volume of a conical frustum with end radii radius and tipRadius, used both for mining credit
    /// and for liveVolume.
    /// </summary>
    internal static float SectionVolume(float length, float radius, float tipRadius) => Mathf.PI * length *
        (radius * radius + radius * tipRadius + tipRadius * tipRadius) / 3f;

    static float Volume(TendrilSegmentSave section) => SectionVolume(
        Vector3.Distance(section.start, section.end), section.radius, section.EndRadius);

    internal static Vector3 KnockbackImpulse(Vector3 towardPlayer, Vector3 growthDirection)
    {
        // Push is horizontal. If the player is directly above or below the tip, it falls back to
        // the growth direction, then to world forward.
        var push = Facility.Flat(towardPlayer);
        if (push.sqrMagnitude < 0.0001f) push = Facility.Flat(growthDirection);
        if (push.sqrMagnitude < 0.0001f) push = Vector3.forward;
        // Adds a quarter-unit upward lift before renormalising, so the impulse always has
        // magnitude KnockbackStrength.
        return (push.normalized + Vector3.up * 0.25f).normalized * KnockbackStrength;
    }

    /// <summary>
    /// Caches the terrain and egg and looks up the tissue terrain type. It returns true only when
    /// all three exist and the terrain is initialised.
    /// </summary>
    bool FindTerrain()
    {
        if (terrain == null) terrain = Members.InScene<EggTerrain>(gameObject.scene).FirstOrDefault();
        if (egg == null) egg = Members.InScene<EggMeshGenerator>(gameObject.scene).FirstOrDefault();
        var registry = terrain != null ? terrain.TypeRegistry : null;
        var type = registry != null ? registry.Types?.FirstOrDefault(item => item != null &&
            item.resourceType == ResourceType.Flesh) : null;
        // Refreshes the material only when the tissue type changed or none was found yet. It
        // prefers the registry material at that type id and otherwise uses the type's own
        // material.
        if (type != tissue || surface == null)
        {
            tissue = type;
            surface = null;
            if (tissue != null)
            {
                var typeId = registry.GetTypeId(tissue);
                var materials = registry.GetMaterials();
                surface = typeId >= 0 && typeId < materials.Length && materials[typeId] != null
                    ? materials[typeId] : tissue.material;
            }
        }
        return terrain != null && egg != null && tissue != null && terrain.IsInitialized;
    }

    /// <summary>
    /// Returns at most MaxTargets entries; they may be null when a controller has no player, so
    /// callers must check Targetable.
    /// </summary>
    IEnumerable<Player> Crew()
    {
        if (!GameManager.instance) return Enumerable.Empty<Player>();
        return GameManager.instance.GetAllPlayerControllers().Take(MaxTargets)
            .Select(controller => controller ? controller.player : null);
    }

    static bool Targetable(Player player) => player && player.GetCharacter() && !player.IsRagdolled &&
        !player.IsAsleep && !player.IsDetached && player.CurrentStation == null;

    static Vector3 Body(Player player) => player.GetCharacter().transform.position + Vector3.up * 1.04f;

    /// <summary>
    /// Starts only when no growth exists and at least one player has a valid sprout point, which
    /// means running the full TrySprout probe per player.
    /// </summary>
    public override bool ServerCanRun() => sections.Count == 0 && FindTerrain() && !terrain.MeshesSettling &&
        Crew().Any(player => Targetable(player) && TrySprout(player, out _));

    /// <summary>
    /// Probes 37 directions in a cone around the egg-to-player line and picks the surface hit
    /// nearest the player's body.
    /// </summary>
    bool TrySprout(Player player, out RaycastHit chosen)
    {
        chosen = default;
        var body = Body(player);
        if (Facility.Instance == null || !Facility.Instance.MainContains(body, BaseRadius)) return false;
        var center = egg.transform.position;
        var toward = (body - center).normalized;
        if (toward.sqrMagnitude < 0.5f) return false;
        // Players farther from the egg centre than its scaled size plus InitialReach plus
        // RootRadius cannot be reached.
        if (Vector3.Distance(body, center) > Mathf.Max(egg.Radius, egg.Height) *
            egg.transform.lossyScale.x + InitialReach + RootRadius) return false;
        var origin = body + Vector3.up * 0.45f;
        // Picks a helper axis that is not parallel to toward, so the cross product never collapses
        // when the player is almost straight above or below.
        var right = Vector3.Cross(toward, Mathf.Abs(toward.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        var up = Vector3.Cross(toward, right);
        var coneCos = Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
        var nearestSqr = InitialReach * InitialReach;
        // Rings 0 to 3 hold 1, 6, 12 and 18 samples. The ring angle goes from 0 to the full
        // 8-degree half-angle, and each ring is rotated by 0.23 rad so samples do not line up.
        for (var ring = 0; ring < 4; ring++)
        {
            var count = ring == 0 ? 1 : ring * 6;
            var tangent = Mathf.Tan(HalfAngle * ring / 3f * Mathf.Deg2Rad);
            for (var sample = 0; sample < count; sample++)
            {
                var angle = 2f * Mathf.PI * sample / count + ring * 0.23f;
                var direction = toward + tangent * (right * Mathf.Cos(angle) + up * Mathf.Sin(angle));
                var target = egg.SphereDirOf(egg.transform.InverseTransformDirection(direction));
                var aim = (egg.transform.TransformPoint(egg.GetOuterPoint(target) * 0.87f) - origin).normalized;
                if (!FirstSurface(origin, aim, 5.3f, player, out var hit)) continue;
                var distanceSqr = (hit.point - body).sqrMagnitude;
                // A hit must lie within InitialReach of the body and within the cone as seen from
                // the egg centre; nearestSqr shrinks so later samples only win if closer.
                if (distanceSqr > nearestSqr ||
                    Vector3.Dot((hit.point - center).normalized, toward) < coneCos) continue;
                if (!Facility.Instance.MainContains(hit.point, RootRadius)
                    || hit.collider.GetComponentInParent<EggTerrain>() != terrain) continue;
                // Samples the terrain slightly beneath the hit surface, at least 0.06 deep or 0.6
                // voxel edges, so the type is read from solid material rather than the boundary.
                var hitType = terrain.GetTerrainTypeAt(hit.point - hit.normal * Mathf.Max(0.06f,
                    Mathf.Pow(terrain.VoxelVolume, 1f / 3f) * 0.6f));
                var resource = terrain.TypeRegistry.GetType(hitType)?.resourceType;
                if (resource != ResourceType.Flesh && resource != ResourceType.Rock) continue;
                chosen = hit;
                nearestSqr = distanceSqr;
            }
        }
        return chosen.collider != null;
    }

    /// <summary>
    /// Nearest raycast hit that ignores the given player's own colliders and the item that player
    /// is holding.
    /// </summary>
    static bool FirstSurface(Vector3 from, Vector3 direction, float distance, Player player,
        out RaycastHit chosen)
    {
        chosen = default;
        var nearest = float.PositiveInfinity;
        foreach (var hit in Physics.RaycastAll(from, direction, distance, ~0,
                     QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= nearest) continue;
            if (hit.collider.GetComponentInParent<Player>() == player) continue;
            var held = hit.collider.GetComponentInParent<HeldItem>();
            if (held && held.Holder && held == player.HeldItem) continue;
            chosen = hit;
            nearest = hit.distance;
        }
        return chosen.collider != null;
    }

    /// <summary>
    /// Each player gets at most one arm, whose root section starts 0.075 inside the surface and
    /// extends 0.095 toward them. Players closer than MinSproutDistance are skipped.
    /// </summary>
    protected override void OnServerBegin()
    {
        if (sections.Count > 0 || !FindTerrain()) return;
        outbreak++;
        nextHit.Clear();
        var now = GameTime.Now;
        lastStep = updateAt = now;
        // Distinct guards against the same player appearing twice and getting two arms.
        foreach (var player in Crew().Distinct())
        {
            if (!Targetable(player) || !TrySprout(player, out var hit)) continue;
            var grow = (Body(player) - hit.point).normalized;
            var standoff = Vector3.Distance(hit.point, Body(player));
            if (standoff < MinSproutDistance) continue;
            var start = hit.point - hit.normal * 0.075f;
            var tip = hit.point + grow * 0.095f;
            var budget = GrowthBudget(standoff);
            var section = AddSection(start, tip, RootRadius, RadiusAt(0.095f, budget));
            arms.Add(new Arm { player = player, tip = tip, forward = grow, startAt = now + Telegraph,
                section = section, length = 0.095f, budget = budget });
        }
        // If nothing sprouted, nothing is published and ServerTick will end the event on its next
        // pass because arms is empty.
        if (arms.Count == 0) return;
        Publish();
        FacilityWire.Inform("Exposed tissue is reaching out. Step clear of the egg.", false);
    }

    /// <summary>
    /// Stops growth but keeps the grown sections, which stay minable and saved.
    /// </summary>
    protected override void OnServerEnd()
    {
        arms.Clear();
        Publish();
    }

    public override void ServerTick()
    {
        if (!NetworkServer.active || SaveManager.LoadInProgress) return;
        var now = GameTime.Now;
        // Growth steps at most every 0.065 s. delta is clamped to 0.15 s, so a stall cannot make
        // one huge jump.
        if (now < updateAt) return;
        updateAt = now + 0.065;
        var delta = Mathf.Clamp((float)(now - lastStep), 0f, 0.15f);
        lastStep = now;
        // Iterates backwards so RemoveAt does not skip the next arm.
        for (var index = arms.Count - 1; index >= 0; index--)
        {
            var arm = arms[index];
            if (now < arm.startAt) continue;
            if (!Grow(arm, (float)(now - arm.startAt), delta)) arms.RemoveAt(index);
        }
        if (arms.Count == 0)
        {
            ServerRequestEnd();
            return;
        }
        Publish();
    }

    /// <summary>
    /// Advances one arm by a step and returns false when the arm should stop. Reasons include an
    /// invalid target, the section cap, the budget being used up, leaving the main area, or
    /// touching anything.
    /// </summary>
    bool Grow(Arm arm, float elapsedGrowth, float delta)
    {
        var facility = Facility.Instance;
        if (!Targetable(arm.player) || !sections.TryGetValue(arm.section, out var section) || facility == null ||
            sections.Count >= MaxSegments) return false;
        var body = Body(arm.player);
        var remaining = arm.budget - arm.length;
        if (!facility.MainContains(body, BaseRadius) || remaining <= 0f) return false;
        if (delta <= 0f) return true;
        // Steers toward the nearest point on the player's capsule axis when available, turning at
        // most 243 degrees per second.
        var target = arm.player.GetCharacter().TryGetCapsuleAxisPoint(arm.tip, out var axis) ? axis : body;
        var wanted = target - arm.tip;
        var toward = wanted.sqrMagnitude > 0.0001f ? wanted.normalized : arm.forward;
        var forward = Vector3.RotateTowards(arm.forward, toward, 243f * Mathf.Deg2Rad * delta, 0f);
        const float probeScale = 0.88f;
        var step = Mathf.Min(remaining, GrowthSpeed(elapsedGrowth) * delta);
        // The probe sphere shrinks with the section's health, down to 60 percent at zero health,
        // and then by 0.88, so the cast is thinner than the drawn tip.
        var radius = section.EndRadius * Mathf.Lerp(0.6f, 1f, section.health) * probeScale;
        var contact = FirstTipContact(arm, forward, step, radius, out var tipContact);
        // On contact the tip stops at the contact distance, so it touches the obstacle without
        // passing through it.
        if (contact) step = Mathf.Clamp(tipContact.distance, 0f, step);
        var tip = arm.tip + forward * step;
        var length = Mathf.Min(arm.budget, arm.length + step);
        var tipRadius = RadiusAt(length, arm.budget);
        if (!facility.MainContains(tip, tipRadius + 0.08f)) return false;
        arm.tip = tip;
        arm.forward = forward;
        arm.length = length;
        section.end = tip;
        section.tipRadius = tipRadius;
        // Any contact ends the arm. Only the chased player, when connected and with a clear line
        // from tip to target, is ragdolled and pushed.
        if (contact)
        {
            var hitPlayer = tipContact.collider.GetComponentInParent<Player>();
            if (hitPlayer == arm.player && arm.player.connectionToClient != null
                && Facility.ClearLine(tip, target, null))
                arm.player.ServerRagdoll(KnockbackSeconds, KnockbackImpulse(body - tip, forward), target);
            return false;
        }
        // Starts a new zero-length section once the current one reaches 0.38 and more than 0.09 of
        // budget remains. With a step of at most 3.2 × 0.15 = 0.48, a section stays below the
        // 1-unit limit in Valid.
        if ((section.end - section.start).sqrMagnitude >= SectionLength * SectionLength &&
            arm.length + 0.09f < arm.budget)
            arm.section = AddSection(tip, tip, tipRadius, tipRadius);
        return arm.length < arm.budget;
    }

    /// <summary>
    /// Finds the nearest sphere-cast hit that should block growth, skipping tendril pieces and held
    /// items.
    /// </summary>
    bool FirstTipContact(Arm arm, Vector3 direction, float step, float radius, out RaycastHit contact)
    {
        contact = default;
        var nearest = float.PositiveInfinity;
        foreach (var hit in Physics.SphereCastAll(arm.tip, radius, direction, step, ~0,
                     QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider;
            if (collider == null || hit.distance > nearest) continue;
            if (collider.GetComponentInParent<TendrilPiece>()) continue;
            if (collider.GetComponentInParent<HeldItem>()) continue;
            // While the arm is shorter than 0.745, near-zero-distance hits on the egg terrain are
            // ignored, because the root begins embedded in it.
            if (arm.length <= 0.745f && hit.distance <= 0.012f
                && terrain && collider.GetComponentInParent<EggTerrain>() == terrain) continue;
            // On an exact distance tie, the earlier hit is kept over the chased player.
            if (hit.distance == nearest &&
                collider.GetComponentInParent<Player>() == arm.player) continue;
            nearest = hit.distance;
            contact = hit;
        }
        return contact.collider != null;
    }

    int AddSection(Vector3 from, Vector3 to, float radius, float tipRadius)
    {
        var id = ++sequence;
        sections.Add(id, new TendrilSegmentSave { start = from, end = to, radius = radius,
            tipRadius = tipRadius, health = 1f });
        return id;
    }

    /// <summary>
    /// Rejects dead sections, radii outside about 0.06 to 0.66, tips wider than their root, and
    /// lengths outside 0.015 to 1. A just-added zero-length section fails this check.
    /// </summary>
    static bool Valid(TendrilSegmentSave section) => section != null && section.health > 0f &&
        section.radius is > 0.06f and <= RootRadius + 0.01f && section.EndRadius > 0.06f && section.EndRadius <= section.radius + 0.001f &&
        (section.end - section.start).sqrMagnitude is > 0.015f * 0.015f and < 1f;

    internal TendrilSegmentSave[] Save() => sections.Values.Where(Valid).ToArray();

    /// <summary>
    /// Clears everything, then re-adds up to MaxSegments valid sections under fresh ids, with
    /// health capped at 1.
    /// </summary>
    internal void Load(TendrilSegmentSave[] saved)
    {
        Reset(false);
        if (saved != null)
            foreach (var section in saved.Where(Valid).Take(MaxSegments))
            {
                var id = AddSection(section.start, section.end, section.radius, section.EndRadius);
                sections[id].health = Mathf.Min(1f, section.health);
            }
        Publish();
    }

    /// <summary>
    /// Incrementing outbreak makes any mining request issued before the reset fail its revision
    /// check.
    /// </summary>
    internal void Reset(bool send)
    {
        outbreak++;
        sections.Clear();
        arms.Clear();
        nextHit.Clear();
        RefreshView();
        if (send) ServerBroadcast(Write);
    }

    /// <summary>
    /// Drops invalid sections, except one an arm is still growing, because a newly started section
    /// is zero length and would otherwise be removed before it grows.
    /// </summary>
    void Publish()
    {
        foreach (var id in sections.Keys.Where(id => !Valid(sections[id]) &&
                     arms.All(arm => arm.section != id)).ToArray())
            sections.Remove(id);
        RefreshView();
        ServerBroadcast(Write);
    }

    /// <summary>
    /// Wire layout: revision, ushort count, then per section id, start, end, radius, tipRadius and
    /// health. OnEventMessage must read fields in exactly this order.
    /// </summary>
    void Write(NetworkWriter writer)
    {
        writer.WriteInt(outbreak);
        writer.WriteUShort((ushort)sections.Count);
        foreach (var entry in sections)
        {
            writer.WriteInt(entry.Key);
            writer.WriteVector3(entry.Value.start);
            writer.WriteVector3(entry.Value.end);
            writer.WriteFloat(entry.Value.radius);
            writer.WriteFloat(entry.Value.tipRadius);
            writer.WriteFloat(entry.Value.health);
        }
    }

    public override void ServerReplayTo(NetworkConnectionToClient conn)
    {
        ServerSendTo(conn, Write);
    }

    protected override void OnEventMessage(NetworkReader reader)
    {
        // The host already holds the authoritative sections, so it ignores its own broadcast.
        if (NetworkServer.active) return;
        outbreak = reader.ReadInt();
        var count = reader.ReadUShort();
        // An oversized message is dropped before clearing, so the previous sections stay shown.
        if (count > MaxSegments) return;
        sections.Clear();
        for (var index = 0; index < count; index++)
        {
            var id = reader.ReadInt();
            var section = new TendrilSegmentSave { start = reader.ReadVector3(),
                end = reader.ReadVector3(), radius = reader.ReadFloat(), tipRadius = reader.ReadFloat(),
                health = reader.ReadFloat() };
            if (Valid(section)) sections[id] = section;
        }
        RefreshView();
    }

    /// <summary>
    /// Handles a client's request to cut one section. It validates revision, tool, cooldown, reach
    /// and line of sight before lowering health by a fixed amount.
    /// </summary>
    internal void TryMine(NetworkConnectionToClient peer, Player player, int id, int revision)
    {
        if (SpecimenBreachEvent.Hardened || BackbeatEvent.BlocksUser(peer) || revision != outbreak ||
            !Targetable(player) || !sections.TryGetValue(id, out var section) || !Valid(section) ||
            !pieces.TryGetValue(id, out var piece) || piece == null ||
            IncrementalTank.ServerIsFull(peer)) return;
        if (nextHit.TryGetValue(peer, out var cooldown) && cooldown > GameTime.Now) return;
        var held = player.HeldItem;
        // If the player object reports no held item, it looks up the item through the item sync
        // matching this peer.
        if (held == null && peer.identity != null)
        {
            var sync = NetworkItemSync.ServerSyncs.FirstOrDefault(value => value != null &&
                value.SteamId == IncrementalTank.ServerSteamId(peer));
            if (sync != null) held = sync.ServerHeldItem();
        }
        if (held is not Pickaxe && held is not Shovel && held is not Maddock && held is not Thumper
            && held is not Chisel && held is not Jackhammer && held is not Chainsaw && held is not Melter
            && held is not Hammer) return;
        var origin = Body(player) + Vector3.up * 0.3f;
        var closest = piece.Closest(origin);
        var delta = closest - origin;
        // The nearest point on the piece must be within 3.6 units and in sight. A raycast slightly
        // longer than the distance then has to hit a tendril piece.
        if (delta.sqrMagnitude > 3.6f * 3.6f || delta.sqrMagnitude < 0.0001f ||
            !FirstSurface(origin, delta.normalized, delta.magnitude + 0.21f, player, out var hit)) return;
        var hitPiece = hit.collider.GetComponentInParent<TendrilPiece>();
        // The raycast may land on a neighbouring piece only when that hit is within 0.45 of the
        // requested piece's closest point; the piece actually hit is the one mined.
        if (hitPiece == null || !sections.ContainsKey(hitPiece.Id) ||
            (hitPiece != piece && (hit.point - closest).sqrMagnitude > 0.45f * 0.45f)) return;
        nextHit[peer] = GameTime.Now + (held is PowerTool ? 0.105 : 0.24);
        // A standard hit removes 0.45 health, so a full section takes three hits: 1 to 0.55 to
        // 0.10 to gone, with only the last 0.10 credited.
        var amount = held is Melter || held is Wrecker || held is Chainsaw
            ? 0.65f : 0.45f;
        amount *= LanternRefugeEvent.Active?.MiningStrength(hit.point) ?? 1f;
        if (amount <= 0.001f) return;
        Mine(hitPiece.Id, amount, peer);
        Publish();
    }

    /// <summary>
    /// Every section whose midpoint lies inside the radius loses health equal to its current health
    /// times the local mining strength, so at strength 1 it is cleared in one blast.
    /// </summary>
    internal void Blast(Vector3 worldPoint, float radius, float weight, ulong steamId)
    {
        if (!NetworkServer.active || SaveManager.LoadInProgress || SpecimenBreachEvent.Hardened || weight <= 0f ||
            radius <= 0f || sections.Count == 0) return;
        var changed = false;
        var exposure = LanternRefugeEvent.Active;
        // Iterates over a copy because Mine can remove entries from sections.
        foreach (var entry in sections.ToArray())
        {
            var center = (entry.Value.start + entry.Value.end) * 0.5f;
            if ((worldPoint - center).sqrMagnitude > radius * radius) continue;
            var amount = entry.Value.health * (exposure?.MiningStrength(center) ?? 1f);
            if (amount <= 0f) continue;
            if (steamId != 0 && FindTerrain())
                IncrementalTank.ServerCreditBlastDig(steamId, center, Volume(entry.Value) * amount,
                    terrain.TypeRegistry.GetTypeId(tissue), radius);
            // Passes a null peer so Mine does not credit again; blast credit is given by steam id
            // above.
            Mine(entry.Key, amount, null);
            changed = true;
        }
        if (changed) Publish();
    }

    /// <summary>
    /// Removes at most the remaining health. When a peer is given it credits the removed share of
    /// the section's volume, and it deletes the section once health is at or below 0.001.
    /// </summary>
    void Mine(int id, float amount, NetworkConnectionToClient peer)
    {
        var section = sections[id];
        var removed = Mathf.Min(section.health, amount);
        section.health -= removed;
        if (peer != null && FindTerrain())
            IncrementalTank.ServerCreditDig(peer, (section.start + section.end) * 0.5f, Volume(section) *
                removed, terrain.TypeRegistry.GetTypeId(tissue));
        if (section.health <= 0.001f) sections.Remove(id);
    }

    /// <summary>
    /// Destroys pieces whose sections are gone or invalid, then creates or reshapes a piece for
    /// every valid section and recomputes liveVolume.
    /// </summary>
    void RefreshView()
    {
        liveVolume = 0f;
        foreach (var id in pieces.Keys.Where(id => !sections.TryGetValue(id, out var value) ||
                 !Valid(value)).ToArray())
        {
            if (pieces[id] != null)
            {
                // Deactivates before Destroy because Destroy only takes effect at the end of the
                // frame, and the piece should vanish at once.
                pieces[id].gameObject.SetActive(false);
                Destroy(pieces[id].gameObject);
            }
            pieces.Remove(id);
        }
        if (sections.Count == 0 || !FindTerrain()) return;
        // Built once from a capsule primitive and owned by this component. Every vertex gets the
        // same UV, derived from the tissue's vertexMotion.
        if (mesh == null)
        {
            var source = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            source.SetActive(false);
            mesh = Instantiate(source.GetComponent<MeshFilter>().sharedMesh);
            mesh.name = "Tendril cross-section";
            mesh.uv = Enumerable.Repeat(new Vector2(1f - Mathf.Clamp01(tissue.vertexMotion), 0f),
                mesh.vertexCount).ToArray();
            Destroy(source);
        }
        foreach (var entry in sections)
        {
            var section = entry.Value;
            if (!Valid(section)) continue;
            liveVolume += Volume(section) * section.health;
            if (!pieces.TryGetValue(entry.Key, out var piece))
            {
                piece = TendrilPiece.Create(transform, entry.Key, mesh, surface, terrain.gameObject.layer);
                pieces.Add(entry.Key, piece);
            }
            piece.Shape(section, outbreak, tissue, surface);
        }
    }

    /// <summary>
    /// Retries view building every 0.5 s when sections exist but no pieces were built, for example
    /// when the terrain was not ready when a message arrived.
    /// </summary>
    void Update()
    {
        if (sections.Count == 0 || pieces.Count != 0 || GameTime.Now < clientRefreshAt) return;
        clientRefreshAt = GameTime.Now + 0.5;
        RefreshView();
    }

    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
    }
}
