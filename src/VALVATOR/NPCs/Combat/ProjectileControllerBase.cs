/*
 * Runs a projectile's server-side lifecycle. Launch records the target, source and weapon, tells
 * the networked state to go live and load its models, plays the launch sound and raises OnLaunched
 * so motion components start steering. Each frame it ends the flight once the lifespan passes or
 * the target is gone; otherwise it detects impact with a forward raycast or by plain proximity to
 * the target. A hit marks the state dead, plays the impact effect and sound, and applies the
 * weapon hit. On non-server instances the component removes itself.
 */
using System;
using ExtensionMethods;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Networking;
using VALVATOR.Weapons;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class ProjectileControllerBase : MonoBehaviour, IProjectileController
    {
        [SerializeField]
        protected WeaponStateBase projectileState;
        
        [SerializeField]
        protected NetworkedSoundEffectPlayer soundEffectPlayer;

        protected SpawnedObject Target;
        protected SpawnedObject Source;
        protected Weapon Weapon; 
        protected WeaponTarget TargetSystem;

        protected float Lifespan;
        protected float LaunchTime;
        /// <summary>
        /// When false, HitTarget does nothing, so the projectile flies on until its lifespan runs
        /// out.
        /// </summary>
        protected bool ApplyImpactOnHit;

        private const float MaxRayDistance = 20f;
        /// <summary>
        /// Compared against squared distances. Because the value is 1, the threshold is also 1
        /// unit.
        /// </summary>
        private const float ImpactRange = 1f;

        /// <summary>
        /// Reused buffer, so any raycast hits beyond the 10th are dropped.
        /// </summary>
        private readonly RaycastHit[] _results = new RaycastHit[10];

        public event Action<Transform, Transform, float, float, float> OnLaunched;

        private void Start()
        {
            if (!ValvatorNetworkManager.IsServer)
            {
                // Removes only this component, leaving the motion and state components on the
                // client.
                Destroy(this);
            }
        }

        public virtual void Launch(Transform launchPoint, SpawnedObject target, SpawnedObject source, Weapon details, WeaponTarget targetSystem, bool applyImpactOnHit = true)
        {
            projectileState.Launch(details.config.model, details.config.impactModel);
            
            Target = target;
            Source = source;
            Weapon = details;
            TargetSystem = targetSystem;
            Lifespan = details.style.lifespan;
            LaunchTime = Time.time;
            ApplyImpactOnHit = applyImpactOnHit;
            
            soundEffectPlayer.PlaySoundEffectByIdRpc(details.config.launchSound);
            
            // Speeds and lifespan come from the weapon's style. Subscribers receive Target's
            // transform, so the target must be non-null here.
            OnLaunched?.Invoke(launchPoint, Target.transform, details.style.moveSpeed, details.style.turnSpeed, details.style.lifespan);
        }
        
        protected virtual void Update()
        {
            if (!projectileState.IsAlive) return;
            
            // Expiry only marks the state dead; WeaponStateBase then destroys the object after its
            // delay.
            if (Time.time > LaunchTime + Lifespan || Target == null)
            {
                LifetimeExpired();
                return;
            }
            
            int hitCount = Physics.RaycastNonAlloc(transform.position, transform.forward, _results, MaxRayDistance);

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _results[i];
                if (hit.transform != Target.transform) continue;
                // Accepts only hits on the target itself within 1 unit of the projectile, so the
                // 20-unit ray cannot trigger an early impact.
                if ((transform.position - hit.point).sqrMagnitude > ImpactRange) continue;

                HitTarget(hit.point);
                return;
            }
            
            // Fallback for when the ray misses, for example when the projectile is not facing the
            // target.
            if ((transform.position - Target.transform.position).sqrMagnitude <= ImpactRange)
            {
                HitTarget(Target.transform.position);
            }
        }

        protected void HitTarget(Vector3 hitPoint)
        {
            if (!ApplyImpactOnHit) return;
            
            projectileState.SetIsAlive(false);
            projectileState.PlayImpactEffect(hitPoint);
            string impactSound = Weapon.config.impactSounds.GetRandomItem();
            soundEffectPlayer.PlaySoundEffectByIdRpc(impactSound);
            
            // The effect and sound still play without a target; only the weapon hit is skipped.
            if (Target == null) return;
            Target.ApplyWeaponHit(Source, hitPoint, Weapon, TargetSystem);
        }

        protected void LifetimeExpired()
        {
            projectileState.SetIsAlive(false);
        }
    }
}
