/*
 * Serializable control center settings holder; it has no fields and its Validate is empty.
 */
using System;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class ControlCenterConfig
    {
        public void Validate()
        {
        }
    }
}
