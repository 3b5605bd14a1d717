using UnityEngine;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// Static entry point for the conditions: forwards each query to the registered
	/// <see cref="ISpawnedObjectQueryService"/> (SpawnManager registers it on start).
	/// </summary>
	public static partial class SpawnedObjectQuery
	{
		/// <summary>
		/// Holds a single service; a later Register replaces it, and Register(null) restores the
		/// defaults.
		/// </summary>
		private static ISpawnedObjectQueryService _service;

		public static void Register(ISpawnedObjectQueryService service)
		{
			_service = service;
		}

		public static int CountByLabel(string label)
		{
			// Before any service is registered the queries answer 0, -1 health and not found,
			// never throwing.
			return _service != null ? _service.CountByLabel(label) : 0;
		}

		public static float HealthByLabel(string label)
		{
			return _service != null ? _service.HealthByLabel(label) : -1.0f;
		}

		public static (bool found, Vector3 position) PositionByLabel(string label)
		{
			if (_service == null)
			{
				return (false, Vector3.zero);
			}

			return _service.PositionByLabel(label);
		}
	}
}
