using System;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{

	/// <summary>
	/// Manages a float input field paired with a slider, with debounced value change notifications.
	/// </summary>
	public class DebouncedFloatSliderEntry : MonoBehaviour
	{
		
		[SerializeField] private TMP_InputField inputField;
		[SerializeField] private string format = "F2";
		[SerializeField] private Slider slider;

		/// <summary>
		/// Raised at most once per burst of edits, 500 ms after the last one in the burst.
		/// </summary>
		public event Action<float> OnValueChanged;
		
		private const int DebounceMs = 500;
		
		private CancellationTokenSource _valueChangedCts;

		private void OnEnable()
		{
			inputField.onEndEdit.AddListener(OnEndEdit);
			slider.onValueChanged.AddListener(OnSliderValueChanged);
		}


		private void OnDisable()
		{
			inputField.onEndEdit.RemoveListener(OnEndEdit);
			slider.onValueChanged.RemoveListener(OnSliderValueChanged);
			// Disabling drops a value that has not been raised yet, instead of raising it while
			// inactive.
			CancelPendingValueChanged();
		}


		private void OnDestroy()
		{
			CancelPendingValueChanged();
		}


		private void OnSliderValueChanged(float value)
		{
			var rounded = Mathf.Round(value * 100f) / 100f;
			inputField.SetTextWithoutNotify(rounded.ToString(format, CultureInfo.CurrentCulture));
			DebounceValueChanged(rounded);
		}


		private void OnEndEdit(string value)
		{
			// Accept both CurrentCulture (system locale) and InvariantCulture (period separator)
			// to handle users in locales that use a comma decimal separator (e.g. fr, de)
			const NumberStyles styles = NumberStyles.Float;
			if (!float.TryParse(value, styles, CultureInfo.CurrentCulture, out var floatValue) &&
			    !float.TryParse(value, styles | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out floatValue))
			{
				return;
			}
			// Typed values are clamped to the slider range, then rounded to two decimals like
			// slider moves, e.g. 0.456 → 0.46.
			floatValue = Mathf.Clamp(floatValue, slider.minValue, slider.maxValue);
			var rounded = Mathf.Round(floatValue * 100f) / 100f;
			inputField.SetTextWithoutNotify(rounded.ToString(format, CultureInfo.CurrentCulture));
			slider.SetValueWithoutNotify(rounded);
			DebounceValueChanged(rounded);
		}

		
		/// <summary>
		/// Only populate if not waiting for a pending value change.
		/// </summary>
		internal void Populate(float value, float min = 0f, float max = 1f)
		{
			// A non-null source means a user change is still waiting to be raised. Applying an
			// outside value now would overwrite what the user just set.
			if (_valueChangedCts != null)
			{
				return;
			}
			
			slider.minValue = Mathf.Min(min, max);
			slider.maxValue = Mathf.Max(min, max);
			var clamped = Mathf.Clamp(value, slider.minValue, slider.maxValue);
			// Avoid overwriting the input field while the user is editing it
			if (!inputField.isFocused)
			{
				inputField.SetTextWithoutNotify(clamped.ToString(format, CultureInfo.CurrentCulture));
			}
			slider.SetValueWithoutNotify(clamped);
		}

		
		/// <summary>
		/// Each call cancels the pending notification, so only the last value of a burst is raised.
		/// </summary>
		private void DebounceValueChanged(float value)
		{
			CancelPendingValueChanged();
			_valueChangedCts = new CancellationTokenSource();
			var token = _valueChangedCts.Token;

			UniTask.Void(async () =>
			{
				try
				{
					await UniTask.Delay(DebounceMs, cancellationToken: token);
					OnValueChanged?.Invoke(value);
					// Clearing the source after raising lets Populate accept outside values again.
					CancelPendingValueChanged(); // dispose
				}
				catch (OperationCanceledException)
				{
					// Swallow cancellation
				}
			});
		}
		
		/// <summary>
		/// Does nothing when no notification is pending, and always leaves the source null.
		/// </summary>
		private void CancelPendingValueChanged()
		{
			if (_valueChangedCts == null) return;
			try
			{
				_valueChangedCts.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}

			try
			{
				_valueChangedCts.Dispose();
			}
			catch (ObjectDisposedException)
			{
			}

			_valueChangedCts = null;
		}
	}

}
