/*
 * Saved ship placement: a position plus yaw and pitch.
 */
using System;
using UnityEngine;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class HelmSaveData {
        public Vector3 position;
        public float yaw;
        public float pitch;
    }
}
