/*
 * Pairs a MultiClickableButton with its TextMeshPro label and optional Tooltip, exposing both and
 * relabelling them through Set.
 */
using TMPro;
using Template.Scripts.UI;
using UnityEngine;

namespace VALVATOR.UI
{
    public class TextMultiClickableButtonUi : MonoBehaviour
    {
        [SerializeField] private MultiClickableButton button;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private Tooltip tooltip;
        
        public MultiClickableButton Button => button;
        public TextMeshProUGUI Text => text;

        public void SetActive(bool value) => gameObject.SetActive(value);

        public void Set(string textValue, string tooltipText)
        {
            text.SetText(textValue);
            // The tooltip keeps its previous text when none is assigned or the new text is empty.
            if (tooltip != null && !string.IsNullOrEmpty(tooltipText))
            {
                tooltip.SetText(tooltipText);
            }
        }
    }
}
