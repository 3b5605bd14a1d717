/*
 * Serializable data for one spawn with a count, character ids, area shape and size, placement,
 * facing, style and overrides, and no logic of its own.
 */
using VALVATOR.CoreTypes;
using System.Collections.Generic;
using UnityEngine;

namespace VALVATOR.NPCs.Spawning
{
    [System.Serializable]
	public class SpawnCharacterCue
	{
		public int count;
		public List<string> ids = new();
		public string shape = "Point";
		public float outerRadius;
		public float innerRadius;
		public float height;
		public string positionLabel = "";
		public Vector3 position = Vector3.zero;
		public string rotateToFace = "";
		public Vector3 rotation = Vector3.zero;
		public string style = "Appear";
		public CharacterSpawnOverrides overrides;
	}
}
