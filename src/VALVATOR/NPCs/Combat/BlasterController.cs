/*
 * Moves a blaster bolt straight toward its target each frame on top of ProjectileControllerBase.
 * The base supplies the projectile state, sound player and stored launch data, and the inherited
 * HitTarget and LifetimeExpired end the bolt.
 */
using VALVATOR.NPCs.Spawning;
using VALVATOR.Weapons;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class BlasterController : ProjectileControllerBase
    {
        [SerializeField] private float moveSpeed = 200.0f;

        private const float ImpactRange = 1f;

        private Transform _targetTransform;
        private bool _completed;

        public override void Launch(Transform launchPoint, SpawnedObject target, SpawnedObject source, Weapon details, WeaponTarget targetSystem, bool applyImpactOnHit = true)
        {
            projectileState.Launch(details.config.model, details.config.impactModel);

            Target = target;
            Source = source;
            Weapon = details;
            TargetSystem = targetSystem;
            Lifespan = details.style.lifespan;
            LaunchTime = Time.time;
            // Stored for the inherited hit handling. CombatBase passes false here for the first
            // bolt of a volley.
            ApplyImpactOnHit = applyImpactOnHit;

            var modelLoader = target.GetComponentInChildren<CharacterModelLoader>();
            if (modelLoader != null && modelLoader.ModelParent != null)
            {
                _targetTransform = modelLoader.ModelParent;
            }
            else
            {
                _targetTransform = target.transform;
            }

            soundEffectPlayer.PlaySoundEffectByIdRpc(details.config.launchSound);
        }

        protected override void Update()
        {
            if (_completed)
            {
                return;
            }

            if (!projectileState.IsAlive)
            {
                return;
            }

            // Checked before moving, so a bolt whose lifespan has passed or whose target was
            // destroyed expires without moving again.
            if (Time.time > LaunchTime + Lifespan || _targetTransform == null)
            {
                LifetimeExpired();
                return;
            }

            // MoveTowards never overshoots. At 200 units/s and a 0.02 s frame the bolt advances 4
            // units, or lands exactly on the target if it is closer than that.
            transform.position = Vector3.MoveTowards(transform.position, _targetTransform.position, moveSpeed * Time.deltaTime);

            var offset = transform.position - _targetTransform.position;
            // Comparing the squared distance against 1 means "within 1 unit of the target", since
            // 1 squared is 1.
            if (offset.sqrMagnitude <= ImpactRange)
            {
                HitTarget(_targetTransform.position);
            }
        }
    }
}
