/*
 * Contract for reading position, health and count of spawned objects matched by a label string.
 */
using UnityEngine;

namespace VALVATOR.CoreTypes
{
	public interface ISpawnedObjectQueryService
	{
		(bool success, Vector3 position) PositionByLabel(string label);
		float HealthByLabel(string label);
		int CountByLabel(string label);
	}
}
