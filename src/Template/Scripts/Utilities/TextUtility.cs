using System.Text.RegularExpressions;

namespace Template.Scripts.Utilities
{
    /// <summary>
    /// Text clean-up for display: strips [tags] from character names, &lt;rich text&gt; tags from
    /// overlay text, and spells out camelCase ids.
    /// </summary>
    public static class TextUtility
    {
        /// <summary>
        /// Also removes the whitespace before each tag, so "A [x] B" becomes "A B".
        /// </summary>
        private static readonly Regex BracketedText = new Regex(@"\s*\[[^\]]*\]");
        /// <summary>
        /// Removes anything from a &lt; to the next &gt;, not only rich-text tags.
        /// </summary>
        private static readonly Regex AngledBracketedText = new Regex(@"<[^>]*>");
        /// <summary>
        /// Splits after a lowercase letter or digit before a capital, and before the last capital
        /// of a run that precedes a lowercase letter: "Level2Boss" gives "Level2 Boss", "HUDPanel"
        /// gives "HUD Panel".
        /// </summary>
        private static readonly Regex CamelCaseBoundary = new Regex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");

        /// <summary>"Raider [12]" becomes "Raider".</summary>
        public static string RemoveBracketedText(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return BracketedText.Replace(text, string.Empty).Trim();
        }

        /// <summary>"&lt;color=red&gt;Alert&lt;/color&gt;" becomes "Alert".</summary>
        public static string RemoveAngledBracketedText(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return AngledBracketedText.Replace(text, string.Empty);
        }

        /// <summary>"ReactorCoreHUDPanel" becomes "Reactor Core HUD Panel".</summary>
        public static string InsertCamelCaseSpaces(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return CamelCaseBoundary.Replace(text, " ");
        }
    }
}
