// Stand-in for Mirror.Discovery.NetworkDiscovery (Mirror): finds servers that advertise in this same process (no sockets); requests go out every ActiveDiscoveryInterval seconds.
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

namespace Mirror.Discovery
{
    public partial class NetworkDiscovery : MonoBehaviour
    {
        private static readonly List<NetworkDiscovery> s_Advertising = new List<NetworkDiscovery>();
        private static readonly System.Random s_Random = new System.Random();

        [SerializeField] protected int serverBroadcastListenPort = 47777;
        [SerializeField] protected float ActiveDiscoveryInterval = 3;

        public Transport transport;
        public ServerFoundUnityEvent<ServerResponse> OnServerFound = new ServerFoundUnityEvent<ServerResponse>();

        private bool _discovering;
        private float _untilRequest;

        public long ServerId { get; private set; }

        static NetworkDiscovery()
        {
            EngineLoop.AfterReset += s_Advertising.Clear;
        }

        public virtual void Start()
        {
            ServerId = s_Random.NextInt64();
            if (transport == null)
            {
                transport = Transport.active;
            }
        }

        // Answers the discovery requests of this process.
        public void AdvertiseServer()
        {
            if (!s_Advertising.Contains(this))
            {
                s_Advertising.Add(this);
            }
        }

        // Sends a request at the next frame and then every ActiveDiscoveryInterval seconds.
        public void StartDiscovery()
        {
            StopDiscovery();
            _discovering = true;
            _untilRequest = 0;
        }

        // As Mirror: stops both searching and advertising.
        public void StopDiscovery()
        {
            _discovering = false;
            s_Advertising.Remove(this);
        }

        private void Update()
        {
            if (!_discovering)
            {
                return;
            }
            _untilRequest -= Time.unscaledDeltaTime;
            if (_untilRequest > 0)
            {
                return;
            }
            _untilRequest = ActiveDiscoveryInterval;
            BroadcastDiscoveryRequest();
        }

        private void BroadcastDiscoveryRequest()
        {
            foreach (NetworkDiscovery server in s_Advertising.ToArray())
            {
                if (server == null || !_discovering)
                {
                    continue;
                }
                Transport serverTransport = server.transport != null ? server.transport : Transport.active;
                Uri serverUri = serverTransport != null ? serverTransport.ServerUri() : new UriBuilder("kcp", "localhost", 7777).Uri;
                // No datagram is sent, so the port only fills the endpoint, which is always
                // loopback, and the response URI's host is replaced with it; Mirror broadcasts
                // over UDP and takes the host from the sender's address.
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, server.serverBroadcastListenPort);
                ServerResponse response = new ServerResponse
                {
                    serverId = server.ServerId,
                    uri = new UriBuilder(serverUri) { Host = endPoint.Address.ToString() }.Uri,
                    EndPoint = endPoint
                };
                OnServerFound.Invoke(response);
            }
        }

        private void OnDisable()
        {
            StopDiscovery();
        }

        private void OnDestroy()
        {
            StopDiscovery();
        }
    }
}
