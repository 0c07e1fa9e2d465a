/*
 * Builds and checks a 4x4 rotating-tile puzzle packed into a single ulong, and runs the event
 * around it. On the server, BeginPuzzle picks a console and the boxes to disable, and Handle takes
 * open, leave and rotate requests from the one operator. A solving turn ends the owning event.
 * Every change bumps a revision and is broadcast through Publish; clients adopt it in Receive,
 * draw it in DrawOverlay and keep HUD markers in step in RefreshMarkers. Save and Load hold a jam
 * across sessions, and ResumeIfReady replays it once the facility is surveyed and no other event
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EndlessContainment
{
    // This event keeps a sampled subset of the deposit boxes down until a crew
    // member reconnects the conveyor at the marked maintenance console.
    internal static class ConveyorPuzzle
    {
        /// <summary>
        /// Cells are indexed row * Size + column, so Inlet 4 is row 1, column 0 and Outlet 11 is
        /// row 2, column 3.
        /// </summary>
        internal const int Size = 4, Cells = 16, Inlet = 4, Outlet = 11;
        /// <summary>
        /// Each cell stores these four port bits in its own nibble; 16 cells times 4 bits fill the
        /// 64-bit board exactly.
        /// </summary>
        private const int North = 1, East = 2, South = 4, West = 8;

        /// <summary>
        /// Carves one west-to-east path column by column, fills the remaining cells with random
        /// straight or corner tiles, then scrambles every tile with 0 to 3 quarter turns.
        /// </summary>
        internal static ulong Create(int seed)
        {
            LayoutRandom routeChoices = new LayoutRandom(seed, 0);
            int[] route = new int[Cells]; int column = 0, row = 1;
            route[Inlet] = West;
            while (column < Size)
            {
                // The last column must end on row 2 so the path reaches the outlet. For example,
                // if column 0 draws target 3, cell 4 gains South, cell 8 gains North and South,
                // and cell 12 gains North and then East.
                int target = column == Size - 1 ? 2 : routeChoices.Index(Size);
                while (row != target)
                {
                    bool down = target > row;
                    route[row * Size + column] |= down ? South : North;
                    row += down ? 1 : -1;
                    route[row * Size + column] |= down ? North : South;
                }
                // The East bit on the last column's row-2 cell is what faces the outlet side that
                // IsSolved checks.
                route[row * Size + column] |= East; column++;
                if (column != Size) route[row * Size + column] |= West;
            }
            ulong board = 0;
            for (int i = 0; i < Cells; i++)
            {
                // Cells off the path get an arbitrary straight or corner piece. The random
                // rotation below can turn these into usable connectors.
                int ports = route[i] == 0 ? (routeChoices.Index(2) == 0 ? (North | South) : (North | East)) : route[i];
                board |= (ulong)ports << (i * 4);
                for (int turns = routeChoices.Index(Size); turns > 0; turns--) board = Rotate(board, i);
            }
            // A scramble that happens to leave the board solved turns the inlet tile at least once
            // until it no longer faces west. IsSolved then fails on the returned board.
            if (IsSolved(board))
                do board = Rotate(board, Inlet); while ((Ports(board, Inlet) & West) != 0);
            return board;
        }
        internal static int Ports(ulong board, int i) => (int)((board >> (i * 4)) & 0xF);
        /// <summary>
        /// Shifting the nibble left with wraparound is a clockwise quarter turn. For example, N|E
        /// (3) becomes E|S (6), and W (8) wraps to N (1).
        /// </summary>
        internal static ulong Rotate(ulong board, int i)
        { int p = Ports(board, i); return (board & ~(0xFUL << (i * 4))) | ((ulong)(((p << 1) & 0xF) | (p >> 3)) << (i * 4)); }
        /// <summary>
        /// Flood fill over bitmasks. Two cells connect only when each faces the other, and the edge
        /// guards stop wrapping between rows or off the grid.
        /// </summary>
        internal static bool IsSolved(ulong board)
        {
            if ((Ports(board, Inlet) & West) == 0 || (Ports(board, Outlet) & East) == 0) return false;
            // The starting frontier of 16 is 1 << 4, the bit for the inlet cell.
            int seen = 0, frontier = 1 << Inlet;
            while (frontier != 0)
            {
                // Takes the lowest pending cell. It always exists because frontier is non-zero
                // here.
                int i = 0; while ((frontier & (1 << i)) == 0) i++;
                frontier &= ~(1 << i); seen |= 1 << i;
                if (i == Outlet) return true;
                int p = Ports(board, i);
                if (i >= Size && (p & North) != 0 && (Ports(board, i - Size) & South) != 0) frontier |= 1 << (i - Size);
                if (i % Size < Size - 1 && (p & East) != 0 && (Ports(board, i + 1) & West) != 0) frontier |= 1 << (i + 1);
                if (i < Cells - Size && (p & South) != 0 && (Ports(board, i + Size) & North) != 0) frontier |= 1 << (i + Size);
                if (i % Size > 0 && (p & West) != 0 && (Ports(board, i - 1) & East) != 0) frontier |= 1 << (i - 1);
                // Removing already-seen cells stops the loop from cycling; it ends when no new
                // connected cells remain.
                frontier &= ~seen;
            }
            return false;
        }
    }

    [Serializable] public sealed class ConveyorJamSave
    {
        /// <summary>
        /// board holds the ulong as invariant decimal text. room and position locate the console so
        /// a reload matches it by place, not by list index. When stations is null, a single station
        /// from 0 to 255 is used instead.
        /// </summary>
        public string room; public Vector3 position; public int station; public byte[] stations; public bool survey; public string board;
    }

    internal sealed class ConveyorJamEvent : WorldEvent
    {
        /// <summary>
        /// Private members of CashInMachine are reached by reflection: its list of active sales,
        /// the method that stops one by index, and each sale's origin machine.
        /// </summary>
        private static readonly FieldInfo sellers = Members.Field<CashInMachine>("_sellers");
        private static readonly MethodInfo stopSale = Members.Method<CashInMachine>("ServerStop");
        private static readonly FieldInfo saleOrigin = AccessTools.Field(AccessTools.Inner(typeof(CashInMachine), "Seller"), "origin");
        /// <summary>
        /// A console index of -1 means no puzzle is active; IsJammed, Save and Handle all test for
        /// it.
        /// </summary>
        private FacilityWire.Jam state = new FacilityWire.Jam { console = -1 };
        /// <summary>
        /// operatorPeer is the one connection holding the console. canTurnAt is the earliest
        /// unscaled time another rotation is accepted.
        /// </summary>
        private NetworkConnectionToClient operatorPeer; private float canTurnAt;
        /// <summary>
        /// restore holds loaded save data until BeginPuzzle consumes it or ResumeIfReady drops it.
        /// </summary>
        private ConveyorJamSave restore;
        /// <summary>
        /// owner is the event that began the current puzzle, this one or another, and only that
        /// event may end it. pendingPanel is the console this client asked to open.
        /// </summary>
        private WorldEvent owner; private int pendingPanel = -1;
        private static readonly Color MarkerColor = new Color(1f, 0.74f, 0.32f);
        /// <summary>
        /// Marker keys this client currently shows, so later refreshes clear only what is no longer
        /// wanted.
        /// </summary>
        private readonly HashSet<string> waypoints = new HashSet<string>();

        internal FacilityWire.Jam State => state;

        /// <summary>
        /// A box counts as jammed only during an active run while a puzzle is up and the box's
        /// index is in the chosen stations.
        /// </summary>
        internal static bool IsJammed(CashInMachine machine)
        {
            if (machine == null || !Run.Active) return false;
            ConveyorJamEvent jam = Facility.Instance?.Jam;
            return jam != null && jam.state.console >= 0 && jam.state.stations != null && Array.IndexOf(jam.state.stations, machine.Index) >= 0;
        }
        public override float LeadInSeconds => 0.25f;
        public override bool ServerCanRun() => Facility.Instance != null && Facility.Instance.Consoles.Count > 0 && CashInMachine.All.Any(m => m != null && m.isActiveAndEnabled);
        protected override void OnServerBegin() => BeginPuzzle(this, false);

        /// <summary>
        /// Minimum is half the boxes rounded up, and at least 1. Maximum is three quarters rounded
        /// down, but never below the minimum. For example, 4 boxes gives 2 to 3, 3 boxes gives 2 to
        /// 2, 1 box gives 1 to 1, and 0 gives 0 to 0.
        /// </summary>
        internal static (int minimum, int maximum) BreakdownRange(int boxes) =>
            boxes <= 0 ? (0, 0) : ((Math.Max(1, (boxes + 1) / 2)), Math.Max(Math.Max(1, (boxes + 1) / 2), boxes * 3 / 4));

        /// <summary>
        /// In survey mode no boxes are disabled, so active boxes are not required.
        /// </summary>
        internal void BeginPuzzle(WorldEvent eventOwner, bool survey)
        {
            var consoles = Facility.Instance.Consoles; var sources = CashInMachine.All.Where(m => m != null && m.isActiveAndEnabled).ToArray();
            if (consoles.Count == 0 || (!survey && sources.Length == 0)) return;
            // A save is reused only if its survey flag matches this start. It is consumed either
            // way, so a later start never sees it again.
            var restored = restore?.survey == survey ? restore : null; restore = null; owner = eventOwner;
            int panel = -1; ulong board = 0;
            // A saved board is kept only if it parses, is non-zero, is still unsolved, and a
            // console lies in the same room within 4 units, since 16 is the squared distance.
            if (restored != null && ulong.TryParse(restored.board, out board) && board != 0 && !ConveyorPuzzle.IsSolved(board))
                for (int i = 0; i < consoles.Count; i++)
                    if (consoles[i].Anchor.room == restored.room && (consoles[i].Anchor.position - restored.position).sqrMagnitude <= 16f) { panel = i; break; }
            byte[] stations = Array.Empty<byte>();
            if (!survey)
            {
                // Saved box indices are filtered down to boxes that are still active, so vanished
                // boxes drop out.
                byte[] oldIndices = restored?.stations ?? (restored != null && restored.station >= 0 && restored.station <= byte.MaxValue ? new[] { (byte)restored.station } : Array.Empty<byte>());
                stations = sources.Where(m => Array.IndexOf(oldIndices, m.Index) >= 0).Select(m => m.Index).ToArray();
                if (stations.Length == 0)
                {
                    var range = BreakdownRange(sources.Length);
                    // Random.Range excludes its integer upper bound, hence the + 1.
                    int count = UnityEngine.Random.Range(range.minimum, range.maximum + 1);
                    // A partial Fisher-Yates shuffle: only the first count slots are randomised,
                    // and those become the jammed boxes.
                    for (int i = 0; i < count; i++) { int swap = UnityEngine.Random.Range(i, sources.Length); (sources[i], sources[swap]) = (sources[swap], sources[i]); }
                    stations = sources.Take(count).Select(m => m.Index).ToArray();
                }
            }
            // Revision continues from the previous state so clients and stale rotate requests can
            // tell the new puzzle apart. Without a matched saved console, both the console and the
            // board are fresh.
            state = new FacilityWire.Jam { console = panel >= 0 ? panel : UnityEngine.Random.Range(0, consoles.Count), survey = survey, stations = stations, revision = state.revision + 1, board = panel >= 0 ? board : ConveyorPuzzle.Create(UnityEngine.Random.Range(0, int.MaxValue)) };
            // Sales already running on a now-jammed box, or coming from one, are stopped at once.
            if (!survey) foreach (CashInMachine station in CashInMachine.All) if (station != null) StopInterruptedSales(station);
            Publish(); string room = consoles[state.console].Anchor.room;
            FacilityWire.Inform(survey ? "Survey Echo. Clear the marked maintenance puzzle in " + room + "." :
                stations.Length + (stations.Length == 1 ? " deposit box is" : " deposit boxes are") + " out of service. Repair them from the marked console in " + room + ".", false);
        }
        protected override void OnServerEnd() => EndPuzzle(this);
        /// <summary>
        /// A call from any event other than the owner is ignored, so a stale caller cannot reset a
        /// puzzle it did not start.
        /// </summary>
        internal void EndPuzzle(WorldEvent eventOwner) { if (owner != eventOwner) return; owner = null; state = new FacilityWire.Jam { console = -1, revision = state.revision + 1 }; operatorPeer = null; Publish(); }

        internal ConveyorJamSave Save()
        {
            // With no live puzzle, any pending unresumed save is returned, so it survives another
            // save.
            if (state.console < 0 || Facility.Instance == null || state.console >= Facility.Instance.Consoles.Count) return restore;
            var anchor = Facility.Instance.Consoles[state.console].Anchor;
            // station is written as -1, so a reload relies on the stations array.
            return new ConveyorJamSave { room = anchor.room, position = anchor.position, survey = state.survey, station = -1, stations = state.stations, board = state.board.ToString(CultureInfo.InvariantCulture) };
        }
        internal void Load(ConveyorJamSave saved) => restore = saved != null && ulong.TryParse(saved.board, out ulong board) && board != 0 ? saved : null;
        /// <summary>
        /// Resumes only after the facility is surveyed and while no other event is running. A
        /// survey jam is replayed through the facility's Echo event; any other jam is replayed
        /// through this event.
        /// </summary>
        internal void ResumeIfReady(EventDirector director)
        {
            if (restore == null || Facility.Instance == null || !Facility.Instance.Surveyed || director.RunningCount > 0) return;
            WorldEvent parent = restore.survey ? (WorldEvent)Facility.Instance.Echo : this;
            // A parent that cannot run now, or is not found in the director's list, discards the
            // save instead of retrying forever.
            if (parent == null || !parent.ServerCanRun()) { restore = null; return; }
            for (int i = 0; i < director.Events.Count; i++) if (director.Events[i] == parent) { Hazards.BeginImmediately(director, i); return; }
            restore = null;
        }
        private static void StopInterruptedSales(CashInMachine station)
        {
            var active = (System.Collections.IList)sellers.GetValue(station); bool jammed = IsJammed(station);
            // Walks backwards so indices still to visit stay valid if stopping a sale removes it.
            // A jammed station loses every sale; otherwise only sales whose origin box is jammed
            // are stopped, and only when the origin field was found.
            for (int i = active.Count - 1; i >= 0; i--) if (jammed || (saleOrigin != null && IsJammed((CashInMachine)saleOrigin.GetValue(active[i])))) stopSale.Invoke(station, new object[] { i });
        }

        public override void ServerTick() => TickPuzzle(this);
        internal void TickPuzzle(WorldEvent eventOwner)
        {
            // Once the puzzle is cleared or taken over by another owner, the ticking event ends
            // itself.
            if (state.console < 0 || owner != eventOwner) { EventDirector.instance?.ServerEnd(eventOwner); return; }
            if (operatorPeer == null) return;
            var player = operatorPeer.identity != null ? operatorPeer.identity.GetComponent<PlayerController>()?.player : null;
            // The operator is released when their connection is no longer ready or they can no
            // longer use the console, which frees it for someone else.
            if (!operatorPeer.isReady || !CanUseConsole(player)) Release();
        }
        private bool NearConsole(Player player) => Facility.Instance != null && state.console >= 0 && state.console < Facility.Instance.Consoles.Count
            && Facility.Instance.Consoles[state.console].CanReach(player);
        /// <summary>
        /// A player can use the console only when awake, not ragdolled, not at another station, and
        /// within the console's reach.
        /// </summary>
        private bool CanUseConsole(Player player) => player != null && !player.IsAsleep && !player.IsRagdolled && player.CurrentStation == null && NearConsole(player);
        internal void Handle(NetworkConnectionToClient peer, Player player, FacilityWire.Request request)
        {
            // Every request must name the active console, so clicks aimed at an old console after
            // a new puzzle starts are dropped.
            if (state.console < 0 || (long)request.subject != state.console) return;
            // Leaving is checked before usability, so an operator who wandered off can still
            // release the console.
            if (request.kind == FacilityWire.Action.LeaveConsole) { if (operatorPeer == peer) Release(); return; }
            if (!CanUseConsole(player)) return;
            if (request.kind == FacilityWire.Action.OpenConsole)
            {
                // Reopening by the current operator passes this check and simply publishes again.
                if (operatorPeer != null && operatorPeer != peer) { FacilityWire.To(peer, "Another crew member is using this console."); return; }
                operatorPeer = peer; state.operatorId = peer.identity.netId; Publish();
            }
            else
            {
                // The revision must match the latest one. A second click sent before the previous
                // turn's broadcast arrives carries an old revision and is dropped, as is any turn
                // within 0.12 s of the last.
                if (operatorPeer != peer || request.revision != state.revision || request.index < 0 || request.index >= ConveyorPuzzle.Cells || Time.unscaledTime < canTurnAt) return;
                canTurnAt = Time.unscaledTime + 0.12f; state.board = ConveyorPuzzle.Rotate(state.board, request.index); state.revision++;
                if (ConveyorPuzzle.IsSolved(state.board))
                {
                    FacilityWire.Inform(state.survey ? "The survey screens are clear." : "Deposit boxes are back in service.", false);
                    // On a solve, the owning event is ended and no state is published here. For
                    // this event, OnServerEnd calls EndPuzzle, which resets the state and
                    // publishes it.
                    if (owner != null) { EventDirector.instance?.ServerEnd(owner); return; }
                }
                else Publish();
            }
        }
        private void Release() { operatorPeer = null; state.operatorId = 0; Publish(); }
        /// <summary>
        /// Screens on this machine are refreshed directly, and the state goes to every client.
        /// </summary>
        private void Publish() { Facility.Instance?.RefreshScreens(); FacilityWire.Broadcast(state); }

        /// <summary>
        /// Client side only: keeps one marker above the active console and one above each jammed
        /// box, adding new keys and clearing the ones no longer wanted.
        /// </summary>
        internal void RefreshMarkers()
        {
            if (!NetworkClient.active || HudWaypoints.instance == null) return;
            var desired = new HashSet<string>();
            if (state.console >= 0 && Facility.Instance != null && state.console < Facility.Instance.Consoles.Count)
            {
                MaintenanceConsole panel = Facility.Instance.Consoles[state.console];
                Mark(desired, "ec-maintenance-" + state.console,
                    panel.transform.position + Vector3.up * 1.65f);
            }
            foreach (CashInMachine station in CashInMachine.All)
            {
                if (!IsJammed(station)) continue;
                DepositStationRig rig = station.GetComponent<DepositStationRig>();
                // The box's mouth is preferred when its rig provides one; otherwise the box's own
                // position is used.
                Vector3 target = rig != null && rig.Mouth != null ? rig.Mouth.position
                    : station.transform.position;
                Mark(desired, "ec-deposit-" + station.Index, target + Vector3.up * 0.8f);
            }
            // Stale keys are cleared first, then the set is trimmed to match, so the set and the
            // HUD stay in step.
            foreach (string key in waypoints)
                if (!desired.Contains(key)) HudWaypoints.Clear(key);
            waypoints.IntersectWith(desired);
        }
        private void Mark(HashSet<string> desired, string key, Vector3 position)
        {
            desired.Add(key);
            // An existing key is left where it is instead of being shown again.
            if (!waypoints.Add(key)) return;
            HudWaypoints.Show(key, position, 1f, MarkerColor, true);
        }
        private void OnDestroy()
        {
            // Clears every marker this instance still shows so none outlive it.
            foreach (string key in waypoints) HudWaypoints.Clear(key);
        }
        internal void SendState(NetworkConnectionToClient peer) => peer.Send(state);
        internal void Receive(FacilityWire.Jam message)
        {
            // Only a pure client adopts the message; on a host the server already holds this
            // state.
            if (!NetworkServer.active) { state = message; Facility.Instance?.RefreshScreens(); }
            // The puzzle view closes unless this client's player is the operator. It opens only
            // for the console this client asked for, and pendingPanel is reset so later broadcasts
            // do not reopen it.
            if (state.console < 0 || NetworkClient.localPlayer == null || state.operatorId != NetworkClient.localPlayer.netId) FacilityMenu.ClosePuzzle();
            else if (pendingPanel == state.console)
            {
                pendingPanel = -1;
                // If the view cannot open, the console is released so it is not held by an
                // operator who has no view.
                if (!FacilityMenu.EnterPuzzle()) LeaveLocal();
            }
        }
        /// <summary>
        /// The view is not opened here. Receive opens it once the server's broadcast names this
        /// player as operator.
        /// </summary>
        internal void OpenLocal(int panel) { pendingPanel = panel; FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.OpenConsole, subject = (ulong)panel }); }
        internal void LeaveLocal() { pendingPanel = -1; if (state.console >= 0) FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.LeaveConsole, subject = (ulong)state.console }); }

        /// <summary>
        /// Cell size is the smaller screen side divided by 11, clamped to 35–70 px. For example, on
        /// a 1080-pixel-tall screen the cell is 70, giving a 336 × 380 panel set against the right
        /// edge.
        /// </summary>
        internal void DrawOverlay(Action close)
        {
            float cell = Mathf.Clamp(Mathf.Min(Screen.width, Screen.height) / 11f, 35f, 70f), w = cell * ConveyorPuzzle.Size + 56f, h = cell * ConveyorPuzzle.Size + 100f;
            var rect = new Rect(Screen.width - w - 18f, (Screen.height - h) / 2f, w, h); GUI.Box(rect, "");
            GUI.Label(new Rect(rect.x + 14f, rect.y + 8f, w - 20f, 22f), state.survey ? "Survey maintenance" : "Conveyor maintenance");
            GUI.Label(new Rect(rect.x + 14f, rect.y + 29f, w - 20f, 22f), "Rotate tiles to join IN and OUT.");
            Vector2 origin = new Vector2(rect.x + 28f, rect.y + 56f);
            for (int i = 0; i < ConveyorPuzzle.Cells; i++)
            {
                var tile = new Rect(origin.x + (i % ConveyorPuzzle.Size) * cell, origin.y + (i / ConveyorPuzzle.Size) * cell, cell - 2f, cell - 2f);
                // Tiles are laid out row-major like the puzzle. Each click sends the revision the
                // client last saw, and the server drops it if it is stale.
                if (GUI.Button(tile, "")) FacilityWire.Send(new FacilityWire.Request { kind = FacilityWire.Action.RotateTile, index = i, subject = (ulong)state.console, revision = state.revision });
                DrawPipe(tile, ConveyorPuzzle.Ports(state.board, i));
            }
            // IN sits beside row 1 on the left edge, matching the inlet cell 4. OUT sits beside
            // row 2 on the right edge, matching the outlet cell 11.
            GUI.Label(new Rect(origin.x - 20f, origin.y + cell * 1.37f, 23f, 22f), "IN");
            GUI.Label(new Rect(origin.x + cell * ConveyorPuzzle.Size, origin.y + cell * 2.37f, 30f, 22f), "OUT");
            if (GUI.Button(new Rect(rect.x + 14f, rect.yMax - 34f, w - 28f, 26f), "Leave console")) close();
        }
        private static void DrawPipe(Rect rect, int ports)
        {
            Color old = GUI.color; GUI.color = new Color(0.32f, 0.84f, 0.69f);
            // The centre square is 30% of the tile wide and each arm is 15% wide. Arms for bits 1,
            // 2, 4 and 8 point up, right, down and left, matching North, East, South and West.
            float width = rect.width * 0.15f; Vector2 c = rect.center; var blank = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(c.x - width, c.y - width, width * 2f, width * 2f), blank);
            if ((ports & 1) != 0) GUI.DrawTexture(new Rect(c.x - width / 2f, rect.y, width, rect.height / 2f), blank);
            if ((ports & 2) != 0) GUI.DrawTexture(new Rect(c.x, c.y - width / 2f, rect.width / 2f, width), blank);
            if ((ports & 4) != 0) GUI.DrawTexture(new Rect(c.x - width / 2f, c.y, width, rect.height / 2f), blank);
            if ((ports & 8) != 0) GUI.DrawTexture(new Rect(rect.x, c.y - width / 2f, rect.width / 2f, width), blank);
            GUI.color = old;
        }
    }
}
