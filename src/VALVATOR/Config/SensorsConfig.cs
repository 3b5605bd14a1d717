/*
 * Serializable sensor settings: a maximum range of 3000 and an automatic identify interval of 30.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class SensorsConfig
    {
        public float maxSensorRange = 3000f;
        public float automaticIdentifyInterval = 30f;
    }
}
