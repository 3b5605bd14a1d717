/*
 * The three states a repair crew can be in: idle, on its way, or repairing.
 */
namespace VALVATOR.CoreTypes
{
	public enum RepairCrewStatus
	{
		Idle,
		InTransit,
		Repairing
	}
}
