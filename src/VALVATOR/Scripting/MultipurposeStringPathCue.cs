/*
 * Serializable data holding a single path string, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeStringPathCue
	{
		public string path;
	}
}
