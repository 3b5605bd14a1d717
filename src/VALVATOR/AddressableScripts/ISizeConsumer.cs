/*
 * Contract for components that accept one float size through SetSize.
 */
namespace VALVATOR.AddressableScripts
{
	public interface ISizeConsumer
	{
		void SetSize(float size);
	}
}
