/*
 * Builds the sound effect panel from the collections held by a SoundEffectLoader, with one toggle
 * per collection and one button per sound effect in the chosen collection. When the loaded signal
 * arrives, the toggles are rebound and the first one is switched on, and its listener fills the
 * buttons. Left-clicking a button sends a play cue for its effect id, and right-clicking sends a
 * stop cue. Two further buttons stop every effect or only the looping ones. All cues go to the
 * assigned ship, and only as many collections and effects are shown as there are prebuilt toggles
 * and buttons.
 */
using System.Collections.Generic;
using VALVATOR.Audio;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdSoundEffectUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private SoundEffectLoader soundEffectLoader;
        
        [Space(10)]
        [SerializeField] private List<TextToggleUi> collectionToggles;
        [SerializeField] private List<TextMultiClickableButtonUi> soundEffectButtons;

        [Space(10)]
        [SerializeField] private Button stopAllButton;
        [SerializeField] private Button stopAllLoopingButton;
        
        /// <summary>
        /// Stays at -1 until a collection toggle turns on. UpdateSoundEffectButtons is only reached
        /// after this holds an index taken from the toggle loop.
        /// </summary>
        private int _selectedCollectionIndex = -1;
        
        /// <summary>
        /// Subscriptions exist only while the object is enabled, so a loaded signal raised while it
        /// is disabled is not seen.
        /// </summary>
        private void OnEnable()
        {
            Signals.Get<FdSoundEffectsLoadedSignal>().AddListener(OnSoundEffectsLoaded);
            
            stopAllButton.onClick.AddListener(OnStopAllSoundEffectsButton);
            stopAllLoopingButton.onClick.AddListener(OnStopAllLoopingSoundEffectsButton);
        }
        
        private void OnDisable()
        {
            Signals.Get<FdSoundEffectsLoadedSignal>().RemoveListener(OnSoundEffectsLoaded);
            
            stopAllButton.onClick.RemoveListener(OnStopAllSoundEffectsButton);
            stopAllLoopingButton.onClick.RemoveListener(OnStopAllLoopingSoundEffectsButton);
        }

        private void OnSoundEffectsLoaded()
        {
            foreach (TextToggleUi toggle in collectionToggles)
            {
                // Old listeners are stripped first. Otherwise a second load would leave each
                // toggle firing its earlier handler as well.
                toggle.Toggle.onValueChanged.RemoveAllListeners();
                toggle.SetActive(false);
            }
            
            // Extra collections beyond the toggle count are not shown. With 5 collections and 3
            // toggles, count is 3. With no collections, every toggle stays hidden and nothing is
            // selected.
            int count = Mathf.Min(soundEffectLoader.Collections.Count, collectionToggles.Count);
            if (count <= 0) return;
            
            for (int i = 0; i < count; i++)
            {
                TextToggleUi toggle = collectionToggles[i];
                
                toggle.SetActive(true);
                
                string label = soundEffectLoader.Collections[i].label;
                toggle.Set(label, false);

                // A copy made on each pass, so every lambda keeps its own index rather than the
                // shared loop variable.
                int index = i;
                toggle.Toggle.onValueChanged.AddListener(isOn => OnCollectionToggleValueChanged(index, isOn));
            }

            // Unity raises onValueChanged when isOn changes. That runs the listener above with
            // index 0 and fills the buttons for the first collection.
            collectionToggles[0].Toggle.isOn = true;
        }

        private void OnCollectionToggleValueChanged(int index, bool value)
        {
            // Only a toggle turning on rebuilds the buttons, and off events are ignored.
            if (!value) return;
            
            _selectedCollectionIndex = index;
            UpdateSoundEffectButtons();
        }

        private void UpdateSoundEffectButtons()
        {
            foreach (TextMultiClickableButtonUi buttonUi in soundEffectButtons)
            {
                // Both click lists are cleared before rebinding, so switching collections never
                // leaves a button playing an effect from the previous one.
                buttonUi.Button.onLeftClick.RemoveAllListeners();
                buttonUi.Button.onRightClick.RemoveAllListeners();
                buttonUi.SetActive(false);
            }
            
            // For example, 12 effects and 10 buttons give 10 visible buttons, and the last 2
            // effects cannot be reached.
            int count = Mathf.Min(soundEffectLoader.Collections[_selectedCollectionIndex].soundEffects.Length, soundEffectButtons.Count);
            if (count <= 0) return;
            
            for (int i = 0; i < count; i++)
            {
                TextMultiClickableButtonUi buttonUi = soundEffectButtons[i];
                buttonUi.SetActive(true);
                
                // Declared inside the loop, so both click lambdas capture this button's own id.
                string id = soundEffectLoader.Collections[_selectedCollectionIndex].soundEffects[i].id;
                string label = SoundEffect.Prettify(id);
                buttonUi.Set(label, "Play " + label);
                
                buttonUi.Button.onLeftClick.AddListener(() => OnPlaySoundEffectButton(id));
                buttonUi.Button.onRightClick.AddListener(() => OnStopSoundEffectButton(id));
            }
        }
        
        private void OnPlaySoundEffectButton(string id)
        {
            Cue.CreateAndExecute("Audio.PlaySoundEffect", new PlaySoundEffectCue { id = id }, assignedShip.Id);
        }
        
        private void OnStopSoundEffectButton(string id)
        {
            // Stopping reuses the PlaySoundEffectCue payload to carry only the effect id.
            Cue.CreateAndExecute("Audio.StopSoundEffect", new PlaySoundEffectCue { id = id }, assignedShip.Id);
        }
        
        private void OnStopAllSoundEffectsButton()
        {
            Cue.CreateAndExecute("Audio.StopAllSoundEffects", new EmptyCue(), assignedShip.Id);
        }
        
        private void OnStopAllLoopingSoundEffectsButton()
        {
            Cue.CreateAndExecute("Audio.StopAllLoopingSoundEffects", new EmptyCue(), assignedShip.Id);
        }
    }
}
