// Stand-in for ColorPicker.ColorPicker (the colour-picker package): only the ColorSelectionChanged event the project subscribes to; no picking UI here.
using System;
using UnityEngine;

namespace ColorPicker
{
    public partial class ColorPicker : MonoBehaviour
    {
        public event Action<Color> ColorSelectionChanged;
    }
}
