/*
 * Reflects the assigned ship's stealth in the UI: the ship image fades towards a set alpha while
 * stealth is on, the stealth container shows only if the ship has stealth, and the labels follow a
 * label text. All three arrive as signals filtered by ship id. OnStealthSwitch updates the view
 * locally and then executes a cue carrying the new state for the ship.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.Shared
{
  public class StealthUiBase : MonoBehaviour
  {
    [SerializeField] protected AssignedShip assignedShip;
    [SerializeField, Range(0f, 1f)] private float stealthOnImageAlpha = 0.2f;
    [SerializeField] private float animationDuration = 0.5f;
    [SerializeField] private Image shipImage;
    [SerializeField] private GameObject stealthContainer;
    [SerializeField] private bool textToUpperCase = true;
    [SerializeField] private string labelSuffix = ":";
    [SerializeField] private TextMeshProUGUI[] stealthLabels;
    [Space(10)]
    [SerializeField, ReadOnly] private bool stealthOn;
    [SerializeField, ReadOnly] private bool hasStealth;

    protected virtual void Awake()
    {
      Signals.Get<StealthOnChangedSignal>().AddListener(OnStealthStateChanged);
      Signals.Get<HasStealthChangedSignal>().AddListener(OnHasStealthChanged);
      Signals.Get<StealthLabelChangedSignal>().AddListener(OnStealthLabelChanged);
    }

    protected virtual void OnDestroy()
    {
      Signals.Get<StealthOnChangedSignal>().RemoveListener(OnStealthStateChanged);
      Signals.Get<HasStealthChangedSignal>().RemoveListener(OnHasStealthChanged);
      Signals.Get<StealthLabelChangedSignal>().RemoveListener(OnStealthLabelChanged);
    }

    protected void OnStealthSwitch(bool newState)
    {
      SetStealth(newState);
      Cue.CreateAndExecute(
        "Defense.SetStealthOn",
        new MultipurposeBoolValueCue { value = newState },
        assignedShip.Id);
    }

    private void OnStealthStateChanged(int targetObjectId, bool value)
    {
      if (assignedShip.Id != targetObjectId)
      {
        return;
      }

      SetStealth(value);
    }

    protected virtual void SetStealth(bool newState)
    {
      stealthOn = newState;

      // The tween starts from the current alpha, so switching mid-fade continues from where the
      // image is.
      var fromColor = shipImage.color.a;
      // Example: with the default stealthOnImageAlpha of 0.2, turning stealth on fades alpha from
      // 1 to 0.2, and turning it off fades back to 1.
      var toColor = stealthOn ? stealthOnImageAlpha : 1f;
      // An inactive image gets its alpha set directly instead of being tweened, so the alpha is
      // already correct when the image is shown.
      if (shipImage.gameObject.activeInHierarchy)
      {
        PrimeTween.Tween.Alpha(
          shipImage,
          fromColor,
          toColor,
          animationDuration);
      }
      else
      {
        shipImage.color = new Color(
          shipImage.color.r,
          shipImage.color.g,
          shipImage.color.b,
          toColor);
      }
    }

    protected virtual void OnHasStealthChanged(int targetObjectId, bool value)
    {
      if (assignedShip.Id != targetObjectId)
      {
        return;
      }

      hasStealth = value;
      stealthContainer.SetActive(hasStealth);
    }

    protected virtual void OnStealthLabelChanged(int targetObjectId, string newLabel)
    {
      if (assignedShip.Id != targetObjectId)
      {
        return;
      }

      // Example: with the defaults, "cloak" becomes "CLOAK:" on every label.
      var processedLabel = textToUpperCase ? newLabel.ToUpper() : newLabel;
      foreach (var label in stealthLabels)
      {
        label.text = processedLabel + labelSuffix;
      }
    }
  }
}
