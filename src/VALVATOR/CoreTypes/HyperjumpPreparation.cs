using System;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// How far the ship's hyperjump preparation has come (synced by HyperdriveState,
	/// payload of HyperjumpPreparationChangedSignal).
	/// </summary>
	[Serializable]
	public partial struct HyperjumpPreparation
	{
		/// <summary>
		/// A default value is NotReady with 0 seconds, since NotReady is the first member.
		/// </summary>
		public HyperjumpPreparationState PreparationState;
		public int PreparedSecondsRemaining;

		public HyperjumpPreparation(HyperjumpPreparationState preparationState, int preparedSecondsRemaining)
		{
			PreparationState = preparationState;
			PreparedSecondsRemaining = preparedSecondsRemaining;
		}
	}
}
