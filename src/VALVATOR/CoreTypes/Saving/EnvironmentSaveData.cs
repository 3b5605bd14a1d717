/*
 * Saved environment look: the skybox, its tint as a string, exposure, rotation and transition
 * duration.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class EnvironmentSaveData {
        public string skybox;
        public string tintColor;
        public float exposure;
        public float rotation;
        public float transitionDuration;
    }
}
