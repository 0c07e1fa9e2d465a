/*
 * Defines the add-on's network messages, a hand-written Mirror serializer for each one, and the
 * handlers that route them. Install must run before any message is sent, because it stores each
 * write/read pair in Mirror's Writer<T> and Reader<T> static slots. RegisterServer and
 * RegisterClient then hook up the handlers. Clients send one Request struct whose kind picks a
 * host handler in OnRequest, and only senders that pass IsCrew are routed. Host state comes back
 * through per-type client handlers, and each one ignores its message unless a run is active.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using System;
using System.Reflection;
using UnityEngine;

namespace EndlessContainment
{
    internal static partial class FacilityWire
    {
        /// <summary>
        /// Each value travels as a single byte, so its meaning depends on declaration order;
        /// reordering members changes which handler an incoming byte selects.
        /// </summary>
        internal enum Action : byte
        {
            Join, OpenConsole, RotateTile, LeaveConsole, PatchPipe, ChipShell, BuyRecolor, PickGrowth,
            MineTendril, ShredSpecimen, ReadHostSettings, EditHostSettings
        }

        /// <summary>
        /// Messages carry no field tags, so each reader must consume exactly the fields, types and
        /// order that its writer produced.
        /// </summary>
        internal static void Install()
        {
            // settingsCode is written and read only when kind is ReadHostSettings. Both sides
            // branch on the kind already handled, so every other request is one byte, two ints and
            // a ulong.
            Pair<Request>((w, m) =>
            {
                w.WriteByte((byte)m.kind); w.WriteInt(m.index); w.WriteInt(m.revision); w.WriteULong(m.subject);
                if (m.kind == Action.ReadHostSettings) w.WriteString(m.settingsCode);
            },
            r =>
            {
                var message = new Request { kind = (Action)r.ReadByte(), index = r.ReadInt(), revision = r.ReadInt(),
                                            subject = r.ReadULong() };
                if (message.kind == Action.ReadHostSettings) message.settingsCode = r.ReadString();
                return message;
            });
            Pair<Layout>((w, m) =>
            {
                // The console count is written as a single byte ahead of the entries.
                w.WriteBool(m.acknowledged); w.WriteByte((byte)m.consoles.Length);
                foreach (var c in m.consoles) { w.WriteVector3(c.position); w.WriteFloat(c.yaw); w.WriteString(c.room); }
            },
            r =>
            {
                var acknowledged = r.ReadBool(); var n = r.ReadByte();
                // The count is checked before the array is allocated; for example, a count byte of
                // 40 throws InvalidDataException instead of building a 40-entry layout.
                if (n > 32) throw new System.IO.InvalidDataException("Too many maintenance consoles.");
                var layout = new ConsoleAnchor[n];
                for (var i = 0; i < n; i++)
                    layout[i] = new ConsoleAnchor { position = r.ReadVector3(), yaw = r.ReadFloat(), room = r.ReadString() };
                return new Layout { consoles = layout, acknowledged = acknowledged };
            });
            Pair<Jam>((w, m) =>
            {
                w.WriteInt(m.console); w.WriteInt(m.revision); w.WriteBool(m.survey); w.WriteUInt(m.operatorId);
                w.WriteULong(m.board);
                // A null stations array is written as count 0. The reader always allocates, so the
                // receiver gets an empty array rather than null.
                var n = m.stations == null ? 0 : m.stations.Length; w.WriteByte((byte)n);
                for (var i = 0; i < n; i++) w.WriteByte(m.stations[i]);
            },
            r =>
            {
                // Object initializers evaluate in textual order, so the stations length byte is
                // read after board, which matches the writer.
                var m = new Jam { console = r.ReadInt(), revision = r.ReadInt(), survey = r.ReadBool(),
                                  operatorId = r.ReadUInt(), board = r.ReadULong(), stations = new byte[r.ReadByte()] };
                for (var i = 0; i < m.stations.Length; i++) m.stations[i] = r.ReadByte();
                return m;
            });
            Pair<Supply>((w, m) => { w.WriteInt(m.delivery); w.WriteInt(m.layers); w.WriteVector3(m.position); },
                r => new Supply { delivery = r.ReadInt(), layers = r.ReadInt(), position = r.ReadVector3() });
            Pair<ShopReceipt>((w, m) => w.WriteString(m.text), r => new ShopReceipt { text = r.ReadString() });
            Pair<Notice>((w, m) => { w.WriteString(m.text); w.WriteBool(m.chat); },
                r => new Notice { text = r.ReadString(), chat = r.ReadBool() });
            // Shake has no payload; the arrival of the message is the whole signal.
            Pair<Shake>((w, m) => { }, r => new Shake());
            Pair<HostSettings>((w, m) =>
            {
                w.WriteInt(m.agitation); w.WriteInt(m.sedation); w.WriteBool(m.toss);
                w.WriteUInt(m.available); w.WriteUInt(m.enabled);
                // Null multipliers are sent as count 0 and come back as an empty array; the count
                // is a ushort.
                var count = m.toolMultipliers != null ? m.toolMultipliers.Length : 0;
                w.WriteUShort((ushort)count);
                for (var i = 0; i < count; i++) w.WriteInt(m.toolMultipliers[i]);
            },
            r =>
            {
                var m = new HostSettings { agitation = r.ReadInt(), sedation = r.ReadInt(), toss = r.ReadBool(),
                                           available = r.ReadUInt(), enabled = r.ReadUInt() };
                var count = r.ReadUShort();
                // Each multiplier takes four bytes, so a count above the remaining bytes divided
                // by 4 cannot be satisfied. Together with the 512 cap, this bounds the allocation
                // before it happens. For example, 10 remaining bytes allow at most 2 entries.
                if (count > ToolAgitationSettings.MaxModels || count > r.Remaining / 4) throw new System.IO.InvalidDataException("Invalid tool settings count.");
                m.toolMultipliers = new int[count];
                for (var i = 0; i < count; i++) m.toolMultipliers[i] = r.ReadInt();
                return m;
            });
            Pair<StalkerView>((w, m) =>
            {
                w.WriteVector3(m.eye); w.WriteQuaternion(m.rotation); w.WriteFloat(m.halfHeight); w.WriteFloat(m.aspect);
            },
            r => new StalkerView
            { eye = r.ReadVector3(), rotation = r.ReadQuaternion(), halfHeight = r.ReadFloat(), aspect = r.ReadFloat() });
            Pair<StalkerPose>((w, m) =>
            {
                // Stage 1 is the only stage that carries a position. Other stages send one byte,
                // and the reader leaves feet, yaw and height at their defaults.
                w.WriteByte(m.stage);
                if (m.stage != BlackoutStalker.Visible) return;
                w.WriteVector3(m.feet); w.WriteFloat(m.yaw); w.WriteFloat(m.height);
            },
            r =>
            {
                var pose = new StalkerPose { stage = r.ReadByte() };
                if (pose.stage == BlackoutStalker.Visible) { pose.feet = r.ReadVector3(); pose.yaw = r.ReadFloat(); pose.height = r.ReadFloat(); }
                return pose;
            });
            Pair<StalkerTrip>((w, m) =>
            {
                w.WriteUInt(m.playerId); w.WriteVector3(m.impulse); w.WriteVector3(m.contact);
            },
            r => new StalkerTrip { playerId = r.ReadUInt(), impulse = r.ReadVector3(), contact = r.ReadVector3() });
            Pair<StalkerStep>((w, m) => w.WriteVector3(m.from),
                              r => new StalkerStep { from = r.ReadVector3() });
            Pair<Coats>((w, m) => { w.WriteULong(m.owned); w.WriteULong(m.additional); w.WriteULong(m.gradients); w.WriteBool(m.gold); },
                r => new Coats { owned = r.ReadULong(), additional = r.ReadULong(), gradients = r.ReadULong(), gold = r.ReadBool() });
            Pair<ToolFinish>((w, m) => { w.WriteUInt(m.itemId); w.WriteByte(m.variant); },
                r => new ToolFinish { itemId = r.ReadUInt(), variant = r.ReadByte() });
        }

        /// <summary>
        /// Mirror uses these generic static slots whenever it sends or receives T. Calling Pair
        /// again for the same T replaces the earlier pair.
        /// </summary>
        private static void Pair<T>(Action<NetworkWriter, T> write, Func<NetworkReader, T> read) where T : struct
        { Writer<T>.write = write; Reader<T>.read = read; }

        /// <summary>
        /// The true argument requires Mirror authentication, but the handlers still call IsCrew
        /// because it also demands readiness and verification.
        /// </summary>
        internal static void RegisterServer()
        {
            NetworkServer.RegisterHandler<Request>(OnRequest, true);
            // View reports are accepted only during a run, while the power is out and no save is
            // loading, and only from crew whose identity has a PlayerController. Anything else
            // returns silently.
            NetworkServer.RegisterHandler<StalkerView>(delegate(NetworkConnectionToClient peer, StalkerView view)
            {
                if (!Run.Active || !Hazards.PowerOut || SaveManager.LoadInProgress || !IsCrew(peer) ||
                    peer.identity == null || !peer.identity.TryGetComponent<PlayerController>(out var controller)) return;
                Facility.Instance?.Stalker?.ReceiveView(controller.player, view);
            }, true);
        }

        /// <summary>
        /// Every client handler checks Run.Active first, so updates that arrive outside a run are
        /// discarded rather than queued.
        /// </summary>
        internal static void RegisterClient()
        {
            NetworkClient.RegisterHandler<Layout>(m => { if (Run.Active) Facility.Instance?.ReceiveLayout(m.consoles, m.acknowledged); }, true);
            NetworkClient.RegisterHandler<Jam>(m => { if (Run.Active) Facility.Instance?.Jam?.Receive(m); }, true);
            NetworkClient.RegisterHandler<Supply>(m => { if (Run.Active) PipeRepairs.Receive(m); }, true);
            NetworkClient.RegisterHandler<ShopReceipt>(m => { if (Run.Active) FacilityMenu.ReceiveOrder(m.text); }, true);
            NetworkClient.RegisterHandler<Notice>(m => { if (Run.Active) FacilityMenu.AddNotice(m.text, m.chat); }, true);
            NetworkClient.RegisterHandler<Shake>(_ => { if (Run.Active) Tremor.LocalShake(); }, true);
            // Only pure clients store the host's settings. On the host NetworkServer.active is
            // true, so its own broadcast never overwrites Remote.
            NetworkClient.RegisterHandler<HostSettings>(m => { if (Run.Active && !NetworkServer.active) HostSessionSettings.Remote = m; }, true);
            NetworkClient.RegisterHandler<Coats>(m => { if (Run.Active) Uniforms.Receive(m); }, true);
            NetworkClient.RegisterHandler<ToolFinish>(m => { if (Run.Active) ToolPaintStore.Receive(m); }, true);
            NetworkClient.RegisterHandler<StalkerPose>(m => { if (Run.Active) Facility.Instance?.Stalker?.ReceivePose(m); }, true);
            NetworkClient.RegisterHandler<StalkerTrip>(m => { if (Run.Active) StalkerKnockdown.Receive(m); }, true);
            NetworkClient.RegisterHandler<StalkerStep>(m => { if (Run.Active) Facility.Instance?.Stalker?.ReceiveStep(m); }, true);
        }

        /// <summary>
        /// A peer counts as crew only when Mirror reports it authenticated and ready, and it is
        /// either the host's local connection, which needs no entry in Protocol.Verified, or a
        /// verified peer.
        /// </summary>
        internal static bool IsCrew(NetworkConnectionToClient peer)
        {
            return peer != null && peer.isAuthenticated && peer.isReady &&
                   (peer == NetworkServer.localConnection || Protocol.Verified.Contains(peer));
        }

        /// <summary>
        /// Connections that fail IsCrew, such as unverified or not-ready ones, receive nothing.
        /// </summary>
        internal static void Broadcast<T>(T message) where T : struct, NetworkMessage
        {
            foreach (var c in NetworkServer.connections.Values) if (IsCrew(c)) c.Send(message);
        }

        /// <summary>
        /// Requests are dropped quietly when no run is active or the client is not ready yet, so
        /// callers need no checks of their own.
        /// </summary>
        internal static void Send(Request request) { if (Run.Active && NetworkClient.ready) NetworkClient.Send(request); }

        /// <summary>
        /// Sends the same notice to every crew member; chat is passed on to FacilityMenu.AddNotice
        /// on each client.
        /// </summary>
        internal static void Inform(string text, bool chat = false) => Broadcast(new Notice { text = text, chat = chat });
        /// <summary>
        /// Sends a private notice to one peer, always with chat false, and only if that peer is
        /// crew.
        /// </summary>
        internal static void To(NetworkConnectionToClient peer, string text)
        { if (IsCrew(peer)) peer.Send(new Notice { text = text }); }

        /// <summary>
        /// The checks run in order: identity must be non-null before TryGetComponent, and the
        /// controller's player must exist because most handlers receive it. This switch only
        /// routes. The target handlers judge index, revision and subject, and kinds with no case,
        /// such as one outside the enum, do nothing.
        /// </summary>
        private static void OnRequest(NetworkConnectionToClient peer, Request request)
        {
            if (!Run.Active || SaveManager.LoadInProgress || !IsCrew(peer) || peer.identity == null ||
                !peer.identity.TryGetComponent<PlayerController>(out var controller) || controller.player == null) return;
            var facility = Facility.Instance;
            if (facility == null) return;
            switch (request.kind)
            {
                // A joining peer gets current state replayed to it alone. The layout is sent only
                // once the facility is surveyed, and subsystems that are null are skipped by the
                // null-conditional calls.
                case Action.Join:
                    if (facility.Surveyed) facility.SendLayout(peer);
                    facility.Jam?.SendState(peer);
                    PipeRepairs.SendState(peer);
                    Uniforms.Send(peer, controller.steamId);
                    ToolPaintStore.SendAll(peer);
                    facility.Listening?.ServerReplayTo(peer);
                    facility.Hitchhiker?.ServerReplayTo(peer);
                    facility.Parcel?.ServerReplayTo(peer);
                    facility.Tendrils?.ServerReplayTo(peer);
                    facility.Backbeat?.ServerReplayTo(peer);
                    facility.Specimens?.ServerReplayTo(peer);
                    facility.LanternRefuge?.ServerReplayTo(peer);
                    facility.FloorClaim?.ServerReplayTo(peer);
                    facility.Stalker?.SendPose(peer);
                    break;
                // All three console actions go to the same Jam handler, which receives the whole
                // request.
                case Action.OpenConsole: case Action.RotateTile: case Action.LeaveConsole:
                    facility.Jam?.Handle(peer, controller.player, request); break;
                // PatchPipe and ChipShell receive the PlayerController itself rather than its
                // player.
                case Action.PatchPipe: PipeRepairs.TryPatch(peer, controller, request.subject, request.index); break;
                case Action.BuyRecolor: ToolPaintStore.Buy(peer, controller.player, request); break;
                case Action.PickGrowth: facility.Hitchhiker?.TryPick(peer, controller.player, request.subject, request.index, request.revision); break;
                case Action.MineTendril: facility.Tendrils?.TryMine(peer, controller.player, request.index, request.revision); break;
                // ShredSpecimen is the only routed action that does not pass the peer on.
                case Action.ShredSpecimen: facility.Specimens?.FeedFromHands(controller.player, request.subject); break;
                case Action.ChipShell: PipeRepairs.TryChip(peer, controller, request.revision); break;
                // Reading and editing settings share one handler, but only ReadHostSettings
                // carries settingsCode on the wire.
                case Action.ReadHostSettings: case Action.EditHostSettings: HostSessionSettings.Handle(peer, request); break;
            }
        }

        /// <summary>
        /// One struct serves every action, and kind decides what index, revision and subject mean.
        /// For example, PickGrowth passes subject, index and revision, while MineTendril uses only
        /// index and revision.
        /// </summary>
        internal struct Request : NetworkMessage
        { internal Action kind; internal int index; internal int revision; internal ulong subject; internal string settingsCode; }
        internal struct Layout : NetworkMessage
        { internal ConsoleAnchor[] consoles; internal bool acknowledged; }
        /// <summary>
        /// The reader limits toolMultipliers to 512 entries.
        /// </summary>
        internal struct HostSettings : NetworkMessage
        { internal int agitation; internal int sedation; internal bool toss; internal uint available; internal uint enabled;
          internal int[] toolMultipliers; }
        internal struct Jam : NetworkMessage
        { internal int console; internal int revision; internal bool survey; internal byte[] stations;
          internal uint operatorId; internal ulong board; }
        internal struct Supply : NetworkMessage
        { internal int delivery; internal int layers; internal Vector3 position; }
        internal struct ShopReceipt : NetworkMessage { internal string text; }
        internal struct Notice : NetworkMessage { internal string text; internal bool chat; }
        internal struct Shake : NetworkMessage { }
        internal struct Coats : NetworkMessage { internal ulong owned; internal ulong additional; internal ulong gradients; internal bool gold; }
        internal struct ToolFinish : NetworkMessage { internal uint itemId; internal byte variant; }
        internal struct StalkerView : NetworkMessage
        { internal Vector3 eye; internal Quaternion rotation; internal float halfHeight; internal float aspect; }
        /// <summary>
        /// feet, yaw and height mean something only when stage is 1, since only that stage
        /// serializes them.
        /// </summary>
        internal struct StalkerPose : NetworkMessage
        { internal byte stage; internal Vector3 feet; internal float yaw; internal float height; }
        internal struct StalkerTrip : NetworkMessage
        { internal uint playerId; internal Vector3 impulse; internal Vector3 contact; }
        internal struct StalkerStep : NetworkMessage { internal Vector3 from; }
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the original method. So during a run, with an
    /// add-on modal open, GameMenu.Update does not execute; outside a run it always runs.
    /// </summary>
    [HarmonyPatch(typeof(GameMenu), "Update")]
    internal static class KeepModModal
    {
        private static bool Prefix() => !Run.Active || !FacilityMenu.HasModal;
    }

    // Spoken lines belong in TextChat when the player has it; nothing else provides a readable scrollback.
    internal static class CrewChat
    {
        /// <summary>
        /// Set after the first failure in Add, so that failure alone is logged rather than one
        /// warning per message.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// The view is looked up again on every access. It finds the plugin by its BepInEx key and
        /// reads its non-public instance field View by reflection. The result is null when the
        /// plugin is absent, not yet instantiated, or lacks that field.
        /// </summary>
        private static object View
        {
            get
            {
                return Chainloader.PluginInfos.TryGetValue("crack.textchat", out var info) && info.Instance != null ?
                    info.Instance.GetType().GetField("View", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.GetValue(info.Instance) : null;
            }
        }

        internal static bool IsOpen
        {
            // False unless the view exposes a public IsOpen property whose value is the bool true.
            get { var view = View; return view != null && view.GetType().GetProperty("IsOpen")?.GetValue(view) is bool open && open; }
        }

        /// <summary>
        /// Calls the view's Add(string, string, bool) with a fixed sender name, the text and true.
        /// When the plugin or method is absent, the null-conditional calls make this a no-op.
        /// Exceptions from reflection or from the invoked method are caught here, so they never
        /// reach callers.
        /// </summary>
        internal static void Add(string text)
        {
            try
            {
                object view = View;
                view?.GetType().GetMethod("Add", new[] { typeof(string), typeof(string), typeof(bool) })
                    ?.Invoke(view, new object[] { "Hatch Co", text, true });
            }
            catch (Exception e) { if (warned) return; warned = true; Plugin.Log.LogWarning("Unable to display a TextChat system message. " + e.Message); }
        }
    }
}
