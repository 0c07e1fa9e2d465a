// Stand-in for Mirror's NetworkServer (networking library, replaced by a small working one): the
// server half of a one-process host. Handlers are keyed by message id and read their message back
// through Reader<T>, and while they run the server knows whose message it is handling; spawning hands out
// netIds and, in host mode, also fills the local client's map.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public static class NetworkServer
    {
        private struct Handler
        {
            public Type type;
            public bool requireAuthentication;
            public Action<NetworkConnectionToClient, NetworkReader> invoke;
        }

        private static readonly Dictionary<ushort, Handler> handlers = new Dictionary<ushort, Handler>();

        public static bool active { get; internal set; }

        public static bool isLoadingScene;

        public static int maxConnections;

        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static LocalConnectionToClient localConnection { get; private set; }

        // The connection whose message the handlers are running for (null between messages).
        public static NetworkConnectionToClient handlingConnection { get; private set; }

        public static Action<NetworkConnectionToClient> OnConnectedEvent;

        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        public static Action<NetworkConnectionToClient> OnReadyEvent;

        public static Action<NetworkConnectionToClient> OnAddPlayerEvent;

        /// <summary>
        /// Only the limit and the active flag are set: no transport is started, so connections
        /// arrive only through OnConnected calls in this process.
        /// </summary>
        public static void Listen(int maxConns)
        {
            maxConnections = maxConns;
            active = true;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort id = NetworkMessageId<T>.Id;
            if (handlers.ContainsKey(id))
            {
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}, id={id}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            }
            ReplaceHandler(handler, requireAuthentication);
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            handlers[NetworkMessageId<T>.Id] = new Handler
            {
                type = typeof(T),
                requireAuthentication = requireAuthentication,
                invoke = (conn, reader) =>
                {
                    T message;
                    try
                    {
                        message = reader.Read<T>();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Disconnecting connection: {conn}. This can happen if the other side accidentally (or an attacker intentionally) sent invalid data. Reason: {e}");
                        conn.Disconnect();
                        return;
                    }
                    handler(conn, message);
                }
            };
        }

        public static bool AddConnection(NetworkConnectionToClient conn)
        {
            if (connections.ContainsKey(conn.connectionId)) return false;
            connections[conn.connectionId] = conn;
            return true;
        }

        public static void SetLocalConnection(LocalConnectionToClient conn)
        {
            if (localConnection != null)
            {
                Debug.LogError($"Local connection already exists: {localConnection}");
                return;
            }
            localConnection = conn;
        }

        // A client's transport connected: the connection is added and the manager's connect
        // (authentication, then OnServerConnect) runs. Without a manager it counts as authenticated.
        public static void OnConnected(NetworkConnectionToClient conn)
        {
            if (!active)
            {
                Debug.LogWarning($"Connection {conn} refused: the server is not active.");
                return;
            }
            // maxConnections is never checked, where Mirror refuses a connection once the limit is
            // reached.
            if (!AddConnection(conn))
            {
                Debug.LogWarning($"Server connectionId {conn.connectionId} already in use...client will be kicked");
                conn.Disconnect();
                return;
            }
            if (OnConnectedEvent != null) OnConnectedEvent(conn);
            else conn.isAuthenticated = true;
        }

        internal static void OnDisconnected(NetworkConnectionToClient conn)
        {
            if (connections.TryGetValue(conn.connectionId, out NetworkConnectionToClient known) && known == conn)
            {
                connections.Remove(conn.connectionId);
            }
            if (OnDisconnectedEvent != null) OnDisconnectedEvent(conn);
            else DestroyPlayerForConnection(conn);
            if (conn == localConnection) localConnection = null;
        }

        // Hands a message from a client to the server's handlers, encoded and decoded on the way.
        public static void Receive<T>(NetworkConnectionToClient conn, T message) where T : struct, NetworkMessage
        {
            OnMessage(conn, NetworkMessages.Pack(message));
        }

        public static void OnMessage(NetworkConnectionToClient conn, byte[] packet)
        {
            if (!active || conn == null || conn.isDisconnected) return;
            NetworkReader reader = new NetworkReader(packet);
            ushort id;
            try
            {
                id = reader.ReadUShort();
            }
            catch (Exception e)
            {
                Debug.LogError($"Disconnecting connection: {conn}. Invalid message header. Reason: {e.Message}");
                conn.Disconnect();
                return;
            }
            if (!handlers.TryGetValue(id, out Handler handler))
            {
                // The connection stays open here, where Mirror disconnects a client that sends an
                // unknown message id.
                Debug.LogWarning($"Unknown message id: {id} for connection: {conn}. This can happen if no handler was registered for this message.");
                return;
            }
            if (handler.requireAuthentication && !conn.isAuthenticated)
            {
                Debug.LogWarning($"Disconnecting connection: {conn}. Received message {handler.type} that required authentication, but the user has not authenticated yet");
                conn.Disconnect();
                return;
            }
            conn.lastMessageTime = NetworkTime.localTime;
            NetworkConnectionToClient outer = handlingConnection;
            handlingConnection = conn;
            handler.invoke(conn, reader);
            handlingConnection = outer;
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false)
            where T : struct, NetworkMessage
        {
            if (!active)
            {
                Debug.LogWarning("Can not send using NetworkServer.SendToAll<T>(T msg) because NetworkServer is not active");
                return;
            }
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                if (!sendToReadyOnly || conn.isReady) conn.Send(message, channelId);
            }
        }

        // A client said it is ready (Mirror's ready message): the manager's OnServerReady decides.
        public static void ClientReady(NetworkConnectionToClient conn)
        {
            if (OnReadyEvent != null) OnReadyEvent(conn);
            else SetClientReady(conn);
        }

        // A client asked for its player (Mirror's add-player message): the manager's OnServerAddPlayer runs.
        public static void ClientAddPlayer(NetworkConnectionToClient conn)
        {
            OnAddPlayerEvent?.Invoke(conn);
        }

        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            if (conn is LocalConnectionToClient)
            {
                identity.isOwned = true;
                NetworkClient.localPlayer = identity;
            }
            SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (identity.netId != 0u && spawned.TryGetValue(identity.netId, out NetworkIdentity existing))
            {
                if (existing == identity)
                {
                    Debug.LogWarning($"{identity} with netId={identity.netId} was already spawned.");
                    return;
                }
                // A copy of a spawned object (Instantiate) carries the original's state: start afresh.
                identity.ResetState();
            }
            NetworkConnectionToClient owner = ownerConnection as NetworkConnectionToClient;
            identity.connectionToClient = owner;
            owner?.owned.Add(identity);
            identity.isOwned = owner is LocalConnectionToClient;
            if (identity.netId == 0u) identity.netId = NetworkIdentity.GetNextNetworkId();
            bool host = NetworkClient.activeHost;
            identity.isServer = true;
            spawned[identity.netId] = identity;
            identity.OnStartServer();
            // Mirror also sends a spawn message to observing clients; here only the host's own
            // client learns of the object.
            if (host)
            {
                NetworkClient.spawned[identity.netId] = identity;
                identity.OnStartClient();
                if (identity.isOwned) identity.OnStartAuthority();
                if (identity.isLocalPlayer) identity.OnStartLocalPlayer();
            }
        }

        // The loaded scenes' own networked objects (sceneId set) are spawned when the server starts.
        public static bool SpawnObjects()
        {
            if (!active) return false;
            // Inactive scene objects are spawned but left inactive here, where Mirror activates
            // valid scene objects before spawning them.
            foreach (NetworkIdentity identity in Object.FindObjectsOfType<NetworkIdentity>(true))
                if (identity.sceneId != 0ul && identity.netId == 0u) Spawn(identity.gameObject);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogWarning($"NetworkServer.Destroy() called on {obj} which doesn't have a NetworkIdentity component.");
                return;
            }
            Despawn(identity);
            Object.Destroy(obj);
        }

        public static void UnSpawn(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) Despawn(identity);
        }

        private static void Despawn(NetworkIdentity identity)
        {
            uint netId = identity.netId;
            if (netId != 0u && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity seen) && seen == identity)
            {
                NetworkClient.spawned.Remove(netId);
                if (identity.isLocalPlayer) identity.OnStopLocalPlayer();
                if (identity.isOwned) identity.OnStopAuthority();
                identity.OnStopClient();
            }
            if (identity.isServer) identity.OnStopServer();
            if (netId != 0u && spawned.TryGetValue(netId, out seen) && seen == identity) spawned.Remove(netId);
            NetworkConnectionToClient owner = identity.connectionToClient;
            if (owner != null)
            {
                owner.owned.Remove(identity);
                if (owner.identity == identity) owner.identity = null;
            }
            if (ReferenceEquals(NetworkClient.localPlayer, identity)) NetworkClient.localPlayer = null;
            identity.ResetState();
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in conn.owned.ToArray())
            {
                if (identity == null) continue;
                if (identity.sceneId != 0ul) UnSpawn(identity.gameObject);
                else Destroy(identity.gameObject);
            }
            if (conn.identity != null) Destroy(conn.identity.gameObject);
            conn.owned.Clear();
            conn.identity = null;
        }

        public static void DisconnectAll()
        {
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                if (conn != localConnection) conn.Disconnect();
            }
            localConnection?.Disconnect();
            connections.Clear();
            localConnection = null;
        }

        public static void Shutdown()
        {
            if (active) DisconnectAll();
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                Despawn(identity);
                if (identity.sceneId == 0ul) Object.Destroy(identity.gameObject);
            }
            Clear();
        }

        // Forgets everything without callbacks (the scene it referred to is gone).
        internal static void Clear()
        {
            spawned.Clear();
            connections.Clear();
            handlers.Clear();
            localConnection = null;
            active = false;
            isLoadingScene = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnReadyEvent = null;
            OnAddPlayerEvent = null;
            NetworkIdentity.ResetNextNetworkId();
        }
    }
}
