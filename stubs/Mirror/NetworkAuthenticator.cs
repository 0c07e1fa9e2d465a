// Stand-in for Mirror's NetworkAuthenticator (networking library, replaced by a small working one):
// the manager asks it to authenticate each connection; Accept/Reject report the outcome.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        public event Action<NetworkConnectionToClient> OnServerAuthenticated;

        public event Action OnClientAuthenticated;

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

        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
            ServerAccept(conn);
        }

        public virtual void OnClientAuthenticate()
        {
            ClientAccept();
        }

        protected void ServerAccept(NetworkConnectionToClient conn)
        {
            OnServerAuthenticated?.Invoke(conn);
        }

        protected void ClientAccept()
        {
            OnClientAuthenticated?.Invoke();
        }
    }
}
