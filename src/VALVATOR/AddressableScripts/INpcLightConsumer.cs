/*
 * Contract for components that accept a color given as a string.
 */
namespace VALVATOR.AddressableScripts
{
	public interface INpcLightConsumer
	{
		void SetNpcColor(string hexColor);
	}
}
