/*
 * Serializable data holding a single int value, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeIntValueCue
	{
		public int value;
	}
}
