/*
 * Recolours a UI Selectable from an HTML colour string: normal and selected get the parsed colour,
 * while highlighted and pressed get brightened or darkened copies.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Template.Scripts.UI
{
    public class ColorBlockSetter : MonoBehaviour
    {
        [SerializeField] private Selectable selectable;
        [SerializeField] private float highlightedBrightness = 1.2f;
        [SerializeField] private float pressedBrightness = 0.8f;

        public void SetColor(string hex)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out var color))
            {
                Debug.LogWarning($"[ColorBlockSetter] Could not parse color '{hex}'");
                return;
            }

            // ColorBlock is a struct, so the copy is edited and then written back; edits to the
            // copy alone change nothing.
            var colors = selectable.colors;
            colors.normalColor = color;
            colors.selectedColor = color;
            colors.highlightedColor = Shade(color, highlightedBrightness);
            colors.pressedColor = Shade(color, pressedBrightness);
            selectable.colors = colors;
        }

        private static Color Shade(Color color, float brightness)
        {
            // Scales and clamps each RGB channel but keeps alpha, e.g. red 0.9 at brightness 1.2
            // gives 1.08, which clamps to 1.
            return new Color(Mathf.Clamp01(color.r * brightness), Mathf.Clamp01(color.g * brightness), Mathf.Clamp01(color.b * brightness), color.a);
        }
    }
}
