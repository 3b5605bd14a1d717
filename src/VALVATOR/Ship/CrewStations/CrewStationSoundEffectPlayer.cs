using VALVATOR.Audio;
using UnityEngine;
using deVoid.Utils;

namespace VALVATOR.Ship.CrewStations
{
    /// <summary>
    /// Handles playing crew station sound effects for the current player.
    /// Centralizes sound effect playback for crew station interactions.
    /// </summary>
    public class CrewStationSoundEffectPlayer : MonoBehaviour
    {
        /// <summary>
        /// Effect used by the parameterless overload.
        /// </summary>
        [SerializeField] private CrewStationSoundEffectController.CrewStationSoundEffectType defaultSoundEffect;
        
        /// <summary>
        /// Plays a crew station sound effect for the current player.
        /// </summary>
        public void PlaySoundEffect()
        {
            PlaySoundEffect(defaultSoundEffect);
        }
        
        /// <summary>
        /// Plays a custom crew station sound effect for the current player.
        /// </summary>
        /// <param name="customSoundEffect">The custom sound effect to play instead of the default.</param>
        public void PlaySoundEffect(CrewStationSoundEffectController.CrewStationSoundEffectType customSoundEffect)
        {
            // This component plays no audio itself. It only dispatches the signal, and whatever
            // listens to PlayCrewStationSoundEffectSignal does the playback.
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(customSoundEffect);
        }
    }
}
