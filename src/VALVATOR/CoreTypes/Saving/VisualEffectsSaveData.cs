/*
 * Stores the effect toggles, the stage light intensity and rotation, and the viewscreen camera
 * position as an int, for saving and loading.
 */
using System;
using UnityEngine;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class VisualEffectsSaveData {
        public bool spaceMotionEffects;
        public bool infiniteAsteroidField;
        public bool infiniteGasCloud;
        public bool headlight;
        public float stageLightIntensity;
        public Vector3 stageLightRotation;
        public bool bloom;
        public bool vignette;
        public bool lensFlares;
        public bool chromaticAberration;
        public int viewscreenCameraPosition;
    }
}
