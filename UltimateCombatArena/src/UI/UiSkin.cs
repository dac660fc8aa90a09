/*
 * Builds the arena's uGUI panels in code. Every element starts from Rect, so it is centre-anchored
 * and centre-pivoted in its parent; Image adds a graphic that ignores clicks by default, and the
 * composite builders (Button, Slider, Input, ScrollList) switch raycasts back on only on the parts
 * that must take input. The fade sprites are built lazily and kept in static fields that all
 * callers share. HoverTarget attaches pointer enter and exit callbacks to any graphic, and
 * ChestColors picks a tint for each chest type.
 */
using System;
using RoR2.UI;
using TMPro;
using UltimateCombatArena.Core.Chests;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UltimateCombatArena.UI
{
    // Shared visual kit for the arena's panels: common colours, the game's typeface, and helpers
    // that build images, text, buttons, sliders, input fields and scroll lists.
    internal static class UiKit
    {
        /// <summary>
        /// Channels are 0 to 1 floats, all fully opaque.
        /// </summary>
        public static readonly Color Gold = new Color(0.898f, 0.788f, 0.384f, 1f);
        public static readonly Color PanelDark = new Color(0.055f, 0.06f, 0.075f, 1f);
        public static readonly Color CardDark = new Color(0.095f, 0.1f, 0.12f, 1f);
        public static readonly Color TextMuted = new Color(0.62f, 0.64f, 0.68f, 1f);

        /// <summary>
        /// Null until the first call; after that every caller gets the same sprite and texture,
        /// which nothing here destroys.
        /// </summary>
        private static Sprite _horizontalFade;
        private static Sprite _verticalFade;

        // Soft-edged white sprites that fade out along one axis, built once on first use.
        public static Sprite HorizontalFade()
        {
            // Alpha runs from 1 at x=0 to 0 at x=63, which is width minus one, so the last column
            // is fully clear: opaque on the left, transparent on the right.
            return _horizontalFade ??= MakeFade(64, 1, (x, y) => 1f - x / 63f);
        }

        public static Sprite VerticalFade()
        {
            // Texture y=0 is the bottom row, so this fades from transparent at the bottom (y=0) to
            // opaque at the top (y=63).
            return _verticalFade ??= MakeFade(1, 64, (x, y) => y / 63f);
        }

        private static Sprite MakeFade(int width, int height, Func<int, int, float> alpha)
        {
            // Clamp stops edge pixels from wrapping to the opposite side when the sprite is
            // stretched; the false argument means no mipmaps.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (var x = 0; x < width; x++)
                for (var y = 0; y < height; y++)
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(x, y)));
            // SetPixel only writes a CPU-side copy, and Apply uploads it; without this call the
            // sprite would not show the fade.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        }

        public static Color WithAlpha(this Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        /// <summary>
        /// Alpha is kept, and results are not clamped, so a factor above 1 brightens.
        /// </summary>
        public static Color Darken(Color c, float factor)
        {
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        // Centre-pivoted element anchored to the middle of its parent - every position below is
        // relative to that centre, so all panels lay out the same way.
        public static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the local layout values rather than the world position, so size
            // and position are read in the parent's space.
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        public static Image Image(string name, Transform parent, Vector2 size, Vector2 position, Color color, Sprite sprite = null)
        {
            var rt = Rect(name, parent, size, position);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            // Decorative images must not swallow clicks meant for whatever lies beneath them;
            // builders that need input set this back to true.
            image.raycastTarget = false;
            return image;
        }

        // Uses the game's default language font, falling back to TextMeshPro's default font.
        public static TextMeshProUGUI Text(string name, Transform parent, Vector2 size, Vector2 position, float fontSize, FontStyles style = FontStyles.Normal, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
        {
            var rt = Rect(name, parent, size, position);
            var text = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // A Unity object counts as false when it is missing or destroyed, so a font that has
            // been unloaded also falls back.
            var font = HGTextMeshProUGUI.defaultLanguageFont ? HGTextMeshProUGUI.defaultLanguageFont : TMP_Settings.defaultFontAsset;
            // If both fonts are missing, the component keeps whatever font TextMeshPro gave it.
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = alignment;
            text.richText = true;
            // Labels stay on one line unless Fit is applied later.
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            return text;
        }

        // Switches a label to word-wrapping and auto-sizing: the font shrinks from its current
        // size down to minSize when the words won't fit.
        public static TextMeshProUGUI Fit(TextMeshProUGUI text, float minSize)
        {
            text.enableWordWrapping = true;
            // Uses the size already set as the upper bound, so call Fit after setting fontSize:
            // for example 24 with minSize 14 gives a range of 14 to 24.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = minSize;
            text.enableAutoSizing = true;
            return text;
        }

        // Text button on a tinted image: brightens on hover, darkens when pressed and fades when
        // disabled; keyboard navigation is off.
        public static (Button button, Image image, TextMeshProUGUI label) Button(string name, Transform parent, Vector2 size, Vector2 position, Color color, string text, float fontSize, UnityAction onClick)
        {
            var image = Image(name, parent, size, position, color);
            // Image left this false, but the button needs raycasts to receive clicks.
            image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = Color.white;
            // The tint multiplies the image's own colour, so 1.18 brightens the passed colour by
            // about 18% on hover.
            colors.highlightedColor = new Color(1.18f, 1.18f, 1.18f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.8f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // With navigation off, keyboard or gamepad input never moves selection onto this
            // button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
            // The label has the button's size and is centred in it; it does not catch raycasts, so
            // clicks pass through to the image.
            var label = Text("Label", image.transform, size, Vector2.zero, fontSize, FontStyles.Bold);
            label.text = text;
            return (button, image, label);
        }

        // Whole-number slider with a thin track, a fill and a handle.
        public static Slider Slider(string name, Transform parent, Vector2 size, Vector2 position, Color fill, UnityAction<float> onChange)
        {
            var container = Rect(name, parent, size, position);
            var track = Image("Track", container, new Vector2(size.x, 10f), Vector2.zero, new Color(1, 1, 1, 0.12f));
            track.raycastTarget = true;
            var area = Rect("FillArea", container, new Vector2(size.x, 10f), Vector2.zero);
            // The fill is pinned to the left edge with zero size; Slider then moves its right
            // anchor with the value, so its width follows the value.
            var filled = Image("Fill", area, Vector2.zero, Vector2.zero, fill);
            filled.rectTransform.anchorMin = new Vector2(0, 0);
            filled.rectTransform.anchorMax = new Vector2(0, 1);
            filled.rectTransform.sizeDelta = Vector2.zero;
            // The handle area is one handle narrower than the track, so the handle stays within the track at both ends.
            const float HandleWide = 26f;
            // Example: with size.x 300 the handle area is 274 wide and starts 13 in from the
            // track's edge, so a 26-wide handle centred at the minimum lines up exactly with the
            // track's left edge.
            var handleArea = Rect("HandleArea", container, new Vector2(size.x - HandleWide, size.y), Vector2.zero);
            var handle = Image("Handle", handleArea, new Vector2(HandleWide, 36f), Vector2.zero, Color.white);
            handle.raycastTarget = true;
            // The anchors start at the left middle, and Slider slides them along x as the value
            // changes.
            handle.rectTransform.anchorMin = handle.rectTransform.anchorMax = new Vector2(0f, 0.5f);

            var slider = container.gameObject.AddComponent<Slider>();
            slider.fillRect = filled.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            // The range stays at the default 0 to 1 unless the caller sets minValue and maxValue,
            // so without that only 0 and 1 can be picked.
            slider.wholeNumbers = true;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            var colors = slider.colors;
            // normalColor is left at its default tint.
            colors.highlightedColor = new Color(1f, 0.9f, 0.6f, 1f);
            colors.pressedColor = Gold;
            colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.8f);
            slider.colors = colors;
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        // Single-line input field on a dark panel; onEndEdit runs when an edit is committed.
        public static TMP_InputField Input(string name, Transform parent, Vector2 size, Vector2 position, float fontSize,
            UnityAction<string> onEndEdit,
            TMP_InputField.ContentType contentType = TMP_InputField.ContentType.Standard)
        {
            var panel = Image(name, parent, size, position, new Color(0.02f, 0.025f, 0.03f, 1f));
            panel.raycastTarget = true;

            // Masked viewport so typed text scrolls inside the field instead of poking past it.
            const float pad = 8f;
            // Example: a 200 by 40 field gives a 184 by 34 text area, with 8 padding on each side
            // and 3 above and below.
            var viewport = Rect("TextArea", panel.transform, new Vector2(size.x - pad * 2f, size.y - 6f), Vector2.zero);
            viewport.gameObject.AddComponent<RectMask2D>();
            var text = Text("Text", viewport, new Vector2(size.x - pad * 2f, size.y - 6f), Vector2.zero, fontSize, FontStyles.Normal, TextAlignmentOptions.Left);
            var placeholder = Text("Placeholder", viewport, new Vector2(size.x - pad * 2f, size.y - 6f), Vector2.zero, fontSize, FontStyles.Italic, TextAlignmentOptions.Left);
            // The placeholder shows nothing until the caller sets its text.
            placeholder.color = WithAlpha(TextMuted, 0.6f);

            // The field is added after its children so that the viewport, text and placeholder can
            // be wired in at once.
            var field = panel.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = text;
            field.placeholder = placeholder;
            // Matches the text component's font, whichever of the two fonts Text picked.
            field.fontAsset = text.font;
            field.pointSize = fontSize;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.contentType = contentType;
            field.caretColor = Gold;
            field.selectionColor = WithAlpha(Gold, 0.35f);
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            field.onEndEdit.AddListener(onEndEdit);
            return field;
        }

        // A vertical, mouse-wheel-scrollable list; children stack in the order added.
        public static RectTransform ScrollList(string name, Transform parent, Vector2 size, Vector2 position, float spacing)
        {
            // The viewport is nearly invisible but is a raycast target, so wheel and drag input
            // land anywhere inside it, and the mask clips rows that scroll out.
            var viewport = Image(name, parent, size, position, new Color(0, 0, 0, 0.001f));
            viewport.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = Rect("Content", viewport.transform, new Vector2(size.x, 0), Vector2.zero);
            // Top edge across the full width with a top pivot and zero sizeDelta: content is as
            // wide as the viewport and grows downward from the top.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = new Vector2(0, 0);
            content.anchoredPosition = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            // The layout group places children but never resizes them, so each row must bring its
            // own size, as Row does.
            layout.childControlHeight = false;
            layout.childControlWidth = false;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            layout.childAlignment = TextAnchor.UpperCenter;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            // Height becomes the rows plus the gaps: three 40-high rows with spacing 6 give 3*40 +
            // 2*6 = 132.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped means no overscroll; content shorter than the viewport does not move.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            // Returns the content rather than the viewport, so callers parent rows directly to it.
            return content;
        }

        // Fixed-height slot in a ScrollList for rows built as children.
        public static RectTransform Row(string name, Transform list, Vector2 size)
        {
            var row = Rect(name, list, size, Vector2.zero);
            // The layout group and the size fitter read these preferred values; the position that
            // Rect set is replaced by the layout.
            var element = row.gameObject.AddComponent<LayoutElement>();
            element.preferredWidth = size.x;
            element.preferredHeight = size.y;
            return row;
        }
    }

    /// <summary>
    /// Forwards the pointer entering and leaving a graphic to the given callbacks.
    /// </summary>
    internal sealed class HoverTarget : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Either callback may be null, since each one is invoked with ?.
        /// </summary>
        public System.Action Enter;
        public System.Action Exit;

        /// <summary>
        /// Every call adds another component, so calling it twice on one graphic makes both pairs
        /// of callbacks fire.
        /// </summary>
        public static HoverTarget On(Graphic graphic, System.Action enter, System.Action exit = null)
        {
            // A graphic that is not a raycast target catches no pointer.
            graphic.raycastTarget = true;
            var target = graphic.gameObject.AddComponent<HoverTarget>();
            target.Enter = enter;
            target.Exit = exit;
            return target;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            Enter?.Invoke();
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            Exit?.Invoke();
        }
    }

    internal static class ChestColors
    {
        public static UnityEngine.Color Of(UltimateCombatArena.Core.Chests.ChestType type)
        {
            // The three-argument constructors leave alpha at 1; any chest type not listed here
            // gets the blue tint.
            return type switch
            {
                ChestType.Small => new UnityEngine.Color(0.86f, 0.86f, 0.86f),
                ChestType.Medium => new UnityEngine.Color(0.47f, 0.86f, 0.33f),
                ChestType.Large => new UnityEngine.Color(0.93f, 0.27f, 0.23f),
                ChestType.Equipment => new UnityEngine.Color(1f, 0.6f, 0.15f),
                _ => new UnityEngine.Color(0.36f, 0.56f, 1f),
            };
        }
    }
}
