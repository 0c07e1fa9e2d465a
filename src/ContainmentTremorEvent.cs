/*
 * Runs a short server-side tremor: after a warning it tosses loose equipment once, tells clients
 * to shake, then ends itself.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    internal sealed class ContainmentTremorEvent : WorldEvent
    {
        private float hitAt, endAt;
        private bool thrown;
        public override float LeadInSeconds { get { return 0f; } }
        public override bool ServerCanRun()
        {
            // Runs only once the facility is surveyed, the lab and its Mat exist, and no egg is on
            // its way.
            return Facility.Instance != null && Facility.Instance.Surveyed && IncrementalLab.Instance != null && IncrementalLab.Instance.Mat != null && !IncrementalEggSwap.ServerEggComing;
        }
        /// <summary>
        /// Unscaled time is used, so the hit lands 1.1 s after the warning and the event ends 1 s
        /// later whatever the time scale.
        /// </summary>
        protected override void OnServerBegin() { hitAt = Time.unscaledTime + 1.1f; endAt = hitAt + 1f; thrown = false; FacilityWire.Inform("Containment tremor. Secure loose equipment.", false); }
        public override void ServerTick()
        {
            // thrown limits the toss and shake to once per event.
            if (!thrown && Time.unscaledTime >= hitAt) { thrown = true; Tremor.Toss(Facility.Instance); FacilityWire.Broadcast(new FacilityWire.Shake()); }
            if (Time.unscaledTime >= endAt) EventDirector.instance?.ServerEnd(this);
        }
        protected override void OnServerEnd() { }
    }
}
