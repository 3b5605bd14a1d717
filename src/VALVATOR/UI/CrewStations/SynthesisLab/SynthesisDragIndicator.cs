/*
 * Holds a serialized RectTransform and Image and exposes both through read-only properties, with
 * no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.SynthesisLab
{
	public class SynthesisDragIndicator : MonoBehaviour
	{
		[SerializeField]
		private RectTransform rectTransform;

		[SerializeField]
		private Image icon;

		public RectTransform RectTransform => rectTransform;

		public Image Icon => icon;
	}
}
