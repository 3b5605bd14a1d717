/*
 * Serializable spawn description; ToObject flattens a cue into an anonymous object, leaving out
 * overrides and style.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.CoreTypes {
	[System.Serializable]
	public class SpawnCharacterCue {
		/// <summary>
		/// Reads fields from the cue argument, not this instance, and takes position from
		/// positionOverride instead of cue.position.
		/// </summary>
		public object ToObject(SpawnCharacterCue cue, Vector3 positionOverride) {
			// Y and z are exchanged: an override of (1, 2, 3) is emitted as x=1, y=3, z=2.
			var position = new { x = positionOverride.x, y = positionOverride.z, z = positionOverride.y };
			var rotation = new { x = cue.rotation.x, y = cue.rotation.y, z = cue.rotation.z };
			return new { cue.ids, cue.count, cue.shape, cue.positionLabel, position, cue.outerRadius, cue.innerRadius, cue.height, cue.rotateToFace, rotation };
		}

		public List<string> ids = new List<string>();
		public int count;
		public string shape = "Point";
		public string positionLabel = "";
		public Vector3 position = Vector3.zero;
		public float outerRadius;
		public float innerRadius;
		public float height;
		public string rotateToFace = "";
		public Vector3 rotation = Vector3.zero;
		public CharacterSpawnOverrides overrides;
		public string style = "Appear";
	}
}
