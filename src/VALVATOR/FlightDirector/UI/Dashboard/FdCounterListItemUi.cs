/*
 * Shows one counter as a row with its name, an editable value and decrement, increment and delete
 * buttons, and turns each user action into a script cue carrying the counter's id. The parent list
 * calls Populate to bind and show the row and Hide to release it. The row never changes its stored
 * value by itself; the shown value only changes when Populate is called again.
 */
using System.Globalization;
using VALVATOR.Config;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
  public class FdCounterListItemUi : MonoBehaviour
  {
    [SerializeField]
    private TextMeshProUGUI label;
    [SerializeField]
    private TMP_InputField valueEntry;
    [SerializeField]
    private Button decrementButton;
    [SerializeField]
    private Button incrementButton;
    [SerializeField]
    private Button deleteButton;

    private string _id;
    private int _value;

    /// <summary>
    /// Set only while Populate writes the field, so an end-edit raised during that write does not
    /// send a SetCounter cue.
    /// </summary>
    private bool _pauseUiNotificationCueExecution;

    /// <summary>
    /// Passed as the target object id of every cue this row sends.
    /// </summary>
    private const int IrrelevantTargetObjectId = -2;

    private void Awake()
    {
      decrementButton.onClick.AddListener(OnDecrementButton);
      incrementButton.onClick.AddListener(OnIncrementButton);
      deleteButton.onClick.AddListener(OnDeleteButton);
      valueEntry.onEndEdit.AddListener(OnValueEntryEndEdit);
    }

    private void OnDestroy()
    {
      decrementButton.onClick.RemoveListener(OnDecrementButton);
      incrementButton.onClick.RemoveListener(OnIncrementButton);
      deleteButton.onClick.RemoveListener(OnDeleteButton);
      valueEntry.onEndEdit.RemoveListener(OnValueEntryEndEdit);
    }

    public void Populate(string key, int value)
    {
      _pauseUiNotificationCueExecution = true;
      _id = key;
      _value = value;
      label.text = key + ":";
      // The integer is formatted with the current culture and written without notify, so no
      // end-edit event fires.
      valueEntry.SetTextWithoutNotify(_value.ToString(CultureInfo.CurrentCulture));
      gameObject.SetActive(true);
      _pauseUiNotificationCueExecution = false;
    }

    public void Hide()
    {
      // With the id cleared, the row no longer refers to the counter it showed, and it can be
      // bound to another counter by Populate.
      _id = null;
      gameObject.SetActive(false);
    }

    private void OnDecrementButton()
    {
      Cue.CreateAndExecute("Scripts.UpdateCounter", new { id = _id, delta = -1 }, IrrelevantTargetObjectId);
    }

    private void OnIncrementButton()
    {
      Cue.CreateAndExecute("Scripts.UpdateCounter", new { id = _id, delta = 1 }, IrrelevantTargetObjectId);
    }

    private void OnDeleteButton()
    {
      Cue.CreateAndExecute("Scripts.RemoveCounter", new { id = _id }, IrrelevantTargetObjectId);
    }

    private void OnValueEntryEndEdit(string value)
    {
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }
      // The current culture is tried first, then the invariant culture with thousands separators
      // allowed. For example, on a culture that uses a comma as the decimal mark, "1.5" fails the
      // first parse and yields 1.5 from the second. Text that fails both parses is dropped and no
      // cue is sent.
      var success = float.TryParse(valueEntry.text, NumberStyles.Float, CultureInfo.CurrentCulture, out var result);
      if (!success)
      {
        success = float.TryParse(valueEntry.text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
        if (!success)
        {
          return;
        }
      }
      Cue.CreateAndExecute("Scripts.SetCounter", new { id = _id, value = result }, IrrelevantTargetObjectId);
    }
  }
}
