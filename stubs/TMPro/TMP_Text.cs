// Stand-in for TMPro.TMP_Text (TextMesh Pro): holds the text and its settings; no glyphs are drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private float m_fontSize = 36f;

        public virtual string text
        {
            get => m_text;
            set
            {
                m_text = value ?? string.Empty;
                SetVerticesDirty();
            }
        }

        [field: SerializeField] public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        [field: SerializeField] public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        // No font is loaded here: the size is measured with a nominal glyph of half the font size wide and
        // 1.2 font sizes high per line.
        public Vector2 GetPreferredValues(string sourceText)
        {
            string[] lines = (sourceText ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }

            return new Vector2(longest * m_fontSize * 0.5f, lines.Length * m_fontSize * 1.2f);
        }
    }
}
