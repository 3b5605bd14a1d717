/*
 * Shows the name, classification and sensor sprite of the target picked on the crew sensors, and
 * hides them behind an unidentified placeholder unless the assigned ship has identified that
 * target. Selection events from the sensors switch between the info and no-target containers and
 * then feed UpdateSelection. UpdateSelection uses IsIdentified to choose what to display and
 * stores the result in IsTargetIdentified for subclasses. IsDeepScanned applies the same test to
 * the deep scan list.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using VALVATOR.UI.Shared;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.UI.Shared
{
  public class SensorsTargetDetailsUiBase : MonoBehaviour
  {
    [SerializeField] protected CrewSensorsSensorsBase navigationSensors;
    [SerializeField] protected GameObject targetInfoContainer;
    [SerializeField] protected GameObject noTargetContainer;

    [SerializeField] private TextMeshProUGUI targetName;
    [SerializeField] private TextMeshProUGUI targetClassification;
    [SerializeField] private GameObject unidentifiedObject;
    [SerializeField] private Image spriteImage;
    [SerializeField] private Gradient2 spriteGradient;

    [SerializeField] protected Sprite unidentifiedSprite;

    private string _name;
    private string _classification;

    private bool _pauseUiNotificationCueExecution = false;
    /// <summary>
    /// Set by each UpdateSelection call that gets a non-null object; subclasses can read it after
    /// calling the base method.
    /// </summary>
    protected bool IsTargetIdentified = false;

    protected virtual void Awake()
    {
      navigationSensors.OnCharacterSelectedEvent += OnCharacterSelected;
    }

    protected virtual void OnDestroy()
    {
      navigationSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
    }

    protected virtual void OnCharacterSelected(SpawnedObject selectedObject)
    {
      // Container visibility follows the sensors' selection count rather than the argument; a null
      // argument leaves the previously shown details in place.
      if (navigationSensors.SelectedObjects.Count == 0)
      {
        targetInfoContainer.SetActive(false);
        noTargetContainer.SetActive(true);
      }
      else
      {
        targetInfoContainer.SetActive(true);
        noTargetContainer.SetActive(false);
      }

      UpdateSelection(selectedObject);
    }

    protected virtual void UpdateSelection(SpawnedObject selectedObject)
    {
      if (selectedObject == null)
      {
        return;
      }

      // is this object identified?
      IsTargetIdentified = IsIdentified(selectedObject);

      var state = selectedObject.CharacterState;
      // Without character state the name fields stay as they were, but the sprite below still
      // updates.
      if (state != null)
      {
        // update sensors UI
        if (IsTargetIdentified)
        {
          targetName.gameObject.SetActive(true);
          targetClassification.gameObject.SetActive(true);
          unidentifiedObject.SetActive(false);

          // _name and _classification keep the raw strings; only the displayed copies are stripped
          // and upper-cased.
          _name = state.CharacterName;
          _classification = state.Classification;

          // remove brackets and their contents from the displayed strings
          targetName.text = _name.RemoveBracketedText().ToUpper();
          targetClassification.text = _classification.RemoveBracketedText().ToUpper();
        }
        else
        {
          targetName.gameObject.SetActive(false);
          targetClassification.gameObject.SetActive(false);

          unidentifiedObject.SetActive(true);
        }
      }

      var appearanceState = selectedObject.NpcAppearanceState;
      if (appearanceState != null)
      {
        spriteImage.sprite = IsTargetIdentified ? appearanceState.SensorSprite : unidentifiedSprite;
        // The gradient tint comes from the appearance colour even for unidentified targets; only
        // the sprite switches to the placeholder.
        spriteGradient.EffectGradient = ColorHelper.GetGradientForHexColor(appearanceState.SensorSpriteColor);
      }
    }

    protected bool IsIdentified(SpawnedObject selectedObject)
    {
      if (selectedObject == null)
      {
        return false;
      }

      var state = selectedObject.CharacterState;
      if (state == null)
      {
        return false;
      }

      // This null check runs before the own-ship test, so the assigned ship counts as identified
      // only if its IdentifiedBy list exists.
      if (state.IdentifiedBy == null)
      {
        return false;
      }
      // The assigned ship is treated as identified without having to appear in its own list.
      if (selectedObject.Id == navigationSensors.AssignedShip.Id)
      {
        return true;
      }
      if (state.IdentifiedBy.Contains(navigationSensors.AssignedShip.Id))
      {
        return true;
      }

      return false;
    }

    protected bool IsDeepScanned(SpawnedObject selectedObject)
    {
      if (selectedObject == null)
      {
        return false;
      }

      var state = selectedObject.CharacterState;
      if (state == null)
      {
        return false;
      }

      // Same order of checks as IsIdentified, applied to DeepScannedBy.
      if (state.DeepScannedBy == null)
      {
        return false;
      }
      if (selectedObject.Id == navigationSensors.AssignedShip.Id)
      {
        return true;
      }
      if (state.DeepScannedBy.Contains(navigationSensors.AssignedShip.Id))
      {
        return true;
      }

      return false;
    }
  }
}
