/*
 * Turns its transform each frame by rotationSpeed, read as degrees per second on each axis.
 */
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class GenericRotator : MonoBehaviour
    {
        public Vector3 rotationSpeed = Vector3.zero;
        void Update()
        {
            transform.Rotate(rotationSpeed * Time.deltaTime);
        }
    }
}
