using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	/// <summary>
	/// On an addressable beam weapon model: the colours its beam is drawn with (read by BeamWeaponState).
	/// </summary>
	public class BeamWeaponAppearanceController : MonoBehaviour
	{
		/// <summary>
		/// Both colours default to white, so a model that sets neither draws a plain white beam.
		/// </summary>
		public Color innerColor = Color.white;
		public Color outerColor = Color.white;
	}
}
