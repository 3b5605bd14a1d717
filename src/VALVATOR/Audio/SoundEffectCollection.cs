/*
 * A serializable, labelled group of sound effects whose constructor stores the given array
 * reference as is.
 */
using System;

namespace VALVATOR.Audio
{
    [Serializable]
    public class SoundEffectCollection
    {
        public string label;
        public SoundEffect[] soundEffects;

        public SoundEffectCollection(string collectionLabel, SoundEffect[] soundEffects)
        {
            label = collectionLabel;
            this.soundEffects = soundEffects;
        }
    }
}
