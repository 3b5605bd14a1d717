/*
 * Runs a projectile locally, with no network calls. Launch places it at the launch point, marks
 * its LocalProjectileState alive, requests its model through a signal and announces the launch
 * parameters through OnLaunched. Update does no moving itself; it only ends the projectile when
 * its lifespan passes or its target is gone.
 */
using System;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Weapons;
using UnityEngine;

namespace VALVATOR.NPCs.Combat
{
    public class LocalProjectileController : MonoBehaviour, IProjectileController
    {
        [SerializeField] private LocalProjectileState projectileState;

        private Transform _target;
        private float _lifespan;
        private float _launchTime;
        private bool _isLaunched;

        public event Action<Transform, Transform, float, float, float> OnLaunched;

        private void Awake()
        {
            // A PredictiveHomingMotion on the same object is handed this controller and the state
            // in Awake, before any Launch.
            var motion = GetComponent<PredictiveHomingMotion>();
            if (motion != null)
            {
                motion.SetControllerAndState(this, projectileState);
            }
        }

        public void Launch(Transform launchPoint, Transform target, Weapon weapon)
        {
            transform.position = launchPoint.position;
            transform.rotation = launchPoint.rotation;

            _target = target;
            _lifespan = weapon.style.lifespan;
            _launchTime = Time.time;
            _isLaunched = true;

            if (projectileState != null)
            {
                projectileState.SetIsAlive(true);
            }

            // The model arrives through the callback and is parented under this object, so it
            // moves with it.
            Signals.Get<RequestModelSignal>().Dispatch(weapon.config.model, OnModelReceived);

            OnLaunched?.Invoke(launchPoint, target, weapon.style.moveSpeed, weapon.style.turnSpeed, _lifespan);
        }

        private void Update()
        {
            if (!_isLaunched)
            {
                return;
            }

            // Once LifetimeExpired has marked the state dead, Update returns here, so expiry
            // happens only once per launch.
            if (projectileState == null || !projectileState.IsAlive)
            {
                return;
            }

            if (Time.time > _launchTime + _lifespan)
            {
                LifetimeExpired();
                return;
            }

            if (_target == null)
            {
                LifetimeExpired();
            }
        }

        private void OnModelReceived(GameObject model)
        {
            Instantiate(model, transform);
        }

        private void LifetimeExpired()
        {
            if (projectileState != null)
            {
                projectileState.SetIsAlive(false);
            }
        }
    }
}
