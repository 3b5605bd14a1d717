/*
 * One row in a script's cue card list. SetCue must run before any button is used, since it stores
 * the card and both panels, subscribes to card updates, and draws the label, colours and
 * auto-advance state. The execute button runs the card for the script's assigned object, and a
 * double click opens the card in its panel. The two auto-advance buttons flip the card's flag and
 * the row height.
 */
using EditorAttributes;
using Cysharp.Threading.Tasks;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI
{

	public class ScriptCueCardListItemUi : MonoBehaviour
	{
		[SerializeField] [ReadOnly] private CueCard cueCard;
		[SerializeField] [Space(10)] private float autoAdvanceOnHeight = 64f;
		[SerializeField] private float autoAdvanceOffHeight = 84f;

		/* References */
		[SerializeField] [Header("References")] private TextMeshProUGUI label;
		[SerializeField] private Button executeButton;
		[SerializeField] private LayoutElement layoutElement;
		[SerializeField] private Button enableAutoAdvanceButton;
		[SerializeField] private Button disableAutoAdvanceButton;
		[SerializeField] private ButtonDoubleClickListener openCueCardButton;
		[SerializeField] private Image background;
		[SerializeField] private Gradient2 outline;

		private FdScriptUi _fdScriptUi;
		private FdCueCardUi _cueCardUi;

		/// <summary>
		/// Starts far in the past so the first click always passes the guard.
		/// </summary>
		private float _lastExecuteTime = -1000f;
		private const float DoubleClickGuardTime = 0.5f;


		void OnEnable()
		{
			executeButton.onClick.AddListener(OnExecuteButton);
			openCueCardButton.onDoubleClick.AddListener(OnOpenCueCardButton);
			enableAutoAdvanceButton.onClick.AddListener(OnEnableAutoAdvanceButton);
			disableAutoAdvanceButton.onClick.AddListener(OnDisableAutoAdvanceButton);
		}


		private void OnDisable()
		{
			executeButton.onClick.RemoveListener(OnExecuteButton);
			openCueCardButton.onDoubleClick.RemoveListener(OnOpenCueCardButton);
			enableAutoAdvanceButton.onClick.RemoveListener(OnEnableAutoAdvanceButton);
			disableAutoAdvanceButton.onClick.RemoveListener(OnDisableAutoAdvanceButton);
		}


		public void SetCue(CueCard newCueCard, FdScriptUi fdScriptUi, FdCueCardUi cueCardUi)
		{
			_fdScriptUi = fdScriptUi;
			// Drops the subscription on any previous panel before taking the new one, so a reused
			// row isn't called twice per update.
			if (_cueCardUi != null)
			{
				_cueCardUi.OnCueCardUpdated -= OnCueCardUpdated;
			}
			_cueCardUi = cueCardUi;
			_cueCardUi.OnCueCardUpdated += OnCueCardUpdated;
			cueCard = newCueCard;
			label.SetText(cueCard.label);
			CueCardColorUtility.ProcessColor(cueCard, background, outline);
			UpdateAutoAdvanceElements();
		}


		private void OnExecuteButton()
		{
			// Only accepted clicks reset the timer: clicks at 10.0, 10.3 and 10.6 seconds run at
			// 10.0 and 10.6, and 10.3 is skipped because 0.3 < 0.5.
			if (Time.time - _lastExecuteTime < DoubleClickGuardTime)
			{
				return; // Guard against rapid clicking (e.g. double-click registers as 3 clicks causing state desync)
			}
			_lastExecuteTime = Time.time;
			// Execution isn't awaited; Forget lets it run on without blocking the click.
			cueCard.Execute(_fdScriptUi.AssignedObjectId).Forget();
		}


		private void OnOpenCueCardButton()
		{
			_cueCardUi.OpenPanel(cueCard);
			_fdScriptUi.OnCueCardPanelOpened(true);
		}


		private void OnCueCardUpdated(CueCard updatedCueCard)
		{
			// Updates for other cards are ignored, and the match is by instance, not by value.
			if (!ReferenceEquals(updatedCueCard, cueCard))
			{
				return;
			}
			label.SetText(cueCard.label);
			CueCardColorUtility.ProcessColor(cueCard, background, outline);
		}


		private void OnEnableAutoAdvanceButton()
		{
			OnAutoAdvanceButton(true);
		}


		private void OnDisableAutoAdvanceButton()
		{
			OnAutoAdvanceButton(false);
		}


		private void OnAutoAdvanceButton(bool value)
		{
			cueCard.autoAdvance = value;
			UpdateAutoAdvanceElements();
		}


		private void UpdateAutoAdvanceElements()
		{
			// With the default field values, auto-advance on gives a row 64 high that shows only
			// the disable button; off gives 84 with only the enable button.
			layoutElement.preferredHeight = cueCard.autoAdvance ? autoAdvanceOnHeight : autoAdvanceOffHeight;
			enableAutoAdvanceButton.gameObject.SetActive(!cueCard.autoAdvance);
			disableAutoAdvanceButton.gameObject.SetActive(cueCard.autoAdvance);
		}
	}

}
