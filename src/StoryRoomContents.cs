/*
 * Removes story-mode scanner furniture and egg pedestal assemblies from a loaded scene, while
 * keeping working stations and gameplay machines. Apply first disables shop and resource scanner
 * apps and records their non-working stations as inactive. It then builds a protected transform
 * set that stops every search. Candidate roots come from three sources: parent chains climbed from
 * scanners, resource gates and egg stands while their bounds fit a box around an anchor; name
 * matches; and desks under a control point or in the lab delivery aisle. Remove destroys only the
 * outermost candidates. The inactive set stays in static state for IsInactive until the next Apply
 * or Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EndlessContainment
{
    internal static class StoryRoomContents
    {
        /// <summary>
        /// Reflection handles to non-public fields; FindScanner reads keyboard and mouse, and Apply
        /// reads each gate's channel.
        /// </summary>
        private static readonly FieldInfo keyboardPoint = Members.Field<ComputerStation>("keyboardPoint");
        private static readonly FieldInfo resourceChannel = Members.Field<ScanScreenGate>("channel");
        private static readonly FieldInfo mouseObject = Members.Field<ComputerStation>("mouseObject");
        /// <summary>
        /// Stations whose apps were disabled and that are not in the working set; rebuilt by every
        /// Apply.
        /// </summary>
        private static readonly HashSet<InteractionStation> inactiveStations = new HashSet<InteractionStation>();

        /// <summary>
        /// Any station in workingStations keeps its whole subtree, because Protected adds all of
        /// its descendants.
        /// </summary>
        internal static void Apply(Scene scene, HashSet<ComputerStation> workingStations)
        {
            // Cleared first so stations from an earlier scene never count as inactive here.
            inactiveStations.Clear();
            var scanners = new List<ComputerStation>();
            foreach (var application in Members.InScene<ComputerApp>(scene))
            {
                // Only these four app types are handled; every other app keeps running.
                if (!(application is ResourceScannerApp || application is ShopApp || application is ToolboxShopApp ||
                      application is ScannerShopApp))
                {
                    continue;
                }

                // Searches parents including inactive ones, falling back to OwnerStation when the
                // app is not nested under a station.
                var station = application.GetComponentInParent<ComputerStation>(true);
                if (station == null)
                {
                    station = application.OwnerStation;
                }

                // Each matching app is disabled even on working stations or with no station; only
                // the removal steps below depend on the station.
                application.enabled = false;
                if (station == null || workingStations.Contains(station))
                {
                    continue;
                }

                inactiveStations.Add(station);
                // Only resource scanner stations seed FindScanner; shop stations are only marked
                // inactive.
                if (application is ResourceScannerApp)
                {
                    scanners.Add(station);
                }
            }

            // Built once and shared, so every upward climb below stops at the same protected
            // ancestors.
            var protectedObjects = Protected(scene, workingStations);
            var lab = Members.InScene<IncrementalLab>(scene).FirstOrDefault();
            var generator = Members.InScene<EggMeshGenerator>(scene).FirstOrDefault();

            var roots = new HashSet<Transform>();
            var eggRoots = new HashSet<Transform>();
            var controls = new List<Vector3>();

            // FindScanner also adds keyboard and mouse positions to controls, which the desk test
            // below uses.
            foreach (var scanner in scanners)
            {
                FindScanner(scanner, roots, protectedObjects, controls);
            }

            foreach (var gate in Members.InScene<ScanScreenGate>(scene))
            {
                // Only gates on the Resource channel count, and gates inside danger or survey apps
                // belong to those screens and are skipped.
                if ((ScanChannel)resourceChannel.GetValue(gate) != ScanChannel.Resource)
                {
                    continue;
                }

                var transform = gate.transform;
                if (transform.GetComponentInParent<DangerApp>(true) != null ||
                    transform.GetComponentInParent<SurveyApp>(true) != null)
                {
                    continue;
                }

                var point = gate.TryGetComponent<Renderer>(out var gateRenderer)
                    ? gateRenderer.bounds.center
                    : transform.position;
                var station = gate.GetComponentInParent<ComputerStation>(true);
                // Stations that are working or already handled as scanners are not searched again.
                // A gate with no station gets its own box: radius 3, from 3.7 below to 1.6 above
                // its point.
                if (station != null && !workingStations.Contains(station) && !scanners.Contains(station))
                {
                    inactiveStations.Add(station);
                    FindScanner(station, roots, protectedObjects, controls);
                }
                else if (station == null)
                {
                    FindAssembly(transform, point, 3f, 3.7f, 1.6f, roots, protectedObjects);
                }

                // Dropped 0.32 below the gate because Supports accepts points from 0.2 below to
                // 0.6 above a desk top, so a screen from 0.12 to 0.92 above a desk marks it. A
                // working station's screen marks no desk, so the desk it rests on stays.
                if (station == null || !workingStations.Contains(station))
                    controls.Add(point - Vector3.up * 0.32f);
            }

            // Materialised because the lambdas below read the stands and the loop after Remove
            // destroys them.
            var eggStands = Members.InScene<EggStand>(scene).ToArray();
            foreach (var stand in eggStands)
            {
                // For example, a stand of radius 1 and height 2 gives a box of radius 2.25,
                // reaching 3 below and 1.25 above its Axis.
                FindAssembly(stand.transform, stand.Axis, stand.Radius + 1.25f, stand.TopY - stand.BottomY + 1f, 1.25f,
                    eggRoots, protectedObjects);
            }

            foreach (var part in Members.InScene<Transform>(scene))
            {
                // Skips protected transforms and any transform that has a protected descendant.
                if (!Available(part, protectedObjects))
                {
                    continue;
                }

                // Both the object name and the shared mesh name are tested; MeshName returns an
                // empty string when there is no mesh.
                var meshName = MeshName(part);
                if (ScannerFurnitureName(part.name) || ScannerFurnitureName(meshName))
                {
                    // A scanner-named piece is taken only if it is compact, within 6 of a resource
                    // scanner station, or within 14 of the lab mat.
                    if (CompactFurniture(part) ||
                        scanners.Any(scanner => Near(part.position, scanner.transform.position, 6f)) ||
                        (lab != null && lab.Mat != null && Near(part.position, lab.Mat.position, 14f)))
                    {
                        roots.Add(part);
                    }
                }
                else if ((DeskName(part.name) || DeskName(meshName)) &&
                         part.TryGetComponent<Renderer>(out var desk) &&
                         (controls.Any(at => Supports(desk.bounds, at)) ||
                          (lab != null && lab.Mat != null && generator != null &&
                           part.GetComponentInParent<StoryOnly>(true) != null &&
                           InDeliveryAisle(desk.bounds, lab.Mat.position, generator.transform.position))))
                {
                    roots.Add(part);
                }

                // With no egg stands every egg-base name qualifies; otherwise the piece must lie
                // within the stand radius plus 4 of some stand's axis.
                if ((EggBaseName(part.name) || EggBaseName(meshName)) &&
                    (eggStands.Length == 0 ||
                     eggStands.Any(stand => Near(part.position, stand.Axis, stand.Radius + 4f))))
                {
                    eggRoots.Add(part);
                }
            }

            // The two sets are removed separately, so each count covers only its own set; a root
            // already destroyed by the first pass compares equal to null and is skipped.
            var removedScanners = Remove(roots);
            var removedEggs = Remove(eggRoots);
            // The stand component is destroyed even where its object survived; the null check
            // covers stands removed with their assembly.
            foreach (var stand in eggStands)
            {
                if (stand != null)
                {
                    UnityEngine.Object.DestroyImmediate(stand);
                }
            }

            foreach (var net in Members.InScene<ToolSafetyNet>(scene))
            {
                net.enabled = false;
            }

            Plugin.Log.LogInfo(
                $"Removed {removedScanners} Story scanner assemblies and {removedEggs} Story egg base assemblies.");
        }

        /// <summary>
        /// Working stations and the ProtectTree types keep every descendant, while Protect adds
        /// only the component's own transform. Because Available also rejects ancestors of
        /// protected transforms, a Protect object and all its parents survive, but its children
        /// stay removable.
        /// </summary>
        private static HashSet<Transform> Protected(Scene scene, HashSet<ComputerStation> workingStations)
        {
            var result = new HashSet<Transform>();
            foreach (var station in workingStations)
            {
                if (station != null)
                {
                    result.UnionWith(station.GetComponentsInChildren<Transform>(true));
                }
            }

            Protect<IncrementalLab>(scene, result);
            ProtectTree<EggChuck>(scene, result);
            ProtectTree<CashInMachine>(scene, result);
            ProtectTree<CollectorDepot>(scene, result);
            Protect<EggMeshGenerator>(scene, result);
            Protect<EggShellManager>(scene, result);
            Protect<ShopDelivery>(scene, result);
            Protect<EggTerrain>(scene, result);
            Protect<ShopDispenser>(scene, result);
            ProtectTree<ToolRecycler>(scene, result);
            Protect<UpgradeTerminal>(scene, result);
            Protect<LabWallSection>(scene, result);
            Protect<WorldEvent>(scene, result);
            Protect<Door>(scene, result);
            Protect<ToolRackSpot>(scene, result);
            ProtectTree<DangerApp>(scene, result);
            Protect<PipeLeak>(scene, result);

            var lab = Members.InScene<IncrementalLab>(scene).FirstOrDefault();
            // The lab mat and its children are always kept.
            if (lab != null && lab.Mat != null)
            {
                result.UnionWith(lab.Mat.GetComponentsInChildren<Transform>(true));
            }

            return result;
        }

        /// <summary>
        /// The anchor is the keyboard point if set, else the station. The station's parents are
        /// climbed within radius 3.25, from 3.5 below to 2.5 above. A keyboard or mouse within 2.5
        /// of the anchor becomes a control point and gets a smaller search of its own.
        /// </summary>
        private static void FindScanner(ComputerStation scanner, HashSet<Transform> tables,
            HashSet<Transform> protectedObjects, List<Vector3> controls)
        {
            var keyboard = (Transform)keyboardPoint.GetValue(scanner);
            var mouse = (Transform)mouseObject.GetValue(scanner);
            var anchor = keyboard != null ? keyboard.position : scanner.transform.position;
            FindAssembly(scanner.transform, anchor, 3.25f, 3.5f, 2.5f, tables, protectedObjects);
            foreach (var control in new[] { keyboard, mouse })
            {
                if (control == null || !Near(control.position, anchor, 2.5f))
                {
                    continue;
                }

                controls.Add(control.position);
                FindAssembly(control, control.position, 2.5f, 2.5f, 1.75f, tables, protectedObjects);
            }
        }

        private static string MeshName(Transform part)
        {
            return part.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh != null
                ? filter.sharedMesh.name
                : "";
        }

        /// <summary>
        /// Merges all non-degenerate renderer bounds under root, including inactive ones, and
        /// accepts a footprint up to 5.2 by 5.2 and a height up to 4; with no renderers it returns
        /// false.
        /// </summary>
        private static bool CompactFurniture(Transform root)
        {
            var bounds = root.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.bounds)
                .Where(bound => bound.size.sqrMagnitude > 0.0001f).ToArray();
            if (bounds.Length == 0)
            {
                return false;
            }

            // Starting from the first bound rather than a default Bounds keeps the world origin
            // out of the union.
            var total = bounds[0];
            foreach (var bound in bounds)
            {
                total.Encapsulate(bound);
            }

            return total.size.x <= 5.2f && total.size.z <= 5.2f && total.size.y <= 4f;
        }

        /// <summary>
        /// Matches either a fixed compound keyword, or scanner or scanning together with a
        /// furniture word; a key with scanner and pedestal matches, but scanner alone does not.
        /// </summary>
        internal static bool ScannerFurnitureName(string name)
        {
            var key = RoomScene.NameKey(name);
            return key.Contains("resourcescanner") || key.Contains("resourcescanrig") || key.Contains("surveytable") ||
                   key.Contains("surveydesk") || key.Contains("surveystation") || key.Contains("surveyconsole") ||
                   key.Contains("scantable") || key.Contains("scandesk") || (key.Contains("scanner") &&
                                                                             (key.Contains("table") || key.Contains("desk") ||
                                                                              key.Contains("console") ||
                                                                              key.Contains("station") ||
                                                                              key.Contains("pedestal") ||
                                                                              key.Contains("workbench"))) ||
                   (key.Contains("scanning") && (key.Contains("table") || key.Contains("desk") ||
                                                 key.Contains("console") || key.Contains("station") ||
                                                 key.Contains("pedestal") || key.Contains("workbench")));
        }

        /// <summary>
        /// Deliberately broad; Apply adds a spatial test before acting on it.
        /// </summary>
        private static bool DeskName(string name)
        {
            var key = RoomScene.NameKey(name);
            return key.Contains("desk") || key.Contains("table") || key.Contains("workbench");
        }

        /// <summary>
        /// The desk must be at most 4.25 by 4.25 and 2.4 tall. The control must lie within 0.2 of
        /// its footprint and between 0.2 below and 0.6 above its top; with the top at y 1.0, that
        /// is y 0.8 to 1.6.
        /// </summary>
        private static bool Supports(Bounds bounds, Vector3 control)
        {
            return bounds.size.x <= 4.25f && bounds.size.z <= 4.25f && bounds.size.y <= 2.4f &&
                   control.x >= bounds.min.x - 0.2f && control.x <= bounds.max.x + 0.2f &&
                   control.z >= bounds.min.z - 0.2f && control.z <= bounds.max.z + 0.2f &&
                   control.y >= bounds.max.y - 0.2f && control.y <= bounds.max.y + 0.6f;
        }

        /// <summary>
        /// Projects the desk centre onto the mat-to-egg direction. The desk must be 0.75 to 5.2
        /// ahead, at most 1.8 to the side, within the same size limits as Supports, and from 0.4
        /// below to 2.5 above the mat. A zero direction normalizes to zero and fails the first
        /// check; a desk 3 ahead and 1 aside qualifies, one 6 ahead does not.
        /// </summary>
        internal static bool InDeliveryAisle(Bounds bounds, Vector3 mat, Vector3 egg)
        {
            var direction = Facility.Flat(egg - mat).normalized;
            if (direction.sqrMagnitude < 0.5f)
            {
                return false;
            }

            var offset = Facility.Flat(bounds.center - mat);
            var forward = Vector3.Dot(offset, direction);
            var side = Mathf.Abs(Vector3.Dot(offset, Vector3.Cross(Vector3.up, direction)));
            return forward >= 0.75f && forward <= 5.2f && side <= 1.8f && bounds.size.x <= 4.25f &&
                   bounds.size.z <= 4.25f && bounds.size.y <= 2.4f &&
                   bounds.min.y >= mat.y - 0.4f && bounds.max.y <= mat.y + 2.5f;
        }

        internal static bool EggBaseName(string name)
        {
            var key = RoomScene.NameKey(name);
            return key.Contains("eggbase") || key.Contains("eggstand") || key.Contains("eggpedestal") ||
                   key.Contains("eggcradle") || key.Contains("eggplinth") || key.Contains("eggplatform") ||
                   key.Contains("eggholder") || key.Contains("eggtray");
        }

        private static void Protect<T>(Scene scene, HashSet<Transform> protectedObjects) where T : Component
        {
            foreach (var behaviour in Members.InScene<T>(scene))
            {
                protectedObjects.Add(behaviour.transform);
            }
        }

        /// <summary>
        /// Unlike Protect, this covers the whole subtree of each component.
        /// </summary>
        private static void ProtectTree<T>(Scene scene, HashSet<Transform> protectedObjects) where T : Component
        {
            foreach (var behaviour in Members.InScene<T>(scene))
            {
                protectedObjects.UnionWith(behaviour.GetComponentsInChildren<Transform>(true));
            }
        }

        /// <summary>
        /// A transform is unavailable when it is protected or any protected transform lies beneath
        /// it, since IsChildOf is also true for the transform itself; each call scans the whole
        /// set.
        /// </summary>
        private static bool Available(Transform part, HashSet<Transform> protectedObjects)
        {
            return !protectedObjects.Any(other => other == part || other.IsChildOf(part));
        }

        /// <summary>
        /// Compares squared lengths, so no square root is needed; a point exactly on the radius
        /// counts as near.
        /// </summary>
        private static bool Near(Vector3 position, Vector3 centre, float radius)
        {
            return (position - centre).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// The marker is added when available. Each parent is then added if all of its renderer and
        /// solid collider bounds fit the box. Parents with no bounds are passed over without ending
        /// the climb. The climb stops at a protected parent, at any bound outside the box, or at a
        /// subtree holding more than one InteractionStation or any HeldItem, so shared room roots
        /// are not taken.
        /// </summary>
        private static void FindAssembly(Transform marker, Vector3 anchor, float radius, float below, float above,
            HashSet<Transform> roots, HashSet<Transform> protectedObjects)
        {
            if (Available(marker, protectedObjects))
            {
                roots.Add(marker);
            }

            for (var parent = marker.parent; parent != null && Available(parent, protectedObjects);
                 parent = parent.parent)
            {
                var bounds = parent.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.bounds)
                    .Concat(parent.GetComponentsInChildren<Collider>(true)
                        .Where(collider => !collider.isTrigger).Select(collider => collider.bounds))
                    .Where(bound => bound.size.sqrMagnitude > 0.0001f).ToArray();
                if (bounds.Length == 0)
                {
                    continue;
                }

                if (bounds.Any(bound => !Fits(bound, anchor, radius, below, above)) ||
                    parent.GetComponentsInChildren<InteractionStation>(true).Length > 1 ||
                    parent.GetComponentsInChildren<HeldItem>(true).Length > 0)
                {
                    break;
                }

                roots.Add(parent);
            }
        }

        /// <summary>
        /// The bound must lie wholly inside the box; with anchor y 1, below 3.5 and above 2.5, it
        /// must stay between -2.5 and 3.5.
        /// </summary>
        private static bool Fits(Bounds bounds, Vector3 anchor, float radius, float below, float above)
        {
            return bounds.min.x >= anchor.x - radius && bounds.max.x <= anchor.x + radius &&
                   bounds.min.z >= anchor.z - radius && bounds.max.z <= anchor.z + radius &&
                   bounds.min.y >= anchor.y - below && bounds.max.y <= anchor.y + above;
        }

        /// <summary>
        /// Keeps only roots with no other root above them, so one destroy takes all nested
        /// candidates; the count is of these outermost roots.
        /// </summary>
        private static int Remove(HashSet<Transform> roots)
        {
            var distinct = roots.Where(root => root != null &&
                                               !roots.Any(other =>
                                                   other != null && other != root && root.IsChildOf(other)))
                .ToArray();
            foreach (var root in distinct)
            {
                if (root != null)
                {
                    Plugin.Log.LogDebug($"Removed Story fixture {root.name}.");
                    UnityEngine.Object.DestroyImmediate(root.gameObject);
                }
            }

            return distinct.Length;
        }

        /// <summary>
        /// Golf cart driver seats always count as inactive, alongside the stations recorded by
        /// Apply.
        /// </summary>
        internal static bool IsInactive(InteractionStation station)
        {
            return station is GolfCartDriverSeat || inactiveStations.Contains(station);
        }


        internal static void Clear()
        {
            inactiveStations.Clear();
        }
    }
}
