/*
 * Swaps a Toggle's whole ColorBlock between two Inspector-set blocks whenever its isOn value
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class ToggleColorChanger : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [Header("On Colors")]
        [SerializeField] private ColorBlock onColorBlock;
        [Header("Off Colors")]
        [SerializeField] private ColorBlock offColorBlock;
        
        private void Start()
        {
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
            // Applied once at start so the colors match the initial state before any change event
            // fires.
            OnToggleValueChanged(toggle.isOn);
        }

        private void OnDestroy()
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        private void OnToggleValueChanged(bool isOn)
        {
            toggle.colors = isOn ? onColorBlock : offColorBlock;
        }
    }
}
