using System;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// One step of a control-center special procedure: a gizmo on a crew station to set to a value
	/// (slider position, switch state) or to press (button, key press).
	/// </summary>
	[Serializable]
	public class ControlCenterProcedureTask
	{
		/// <summary>
		/// Only the field matching gizmoType applies, e.g. sliderValue for SliderA.
		/// </summary>
		public string station;
		public GizmoType gizmoType;
		public int sliderValue;
		public bool switchValue;
		public string keyPressId;
		public string displayText;
	}
}
