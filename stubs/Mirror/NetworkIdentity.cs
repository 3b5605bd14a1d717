// Stand-in for Mirror.NetworkIdentity (Mirror): the network id of a spawned object and its server/client state; calls its NetworkBehaviours' callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed partial class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public bool isOwned { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        // Spawned by NetworkServer.SpawnObjects (kept and deactivated when the server stops) rather than by Spawn.
        internal bool isSceneObject;
        // OnStartClient ran (the in-process client saw the spawn).
        internal bool clientStarted;
        internal bool destroyCalled;

        // The NetworkBehaviours on this object and its children whose nearest identity is this one.
        internal List<NetworkBehaviour> Behaviours()
        {
            List<NetworkBehaviour> result = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.FindIdentity() == this)
                {
                    behaviour.netIdentity = this;
                    result.Add(behaviour);
                }
            }
            return result;
        }

        internal void InvokeOnStartServer() => ForEach(b => b.OnStartServer());
        internal void InvokeOnStopServer() => ForEach(b => b.OnStopServer());
        internal void InvokeOnStartClient() => ForEach(b => b.OnStartClient());
        internal void InvokeOnStopClient() => ForEach(b => b.OnStopClient());
        internal void InvokeOnStartLocalPlayer() => ForEach(b => b.OnStartLocalPlayer());
        internal void InvokeOnStartAuthority() => ForEach(b => b.OnStartAuthority());

        // Back to the unspawned state (after UnSpawn, or a scene object when the server stops).
        internal void ResetState()
        {
            netId = 0;
            isServer = false;
            isClient = false;
            isLocalPlayer = false;
            isOwned = false;
            connectionToClient = null;
            clientStarted = false;
        }

        // As Mirror: one callback throwing does not stop the others.
        private void ForEach(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in Behaviours())
            {
                try
                {
                    callback(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Exception in {behaviour.GetType().Name} on {name}: {e}");
                }
            }
        }

        // Destroying a spawned object with Object.Destroy unspawns it, as NetworkServer.Destroy would.
        private void OnDestroy()
        {
            if (isServer && !destroyCalled)
            {
                destroyCalled = true;
                NetworkServer.DestroyObject(this, false);
            }
            if (NetworkClient.localPlayer == this)
            {
                NetworkClient.localPlayer = null;
            }
        }
    }
}
