/*
 * Holds a projectile's networked alive flag and its client-side visuals using Mirror. The server's
 * Launch marks the projectile alive and sends the model and impact-model names to clients, which
 * request the objects through RequestModelSignal. Subclasses display the model in OnModelReceived,
 * while the impact model is stored for later. When the server clears isAlive, the object is
 * scheduled for destruction, and the SyncVar hook stops particles and hides meshes.
 */
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public partial class WeaponStateBase : NetworkBehaviour, IProjectileState
    {
        [Space(10)]
        [ReadOnly, SerializeField, SyncVar(hook = nameof(IsAliveChangedHook))]
        private bool isAlive = true;
        public bool IsAlive => isAlive;
        
        private GameObject _impactModel;
        
        private const float DestroyDelay = 5f;

        private void Awake()
        {
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        private void RefreshHooks(int targetObjectId)
        {
            // Replays the hook with the current value so the visuals match isAlive on request. The
            // id argument is not used.
            IsAliveChangedHook(isAlive, isAlive);
        }

        [Server]
        public void Launch(string model, string impactModel)
        {
            SetIsAlive(true);
            SetModelRpc(model);
            SetImpactEffectRpc(impactModel);
        }

        /// <summary>
        /// Since impact effect is client-side, it need to be triggered via RPC by the server.
        /// Normally, weapon state uses the hook of SyncVar isAlive but the impact is spawned separately
        /// and uses the known impact model on the client.
        /// </summary>
        [Server]
        public void PlayImpactEffect(Vector3 impactPoint)
        {
            PlayImpactEffectRpc(impactPoint);
        }
        
        [ClientRpc]
        private void PlayImpactEffectRpc(Vector3 impactPoint)
        {
            // Skipped if the impact model has not arrived by the time of impact.
            if (_impactModel == null) return;
            Instantiate(_impactModel, impactPoint, Quaternion.identity);
        }
        
        [Server]
        public void SetIsAlive(bool newValue)
        {
            isAlive = newValue;

            if (!newValue)
            {
                // Destroyed 5 seconds later rather than at once; the hook hides the visuals in the
                // meantime.
                Destroy(gameObject, DestroyDelay);
            }
        }

        private void IsAliveChangedHook(bool oldValue, bool newValue)
        {
            // Only the change to dead alters the visuals. Becoming alive again does not re-enable
            // the renderers.
            if (newValue) return;

            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
            {
                ps.Stop();
            }

            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>())
            {
                meshRenderer.enabled = false;
            }
        }
        
        [ClientRpc]
        private void SetModelRpc(string model)
        {
            // An empty name means no model, so no request is sent.
            if (string.IsNullOrEmpty(model)) return;
            
            Signals.Get<RequestModelSignal>().Dispatch(model, OnModelReceived);
        }

        protected virtual void OnModelReceived(GameObject model) {}
        
        [ClientRpc]
        private void SetImpactEffectRpc(string impactModel)
        {
            if (string.IsNullOrEmpty(impactModel)) return;
            
            Signals.Get<RequestModelSignal>().Dispatch(impactModel, OnImpactEffectReceived);
        }

        private void OnImpactEffectReceived(GameObject impactModel)
        {
            _impactModel = impactModel;
        }
    }
}
