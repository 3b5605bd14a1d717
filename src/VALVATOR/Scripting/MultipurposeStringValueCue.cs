/*
 * Serializable data holding a single string value, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeStringValueCue
	{
		public string value;
	}
}
