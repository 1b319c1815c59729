// Stand-in for the Unity engine (not Unity's code): TextMeshPro: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, FontStyles, TextAlignmentOptions, TextWrappingModes; text size is a plain estimate.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16,
        SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : Graphic
    {
        private string content = string.Empty;
        private Material material;

        public virtual string text { get => content; set => content = value; }
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TMP_FontAsset font;
        public Vector4 margin = new Vector4(0f, 0f, 0f, 0f);
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float outlineWidth;
        public bool richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        [Obsolete("The enabledWordWrapping property is now obsolete. Please use the textWrappingMode property instead.")]
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        // Nothing renders, so the shared and instance materials are one.
        public Material fontSharedMaterial { get => material; set => material = value; }
        public Material fontMaterial { get => material; set => material = value; }

        public void SetText(string format, float arg0) => text = Format(format, arg0);
        public void SetText(string format, float arg0, float arg1) => text = Format(format, arg0, arg1);
        public void SetText(string format, float arg0, float arg1, float arg2) => text = Format(format, arg0, arg1, arg2);
        /// <summary>
        /// The format goes to string.Format, so a TMP-style spec such as {0:2}, which TextMeshPro's
        /// SetText reads as two decimal places, is not read that way here.
        /// </summary>
        private static string Format(string format, params object[] args) =>
            format == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, format, args);

        public void SetCharArray(char[] sourceText, int start, int length) =>
            text = sourceText == null ? string.Empty : new string(sourceText, start, length);

        /// <summary>
        /// Empty here, whereas TextMeshPro rebuilds the text mesh and its text info when this is
        /// called.
        /// </summary>
        public void ForceMeshUpdate() { }

        public Vector2 GetPreferredValues(string text, float width, float height) => Estimate(text, width);

        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                return Estimate(content, rt != null ? rt.rect.width : 0f).y;
            }
        }

        private static readonly Regex Tag = new Regex("<[^<>]*>", RegexOptions.Compiled);
        private static readonly Regex Break = new Regex("<br>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Plain size estimate: each line fontSize * 1.2 high, each character fontSize * 0.55 wide,
        // lines wrapped at a given width (less the margins) when wrapping is on; margins added.
        private Vector2 Estimate(string s, float width)
        {
            if (string.IsNullOrEmpty(s)) return new Vector2(0f, 0f);
            if (richText) s = Tag.Replace(Break.Replace(s, "\n"), string.Empty);
            // Auto-sizing is estimated at fontSizeMax, whereas TextMeshPro shrinks the text
            // between fontSizeMin and fontSizeMax until it fits.
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float charWidth = size * 0.55f;
            float avail = width > 0f ? width - margin.x - margin.z : 0f;
            bool wrap = avail > 0f && (textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace);
            int lines = 0;
            float widest = 0f;
            foreach (string line in s.Split('\n'))
            {
                float w = line.TrimEnd('\r').Length * charWidth;
                if (wrap && w > avail) { lines += (int)Math.Ceiling(w / avail); w = avail; }
                else lines++;
                widest = Math.Max(widest, w);
            }
            return new Vector2(widest + margin.x + margin.z, lines * size * 1.2f + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder;
    }
}
