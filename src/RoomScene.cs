/*
 * Works out which doors lead into robot work areas of a loaded scene and which original geometry
 * branches must survive, and keeps both in static sets that other code queries through
 * IsWorkbotDoor, IsInWorkbotArea and KeepsGeometry. Capture must run for a scene before those
 * queries. It gathers doors from work-order steps, fleet pads, garage terminals, wall sections and
 * their signs, and falls back to a tool-rack proximity guess when no section door qualifies. Done
 * drops only the geometry set, while Clear drops the doors and the dormitory door. All name tests
 * go through WorkbotName on the key produced by NameKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;
using TMPro;

namespace EndlessContainment
{
    /// <summary>
    /// Marks the authored entrance for each bot work area. Geometry remains untouched.
    /// </summary>
    internal static partial class RoomScene
    {
        /// <summary>
        /// Holds doors found by explicit evidence during Capture. IsWorkbotDoor also accepts doors
        /// whose id or ancestor names match, so this set need not contain those.
        /// </summary>
        private static readonly HashSet<Door> workbotDoors = new HashSet<Door>();
        /// <summary>
        /// Holds every ancestor of each retained StoryOnly location, so KeepsGeometry answers true
        /// for whole parent chains and not just the marked object.
        /// </summary>
        private static readonly HashSet<GameObject> roomGeometry = new HashSet<GameObject>();
        /// <summary>
        /// These are reflection handles to private members of game types. Capture reads them per
        /// instance and treats null results as absent.
        /// </summary>
        private static readonly FieldInfo pads = Members.Field<BotFleetManager>("pads");
        private static readonly FieldInfo bayDoors = Members.Field<GarageTerminal>("_doors");
        private static readonly FieldInfo priceProvider = Members.Field<GarageTerminal>("_priceProvider");
        private static readonly FieldInfo workOrders = Members.Field<DailyTaskManager>("_track");
        private static readonly FieldInfo quartersLobby = Members.Field<BreakManager>("_quartersLobbyDoor");
        private static readonly MethodInfo ensureTrack = Members.Method<DailyTaskManager>("EnsureTrackLoaded");
        /// <summary>
        /// WorkbotName joins each suffix with "bot" or "bots". For example, "botbay" matches, and
        /// "robotgarage" also matches because it contains "botgarage".
        /// </summary>
        private static readonly string[] workbotAreas = { "storage", "depot", "bay", "room", "garage", "cage" };
        /// <summary>
        /// IsDormitoryDoor uses this door to exclude it from every workbot test, even when it sits
        /// in workbotDoors or has a matching name.
        /// </summary>
        private static GarageDoor dormitoryDoor;

        internal static void Capture(Scene scene)
        {
            // Both sets are reset so that doors or geometry from a previously captured scene do
            // not carry over.
            workbotDoors.Clear();
            roomGeometry.Clear();
            // Takes the first non-null quarters-lobby door from any BreakManager, and stays null
            // when the scene has none.
            dormitoryDoor = Members.InScene<BreakManager>(scene)
                .Select((BreakManager manager) => (GarageDoor)quartersLobby.GetValue(manager))
                .FirstOrDefault((GarageDoor door) => door != null);
            // The array is materialized once because the section pass, the fallback check and
            // FindDoorBehindRack all iterate it.
            LabWallSection[] sections = Members.InScene<LabWallSection>(scene).ToArray();
            // The comparison is ordinal, so a door id must match a step id exactly, including
            // case.
            HashSet<string> stepDoorIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (DailyTaskManager manager in Members.InScene<DailyTaskManager>(scene))
            {
                WorkOrderTrack track = (WorkOrderTrack)workOrders.GetValue(manager);
                // When the track field is not loaded yet, the manager's own load method is invoked
                // and the field is read again. If it is still null, that manager contributes no
                // ids.
                if (track == null)
                {
                    ensureTrack.Invoke(manager, null);
                    track = (WorkOrderTrack)workOrders.GetValue(manager);
                }
                if (track != null)
                {
                    stepDoorIds.UnionWith(WorkbotDoorIds(track.steps));
                }
            }
            foreach (Door door in Members.InScene<Door>(scene))
            {
                if (!string.IsNullOrEmpty(door.DoorId) && stepDoorIds.Contains(door.DoorId))
                {
                    workbotDoors.Add(door);
                }
            }

            foreach (BotFleetManager manager in Members.InScene<BotFleetManager>(scene))
            {
                // A null pads array is treated as empty. A null pad passes null to RememberDoors,
                // which returns without adding anything.
                foreach (BotFleetManager.Pad pad in (BotFleetManager.Pad[])pads.GetValue(manager)
                    ?? Array.Empty<BotFleetManager.Pad>())
                {
                    RememberDoors(pad?.terminal);
                }
            }
            foreach (GarageTerminal terminal in Members.InScene<GarageTerminal>(scene))
            {
                // A terminal counts when a fleet manager prices it, its id reads as workbot, or it
                // sits under a workbot-named ancestor.
                if (priceProvider.GetValue(terminal) is BotFleetManager
                    || WorkbotName(terminal.TerminalId)
                    || InWorkbotBranch(terminal.transform))
                {
                    RememberDoors(terminal);
                }
            }
            foreach (LabWallSection section in sections)
            {
                Door door = Facility.SectionDoor(section);
                GameObject sign = Facility.SectionSign(section);
                // A section door counts when the section name matches or when its sign matches by
                // object name, localized text id, or displayed TMP text.
                if (door != null && (WorkbotName(section.name) || (sign != null && HasWorkbotSign(sign))))
                {
                    workbotDoors.Add(door);
                }
            }
            // The fallback runs only when no section door passes the full IsWorkbotDoor test,
            // which includes the set, the id and the ancestor names, not just the section pass
            // above.
            if (!sections.Any((LabWallSection section) => IsWorkbotDoor(Facility.SectionDoor(section))))
            {
                FindDoorBehindRack(scene, sections);
            }
            // Collects ids, or object names for doors without an id, for logging only. Distinct
            // collapses doors that share an id.
            string[] found = Members.InScene<Door>(scene)
                .Where(IsWorkbotDoor)
                .Select((Door door) => string.IsNullOrWhiteSpace(door.DoorId) ? door.name : door.DoorId)
                .Distinct()
                .ToArray();
            if (found.Length == 0)
            {
                Plugin.Log.LogWarning("No authored workbot entrance was identified in this scene.");
            }
            else
            {
                Plugin.Log.LogInfo("Workbot entrances kept closed: " + string.Join(", ", found) + ".");
            }

            int retained = 0;
            foreach (StoryOnly location in Members.InScene<StoryOnly>(scene))
            {
                // Skips locations inside workbot branches, UI hierarchies (a Canvas or
                // RectTransform parent), and held items.
                if (InWorkbotBranch(location.transform)
                    || location.GetComponentInParent<Canvas>(true) != null
                    || location.GetComponentInParent<RectTransform>(true) != null
                    || location.GetComponentInParent<HeldItem>(true) != null)
                {
                    continue;
                }
                // A location is kept only if it has a static mesh or a solid static collider
                // somewhere below it, outside workbot branches.
                bool hasMesh = location.GetComponentsInChildren<MeshRenderer>(true).Any(ShellRenderer);
                bool hasCollider = location.GetComponentsInChildren<Collider>(true).Any(ShellCollider);
                if (!hasMesh && !hasCollider)
                {
                    continue;
                }
                // Walks up to the scene root so that every parent of the location is kept along
                // with it.
                for (Transform branch = location.transform; branch != null; branch = branch.parent)
                {
                    roomGeometry.Add(branch.gameObject);
                }
                retained++;
            }
            Plugin.Log.LogInfo("Preserving " + retained + " original facility geometry branches.");
        }

        /// <summary>Identifies door ids deliberately assigned to bot task storage.</summary>
        internal static IEnumerable<string> WorkbotDoorIds(WorkOrderStep[] steps)
        {
            // Runs lazily as an iterator. A null steps array, null steps, or steps without a
            // workbot unlock name yield nothing.
            foreach (WorkOrderStep step in steps ?? Array.Empty<WorkOrderStep>())
            {
                if (step != null && WorkbotName(step.unlockNameKey) && step.unlockGarageIds != null)
                {
                    foreach (string id in step.unlockGarageIds)
                    {
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            yield return id;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the sign's own name, then LocalizedText ids and TMP text on all children,
        /// including inactive ones.
        /// </summary>
        private static bool HasWorkbotSign(GameObject sign)
        {
            return WorkbotName(sign.name)
                || sign.GetComponentsInChildren<LocalizedText>(true)
                    .Any((LocalizedText label) => WorkbotName(label.Id))
                || sign.GetComponentsInChildren<TMP_Text>(true)
                    .Any((TMP_Text label) => WorkbotName(label.text));
        }

        /// <summary>
        /// Reads the terminal's private door list. A null terminal, or a field value that is not a
        /// List&lt;Door&gt;, adds nothing, and null entries are skipped.
        /// </summary>
        private static void RememberDoors(GarageTerminal terminal)
        {
            if (terminal == null || !(bayDoors.GetValue(terminal) is List<Door> doors))
            {
                return;
            }
            foreach (Door door in doors)
            {
                if (door != null)
                {
                    workbotDoors.Add(door);
                }
            }
        }

        /// <summary>
        /// Chooses the single section door whose doorway sits closest to any tool rack by
        /// RackDoorScore. It skips doors that do not open, the dormitory door, and doors whose id
        /// or name reads as another room. Only a strictly lower score replaces the best, so the
        /// first minimum wins. If every score is infinite, no door is added.
        /// </summary>
        private static void FindDoorBehindRack(Scene scene, IEnumerable<LabWallSection> sections)
        {
            ToolRackSpot[] racks = Members.InScene<ToolRackSpot>(scene).ToArray();
            Door bestDoor = null;
            float bestScore = float.PositiveInfinity;
            foreach (LabWallSection section in sections)
            {
                Door door = Facility.SectionDoor(section);
                if (!Facility.Opens(door) || IsDormitoryDoor(door) || IsOtherRoom(door.DoorId) || IsOtherRoom(door.name))
                {
                    continue;
                }
                Vector3 position = Facility.DoorwayPosition(door.transform, Facility.DoorwayCollider(door));
                Vector3 depth = Facility.Flat(door.transform.forward).normalized;
                // Unity's normalized returns zero for a near-zero vector, so this test rejects
                // doors without a usable horizontal facing.
                if (depth.sqrMagnitude < 0.5f)
                {
                    continue;
                }
                // This is the horizontal axis across the doorway, perpendicular to the facing.
                Vector3 lateral = Vector3.Cross(Vector3.up, depth);
                foreach (ToolRackSpot rack in racks)
                {
                    Vector3 to = rack.transform.position - position;
                    float score = RackDoorScore(Vector3.Dot(to, depth), Vector3.Dot(to, lateral), to.y);
                    if (score < bestScore)
                    {
                        bestDoor = door;
                        bestScore = score;
                    }
                }
            }
            if (bestDoor != null)
            {
                workbotDoors.Add(bestDoor);
            }
        }

        /// <summary>Small positive scores are closer and therefore win.</summary>
        internal static float RackDoorScore(float depth, float across, float elevation)
        {
            // Out-of-range offsets score infinity. Otherwise sideways offset weighs about 5.7
            // times as much as depth. For example, depth 2, across 0.5 and elevation 1 give 0.5*2
            // + 2*0.35 = 1.7, while across 1.3 gives infinity.
            return Mathf.Abs(depth) > 3f
                || Mathf.Abs(across) > 1.25f
                || Mathf.Abs(elevation) > 2.5f
                    ? float.PositiveInfinity
                    : Mathf.Abs(across) * 2f + Mathf.Abs(depth) * 0.35f;
        }

        /// <summary>
        /// Does substring checks on the normalized key, so any name containing one of these words
        /// counts.
        /// </summary>
        private static bool IsOtherRoom(string value)
        {
            string key = NameKey(value);
            return key.Contains("shop") || key.Contains("vehicle")
                || key.Contains("cart") || key.Contains("quarters")
                || key.Contains("deposits");
        }

        /// <summary>
        /// A renderer counts only with a shared mesh on its MeshFilter, no Rigidbody in its parents
        /// (inactive ones included), and no workbot ancestor.
        /// </summary>
        private static bool ShellRenderer(MeshRenderer mesh)
        {
            return mesh != null
                && mesh.TryGetComponent(out MeshFilter filter)
                && filter.sharedMesh != null
                && mesh.GetComponentInParent<Rigidbody>(true) == null
                && !InWorkbotBranch(mesh.transform);
        }

        /// <summary>
        /// A collider counts only when it is a solid, non-trigger collider not attached to a
        /// Rigidbody and not under a workbot ancestor.
        /// </summary>
        private static bool ShellCollider(Collider collider)
        {
            return collider != null
                && !collider.isTrigger
                && collider.attachedRigidbody == null
                && !InWorkbotBranch(collider.transform);
        }

        internal static bool WorkbotName(string value)
        {
            string key = NameKey(value);
            // "workbot" and "dronebay" match anywhere in the key, while bot, bots, robot and
            // robots must equal the whole key. That is why "botanist" does not match.
            return key.Contains("workbot") || key.Contains("dronebay")
                || key == "bot" || key == "bots" || key == "robot" || key == "robots"
                || workbotAreas.Any((string area) => key.Contains("bot" + area) || key.Contains("bots" + area));
        }

        /// <summary>
        /// Lower-case letters and digits of the name only, so "_BaseMap" gives "basemap"; null gives "".
        /// </summary>
        internal static string NameKey(string value)
        {
            return new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Tests the transform itself and every ancestor up to the root.
        /// </summary>
        private static bool InWorkbotBranch(Transform transform)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (WorkbotName(current.name))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsDormitoryDoor(Door door)
        {
            // Compares by reference, so a null door never matches even while dormitoryDoor is
            // null.
            return door != null && ReferenceEquals(door, dormitoryDoor);
        }

        internal static bool IsWorkbotDoor(Door door)
        {
            // The dormitory door is excluded before any other test, so it never counts even if it
            // is in workbotDoors.
            return door != null
                && !IsDormitoryDoor(door)
                && (workbotDoors.Contains(door)
                    || WorkbotName(door.DoorId)
                    || InWorkbotBranch(door.transform));
        }

        internal static bool IsInWorkbotArea(Component component)
        {
            return component != null && InWorkbotBranch(component.transform);
        }

        internal static bool KeepsGeometry(GameObject gameObject)
        {
            return roomGeometry.Contains(gameObject);
        }

        /// <summary>
        /// Releases only the geometry set. Workbot doors remain queryable until Clear.
        /// </summary>
        internal static void Done()
        {
            roomGeometry.Clear();
        }

        /// <summary>
        /// Leaves roomGeometry untouched; Done and Capture handle that set.
        /// </summary>
        internal static void Clear()
        {
            workbotDoors.Clear();
            dormitoryDoor = null;
        }
    }
}
