/*
 * Pending 0, Completed 1, Failed 2; InProgress and Complete are aliases.
 */
namespace VALVATOR.CoreTypes.Mission
{
	public enum MissionObjectiveStatus
	{
		Pending,
		Completed,
		Failed,
		InProgress = Pending,
		Complete = Completed
	}
}
