/*
 * Serializable inventory settings: the slots a ship starts with, and an automatic synthesis
 * interval that defaults to 30.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes.Inventory;
using UnityEngine;

namespace VALVATOR.Config
{
    [Serializable]
    public class InventoryConfig
    {
        public List<InventorySlot> startingSlots = new();
        public float automaticSynthesisInterval = 30f;
    }
}
