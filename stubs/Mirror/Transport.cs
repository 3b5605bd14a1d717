// Stand-in for Mirror.Transport (Mirror): the in-process transport; it reaches no other machine, so it only holds the active instance and shuts the client down.
using System;
using UnityEngine;

namespace Mirror
{
    public partial class Transport : MonoBehaviour
    {
        public static Transport active;

        public ushort port = 7777;

        // The address a discovered server is reached at (its host part is replaced by the responder's address).
        public virtual Uri ServerUri() => new UriBuilder("kcp", "localhost", port).Uri;

        // Stops the client's connection (or connection attempt).
        public virtual void Shutdown()
        {
            if (NetworkClient.active && !NetworkClient.activeHost)
            {
                NetworkClient.Disconnect();
            }
        }
    }
}
