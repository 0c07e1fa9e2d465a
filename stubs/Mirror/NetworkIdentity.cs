// Stand-in for Mirror's NetworkIdentity (networking library, replaced by a small working one): the
// netId and server/client/owner state of a networked object, and the spawn callbacks of its behaviours.
using System;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint nextNetworkId = 1;

        public ulong sceneId;

        public uint netId { get; internal set; }

        // Kept with the prefab, so copies made by Instantiate carry it (Mirror serializes it).
        [SerializeField] private uint _assetId;

        public uint assetId { get => _assetId; set => _assetId = value; }

        public bool isServer { get; internal set; }

        public bool isOwned { get; internal set; }

        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);

        public NetworkConnectionToClient connectionToClient { get; internal set; }

        public NetworkBehaviour[] NetworkBehaviours
        {
            get { return GetComponentsInChildren<NetworkBehaviour>(true).Where(behaviour => behaviour.netIdentity == this).ToArray(); }
        }

        internal static uint GetNextNetworkId() => nextNetworkId++;

        public static void ResetNextNetworkId() => nextNetworkId = 1;

        public void RemoveClientAuthority()
        {
            // When not on the server, or when this object is its owner's player, the stub returns
            // silently, where Mirror logs an error; it also sends the client no ownership change,
            // as Mirror does.
            if (!isServer || connectionToClient == null || connectionToClient.identity == this) return;
            connectionToClient.owned.Remove(this);
            connectionToClient = null;
            if (isOwned)
            {
                OnStopAuthority();
                isOwned = false;
            }
        }

        internal void ResetState()
        {
            netId = 0u;
            isServer = false;
            isOwned = false;
            connectionToClient = null;
        }

        private void Each(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in NetworkBehaviours)
            {
                try
                {
                    callback(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void OnStartServer() => Each(behaviour => behaviour.OnStartServer());

        internal void OnStopServer() => Each(behaviour => behaviour.OnStopServer());

        internal void OnStartClient() => Each(behaviour => behaviour.OnStartClient());

        internal void OnStopClient() => Each(behaviour => behaviour.OnStopClient());

        internal void OnStartAuthority() => Each(behaviour => behaviour.OnStartAuthority());

        internal void OnStopAuthority() => Each(behaviour => behaviour.OnStopAuthority());

        internal void OnStartLocalPlayer() => Each(behaviour => behaviour.OnStartLocalPlayer());

        internal void OnStopLocalPlayer() => Each(behaviour => behaviour.OnStopLocalPlayer());

        public override string ToString() => $"{name} (netId={netId})";
    }
}
