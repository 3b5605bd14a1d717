/*
 * Tunes a particle system's emission, start speed and lifetime to how fast the camera is moving,
 * blending between the settings for a minimum and a maximum ship speed.
 */
using System;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.Visuals.Effects
{
    [Serializable]
    internal class SpeedEffectParameters
    {
        public float shipSpeed = 1f;
        public float particleStartSpeed = 1f;
        public int emission = 1;
        public float lifetime = 1f;
    }

    [RequireComponent(typeof(ParticleSystem))]
    public class SpeedEffectParticles : MonoBehaviour
    {
        [SerializeField] private SpeedEffectParameters minSpeedParameters;
        [SerializeField] private SpeedEffectParameters maxSpeedParameters;

        [SerializeField] private Transform cameraTransform;
        [SerializeField, ReadOnly] private float shipSpeed;

        private ParticleSystem _particles;
        private ParticleSystem.EmissionModule _emission;
        private Vector3 _lastPos = Vector3.zero;
        private ParticleSystem.MainModule _mainModule;
        private const float UpdateInterval = 0.125f;
        private float _lastUpdateTime = 0f;

        private void Awake()
        {
            _particles = GetComponent<ParticleSystem>();
            _emission = _particles.emission;
            _mainModule = _particles.main;

            _lastPos = cameraTransform.position;
            shipSpeed = 0f;
        }

        private void Update()
        {
            // Only update parameters every UpdateInterval
            if (Time.time > _lastUpdateTime + UpdateInterval)
            {
                // Speed is the camera's travel since the last sample over the elapsed time, taken
                // on the first frame more than 0.125 s after the previous sample; the first sample
                // measures from time 0.
                var timeDelta = Time.time - _lastUpdateTime;
                _lastUpdateTime = Time.time;
                var positionDelta = cameraTransform.position - _lastPos;
                shipSpeed = positionDelta.magnitude / timeDelta;
                _lastPos = cameraTransform.position;

                // InverseLerp clamps t to 0..1, so speeds outside the range use the end values;
                // with ship speeds 10 and 50, a speed of 30 gives t 0.5 and emission halfway
                // between the two ends.
                var t = Mathf.InverseLerp(minSpeedParameters.shipSpeed, maxSpeedParameters.shipSpeed, shipSpeed);
                _emission.rateOverTime =
                    Mathf.Lerp(minSpeedParameters.emission, maxSpeedParameters.emission, t);
                _mainModule.startSpeed =
                    Mathf.Lerp(minSpeedParameters.particleStartSpeed, maxSpeedParameters.particleStartSpeed, t);
                _mainModule.startLifetime = Mathf.Lerp(minSpeedParameters.lifetime, maxSpeedParameters.lifetime, t);
            }
        }
    }
}
