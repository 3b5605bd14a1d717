/*
 * Pairs a button with its TextMeshPro label so callers can reach both, relabel it through Set and
 * show or hide the whole GameObject.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class TextButtonUi : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private TextMeshProUGUI text;

        public Button Button => button;
        public TextMeshProUGUI Text => text;

        public void SetActive(bool value) => gameObject.SetActive(value);

        public void Set(string textValue)
        {
            text.SetText(textValue);
        }
    }
}
