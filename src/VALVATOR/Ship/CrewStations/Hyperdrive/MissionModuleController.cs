/*
 * Passes mission settings to one inspector-assigned UI. Loaded settings come from GetSettings, and
 * defaults are a new MissionModuleSettings; both go through ApplySettings.
 */
using UnityEngine;
using VALVATOR.Config.CrewStations;

namespace VALVATOR.Ship.CrewStations.Hyperdrive
{
  public class MissionModuleController : CrewStationModuleController
  {
    [SerializeField] private MonoBehaviour missionUi;
    
    private MissionModuleSettings _settings;

    /// <summary>
    /// On a null result, _settings stays null and missionUi is never initialized.
    /// </summary>
    protected override void OnSettingsLoaded()
    {
      base.OnSettingsLoaded();
      _settings = GetSettings<MissionModuleSettings>();
      
      if (_settings != null)
      {
        ApplySettings(_settings);
      }
      else
      {
        Debug.LogError($"[{nameof(MissionModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(MissionModuleSettings)}.");
      }
    }

    protected override void OnDefaultSettings()
    {
      base.OnDefaultSettings();
      _settings = new MissionModuleSettings();
      ApplySettings(_settings);
    }

    /// <summary>
    /// An unassigned missionUi is skipped without a log, and a component lacking the interface logs
    /// an error.
    /// </summary>
    private void ApplySettings(MissionModuleSettings settings)
    {
      if (missionUi is IMissionModuleSettingsConsumer missionConsumer)
      {
        missionConsumer.Init(settings);
      }
      else if (missionUi != null)
      {
        Debug.LogError($"[{nameof(MissionModuleController)}] missionUi ({missionUi.GetType().Name}) does not implement {nameof(IMissionModuleSettingsConsumer)} interface.");
      }
    }
  }
}
