/*
 * Serializable data holding one id string, which defaults to empty rather than null.
 */
using UnityEngine;
using System;
using VALVATOR.UI;
using AYellowpaper.SerializedCollections;

namespace VALVATOR.Scripting
{
	[Serializable]
	public class TriggerCueOrCueCardByIdData 
	{
		public string id = "";
	}
}
