using System;

namespace VALVATOR.CoreTypes
{
	/// <summary>
	/// Values that replace those of a character's config when it is spawned (from the FD spawn popup or a loaded snapshot).
	/// A field left null keeps the config's value.
	/// </summary>
	[Serializable]
	public class CharacterSpawnOverrides
	{
		/// <summary>
		/// Nullable value fields let "not set" differ from 0, false or an empty Guid.
		/// </summary>
		public string name;
		public string classification;
		public bool? CommSignal;
		public float? Size;
		public float? MaxHealth;
		public float? Health;
		public float? MaxShields;
		public float? Shields;
		public Guid? Guid;
	}
}
