/*
 * Pulses the uniform scale between minScale and maxScale on a sine wave, and resets to unit scale
 * when disabled.
 */
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class SineScale : MonoBehaviour
    {
        [SerializeField, Range(0, 1)] private float offset;
        [SerializeField] private float speed = 1f;
        [SerializeField] private float minScale = 1f;
        [SerializeField] private float maxScale = 1.2f;

        private void Update()
        {
            // t runs from 0 to 1; offset shifts time before the speed multiply, so speed 1 gives a
            // period of 2π, about 6.3 seconds.
            float t = (Mathf.Sin((Time.time + offset) * speed) + 1) / 2;
            transform.localScale = Vector3.one * Mathf.Lerp(minScale, maxScale, t);
        }

        private void OnDisable()
        {
            transform.localScale = Vector3.one;
        }
    }
}
