/*
 * Stand-in for the engine's TextMesh Pro package, holding only what the plug-in calls: text
 * components and the input field hold what is set on them; nothing is drawn. The preferred size
 * of a text is estimated from its length and font size (half an em per character, wrapped at the
 * given width, 1.2 em per line), enough for the layout arithmetic of the callers.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Font style flags.</summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    /// <summary>Text alignments.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
        Midline,
        Justified,
    }

    /// <summary>What happens to text that does not fit.</summary>
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
    }

    /// <summary>A font.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>Global text settings.</summary>
    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset? defaultFont;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (!defaultFont)
                {
                    defaultFont = CreateInstance<TMP_FontAsset>();
                    defaultFont.name = "Default Font";
                }
                return defaultFont!;
            }
        }
    }

    /// <summary>Base of text components: the text and its typographic settings.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";

        public TMP_FontAsset font { get; set; } = null!;

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public float characterSpacing { get; set; }

        public float lineSpacing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;

        public Color outlineColor { get; set; } = Color.black;

        public float outlineWidth { get; set; }

        /// <summary>Estimated size of the text on one line per line break.</summary>
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Estimated size of the text wrapped at <paramref name="width"/> (0 or less means no wrapping).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var charWidth = fontSize * 0.5f + characterSpacing * fontSize / 100f;
            var lineHeight = fontSize * (1.2f + lineSpacing / 100f);
            var widest = 0f;
            var lines = 0;
            foreach (var line in StripTags(text ?? "").Split('\n'))
            {
                var lineWidth = line.Length * charWidth;
                if (enableWordWrapping && width > 0f && !float.IsInfinity(width) && lineWidth > width)
                {
                    lines += Mathf.CeilToInt(lineWidth / width);
                    widest = width;
                }
                else
                {
                    lines++;
                    widest = Math.Max(widest, lineWidth);
                }
            }
            return new Vector2(widest, lines * lineHeight);
        }

        private string StripTags(string source)
        {
            if (!richText || source.IndexOf('<') < 0)
            {
                return source;
            }
            var result = new System.Text.StringBuilder(source.Length);
            var inTag = false;
            foreach (var ch in source)
            {
                if (ch == '<')
                {
                    inTag = true;
                }
                else if (ch == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    result.Append(ch);
                }
            }
            return result.ToString();
        }
    }

    /// <summary>A UI text component.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A text input field.</summary>
    public class TMP_InputField : Selectable
    {
        private string textValue = "";

        /// <summary>The text; a change raises onValueChanged.</summary>
        public string text
        {
            get { return textValue; }
            set
            {
                var v = value ?? "";
                if (v == textValue)
                {
                    return;
                }
                textValue = v;
                onValueChanged.Invoke(v);
            }
        }

        public TMP_Text textComponent { get; set; } = null!;

        public Graphic placeholder { get; set; } = null!;

        public RectTransform textViewport { get; set; } = null!;

        public TMP_FontAsset fontAsset { get; set; } = null!;

        public float pointSize { get; set; } = 14f;

        public Color caretColor { get; set; } = Color.white;

        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public void SetTextWithoutNotify(string input) => textValue = input ?? "";

        /// <summary>What the field accepts.</summary>
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom,
        }

        /// <summary>Line handling.</summary>
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }

        /// <summary>Event of a finished edit.</summary>
        public class SubmitEvent : UnityEvent<string>
        {
        }

        /// <summary>Event of a changed text.</summary>
        public class OnChangeEvent : UnityEvent<string>
        {
        }
    }
}
