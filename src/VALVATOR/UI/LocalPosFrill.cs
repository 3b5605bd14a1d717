/*
 * Makes an object wander around its starting local position using Perlin noise over time, with
 * separate offsets so that x and y move independently.
 */
using UnityEngine;

namespace VALVATOR.UI
{
    public class LocalPosFrill : MonoBehaviour
    {
        [SerializeField] private float speed;
        [SerializeField] private float xMagnitude;
        [SerializeField] private float yMagnitude;

        [SerializeField] [Range(0.0f, 10.0f)] private float xOffset;
        [SerializeField] [Range(0.0f, 10.0f)] private float yOffset;

        private Vector3 _initialLocalPos;

        private void Start()
        {
            _initialLocalPos = transform.localPosition;
        }

        private void Update()
        {
            var targetPos = _initialLocalPos;
            // PerlinNoise returns about 0..1, so subtracting 0.5 centres the drift. With
            // xMagnitude 10, x stays within roughly ±5 of the start. z keeps its starting value.
            targetPos.x = _initialLocalPos.x + (Mathf.PerlinNoise(Time.time * speed, xOffset) - 0.5f) * xMagnitude;
            targetPos.y = _initialLocalPos.y + (Mathf.PerlinNoise(Time.time * speed, yOffset) - 0.5f) * yMagnitude;
            transform.localPosition = targetPos;
        }
    }
}
