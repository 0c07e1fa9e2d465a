/*
 * Runs a timed cooperative world event: the server picks a duration, restocks lantern parcels
 * every second, and forces every lantern on with its beam range scaled up, recording each
 * lantern's prior state in a dictionary. Harmony patches route lantern updates, switching and
 * flicker through the event, and gate every egg carve or deposit release through Scale, which
 * weighs the point's light exposure against a shadow that fades in over the first seconds. Clients
 * learn start and end through event messages, then render the shadow, room lighting and
 * stowed-lantern glows each frame. On end the server captures each lantern's restored state before
 * Restore clears the records, and broadcasts it with zeroed times so clients restore too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace EndlessContainment
{
    // A timed event. Lantern parcels are restocked at the delivery platform,
    // every lantern is forced on with a wider beam, and egg tissue can only be
    // mined where lantern light reaches it.
    [DefaultExecutionOrder(110)]
    internal sealed class LanternRefugeEvent : WorldEvent
    {
        /// <summary>
        /// Null means no refuge is running, so every patch falls back to the game's own behaviour;
        /// the refuge counts as running only during an active run and before its end time, so a
        /// client that has not yet received the end message still sees it until end passes.
        /// </summary>
        internal static LanternRefugeEvent Active
        {
            get
            {
                var refuge = Facility.Instance?.LanternRefuge;
                return Run.Active && refuge != null && refuge.end > GameTime.Now ? refuge : null;
            }
        }

        private static readonly FieldInfo lampField = Members.Field<Flashlight>("lamp");
        private static readonly FieldInfo predictedOn = Members.Field<Flashlight>("predictedOn");
        /// <summary>
        /// Seconds over which the shadow ramps from nothing to full after start; see Fade.
        /// </summary>
        internal const float FadeSeconds = 5f;
        /// <summary>
        /// Each forced lamp's Light ranges are multiplied by this once, and Restore only undoes a
        /// range still equal to original times this factor.
        /// </summary>
        internal const float RangeMultiplier = 1.44f;
        /// <summary>
        /// Reach of one light source: its exposure reaches zero at this distance, and once fully
        /// faded a carve's radius is limited to this minus the distance to the nearest source.
        /// </summary>
        internal const float Radius = 6.4800005f;
        /// <summary>
        /// Weight of a stowed lantern in Exposure, and the intensity factor of its glow.
        /// </summary>
        internal const float PocketStrength = 0.5f;
        private const string Directions =
            "Lantern Refuge. Check the delivery platform for lantern parcels. Light the egg to mine its tissue.";
        /// <summary>
        /// All four times are GameTime.Now seconds; start and end are both set to zero once the
        /// event finishes, which clients read as the final message.
        /// </summary>
        private double start;
        private double end;
        private double remindAt;
        private double restockAt;
        private RefugeEggShadow shadow;
        private RefugeRoomLight lighting;
        /// <summary>
        /// Pre-event snapshot of a lantern: on is its synced on state, authority whether it was
        /// recorded on the server, dropSeconds the time left before its drop-off (0 if none), and
        /// lights and ranges parallel arrays of its Light components and their original ranges.
        /// </summary>
        private struct LampState
        {
            internal bool on;
            internal bool authority;
            internal double dropSeconds;
            internal Light[] lights;
            internal float[] ranges;
        }
        /// <summary>
        /// An entry here means the lamp's ranges are already scaled, which is what keeps ForceLamp
        /// from multiplying them twice.
        /// </summary>
        private readonly Dictionary<Flashlight, LampState> lamps = new Dictionary<Flashlight, LampState>();
        private readonly HashSet<ToggleableLight> forcedLights = new HashSet<ToggleableLight>();
        internal struct LightSource
        {
            internal uint player;
            internal Vector3 position;
            internal float strength;
        }
        private readonly List<LightSource> sources = new List<LightSource>();
        /// <summary>
        /// Glows are keyed by player netId and reused across frames, so each player has at most one
        /// glow.
        /// </summary>
        private readonly Dictionary<uint, Light> pocketLights = new Dictionary<uint, Light>();
        private readonly HashSet<uint> visiblePockets = new HashSet<uint>();
        private EggTerrain terrain;
        /// <summary>
        /// These defaults are replaced by the first Light of each newly forced lantern and then
        /// used for the stowed-lantern glows; a layer mask of -1 sets every rendering layer bit.
        /// </summary>
        private float originalLampIntensity = 1.8f;
        private Color originalLampColor = new Color(1f, 0.88f, 0.63f);
        private int originalLampLayers = -1;

        public override float LeadInSeconds => 0.25f;
        public override bool ServerCanRun() =>
            EmergencyLanterns.Available && ShopDelivery.Instance != null &&
            ShopDelivery.Instance.isActiveAndEnabled && ShopDelivery.Instance.MatPoint != null &&
            EggProgress.Instance != null && !EggProgress.Instance.Finished && !Hazards.PowerOut;

        protected override void OnServerBegin()
        {
            start = GameTime.Now;
            // Random.Range with float bounds, so the event lasts between 150 and 210 seconds.
            end = start + UnityEngine.Random.Range(150f, 210f);
            remindAt = start + 30d;
            // A restock is done right below, so the next restock check comes one second later.
            restockAt = start + 1d;
            EmergencyLanterns.RestockRefuge(GameManager.PlayerCount);
            foreach (var item in ItemRestSync.ServerItems)
                if (item is Flashlight light && light != null) ForceLamp(light);
            // Clients need start and end both for Active and for the Fade ramp.
            ServerBroadcast(Write);
            FacilityWire.Inform(Directions, true);
        }

        public override void ServerTick()
        {
            // Ticks during a save load are skipped entirely, including the end check.
            if (SaveManager.LoadInProgress) return;
            double now = GameTime.Now;
            if (now >= end)
            {
                ServerRequestEnd();
                return;
            }
            if (now >= restockAt)
            {
                restockAt = now + 1d;
                // The notice is sent only when parcels were actually restocked, not on every
                // one-second check.
                if (EmergencyLanterns.RestockRefuge(GameManager.PlayerCount) > 0)
                    FacilityWire.Inform("Replacement lanterns are headed to the delivery platform.", true);
            }
            if (now >= remindAt)
            {
                remindAt = double.PositiveInfinity;
                FacilityWire.Inform(Directions, true);
            }
        }

        private static bool OnFloor(Flashlight light) => light.Holder == null && !light.IsPocketed;
        /// <summary>
        /// Rebuilds the source list from scratch on every call. On the server only crew connections
        /// count; on a pure client every player is included. A held lantern lights at its lamp with
        /// full strength and no player id. Otherwise the first intact lantern in slots 0 to 8 gives
        /// one half-strength source at the body, tagged with the player's netId for the glow.
        /// Lanterns met for the first time are forced here.
        /// </summary>
        private void RefreshSources()
        {
            sources.Clear();
            bool authority = NetworkServer.active;
            foreach (var player in Player.All)
            {
                if (player == null || player.netId == 0 || authority && !FacilityWire.IsCrew(player.connectionToClient) ||
                    player.IsAsleep || player.IsDetached || player.ItemHolder == null) continue;
                if (player.HeldItem is Flashlight light && light != null && !light.IsBroken)
                {
                    if (!lamps.ContainsKey(light)) ForceLamp(light);
                    sources.Add(new LightSource { position = LampPosition(light, player), strength = 1f });
                    continue;
                }
                // A stowed lantern still lights its carrier, at half strength.
                for (int slot = 0; slot < 9; slot++)
                    if (player.ItemHolder.SlotItem(slot) is Flashlight held && held != null && !held.IsBroken)
                    {
                        if (!lamps.ContainsKey(held)) ForceLamp(held);
                        sources.Add(new LightSource { player = player.netId,
                            position = player.WorldPosition + Vector3.up * .9f, strength = PocketStrength });
                        break;
                    }
            }
            // Lanterns lying on the floor are sources too.
            foreach (var pair in lamps)
            {
                // Only lanterns already recorded in lamps are found on the floor, so an unforced
                // lantern on the ground is not a source.
                var light = pair.Key;
                if (light != null && light.isActiveAndEnabled && !light.IsBroken && OnFloor(light))
                    sources.Add(new LightSource { position = LampPosition(light, null), strength = 1f });
            }
        }

        /// <summary>
        /// A lamp more than 2 units from its holder (squared distance above 4) is treated as
        /// misplaced; for example a lamp 3 units away gives 9, so the source moves to one unit
        /// above the holder's body.
        /// </summary>
        private static Vector3 LampPosition(Flashlight flashlight, Player holder)
        {
            var lamp = (ToggleableLight)lampField.GetValue(flashlight);
            var position = lamp != null ? lamp.transform.position : flashlight.transform.position;
            // Fall back to the holder's body if the lamp is far away from them.
            if (holder != null && (position - holder.WorldPosition).sqrMagnitude > 4f)
                position = holder.WorldPosition + Vector3.up;
            return position;
        }

        /// <summary>
        /// Safe to call every frame: the snapshot and range scaling happen only on first sight. On
        /// the server the synced on flag is set and the drop-off timer cleared so the lantern
        /// cannot switch off or expire. Then the local lamp is made steady on.
        /// </summary>
        internal void ForceLamp(Flashlight flashlight)
        {
            if (flashlight.IsBroken) return;
            var lamp = (ToggleableLight)lampField.GetValue(flashlight);
            if (lamp == null) return;
            if (!lamps.ContainsKey(flashlight))
            {
                var lights = lamp.GetComponentsInChildren<Light>(true);
                var ranges = new float[lights.Length];
                for (int i = 0; i < lights.Length; i++) { ranges[i] = lights[i].range; lights[i].range *= RangeMultiplier; }
                // Remember the lantern's state so it can be restored when the event ends.
                lamps.Add(flashlight, new LampState {
                    on = flashlight.NetworkisOn, authority = flashlight.isServer,
                    lights = lights, ranges = ranges,
                    dropSeconds = flashlight.NetworkdropOffAtTime > 0d
                        ? Math.Max(.05d, flashlight.NetworkdropOffAtTime - GameTime.Now) : 0d });
                forcedLights.Add(lamp);
                var spot = lights.FirstOrDefault();
                if (spot != null)
                {
                    // Overwritten by every newly recorded lantern, so the glow copies the last one
                    // forced.
                    originalLampIntensity = spot.intensity;
                    originalLampColor = spot.color;
                    originalLampLayers = spot.renderingLayerMask;
                }
            }
            if (flashlight.isServer)
            {
                if (!flashlight.NetworkisOn) flashlight.NetworkisOn = true;
                if (flashlight.NetworkdropOffAtTime != 0) flashlight.NetworkdropOffAtTime = 0;
            }
            lamp.SetDying(0, 0);
            lamp.SetSputtering(false);
            // A pocketed lantern's own lamp stays dark.
            lamp.SetOn(!flashlight.IsPocketed);
        }
        /// <summary>
        /// Save data records the pre-event on state instead of the forced one, and only for
        /// lanterns recorded on the server; a pocketed lantern is saved as off.
        /// </summary>
        internal void SaveLamp(Flashlight flashlight, Dictionary<string, string> save)
        {
            if (save == null || !lamps.TryGetValue(flashlight, out var saved) || !saved.authority) return;
            save["flashlightOn"] = saved.on && !flashlight.IsPocketed ? "1" : "0";
        }
        internal bool Controls(ToggleableLight lamp) => forcedLights.Contains(lamp);

        // Scales a carve by how well its point is lit; false refuses it.
        internal bool Scale(Vector3 point, ref float weight, ref float radius,
            bool boundedShape = false)
        {
            // A zero or negative weight passes untouched and is never refused.
            if (weight <= 0f) return true;
            RefreshSources();
            float fade = Fade;
            // Strength is one minus the shadow. For example at full fade with exposure 0.3 the
            // shadow is 0.7, so weight is multiplied by 0.3; at half fade with no light the
            // strength is still 0.5.
            float strength = 1f - ShadowOpacity(fade, Exposure(point, sources));
            if (strength <= .002f) return false;
            // Once fully faded, the radius is limited to the reach of the best
            // light; a bounded shape must fit inside it whole.
            if (fade >= 1f)
            {
                // Reach left for the best source; a point 4 units from a source gets 2.48 world
                // units. No source in reach means zero exposure, and the carve is already refused
                // above once fully faded.
                float maxRadius = 0f;
                foreach (var source in sources) maxRadius = Mathf.Max(maxRadius,
                    Radius - Vector3.Distance(source.position, point));
                if (terrain == null) terrain = Members.InScene<EggTerrain>(gameObject.scene).FirstOrDefault();
                float terrainScale = terrain != null ? Mathf.Abs(terrain.transform.lossyScale.x) : 1f;
                // Turns the world reach into terrain-local units using the x scale; a terrain
                // scaled by 2 halves the 2.48 to 1.24. The 0.001 floor avoids dividing by zero.
                float cropRadius = maxRadius / Mathf.Max(.001f, terrainScale);
                if (boundedShape && radius > cropRadius) return false;
                radius = Mathf.Min(radius, cropRadius);
            }
            weight *= strength;
            return true;
        }
        /// <summary>
        /// 0 at start, rising linearly to 1 after FadeSeconds; with start reset to zero this clamps
        /// to 1.
        /// </summary>
        private float Fade => Mathf.Clamp01((float)((GameTime.Now - start) / FadeSeconds));
        /// <summary>
        /// Sums strength times the squared falloff of each source and stops early once it reaches
        /// 1. A full-strength source at half of Radius gives reveal 0.75 and adds 0.5625; a stowed
        /// lantern at that distance adds half of that.
        /// </summary>
        internal static float Exposure(Vector3 point, IReadOnlyList<LightSource> lights)
        {
            float exposure = 0f;
            for (int i = 0; i < lights.Count && exposure < 1f; i++)
            {
                var light = lights[i];
                float d = (point - light.position).sqrMagnitude;
                float reveal = Mathf.Clamp01(1f - d / (Radius * Radius));
                exposure += light.strength * reveal * reveal;
            }
            return Mathf.Clamp01(exposure);
        }
        internal static float ShadowOpacity(float onset, float exposure)
            => Mathf.Clamp01(onset - exposure);
        /// <summary>
        /// Same strength as Scale without the radius limit or the refusal; used only for aim
        /// feedback.
        /// </summary>
        internal float MiningStrength(Vector3 point) { RefreshSources(); return 1f - ShadowOpacity(Fade, Exposure(point, sources)); }

        /// <summary>
        /// Late joiners get start and end only while the event is still running.
        /// </summary>
        public override void ServerReplayTo(NetworkConnectionToClient conn)
        {
            if (end > GameTime.Now) ServerSendTo(conn, Write);
        }
        private void Write(NetworkWriter writer) { writer.WriteDouble(start); writer.WriteDouble(end); }
        protected override void OnEventMessage(NetworkReader reader)
        {
            // The host applies its own state directly and ignores its broadcasts.
            if (NetworkServer.active || !Run.Active) return;
            start = reader.ReadDouble(); end = reader.ReadDouble();
            if (end <= GameTime.Now)
            {
                Restore();
                // Only OnServerEnd sends zero times, so only the final message carries the lantern
                // list; lanterns not spawned on this client are skipped.
                if (end == 0)
                {
                    // The ending message carries each lantern's restored state.
                    int count = reader.ReadUShort();
                    for (int i = 0; i < count; i++)
                    {
                        uint id = reader.ReadUInt(); bool restoredOn = reader.ReadBool();
                        if (!NetworkClient.spawned.TryGetValue(id, out var identity)) continue;
                        if (identity.TryGetComponent(out Flashlight light)) ShowLamp(light, restoredOn);
                    }
                }
            }
        }
        /// <summary>
        /// Runs on every peer, including the host.
        /// </summary>
        private void LateUpdate()
        {
            if (!Run.Active || end <= GameTime.Now)
            {
                // Clean up once the event is over, unless the host still handles it.
                if ((shadow != null || lighting != null || lamps.Count > 0) && (!Run.Active || !NetworkServer.active)) Restore();
                return;
            }
            if (!NetworkClient.active) return;
            // Shadow and room lighting are created lazily on the first rendering frame and
            // disposed in Restore.
            if (shadow == null) shadow = new RefugeEggShadow();
            if (lighting == null) lighting = new RefugeRoomLight(gameObject.scene);
            RefreshSources();
            lighting.Render();
            shadow.Render(gameObject.scene, sources, Fade);
            UpdatePocketLights();
        }
        /// <summary>
        /// Places one point glow at each stowed-lantern source; held and floor lanterns have player
        /// 0 and rely on their own lamp.
        /// </summary>
        private void UpdatePocketLights()
        {
            visiblePockets.Clear();
            foreach (var source in sources)
            {
                if (source.player == 0) continue;
                visiblePockets.Add(source.player);
                if (!pocketLights.TryGetValue(source.player, out var glow))
                {
                    var holder = new GameObject("Stowed lantern glow");
                    holder.transform.SetParent(transform, false);
                    glow = holder.AddComponent<Light>();
                    glow.type = LightType.Point;
                    glow.color = originalLampColor;
                    glow.range = Radius;
                    glow.shadows = LightShadows.None;
                    glow.renderingLayerMask = originalLampLayers;
                    pocketLights.Add(source.player, glow);
                }
                glow.intensity = originalLampIntensity * PocketStrength;
                glow.enabled = true;
                glow.transform.position = source.position;
            }
            // Glows are kept per player and hidden while unused.
            foreach (var pair in pocketLights)
                if (!visiblePockets.Contains(pair.Key)) pair.Value.enabled = false;
        }
        /// <summary>
        /// Restored states are computed before Restore clears lamps. The list is capped at
        /// ushort.MaxValue because its count is written as a ushort. Zeroed times make Write send
        /// the end marker that clients test for.
        /// </summary>
        protected override void OnServerEnd()
        {
            var restored = lamps.Where(pair => pair.Key != null && pair.Key.netId != 0 && pair.Value.authority)
                .Take(ushort.MaxValue).Select(pair => (id: pair.Key.netId, on: RestoreAsOn(pair.Key, pair.Value)))
                .ToArray();
            start = end = 0;
            Restore();
            ServerBroadcast(writer => {
                Write(writer);
                writer.WriteUShort((ushort)restored.Length);
                foreach (var lamp in restored) { writer.WriteUInt(lamp.id); writer.WriteBool(lamp.on); }
            });
        }
        // Clients restore their lanterns when the event is stopped.
        protected override void OnEventStopped()
        {
            // The host restores in OnServerEnd.
            if (NetworkServer.active) return;
            start = end = 0;
            Restore();
        }
        /// <summary>
        /// Both forward egg mesh rebuilds to the shadow so it can refresh its geometry; with no
        /// shadow they do nothing.
        /// </summary>
        internal void ShellChanged() => shadow?.ShellChanged();
        internal void BatchChanged(EggTerrain terrain) => shadow?.BatchChanged(terrain);
        /// <summary>
        /// Disabling the component always restores lanterns and releases render objects, whatever
        /// the event's state.
        /// </summary>
        private void OnDisable() { start = end = 0; Restore(); }
        /// <summary>
        /// A lantern that was on but is now pocketed or broken comes back off.
        /// </summary>
        private static bool RestoreAsOn(Flashlight lamp, LampState saved)
            => saved.on && !lamp.IsPocketed && !lamp.IsBroken;
        private static void ShowLamp(Flashlight flashlight, bool on)
        {
            predictedOn.SetValue(flashlight, on);
            ((ToggleableLight)lampField.GetValue(flashlight))?.SetOn(on);
        }
        /// <summary>
        /// Ranges are reset only when they still equal the scaled value, so a range changed by
        /// something else is left alone. For lanterns recorded and still held on the server, the
        /// synced state is written, and a lit lantern on the floor regains its remaining drop-off
        /// time, or 10 seconds if it had none. Every lantern then shows its state locally before
        /// all records are cleared.
        /// </summary>
        private void Restore()
        {
            shadow?.Dispose(); lighting?.Dispose(); shadow = null; lighting = null;
            foreach (var pair in pocketLights)
                if (pair.Value != null) { pair.Value.enabled = false; Destroy(pair.Value.gameObject); }
            pocketLights.Clear();
            foreach (var pair in lamps)
            {
                var lamp = pair.Key;
                if (lamp == null) continue;
                for (int i = 0; i < pair.Value.lights.Length; i++)
                {
                    var light = pair.Value.lights[i]; float original = pair.Value.ranges[i];
                    if (light != null && Mathf.Approximately(light.range, original * RangeMultiplier)) light.range = original;
                }
                bool restoredOn = RestoreAsOn(lamp, pair.Value);
                if (pair.Value.authority && lamp.isServer)
                {
                    lamp.NetworkisOn = restoredOn;
                    lamp.NetworkdropOffAtTime = restoredOn && OnFloor(lamp)
                        ? GameTime.Now + (pair.Value.dropSeconds > 0 ? pair.Value.dropSeconds : 10)
                        : 0;
                }
                ShowLamp(lamp, restoredOn);
            }
            lamps.Clear(); forcedLights.Clear(); sources.Clear();
        }
    }

    // While the event runs, the event keeps each intact lantern lit instead of
    // the lantern's own update.
    [HarmonyPatch(typeof(Flashlight), "Update")]
    internal static class RefugeLampUpdate
    {
        /// <summary>
        /// While the refuge runs, an intact lantern skips its own Update and is forced on instead;
        /// broken lanterns keep their normal update.
        /// </summary>
        private static bool Prefix(Flashlight __instance)
        {
            var refuge = LanternRefugeEvent.Active;
            if (refuge == null || __instance.IsBroken) return true;
            refuge.ForceLamp(__instance);
            return false;
        }
    }
    // Lanterns cannot be switched during the event.
    [HarmonyPatch]
    internal static class RefugeLampSwitch
    {
        /// <summary>
        /// Covers both the local use action and the server body of the on or off command, so
        /// neither can toggle a lantern while the refuge runs.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<Flashlight>("OnUseStart");
            yield return Members.Method<Flashlight>("UserCode_CmdSetOn__Boolean");
        }
        private static bool Prefix() => LanternRefugeEvent.Active == null;
    }
    /// <summary>
    /// For lamps the event forced, the flicker check is skipped while the refuge runs; other lamps
    /// keep the original check.
    /// </summary>
    [HarmonyPatch(typeof(ToggleableLight), nameof(ToggleableLight.IsFlickerDarkNow))]
    internal static class RefugeNoFlicker { private static bool Prefix(ToggleableLight __instance) => LanternRefugeEvent.Active?.Controls(__instance) != true; }
    [HarmonyPatch(typeof(TerrainDigging), nameof(TerrainDigging.Evaluate))]
    internal static class RefugeDarkStrikeFeedback
    {
        private static void Postfix(RaycastHit hit, bool lookAround, ref TerrainType refusedType,
            IDiggableTerrain terrain, ref TerrainDigging.Result __result)
        {
            // Only the look-around evaluation of egg terrain or tendrils is changed: a mine or
            // terraform result at a point too dark to carve, using Scale's threshold, becomes None
            // with no refused type. With no refuge the null comparison is false and the result
            // stands.
            if (lookAround && terrain is EggTerrainSync or TendrilPiece && __result is
                TerrainDigging.Result.Terraform or TerrainDigging.Result.Mine &&
                LanternRefugeEvent.Active?.MiningStrength(hit.point) <= .002f)
            {
                refusedType = null;
                __result = TerrainDigging.Result.None;
            }
        }
    }
    [HarmonyPatch(typeof(Flashlight), "GetItemSaveData")]
    internal static class RefugeLampSave
    { private static void Postfix(Flashlight __instance, Dictionary<string,string> __result) => LanternRefugeEvent.Active?.SaveLamp(__instance, __result); }
    [HarmonyPatch(typeof(EggShellManager), nameof(EggShellManager.RebuildRenderMesh))]
    internal static class RefugeShellRefresh { private static void Postfix() => LanternRefugeEvent.Active?.ShellChanged(); }
    [HarmonyPatch(typeof(EggTerrain), nameof(EggTerrain.RebuildBatch))]
    internal static class RefugeBatchRefresh
    { private static void Postfix(EggTerrain __instance) => LanternRefugeEvent.Active?.BatchChanged(__instance); }
    // Host carves and crew carve requests are scaled by how well they are lit.
    [HarmonyPatch(typeof(EggTerrainSync), nameof(EggTerrainSync.RequestTerraform))]
    internal static class RefugeTerraform
    { private static bool Prefix(EggTerrainSync __instance, Vector3 worldPoint, ref float weight, ref float radius) =>
        !__instance.isServer || LanternRefugeEvent.Active?.Scale(worldPoint, ref weight, ref radius) != false; }
    /// <summary>
    /// The command receives a terrain-local point, so it is moved to world space before lighting is
    /// measured.
    /// </summary>
    [HarmonyPatch(typeof(EggTerrainSync), "UserCode_CmdRequestTerraform__Vector3__Single__Single__Byte")]
    internal static class RefugeCrewTerraform
    {
        private static bool Prefix(EggTerrainSync __instance, Vector3 localPoint,
            ref float effectiveWeight, ref float radius) =>
            LanternRefugeEvent.Active?.Scale(__instance.transform.TransformPoint(localPoint),
                ref effectiveWeight, ref radius) != false;
    }
    // Deposit carves are measured by the bounding sphere of their carve shape.
    [HarmonyPatch(typeof(EggTerrainSync), nameof(EggTerrainSync.ServerMineForDeposit))]
    internal static class RefugeDepositCarve
    {
        /// <summary>
        /// Without a shape the carve is scaled at its point. With a shape, its bounding sphere is
        /// tested as a bounded shape, so the whole sphere must fit in the lit reach. The sphere
        /// radius is a local copy, so the carve's own radius is never clipped, though its weight is
        /// still scaled.
        /// </summary>
        private static bool Prefix(EggTerrainSync __instance, Vector3 localPoint,
            ref float weight, ref float radius, CarvePrimitive[] shape)
        {
            var refuge = LanternRefugeEvent.Active;
            if (refuge == null) return true;
            if (shape == null || shape.Length == 0)
                return refuge.Scale(__instance.transform.TransformPoint(localPoint), ref weight, ref radius);
            DepositCarveShape.BoundingSphere(shape, out var center, out var shapeRadius);
            return refuge.Scale(__instance.transform.TransformPoint(center), ref weight, ref shapeRadius,
                boundedShape: true);
        }
    }
    // On the host, a deposit is only released where its whole bound is lit.
    [HarmonyPatch]
    internal static class RefugeReleaseDeposit
    {
        private static readonly FieldInfo boundRadius = Members.Field<TerrainDepositManager.Deposit>("boundRadius");
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Members.Method<DepositField>("Dislodge");
            yield return Members.Method<DepositField>("ServerFreeForGrab");
        }
        /// <summary>
        /// ____host is the DepositField's private _host field, injected by Harmony. The id is
        /// turned into a local index, and out-of-range indices, clients and other hosts pass
        /// through. The weight is a throwaway, so only the refusal matters: the deposit's bound
        /// radius must fit inside the lit reach.
        /// </summary>
        private static bool Prefix(DepositField __instance, int depositId, IDepositHost ____host)
        {
            var refuge = LanternRefugeEvent.Active;
            int local = unchecked(depositId - __instance.IdOffset);
            if (!NetworkServer.active || refuge == null || ____host is not TerrainDepositManager ||
                local < 0 || local >= __instance.Deposits.Count) return true;
            var deposit = __instance.Deposits[local];
            float radius = (float)boundRadius.GetValue(deposit); float weight = 1f;
            return refuge.Scale(____host.HostTransform.TransformPoint(deposit.localPosition),
                ref weight, ref radius, boundedShape: true);
        }
    }
}
