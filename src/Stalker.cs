/*
 * Runs a server-side state machine for a figure that appears during a power outage, creeps toward
 * the nearest player only while nobody sees it, and trips that player on contact. Every peer
 * measures its own camera frustum against the figure each frame and sends it to the server. The
 * host passes it in directly, and the server checks each report and stores it per player. The
 * server picks a site in a side room, then steps the figure, sends footstep events and broadcasts
 * each new pose. Clients only show that pose. Saved state waits in a pending field until the first
 * server tick of the next outage applies it. Ending the outage resets everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment;

/// <summary>
/// The stage fixes which fields mean anything: remaining respawn seconds for Respawning, and
/// position, yaw and movement timers for Visible.
/// </summary>
[Serializable]
public sealed class BlackoutStalkerSave
{
  public int stage;
  public int timingVersion;
  public Vector3 feet;
  public float yaw;
  public float respawnSeconds;
  public float unseenSeconds;
  public float stepCooldown;
  public int moves;
  public bool readyToMove;
  public string lastRoom;
}

// FacilityWire's deliberately narrow Stalker respawn/sighting hooks call the facility-owned state machine below.
[DefaultExecutionOrder(110)]
internal sealed class BlackoutStalker : MonoBehaviour
{
  /// <summary>
  /// Stage 0, the default pose, means no figure and no respawn timer.
  /// </summary>
  internal const byte Visible = 1, Respawning = 2;
  internal const float Stride = 1.5f, StepInterval = 3.5f, BriefUnseenDelay = .5f;
  /// <summary>
  /// The stride grows by 1.4 times per completed move, capped at double. For moves 0, 1, 2 and 3
  /// the stride is 1.5, 2.1, 2.94 and 3.0 metres.
  /// </summary>
  const double StrideGrowth = 1.4;
  const double MaxStrideScale = 2.0;
  internal const float MinRespawn = 15f, MaxRespawn = 30f, Contact = .65f, BodyRadius = .24f, UnseenDelay = 15f;
  const int TimingVersion = 1;
  /// <summary>
  /// Camera reports older than 0.4 seconds are ignored. The spawn search also repeats at this
  /// interval.
  /// </summary>
  const double ViewLifetime = .4;
  /// <summary>
  /// Every sight ray shares this buffer. A full buffer may have dropped hits, so SeePoint then
  /// tests again with RaycastAll.
  /// </summary>
  static readonly RaycastHit[] viewHits = new RaycastHit[32];
  /// <summary>
  /// Five depths into the room times five lateral offsets give 25 candidate spawn points per side
  /// room.
  /// </summary>
  static readonly float[] roomDepths = { 1.15f, 1.8f, 2.7f, 3.7f, 4.65f }, roomOffsets = { 0, .8f, -.8f, 1.55f, -1.55f };
  // A stepping silhouette (torso, arms, both legs): one centered point is too small to be seen reliably.
  static readonly (float height, float half)[] silhouette = { (.96f, .055f), (.80f, .08f), (.63f, .14f), (.42f, .115f), (.20f, .095f), (.05f, .09f) };
  sealed class Observer { internal FacilityWire.StalkerView view; internal double receivedAt; }
  readonly Dictionary<Player, Observer> cameras = new();
  readonly List<Player> crew = new();
  readonly List<(string entrance, Vector3 position, Player witness)> possibleSpawns = new();
  readonly List<(Vector3 position, Player witness)> roomSites = new();
  /// <summary>
  /// A value of -1 means the unseen timer is not running, either because the figure was just seen
  /// or because there is no outage.
  /// </summary>
  double hiddenSince = -1;

  FacilityWire.StalkerPose pose;
  StalkerFigure figure;
  BlackoutStalkerSave saved;
  string lastRoom;
  bool outage, readyToMove, reportedVisible;
  int moves;
  double nextCheck, nextSearch, respawnAt, nextStepAt;
  float nextReport, nextFigure;

  void Update()
  {
    if (!Run.Active) { SetPose(default); return; }
    // A client builds the figure lazily. It retries at most every 0.25 seconds if creation does
    // not produce one.
    if (pose.stage == Visible && figure == null && Time.unscaledTime >= nextFigure)
    {
      nextFigure = Time.unscaledTime + .25f;
      figure = StalkerFigure.Create(transform, pose.height);
      PlaceFigure();
    }
  }

  void LateUpdate()
  {
    ReportView();
    // Every peer reports its view, but only the server moves the figure. Loading a scene or a save
    // pauses it.
    if (!Run.Active || !NetworkServer.active || NetworkServer.isLoadingScene || SaveManager.LoadInProgress) return;
    if (Hazards.PowerOut) ServerUpdate();
    else EndOutage();
  }

  void ReportView()
  {
    if (!Run.Active || !Hazards.PowerOut || !NetworkClient.ready || SaveManager.LoadInProgress) { reportedVisible = false; nextReport = 0; return; }
    var player = Player.Local; var camera = CanWatch(player) ? player.ViewCamera : null;
    // Orthographic maps/consoles have no perspective frustum.
    if (camera == null || !camera.isActiveAndEnabled || camera.orthographic) { reportedVisible = false; return; }
    FacilityWire.StalkerView view = new()
    {
      eye = camera.transform.position, rotation = camera.transform.rotation,
      halfHeight = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad), aspect = camera.aspect
    };
    bool visible = pose.stage == Visible && CanSee(view, pose.feet, pose.height);
    // A report goes out at once when visibility flips and is otherwise repeated every 0.05
    // seconds.
    if (visible == reportedVisible && Time.unscaledTime < nextReport) return;
    reportedVisible = visible; nextReport = Time.unscaledTime + .05f;
    if (NetworkServer.active) { if (!NetworkServer.isLoadingScene && FacilityWire.IsCrew(player.connectionToClient)) ReceiveView(player, view); }
    else NetworkClient.Send(view);
  }

  /// <summary>Store the latest frustum of each player.</summary>
  internal void ReceiveView(Player player, FacilityWire.StalkerView view)
  {
    // A quaternion dotted with itself gives its squared norm, so rotations far from unit length
    // are rejected. The negated comparisons also reject NaN, because every comparison with NaN is
    // false. The eye must lie within 3 metres of the player.
    float squaredNorm = Quaternion.Dot(view.rotation, view.rotation);
    if (!CanWatch(player) || !((view.eye - player.WorldPosition).sqrMagnitude <= 9) || !(squaredNorm >= .9f) || !(squaredNorm <= 1.1f) ||
        !(view.halfHeight > .05f) || !(view.halfHeight < 4) || !(view.aspect > .25f) || !(view.aspect < 8)) return;
    if (!cameras.TryGetValue(player, out var observed)) cameras.Add(player, observed = new());
    observed.view = view; observed.receivedAt = GameTime.Now;
    // A report that sees the figure counts as a sighting at once, without waiting for the next
    // server tick.
    if (pose.stage == Visible && CanSee(view, pose.feet, pose.height)) RecordSighting();
  }

  static bool CanWatch(Player player) => player != null && player.GetCharacter() != null && !player.IsAsleep && !player.IsDetached;
  static bool CanTrip(Player player) => !player.IsRagdolled && player.CurrentStation == null;

  static Vector3 Feet(Player player) => player.GetCharacter().transform.position;

  void ServerUpdate()
  {
    double now = GameTime.Now;
    // The first tick of an outage applies any pending loaded save.
    if (!outage) { outage = true; RestorePose(); }
    // A Respawning figure waits out its timer. After that its stage is still not Visible, so the
    // search branch below places it again.
    if ((pose.stage == Respawning && now < respawnAt) || now < nextCheck) return;
    nextCheck = now + .05; crew.Clear();
    foreach (var player in Player.All) if (CanWatch(player) && FacilityWire.IsCrew(player.connectionToClient)) crew.Add(player);
    if (crew.Count == 0) return;
    if (pose.stage != Visible)
    {
      if (now < nextSearch) return; nextSearch = now + ViewLifetime; FindSpawn(now); return;
    }
    // The target is the nearest crew member who can be tripped. The figure counts as seen if any
    // fresh view shows it, whoever that viewer is.
    Player target = null; float distance = float.PositiveInfinity; bool seen = false;
    foreach (var player in crew)
    {
      var delta = Feet(player) - pose.feet; float squared = delta.sqrMagnitude;
      if (squared < distance && CanTrip(player)) { target = player; distance = squared; }
      if (cameras.TryGetValue(player, out var observed) && now - observed.receivedAt <= ViewLifetime)
        seen |= CanSee(observed.view, pose.feet, pose.height);
    }
    if (!CanMove(now, seen) || target == null) return; var start = pose.feet;
    // If no usable step remains, the target is within reach, so only a trip is tried. After a real
    // step, clients hear footsteps from the starting point, and the pose is published unless the
    // trip already did that.
    if (!StepToward(target)) { TryTrip(target, now); return; } CompleteStep(now);
    FacilityWire.Broadcast(new FacilityWire.StalkerStep { from = start });
    if (!TryTrip(target, now)) Publish();
  }

  /// <summary>
  /// Example: after a sighting, readyToMove is true and the figure takes one step once it has gone
  /// unseen for more than 0.5 seconds. It then waits for another sighting, or after 15 unseen
  /// seconds it steps every 3.5 seconds.
  /// </summary>
  bool CanMove(double now, bool seen)
  {
    if (seen) { RecordSighting(); return false; }
    if (hiddenSince < 0) hiddenSince = now;
    double unseen = now - hiddenSince;
    if (unseen >= UnseenDelay) return now >= nextStepAt;
    return readyToMove && unseen > BriefUnseenDelay;
  }

  void CompleteStep(double now)
  {
    moves++; readyToMove = false;
    // The step interval applies only once the long unseen delay has passed. Steps triggered by a
    // sighting do not set it.
    if (now - hiddenSince >= UnseenDelay) nextStepAt = now + StepInterval;
  }

  void RecordSighting() { readyToMove = true; hiddenSince = -1; nextStepAt = 0; }

  void FindSpawn(double now)
  {
    var facility = Facility.Instance;
    if (facility == null || !facility.Surveyed) return;
    // The first crew member's character sets the figure's height for every candidate site.
    var height = StalkerFigure.StandingHeight(crew[0].GetCharacter()); if (height <= 0) return;
    possibleSpawns.Clear();
    foreach (var room in facility.SideRooms)
      if (room.IsOpen && FindRoomSite(room, height, now, out var site, out var witness))
        possibleSpawns.Add((PowerCutController.HierarchyPath(room.entrance.transform), site, witness));
    if (possibleSpawns.Count == 0) return;
    // Prefer a fresh origin room when one exists.
    if (possibleSpawns.Exists(site => site.entrance != lastRoom)) possibleSpawns.RemoveAll(site => site.entrance == lastRoom);
    var chosen = possibleSpawns[UnityEngine.Random.Range(0, possibleSpawns.Count)]; lastRoom = chosen.entrance;
    pose = new()
    {
      stage = Visible, feet = chosen.position, height = height,
      yaw = YawTo(Feet(chosen.witness) - chosen.position)
    };
    // Starting the unseen timer at spawn lets the first step follow half a second without a
    // sighting.
    readyToMove = true; moves = 0; hiddenSince = now; nextStepAt = 0; Publish();
  }

  bool FindRoomSite(Facility.AdjacentRoom room, float height, double now, out Vector3 site, out Player witness)
  {
    Vector3 threshold = room.threshold, outward = room.outward, lateral = Vector3.Cross(Vector3.up, outward); roomSites.Clear();
    foreach (float depth in roomDepths) foreach (float width in roomOffsets)
    {
      Vector3 candidate = threshold + outward * depth + lateral * width;
      // 1.8225 is 1.35 squared, so candidates within 1.35 metres of any crew member are skipped.
      if (crew.Any(player => (Feet(player) - candidate).sqrMagnitude < 1.8225f)) continue;
      if (!GroundedSite(candidate, threshold.y, height, out var grounded)) continue;
      // The path check starts 0.48 metres in from the threshold, so a site that is walled off from
      // the doorway is rejected.
      if (!ClearPath(threshold + outward * .48f, grounded, height)) continue;
      var viewer = crew.FirstOrDefault(player => cameras.TryGetValue(player, out var observed) &&
                                                 now - observed.receivedAt <= ViewLifetime && CanSee(observed.view, grounded, height));
      roomSites.Add((grounded, viewer));
    }
    if (roomSites.Count == 0) { site = default; witness = null; return false; }
    // Sites that someone can currently see are preferred. The witness sets the spawn facing, and
    // without one the figure faces the nearest crew member.
    if (roomSites.Exists(candidate => candidate.witness != null)) roomSites.RemoveAll(candidate => candidate.witness == null);
    var pick = roomSites[UnityEngine.Random.Range(0, roomSites.Count)]; site = pick.position;
    witness = pick.witness ?? crew.OrderBy(player => (Feet(player) - pick.position).sqrMagnitude).First();
    return true;
  }

  /// <summary>
  /// This tests a symmetric view pyramid. halfHeight is the tangent of half the vertical field of
  /// view, so the allowed offset grows with depth, and points nearer than 0.05 metres are rejected.
  /// </summary>
  internal static bool InFrame(FacilityWire.StalkerView view, Vector3 point)
  {
    var delta = point - view.eye; float depth = Vector3.Dot(view.rotation * Vector3.forward, delta);
    float limit = depth * view.halfHeight;
    return depth > .05f && Mathf.Abs(Vector3.Dot(view.rotation * Vector3.up, delta)) <= limit &&
           Mathf.Abs(Vector3.Dot(view.rotation * Vector3.right, delta)) <= limit * view.aspect;
  }

  static bool CanSee(FacilityWire.StalkerView view, Vector3 feet, float height)
  {
    // side is a horizontal vector, perpendicular to the line of sight and as long as the figure's
    // height. Example: at height 1.8 the (.63, .14) part sits at 1.134 metres, with edges 0.252
    // metres to either side. Any one of the 18 points being visible counts.
    var side = Facility.Flat(Vector3.Cross(Vector3.up, feet - view.eye)).normalized * height;
    // Check both edges of each skeletal silhouette height. A neighboring obstacle must hide every line from the camera.
    foreach (var part in silhouette)
    {
      Vector3 axis = feet + Vector3.up * (height * part.height), halfSide = side * part.half;
      if (SeePoint(view, axis) || SeePoint(view, axis + halfSide) || SeePoint(view, axis - halfSide)) return true;
    }
    return false;
  }

  static bool SeePoint(FacilityWire.StalkerView view, Vector3 point)
  {
    if (!InFrame(view, point)) return false;
    var to = point - view.eye; int hits = Physics.RaycastNonAlloc(view.eye, to.normalized, viewHits, to.magnitude, ~0, QueryTriggerInteraction.Ignore);
    if (hits == viewHits.Length) return PhysicalLine(view.eye, point);
    // Only colliders that Obstacle accepts block sight, so players and held items never hide the
    // figure.
    for (int i = 0; i < hits; i++) if (Obstacle(viewHits[i].collider)) return false;
    return true;
  }

  bool StepToward(Player target)
  {
    var raw = Facility.Flat(Feet(target) - pose.feet); float distance = raw.magnitude;
    float headroom = StepDistance(distance, moves);
    if (headroom <= .03f) return false; var direction = raw / distance; var origin = pose.feet;
    // Samples are spaced at most 0.32 metres apart. Example: a 1.5 metre headroom gives 5 samples
    // of 0.3 metres. Each sample is grounded against the previous height, so gentle slopes are
    // followed, and the first blocked sample ends the step at the last good point.
    int samples = Mathf.CeilToInt(headroom / .32f);
    for (int sample = 1; sample <= samples; sample++)
    {
      Vector3 site;
      if (!GroundedSite(pose.feet + direction * (headroom * sample / samples), origin.y, pose.height, out site) ||
          !ClearPath(origin, site, pose.height)) break;
      origin = site;
    }
    // Moving less than 3 centimetres (0.0009 is 0.03 squared) counts as no step.
    if ((origin - pose.feet).sqrMagnitude < .0009f) return false;
    pose.feet = origin;
    pose.yaw = YawTo(raw); return true;
  }

  internal static float StepDistance(float targetDistance, int previousMoves)
  {
    float scale = (float)Math.Min(MaxStrideScale, Math.Pow(StrideGrowth, Math.Max(0, previousMoves)));
    // The figure stops 0.37 metres short of the target's feet, which is inside the 0.65 metre
    // contact range. Example: a target 2 metres away gives a step of 1.63 metres.
    return Math.Min(Stride * scale, Math.Max(0, targetDistance - .37f));
  }

  bool TryTrip(Player player, double now)
  {
    var feet = Feet(player); var side = feet - pose.feet; var flat = Facility.Flat(side);
    // Contact needs the player within 0.65 metres horizontally and 0.6 metres vertically, with a
    // clear line at chest height.
    if (flat.sqrMagnitude > Contact * Contact || Mathf.Abs(side.y) > .60f ||
        !PhysicalLine(pose.feet + Vector3.up * .85f, feet + Vector3.up * .85f)) return false;
    // The push points from the figure toward the player and tilts slightly upward. When the two
    // overlap almost exactly, it follows the figure's facing instead.
    flat = flat.sqrMagnitude > .001f ? flat.normalized : Quaternion.Euler(0, pose.yaw, 0) * Vector3.forward;
    var impulse = (flat + Vector3.up * .13f).normalized * 60f;
    // With no floor within 0.4 metres of the player's height about 0.9 metres ahead, the push
    // becomes a weaker straight-up impulse.
    if (!Facility.FloorAt(feet + flat * .9f, feet.y, out var floor) || Mathf.Abs(floor.y - feet.y) > .4f) impulse = Vector3.up * 18;
    pose = new() { stage = Respawning }; respawnAt = now + UnityEngine.Random.Range(MinRespawn, MaxRespawn);
    // Only the tripped player's connection receives the trip message.
    player.connectionToClient.Send(new FacilityWire.StalkerTrip { playerId = player.netId, impulse = impulse, contact = feet + Vector3.up * .85f });
    Publish();
    return true;
  }

  static bool GroundedSite(Vector3 wanted, float level, float height, out Vector3 site)
  {
    // A missing floor or a long drop is not a stride target.
    if (!Facility.FloorAt(wanted, level, out site) || Mathf.Abs(site.y - level) > .36f) return false;
    // The capsule starts 0.34 metres above the floor, so low steps and floor clutter below that
    // height do not block a site.
    var bottom = site + Vector3.up * .34f;
    return !Physics.OverlapCapsule(bottom, site + Vector3.up * (height - BodyRadius), BodyRadius, ~0, QueryTriggerInteraction.Ignore).Any(Obstacle);
  }

  static bool ClearPath(Vector3 from, Vector3 to, float height)
  {
    // The floor at the midpoint must lie within 0.36 metres of the start height, which rejects
    // paths that cross a gap.
    var delta = to - from; if (!Facility.FloorAt((from + to) * .5f, from.y, out var middle) || Mathf.Abs(middle.y - from.y) > .36f) return false;
    return !Physics.CapsuleCastAll(from + Vector3.up * .34f, from + Vector3.up * (height - BodyRadius), BodyRadius, delta.normalized, delta.magnitude,
      ~0, QueryTriggerInteraction.Ignore).Any(hit => Obstacle(hit.collider));
  }

  static bool PhysicalLine(Vector3 from, Vector3 to)
  { var delta = to - from; return !Physics.RaycastAll(from, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore).Any(hit => Obstacle(hit.collider)); }
  /// <summary>
  /// Colliders that are not items block, and so do items nobody holds. Players and held items never
  /// block.
  /// </summary>
  static bool Obstacle(Collider collider) { if (collider == null || collider.GetComponentInParent<Player>() != null) return false; var item = collider.GetComponentInParent<HeldItem>(); return item == null || item.Holder == null; }

  /// <summary>
  /// The atan2 of x over z gives degrees clockwise from +Z, which matches Unity's Euler Y rotation.
  /// </summary>
  static float YawTo(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
  void Publish() { SetPose(pose); FacilityWire.Broadcast(pose); }
  internal void SendPose(NetworkConnectionToClient peer) => peer.Send(pose);

  /// <summary>
  /// The server already owns the authoritative pose, so echoed broadcasts are ignored there.
  /// </summary>
  internal void ReceivePose(FacilityWire.StalkerPose update) { if (!NetworkServer.active) SetPose(update); }
  internal void ReceiveStep(FacilityWire.StalkerStep step)
  { if (Hazards.PowerOut) StartCoroutine(StalkerFootsteps.Play(step.from, gameObject)); }

  void SetPose(FacilityWire.StalkerPose value)
  {
    pose = value;
    if (pose.stage == Visible) PlaceFigure();
    else if (figure != null) { figure.gameObject.SetActive(false); Destroy(figure.gameObject); figure = null; }
  }

  void PlaceFigure() { if (figure != null) figure.transform.SetPositionAndRotation(pose.feet, Quaternion.Euler(0, pose.yaw, 0)); }

  internal BlackoutStalkerSave Save()
  {
    // A loaded save that has not been applied yet is returned unchanged, so saving again before
    // the next outage keeps it.
    if (saved != null) return saved;
    if (pose.stage == 0) return null;
    return new()
    {
      stage = pose.stage, feet = pose.feet, yaw = pose.yaw, timingVersion = TimingVersion,
      readyToMove = readyToMove, lastRoom = lastRoom, moves = moves,
      respawnSeconds = pose.stage == Respawning ? (float)Math.Max(0, respawnAt - GameTime.Now) : 0,
      stepCooldown = pose.stage == Visible ? Mathf.Clamp((float)(nextStepAt - GameTime.Now), 0, StepInterval) : 0,
      unseenSeconds = pose.stage == Visible && hiddenSince >= 0 ? Mathf.Clamp((float)(GameTime.Now - hiddenSince), 0, UnseenDelay) : 0
    };
  }

  /// <summary>
  /// The reset runs before the save is stored, so the save applies through RestorePose on the next
  /// outage tick.
  /// </summary>
  internal void Load(BlackoutStalkerSave value) { EndOutage(); saved = value; }
  void RestorePose()
  {
    var value = saved; saved = null; if (value == null) return; lastRoom = value.lastRoom;
    if (value.stage == Respawning)
    {
      pose = new() { stage = Respawning };
      respawnAt = GameTime.Now + Mathf.Clamp(value.respawnSeconds, 0, MaxRespawn);
    }
    else if (value.stage == Visible)
    {
      float height = StalkerFigure.StandingHeight(null);
      // A saved position must lie within 1000 metres of the origin (1e6 is 1000 squared) and still
      // rest on clear floor. Otherwise the pose stays at stage 0 and a fresh spawn is searched.
      if (height > 0 && value.feet.sqrMagnitude < 1e6f && Mathf.Abs(value.yaw) <= 360 && GroundedSite(value.feet, value.feet.y, height, out var site))
      {
        pose = new() { stage = Visible, feet = site, yaw = value.yaw, height = height };
        RestoreMovement(value, GameTime.Now);
      }
    }
    Publish();
  }

  void RestoreMovement(BlackoutStalkerSave value, double now)
  {
    float unseen = Mathf.Clamp(value.unseenSeconds, 0, UnseenDelay);
    // For saves with a timingVersion below 1, readiness is taken from whether the long unseen
    // delay had not yet run out.
    readyToMove = value.timingVersion >= TimingVersion ? value.readyToMove : unseen < UnseenDelay;
    moves = Math.Max(0, value.moves);
    // The unseen timer is backdated, so time the figure had already gone unseen still counts.
    hiddenSince = now - unseen; nextStepAt = now + Mathf.Clamp(value.stepCooldown, 0, StepInterval);
  }

  internal void EndOutage()
  {
    // A second call does nothing once the state is already idle.
    if (!outage && pose.stage == 0) return;
    outage = readyToMove = reportedVisible = false;
    hiddenSince = -1; nextCheck = nextSearch = respawnAt = nextStepAt = 0; moves = 0; lastRoom = null;
    // Publishing the default pose tells every client to remove the figure.
    cameras.Clear(); pose = default; Publish();
  }
}

/// <summary>
/// When the power cut ends on the server, the figure and all its timers are reset.
/// </summary>
[HarmonyPatch(typeof(PowerCutEvent), "OnServerEnd")]
internal static class ClearBlackoutStalker
{
  static void Postfix()
  {
    if (Run.Active) Facility.Instance?.Stalker?.EndOutage();
  }
}
