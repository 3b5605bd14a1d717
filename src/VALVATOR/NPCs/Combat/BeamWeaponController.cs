/*
 * Animates a beam from a launch point to a spawned target on the server, then applies the weapon
 * hit. Launch stores the shot details and starts the visuals. Each Update then moves the beam's
 * front and back ends along the line between the launch and target positions, and passes them to
 * beamWeaponState. Once the lifespan has passed, HitTarget deals the hit, plays the impact effect
 * and sound, and sets _completed so later frames return early.
 */
using VALVATOR.AddressableScripts;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Weapons;
using ExtensionMethods;
using Mirror;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class BeamWeaponController : MonoBehaviour
    {
        [SerializeField] private BeamWeaponState beamWeaponState;
        [SerializeField] private Networking.NetworkedSoundEffectPlayer soundEffectPlayer;

        /// <summary>
        /// Seconds each end of the beam takes to travel from the launch point to the target.
        /// </summary>
        private const float TravelTime = 0.2f;

        private SpawnedObject _target;
        private Transform _targetTransform;
        private SpawnedObject _source;
        private Weapon _weapon;
        private WeaponTarget _targetSystem;
        private float _lifespan;
        private float _launchTime;
        private float _endTime;
        private Transform _launchPoint;
        private Vector3 _launchPointPosition;
        /// <summary>
        /// Cached each frame so the beam keeps using the last known positions if the transforms are
        /// destroyed.
        /// </summary>
        private Vector3 _targetTransformPosition;
        private bool _completed;

        private void Start()
        {
            if (!Networking.ValvatorNetworkManager.IsServer)
            {
                // Removes only this component on clients, so the movement and hit logic run solely
                // on the server.
                Destroy(this);
            }
        }

        public void Launch(Transform launchPoint, SpawnedObject target, SpawnedObject source, Weapon details, float size, WeaponTarget targetSystem)
        {
            beamWeaponState.Launch(details.config.model, details.config.impactModel, size);

            _launchPoint = launchPoint;
            _target = target;
            _source = source;
            _weapon = details;
            _targetSystem = targetSystem;
            _lifespan = details.style.lifespan;
            _launchTime = Time.time;
            // The back end starts moving TravelTime before expiry so it reaches the target as the
            // lifespan ends; with a lifespan of 1.0 it starts at 0.8 s.
            _endTime = _launchTime + _lifespan - TravelTime;

            // Aims at the loaded model's parent when there is one, otherwise at the target's own
            // transform.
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

        private void Update()
        {
            if (_completed)
            {
                return;
            }


            if (_targetTransform != null)
            {
                _targetTransformPosition = _targetTransform.transform.position;
            }

            if (_launchPoint != null)
            {
                _launchPointPosition = _launchPoint.position;
            }
            else
            {
                _launchPointPosition = transform.position;
            }

            // Clamping happens before dividing, so the value runs from 0 to 5, but Vector3.Lerp
            // clamps t to 1. At 0.1 s the front end is halfway and at 0.2 s it is on the target.
            // The back end stays at the launch point until _endTime, because a negative time
            // clamps to 0.
            var frontTarget = Mathf.Clamp01(Time.time - _launchTime) / TravelTime;
            var backTarget = Mathf.Clamp01(Time.time - _endTime) / TravelTime;

            var frontPoint = Vector3.Lerp(_launchPointPosition, _targetTransformPosition, frontTarget);
            var backPoint = Vector3.Lerp(_launchPointPosition, _targetTransformPosition, backTarget);

            beamWeaponState.SetFrontPoint(frontPoint);
            beamWeaponState.SetBackPoint(backPoint);

            // At expiry the back end has just reached the target, so the hit lands at the target's
            // position.
            if (Time.time <= _launchTime + _lifespan)
            {
                return;
            }

            HitTarget(backPoint);
        }

        private void HitTarget(Vector3 hitPoint)
        {
            // If the target is gone, no damage or sound is applied, but the beam is still ended
            // and completed.
            if (_target != null)
            {
                _target.ApplyWeaponHit(_source, hitPoint, _weapon, _targetSystem);
                beamWeaponState.PlayImpactEffect(hitPoint);

                var randomHitSound = _weapon.config.impactSounds.GetRandomItem();
                soundEffectPlayer.PlaySoundEffectByIdRpc(randomHitSound);
            }
            beamWeaponState.SetIsAlive(false);
            _completed = true;
        }
    }
}
