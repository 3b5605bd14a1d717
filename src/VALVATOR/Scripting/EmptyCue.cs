using System;

namespace VALVATOR.Scripting
{
	/// <summary>
	/// Data of a cue that carries no values (stop all sound effects, equalize shields, delete a character ...):
	/// the receiver acts on the cue type and the target object alone.
	/// </summary>
	[Serializable]
	public class EmptyCue
	{
	}
}
