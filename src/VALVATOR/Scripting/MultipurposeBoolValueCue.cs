/*
 * Serializable data holding a single bool value, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeBoolValueCue
	{
		public bool value;
	}
}
