/*
 * Shows one crew station as a row: connection and login state, a login toggle, a more-options
 * button and a health slider. All of these are drawn from a shared FdCrewData object, which the
 * owner mutates before calling Refresh. User actions are raised as events carrying the crew name
 * and are not acted on here. Health edits are throttled: the first goes out at once, and later
 * ones go out at most once per interval, with a delayed trailing send carrying the latest value.
 * Init hides the row and Assign binds data and shows it; Refresh and the handlers read _crewData,
 * so they need Assign first.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VALVATOR.UI;
using VALVATOR.Utilities;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
  public class FdCrewListItemUi : MonoBehaviour
  {
    [Header("Disconnected")]
    [SerializeField]
    private GameObject disconnectedContainer;
    [Header("Connected")]
    [SerializeField]
    private GameObject connectedContainer;
    [SerializeField]
    private TextMeshProUGUI crewName;
    [SerializeField]
    private Toggle loginToggle;
    [SerializeField]
    private Button moreOptionsButton;
    [Header("Logged Out")]
    [SerializeField]
    private GameObject loggedOutContainer;
    [Header("Logged In")]
    [SerializeField]
    private GameObject loggedInContainer;
    [SerializeField]
    private SliderEntryWidget healthSlider;

    private FdCrewData _crewData;

    public event Action<string> OnMoreOptionsButtonClickedEvent;
    public event Action<string, bool> OnLoginToggleChangedEvent;
    public event Action<string, float> OnHealthSliderValueChangedEvent;

    /// <summary>
    /// Raised while Refresh sets the login toggle. The toggle's setter fires onValueChanged, and
    /// without this flag syncing the row from data would be echoed back as a user login change.
    /// </summary>
    private bool _pauseUiNotificationCueExecution;

    private Action<float> _healthChangedHandler;

    /// <summary>
    /// Source for the currently scheduled trailing health send, or null when none is scheduled.
    /// </summary>
    private CancellationTokenSource _healthUpdateCt;
    /// <summary>
    /// Latest slider value not yet sent; the trailing send reads it when its delay ends.
    /// </summary>
    private float _pendingHealth;
    private bool _hasPendingHealth;

    /// <summary>
    /// False only until the first send; while it is false, a change goes out immediately with no
    /// timing check.
    /// </summary>
    private bool _hasSentHealth;
    private float _lastHealthSentTime;

    /// <summary>
    /// Minimum spacing between health events, measured in milliseconds of unscaled time.
    /// </summary>
    private const int HealthUpdateIntervalMs = 200;

    private void Awake()
    {
      moreOptionsButton.onClick.AddListener(OnMoreOptionsButtonClicked);
      loginToggle.onValueChanged.AddListener(OnLoginToggleChanged);
      healthSlider.OnValueChanged += OnHealthSliderValueChanged;
    }

    private void OnDestroy()
    {
      moreOptionsButton.onClick.RemoveListener(OnMoreOptionsButtonClicked);
      loginToggle.onValueChanged.RemoveListener(OnLoginToggleChanged);
      healthSlider.OnValueChanged -= OnHealthSliderValueChanged;
      // Stops any scheduled trailing send so it cannot fire after the row is destroyed.
      CancelPendingHealthUpdate();
    }

    internal void Init()
    {
      gameObject.SetActive(false);
    }

    internal void Assign(FdCrewData crewData)
    {
      _crewData = crewData;
      gameObject.SetActive(true);
      Refresh();
    }

    private void OnMoreOptionsButtonClicked()
    {
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }

      OnMoreOptionsButtonClickedEvent?.Invoke(_crewData.crewName);
    }

    private void OnLoginToggleChanged(bool value)
    {
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }

      OnLoginToggleChangedEvent?.Invoke(_crewData.crewName, value);
    }

    internal void Refresh()
    {
      crewName.SetText(_crewData.crewName + ":");
      connectedContainer.SetActive(_crewData.isConnected);
      disconnectedContainer.SetActive(!_crewData.isConnected);

      loggedOutContainer.SetActive(!_crewData.isLoggedIn);
      loggedInContainer.SetActive(_crewData.isLoggedIn);

      // Stations flagged as having no station controls hide both the login toggle and the
      // more-options button.
      loginToggle.gameObject.SetActive(!_crewData.noStationControls);
      moreOptionsButton.gameObject.SetActive(!_crewData.noStationControls);

      _pauseUiNotificationCueExecution = true;
      loginToggle.isOn = _crewData.isLoggedIn;
      healthSlider.SetValueWithoutNotify(_crewData.health);
      _pauseUiNotificationCueExecution = false;
    }

    private void OnHealthSliderValueChanged(float value)
    {
      if (_pauseUiNotificationCueExecution)
      {
        return;
      }

      QueueHealthUpdate(value);
    }

    private void QueueHealthUpdate(float value)
    {
      _pendingHealth = value;
      _hasPendingHealth = true;

      if (!_hasSentHealth)
      {
        SendHealthUpdate(value);
        _lastHealthSentTime = Time.unscaledTime;
        _hasSentHealth = true;
        _hasPendingHealth = false;
        return;
      }

      // Example: the last send was at 10.00 s and a change comes at 10.05 s. That gives 50 ms
      // elapsed and ceil(200 - 50) = 150 ms remaining, so a trailing send is scheduled 150 ms out.
      // A further change at 10.10 s replaces it with one 100 ms out that sends the newer value. If
      // no send happened after 10.00 s, a change at 10.25 s gives -50 and is sent at once.
      var timeSinceLastMs = (Time.unscaledTime - _lastHealthSentTime) * 1000f;
      var remainingMs = Mathf.CeilToInt(HealthUpdateIntervalMs - timeSinceLastMs);

      if (remainingMs <= 0)
      {
        // Drops any older scheduled send so it cannot repeat or follow this value.
        CancelPendingHealthUpdate();
        SendHealthUpdate(value);
        _lastHealthSentTime = Time.unscaledTime;
        _hasPendingHealth = false;
        return;
      }

      ScheduleTrailingHealthUpdate(remainingMs);
    }

    private void ScheduleTrailingHealthUpdate(int delayMs)
    {
      // Only one trailing send is outstanding at a time. A new change replaces the old one, and
      // its delay is measured from the last actual send, not from the first unsent change.
      CancelPendingHealthUpdate();

      var cts = new CancellationTokenSource();
      _healthUpdateCt = cts;
      var token = cts.Token;

      UniTask.Void(async () =>
      {
        try
        {
          await UniTask.Delay(delayMs, cancellationToken: token);
          // Resumes on the main thread before reading Unity time and raising the event.
          // Cancellation is checked again because it may have been requested while switching
          // threads.
          await UniTask.SwitchToMainThread();
          token.ThrowIfCancellationRequested();

          if (!_hasPendingHealth)
          {
            return;
          }

          SendHealthUpdate(_pendingHealth);
          _lastHealthSentTime = Time.unscaledTime;
          _hasSentHealth = true;
          _hasPendingHealth = false;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
          // Only the source still stored in the field is disposed and cleared here. A source that
          // was already replaced has been cancelled and disposed by CancelPendingHealthUpdate, and
          // clearing the field at that point would lose track of the newer schedule.
          if (ReferenceEquals(_healthUpdateCt, cts))
          {
            try
            {
              cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            _healthUpdateCt = null;
          }
        }
      });
    }

    private void SendHealthUpdate(float value)
    {
      OnHealthSliderValueChangedEvent?.Invoke(_crewData.crewName, value);
    }

    /// <summary>
    /// Returns at once when nothing is scheduled. Otherwise it cancels the token so a delayed send
    /// in flight stops, then releases the source.
    /// </summary>
    private void CancelPendingHealthUpdate()
    {
      if (_healthUpdateCt == null)
      {
        return;
      }

      try
      {
        _healthUpdateCt.Cancel();
      }
      catch (ObjectDisposedException)
      {
      }

      try
      {
        _healthUpdateCt.Dispose();
      }
      catch (ObjectDisposedException)
      {
      }

      _healthUpdateCt = null;
    }
  }
}
