/*
 * Declares an empty settings component with no fields or behaviour.
 */
using UnityEngine;

namespace VALVATOR.UI.MainMenu
{
    public class SettingsUi : MonoBehaviour
    {
    }
}
