/*
 * Labels the screen at startup with the build's version from Unity player settings, prefixed with
 * v.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI
{
    public class VersionNumber : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI label;

        private void Start()
        {
            label.text = $"v{Application.version}";
        }
    }
}
