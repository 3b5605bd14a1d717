/*
 * Sends a Helm.Reorient cue for the assigned ship when the button is clicked, then disables the
 * button for duration seconds.
 */
namespace VALVATOR.FlightDirector.UI.Dashboard
{
	using UnityEngine;
	using UnityEngine.UI;
	using VALVATOR.CoreTypes;
	using Cysharp.Threading.Tasks;

	public class FdReorientUi: MonoBehaviour
	{
		[SerializeField] private AssignedShip assignedShip;

		[SerializeField] private Button reorientButton;

		[SerializeField] private float duration = 2.0f;

		private void OnEnable()
		{
			this.reorientButton.onClick.AddListener(OnReorientButtonClicked);
		}

		private void OnDisable()
		{
			this.reorientButton.onClick.RemoveListener(OnReorientButtonClicked);
		}

		private void OnReorientButtonClicked()
		{
			Reorient().Forget();
		}

		private async UniTaskVoid Reorient()
		{
			Scripting.Cue.CreateAndExecute("Helm.Reorient", new { }, this.assignedShip.Id);
			// The button is disabled straight after sending, which blocks repeat cues during the
			// wait.
			this.reorientButton.interactable = false;
			// Seconds become milliseconds, so 2.0 gives 2000. The delay uses scaled time, so
			// slowing or pausing the game stretches it.
			await UniTask.Delay((int)(this.duration * 1000), ignoreTimeScale: false);
			this.reorientButton.interactable = true;
		}
	}
}
