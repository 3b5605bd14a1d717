/*
 * Serializable data holding a single float value, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeFloatValueCue
	{
		public float value;
	}
}
