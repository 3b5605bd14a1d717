// Stand-in for Mirror.NetworkBehaviour (Mirror): a MonoBehaviour that answers isServer/isClient for host mode and gets the OnStart*/OnStop* callbacks when spawned.
using UnityEngine;

namespace Mirror
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        // Seconds between state syncs (read by the code for interpolation).
        public float syncInterval = 0.1f;

        private NetworkIdentity _netIdentity;

        // The NetworkIdentity on this object or the nearest parent.
        public NetworkIdentity netIdentity
        {
            get
            {
                if (_netIdentity == null)
                {
                    _netIdentity = FindIdentity();
                }
                return _netIdentity;
            }
            internal set => _netIdentity = value;
        }
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;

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

        public virtual void OnStartAuthority()
        {
        }

        internal NetworkIdentity FindIdentity()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.TryGetComponent(out NetworkIdentity identity))
                {
                    return identity;
                }
            }
            return null;
        }
    }
}
