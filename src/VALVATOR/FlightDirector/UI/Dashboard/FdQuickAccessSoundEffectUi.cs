/*
 * Sets up the quick-access sound-effect buttons from the flight director config each time the
 * config loader reports a load. It listens only while enabled. Each button shown is paired by
 * index with a config entry and gets its id, color, icon and tooltip. A left click plays that
 * effect and a right click stops it, each through a cue sent for the assigned ship.
 */
namespace VALVATOR.FlightDirector.UI.Dashboard
{
	using UnityEngine;
	using System.Collections.Generic;
	using VALVATOR.CoreTypes;
	using EditorAttributes;
	using Template.Scripts.UI;
	using VALVATOR.UI;
	using VALVATOR.Audio;

	public class FdQuickAccessSoundEffectUi: MonoBehaviour
	{
		[System.Serializable]
		public class SoundEffectButton
		{
			[ReadOnly]
			public string id;
			public MultiClickableButton button;
			public ColorBlockSetter colorBlockSetter;
			public AsyncSpriteSetter iconSetter;
			public Tooltip tooltip;
		}

		[SerializeField] private AssignedShip assignedShip;

		[SerializeField] private FdConfigLoader fdConfigLoader;

		[SerializeField] private List<SoundEffectButton> soundEffectButtons;

		// LIFE CYCLE
		// --------------------------------------------------
		private void OnEnable()
		{
			this.fdConfigLoader.OnConfigLoaded += OnConfigLoaded;
		}

		private void OnDisable()
		{
			this.fdConfigLoader.OnConfigLoaded -= OnConfigLoaded;
		}

		// EVENT LISTENER
		// --------------------------------------------------
		private void OnConfigLoaded()
		{
			// Every button is hidden first, so buttons that have no matching config entry stay
			// hidden.
			foreach (var soundEffect in this.soundEffectButtons)
			{
				soundEffect.button.gameObject.SetActive(false);
			}

			// Only as many pairs as the shorter list holds are shown: 6 buttons with 4 effects
			// shows 4, and 3 buttons with 5 effects leaves the last 2 effects without a button.
			var btnCount = Mathf.Min(this.soundEffectButtons.Count, this.fdConfigLoader.FlightDirectorConfig.quickAccessSoundEffects.Count);
			for (var i = 0; i < btnCount; i++)
			{
				var soundEffectButton = this.soundEffectButtons[i];
				// The id goes into a local so that each click handler captures its own value.
				var id = this.fdConfigLoader.FlightDirectorConfig.quickAccessSoundEffects[i].id;
				soundEffectButton.button.gameObject.SetActive(true);
				soundEffectButton.id = id;
				soundEffectButton.colorBlockSetter.SetColor(this.fdConfigLoader.FlightDirectorConfig.quickAccessSoundEffects[i].color);
				soundEffectButton.button.onLeftClick.AddListener(() => OnQuickAccessButtonClick(id));
				soundEffectButton.button.onRightClick.AddListener(() => OnQuickAccessButtonRightClick(id));
				soundEffectButton.iconSetter.SetSprite(this.fdConfigLoader.FlightDirectorConfig.quickAccessSoundEffects[i].iconRelativePath);
				// The tooltip shows the id after SoundEffect.Prettify formats it.
				var tooltipText = SoundEffect.Prettify(id);
				soundEffectButton.tooltip.SetText(tooltipText);
			}
		}

		// HELPERS
		// --------------------------------------------------
		private void OnQuickAccessButtonClick(string id)
		{
			Scripting.Cue.CreateAndExecute("Audio.PlaySoundEffect", new
				{
					id = id
				}, this.assignedShip.Id);
		}

		private void OnQuickAccessButtonRightClick(string id)
		{
			Scripting.Cue.CreateAndExecute("Audio.StopSoundEffect", new
				{
					id = id
				}, this.assignedShip.Id);
		}
	}
}
