// Stand-in for Mirror.Discovery.ServerFoundUnityEvent<T> (Mirror): the UnityEvent that NetworkDiscovery raises for each server found.
using System;
using UnityEngine.Events;

namespace Mirror.Discovery
{
    [Serializable]
    public partial class ServerFoundUnityEvent<TResponseType> : UnityEvent<TResponseType>
    {
    }
}
