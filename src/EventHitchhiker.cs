/*
 * Runs a timed server-side event that plants three peelable growths on each active mining rig and
 * collector and on each purchased delivery drone. It ends when players have removed about four
 * fifths of the growths or the time runs out. Once a second the server rescans for machines and
 * computes growth sites in each machine's local space. It then broadcasts the outbreak counter,
 * machine ids, picked bitmasks and offsets, and clients rebuild the same dictionary from that
 * message. Render runs on every peer and keeps the spawned HitchGrowth objects in step with that
 * dictionary. Harmony patches halt landed drones and lock infested rigs against pickup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment {
internal sealed class HitchhikerEvent : WorldEvent {
    internal const int NodesPerMachine = 3;
    internal const float Duration = 180f;

    /// <summary>
    /// One bit per node, so with three nodes this is 0b111 = 7, meaning every growth on a machine
    /// has been picked.
    /// </summary>
    const int AllNodes = (1 << NodesPerMachine) - 1;
    /// <summary>
    /// Caps tracked machines, which also keeps the count inside the ushort that Write sends.
    /// </summary>
    const int MaxMachines = 1024;
    readonly Dictionary<uint, Machine> machines = new Dictionary<uint, Machine>();
    /// <summary>
    /// Growth objects spawned on this peer, keyed by machine netId and node index.
    /// </summary>
    readonly Dictionary<(uint, int), HitchGrowth> visible = new Dictionary<(uint, int), HitchGrowth>();
    double endsAt;
    double scanAt;
    /// <summary>
    /// Incremented on each server start and echoed back by clients as the request revision, so
    /// picks aimed at an earlier outbreak are dropped.
    /// </summary>
    int outbreak;
    Material surface;
    float refreshAt;

    public override float LeadInSeconds => 0.25f;
    public override bool ServerCanRun() => FindMachines().Any();
    /// <summary>
    /// Ceiling of 80 percent: 2 machines give 6 nodes, and (24 + 4) / 5 = 5 must be removed.
    /// </summary>
    internal static int RemovalGoal(int nodeCount) => (nodeCount * 4 + 4) / 5;
    /// <summary>
    /// Works on clients too, since they rebuild the machines dictionary from messages; a machine
    /// with all three bits set counts as clean before the event ends.
    /// </summary>
    internal static bool Infested(uint id) {
        HitchhikerEvent hazard = Facility.Instance?.Hitchhiker;
        return Run.Active && hazard != null && hazard.machines.TryGetValue(id, out Machine machine)
               && machine.picked != AllNodes;
    }

    /// <summary>
    /// Clearing before Discover makes only machines present now count, and Publish sends the new
    /// outbreak number with them.
    /// </summary>
    protected override void OnServerBegin() {
        outbreak++;
        endsAt = GameTime.Now + Duration;
        machines.Clear();
        Discover();
        Publish();
        FacilityWire.Inform("Hitchhiker outbreak. Peel the pulsing growths off the machinery.");
    }
    /// <summary>
    /// A zero endsAt makes TryPick refuse requests; publishing an empty set removes the growths on
    /// every client.
    /// </summary>
    protected override void OnServerEnd() {
        endsAt = 0;
        machines.Clear();
        Publish();
    }
    /// <summary>
    /// Rescans at most once per second and publishes only when the machine set changed; a removed
    /// machine takes its picks with it, so Done is checked again before publishing.
    /// </summary>
    public override void ServerTick() {
        double now = GameTime.Now;
        if (SaveManager.LoadInProgress) return;
        if (now >= endsAt) { Finish(); return; }
        if (now < scanAt) return;
        scanAt = now + 1;
        if (Discover()) {
            if (Done()) Finish(); else Publish();
        }
    }

    /// <summary>
    /// A nonzero netId means the object is spawned; rigs and collectors must be active and enabled,
    /// while drones only need to be purchased.
    /// </summary>
    static IEnumerable<NetworkBehaviour> FindMachines() => MiningRig.All.Cast<NetworkBehaviour>()
        .Where(rig => rig != null && rig.isServer && rig.isActiveAndEnabled && rig.netId != 0)
        .Concat(IncrementalCollector.All.Where(bot => bot != null && bot.isServer && bot.isActiveAndEnabled && bot.netId != 0))
        .Concat(UnityEngine.Object.FindObjectsByType<DeliveryDrone>(FindObjectsSortMode.None)
            .Where(drone => drone != null && drone.isServer && drone.IsPurchased && drone.netId != 0));

    /// <summary>
    /// Drops entries whose netId is no longer spawned and adds new machines up to MaxMachines,
    /// keeping existing offsets and picked bits; returns whether anything changed.
    /// </summary>
    bool Discover() {
        bool changed = false;
        foreach (uint id in machines.Keys.Where(id => !NetworkServer.spawned.ContainsKey(id)).ToArray()) {
            machines.Remove(id);
            changed = true;
        }
        foreach (NetworkBehaviour target in FindMachines())
            if (!machines.ContainsKey(target.netId) && machines.Count < MaxMachines) {
                machines.Add(target.netId, new Machine { offsets = Sites(target) });
                changed = true;
            }
        return changed;
    }

    static Vector3[] Sites(NetworkBehaviour target) {
        Transform tr = target.transform;
        // Fallback box of 0.6 x 0.52 x 0.6 centred 0.32 above the pivot, replaced by the largest
        // solid child collider of plausible size (height 0.2 to 1.9, half-width under 1.6).
        Bounds bounds = new Bounds(tr.position + Vector3.up * 0.32f, new Vector3(0.6f, 0.52f, 0.6f));
        Collider body = target.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled
                && c.bounds.size.y >= 0.2f && c.bounds.size.y < 1.9f && c.bounds.extents.x < 1.6f && c.bounds.extents.z < 1.6f)
            .OrderByDescending(c => c.bounds.size.x * c.bounds.size.y * c.bounds.size.z).FirstOrDefault();
        if (body != null) bounds = body.bounds;
        Vector3 point = bounds.center;
        // Aim near the top of the body, capped at 1.25 above the pivot, then dropped by 0.08.
        point.y = Mathf.Min(bounds.max.y, tr.position.y + 1.25f) - 0.08f;
        Vector3 localPoint = tr.InverseTransformPoint(point);
        Vector3[] result = new Vector3[NodesPerMachine];
        for (int i = 0; i < result.Length; i++) {
            // Sites are spaced 120 degrees apart, offset by 0.3 rad, and each direction tilts
            // upward by 0.28.
            float a = Mathf.PI * 2f * i / NodesPerMachine + 0.3f;
            Vector3 dir = tr.TransformDirection(new Vector3(Mathf.Cos(a), 0.28f, Mathf.Sin(a)));
            // The ray starts 2.4 units out and points back at the aim point, so it hits the outer
            // face on that side; the hit is pushed 0.035 along the normal to sit just outside the
            // surface.
            Ray ray = new Ray(point + dir * 2.4f, -dir);
            Vector3 surface = body != null && body.Raycast(ray, out RaycastHit hit, 2.5f)
                ? hit.point + 0.035f * hit.normal
                : point + dir * Mathf.Clamp(bounds.extents.magnitude * 0.69f, 0.26f, 0.7f);
            // Stored in local space so the growth follows the machine when it moves.
            result[i] = tr.InverseTransformPoint(surface);
            // A site within 0.2 of the aim point (0.04 squared) is pushed 0.22 outward so growths
            // do not bunch at the centre.
            if ((result[i] - localPoint).sqrMagnitude < 0.04f)
                result[i] += tr.InverseTransformDirection(dir) * 0.22f;
        }
        return result;
    }

    /// <summary>
    /// Server handler for a pick request; the cast to uint is only made after the subject has been
    /// range-checked.
    /// </summary>
    internal void TryPick(NetworkConnectionToClient peer, Player player, ulong subject, int index, int revision) {
        if (endsAt <= GameTime.Now || revision != outbreak || subject == 0 || subject > uint.MaxValue
                || index < 0 || index >= NodesPerMachine
                || player.IsAsleep || player.IsRagdolled || player.IsDetached || player.CurrentStation != null
                || !machines.TryGetValue((uint)subject, out Machine machine) || (machine.picked & (1 << index)) != 0
                || !NetworkServer.spawned.TryGetValue((uint)subject, out NetworkIdentity target) || target == null
                || player.GetCharacter() == null)
            return;
        Vector3 node = target.transform.TransformPoint(machine.offsets[index]);
        Vector3 hand = player.GetCharacter().transform.position + Vector3.up * 1.07f;
        // 6.0025 is 2.45 squared, measured from a point 1.07 above the character origin; the line
        // of sight must also be clear.
        if ((hand - node).sqrMagnitude > 6.0025f || !Facility.ClearLine(hand, node, target.transform)) return;
        machine.picked |= (byte)(1 << index);
        // Setting the last needed bit may end the event here; otherwise only the picking peer gets
        // the progress text.
        if (Done()) Finish(); else {
            Publish();
            FacilityWire.To(peer, "Growths removed  " + Picked() + " / " + RemovalGoal(machines.Count * NodesPerMachine));
        }
    }
    /// <summary>
    /// Counts the three low bits of each mask, so it depends on NodesPerMachine being 3.
    /// </summary>
    int Picked() => machines.Values.Sum(m => (m.picked & 1) + ((m.picked >> 1) & 1) + ((m.picked >> 2) & 1));
    bool Done() => Picked() >= RemovalGoal(machines.Count * NodesPerMachine);
    void Finish() {
        FacilityWire.Inform("The remaining growths have withered. The machinery is clear.");
        ServerRequestEnd();
    }
    /// <summary>
    /// Renders on the server as well, so the host sees growths without receiving its own broadcast.
    /// </summary>
    void Publish() {
        Render();
        ServerBroadcast(Write);
    }
    /// <summary>
    /// Late joiners receive the current state in the same format.
    /// </summary>
    public override void ServerReplayTo(NetworkConnectionToClient conn) => ServerSendTo(conn, Write);
    /// <summary>
    /// Wire order: outbreak int, ushort count, then for each machine a uint id, a byte mask and
    /// three Vector3 offsets; OnEventMessage reads them back in this order.
    /// </summary>
    void Write(NetworkWriter writer) {
        writer.WriteInt(outbreak);
        writer.WriteUShort((ushort)machines.Count);
        foreach (KeyValuePair<uint, Machine> pair in machines) {
            writer.WriteUInt(pair.Key);
            writer.WriteByte(pair.Value.picked);
            foreach (Vector3 at in pair.Value.offsets)
                writer.WriteVector3(at);
        }
    }
    protected override void OnEventMessage(NetworkReader reader) {
        // The server already holds the state it broadcast.
        if (NetworkServer.active) return;
        outbreak = reader.ReadInt();
        int count = reader.ReadUShort();
        // An oversized count returns before clearing, so the previous machines stay in place.
        if (count > MaxMachines) return;
        machines.Clear();
        for (int m = 0; m < count; m++) {
            uint id = reader.ReadUInt();
            Machine machine = new Machine { picked = reader.ReadByte(), offsets = new Vector3[NodesPerMachine] };
            for (int i = 0; i < NodesPerMachine; i++)
                machine.offsets[i] = reader.ReadVector3();
            machines[id] = machine;
        }
        Render();
    }
    /// <summary>
    /// Re-renders every 0.45 s of unscaled time, so growths appear once a machine spawns on this
    /// peer, or vanish when it despawns, without a new message.
    /// </summary>
    void Update() {
        if (!Run.Active || Time.unscaledTime < refreshAt || machines.Count == 0) return;
        refreshAt = Time.unscaledTime + 0.45f;
        Render();
    }

    void Render() {
        var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
        // A growth survives only if its object exists, its machine is tracked and spawned, and its
        // node is unpicked; Destroy is deferred to the end of the frame, so deactivating first
        // hides it at once.
        foreach ((uint id, int index) in visible.Keys.ToArray()) {
            if (visible[(id, index)] != null && machines.TryGetValue(id, out Machine machine) && (machine.picked & (1 << index)) == 0 && spawned.ContainsKey(id)) continue;
            if (visible[(id, index)] != null) {
                visible[(id, index)].gameObject.SetActive(false);
                UnityEngine.Object.Destroy(visible[(id, index)].gameObject);
            }
            visible.Remove((id, index));
        }
        if (machines.Count == 0) return;
        // The material is created once, shared by every lobe, and destroyed in OnDestroy.
        if (surface == null) surface = HazardSurface.Create("Hitchhiker tissue", HitchGrowth.Beige);
        foreach (KeyValuePair<uint, Machine> pair in machines) {
            if (!spawned.TryGetValue(pair.Key, out NetworkIdentity machine) || machine == null) continue;
            for (int i = 0; i < NodesPerMachine; i++) {
                (uint, int) key = (pair.Key, i);
                // Skipping visible keys keeps at most one growth per node.
                if ((pair.Value.picked & (1 << i)) != 0 || visible.ContainsKey(key)) continue;
                visible[key] = HitchGrowth.Create(machine.transform, pair.Key, i, outbreak, pair.Value.offsets[i], surface);
            }
        }
    }
    void OnDestroy() {
        foreach (var growth in visible.Values) if (growth != null) UnityEngine.Object.Destroy(growth.gameObject);
        if (surface != null) UnityEngine.Object.Destroy(surface);
    }

    /// <summary>
    /// Bit i of picked is set when node i is removed; offsets holds NodesPerMachine local-space
    /// sites.
    /// </summary>
    sealed class Machine {
        internal byte picked;
        internal Vector3[] offsets;
    }
}

/// <summary>
/// Clickable growth made of three sphere lobes under one trigger sphere; interacting only sends a
/// request, and the growth vanishes when server state arrives.
/// </summary>
internal sealed class HitchGrowth : Interactable {
    internal static readonly Color Beige = new Color(0.61f, 0.55f, 0.43f);
    static readonly Color Red = new Color(0.88f, 0.09f, 0.13f);
    uint machine;
    int index;
    int outbreak;
    readonly List<Renderer> lobes = new List<Renderer>();
    MaterialPropertyBlock block;

    internal static HitchGrowth Create(Transform parent, uint machine, int index, int outbreak, Vector3 at,
            Material material) {
        GameObject go = new GameObject("Hitchhiker growth"); go.transform.SetParent(parent, false); go.transform.localPosition = at;
        SphereCollider sphere = go.AddComponent<SphereCollider>(); sphere.radius = 0.21f; sphere.isTrigger = true;
        HitchGrowth growth = go.AddComponent<HitchGrowth>();
        growth.machine = machine; growth.index = index; growth.outbreak = outbreak;
        for (int i = 0; i < 3; i++) {
            // Adding the node index in radians rotates the lobe pattern, so growths on one machine
            // differ.
            float a = i * Mathf.PI * 2 / 3f + index;
            GameObject lobe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removed at once so only the 0.21 trigger sphere receives interaction.
            UnityEngine.Object.DestroyImmediate(lobe.GetComponent<Collider>());
            lobe.transform.SetParent(go.transform, false); lobe.transform.localPosition = new Vector3(Mathf.Cos(a), 0.28f, Mathf.Sin(a)) * 0.075f;
            lobe.transform.localScale = new Vector3(0.195f, 0.25f + 0.026f * i, 0.173f);
            lobe.transform.localRotation = Quaternion.Euler(12 + i * 17, 19 + i * 41, 17);
            Renderer renderer = lobe.GetComponent<Renderer>();
            if (material != null) renderer.sharedMaterial = material;
            growth.lobes.Add(renderer);
        }
        // A property block gives per-growth colour while the material stays shared.
        growth.block = new MaterialPropertyBlock();
        return growth;
    }
    void Update() {
        // The sine is mapped to 0..1 and cubed, giving short sharp peaks; the index shifts the
        // phase so nodes pulse out of step.
        float pulse = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.time * 4.1f + index * 0.85f), 3);
        Color color = Color.Lerp(Beige, Red, 0.35f * pulse);
        // Both colour property names are set so shaders using either name pick it up; emission
        // runs from 0.04 to 0.99 of red.
        block.SetColor("_BaseColor", color); block.SetColor("_Color", color);
        block.SetColor("_EmissionColor", Red * (0.04f + 0.95f * pulse));
        foreach (Renderer renderer in lobes) renderer.SetPropertyBlock(block);
    }
    public override string PromptKey => "Peel off growth";
    public override bool CanInteract(PlayerItemHolder holder) => Run.Active && holder != null && holder.Player != null && !holder.Player.IsDetached;
    public override void Interact(PlayerItemHolder holder) {
        // Sending outbreak as the revision lets the server reject picks from an earlier outbreak.
        if (CanInteract(holder)) FacilityWire.Send(new FacilityWire.Request {
            kind = FacilityWire.Action.PickGrowth, subject = machine, index = index, revision = outbreak });
    }
}

[HarmonyPatch(typeof(DeliveryDrone), "TickLanded")]
static class HitchhikerDeliveryDrone {
    /// <summary>
    /// Returning false skips the original TickLanded, so a landed drone stays halted while
    /// infested.
    /// </summary>
    static bool Prefix(DeliveryDrone __instance) => !HitchhikerEvent.Infested(__instance.netId);
}

[HarmonyPatch]
static class HitchhikerRigPickup {
    /// <summary>
    /// Every listed method reads PickupLocked on a client or server pickup path.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return Members.Method<PlayerItemHolder>("FindInteractTarget");
        yield return Members.Method<PlayerItemHolder>("TryFindItemPastStations");
        yield return Members.Method<NetworkItemSync>("UserCode_CmdPickUp__UInt32");
        yield return Members.Method<NetworkItemSync>("UserCode_CmdPickUpToPocket__UInt32");
        yield return Members.Method<NetworkItemSync>("ServerPutInHands");
        yield return Members.Method<NetworkItemSync>("ServerPutInPocket");
    }
    /// <summary>
    /// Replaces each value load of HeldItem.PickupLocked with a static call to IsLocked; the item
    /// ldfld would consume is already on the stack and the call returns a bool, so the stack shape
    /// is unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        var pickupLocked = Members.Field<HeldItem>("PickupLocked");
        var isLocked = AccessTools.Method(typeof(HitchhikerRigPickup), nameof(IsLocked));
        foreach (CodeInstruction instruction in instructions) {
            if (instruction.LoadsField(pickupLocked, false)) {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = isLocked;
            }
            yield return instruction;
        }
    }
    static bool IsLocked(HeldItem item) =>
        item.PickupLocked || item is MiningRig rig && HitchhikerEvent.Infested(rig.netId);
}
}
