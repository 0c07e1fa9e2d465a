/*
 * Runs a timed server event in which mining hits land on sites. Each hit near an open site weakens
 * later strikes there until the site reaches its hit limit and locks against digging for a few
 * seconds. Every terrain-removal entry point passes through Allow, which forwards to the active
 * event's Filter while the event runs, and then through the lantern refuge scale. Filter changes
 * the shared site list and marks it dirty; ServerTick expires sites and throttles Publish, which
 * sends the sites to clients. Clients rebuild the list in OnEventMessage, and both sides call
 * Render to keep one hardened patch per site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    // Repeated deliberate hits harden a site around the successful pick. The
    // site locks briefly once hardened; moving to another face opens a new
    // site. This stresses choices without making a point-locked area
    // unretrievable.
    internal sealed class ListeningEvent : WorldEvent
    {
        /// <summary>
        /// A hit within this distance of an open site counts toward that site; a locked site
        /// refuses any hit inside it.
        /// </summary>
        internal const float Radius = 1.2f;
        internal const float LockSeconds = 8f;
        const float Duration = 55f;
        /// <summary>
        /// Also bounds the byte count that Write sends and that clients accept.
        /// </summary>
        const int MaxSites = 24;
        EggTerrain terrain;
        Material steel;
        AudioClip reply;
        int sequence;
        double endsAt, publishAt;
        bool dirty;
        readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Hardened patches keyed by site id, so Render can find and destroy the patches whose site
        /// is gone.
        /// </summary>
        readonly Dictionary<int, HardenedTissue> surfaces = new Dictionary<int, HardenedTissue>();

        sealed class Site
        {
            /// <summary>
            /// hits counts accepted strikes; limit is drawn once per site from 6 to 10, since the
            /// integer Random.Range excludes its upper bound.
            /// </summary>
            internal int id, hits, limit;
            internal Vector3 position;
            /// <summary>
            /// lockedUntil stays zero while a site is open; once set, it marks the site as locked
            /// until that time.
            /// </summary>
            internal double lastHit, lockedUntil;
        }

        public override float LeadInSeconds => 0.25f;
        public override bool ServerCanRun()
        {
            return EggProgress.Instance != null && EggProgress.Instance.HasFlesh && EggProgress.Instance.FleshVoxelsLeft > 0;
        }

        protected override void OnServerBegin()
        {
            sites.Clear();
            endsAt = GameTime.Now + Duration;
            Publish();
            FacilityWire.Inform("The egg is listening. Repeated hits harden the tissue. Change faces if it seals.", false);
        }

        protected override void OnServerEnd()
        {
            endsAt = 0;
            sites.Clear();
            Publish();
        }

        public override void ServerTick()
        {
            double now = GameTime.Now;
            // Nothing expires or publishes while a save is loading.
            if (SaveManager.LoadInProgress) return;
            if (endsAt <= now) { ServerRequestEnd(); return; }
            // Locked sites are removed when their lock ends, and open ones after 12 seconds
            // without a hit, so a locked spot reopens as fresh ground with no old hits.
            if (sites.RemoveAll(site => site.lockedUntil > 0 ? site.lockedUntil <= now : now - site.lastHit > 12.0) > 0) dirty = true;
            // Publishes at most once per 0.12 seconds; changes made in between stay dirty until a
            // later tick.
            if (dirty && now >= publishAt) Publish();
        }

        internal static float HitStrength(int hit, int limit)
        {
            // Damage falls linearly from 0.93 on the first hit to 0.23 on the limit-th. With limit
            // 6, hit 3 gives 0.93 - 0.70 * 2/5 = 0.65. The Max keeps a limit of one from dividing
            // by zero.
            return 0.93f - 0.70f * Mathf.Clamp01((hit - 1f) / Mathf.Max(1f, limit - 1f));
        }

        // Mirror's host takes a local path that never reaches the manual
        // server RPC body, so patch the shared filter before normal terrain
        // application and both manual authority paths.
        internal static bool Allow(Vector3 point, ref float weight, ref float radius)
        {
            // While SpecimenBreachEvent.Hardened is set, every dig is refused, even outside a run.
            if (SpecimenBreachEvent.Hardened) return false;
            ListeningEvent active = Facility.Instance?.Listening;
            // Outside a run, off the server, or with no live event, digs pass through unchanged.
            return !Run.Active || !NetworkServer.active || active == null || active.endsAt <= GameTime.Now
                || active.Filter(point, ref weight, ref radius);
        }

        bool Filter(Vector3 point, ref float weight, ref float radius)
        {
            // Digs during a save load pass untouched and create no sites.
            if (SaveManager.LoadInProgress) return true;
            // Non-finite points, weights or radii are refused outright.
            if (!RigidbodyFallProtection.IsFinite(point) || float.IsNaN(weight) || float.IsInfinity(weight)
                || float.IsNaN(radius) || float.IsInfinity(radius)) return false;
            double now = GameTime.Now;
            Site nearest = null;
            // Starting best at Radius squared limits the search to open sites within Radius and
            // picks the nearest of them.
            float best = Radius * Radius;
            foreach (Site site in sites)
            {
                float distance = (point - site.position).sqrMagnitude;
                if (site.lockedUntil > now)
                {
                    // A hit inside a locked site is refused. A hit outside it has its radius
                    // trimmed so the dig stops short of the locked sphere, e.g. a hit 2.0 away
                    // caps the radius at 0.8, and never below 0.001.
                    if (distance <= Radius * Radius) return false;
                    radius = Mathf.Min(radius, Mathf.Max(.001f, Mathf.Sqrt(distance) - Radius));
                }
                else if (site.lockedUntil == 0 && distance < best) { best = distance; nearest = site; }
            }
            // Aura loops and wind-down pulses keep out of locked sites like any dig, but cost
            // nothing and count as no hit.
            if (weight <= 0f || radius <= 0f) return true;
            if (nearest == null)
            {
                // When the site list is full, a hit far from any open site passes at full weight
                // and is not tracked.
                if (sites.Count >= MaxSites) return true;
                nearest = new Site { id = ++sequence, position = point,
                    limit = UnityEngine.Random.Range(6, 11) };
                sites.Add(nearest);
            }
            nearest.lastHit = now;
            nearest.hits++;
            // Weight is scaled by the strength for this hit count; reaching the limit starts the
            // lock.
            weight *= HitStrength(nearest.hits, nearest.limit);
            if (nearest.hits >= nearest.limit) nearest.lockedUntil = now + LockSeconds;
            dirty = true;
            return true;
        }

        void Publish()
        {
            // Render runs on the host as well, so a host that is also a client sees its own
            // patches.
            dirty = false; publishAt = GameTime.Now + 0.12; Render();
            ServerBroadcast(Write);
        }
        public override void ServerReplayTo(NetworkConnectionToClient conn) { ServerSendTo(conn, Write); }
        void Write(NetworkWriter writer)
        {
            // Counts fit in a byte because sites stay at or below MaxSites and hits stop at the
            // limit. The field order here must match OnEventMessage.
            writer.WriteByte((byte)sites.Count);
            foreach (Site site in sites)
            {
                writer.WriteInt(site.id); writer.WriteVector3(site.position);
                writer.WriteByte((byte)site.hits); writer.WriteByte((byte)site.limit);
                writer.WriteDouble(site.lockedUntil);
            }
        }
        protected override void OnEventMessage(NetworkReader reader)
        {
            // The host already holds the live list, so it ignores its own broadcast.
            if (NetworkServer.active) return;
            int count = reader.ReadByte();
            // An oversized count is dropped without touching the current sites.
            if (count > MaxSites) return;
            sites.Clear();
            for (int i = 0; i < count; i++)
                sites.Add(new Site { id = reader.ReadInt(), position = reader.ReadVector3(),
                    hits = reader.ReadByte(), limit = reader.ReadByte(), lockedUntil = reader.ReadDouble() });
            Render();
        }

        void Render()
        {
            // ToArray takes the stale ids before removal, because the dictionary cannot change
            // while it is being enumerated.
            foreach (int id in surfaces.Keys.Where(id => !sites.Any(site => site.id == id)).ToArray())
            {
                HardenedTissue old = surfaces[id];
                // Deactivating first hides the patch at once, because Destroy only takes effect at
                // the end of the frame.
                if (old != null) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
                surfaces.Remove(id);
            }
            // A server without a client only cleans up; patches are built only where a client
            // draws them.
            if (sites.Count == 0 || !NetworkClient.active) return;
            // Terrain and steel are cached once found; if either is missing, building is skipped
            // and tried again on the next Render.
            if (terrain == null) terrain = Members.InScene<EggTerrain>(gameObject.scene).FirstOrDefault();
            if (terrain == null) return;
            if (steel == null) steel = HardenedTissue.MakeSteel(true);
            if (steel == null) return;
            foreach (Site site in sites)
            {
                if (!surfaces.TryGetValue(site.id, out HardenedTissue patch) || patch == null)
                {
                    patch = HardenedTissue.Create(transform, terrain, site.position, steel);
                    surfaces[site.id] = patch;
                }
                // Knocking only when a patch changes to locked plays the sound once per lock.
                bool locked = site.lockedUntil > GameTime.Now;
                // Hardness is the share of the hit limit used, e.g. 4 of 8 hits gives 0.5.
                patch.Hardness = UnityEngine.Mathf.Clamp01((float)site.hits / UnityEngine.Mathf.Max(1, site.limit));
                if (locked && !patch.Locked) Knock(patch.gameObject);
                patch.Locked = locked;
            }
        }

        // Client-only response, played from the hardened patch when it locks.
        void Knock(GameObject go)
        {
            if (!NetworkClient.active) return;
            if (reply == null)
            {
                // Built once: 11025 samples at 22050 Hz make half a second of two decaying sine
                // tones, the second starting 0.16 seconds in.
                float[] wave = new float[11025];
                for (int i = 0; i < wave.Length; i++)
                {
                    float t = i / 22050f, first = Mathf.Sin(360 * t) * Mathf.Exp(-21 * t), u = t - .16f;
                    float second = u > 0 ? Mathf.Sin(310 * u) * Mathf.Exp(-25 * u) : 0;
                    wave[i] = .45f * first + .31f * second;
                }
                reply = AudioClip.Create("Tissue response", wave.Length, 1, 22050, false);
                reply.SetData(wave, 0);
            }
            AudioSource source = go.GetComponent<AudioSource>() ?? go.AddComponent<AudioSource>();
            // Plays as a fully 3D sound that fades between 1.5 and 15 units.
            source.spatialBlend = 1f; source.minDistance = 1.5f; source.maxDistance = 15f;
            source.PlayOneShot(reply, 0.38f);
        }

        void OnDestroy()
        {
            // The material and the clip were created in code, so this component destroys them
            // itself.
            if (steel != null) Destroy(steel);
            if (reply != null) Destroy(reply);
        }
    }

    // Filter every actual break trigger through the listening sites and the
    // lantern refuge scale before the terrain applies it.
    [HarmonyPatch(typeof(EggTerrainSync), "RequestDig")]
    internal static class ListeningHostStrike
    {
        /// <summary>
        /// Only the server filters; on clients the stock method runs unchanged. Returning false
        /// skips the dig entirely.
        /// </summary>
        static bool Prefix(EggTerrainSync __instance, Vector3 worldPoint, ref float weight, ref float radius)
        {
            return !__instance.isServer
                || (ListeningEvent.Allow(worldPoint, ref weight, ref radius)
                    && (LanternRefugeEvent.Active?.Scale(worldPoint, ref weight, ref radius, false) ?? true));
        }
    }

    [HarmonyPatch(typeof(EggTerrainSync), "UserCode_CmdRequestDig__Vector3__Single__Single__Vector3__Vector3__Byte__NetworkConnectionToClient")]
    internal static class ListeningCrewStrike
    {
        /// <summary>
        /// Blocked users are refused first. A null sender or a full tank skips the hardening filter
        /// and the refuge scale. Crew hits are filtered at the world point and scaled at the local
        /// point turned into world space.
        /// </summary>
        static bool Prefix(EggTerrainSync __instance, Vector3 localPoint, Vector3 worldPoint, ref float effectiveWeight, ref float radius, NetworkConnectionToClient sender)
        {
            // Deliberate crew work only: a locked room or filled rig reaches
            // the terrain RPC via aura pulses and must not accrue hardness.
            return !BackbeatEvent.BlocksUser(sender)
                && (sender == null || IncrementalTank.ServerIsFull(sender)
                    || (ListeningEvent.Allow(worldPoint, ref effectiveWeight, ref radius)
                        && (LanternRefugeEvent.Active?.Scale(__instance.transform.TransformPoint(localPoint), ref effectiveWeight, ref radius, false) ?? true)));
        }
    }

    [HarmonyPatch(typeof(EggTerrainSync), "ServerRigDig")]
    internal static class ListeningRigStrike
    {
        static bool Prefix(Vector3 worldPoint, ref float weight, ref float radius, ref bool __result)
        {
            // Radius zero is the modern tank's brief wind-down pulse. Keep it
            // progressive, but never touch locked ground or count it as a hit.
            if (ListeningEvent.Allow(worldPoint, ref weight, ref radius)
                && (LanternRefugeEvent.Active?.Scale(worldPoint, ref weight, ref radius, false) ?? true)) return true;
            // A refused rig dig reports false to its caller without running the stock method.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EggTerrainSync), "RequestExplosionDig")]
    internal static class ListeningBlast
    {
        /// <summary>
        /// Explosions take the same path, so a blast inside a locked site is refused whole and one
        /// outside has its radius trimmed.
        /// </summary>
        static bool Prefix(Vector3 worldPoint, ref float weight, ref float radius)
        {
            return ListeningEvent.Allow(worldPoint, ref weight, ref radius)
                && (LanternRefugeEvent.Active?.Scale(worldPoint, ref weight, ref radius, false) ?? true);
        }
    }
}
