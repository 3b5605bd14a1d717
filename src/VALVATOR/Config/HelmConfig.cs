/*
 * Serializable helm settings: hardware vertical axis inversion, plus boost bonus and duration.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class HelmConfig
    {
        public bool invertHardwareHelmVerticalAxis = false;
        public float boostBonus = 1.0f;
        public float boostDuration = 5f;
    }
}
