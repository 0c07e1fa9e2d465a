// Stand-in for Mirror's NetworkManager (networking library, replaced by a small working one): starts
// and stops the one-process host, server or client and calls the virtual callbacks in Mirror's order:
// OnStartServer, OnStartHost, OnStartClient, then (after authentication) OnServerConnect and
// OnClientConnect, whose base readies the client (OnServerReady) and asks for its player
// (OnServerAddPlayer). Starting the server spawns the loaded scenes' networked objects. Stopping calls
// OnStopHost, OnStopClient, OnStopServer.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public enum NetworkManagerMode
    {
        Offline,
        ServerOnly,
        ClientOnly,
        Host
    }

    public class NetworkManager : MonoBehaviour
    {
        private bool stoppingClient;

        public string networkAddress = "localhost";

        public int maxConnections = 100;

        public bool autoCreatePlayer = true;

        public GameObject playerPrefab;

        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public NetworkAuthenticator authenticator;

        public static NetworkManager singleton { get; internal set; }

        public NetworkManagerMode mode { get; private set; }

        public virtual void Awake()
        {
            InitializeSingleton();
        }

        public virtual void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        private bool InitializeSingleton()
        {
            if (singleton != null && singleton != this)
            {
                Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                Destroy(gameObject);
                return false;
            }
            singleton = this;
            return true;
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            InitializeSingleton();
            SetupClient();
            NetworkClient.Connect(networkAddress);
            OnStartClient();
            // The connection completes at once, inside this call, where Mirror's client connects
            // through its transport and raises OnConnected later.
            NetworkClient.OnConnected();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            mode = NetworkManagerMode.Host;
            SetupServer();
            OnStartHost();
            NetworkClient.ConnectHost();
            NetworkServer.SpawnObjects();
            SetupClient();
            OnStartClient();
            NetworkServer.OnConnected(NetworkServer.localConnection);
            NetworkClient.OnConnected();
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated -= OnServerAuthenticated;
                authenticator.OnStopServer();
            }
            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkClient.active ? NetworkManagerMode.ClientOnly : NetworkManagerMode.Offline;
        }

        public void StopClient()
        {
            if (!NetworkClient.active || stoppingClient) return;
            stoppingClient = true;
            try
            {
                if (authenticator != null)
                {
                    authenticator.OnClientAuthenticated -= OnClientAuthenticated;
                    authenticator.OnStopClient();
                }
                OnStopClient();
                NetworkClient.Shutdown();
                mode = NetworkServer.active ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            }
            finally
            {
                stoppingClient = false;
            }
        }

        private void SetupServer()
        {
            InitializeSingleton();
            NetworkServer.Listen(maxConnections);
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.OnReadyEvent = OnServerReady;
            NetworkServer.OnAddPlayerEvent = OnServerAddPlayerInternal;
            if (authenticator != null)
            {
                authenticator.OnStartServer();
                authenticator.OnServerAuthenticated += OnServerAuthenticated;
            }
            OnStartServer();
        }

        private void SetupClient()
        {
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnectInternal;
            if (playerPrefab != null) NetworkClient.RegisterPrefab(playerPrefab);
            foreach (GameObject prefab in spawnPrefabs.Where(prefab => prefab != null))
            {
                NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
                if (identity != null && identity.assetId != 0u) NetworkClient.RegisterPrefab(prefab);
            }
            if (authenticator != null)
            {
                authenticator.OnStartClient();
                authenticator.OnClientAuthenticated += OnClientAuthenticated;
            }
        }

        private void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null) authenticator.OnServerAuthenticate(conn);
            else OnServerAuthenticated(conn);
        }

        private void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            if (conn.isAuthenticated) return;
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        private void OnServerAddPlayerInternal(NetworkConnectionToClient conn)
        {
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        private void OnClientConnectInternal()
        {
            if (NetworkClient.connection == null || NetworkClient.connection.isAuthenticated) return;
            if (authenticator != null) authenticator.OnClientAuthenticate();
            else OnClientAuthenticated();
        }

        private void OnClientAuthenticated()
        {
            if (NetworkClient.connection == null || NetworkClient.connection.isAuthenticated) return;
            NetworkClient.connection.isAuthenticated = true;
            NetworkClient.FlushPending();
            OnClientConnect();
        }

        private void OnClientDisconnectInternal()
        {
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Offline) return;
            OnClientDisconnect();
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStopHost()
        {
        }

        public virtual void OnServerConnect(NetworkConnectionToClient conn)
        {
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            // Spawn points are ignored here, where Mirror instantiates at GetStartPosition's
            // position and rotation when a start position exists.
            GameObject player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer) NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect()
        {
            if (mode == NetworkManagerMode.ClientOnly) StopClient();
        }
    }
}
