// Stand-in for Mirror.Discovery.ServerResponse (Mirror): what a discovered server answers (its uri, id and endpoint).
using System;
using System.Net;

namespace Mirror.Discovery
{
    public partial struct ServerResponse
    {
        // The address the response came from (set on the discovering side).
        public IPEndPoint EndPoint { get; set; }
        public Uri uri;
        // Prevents duplicate server appearance when a connection can be made via LAN on multiple NICs.
        public long serverId;
    }
}
