/*
 * Serializable defense settings: whether stealth exists, its label and tuning numbers, and a
 * damage multiplier defaulting to 0.25.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class DefenseConfig
    {
        public bool hasStealth = true;
        public string stealthLabel = "Stealth";
        public float stealthDetectability = 0.2f;
        public float damageMultiplier = 0.25f;
        public float stealthSecondsPerCharge = 120f;
    }
}
