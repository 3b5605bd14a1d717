/*
 * Passes hyperdrive settings to the star map UI and the hyperjump UI. Each settings hook stores
 * one HyperdriveModuleSettings in _settings, either from GetSettings or a new default instance,
 * and ApplySettings gives that same object to every assigned UI that implements
 * IHyperdriveModuleSettingsConsumer.
 */
using UnityEngine;
using VALVATOR.Config.CrewStations;

namespace VALVATOR.Ship.CrewStations.Hyperdrive
{
  public class HyperdriveModuleController : CrewStationModuleController
  {
    [SerializeField] private MonoBehaviour starMapUi;
    [SerializeField] private MonoBehaviour hyperjumpUi;
    
    private HyperdriveModuleSettings _settings;

    /// <summary>
    /// A null result from GetSettings leaves _settings null and both UIs uninitialized, with only
    /// an error logged.
    /// </summary>
    protected override void OnSettingsLoaded()
    {
      base.OnSettingsLoaded();
      _settings = GetSettings<HyperdriveModuleSettings>();
      
      if (_settings != null)
      {
        ApplySettings(_settings);
      }
      else
      {
        Debug.LogError($"[{nameof(HyperdriveModuleController)}] Module '{ModuleConfig.id}' has settings flag but failed to deserialize {nameof(HyperdriveModuleSettings)}.");
      }
    }

    protected override void OnDefaultSettings()
    {
      base.OnDefaultSettings();
      _settings = new HyperdriveModuleSettings();
      ApplySettings(_settings);
    }

    /// <summary>
    /// Both UIs receive the same instance. A null field is skipped quietly, and a component without
    /// the interface only logs an error.
    /// </summary>
    private void ApplySettings(HyperdriveModuleSettings settings)
    {
      if (starMapUi is IHyperdriveModuleSettingsConsumer starMapConsumer)
      {
        starMapConsumer.Init(settings);
      }
      else if (starMapUi != null)
      {
        Debug.LogError($"[{nameof(HyperdriveModuleController)}] {nameof(starMapUi)} ({starMapUi.GetType().Name}) does not implement {nameof(IHyperdriveModuleSettingsConsumer)} interface.");
      }

      if (hyperjumpUi is IHyperdriveModuleSettingsConsumer hyperjumpConsumer)
      {
        hyperjumpConsumer.Init(settings);
      }
      else if (hyperjumpUi != null)
      {
        Debug.LogError($"[{nameof(HyperdriveModuleController)}] hyperdriveUi ({hyperjumpUi.GetType().Name}) does not implement {nameof(IHyperdriveModuleSettingsConsumer)} interface.");
      }
    }
  }
}
