/*
 * Serializable settings of a control-center module: a system description, two hex buttons, three
 * sliders, two flip switches and a key list, each created with a default so a new instance has no
 * null member.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class ControlCenterModuleSettings
    {
        public ControlCenterSystemSettings system = new();
        public HexButtonGizmoSettings buttonA = new();
        public HexButtonGizmoSettings buttonB = new();
        public SliderGizmoSettings sliderA = new();
        public SliderGizmoSettings sliderB = new();
        public SliderGizmoSettings sliderC = new();
        public FlipSwitchGizmoSettings flipSwitchA = new();
        public FlipSwitchGizmoSettings flipSwitchB = new();
        public List<KeyPressConfig> keyPresses = new();

        /// <summary>
        /// Replaces any null member with a default, restoring each slider before its
        /// incrementLabels because reading the labels of a null slider would throw; a restored
        /// slider keeps its default labels, but a slider with null labels gets an empty array.
        /// </summary>
        public void Validate()
        {
            system ??= new ControlCenterSystemSettings();
            system.title ??= string.Empty;
            system.label ??= string.Empty;
            buttonA ??= new HexButtonGizmoSettings();
            buttonB ??= new HexButtonGizmoSettings();
            sliderA ??= new SliderGizmoSettings();
            sliderB ??= new SliderGizmoSettings();
            sliderC ??= new SliderGizmoSettings();
            sliderA.incrementLabels ??= Array.Empty<string>();
            sliderB.incrementLabels ??= Array.Empty<string>();
            sliderC.incrementLabels ??= Array.Empty<string>();
            flipSwitchA ??= new FlipSwitchGizmoSettings();
            flipSwitchB ??= new FlipSwitchGizmoSettings();
            keyPresses ??= new List<KeyPressConfig>();
        }
    }
}
