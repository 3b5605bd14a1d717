using System;
using VALVATOR.CoreTypes.Inventory;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Inventory
{
    /// <summary>
    /// A signal used to request an <see cref="InventoryItem"/> by ID.
    /// </summary>
    public class FdRequestInventoryItemSignal :
        ASignal<string, Action<InventoryItem>>
    {
    }
}
