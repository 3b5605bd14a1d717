/*
 * Holds a text note for the inspector and removes itself on Awake, so it has no effect at runtime.
 */
using UnityEngine;

namespace Template.Scripts.Utilities
{
    public class DeveloperNote : MonoBehaviour
    {
        [TextArea(2, 10)] public string note;

        void Awake()
        {
            Destroy(this);
        }
    }
}
