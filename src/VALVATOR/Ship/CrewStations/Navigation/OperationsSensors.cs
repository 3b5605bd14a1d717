/*
 * Refreshes the selected character when any of three per-character percentage signals fires.
 * Listeners are added in Awake and removed in OnDestroy, so the global Signals hub keeps no
 * handler for a destroyed object.
 */
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Ship.Shared;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Ship.CrewStations.Navigation
{
  public class OperationsSensors : CrewSensorsSensorsBase
  {
    
    /// <summary>
    /// Every AddListener here needs a matching RemoveListener in OnDestroy with the same method
    /// group, so a new signal must be added in both places.
    /// </summary>
    protected override void Awake()
    {
      base.Awake();
      
      Signals.Get<CharacterWeaponsPercentChangedSignal>().AddListener(OnCharacterWeaponsPercentChanged);
      Signals.Get<CharacterShieldsPercentChangedSignal>().AddListener(OnCharacterShieldsPercentChanged);
      Signals.Get<CharacterEnginesPercentChangedSignal>().AddListener(OnCharacterEnginesPercentChanged);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      Signals.Get<CharacterWeaponsPercentChangedSignal>().RemoveListener(OnCharacterWeaponsPercentChanged);
      Signals.Get<CharacterShieldsPercentChangedSignal>().RemoveListener(OnCharacterShieldsPercentChanged);
      Signals.Get<CharacterEnginesPercentChangedSignal>().RemoveListener(OnCharacterEnginesPercentChanged);
    }

    /// <summary>
    /// newValue is ignored. All three handlers forward only the id, so which percentage changed
    /// makes no difference to the refresh.
    /// </summary>
    private void OnCharacterWeaponsPercentChanged(int id, float newValue) 
    {
      RefreshSelectedCharacter(id);
    }

    private void OnCharacterShieldsPercentChanged(int id, float newValue) 
    {
      RefreshSelectedCharacter(id);
    }

    private void OnCharacterEnginesPercentChanged(int id, float newValue) 
    {
      RefreshSelectedCharacter(id);
    }
  }
}
