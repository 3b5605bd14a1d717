/*
 * Serializable synthesis lab settings with one duration, 10 by default, which Validate keeps from
 * going below zero.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class SynthesisLabModuleSettings
    {
        public float synthesisDurationSeconds = 10f;

        public void Validate()
        {
            synthesisDurationSeconds = Mathf.Max(synthesisDurationSeconds, 0f);
        }
    }
}
