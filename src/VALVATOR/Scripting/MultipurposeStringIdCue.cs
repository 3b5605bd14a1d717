/*
 * Serializable data holding a single id string, with no behaviour of its own.
 */
using System;
using UnityEngine;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class MultipurposeStringIdCue
	{
		public string id;
	}
}
