/*
 * The indicator for one hyperjump step. SetReady shows one of two icons, never both, and stores
 * the flag that HyperjumpUi reads through Ready when it decides whether to open the jump control.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Hyperdrive
{
    public class HyperjumpStepUi : MonoBehaviour
    {
        [SerializeField] private GameObject readyIcon;
        [SerializeField] private GameObject notReadyIcon;
        [SerializeField] private TextMeshProUGUI label;

        private bool _ready;

        public bool Ready => _ready;

        public void SetReady(bool ready)
        {
            _ready = ready;
            readyIcon.SetActive(ready);
            notReadyIcon.SetActive(!ready);
        }

        public void SetLabel(string text)
        {
            // Labels always display upper-cased, using invariant casing.
            label.SetText(text.ToUpperInvariant());
        }
    }
}
