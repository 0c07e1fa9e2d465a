/*
 * Runs one per-scene controller that opens the passages around the main lab on the server and
 * keeps workbot entrances shut, and it opens each walled room only when a floor probe finds
 * continuous floor across its doorway. Once work has started and the passages have settled, a
 * single survey walks every doorway in a fixed order. The survey records each threshold as a limit
 * plane of the main room, lists the side rooms, and places up to 32 maintenance consoles beside
 * open doorways. The console layout is applied locally and broadcast; clients keep asking to join
 * until an acknowledged layout arrives, and consoles are built from the first non-empty layout
 * only. At start-up the custom hazard events are appended to the EventDirector's list through
 * reflected fields, and static helper state is cleared when the facility is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    internal sealed class Facility : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create and cleared in OnDestroy, so at most one facility exists at a time.
        /// </summary>
        internal static Facility Instance { get; private set; }

        /// <summary>
        /// Passage doors accepted by Opens; the server reopens them every two seconds if their room
        /// has floor.
        /// </summary>
        readonly List<Door> doors = new List<Door>();
        readonly List<Door> workbotEntrances = new List<Door>();
        readonly List<QuartersDoor> quarters = new List<QuartersDoor>();
        readonly List<BoardedDoor> boards = new List<BoardedDoor>();
        /// <summary>
        /// Doors owned by LabWallSection objects; only these get the floor-continuity test in
        /// RoomHasFloor.
        /// </summary>
        readonly HashSet<Door> wallDoors = new HashSet<Door>();
        /// <summary>
        /// Per-door cache of the floor test, so each doorway is probed once per facility lifetime.
        /// </summary>
        readonly Dictionary<Door, bool> roomFloors = new Dictionary<Door, bool>();
        /// <summary>
        /// Doorway thresholds with their outward directions, treated as half-space planes that
        /// MainContains rejects points beyond.
        /// </summary>
        readonly List<(Vector3 point, Vector3 outward)> limits = new List<(Vector3, Vector3)>();
        readonly List<AdjacentRoom> sideRooms = new List<AdjacentRoom>();
        readonly List<MaintenanceConsole> consoles = new List<MaintenanceConsole>();
        /// <summary>
        /// FieldInfo handles for private game fields, read and written through GetValue and
        /// SetValue.
        /// </summary>
        static readonly FieldInfo sectionDoor = Members.Field<LabWallSection>("_door");
        static readonly FieldInfo sectionSign = Members.Field<LabWallSection>("_sign");
        static readonly FieldInfo sectionCover = Members.Field<LabWallSection>("_cover");
        static readonly FieldInfo directorEvents = Members.Field<EventDirector>("events");
        static readonly FieldInfo floodRenderer = Members.Field<LabFlood>("waterRenderer");
        static readonly FieldInfo swingOpening = Members.Field<SwingDoor>("_doorwayCollider");
        static readonly FieldInfo garageOpening = Members.Field<GarageDoor>("_doorwayCollider");
        static readonly FieldInfo quartersOpening = Members.Field<QuartersDoor>("_doorwayCollider");
        static readonly FieldInfo boardHits = Members.Field<BoardedDoor>("_nailHits");
        static readonly FieldInfo boardTarget = Members.Field<BoardedDoor>("hitsPerNail");
        /// <summary>
        /// Candidate console distances past the threshold, tried in this order; for each depth
        /// every entry of panelOffsets is tried, giving 32 candidates.
        /// </summary>
        static readonly float[] panelDepths = { 2.5f, 3.4f, 1.8f, 1.4f };
        static readonly float[] panelOffsets = { 1.45f, -1.45f, 2.1f, -2.1f, 0.9f, -0.9f, 0.68f, -0.68f };
        internal ConveyorJamEvent Jam { get; private set; }
        internal SurveyEchoEvent Echo { get; private set; }
        internal ListeningEvent Listening { get; private set; }
        internal HitchhikerEvent Hitchhiker { get; private set; }
        internal UnmanifestedParcelEvent Parcel { get; private set; }
        internal TissueTendrilEvent Tendrils { get; private set; }
        internal BackbeatEvent Backbeat { get; private set; }
        internal SpecimenBreachEvent Specimens { get; private set; }
        internal LanternRefugeEvent LanternRefuge { get; private set; }
        internal FloorClaimEvent FloorClaim { get; private set; }
        internal BlackoutStalker Stalker { get; private set; }
        /// <summary>
        /// Floor-level reference point of the main room: the EggMeshGenerator position if one
        /// exists, otherwise the lab's own position.
        /// </summary>
        Vector3 origin;
        Bounds mainBounds;
        float floorY;
        /// <summary>
        /// Timers in unscaled time, so pausing or slowing time scale does not stall door refreshes,
        /// survey, marker refresh or join requests.
        /// </summary>
        float refreshAt;
        float surveyAt;
        float askAt;
        float refreshMarkersAt;
        bool surveyed;
        /// <summary>
        /// Becomes true once a layout arrives with acknowledged set; until then Update keeps
        /// sending Join requests.
        /// </summary>
        bool greeted;
        internal readonly struct AdjacentRoom
        {
            internal readonly NetworkBehaviour entrance;
            internal readonly Vector3 threshold;
            internal readonly Vector3 outward;

            internal AdjacentRoom(NetworkBehaviour entrance, Vector3 threshold, Vector3 outward)
            {
                this.entrance = entrance;
                this.threshold = threshold;
                this.outward = outward;
            }

            /// <summary>
            /// An entrance counts as open only while it is active and enabled and its Door or
            /// QuartersDoor reports open; any other entrance type is never open.
            /// </summary>
            internal bool IsOpen => entrance != null && entrance.isActiveAndEnabled &&
                                    (entrance is Door door ? door.IsOpen :
                                     entrance is QuartersDoor qd && qd.IsOpen);
        }
        internal IReadOnlyList<MaintenanceConsole> Consoles => consoles;
        internal IReadOnlyList<AdjacentRoom> SideRooms => sideRooms;
        internal bool Surveyed => surveyed;
        SurveyFlesh[] surveyScreens;
        /// <summary>
        /// Requires at least two surviving SurveyFlesh objects; destroyed entries are ignored.
        /// </summary>
        internal bool HasSurveyScreens => surveyScreens != null && surveyScreens.Count(screen => screen != null) >= 2;
        /// <summary>
        /// Zero-height box at floor level covering the main room's horizontal extent.
        /// </summary>
        internal Bounds FogFloor => new Bounds(new Vector3(mainBounds.center.x, floorY, mainBounds.center.z),
                                               new Vector3(mainBounds.size.x, 0f, mainBounds.size.z));

        /// <summary>
        /// Does nothing if a facility already exists or there is no IncrementalLab, so repeated
        /// calls within a run are harmless.
        /// </summary>
        internal static void Create(Scene scene)
        {
            if (Instance != null || IncrementalLab.Instance == null) return;
            GameObject go = new GameObject("Endless Containment Facility");
            SceneManager.MoveGameObjectToScene(go, scene);
            Instance = go.AddComponent<Facility>();
            Instance.Initialize(scene);
        }

        /// <summary>
        /// Case-insensitive substring test; null is treated as an empty name and is never
        /// restricted.
        /// </summary>
        internal static bool IsRestricted(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return name.Contains("gambl") || name.Contains("casino") || name.Contains("arcade") ||
                   name.Contains("breakroom") || name.Contains("finale") || name.Contains("exit") ||
                   name.Contains("endgame") || name.Contains("end game");
        }

        static bool IsPassage(Door door)
        {
            // Fridge doors are swing doors too, so they are excluded explicitly.
            return door is GarageDoor || (door is SwingDoor && !(door is FridgeDoor));
        }

        internal static bool Opens(Door door)
        {
            // Dormitory doors bypass the name filter, but workbot doors and anything under an
            // ExitDoor are always excluded.
            return door != null && IsPassage(door) &&
                   (RoomScene.IsDormitoryDoor(door) ||
                    !IsRestricted(door.DoorId) && !IsRestricted(door.name)) &&
                   !RoomScene.IsWorkbotDoor(door) &&
                   door.GetComponentInParent<ExitDoor>() == null;
        }

        internal static Door SectionDoor(LabWallSection section)
        {
            return (Door)sectionDoor.GetValue(section);
        }

        internal static GameObject SectionSign(LabWallSection section)
        {
            return (GameObject)sectionSign.GetValue(section);
        }

        internal static GameObject SectionCover(LabWallSection section)
        {
            return (GameObject)sectionCover.GetValue(section);
        }

        /// <summary>
        /// Returns true for workbot sections, whose sign is hidden and cover shown, and for
        /// sections whose door Opens accepts, whose sign is shown and cover hidden; any other
        /// section returns false. A cover parked below -1000 local height is raised by 2000 before
        /// being shown and is never hidden.
        /// </summary>
        internal static bool PreserveSection(LabWallSection section)
        {
            Door door = SectionDoor(section);
            GameObject sign = SectionSign(section);
            GameObject cover = SectionCover(section);
            if (RoomScene.IsWorkbotDoor(door))
            {
                if (sign != null) sign.SetActive(false);
                if (cover != null)
                {
                    if (cover.transform.localPosition.y < -1000f)
                        cover.transform.localPosition += Vector3.up * 2000f;
                    cover.SetActive(true);
                }
                return true;
            }
            if (!Opens(door)) return false;
            if (sign != null) sign.SetActive(true);
            if (cover != null && cover.activeSelf && cover.transform.localPosition.y > -1000f)
                cover.SetActive(false);
            return true;
        }

        void Initialize(Scene scene)
        {
            // The stalker is added before the event-director check, so it exists even when no
            // hazards can be registered.
            Stalker = gameObject.AddComponent<BlackoutStalker>();
            doors.AddRange(Members.InScene<Door>(scene).Where(Opens));
            workbotEntrances.AddRange(Members.InScene<Door>(scene).Where(RoomScene.IsWorkbotDoor));
            foreach (LabWallSection section in Members.InScene<LabWallSection>(scene))
            {
                Door door = SectionDoor(section);
                if (door != null) wallDoors.Add(door);
            }
            quarters.AddRange(Members.InScene<QuartersDoor>(scene));
            // Only boards across doors that Opens accepts are tracked for clearing.
            boards.AddRange(Members.InScene<BoardedDoor>(scene).Where(b => Opens(b.SwingDoor)));

            EggMeshGenerator egg = Members.InScene<EggMeshGenerator>(scene).FirstOrDefault();
            Transform mat = IncrementalLab.Instance.Mat;
            origin = egg != null ? egg.transform.position : IncrementalLab.Instance.transform.position;
            Vector3 fallback = mat != null ? mat.position : IncrementalLab.Instance.transform.position;
            floorY = fallback.y;
            // Snaps floorY to real floor near the mat; if the probe misses, the mat or lab height
            // is kept.
            if (FloorAt(fallback, fallback.y, out Vector3 floor)) floorY = floor.y;
            origin.y = floorY;
            // Default main-room box is 44 by 44 and spans from 1.5 below to 7.5 above the floor.
            mainBounds = new Bounds(origin + Vector3.up * 3f, new Vector3(44f, 9f, 44f));
            LabFlood flood = Members.InScene<LabFlood>(scene).FirstOrDefault();
            Renderer water = flood != null ? (Renderer)floodRenderer.GetValue(flood) : null;
            // The flood water's horizontal extent replaces the default box when it is at least 5
            // units on both axes and covers the origin; the height stays at 9.
            if (water != null && water.bounds is var bounds && bounds.size.x >= 5f && bounds.size.z >= 5f &&
                bounds.Contains(new Vector3(origin.x, bounds.center.y, origin.z)))
                mainBounds = new Bounds(new Vector3(bounds.center.x, floorY + 3f, bounds.center.z),
                                        new Vector3(bounds.size.x, 9f, bounds.size.z));
            surveyScreens = Members.InScene<SurveyFlesh>(scene).ToArray();

            EventDirector director = Members.InScene<EventDirector>(scene).FirstOrDefault();
            if (director == null) return;
            WorldEvent[] current = (WorldEvent[])directorEvents.GetValue(director) ?? Array.Empty<WorldEvent>();
            // A list longer than 21 is first reduced to non-null entries Hazards.EligibleType
            // accepts; if it still exceeds 21, no hazards are added, so the final list holds at
            // most 32 entries once the 11 below are appended.
            if (current.Length > 21) current = current.Where(evt => evt != null && Hazards.EligibleType(evt)).ToArray();
            if (current.Length > 21)
            {
                Plugin.Log.LogError("The event list has too few free slots for the custom hazards.");
                return;
            }
            Jam = gameObject.AddComponent<ConveyorJamEvent>();
            ContainmentTremorEvent tremor = gameObject.AddComponent<ContainmentTremorEvent>();
            Echo = gameObject.AddComponent<SurveyEchoEvent>();
            Listening = gameObject.AddComponent<ListeningEvent>();
            Hitchhiker = gameObject.AddComponent<HitchhikerEvent>();
            Parcel = gameObject.AddComponent<UnmanifestedParcelEvent>();
            Tendrils = gameObject.AddComponent<TissueTendrilEvent>();
            Backbeat = gameObject.AddComponent<BackbeatEvent>();
            Specimens = gameObject.AddComponent<SpecimenBreachEvent>();
            LanternRefuge = gameObject.AddComponent<LanternRefugeEvent>();
            FloorClaim = gameObject.AddComponent<FloorClaimEvent>();
            WorldEvent[] added = { Jam, tremor, Echo, Listening, Hitchhiker, Parcel, Tendrils, Backbeat,
                                   Specimens, LanternRefuge, FloorClaim };
            // Concat builds a new array, so the director gets a fresh list and the original one is
            // left as it was.
            directorEvents.SetValue(director, current.Concat(added).ToArray());
        }

        void Update()
        {
            if (!Run.Active) return;
            // Door work runs only on a server that also has a ready local player, and not while a
            // scene or save is loading.
            if (NetworkServer.active && !NetworkServer.isLoadingScene && !SaveManager.LoadInProgress &&
                NetworkClient.ready && NetworkClient.localPlayer != null)
            {
                if (Time.unscaledTime >= refreshAt)
                {
                    refreshAt = Time.unscaledTime + 2f;
                    bool opened = false;
                    foreach (Door entrance in workbotEntrances)
                        if (SpawnedOnServer(entrance) && entrance.IsOpen) entrance.ServerClose();
                    foreach (BoardedDoor board in boards)
                    {
                        if (SpawnedOnServer(board) && !board.IsCleared && RoomHasFloor(board.SwingDoor))
                        {
                            SyncList<byte> hits = (SyncList<byte>)boardHits.GetValue(board);
                            byte target = (byte)(int)boardTarget.GetValue(board);
                            // Raising every nail's hit count to the per-nail target leaves the
                            // board fully hit, but only where the room beyond has floor.
                            for (int i = 0; i < hits.Count; i++) if (hits[i] < target) hits[i] = target;
                        }
                    }
                    foreach (Door door in doors)
                    {
                        if (SpawnedOnServer(door) && !door.IsOpen && RoomHasFloor(door))
                        {
                            door.ServerOpen();
                            opened |= door.IsOpen;
                        }
                    }
                    foreach (QuartersDoor door in quarters)
                    {
                        if (SpawnedOnServer(door) && !door.IsOpen)
                        {
                            door.ServerOpen();
                            opened |= door.IsOpen;
                        }
                    }
                    // Each pass that opens something pushes the survey 2.5 seconds into the
                    // future, so the survey waits until doors have stopped changing.
                    if (opened && !surveyed) surveyAt = Time.unscaledTime + 2.5f;
                }
                // Survey sets surveyed, so this branch runs the survey once per facility.
                if (!surveyed && IncrementalScene.WorkStarted && Time.unscaledTime >= surveyAt)
                {
                    surveyAt = Time.unscaledTime + 2f;
                    Survey();
                }
            }
            if (NetworkClient.ready && Time.unscaledTime >= refreshMarkersAt)
            {
                refreshMarkersAt = Time.unscaledTime + 0.5f;
                Jam?.RefreshMarkers();
            }
            // Retries a Join request every three seconds until a layout marked acknowledged
            // arrives, which covers a request lost before the server was ready.
            if (!greeted && NetworkClient.ready && Player.Local != null && Time.unscaledTime >= askAt)
            {
                askAt = Time.unscaledTime + 3f;
                FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.Join });
            }
        }

        static bool SpawnedOnServer(NetworkBehaviour behaviour)
        {
            NetworkIdentity identity = behaviour != null ? behaviour.netIdentity : null;
            // A zero netId means the object has not been spawned yet, and inactive objects are
            // skipped.
            return identity != null && identity.isServer && identity.netId != 0 && behaviour.gameObject.activeInHierarchy;
        }

        internal static bool CanEnterRoom(Door door)
        {
            // Workbot doors are never enterable; other doors are enterable when no facility
            // exists, when Opens rejects them, or when their room has floor.
            return !RoomScene.IsWorkbotDoor(door) && (Instance == null || !Opens(door) || Instance.RoomHasFloor(door));
        }

        bool RoomHasFloor(Door door)
        {
            // Only wall-section doors are tested; any other door, a dormitory door or null counts
            // as having floor.
            if (door == null || !wallDoors.Contains(door) || RoomScene.IsDormitoryDoor(door)) return true;
            if (roomFloors.TryGetValue(door, out bool cached)) return cached;
            // Probes one unit inside and one unit beyond the threshold at main-floor height; both
            // must find floor and differ by less than 0.75 in height. For example, floors at 0.0
            // and 0.6 pass, while 0.0 and 0.9 keep the door shut.
            Vector3 threshold = DoorwayPosition(door.transform, DoorwayCollider(door));
            Vector3 outward = PassageDirection(threshold, door.transform.forward);
            // PassageDirection returns a unit vector or zero, so the magnitude check only rejects
            // the zero case.
            bool connected = outward.sqrMagnitude > 0.5f &&
                FloorAt(threshold - outward, floorY, out Vector3 inside) &&
                FloorAt(threshold + outward, floorY, out Vector3 beyond) && Mathf.Abs(inside.y - beyond.y) < 0.75f;
            roomFloors[door] = connected;
            if (!connected) Plugin.Log.LogWarning("Kept " + RoomLabel(door) + " closed because its doorway has no continuous floor.");
            return connected;
        }

        void FixedUpdate()
        {
            if (!Run.Active || !NetworkServer.active) return;
            Tremor.WatchFlights(this);
        }

        void OnDestroy()
        {
            // A stray facility being destroyed must not clear the live instance's static state.
            if (Instance != this) return;
            Instance = null;
            RoomScene.Clear();
            StoryRoomContents.Clear();
            PipeRepairs.Clear();
            Uniforms.Clear();
            ToolPaintStore.Clear();
            Tremor.Clear();
            FacilityMenu.Close();
        }

        void Survey()
        {
            // Colliders moved this frame, such as doors just opened, are synced so the raycasts
            // below see their current positions.
            Physics.SyncTransforms();
            // Each tuple holds the doorway behaviour, aperture collider, label, whether it is open
            // and managed by Opens, whether the main-side check is skipped (wall or dormitory
            // door), and whether it may count as a side room. Quarters doors are always treated as
            // opened but never skip the main-side check.
            var doorways = Members.InScene<Door>(gameObject.scene).Where(d => d != null && IsPassage(d))
                .Select(d => ((NetworkBehaviour)d, DoorwayCollider(d), RoomLabel(d), Opens(d) && d.IsOpen,
                              wallDoors.Contains(d) || RoomScene.IsDormitoryDoor(d),
                              !RoomScene.IsWorkbotDoor(d) && d.GetComponentInParent<ExitDoor>() == null))
                .Concat(quarters.Where(d => d != null).Select(d => ((NetworkBehaviour)d, (Collider)quartersOpening.GetValue(d),
                              RoomLabel(d.name), d.IsOpen, false, !RoomScene.IsInWorkbotArea(d))))
                .OrderBy(d => d.Item3, StringComparer.Ordinal).ThenBy(d => d.Item1.transform.position.x)
                .ThenBy(d => d.Item1.transform.position.z);
            var anchors = new List<ConsoleAnchor>();
            var sites = new List<Vector3>();
            foreach (var door in doorways)
            {
                Transform doorTransform = door.Item1.transform;
                // Doorways with no floor within 1 unit of the main floor height are ignored.
                if (!FloorAt(DoorwayPosition(doorTransform, door.Item2), floorY, out Vector3 doorway) ||
                    Mathf.Abs(doorway.y - floorY) > 1f) continue;
                Vector3 fromMain = Flat(doorway - origin);
                // Doorways within 2 units of the origin horizontally (squared distance 4) are
                // ignored.
                if (fromMain.sqrMagnitude < 4f) continue;
                Vector3 outward = PassageDirection(doorway, doorTransform.forward);
                if (!door.Item5 && !MainSideOfDoor(doorway, outward)) continue;

                // Every qualifying doorway becomes a limit plane, even a closed one that gets no
                // console.
                limits.Add((doorway, outward));
                // Side rooms closer than 1.5 units horizontally to one already listed (squared
                // distance 2.25) are merged into that one.
                if (door.Item6 && !sideRooms.Any(r => Flat(r.threshold - doorway).sqrMagnitude < 2.25f))
                    sideRooms.Add(new AdjacentRoom(door.Item1, doorway, outward));
                // Consoles go only at open managed doorways, at most 32 of them, and at least 1.5
                // units from the doorway of an earlier console.
                if (!door.Item4 || anchors.Count == 32 || sites.Any(c => Flat(c - doorway).sqrMagnitude < 2.25f)) continue;
                if (!FindConsole(doorway, outward, out Vector3 site, out Vector3 facing))
                {
                    Plugin.Log.LogWarning("No clear maintenance console position at " + door.Item3 + ".");
                    continue;
                }
                // The yaw is measured from +z toward +x in degrees, so a facing of (1,0,0) gives
                // 90.
                anchors.Add(new ConsoleAnchor { position = site, yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, room = door.Item3 });
                sites.Add(doorway);
            }
            if (anchors.Count == 0)
                Plugin.Log.LogWarning("No reachable maintenance stations were found. Conveyor jams are unavailable.");
            surveyed = true;
            ConsoleAnchor[] placed = anchors.ToArray();
            // The server applies the layout to itself as acknowledged, which also stops its own
            // Join requests.
            ReceiveLayout(placed, true);
            FacilityWire.Broadcast(new FacilityWire.Layout { consoles = placed });
            Plugin.Log.LogInfo("Placed " + anchors.Count + " maintenance consoles at doorways adjoining the main room.");
        }

        internal static Collider DoorwayCollider(Door door)
        {
            if (door is GarageDoor) return (Collider)garageOpening.GetValue(door);
            if (door is SwingDoor) return (Collider)swingOpening.GetValue(door);
            return null;
        }

        internal static Vector3 DoorwayPosition(Transform door, Collider aperture)
        {
            // A box aperture gives its centre in world space even when disabled; other colliders
            // are used only while enabled and active, otherwise the door's own position is
            // returned.
            if (aperture is BoxCollider opening && opening != null)
                return opening.transform.TransformPoint(opening.center);
            return aperture != null && aperture.enabled && aperture.gameObject.activeInHierarchy
                ? aperture.bounds.center : door.position;
        }

        Vector3 PassageDirection(Vector3 at, Vector3 facing)
        {
            // Orients the door's flattened facing so it points away from the origin. At origin
            // plus (10,0,0), a facing of (-1,0,0) gives a dot of -1 and is flipped to (1,0,0). A
            // facing of (0,0,1) gives a dot of 0, below 0.35, so the radial direction (1,0,0) is
            // used instead.
            Vector3 outward = Flat(facing).normalized;
            Vector3 fromCentre = Flat(at - origin).normalized;
            float side = Vector3.Dot(outward, fromCentre);
            if (fromCentre.sqrMagnitude > 0.5f && Mathf.Abs(side) < 0.35f) return fromCentre;
            return side < 0f ? -outward : outward;
        }

        bool MainSideOfDoor(Vector3 threshold, Vector3 outward)
        {
            // The spot 1.2 units inside the doorway must lie in the main box and see, at 1.2
            // height, the origin or a point 3 units to either side of it.
            if (!mainBounds.Contains(threshold - outward * 1.2f + Vector3.up * 0.5f)) return false;
            Vector3 from = threshold - outward * 1.2f;
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            foreach (float offset in new[] { -3f, 0f, 3f })
            {
                Vector3 probe = origin + side * offset;
                if (ClearLine(from + Vector3.up * 1.2f, probe + Vector3.up * 1.2f)) return true;
            }
            return false;
        }

        bool FindConsole(Vector3 threshold, Vector3 outward, out Vector3 site, out Vector3 facing)
        {
            // Candidates lie past the threshold along outward, away from the main room, and are
            // spread sideways by the offsets.
            Vector3 across = Vector3.Cross(Vector3.up, outward);
            foreach (float depth in panelDepths)
            foreach (float offset in panelOffsets)
            {
                // The site must have floor within 0.3 of the threshold height, and the worker spot
                // 0.95 toward the threshold within 0.2 of the site.
                if (!FloorAt(threshold + outward * depth + across * offset, threshold.y, out site) ||
                    Mathf.Abs(site.y - threshold.y) > 0.3f) continue;
                facing = Flat(threshold - site).normalized;
                // OverlapBox takes half extents, so the console space checked is 1.22 by 1.54 by
                // 0.64. The worker column must be clear too, and the threshold must see the worker
                // spot at 1.05 height.
                if (!FloorAt(site + facing * 0.95f, site.y, out Vector3 worker) ||
                    Mathf.Abs(worker.y - site.y) > 0.2f ||
                    Blocked(site + Vector3.up * 0.8f, new Vector3(0.61f, 0.77f, 0.32f), Quaternion.LookRotation(facing)) ||
                    Blocked(worker + Vector3.up * 0.8f, new Vector3(0.3f, 0.76f, 0.3f), Quaternion.identity) ||
                    !ClearLine(threshold + Vector3.up * 1.05f, worker + Vector3.up * 1.05f)) continue;
                return true;
            }
            facing = site = default;
            return false;
        }

        internal static bool FloorAt(Vector3 position, float floor, out Vector3 point)
        {
            // The ray starts 1.4 above the reference height and runs 2.8 down, so only surfaces
            // within 1.4 of it are found. Of the upward-facing architecture hits, the one closest
            // to the reference height wins; with reference 0 and hits at 1.0 and -0.2, -0.2 is
            // returned.
            position.y = floor + 1.4f;
            RaycastHit[] hits = Physics.RaycastAll(position, Vector3.down, 2.8f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            point = default;
            foreach (RaycastHit hit in hits)
            {
                float gap = Mathf.Abs(hit.point.y - floor);
                if (gap < best && hit.normal.y >= 0.65f && Architecture(hit.collider)) { best = gap; point = hit.point; }
            }
            return best < float.PositiveInfinity;
        }

        static bool Architecture(Collider collider)
        {
            // Anything with a rigidbody and anything under eggs, shells, repairs, consoles, held
            // items, players or delivery boxes is not architecture, so floors and sight lines
            // ignore them.
            if (collider == null || collider.attachedRigidbody != null) return false;
            if (collider.GetComponentInParent<EggMeshGenerator>() != null ||
                collider.GetComponentInParent<EggTerrain>() != null ||
                collider.GetComponentInParent<EggShellChunk>() != null ||
                collider.GetComponentInParent<RepairShell>() != null ||
                collider.GetComponentInParent<MaintenanceConsole>() != null) return false;
            return collider.GetComponentInParent<HeldItem>() == null &&
                   collider.GetComponentInParent<Player>() == null &&
                   collider.GetComponentInParent<DeliveryBox>() == null;
        }

        internal static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        internal static bool ClearLine(Vector3 from, Vector3 to, Transform allowed = null)
        {
            Vector3 delta = to - from;
            // Points less than about 0.03 apart are always treated as clear.
            if (delta.sqrMagnitude < 0.001f) return true;
            foreach (RaycastHit hit in Physics.RaycastAll(from, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
                if (Architecture(hit.collider) && (allowed == null || !hit.collider.transform.IsChildOf(allowed))) return false;
            return true;
        }

        static bool Blocked(Vector3 centre, Vector3 size, Quaternion rotation)
        {
            return Physics.OverlapBox(centre, size, rotation, ~0, QueryTriggerInteraction.Ignore).Any(Architecture);
        }

        internal bool MainContains(Vector3 point, float margin = 0f)
        {
            // Checks the main box shrunk by margin on x and z, a height from 0.5 below the floor
            // up to 7 above the box top, the quarters rooms, and then every limit plane.
            if (point.y < floorY - 0.5f || point.y > mainBounds.max.y + 7f ||
                point.x < mainBounds.min.x + margin || point.x > mainBounds.max.x - margin ||
                point.z < mainBounds.min.z + margin || point.z > mainBounds.max.z - margin || QuartersRoom.IsInAnyQuarters(point)) return false;
            // A point fails unless it is more than margin inside each threshold plane. With a
            // limit at x=10, outward (1,0,0) and margin 0.25, a point at x=9.8 gives -0.2, which
            // exceeds -0.25, so it is rejected.
            foreach (var limit in limits) if (Vector3.Dot(point - limit.point, limit.outward) > -margin) return false;
            return true;
        }

        internal bool Near(Player player, Vector3 at, float max)
        {
            // Detached players and players without a character are never near.
            if (player == null || player.IsDetached || player.GetCharacter() == null) return false;
            return (player.GetCharacter().transform.position - at).sqrMagnitude <= max * max;
        }

        internal Vector3 PutOnFloor(Vector3 location, Vector3 fallback)
        {
            Vector3 point;
            // Uses the location only when it is 0.25 inside the main room, otherwise the fallback;
            // the result is lifted 0.38 above the floor. If no floor is found at all, the fallback
            // is returned unlifted.
            if (FloorAt(MainContains(location, 0.25f) ? location : fallback, floorY, out point))
                return point + Vector3.up * 0.38f;
            return FloorAt(fallback, floorY, out point) ? point + Vector3.up * 0.38f : fallback;
        }

        static string RoomLabel(Door door)
        {
            return RoomLabel(string.IsNullOrWhiteSpace(door.DoorId) ? door.name : door.DoorId);
        }

        static string RoomLabel(string label)
        {
            // For example "lab_west-2" becomes "Lab west 2". Labels are cut to 48 characters, and
            // a blank one becomes "Lab access".
            label = label.Replace('_', ' ').Replace('-', ' ').Trim();
            if (label.Length == 0) return "Lab access";
            if (label.Length > 48) label = label.Substring(0, 48);
            return char.ToUpperInvariant(label[0]) + label.Substring(1);
        }

        internal void SendLayout(NetworkConnectionToClient peer)
        {
            // Replies to one peer with the layout of the consoles already built, marked
            // acknowledged so that client stops sending Join requests.
            peer.Send(new FacilityWire.Layout { consoles = consoles.Select(c => c.Anchor).ToArray(), acknowledged = true });
        }

        internal void ReceiveLayout(ConsoleAnchor[] anchors, bool acknowledged)
        {
            greeted |= acknowledged;
            // Consoles are built once, from the first non-empty layout; later layouts only update
            // the greeted flag.
            if (consoles.Count != 0 || anchors.Length == 0) return;
            // The index passed to each console is its position in the sorted survey order, which
            // matches on server and clients.
            for (int i = 0; i < anchors.Length; i++) consoles.Add(MaintenanceConsole.Create(transform, i, anchors[i]));
            RefreshScreens();
        }

        internal void RefreshScreens()
        {
            foreach (MaintenanceConsole console in consoles) console.Refresh();
            // Survey screens are visible only while the jam event has a console selected and its
            // survey flag set.
            bool flesh = Jam != null && Jam.State.console >= 0 && Jam.State.survey;
            foreach (SurveyFlesh screen in surveyScreens ?? Array.Empty<SurveyFlesh>())
                if (screen != null && screen.gameObject.activeSelf != flesh) screen.gameObject.SetActive(flesh);
            Jam?.RefreshMarkers();
        }
    }
}
