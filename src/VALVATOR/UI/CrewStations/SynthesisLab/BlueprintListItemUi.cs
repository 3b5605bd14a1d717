/*
 * Shows one ingredient line of a blueprint, with name, icon and an in-progress/required count, and
 * plays a short floating change number when synthesis signals arrive. PopulateUi sets the parent
 * item id, the required quantity and the colors, and UpdateWipQuantity then only redraws the
 * count. The combine, disassemble and failed-consumption listeners are attached only while the
 * object is enabled. Each handler ignores signals for other parent ids, and failed consumption
 * also checks the item id. While the feedback animation runs, the count is hidden and the feedback
 * text is shown in its place.
 */
#nullable enable

using VALVATOR.CoreTypes.Inventory;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
	public class BlueprintListItemUi : MonoBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI itemName;

		[SerializeField]
		private TextMeshProUGUI quantity;

		[SerializeField]
		private Image icon;

		[SerializeField]
		private TextMeshProUGUI feedbackText;

		[SerializeField]
		private Color haveEnoughColor = Color.white;

		[SerializeField]
		private Color warningColor = Color.red;

		[SerializeField]
		private Color satisfiedColor = Color.green;

		[SerializeField]
		private string increaseColor = "#00FF00";

		[SerializeField]
		private string decreaseColor = "#FF0000";

		private string _parentItemId;

		private int _requiredQuantity;

		private bool _hasEnoughAvailable;

		private Sequence _sequence;

		private string _itemId;

		private void OnEnable()
		{
			Signals.Get<SynthesisCombineCompletedSignal>().AddListener(OnCombineCompleted);
			Signals.Get<SynthesisDisassembleCompletedSignal>().AddListener(OnDisassembleCompleted);
			Signals.Get<SynthesisFailedItemConsumedSignal>().AddListener(OnFailedItemConsumed);
		}

		private void OnDisable()
		{
			Signals.Get<SynthesisCombineCompletedSignal>().RemoveListener(OnCombineCompleted);
			Signals.Get<SynthesisDisassembleCompletedSignal>().RemoveListener(OnDisassembleCompleted);
			Signals.Get<SynthesisFailedItemConsumedSignal>().RemoveListener(OnFailedItemConsumed);
		}

		private void Start()
		{
			feedbackText.gameObject.SetActive(value: false);
			quantity.gameObject.SetActive(value: true);
		}

		private void OnCombineCompleted(string parentItemId)
		{
			if (parentItemId != _parentItemId)
			{
				return;
			}
			// Shows the full requirement as a loss, for example -3 in decreaseColor when 3 are
			// required.
			feedbackText.SetText($"<color={decreaseColor}>-{_requiredQuantity}</color>");
			FeedbackSequence();
		}

		private void OnFailedItemConsumed(string parentItemId, string itemId, int consumedQuantity)
		{
			if (parentItemId != _parentItemId)
			{
				return;
			}
			if (itemId != _itemId)
			{
				return;
			}
			// A failed attempt shows the amount actually consumed, and only on the line whose item
			// matches.
			feedbackText.SetText($"<color={decreaseColor}>-{consumedQuantity}</color>");
			FeedbackSequence();
		}

		private void OnDisassembleCompleted(string parentItemId)
		{
			if (parentItemId != _parentItemId)
			{
				return;
			}
			feedbackText.SetText($"<color={increaseColor}>+{_requiredQuantity}</color>");
			FeedbackSequence();
		}

		private void FeedbackSequence()
		{
			quantity.gameObject.SetActive(value: false);
			feedbackText.gameObject.SetActive(value: true);
			feedbackText.transform.localScale = Vector3.one;
			feedbackText.color = new Color(1f, 1f, 1f, 1f);
			// Stopping the running sequence lets a new signal restart the animation, and the scale
			// and alpha reset above undo what an interrupted punch or fade left behind.
			_sequence.Stop();
			// A half-unit punch over 0.5 s, a 0.5 s pause, then a 2 s linear fade out, about 3 s
			// in all, after which the count comes back.
			_sequence = Sequence.Create(Tween.PunchScale(feedbackText.transform, Vector3.one * 0.5f, 0.5f)).Chain(Tween.Delay(0.5f)).Chain(Tween.Alpha(feedbackText, 1f, 0f, 2f, Ease.Linear))
				.OnComplete(delegate
				{
					feedbackText.gameObject.SetActive(value: false);
					quantity.gameObject.SetActive(value: true);
				});
		}

		public void PopulateUi(string parentItemId, InventoryBlueprintItem item, string label, Sprite? sprite, bool haveEnough, bool isNonBlueprint = false)
		{
			_itemId = item.id;
			// Reusing the line for another parent stops any running feedback and shows the count
			// again; the first population skips this.
			if (!string.IsNullOrEmpty(_parentItemId) && parentItemId != _parentItemId)
			{
				_sequence.Stop();
				feedbackText.gameObject.SetActive(value: false);
				quantity.gameObject.SetActive(value: true);
			}
			_parentItemId = parentItemId;
			_requiredQuantity = item.quantity;
			// Non-blueprint entries get warningColor and never count as having enough.
			_hasEnoughAvailable = !isNonBlueprint && haveEnough;
			Color color = (isNonBlueprint ? warningColor : haveEnoughColor);
			itemName.SetText(label.ToUpperInvariant());
			itemName.color = color;
			icon.color = color;
			if (sprite != null)
			{
				icon.sprite = sprite;
				icon.enabled = true;
			}
			else
			{
				icon.enabled = false;
			}
			RefreshQuantityDisplay(0);
			base.gameObject.SetActive(value: true);
		}

		public void UpdateWipQuantity(int wipQuantity)
		{
			RefreshQuantityDisplay(wipQuantity);
		}

		private void RefreshQuantityDisplay(int wipQuantity)
		{
			quantity.SetText($"{wipQuantity.ToString()} / {_requiredQuantity}");
			// With 3 required, 3 / 3 gives satisfiedColor and 4 / 3 gives warningColor. 2 / 3
			// gives haveEnoughColor only when enough is available, otherwise warningColor. A
			// requirement of 0 never gives satisfiedColor.
			if (wipQuantity == _requiredQuantity && _requiredQuantity > 0)
			{
				this.quantity.color = satisfiedColor;
			}
			else if (wipQuantity > _requiredQuantity || !_hasEnoughAvailable)
			{
				this.quantity.color = warningColor;
			}
			else
			{
				this.quantity.color = haveEnoughColor;
			}
		}
	}
}
