/*
 * Runs emergency pipe repairs during an endless run. When pipes leak, Tick orders a free rushed
 * repair parcel, and Unbox turns it into a six-layer egg at the delivery mat. TryChip credits each
 * broken layer as eggshell into the player's tank and records it in a per-player emergency ledger;
 * TryPatch spends tank eggshell to close a leak. RepairTank reaches the tank's per-player pack
 * through reflection, so credits, withdrawals and sale choices all work on the same dictionary and
 * totals. While HoldShell is true, the Harmony prefixes keep eggshell from being sold. Save
 * captures the egg and ledger, Load parks them until the next Tick rebuilds them, and Finish
 * withdraws unused emergency eggshell and hides the egg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
	internal static class RepairTank
	{
		/// <summary>
		/// The pack type is taken from the return type of PackOf, so the field handles below bind
		/// to whatever that method returns.
		/// </summary>
		private static readonly MethodInfo getPack = Members.Method<IncrementalTank>("PackOf");
		private static readonly FieldInfo units = getPack.ReturnType.GetField("units");
		private static readonly FieldInfo total = getPack.ReturnType.GetField("total");
		private static readonly FieldInfo cents = getPack.ReturnType.GetField("cents");
		private static readonly FieldInfo dirty = getPack.ReturnType.GetField("dirty");
		/// <summary>
		/// Emergency credit always goes under this one key, built with 0 as the second argument,
		/// while IsShell matches every eggshell key whatever its second part.
		/// </summary>
		private static int ShellKey => TankKey.Of(ResourceType.Eggshell, 0);
		internal static bool IsShell(int key) => TankKey.TypeOf(key) == ResourceType.Eggshell;

		private static object Pack(ulong id)
		{
			// Player id 0 or a missing tank yields null, which every caller treats as holding
			// nothing.
			return id != 0UL && IncrementalTank.Instance != null ? getPack.Invoke(IncrementalTank.Instance, new object[] { id }) : null;
		}

		private static Dictionary<int, float> Units(object pack)
		{
			return (Dictionary<int, float>)units.GetValue(pack);
		}

		/// <summary>
		/// Picks the largest non-eggshell entry; on a tie the earlier entry stays, because an equal
		/// value fails the "not &lt;=" test. It returns false when nothing above 0.001 is found,
		/// for example when only eggshell is held.
		/// </summary>
		internal static bool NextSale(ulong id, out int key, out float amount)
		{
			key = 0; amount = 0;
			var pack = Pack(id);
			if (pack == null) return false;
			foreach (var entry in Units(pack))
				// Repair eggshell is never offered for sale here.
				if (!IsShell(entry.Key) && !(entry.Value <= amount))
				{ key = entry.Key; amount = entry.Value; }
			return amount > 0.001f;
		}
		internal static float Shell(ulong id)
		{
			var pack = Pack(id);
			// Sums all eggshell keys, so emergency and regular eggshell both count toward a patch.
			return pack == null ? 0 : Units(pack).Where(entry => IsShell(entry.Key)).Sum(entry => entry.Value);
		}

		/// <summary>
		/// The total moves by delta but never goes below zero. Only regular eggshell also lowers
		/// cents, by units times the eggshell price, again clamped at zero.
		/// </summary>
		private static void ChangeTotals(object pack, float delta, float regular)
		{
			total.SetValue(pack, Mathf.Max(0, (float)total.GetValue(pack) + delta));
			if (regular > 0)
				cents.SetValue(pack, Mathf.Max(0, (float)cents.GetValue(pack) - regular * IncrementalTank.PriceOf(ResourceType.Eggshell)));
			dirty.SetValue(pack, true);
		}

		// Emergency supply goes into the normal tank and its capacity, so no second inventory exists.
		internal static float AddEmergency(ulong id, float offered)
		{
			var pack = Pack(id);
			return pack == null ? 0 : CreditEmergency(pack, ShellKey, offered, IncrementalTank.ServerCapacity);
		}

		/// <summary>
		/// Credits as much as fits: with capacity 100, held 97 and offered 5, room is 3 and 3 is
		/// returned. Zero or negative room, NaN (it fails the "&gt; 0" test) and infinity all
		/// credit nothing.
		/// </summary>
		private static float CreditEmergency(object pack, int shellKey, float offered, float capacity)
		{
			var held = (float)total.GetValue(pack); var room = Mathf.Min(offered, capacity - held);
			if (!(room > 0) || float.IsInfinity(room)) return 0;
			var store = Units(pack);
			store.TryGetValue(shellKey, out var current);
			store[shellKey] = current + room;
			total.SetValue(pack, Mathf.Min(capacity, held + room)); dirty.SetValue(pack, true);
			return room;
		}

		// The reserved lot is always available for urgent repairs. Regular
		// eggshell may help only when the caller explicitly consumes it.
		internal static float Take(
			ulong id,
			float amount,
			float emergencyOnly,
			bool consumeRegular
		) {
			// The emergency part is min(emergencyOnly, amount, reserve). Without consumeRegular,
			// nothing is taken when no reserve exists. With consumeRegular, all eggshell together
			// must cover the amount within 0.001, or nothing is taken. Example: amount 4,
			// emergencyOnly 3, reserve 3 gives emergency 3 and regular 1. The regular unit may
			// come from any eggshell key, the reserve key included. The total then drops by 4 and
			// cents by one unit's price.
			var pack = Pack(id);
			if (pack == null || amount <= 0) return 0;
			var store = Units(pack);
			store.TryGetValue(ShellKey, out var reserve);
			var emergency = Mathf.Min(
				Mathf.Min(emergencyOnly, amount),
				reserve
			);
			if (!consumeRegular && emergency <= 0) return 0;
			if (consumeRegular &&
				store.Where(x => IsShell(x.Key)).Sum(x => x.Value) + 0.001f < amount)
				return 0;
			var regular = consumeRegular ? amount - emergency : 0;
			if (emergency > 0) Decrement(store, ShellKey, emergency);
			float regularUsed = 0;
			// The keys are copied first because Decrement can remove entries while the loop runs.
			foreach (var key in store.Keys.Where(IsShell).ToArray())
			{
				var used = Mathf.Min(store[key], regular); if (used <= 0) continue;
				Decrement(store, key, used); regularUsed += used; regular -= used;
			}
			ChangeTotals(pack, -(emergency + regularUsed), regularUsed);
			// Only the emergency portion is returned; PipeRepairs subtracts it from its ledger.
			return emergency;
		}

		private static void Decrement(Dictionary<int, float> store, int key, float used)
		{
			var left = store[key] - used;
			// Leftovers of 0.0001 or less are removed rather than kept as near-zero entries.
			if (left > 0.0001f) store[key] = left; else store.Remove(key);
		}
	}

	/// <summary>
	/// All state is static and shared. The server drives Tick, TryChip and TryPatch, and clients
	/// follow through Receive.
	/// </summary>
	internal static class PipeRepairs
	{
		internal const string ParcelKey = "crack.endlesscontainment.repair-shell";
		/// <summary>
		/// Each delivered egg has six layers; RepairShell.SetLayers also divides its growth by 6.
		/// </summary>
		private const int LayerCount = 6;
		private static readonly FieldInfo leaks = Members.Field<BurstPipe>("leaks");
		private static readonly FieldInfo linkedDoor = Members.Field<BurstPipe>("door");
		private static readonly FieldInfo saveId = Members.Field<BurstPipe>("saveId");
		private static readonly FieldInfo owningPipe = Members.Field<PipeLeak>("pipe");
		private static readonly FieldInfo patched = Members.Field<BurstPipe>("_patchedMask");
		private static readonly FieldInfo fullyPatched = Members.Field<BurstPipe>("FullyPatched");
		private static readonly MethodInfo refreshHazard = Members.Method<EventDirector>("ServerRefreshHazard");
		private static readonly MethodInfo eventIndex = Members.Method<EventDirector>("IndexOf");
		/// <summary>
		/// Maps a player id to emergency eggshell chipped from the egg but not yet spent on a
		/// patch.
		/// </summary>
		private static readonly Dictionary<ulong, float> emergency = new Dictionary<ulong, float>();
		/// <summary>
		/// Holds the delivery counter, the layers left and the egg position; layers above zero
		/// means an egg is shown.
		/// </summary>
		private static FacilityWire.Supply supply;
		/// <summary>
		/// A loaded save waits here until the next Tick or Cancel applies it.
		/// </summary>
		private static RepairSupplySave restore;
		private static bool initialOrder, running;
		/// <summary>
		/// remainingInLayer is the uncredited part of a partly broken layer, nextCheck throttles
		/// Tick, and nextHit spaces out egg hits.
		/// </summary>
		private static float remainingInLayer, nextCheck, nextHit;
		private static RepairShell model;

		// Eggshell is held back from sale while repairs are running or
		// emergency supply is still outstanding.
		internal static bool HoldShell =>
			Run.Active && (running || BurstPipe.AnyLeaking || emergency.Count > 0);
		internal static bool HasSavedRepair => restore != null;

		internal static bool Eligible(BurstPipe pipe)
		{
			// Beyond 31 leaks the per-leak bit (1 << index) would no longer fit the int patched
			// mask.
			if (pipe == null || !pipe.isServer || !pipe.isActiveAndEnabled ||
				pipe.LeakCount == 0 || pipe.LeakCount > 31 ||
				string.IsNullOrEmpty((string)saveId.GetValue(pipe))) return false;
			// Reject a pipe in the Workbot area or behind a door that is not open.
			if (!HasRoomAccess(pipe, true)) return false;
			// Every leak of the pipe must exist and be active.
			return ((PipeLeak[])leaks.GetValue(pipe))
				.All(leak => leak != null && leak.isActiveAndEnabled);
		}

		private static bool HasRoomAccess(BurstPipe pipe, bool requireOpen)
		{
			if (RoomScene.IsInWorkbotArea(pipe)) return false;
			var door = (Door)linkedDoor.GetValue(pipe);
			// The object cast compares with a true null, not Unity's destroyed-object check. A
			// pipe without a door passes; with a door, Facility.Opens must accept it, and it must
			// also be open when requireOpen is set.
			return (object)door == null || Facility.Opens(door) && (!requireOpen || door.IsOpen);
		}

		internal static void ClearInaccessibleSavedLeaks()
		{
			var changed = false;
			foreach (var pipe in BurstPipe.All)
				if (pipe != null && pipe.IsLeaking && !HasRoomAccess(pipe, false))
				{
					pipe.ServerResetIntact();
					changed = true;
				}
			// The flood is restored at its current depth only when the cleared leaks were the last
			// ones.
			if (changed && !BurstPipe.AnyLeaking && LabFlood.instance != null)
				LabFlood.instance.ServerRestore(LabFlood.instance.ServerDepth, false);
		}

		internal static void Clear()
		{
			// Clear also drops a pending restore and destroys the local egg without broadcasting.
			emergency.Clear(); if (model != null) UnityEngine.Object.Destroy(model.gameObject);
			model = null; restore = null; supply = default; initialOrder = running = false;
			nextHit = nextCheck = remainingInLayer = 0;
		}

		internal static RepairSupplySave Save()
		{
			// A save loaded but not yet applied is returned unchanged, so saving again right after
			// loading keeps it.
			if (restore != null) return restore;
			if (!running && emergency.Count == 0) return null;
			return new RepairSupplySave
			{
				delivery = supply.delivery, layers = supply.layers,
				remainingInLayer = remainingInLayer,
				position = supply.position, initialOrder = initialOrder,
				remaining = emergency.Select(pair => new RepairShellSave
				{
					player = pair.Key, units = pair.Value
				}).ToList()
			};
		}

		internal static void Load(RepairSupplySave save)
		{
			// After Clear the supply has zero layers, so the broadcast tells clients that showed
			// an egg to remove it.
			var wasVisible = supply.layers > 0;
			Clear(); restore = save;
			if (wasVisible) FacilityWire.Broadcast(supply);
		}

		internal static void Tick(EventDirector director)
		{
			// Runs at most every half second of unscaled time.
			if (Time.unscaledTime < nextCheck || Facility.Instance == null) return;
			nextCheck = Time.unscaledTime + 0.5f;
			var restoring = restore != null;
			if (restoring)
			{
				RestoreSupply();
				// A preserved leak is already on the floor and its event may not
				// resume before this check. Rebuild the clue immediately.
				if (BurstPipe.AnyLeaking) { running = true; Publish(); }
			}
			// With no leaks left, any restored state, running repair or outstanding ledger is
			// closed through Finish.
			if (!BurstPipe.AnyLeaking)
			{
				if (restoring || running || emergency.Count > 0) Finish();
				return;
			}
			ResumeActiveLeaks(director);
			// On the first tick of a burst, initialOrder is reset so the first parcel gets the
			// introductory message.
			if (!running)
			{
				running = true; initialOrder = false;
				FacilityWire.Inform("Pipe leak. Bring eggshell from your tank to the marked pipes.", true);
			}
			// While the egg still has layers, no parcel is ordered; the model is rebuilt if it is
			// missing, for example after a restore.
			if (supply.layers > 0)
			{
				if (model == null) Render(supply);
				return;
			}
			if (ShopDelivery.Instance == null) return;
			// Order a parcel only when none is already on its way.
			if ((ShopDelivery.Collect() ?? Array.Empty<ShopDelivery.SaveData>())
				.Any(o => o.key == ParcelKey ||
					(o.more != null && o.more.Contains(ParcelKey)))) initialOrder = true;
			else
			{
				// A pending parcel means nothing is ordered. Otherwise a free rushed parcel is
				// ordered, and the "another" message is used once an earlier parcel was already
				// used up while leaks remain.
				ShopDelivery.ServerOrder(new ShopDelivery.Order
				{
					kind = ShopDelivery.Kind.Mint, key = ParcelKey, rush = true, paidCents = 0
				});
				FacilityWire.Inform(initialOrder
					? "Another repair-shell parcel is on its way to the delivery mat."
					: "Repair-shell parcel incoming. Open it on the delivery mat and break the small egg for eggshell.", true);
				initialOrder = true;
			}
		}

		private static void RestoreSupply()
		{
			// Layers are clamped to 0..6; a partial layer is kept only with layers left and a
			// finite positive value. Ledger entries with player 0, non-positive, NaN or infinite
			// units are skipped. Clearing restore makes this run once.
			supply = new FacilityWire.Supply
			{
				delivery = restore.delivery,
				layers = Mathf.Clamp(restore.layers, 0, LayerCount),
				position = restore.position
			};
			remainingInLayer = supply.layers > 0 && restore.remainingInLayer > 0 &&
				!float.IsInfinity(restore.remainingInLayer) ? restore.remainingInLayer : 0;
			initialOrder = restore.initialOrder;
			foreach (var shell in restore.remaining ?? new List<RepairShellSave>())
				if (shell != null && shell.player != 0 && shell.units > 0 && !float.IsInfinity(shell.units))
					emergency[shell.player] = shell.units;
			restore = null;
		}

		internal static void Cancel()
		{
			// A pending save is applied first so that Finish can withdraw its saved emergency
			// eggshell.
			if (restore != null) RestoreSupply();
			foreach (var pipe in BurstPipe.All)
				if (pipe != null && pipe.IsLeaking) pipe.ServerResetIntact();
			LabFlood.instance?.ServerRestore(0, false); Finish();
		}

		// Mark the pipe-burst event active again while leaks remain.
		private static void ResumeActiveLeaks(EventDirector director)
		{
			var burst = director.Events.OfType<PipeBurstEvent>().FirstOrDefault();
			if (burst == null) return;
			// The event's index selects its bit in the active mask; index 2 means bit value 4. An
			// already set bit leaves everything as it is.
			var index = (int)eventIndex.Invoke(director, new object[] { burst });
			if (index < 0 || ((int)director.Network_activeMask & (1 << index)) != 0) return;
			director.Network_activeMask |= 1u << index;
			burst.ServerResume(); refreshHazard.Invoke(director, null);
		}

		internal static void Finish()
		{
			// Unused emergency eggshell is withdrawn from the players' tanks.
			foreach (var shell in emergency)
				RepairTank.Take(shell.Key, shell.Value, shell.Value, false);
			emergency.Clear();
			running = initialOrder = false; remainingInLayer = 0;
			// Clients are told only when an egg was actually showing.
			if (supply.layers > 0) { supply.layers = 0; Publish(); }
			HazardParcels.Cancel(ParcelKey);
		}

		internal static bool Unbox(Vector3 at)
		{
			// Returns false off the server. It returns true without spawning when no leak exists
			// or an egg is already out.
			if (!NetworkServer.active) return false;
			if (!BurstPipe.AnyLeaking || supply.layers != 0) return true;
			remainingInLayer = 0;
			// The new delivery number makes hit requests aimed at an older egg stop matching.
			supply.delivery++; supply.layers = LayerCount;
			var mat = ShopDelivery.Instance != null ? ShopDelivery.Instance.MatPoint : null;
			// An unbox point more than 3 units away horizontally (squared distance 9) or 1 unit
			// vertically from the mat moves the egg onto the mat.
			if (mat != null && (Facility.Flat(at - mat.position).sqrMagnitude > 9 ||
				Mathf.Abs(at.y - mat.position.y) > 1)) at = mat.position;
			supply.position = at + Vector3.up * 0.32f;
			Publish(); return true;
		}

		// One swing credits the rest of the current layer, or else the cost of
		// the most expensive open leak, as far as the tank has room.
		internal static void TryChip(Mirror.NetworkConnectionToClient peer,
			PlayerController controller, int delivery)
		{
			if (!BurstPipe.AnyLeaking || supply.layers <= 0 || supply.delivery != delivery || Time.unscaledTime < nextHit ||
				Facility.Instance == null || !Facility.Instance.Near(controller.player, supply.position, 2.4f)) return;
			// The egg must be in clear line of sight.
			if (!Facility.ClearLine(controller.player.GetCharacter().transform.position +
					Vector3.up * 1.15f, supply.position, null)) return;
			// A partly broken layer offers its rest; otherwise the highest repair cost among
			// leaking pipes, at least 1, is offered. With costs 2 and 5 and room for 3, the player
			// gets 3, remainingInLayer becomes 2 and the layer stays; the next hit offers 2.
			var offered = remainingInLayer > 0 ? remainingInLayer : BurstPipe.All
				.Where(p => p != null && p.IsLeaking).Max(p => Math.Max(1, p.RepairCost));
			var revealed = RepairTank.AddEmergency(controller.steamId, offered);
			if (revealed <= 0)
			{
				FacilityWire.To(peer, "Your tank has no room for repair eggshell. Patch a leak or sell other materials to make room."); return;
			}
			// The hit cooldown starts only after a successful credit.
			nextHit = Time.unscaledTime + 0.26f;
			emergency.TryGetValue(controller.steamId, out var got);
			emergency[controller.steamId] = got + revealed;
			remainingInLayer = offered - revealed;
			// A layer is removed only once it is fully credited.
			if (remainingInLayer <= 0) { supply.layers--; Publish(); }
			var suffix = remainingInLayer > 0 ? " The rest of this layer is still on the egg." : "";
			FacilityWire.To(peer, $"Added {revealed:0.###} repair eggshell to your tank.{suffix}");
		}

		internal static bool Locate(PipeLeak leak, out BurstPipe pipe, out int index)
		{
			pipe = (BurstPipe)owningPipe.GetValue(leak);
			var leaks = pipe == null ? null : (PipeLeak[])PipeRepairs.leaks.GetValue(pipe);
			index = leaks == null ? -1 : Array.IndexOf(leaks, leak);
			// True only for an open leak found in its own pipe's leak array.
			return pipe != null && index >= 0 && pipe.IsLeakOpen(leak);
		}

		internal static void TryPatch(Mirror.NetworkConnectionToClient peer,
			PlayerController controller, ulong subject, int index)
		{
			// The subject is a network id, so values beyond the uint range are rejected before the
			// lookup.
			if (subject > uint.MaxValue ||
				!NetworkServer.spawned.TryGetValue((uint)subject, out var identity) ||
				!identity.TryGetComponent(out BurstPipe pipe) ||
				index < 0 || index >= pipe.LeakCount ||
				Facility.Instance == null) return;
			var leak = ((PipeLeak[])PipeRepairs.leaks.GetValue(pipe))[index];
			if (leak == null || !leak.isActiveAndEnabled || !pipe.IsLeakOpen(leak) ||
				!Facility.Instance.Near(controller.player, leak.transform.position, 3f)) return;
			var body = controller.player.GetCharacter().transform.position +
				Vector3.up * 1.15f;
			var direction = leak.transform.position - body;
			// The target point stops 0.18 short of the leak, and the pipe's transform is passed
			// along, so the pipe itself does not block the line.
			if (!Facility.ClearLine(body,
				leak.transform.position - direction.normalized * 0.18f, pipe.transform)) return;
			// Any eggshell in the tank counts, but it must reach the cost, with a minimum of 1.
			var required = Math.Max(1, pipe.RepairCost);
			if (controller.steamId == 0 || RepairTank.Shell(controller.steamId) + 0.001f < required)
			{ FacilityWire.To(peer, $"This leak needs {required} eggshell in your tank."); return; }
			emergency.TryGetValue(controller.steamId, out var reserved);
			// Reserved emergency eggshell is spent first and the rest comes from regular eggshell.
			// The ledger keeps only a remainder above 0.01.
			var used = RepairTank.Take(controller.steamId, required, reserved, true);
			if (reserved - used > 0.01f) emergency[controller.steamId] = reserved - used;
			else emergency.Remove(controller.steamId);
			// The leak's bit is set through the networked mask property so clients see the patch.
			pipe.Network_patchedMask = (int)PipeRepairs.patched.GetValue(pipe) | (1 << index);
			if (pipe.AllPatched)
			{
				// FullyPatched is read as a static field holding an Action<BurstPipe>, and it runs
				// once every leak of the pipe is patched.
				var callback = fullyPatched.GetValue(null) as Action<BurstPipe>;
				if (callback != null) callback(pipe);
			}
			// The last patch ends the repair through Finish, which withdraws unused emergency
			// eggshell.
			if (!BurstPipe.AnyLeaking) { Finish();
			FacilityWire.Inform("All pipes repaired. Eggshell sales are available again.", true); }
		}

		internal static void SendState(Mirror.NetworkConnectionToClient peer)
		{
			// A joining peer gets the current supply so its egg matches the server's.
			peer.Send(supply);
			if (BurstPipe.AnyLeaking)
				FacilityWire.To(peer, "Pipe repairs are active. Look for repair-shell supplies at the delivery mat.");
		}
		private static void Publish() { Render(supply); FacilityWire.Broadcast(supply); }
		internal static void Receive(FacilityWire.Supply update)
		{
			// The server already renders through Publish, so it ignores incoming updates.
			if (NetworkServer.active) return;
			supply = update; Render(update);
		}
		private static void Render(FacilityWire.Supply update)
		{
			// Zero layers destroys the egg; otherwise it is created once under the facility and
			// resized on every update.
			if (update.layers <= 0)
			{
				if (model != null) { model.gameObject.SetActive(false); UnityEngine.Object.Destroy(model.gameObject); model = null; }
				return;
			}
			if (model == null)
			{
				if (Facility.Instance == null) return;
				model = RepairShell.Create(Facility.Instance.transform, update.position);
			}
			model.SetLayers(update.delivery, update.layers, update.position);
		}
	}

	// A breakable egg that holds the repair eggshell supply.
	internal sealed class RepairShell : Interactable
	{
		private Mesh mesh;
		private Transform layer;
		private int delivery;
		/// <summary>
		/// The root sphere collider is the hit target, and SetLayers resizes it.
		/// </summary>
		private SphereCollider target;

		internal static RepairShell Create(Transform parent, Vector3 at)
		{
			var root = new GameObject("Repair Shell Egg"); root.transform.SetParent(parent, false); root.transform.position = at;
			var target = root.AddComponent<SphereCollider>(); var shell = root.AddComponent<RepairShell>(); shell.target = target;
			var shape = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			// The visual sphere loses its own collider so only the root collider is hit.
			UnityEngine.Object.DestroyImmediate(shape.GetComponent<Collider>());
			shape.transform.SetParent(root.transform, false); shell.layer = shape.transform;
			var filter = shape.GetComponent<MeshFilter>(); shell.mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
			var vertices = shell.mesh.vertices;
			// Taper the sphere from a full bottom to a narrower top and stretch
			// it vertically, then rescale so its width is one unit again.
			for (var i = 0; i < vertices.Length; i++)
			{
				var v = vertices[i];
				// For y from -0.5 to 0.5, h runs from 1 down to 0.7; after dividing by 0.85, the
				// bottom is about 1.18 wide and the top about 0.82.
				var h = 1f - 0.30f * (v.y + 0.5f);        // > 0 for all v.y in [-0.5, 0.5]
				vertices[i] = new Vector3(v.x * h / 0.85f, v.y * 1.24f, v.z * h / 0.85f);
			}
			shell.mesh.vertices = vertices;
			shell.mesh.RecalculateNormals(); shell.mesh.RecalculateBounds();
			var boundWidth = shell.mesh.bounds.size.x;
			if (boundWidth > 0)
			{
				// This reuses the same vertex array and divides x and z by the bounds width,
				// making the egg exactly one unit wide.
				var rescale = vertices;
				for (var i = 0; i < rescale.Length; i++)
					rescale[i] = new Vector3(rescale[i].x / boundWidth, rescale[i].y, rescale[i].z / boundWidth);
				shell.mesh.vertices = rescale;
				shell.mesh.RecalculateNormals(); shell.mesh.RecalculateBounds();
			}
			filter.sharedMesh = shell.mesh;
			var renderer = shape.GetComponent<Renderer>();
			shell.surface = HazardSurface.Create(
				"Repair eggshell", EggshellColor, false, false);
			renderer.sharedMaterial = shell.surface;
			renderer.renderingLayerMask = 2; return shell;
		}
		internal static readonly Color32 EggshellColor = new Color32(240, 234, 214, 255);
		private Material surface;
		internal void SetLayers(int order, int layers, Vector3 position)
		{
			delivery = order;
			// Six layers give 0.5 × (0.47 + 0.53) = 0.5, and one layer gives about 0.279. The egg
			// sinks by (0.5 − scale) × 0.6 so a smaller egg still sits low, and the collider
			// radius follows at 0.6 × scale.
			var scale = 0.5f * (0.47f + layers * (0.53f / 6));
			layer.localScale = Vector3.one * scale;
			transform.position = position - Vector3.up * ((0.5f - scale) * 0.6f);
			target.radius = scale * 0.6f;
		}
		public override string PromptKey => "Break a repair-shell layer";
		internal void RequestHit()
		{ FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.ChipShell, revision = delivery }); }
		public override void Interact(PlayerItemHolder holder) { RequestHit(); }
		/// <summary>
		/// Frees the cloned mesh and the material that each egg creates for itself.
		/// </summary>
		private void OnDestroy()
		{
			if (mesh != null) UnityEngine.Object.Destroy(mesh);
			if (surface != null) UnityEngine.Object.Destroy(surface);
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(PipeBurstEvent), "ServerCanRun")]
	internal static class PipeCanRun
	{
		/// <summary>
		/// Outside a run the original method decides. During a run this prefix sets the result and
		/// skips it.
		/// </summary>
		private static bool Prefix(ref bool __result)
		{
			if (!Run.Active) return true;
			// During a run a burst needs the flood and the delivery mat, an
			// eligible pipe, and no leak already open.
			__result = !BurstPipe.AnyLeaking && LabFlood.instance != null &&
				ShopDelivery.Instance != null && BurstPipe.All.Any(p => p != null && p.CanBurst);
			return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(IncrementalTank), "ServerNextToSell")]
	internal static class SkipRepairShell
	{
		private static bool Prefix(ulong steamId, ref int key, ref float units, ref bool __result)
		{
			if (!PipeRepairs.HoldShell) return true;
			// While eggshell is held, the next sale comes from NextSale, which never picks
			// eggshell.
			__result = RepairTank.NextSale(steamId, out key, out units); return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(CashInMachine), "NextToSell")]
	internal static class ForgetShellSale
	{
		private static void Prefix(ulong id, Dictionary<ulong, int> ____selling)
		{
			if (!PipeRepairs.HoldShell) return;
			// A pending eggshell sale choice for the player is dropped; Harmony injects the
			// private _selling field through the four-underscore parameter name.
			if (____selling.TryGetValue(id, out var material) && RepairTank.IsShell(material))
				____selling.Remove(id);
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(IncrementalTank), "ServerHasToSell")]
	internal static class ShellOnlyTank
	{
		private static bool Prefix(ulong steamId, ref bool __result)
		{
			if (!PipeRepairs.HoldShell) return true; int key; float units;
			// The tank counts as having something to sell only through a deposit or non-eggshell
			// material.
			__result = IncrementalTank.ServerHasDeposit(steamId) ||
				RepairTank.NextSale(steamId, out key, out units); return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(IncrementalTank), "ServerSell")]
	internal static class ProtectRepairShell
	{
		/// <summary>
		/// Returning false skips the original sale for eggshell keys while the hold is on.
		/// </summary>
		private static bool Prefix(int key) { return !PipeRepairs.HoldShell || !RepairTank.IsShell(key); }
	}
	// During a run only eligible pipes may burst.
	[HarmonyLib.HarmonyPatch(typeof(BurstPipe), "get_CanBurst")]
	internal static class ReachablePipe
	{
		private static void Postfix(BurstPipe __instance, ref bool __result)
		{
			// The original result is kept only if the pipe is also eligible.
			if (Run.Active) __result &= PipeRepairs.Eligible(__instance);
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(BurstPipe), "ApplySaveData")]
	internal static class ExcludeClosedRoomLeaks
	{
		// Apply after upstream restores its saved mask, then clear leaks in
		// rooms that cannot be reached.
		private static void Postfix()
		{
			if (Run.Active && NetworkServer.active) PipeRepairs.ClearInaccessibleSavedLeaks();
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(PipeBurstEvent), "ShellStripped")]
	internal static class KeepPipeObjective
	{
		/// <summary>
		/// During a run the original method never runs.
		/// </summary>
		private static bool Prefix() { return !Run.Active; }
	}
	[HarmonyLib.HarmonyPatch(typeof(PipeLeak), "CanInteract")]
	internal static class TankRepairPrompt
	{
		private static bool Prefix(PipeLeak __instance, PlayerItemHolder holder, ref bool __result)
		{
			if (!Run.Active) return true;
			// A leak shows its prompt only when a holder exists and Locate finds it open.
			__result = holder != null && PipeRepairs.Locate(__instance, out _, out _);
			return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(PipeLeak), "Interact")]
	internal static class TankRepair
	{
		private static bool Prefix(PipeLeak __instance)
		{
			if (!Run.Active) return true;
			// The client only sends a patch request with the pipe's netId and leak index; the
			// server checks and applies it in TryPatch.
			if (PipeRepairs.Locate(__instance, out var pipe, out var index))
				FacilityWire.Send(new FacilityWire.Request
				{ kind = FacilityWire.Action.PatchPipe, subject = pipe.netId, index = index });
			return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(IncrementalTools), "ServerSpawnDelivered")]
	internal static class UnboxRepairEgg
	{
		private static bool Prefix(string key, Vector3 at, ref bool __result)
		{
			// Other parcels and runs outside the mode use the original spawn.
			if (!Run.Active || key != PipeRepairs.ParcelKey) return true;
			__result = PipeRepairs.Unbox(at); return false;
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(ToolStrike), "PickWork")]
	internal static class StrikeSupplyEgg
	{
		private static bool Prefix(RaycastHit hit, ref SwingOutcome __result)
		{
			if (!Run.Active || hit.collider == null ||
				!hit.collider.TryGetComponent(out RepairShell shell)) return true;
			// Striking the egg counts as work and sends a hit request instead of the normal pick
			// work.
			shell.RequestHit(); __result = SwingOutcome.Work; return false;
		}
	}
	[HarmonyLib.HarmonyPatch(typeof(ToolStrike), "PredictPickWork")]
	internal static class AimAtSupplyEgg
	{
		private static bool Prefix(RaycastHit hit, ref SwingOutcome __result)
		{
			if (!Run.Active || hit.collider == null ||
				!hit.collider.TryGetComponent<RepairShell>(out _)) return true;
			// Prediction reports work without sending anything, so only PickWork sends a hit
			// request.
			__result = SwingOutcome.Work; return false;
		}
	}
}
