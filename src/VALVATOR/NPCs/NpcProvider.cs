/*
 * Registers a provider before the first scene loads; each call finds every NpcAffiliationState in
 * the scene and returns them as INpc.
 */
using System.Linq;
using VALVATOR.Scripting;
using UnityEngine;
using ZLinq;

namespace VALVATOR.NPCs
{
	public class NpcProvider : MonoBehaviour
	{
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void RegisterProvider()
		{
			ScriptUtility.GetNpcsProvider = () => FindObjectsByType<NpcAffiliationState>().AsValueEnumerable().Cast<INpc>().ToArray();
		}
	}
}
