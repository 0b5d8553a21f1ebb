// Stand-in for TextMeshPro (TMPro): text components that hold their text and settings and draw
// nothing. Not the real package.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextAlignmentOptions
    {
        MidlineLeft = 4097,
        Center = 514,
        MidlineRight = 4100,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : Graphic
    {
        /// <summary>
        /// Setting the text here only stores it, while TextMeshPro also marks the text for fresh
        /// layout and redrawing.
        /// </summary>
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
