/*
 * Sets a serialized light's intensity from a size scaled by light type, and sets its color from an
 * HTML-style color string.
 */
using UnityEngine;

namespace VALVATOR.AddressableScripts
{
	public class NpcLightController : MonoBehaviour, INpcLightConsumer, ISizeConsumer
	{
		[SerializeField]
		private Light targetLight;

		private const float DirectionalLightIntensityMultiplier = 0.5f;
		private const float PointLightIntensityMultiplier = 1000f;
		private const float SpotLightIntensityMultiplier = 1000f;

		public void SetSize(float size)
		{
			if (targetLight == null)
			{
				Debug.LogError($"[{nameof(NpcLightController)}] Target light is null!", this);
				return;
			}

			// Negative sizes clamp to zero, so intensity is never negative.
			size = Mathf.Max( 0, size );

			float intensityMultiplierByLightType = targetLight.type switch
			{
				LightType.Directional => DirectionalLightIntensityMultiplier,
				LightType.Point => PointLightIntensityMultiplier,
				LightType.Spot => SpotLightIntensityMultiplier,
				_ => 1f
			};

			// For example, size 2 gives intensity 2000 on a point light and 1 on a directional
			// light.
			targetLight.intensity = size * intensityMultiplierByLightType;
		}

		public void SetNpcColor(string hexColor)
		{
			// A string that fails to parse leaves the current color unchanged.
			if (ColorUtility.TryParseHtmlString(hexColor, out var parsedColor))
			{
				targetLight.color = parsedColor;
			}
		}
	}
}
