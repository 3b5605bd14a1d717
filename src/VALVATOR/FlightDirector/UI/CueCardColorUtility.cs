/*
 * Turns a cue card's color name into a dark tint and applies it to an optional Image and an
 * optional Gradient2 effect. ProcessColor applies the looked-up color directly, and
 * ProcessBlendedColor first lerps it toward a caller-given color. Both then call ApplyColor, which
 * sets the image color and builds a gradient from a darker and a lighter scale of that color. Any
 * name outside the known set falls back to gray.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Determines the cue card color and theme, so the user can easily read them at a glance.
    /// </summary>
    public static class CueCardColorUtility
    {
        /// <summary>
        /// Used only when a hex constant fails to parse; each color channel is 41/255, about 0.161,
        /// with full alpha.
        /// </summary>
        private static readonly Color DefaultColor = new Color(41 / 255f, 41 / 255f, 41 / 255f, 1); // 292929 (Gray)

        private const string GrayHex = "#292929";

        private const string RedHex = "#290808";

        private const string PinkHex = "#290829";

        private const string PurpleHex = "#180829";

        private const string BlueHex = "#080829";

        private const string CyanHex = "#082929";

        private const string TealHex = "#081D29";

        private const string GreenHex = "#082908";

        private const string OliveHex = "#182908";

        private const string YellowHex = "#292908";

        private const string OrangeHex = "#291808";

        /// <summary>
        /// Sets how far the two gradient ends are scaled from the base color: the start key gets
        /// color * (1 - 2 * 0.3) = 0.4 and the end key gets color * 1.3.
        /// </summary>
        private const float GradientOffset = 0.3f;

        /// <summary>
        /// Applies the color named on the cue card to the image and gradient.
        /// </summary>
        public static void ProcessColor(Scripting.CueCard cueCard, Image image, Gradient2 gradient)
        {
            var color = GetColor(cueCard.color);

            ApplyColor(color, image, gradient);
        }

        /// <summary>
        /// Blends the cue card's color with a second color by the given factor before applying it to the image and gradient.
        /// </summary>
        public static void ProcessBlendedColor(
            Scripting.CueCard cueCard,
            Image image,
            Gradient2 gradient,
            Color blendColor,
            float blendFactor)
        {
            var originalColor = GetColor(cueCard.color);
            // Color.Lerp clamps the factor to 0..1, so 0 keeps the card color and 1 gives
            // blendColor; with 0.5, a 0.161 channel blended with 1.0 comes to about 0.58.
            var blended = Color.Lerp(originalColor, blendColor, blendFactor);

            ApplyColor(blended, image, gradient);
        }

        /// <summary>
        /// Applies a resolved color to the image and gradient. Used internally by ProcessColor and ProcessBlendedColor.
        /// </summary>
        private static void ApplyColor(Color color, Image image, Gradient2 gradient)
        {
            // Multiplying a Color by a float scales all four channels, alpha included; a 0.161
            // channel becomes about 0.064 here and about 0.209 on the next line.
            var colorAlpha = color * (1 - GradientOffset * 2);
            var differently = color * (1 + GradientOffset);

            // Either target may be null, and each is handled on its own, so a caller can tint just
            // the image or just the gradient.
            if (image != null)
            {
                image.color = color;
            }

            if (gradient != null)
            {
                // A new Gradient is built on every call and assigned whole, with the darker color
                // at time 0 and the lighter color at time 1.
                var gradientValue = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(colorAlpha, 0), new GradientColorKey(differently, 1), }
                };

                gradient.EffectGradient = gradientValue;
            }
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively, so "red" or null falls through to the
        /// gray entry; each known name parses its own hex constant and uses DefaultColor only if
        /// that parse fails.
        /// </summary>
        private static Color GetColor(string colorName)
        {
            var color = colorName switch
            {
                "Red" => ColorUtility.TryParseHtmlString(RedHex, out var redColor) ? redColor : DefaultColor,
                "Pink" => ColorUtility.TryParseHtmlString(PinkHex, out var pinkColor) ? pinkColor : DefaultColor,
                "Purple" => ColorUtility.TryParseHtmlString(PurpleHex, out var purpleColor) ? purpleColor : DefaultColor,
                "Blue" => ColorUtility.TryParseHtmlString(BlueHex, out var blueColor) ? blueColor : DefaultColor,
                "Cyan" => ColorUtility.TryParseHtmlString(CyanHex, out var cyanColor) ? cyanColor : DefaultColor,
                "Teal" => ColorUtility.TryParseHtmlString(TealHex, out var tealColor) ? tealColor : DefaultColor,
                "Green" => ColorUtility.TryParseHtmlString(GreenHex, out var greenColor) ? greenColor : DefaultColor,
                "Olive" => ColorUtility.TryParseHtmlString(OliveHex, out var oliveColor) ? oliveColor : DefaultColor,
                "Yellow" => ColorUtility.TryParseHtmlString(YellowHex, out var yellowColor) ? yellowColor : DefaultColor,
                "Orange" => ColorUtility.TryParseHtmlString(OrangeHex, out var orangeColor) ? orangeColor : DefaultColor,
                _ => ColorUtility.TryParseHtmlString(GrayHex, out var grayColor) ? grayColor : DefaultColor,
            };

            return color;
        }
    }
}
