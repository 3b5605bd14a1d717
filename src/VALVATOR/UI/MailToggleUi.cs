/*
 * One row of a mail list: shows a sender and a subject and exposes its toggle for selection.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class MailToggleUi : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private TextMeshProUGUI sender;
        [SerializeField] private TextMeshProUGUI subject;

        public Toggle Toggle => toggle;

        public void SetActive(bool value)
        {
            gameObject.SetActive(value);
        }

        public void Set(string senderValue, string subjectValue, bool selected)
        {
            sender.SetText(senderValue);
            subject.SetText(subjectValue);
            // Setting isOn directly fires the toggle's onValueChanged listeners whenever the value
            // actually changes.
            toggle.isOn = selected;
        }
    }
}
