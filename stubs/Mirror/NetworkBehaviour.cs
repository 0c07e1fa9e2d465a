// Stand-in for Mirror's NetworkBehaviour (networking library, replaced by a small working one): a
// component that reads its state from the NetworkIdentity on its object or a parent, with the
// virtual spawn callbacks the game overrides.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized]
        private NetworkIdentity identity;

        public NetworkIdentity netIdentity
        {
            get
            {
                // Looked up each time (a copied component must not keep the original's identity);
                // a destroyed component answers with the last one it saw.
                if (this == null) return identity;
                identity = GetComponentInParent<NetworkIdentity>(true);
                return identity;
            }
        }

        public uint netId => netIdentity != null ? netIdentity.netId : 0u;

        public bool isServer => netIdentity != null && netIdentity.isServer;

        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;

        public bool isOwned => netIdentity != null && netIdentity.isOwned;

        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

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

        public virtual void OnStartLocalPlayer()
        {
        }

        public virtual void OnStopLocalPlayer()
        {
        }

        public virtual void OnStartAuthority()
        {
        }

        public virtual void OnStopAuthority()
        {
        }
    }
}
