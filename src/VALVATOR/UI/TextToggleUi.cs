/*
 * Pairs a Toggle with its label; Set writes the text and the checked state in one call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class TextToggleUi : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private TextMeshProUGUI text;
        
        public Toggle Toggle => toggle;

        public void SetActive(bool value) => gameObject.SetActive(value);

        public void Set(string textValue, bool selected)
        {
            text.SetText(textValue);
            // Assigning isOn notifies the toggle's onValueChanged listeners when the state
            // changes.
            toggle.isOn = selected;
        }
    }
}
