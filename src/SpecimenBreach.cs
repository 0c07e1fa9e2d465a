/*
 * Runs a server-driven timed event that launches up to three chickens out of the egg shell toward
 * floor landing points, tracks them by network id, and counts each one the designated recycler
 * processes until all are done or the timer runs out. The end time, intake point and live ids are
 * serialized and broadcast, and clients use them to show a waypoint, attach an interactable intake
 * to the recycler and apply the egg appearance. A held specimen is fed through an interaction
 * request that FeedFromHands validates, while a loose specimen dropped into the hopper is caught
 * by a Harmony postfix. Remaining time and count are saved, kept as pending by Load, and consumed
 * when the event begins again. Further patches keep specimens away from coops, keep stationary
 * specimens catchable, block the gateway opening and force the announcement while the event is
 * live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace EndlessContainment {
internal sealed class SpecimenBreachEvent : WorldEvent {
	internal const int Count = 3;
	internal const float Duration = 180f;
	const float IntakeRange = 3.2f;
	const string Marker = "ec-specimen-shredder";
	static readonly FieldInfo scrap = Members.Field<HeldItem>("scrapValue");
	static readonly FieldInfo inventory = Members.Field<PlayerItemHolder>("networkSync");
	/// <summary>
	/// Binds Chicken's EnterWander as an open-instance delegate, so the first argument is the
	/// chicken; a signature mismatch makes CreateDelegate throw during type initialization.
	/// </summary>
	static readonly Action<Chicken, Vector3> wander = (Action<Chicken, Vector3>)Delegate.CreateDelegate(typeof(Action<Chicken, Vector3>), Members.Method<Chicken>("EnterWander"));
	readonly List<Specimen> specimens = new List<Specimen>(Count);
	/// <summary>
	/// Net ids of live specimens, filled by Spawn on the server and by OnEventMessage on clients;
	/// IsSpecimen and CanFeed both check this set.
	/// </summary>
	readonly HashSet<uint> ids = new HashSet<uint>();
	readonly SteelEggAppearance appearance = new SteelEggAppearance();
	ToolRecycler recycler;
	SpecimenIntake guide;
	EggMeshGenerator egg;
	Coroutine feeding;
	Chicken processing;
	/// <summary>
	/// Zero means not running; IsLive is true only while this lies in the future.
	/// </summary>
	double endsAt;
	double scanAt;
	double resumeAt;
	double nextAssetCheck;
	Vector3 intake;
	int shredded;
	bool marked;
	/// <summary>
	/// Save data accepted by Load and held until OnServerBegin consumes it.
	/// </summary>
	SpecimenBreachSave pending;

	public override float LeadInSeconds => 0.25f;
	internal static bool Hardened => Run.Active && !SaveManager.LoadInProgress && Facility.Instance?.Specimens?.IsLive == true;
	bool IsLive => endsAt > 0d && endsAt > GameTime.Now;

	internal static bool IsSpecimen(Chicken chicken) => chicken != null && Facility.Instance?.Specimens?.ids.Contains(chicken.netId) == true;

	/// <summary>
	/// Finds and caches the egg once, re-resolves the recycler on every call, and retries asset
	/// capture at most once per second; it returns true only when all three are present.
	/// </summary>
	public override bool ServerCanRun() {
		if (Facility.Instance == null || EggProgress.Instance == null || EggProgress.Instance.Finished) return false;
		if (egg == null) egg = Members.InScene<EggMeshGenerator>(gameObject.scene).FirstOrDefault();
		recycler = SpecimenRecycler.Current(gameObject.scene);
		if (SpecimenAssets.Prefab == null && GameTime.Now >= nextAssetCheck) {
			nextAssetCheck = GameTime.Now + 1d;
			SpecimenAssets.Capture(gameObject.scene, false);
		}
		return egg != null && recycler != null && SpecimenAssets.Prefab != null;
	}

	(Vector3 from, Vector3 to) FindLaunch(float angle) {
		var facility = Facility.Instance;
		float level = facility.FogFloor.center.y;
		for (int i = 0; i < 12; i++) {
			float offset = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 16f;
			var direction = Quaternion.Euler(0f, angle + offset, 0f) * Vector3.forward;
			var local = egg.transform.InverseTransformDirection(direction);
			var shell = egg.transform.TransformPoint(egg.GetOuterPoint(local));
			var from = OutsideShell(direction);
			var request = shell + direction * UnityEngine.Random.Range(2f, 4f);
			if (TryLanding(facility, request, level, out var landing) && Facility.ClearLine(from + Vector3.up * 0.35f, landing + Vector3.up * 0.35f))
				return (from, landing);
		}
		var lab = IncrementalLab.Instance?.Mat;
		var anchor = lab != null ? lab.position : intake;
		var source = Facility.Flat(anchor - egg.transform.position).normalized;
		// Normalizing a zero vector gives zero, which happens when the anchor sits straight above
		// or below the egg centre.
		if (source.sqrMagnitude < .5f) source = Vector3.forward;
		anchor += Vector3.Cross(Vector3.up, source) * UnityEngine.Random.Range(-.8f, .8f);
		if (!TryLanding(facility, anchor, level, out var fallback))
			fallback = Facility.FloorAt(anchor, level, out var floor) ? floor : new Vector3(anchor.x, level, anchor.z);
		return (OutsideShell(source), fallback);
	}

	/// <summary>
	/// Pushes the shell point 0.55 outward and 0.45 up so the chicken starts outside the mesh.
	/// </summary>
	Vector3 OutsideShell(Vector3 direction) {
		var local = egg.transform.InverseTransformDirection(direction);
		return egg.transform.TransformPoint(egg.GetOuterPoint(local)) + direction * .55f + Vector3.up * .45f;
	}

	/// <summary>
	/// The floor point must satisfy MainContains and lie within 0.4 of the fog floor level. It is
	/// then snapped to the navmesh within 0.7 only if the snapped point also passes; otherwise the
	/// raw floor point is kept and the result is still true.
	/// </summary>
	static bool TryLanding(Facility facility, Vector3 at, float level, out Vector3 floor) {
		floor = default;
		if (!Facility.FloorAt(at, level, out var found) || !facility.MainContains(found, .22f) || Mathf.Abs(found.y - level) > .4f) return false;
		floor = found;
		if (NavMesh.SamplePosition(found, out var hit, .7f, NavMesh.AllAreas) && facility.MainContains(hit.position, .22f))
			floor = hit.position;
		return true;
	}

	/// <summary>
	/// The saved count is clamped to 0..2 so at least one specimen always spawns. For example, a
	/// save of shredded 1 and 40 seconds spawns two chickens and ends 40 seconds later. The
	/// announcement and message are sent only on a fresh start.
	/// </summary>
	protected override void OnServerBegin() {
		if (!ServerCanRun()) return;
		var saved = pending;
		pending = null;
		shredded = Mathf.Clamp(saved?.shredded ?? 0, 0, Count - 1);
		intake = SpecimenRecycler.Intake(recycler);
		endsAt = GameTime.Now + (saved == null ? Duration : Mathf.Clamp(saved.seconds, 0.05f, Duration));
		scanAt = 0d;
		float angle = UnityEngine.Random.Range(0f, 360f);
		for (int i = 0; i < Count - shredded; i++) {
			// Launch directions sit roughly 120 degrees apart, each with up to 18 degrees of
			// jitter.
			var path = FindLaunch(angle + i * 120f + UnityEngine.Random.Range(-18f, 18f));
			var specimen = new Specimen { landing = path.to };
			specimens.Add(specimen);
			Spawn(specimen, path.from, true);
		}
		Publish();
		if (saved == null) {
			PADirector.instance?.ServerAnnounce(SpecimenAssets.Announcement);
			FacilityWire.Inform("The egg has hardened. Catch the three specimens and use Interact at the marked recycler.", false);
		}
	}

	/// <summary>
	/// The old id is removed first so a respawn leaves no stale id behind. If spawning yields net
	/// id 0, the object is destroyed and the specimen keeps its previous chicken, so ServerTick
	/// retries on its next scan.
	/// </summary>
	void Spawn(Specimen specimen, Vector3 from, bool leap) {
		ids.Remove(specimen.id);
		var forward = Facility.Flat(specimen.landing - from);
		var rotation = forward.sqrMagnitude > .001f ? Quaternion.LookRotation(forward) : Quaternion.identity;
		var chicken = UnityEngine.Object.Instantiate(SpecimenAssets.Prefab, from, rotation);
		scrap.SetValue(chicken, 0);
		NetworkServer.Spawn(chicken.gameObject);
		if (chicken.netId == 0u) {
			UnityEngine.Object.Destroy(chicken.gameObject);
			return;
		}
		specimen.chicken = chicken;
		specimen.id = chicken.netId;
		ids.Add(specimen.id);
		if (!leap) {
			Land(specimen);
			return;
		}
		specimen.stationary = false;
		chicken.transform.SetPositionAndRotation(from, rotation);
		// Sets the leap deadline to max(3, distance/10 + 0.5): 20 units gives 3 s and 40 units
		// gives 4.5 s. ServerTick calls Land itself if the chicken is still airborne past this.
		specimen.airborneUntil = GameTime.Now + Math.Max(3f, Vector3.Distance(from, specimen.landing) / 10f + .5f);
		chicken.ServerLeapTo(specimen.landing, 10f, 1.15f, () => { if (chicken != null) Land(specimen); });
	}

	/// <summary>
	/// When the landing samples to navmesh inside the main area, the chicken wanders toward it.
	/// Otherwise it is pinned at the landing, marked stationary and unlocked for pickup.
	/// </summary>
	void Land(Specimen specimen) {
		var chicken = specimen.chicken;
		specimen.airborneUntil = 0d;
		if (NavMesh.SamplePosition(specimen.landing, out var navHit, .7f, NavMesh.AllAreas) && Facility.Instance.MainContains(navHit.position)) {
			specimen.stationary = false;
			wander(chicken, navHit.position);
		} else {
			specimen.stationary = true;
			chicken.transform.position = specimen.landing;
			chicken.ServerHoldStill(specimen.landing + chicken.transform.forward);
			chicken.NetworkPickupLocked = false;
		}
		chicken.Network_silent = false;
	}

	/// <summary>
	/// Runs every server frame from the Chicken.Update postfix and unlocks pickup for stationary
	/// specimens that are neither held nor being processed.
	/// </summary>
	internal static void KeepFallbackCatchable(Chicken chicken) {
		var breach = Facility.Instance?.Specimens;
		if (breach == null || !breach.ids.Contains(chicken.netId) || chicken.Holder != null || breach.processing == chicken) return;
		if (breach.specimens.Any(specimen => specimen.chicken == chicken && specimen.stationary)) chicken.NetworkPickupLocked = false;
	}

	/// <summary>
	/// Ends the event on timeout or when the recycler is gone or disabled. Scans every 0.5 s,
	/// respawns missing chickens at their landing without a leap, and calls Land again for overdue
	/// leaps or for non-stationary chickens found outside the main area. It publishes only when ids
	/// changed through a respawn.
	/// </summary>
	public override void ServerTick() {
		if (SaveManager.LoadInProgress) return;
		double now = GameTime.Now;
		if (now >= endsAt || recycler == null || !recycler.isActiveAndEnabled) {
			ServerRequestEnd();
			return;
		}
		if (now < scanAt) return;
		scanAt = now + .5d;
		bool changed = false;
		foreach (var specimen in specimens) {
			var chicken = specimen.chicken;
			if (chicken == null) {
				Spawn(specimen, specimen.landing, false);
				changed = true;
				continue;
			}
			if (chicken.Holder != null || processing == chicken || RobotCargo.IsCarried(chicken)) continue;
			bool needsLanding = specimen.airborneUntil > 0d ? specimen.airborneUntil <= now : !Facility.Instance.MainContains(chicken.transform.position) && !specimen.stationary;
			if (needsLanding) Land(specimen);
		}
		if (changed) Publish();
	}

	internal bool CanFeed(Chicken chicken) => IsLive && chicken != null && ids.Contains(chicken.netId);
	internal SpecimenIntake Guide => guide;

	/// <summary>
	/// Compares squared distance from a point 1.12 above the player to the intake against 3.2
	/// squared.
	/// </summary>
	internal static bool CanReachRecycler(Player player, Vector3 intake) {
		if (player == null || player.IsAsleep || player.IsRagdolled || player.IsDetached || player.CurrentStation != null || player.GetCharacter() == null) return false;
		return (player.WorldPosition + Vector3.up * 1.12f - intake).sqrMagnitude <= IntakeRange * IntakeRange;
	}

	/// <summary>
	/// The synced held-item id must match the chicken, and the chicken's holder must be either none
	/// or this holder.
	/// </summary>
	internal static bool ConfirmedInHands(PlayerItemHolder holder, NetworkItemSync sync, Chicken chicken)
		=> sync != null && sync.NetworksyncedHeldItemNetId == chicken.netId && (chicken.Holder == null || chicken.Holder == holder);

	/// <summary>
	/// Handles a client request. The subject arrives as a ulong, so 0 and values above uint range
	/// are rejected before the cast. When the recycler is busy, only the requesting player is told.
	/// The held slot is cleared and the chicken released before recycling starts.
	/// </summary>
	internal void FeedFromHands(Player player, ulong subject) {
		if (!IsLive || recycler == null || !recycler.isActiveAndEnabled || !CanReachRecycler(player, intake) || player.ItemHolder == null || subject == 0ul || subject > uint.MaxValue) return;
		if (!NetworkServer.spawned.TryGetValue((uint)subject, out var identity) || !identity.TryGetComponent(out Chicken chicken) || !CanFeed(chicken)) return;
		var holder = player.ItemHolder;
		var sync = (NetworkItemSync)inventory.GetValue(holder);
		if (!ConfirmedInHands(holder, sync, chicken)) return;
		if (SpecimenRecycler.IsBusy(recycler)) {
			FacilityWire.To(player.connectionToClient, "The recycler is busy. Try again when it stops.");
			return;
		}
		sync.ServerClearHeldItem();
		chicken.ServerReleaseToWorld();
		BeginRecycling(chicken);
	}

	/// <summary>
	/// Accepts only an ungrasped, uncarried specimen that the event's own recycler reports as just
	/// dropped.
	/// </summary>
	internal void FeedHopper(ToolRecycler machine, Collider other) {
		if (!IsLive || machine != recycler || SpecimenRecycler.IsBusy(machine) || other == null) return;
		var chicken = other.GetComponentInParent<Chicken>();
		if (CanFeed(chicken) && chicken.Holder == null && !RobotCargo.IsCarried(chicken) && SpecimenRecycler.WasJustDropped(machine, chicken)) BeginRecycling(chicken);
	}

	/// <summary>
	/// Does nothing if the reclaim fails. Otherwise it pins the chicken at the intake and locks
	/// pickup while the coroutine runs, and the coroutine calls FinishFeeding when done.
	/// </summary>
	void BeginRecycling(Chicken chicken) {
		if (!chicken.ServerReclaimNow()) return;
		processing = chicken;
		chicken.ServerHoldStill(intake);
		chicken.NetworkPickupLocked = true;
		feeding = StartCoroutine(SpecimenRecycler.Process(recycler, chicken, FinishFeeding));
	}

	/// <summary>
	/// Clears processing before counting; the chicken is destroyed whether or not OnShredded counts
	/// it.
	/// </summary>
	void FinishFeeding(Chicken chicken) {
		feeding = null;
		processing = null;
		OnShredded(chicken);
		NetworkServer.Destroy(chicken.gameObject);
	}

	/// <summary>
	/// Removing the id gates the count, so a chicken is never counted twice, and nothing is counted
	/// once the event has ended. The third processed specimen ends the event.
	/// </summary>
	void OnShredded(Chicken chicken) {
		if (!IsLive || !ids.Remove(chicken.netId)) return;
		specimens.RemoveAll(specimen => specimen.chicken == chicken);
		shredded++;
		if (shredded >= Count) {
			FacilityWire.Inform("All three specimens processed. The egg is softening.", false);
			ServerRequestEnd();
		} else {
			FacilityWire.Inform($"Specimens processed  {shredded} / {Count}", false);
			Publish();
		}
	}

	/// <summary>
	/// Releases the recycler's hold on the processing chicken, which may be null, after stopping
	/// the coroutine.
	/// </summary>
	void CancelFeeding() {
		if (feeding != null) StopCoroutine(feeding);
		SpecimenRecycler.Release(recycler, processing);
		feeding = null;
		processing = null;
	}

	/// <summary>
	/// endsAt is zeroed first so CanFeed and OnShredded reject anything arriving during teardown.
	/// Remaining specimens are taken from their holders and destroyed, and the final broadcast
	/// carries the zero end time so clients clear their effects.
	/// </summary>
	protected override void OnServerEnd() {
		endsAt = 0d;
		CancelFeeding();
		foreach (var specimen in specimens) {
			var chicken = specimen.chicken;
			if (chicken == null) continue;
			chicken.ServerTakeFromHolder();
			chicken.ServerReleaseToWorld();
			NetworkServer.Destroy(chicken.gameObject);
		}
		specimens.Clear();
		ids.Clear();
		recycler = null;
		Publish();
	}

	/// <summary>
	/// A pending save that has not resumed yet is returned unchanged, so saving between load and
	/// resume keeps it; otherwise the remaining seconds are recorded.
	/// </summary>
	internal SpecimenBreachSave Save() {
		var saved = pending;
		if (saved == null) {
			if (!IsLive) return null;
			saved = new SpecimenBreachSave { seconds = (float)(endsAt - GameTime.Now), shredded = shredded };
		}
		return saved;
	}

	/// <summary>
	/// Keeps the save only when more than 0.05 s remain and the count is 0..2; anything else leaves
	/// pending null.
	/// </summary>
	internal void Load(SpecimenBreachSave saved) => pending = saved != null && saved.seconds > .05f && saved.shredded >= 0 && saved.shredded < Count ? saved : null;
	/// <summary>
	/// Attempts a resume at most once per second while a save is pending.
	/// </summary>
	internal void ResumeIfReady(EventDirector director) {
		if (pending == null || GameTime.Now < resumeAt) return;
		resumeAt = GameTime.Now + 1d;
		Hazards.ResumeWhenReady(director, this);
	}

	/// <summary>
	/// Refreshes the local effects first so a host is updated without waiting for its own message.
	/// </summary>
	void Publish() {
		RefreshClient();
		ServerBroadcast(Write);
	}

	/// <summary>
	/// Layout is double end time, Vector3 intake, byte count, then that many uints; OnEventMessage
	/// reads them in the same order. The count fits in a byte because it never exceeds 3.
	/// </summary>
	void Write(NetworkWriter writer) {
		writer.WriteDouble(endsAt);
		writer.WriteVector3(intake);
		writer.WriteByte((byte)ids.Count);
		foreach (var id in ids) writer.WriteUInt(id);
	}

	public override void ServerReplayTo(NetworkConnectionToClient conn) => ServerSendTo(conn, Write);

	/// <summary>
	/// A host already holds server state, so it ignores the message. A count above 3 is rejected.
	/// </summary>
	protected override void OnEventMessage(NetworkReader reader) {
		if (NetworkServer.active) return;
		endsAt = reader.ReadDouble();
		intake = reader.ReadVector3();
		ids.Clear();
		int count = reader.ReadByte();
		if (count > Count) throw new InvalidOperationException("Too many breach specimens.");
		for (int i = 0; i < count; i++) ids.Add(reader.ReadUInt());
		RefreshClient();
	}

	/// <summary>
	/// Running every frame lets effects clear themselves when the timer lapses, even without a
	/// message.
	/// </summary>
	void Update() => RefreshClient();

	/// <summary>
	/// Shows the waypoint once, 0.7 above the intake, and creates the guide once a recycler is
	/// found; the appearance is reapplied on every call.
	/// </summary>
	void RefreshClient() {
		if (!NetworkClient.active || !Run.Active || !IsLive) {
			ClearEffects();
			return;
		}
		if (!marked && HudWaypoints.instance != null) {
			HudWaypoints.Show(Marker, intake + Vector3.up * .7f, 1f, new Color(1f, .74f, .32f));
			marked = true;
		}
		if (guide == null) {
			var machine = SpecimenRecycler.Current(gameObject.scene);
			if (machine != null) guide = SpecimenIntake.Create(this, machine, intake);
		}
		appearance.Apply(gameObject.scene);
	}

	void ClearEffects() {
		if (marked) {
			HudWaypoints.Clear(Marker);
			marked = false;
		}
		if (guide != null) {
			// Deactivating first hides the intake at once, since Destroy only takes effect at the
			// end of the frame.
			guide.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(guide.gameObject);
			guide = null;
		}
		appearance.Restore();
	}

	void OnDestroy() {
		CancelFeeding();
		ClearEffects();
		appearance.Dispose();
	}

	/// <summary>
	/// One slot per specimen. The landing is reused for respawns, and id is the latest net id.
	/// </summary>
	sealed class Specimen {
		internal Chicken chicken;
		internal uint id;
		internal Vector3 landing;
		internal double airborneUntil;
		internal bool stationary;
	}
}

/// <summary>
/// Interactable object parented to the recycler at the intake point, through which a player holding
/// a specimen asks the server to shred it.
/// </summary>
internal sealed class SpecimenIntake : Interactable {
	SpecimenBreachEvent owner;
	ToolRecycler recycler;
	Transform hopper;
	public override string PromptKey => "Shred chicken";

	internal bool IsRecyclerSurface(Collider collider)
		=> recycler != null && collider != null && (collider.transform.IsChildOf(recycler.transform) || (hopper != null && collider.transform.IsChildOf(hopper)));

	internal static SpecimenIntake Create(SpecimenBreachEvent owner, ToolRecycler machine, Vector3 entry) {
		var go = new GameObject("Specimen recycler intake");
		go.transform.SetParent(machine.transform, true);
		go.transform.position = entry;
		var intake = go.AddComponent<SpecimenIntake>();
		intake.owner = owner;
		intake.recycler = machine;
		intake.hopper = SpecimenRecycler.Hopper(machine);
		return intake;
	}

	public override bool CanInteract(PlayerItemHolder holder)
		=> isActiveAndEnabled && recycler != null && recycler.isActiveAndEnabled && holder != null && owner.CanFeed(holder.CurrentItem as Chicken) && SpecimenBreachEvent.CanReachRecycler(holder.Player, transform.position);

	/// <summary>
	/// A ray that already hit the recycler is accepted. Otherwise it casts through everything
	/// including triggers out to interact range plus 0.35, ignoring the player, the held item and
	/// non-recycler triggers, and takes the nearest remaining collider. It focuses if that collider
	/// belongs to the recycler or the aim passes close to the intake, and hit is replaced by that
	/// collider's result, which may be empty.
	/// </summary>
	internal bool FindFocus(PlayerItemHolder holder, Vector3 eye, Vector3 forward, LayerMask layers, ref RaycastHit hit) {
		if (!CanInteract(holder)) return false;
		if (IsRecyclerSurface(hit.collider)) return true;
		float range = holder.InteractRange + .35f;
		float obstruction = range;
		var obstructionHit = default(RaycastHit);
		foreach (var candidate in Physics.RaycastAll(eye, forward, range, layers, QueryTriggerInteraction.Collide)) {
			var collider = candidate.collider;
			if (candidate.distance >= obstruction || collider.transform.IsChildOf(holder.Player.transform) || collider.GetComponentInParent<HeldItem>() == holder.CurrentItem) continue;
			if (collider.isTrigger && !IsRecyclerSurface(collider)) continue;
			obstruction = candidate.distance;
			obstructionHit = candidate;
		}
		if (!IsRecyclerSurface(obstructionHit.collider) && !AimsAtIntake(eye, forward, transform.position, range, obstruction)) return false;
		hit = obstructionHit;
		return true;
	}

	/// <summary>
	/// Projects the intake onto the aim ray. With the intake 2 ahead and 0.5 aside, along is 2 and
	/// the squared miss is 0.25 ≤ 0.9025, so it passes when the obstruction is at least 1.7 away.
	/// </summary>
	internal static bool AimsAtIntake(Vector3 eye, Vector3 forward, Vector3 intake, float range, float obstruction) {
		var toIntake = intake - eye;
		float along = Vector3.Dot(toIntake, forward);
		return along > 0f && along <= range && along <= obstruction + .3f && (toIntake - forward * along).sqrMagnitude <= .95f * .95f;
	}

	/// <summary>
	/// Only sends a request carrying the held chicken's net id; nothing changes locally.
	/// </summary>
	public override void Interact(PlayerItemHolder holder) {
		if (CanInteract(holder)) FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.ShredSpecimen, subject = holder.CurrentItem.netId });
	}
}

[HarmonyPatch(typeof(PlayerItemHolder), "FindInteractTarget")]
static class FocusSpecimenRecycler {
	/// <summary>
	/// Takes over focus only while holding a chicken, and only when nothing is targeted or the
	/// current hit is already on the recycler.
	/// </summary>
	static void Postfix(PlayerItemHolder __instance, Vector3 ___aimOrigin, Quaternion ___aimRotation, LayerMask ___interactLayers, ref RaycastHit hit, ref Component target, ref PlayerItemHolder.InteractTarget __result) {
		if (!Run.Active || !(__instance.CurrentItem is Chicken)) return;
		var intake = Facility.Instance?.Specimens?.Guide;
		if (intake == null || (target != null && !intake.IsRecyclerSurface(hit.collider))) return;
		if (!intake.FindFocus(__instance, ___aimOrigin, ___aimRotation * Vector3.forward, ___interactLayers, ref hit)) return;
		target = intake;
		__result = PlayerItemHolder.InteractTarget.Interactable;
	}
}

[HarmonyPatch(typeof(ToolRecycler), "OnHopper")]
static class RecycleLooseSpecimens {
	static void Postfix(ToolRecycler __instance, Collider other) {
		// Hopper feeding is handled only on the server and never during a load.
		if (Run.Active && NetworkServer.active && !SaveManager.LoadInProgress) Facility.Instance?.Specimens?.FeedHopper(__instance, other);
	}
}

[HarmonyPatch(typeof(IncrementalAnnouncements), "Speaks")]
static class SpecimenIntercom {
	static void Postfix(string id, ref bool __result) {
		// Forces the breach announcement to be allowed while the egg is hardened.
		if (SpecimenBreachEvent.Hardened && id == SpecimenAssets.Announcement) __result = true;
	}
}

[HarmonyPatch(typeof(LabGateway), "ServerOpenAll")]
static class NoSpecimenFinale {
	/// <summary>
	/// Returning false skips ServerOpenAll while the egg is hardened.
	/// </summary>
	static bool Prefix() => !SpecimenBreachEvent.Hardened;
}

[HarmonyPatch(typeof(Chicken), "FindCoopInRange")]
static class ContainBreachSpecimens {
	/// <summary>
	/// Specimens skip the coop search during a run.
	/// </summary>
	static bool Prefix(Chicken __instance) => !Run.Active || !SpecimenBreachEvent.IsSpecimen(__instance);
}

[HarmonyPatch(typeof(Chicken), "Update")]
static class CatchStationarySpecimens {
	static void Postfix(Chicken __instance) {
		if (Run.Active && __instance.isServer) SpecimenBreachEvent.KeepFallbackCatchable(__instance);
	}
}
}
