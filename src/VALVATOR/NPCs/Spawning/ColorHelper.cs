using UnityEngine;

namespace VALVATOR.NPCs.Spawning
{
    /// <summary>
    /// Turns a character's sensor sprite colour ("#RRGGBB") into the gradient its sensor blip is drawn with.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// The gradient's end colour is 60% of each RGB channel. For example, #FF8000 goes from (1,
        /// 0.5, 0) to (0.6, 0.3, 0).
        /// </summary>
        private const float ShadeFactor = 0.6f;

        public static Gradient GetGradientForHexColor(this string hex)
        {
            // A blank or unparseable string falls back to white, giving white to (0.6, 0.6, 0.6).
            // Parsed alpha is kept on both ends.
            if (string.IsNullOrWhiteSpace(hex) || !ColorUtility.TryParseHtmlString(hex.Trim(), out var color))
            {
                color = Color.white;
            }

            var shade = new Color(color.r * ShadeFactor, color.g * ShadeFactor, color.b * ShadeFactor, color.a);

            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(shade, 1f) },
                new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(color.a, 1f) });

            return gradient;
        }
    }
}
