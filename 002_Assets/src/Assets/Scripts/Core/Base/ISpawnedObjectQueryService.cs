using UnityEngine;

namespace VALVATOR.CoreTypes
{
	public interface ISpawnedObjectQueryService
	{
		(bool, Vector3) PositionByLabel(string label);
		float HealthByLabel(string label);
		int CountByLabel(string label);
	}
}
