/*
 * Serializable motion limits for the ship: top speed, turn and roll rates, and the bounds that
 * roll and pitch are held within.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class SpaceshipMotionConfig
    {
        public float baseMaxSpeed = 100f;
        public float rotationSpeed = 30f;
        public float maxRoll = 30f;
        public float rollSpeed = 60f;
        public float minPitch = -80f;
        public float maxPitch = 80f;
    }
}
