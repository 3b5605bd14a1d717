/*
 * Fills the credits text with the contents of an assigned text asset when the object starts.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.MainMenu
{
    public class CreditsUi : MonoBehaviour
    {
        [SerializeField] private TextAsset            credits;
        [SerializeField] private TextMeshProUGUI creditsText;

        private void Start()
        {
            creditsText.SetText(credits.text);
        }
    }
}
