/*
 * Keeps a toggle and the stored connection sound effect preference in step: Awake reads it, and
 * each toggle change writes it back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
  public class AudioSettingsUi : MonoBehaviour
  {
    [SerializeField] private Toggle connectionSoundEffectToggle;

    private void Awake()
    {
      // A missing key defaults to 1, so the effect starts enabled.
      connectionSoundEffectToggle.isOn = (PlayerPrefs.GetInt("Play Connection Sound Effect", 1) == 1);
      connectionSoundEffectToggle.onValueChanged.AddListener(OnConnectionSoundEffectToggleChanged);
    }

    private void OnDestroy()
    {
      connectionSoundEffectToggle.onValueChanged.RemoveListener(OnConnectionSoundEffectToggleChanged);
    }

    private static void OnConnectionSoundEffectToggleChanged(bool value)
    {
      PlayerPrefs.SetInt("Play Connection Sound Effect", value ? 1 : 0);
    }
  }
}
