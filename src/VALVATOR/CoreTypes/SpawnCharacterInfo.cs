using System;
using UnityEngine;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// One character to spawn, resolved from a Spawn Character cue by SpawnManagerRelay and handed to SpawnManager.
	/// </summary>
	[Serializable]
	public class SpawnCharacterInfo
	{
		/// <summary>
		/// Position and Rotation are both Vector3 values set per spawned character.
		/// </summary>
		public string Id;
		public Vector3 Position;
		public Vector3 Rotation;
		public bool WarpIn;
		public CharacterSpawnOverrides Overrides;
	}
}
