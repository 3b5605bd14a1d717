/*
 * Shows the crew stations of one ship on a dashboard and turns user actions into cues aimed at
 * that ship. Station signals are dropped unless their target id matches the assigned ship. For a
 * station name not seen before, a row is taken from a fixed pool and a new FdCrewData record is
 * stored by name; later signals mutate that record and call its row's Refresh. Rows raise login,
 * health and more-options events that become cues here, and an all-stations section sends bulk
 * login, health and overlay cues. A more-options panel edits the overlay of one station, or of all
 * stations, through a combo box or typed text.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI;
using VALVATOR.UI.Shared;
using VALVATOR.Utilities;
using deVoid.Utils;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
  public class FdCrewUi : MonoBehaviour
  {
    [SerializeField]
    private AssignedShip assignedShip;
    [SerializeField]
    private GameObject defaultContainer;
    [Header("All Crew Stations")]
    [SerializeField]
    private Toggle loginToggle;
    [SerializeField]
    private Button decreaseHealthButton;
    [SerializeField]
    private Button increaseHealthButton;
    [SerializeField]
    private Button moreOptionsButton;
    [Header("More Options")]
    [SerializeField]
    private GameObject moreOptionsContainer;
    [SerializeField]
    private TextMeshProUGUI moreOptionsHeader;
    [SerializeField]
    private AutoCompleteComboBoxModified overlayComboBox;
    [SerializeField]
    private TMP_InputField inputField;
    /// <summary>
    /// Choices loaded into the overlay combo box in Awake; "None" matches the default overlay of a
    /// new FdCrewData.
    /// </summary>
    [SerializeField]
    private string[] overlayOptions = {
      "None",
      "Attention",
      "Static",
      "Glitch",
      "Blackout"
    };
    [Space(10)]
    [Header("Crew")]
    [SerializeField]
    private List<FdCrewListItemUi> crewUis = new();

    /// <summary>
    /// Rows not yet bound to a station, handed out from the front in inspector order.
    /// </summary>
    private readonly List<FdCrewListItemUi> _availableCrewUis = new();

    /// <summary>
    /// Maps each station name to its record. Each record holds its row and the row holds the same
    /// record object, so the display is updated by mutating a field and calling Refresh. The
    /// dictionary is shown read-only in the inspector.
    /// </summary>
    [SerializeField]
    [ReadOnly]
    private SerializedDictionary<string, FdCrewData> crewDataDict = new();

    /// <summary>
    /// Station name used by the more-options selection to mean every station; it is also the panel
    /// header in that case.
    /// </summary>
    private const string AllCrewStations = "All Crew Stations";
    /// <summary>
    /// Set while the code itself writes the login toggle or the overlay combo box, so the handlers
    /// ignore the changes those writes cause.
    /// </summary>
    private bool _pauseUiNotificationCueExecution;
    /// <summary>
    /// Station whose overlay the more-options panel edits, or AllCrewStations; null until the panel
    /// is first opened.
    /// </summary>
    private string _selectedCrewName;

    private void Awake()
    {
      foreach (var item in crewUis)
      {
        _availableCrewUis.Add(item);
        // Init hides each row until a station is bound to it.
        item.Init();
        item.OnMoreOptionsButtonClickedEvent += OnMoreOptionsButtonClicked;
        item.OnLoginToggleChangedEvent += OnLoginToggle;
        item.OnHealthSliderValueChangedEvent += OnHealthSliderChanged;
      }

      foreach (var item in overlayOptions)
      {
        overlayComboBox.AddItem(item);
      }

      moreOptionsButton.onClick.AddListener(OnMoreOptionsButtonClicked);
      decreaseHealthButton.onClick.AddListener(DecreaseAllCrewHealth);
      increaseHealthButton.onClick.AddListener(IncreaseAllCrewHealth);
      loginToggle.onValueChanged.AddListener(OnAllCrewStationsLoginToggleChanged);
      overlayComboBox.OnItemSelected.AddListener(OnOverlaySelected);
      inputField.onEndEdit.AddListener(OnEndEdit);

      Signals.Get<CrewStationConnectedChangedSignal>().AddListener(OnCrewStationConnectedChanged);
      Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnCrewStationLoggedInChanged);
      Signals.Get<CrewStationHealthChangedSignal>().AddListener(OnCrewStationHealthChanged);
      Signals.Get<CrewStationOverlayChangedSignal>().AddListener(OnCrewStationOverlayChanged);
      Signals.Get<CrewStationNoControlsChangedSignal>().AddListener(OnCrewStationNoControlsChanged);
    }

    private void OnDestroy()
    {
      foreach (var item in crewUis)
      {
        item.OnMoreOptionsButtonClickedEvent -= OnMoreOptionsButtonClicked;
        item.OnLoginToggleChangedEvent -= OnLoginToggle;
        item.OnHealthSliderValueChangedEvent -= OnHealthSliderChanged;
      }

      moreOptionsButton.onClick.RemoveListener(OnMoreOptionsButtonClicked);
      decreaseHealthButton.onClick.RemoveListener(DecreaseAllCrewHealth);
      increaseHealthButton.onClick.RemoveListener(IncreaseAllCrewHealth);
      loginToggle.onValueChanged.RemoveListener(OnAllCrewStationsLoginToggleChanged);
      overlayComboBox.OnItemSelected.RemoveListener(OnOverlaySelected);
      inputField.onEndEdit.RemoveListener(OnEndEdit);

      Signals.Get<CrewStationConnectedChangedSignal>().RemoveListener(OnCrewStationConnectedChanged);
      Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnCrewStationLoggedInChanged);
      Signals.Get<CrewStationHealthChangedSignal>().RemoveListener(OnCrewStationHealthChanged);
      Signals.Get<CrewStationOverlayChangedSignal>().RemoveListener(OnCrewStationOverlayChanged);
      Signals.Get<CrewStationNoControlsChangedSignal>().RemoveListener(OnCrewStationNoControlsChanged);
    }

    private void OnMoreOptionsButtonClicked()
    {
      OnMoreOptionsButtonClicked(AllCrewStations);
    }

    /// <summary>
    /// Swaps the default view for the more-options panel and fills the combo box with the current
    /// overlay. For all stations this is the shared value; otherwise it is the chosen station's
    /// stored overlay, which must already be in crewDataDict.
    /// </summary>
    private void OnMoreOptionsButtonClicked(string selectedCrewName)
    {
      _pauseUiNotificationCueExecution = true;
      _selectedCrewName = selectedCrewName;
      moreOptionsHeader.SetText(selectedCrewName);
      defaultContainer.SetActive(false);
      moreOptionsContainer.SetActive(true);
      if (selectedCrewName == AllCrewStations)
      {
        overlayComboBox.SetValueWithoutNotify(GetSharedOverlayString());
      }
      else
      {
        overlayComboBox.SetValueWithoutNotify(crewDataDict[selectedCrewName].overlay);
      }
      _pauseUiNotificationCueExecution = false;
    }

    private void IncreaseAllCrewHealth()
    {
      ModifyAllCrewHealth(5);
    }

    private void DecreaseAllCrewHealth()
    {
      ModifyAllCrewHealth(-5);
    }

    /// <summary>
    /// Sends a single cue for the whole ship with the given amount (±5 from the two buttons); no
    /// local record is changed here.
    /// </summary>
    private void ModifyAllCrewHealth(float value)
    {
      Cue.CreateAndExecute("CrewStations.ModifyAllCrewStationsHealth", new { value }, assignedShip.Id);
    }

    /// <summary>
    /// The all-stations toggle reads on only when at least one station is connected and the
    /// logged-in count equals the connected count. For example, 2 connected and 2 logged in gives
    /// on, 2 connected and 1 logged in gives off, and no connected stations gives off. Logged-in
    /// stations are counted whether or not they are connected.
    /// </summary>
    private void UpdateAllCrewStationButtons()
    {
      var connectedCrewCount = 0;
      var loggedInCrewCount = 0;
      foreach (var (key, crewData) in crewDataDict)
      {
        if (crewData.isConnected)
        {
          connectedCrewCount++;
        }
        if (crewData.isLoggedIn)
        {
          loggedInCrewCount++;
        }
      }

      // Writing isOn fires onValueChanged; without the flag, that would send a SetLoggedIn cue to
      // every connected station.
      _pauseUiNotificationCueExecution = true;
      if (connectedCrewCount > 0 && loggedInCrewCount == connectedCrewCount)
      {
        loginToggle.isOn = true;
      }
      else
      {
        loginToggle.isOn = false;
      }
      _pauseUiNotificationCueExecution = false;
    }

    /// <summary>
    /// Only connected stations are compared. The method returns the common overlay when they all
    /// agree, "Mixed" as soon as one differs, and an empty string when none is connected. For
    /// example, connected overlays Static and Static give Static, while Static and Glitch give
    /// Mixed.
    /// </summary>
    private string GetSharedOverlayString()
    {
      var sharedOverlay = string.Empty;
      foreach (var (key, crewData) in crewDataDict)
      {
        if (!crewData.isConnected)
        {
          continue;
        }
        if (sharedOverlay == string.Empty)
        {
          sharedOverlay = crewData.overlay;
          continue;
        }
        if (sharedOverlay != crewData.overlay)
        {
          return "Mixed";
        }
      }
      return sharedOverlay;
    }

    /// <summary>
    /// Sends one SetLoggedIn cue per connected station with the toggle's new value; disconnected
    /// stations are left alone.
    /// </summary>
    private void OnAllCrewStationsLoginToggleChanged(bool value)
    {
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }

      foreach (var (key, crewData) in crewDataDict)
      {
        if (!crewData.isConnected)
        {
          continue;
        }
        OnLoginToggle(key, value);
      }
    }

    private void OnLoginToggle(string crewName, bool value)
    {
      Cue.CreateAndExecute("CrewStations.SetLoggedIn", new { station = crewName, value }, assignedShip.Id);
    }

    private void OnHealthSliderChanged(string crewName, float value)
    {
      Cue.CreateAndExecute("CrewStations.SetHealth", new { station = crewName, value }, assignedShip.Id);
    }

    /// <summary>
    /// A disconnect for an unknown station is ignored, so only a connect creates a record here. New
    /// records start connected, with their other fields at defaults.
    /// </summary>
    private void OnCrewStationConnectedChanged(int targetObjectId, string crewName, bool value)
    {
      if (targetObjectId != assignedShip.Id)
      {
        return;
      }

      if (crewDataDict.TryGetValue(crewName, out var crewData))
      {
        crewData.isConnected = value;
        crewData.crewUi.Refresh();
      }
      else // Not yet in the list
      {
        if (!value)
        {
          return;
        }
        var crewUi = GetNextCrewListItemUi();
        if (crewUi == null)
        {
          return;
        }
        var data = new FdCrewData
        {
          crewName = crewName,
          isConnected = true,
          crewUi = crewUi
        };
        crewUi.Assign(data);
        data.crewUi.Refresh();
        crewDataDict.Add(crewName, data);
      }

      UpdateAllCrewStationButtons();
    }

    private void OnCrewStationLoggedInChanged(int targetObjectId, string crewName, bool value)
    {
      if (targetObjectId != assignedShip.Id)
      {
        return;
      }

      if (crewDataDict.TryGetValue(crewName, out var data))
      {
        data.isLoggedIn = value;
        data.crewUi.Refresh();
      }
      else
      {
        // Unlike the connect handler, an unknown station gets a record here for either value, and
        // that record starts disconnected.
        var crewUi = GetNextCrewListItemUi();
        if (crewUi == null)
        {
          return;
        }
        data = new FdCrewData()
        {
          crewName = crewName,
          isLoggedIn = value,
          crewUi = crewUi
        };
        crewUi.Assign(data);
        data.crewUi.Refresh();
        crewDataDict.Add(crewName, data);
      }

      UpdateAllCrewStationButtons();
    }

    /// <summary>
    /// Health, no-controls and overlay changes create or update a record the way login does, but
    /// they leave the all-stations toggle as it is, since they cannot change the connected or
    /// logged-in counts.
    /// </summary>
    private void OnCrewStationHealthChanged(int targetObjectId, string crewName, float value)
    {
      if (targetObjectId != assignedShip.Id)
      {
        return;
      }

      if (crewDataDict.TryGetValue(crewName, out var data))
      {
        data.health = value;
        data.crewUi.Refresh();
        return;
      }

      var crewUi = GetNextCrewListItemUi();
      if (crewUi == null)
      {
        return;
      }

      data = new FdCrewData
      {
        crewName = crewName,
        health = value,
        crewUi = crewUi
      };
      crewUi.Assign(data);
      data.crewUi.Refresh();
      crewDataDict.Add(crewName, data);
    }

    private void OnCrewStationNoControlsChanged(int targetObjectId, string crewName, bool value)
    {
      if (targetObjectId != assignedShip.Id)
      {
        return;
      }

      if (crewDataDict.TryGetValue(crewName, out var data))
      {
        data.noStationControls = value;
        data.crewUi.Refresh();
        return;
      }

      var crewUi = GetNextCrewListItemUi();
      if (crewUi == null)
      {
        return;
      }

      data = new FdCrewData
      {
        crewName = crewName,
        noStationControls = value,
        crewUi = crewUi
      };
      crewUi.Assign(data);
      data.crewUi.Refresh();
      crewDataDict.Add(crewName, data);
    }

    private void OnCrewStationOverlayChanged(int targetObjectId, string crewName, string value)
    {
      if (targetObjectId != assignedShip.Id)
      {
        return;
      }

      // Overlay signals that arrive while the flag is set, during panel opening or toggle sync,
      // are dropped and not stored.
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }

      if (crewDataDict.TryGetValue(crewName, out var data))
      {
        data.overlay = value;
        data.crewUi.Refresh();
        return;
      }

      var crewUi = GetNextCrewListItemUi();
      if (crewUi == null)
      {
        return;
      }

      data = new FdCrewData
      {
        crewName = crewName,
        overlay = value,
        crewUi = crewUi
      };
      crewUi.Assign(data);
      data.crewUi.Refresh();
      crewDataDict.Add(crewName, data);
    }

    /// <summary>
    /// Empty text and an unopened panel send nothing. The all-stations selection sends one
    /// SetAllOverlays cue; any other selection sends a SetOverlay cue for that station.
    /// </summary>
    private void OnOverlaySelected(string item)
    {
      if (string.IsNullOrEmpty(item))
      {
        return;
      }

      if (string.IsNullOrEmpty(_selectedCrewName))
      {
        return;
      }

      if (_selectedCrewName.Equals(AllCrewStations))
      {
        Cue.CreateAndExecute("CrewStations.SetAllOverlays", new { value = item }, assignedShip.Id);
        return;
      }
      Cue.CreateAndExecute("CrewStations.SetOverlay", new { station = _selectedCrewName, overlay = item }, assignedShip.Id);
    }

    /// <summary>
    /// Typed text is sent as an overlay name exactly as entered, under the same rules as a combo
    /// box pick.
    /// </summary>
    private void OnEndEdit(string value)
    {
      OnOverlaySelected(value);
    }

    /// <summary>
    /// Logs and returns null when the pool is empty. Callers then drop the signal without creating
    /// a record, so a later signal for that name tries again.
    /// </summary>
    private FdCrewListItemUi GetNextCrewListItemUi()
    {
      if (_availableCrewUis.Count == 0)
      {
        Debug.LogError("[FdCrewUi] No more crew list items available.");
        return null;
      }
      var nextCrewUi = _availableCrewUis[0];
      _availableCrewUis.RemoveAt(0);
      return nextCrewUi;
    }
  }

  /// <summary>
  /// Per-station state shared between FdCrewUi and the row bound to it. The fields are public and
  /// serializable so the inspector dictionary can show them. A new station starts at health 100
  /// with overlay "None".
  /// </summary>
  [Serializable]
  public class FdCrewData
  {
    public string crewName = string.Empty;
    public float health = 100;
    public bool isConnected;
    public bool isLoggedIn;
    public bool noStationControls;
    public string overlay = "None";

    public FdCrewListItemUi crewUi;
  }
}
