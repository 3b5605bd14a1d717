/*
 * Serializable data holder with a single string id that defaults to empty.
 */
using VALVATOR.Scripting;

namespace VALVATOR.NPCs.Spawning
{
    [System.Serializable]
    public class DespawnCharacterCue
    {
        public string id = "";
    }
}
