/*
 * Contract for components that accept an NpcAppearanceController reference through a single
 * setter.
 */
namespace VALVATOR.AddressableScripts
{
	public interface INpcAppearanceControllerConsumer
	{
		void SetNpcAppearanceController(NpcAppearanceController npcAppearanceController);
	}
}
