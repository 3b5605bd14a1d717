/*
 * A spawn tray menu entry that exposes its button for callers to hook up and sets its label text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{

	public class SpawnTrayMenuItemUi : MonoBehaviour
	{
		[SerializeField] private TextMeshProUGUI label;
		[SerializeField] private Button button;


		public Button Button { get { return button; } }


		public void SetLabel(string text)
		{
			label.text = text;
		}
	}

}
