/*
 * Stand-in for the engine, holding only what the plug-in calls: uGUI (UnityEngine.UI), UnityEvents
 * (UnityEngine.Events) and the event system (UnityEngine.EventSystems). Components hold what is
 * set on them; nothing is drawn. UnityEvents invoke their listeners, a Button invokes onClick when
 * clicked through ExecuteEvents, and a Slider raises onValueChanged. UI components give their
 * GameObject a RectTransform when added. The canvas update stacks the children of vertical layout
 * groups and fits content to them; the event system's raycast finds the graphics of screen-space
 * canvases under a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Alignment of content inside a rectangle.</summary>
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    /// <summary>
    /// Screen and rectangle conversions. With no camera (an overlay canvas) screen and world
    /// positions are the same.
    /// </summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>A callback without arguments.</summary>
    public delegate void UnityAction();

    /// <summary>A callback with one argument.</summary>
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Base of the events that hold listeners.</summary>
    public abstract class UnityEventBase
    {
    }

    /// <summary>An event without arguments.</summary>
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        /// <summary>Calls every listener in the order added.</summary>
        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    /// <summary>An event with one argument.</summary>
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        /// <summary>Calls every listener in the order added.</summary>
        public void Invoke(T0 arg0)
        {
            foreach (var listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour()
        {
            if (gameObject != null && NeedsRect)
            {
                gameObject.EnsureRectTransform();
            }
        }

        internal virtual bool NeedsRect => true;
    }

    /// <summary>Marker of the event handler interfaces.</summary>
    public interface IEventSystemHandler
    {
    }

    /// <summary>Receives clicks.</summary>
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>Receives the pointer entering.</summary>
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    /// <summary>Receives the pointer leaving.</summary>
    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    /// <summary>Data of an event.</summary>
    public class BaseEventData
    {
    }

    /// <summary>Data of a pointer event.</summary>
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        /// <summary>Pointer buttons.</summary>
        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }
    }

    /// <summary>One object under the pointer.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    /// <summary>Tracks the selected object; pointer raycasts find nothing since nothing is drawn.</summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem? currentValue;

        public static EventSystem current
        {
            get { return currentValue!; }
            set { currentValue = value; }
        }

        internal override bool NeedsRect => false;

        public GameObject currentSelectedGameObject { get; private set; } = null!;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>
        /// The raycast targets under the position on the screen-space canvases that have a
        /// GraphicRaycaster, topmost first: by canvas sorting order, then by drawing order. Masks
        /// clip, and canvas groups that block no raycasts let the point through. The canvases are
        /// laid out first, as the frame's canvas update has done before a pointer event.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Canvas.ForceUpdateCanvases();
            var hits = new List<(int Order, int Depth, GameObject Target)>();
            foreach (var raycaster in FindObjectsOfType<UnityEngine.UI.GraphicRaycaster>())
            {
                var canvas = raycaster.GetComponent<Canvas>();
                if (raycaster.enabled && canvas != null && canvas.enabled && canvas.renderMode != RenderMode.WorldSpace)
                {
                    var depth = 0;
                    Collect(raycaster.transform, raycaster.transform, eventData.position, canvas.sortingOrder, ref depth, hits);
                }
            }
            foreach (var hit in hits.OrderByDescending(h => h.Order).ThenByDescending(h => h.Depth))
            {
                raycastResults.Add(new RaycastResult { gameObject = hit.Target });
            }
        }

        private static void Collect(Transform root, Transform node, Vector2 point, int order, ref int depth,
            List<(int, int, GameObject)> hits)
        {
            depth++;
            var graphic = node.GetComponent<UnityEngine.UI.Graphic>();
            if (graphic != null && graphic.enabled && graphic.raycastTarget && Under(root, node, point))
            {
                hits.Add((order, depth, node.gameObject));
            }
            foreach (var child in node.children)
            {
                // A nested canvas is raycast by its own raycaster.
                if (child.gameObject.activeSelf && child.GetComponent<Canvas>() == null)
                {
                    Collect(root, child, point, order, ref depth, hits);
                }
            }
        }

        /// <summary>Whether the point is in the node's rectangle and in every masking rectangle above it.</summary>
        private static bool Under(Transform root, Transform node, Vector2 point)
        {
            for (var t = node; t != null; t = t.parentValue)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts)
                {
                    return false;
                }
                var mask = t.GetComponent<UnityEngine.UI.RectMask2D>();
                if ((t == node || mask != null && mask.enabled) && !Inside((RectTransform)t, point))
                {
                    return false;
                }
                if (t == root)
                {
                    break;
                }
            }
            return true;
        }

        private static bool Inside(RectTransform rect, Vector2 point)
        {
            var local = rect.InverseTransformPoint(new Vector3(point.x, point.y, 0f));
            var r = rect.rect;
            return local.x >= r.x && local.x <= r.x + r.width && local.y >= r.y && local.y <= r.y + r.height;
        }

        private void OnEnable()
        {
            if (currentValue == null)
            {
                currentValue = this;
            }
        }

        private void OnDisable()
        {
            if (ReferenceEquals(currentValue, this))
            {
                currentValue = null;
            }
        }
    }

    /// <summary>Base of raycasters.</summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal override bool NeedsRect => false;
    }

    /// <summary>Sends events to the handlers on a GameObject.</summary>
    public static class ExecuteEvents
    {
        /// <summary>Calls one handler with the event data.</summary>
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (handler, data) => handler.OnPointerClick((PointerEventData)data);

        /// <summary>Calls the functor on every enabled handler of type T on the target; true if there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            if (!target)
            {
                return false;
            }
            var any = false;
            foreach (var handler in target.GetComponents<T>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }
                functor(handler, eventData);
                any = true;
            }
            return any;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of drawable UI elements: a colour and a rectangle.</summary>
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    /// <summary>A graphic that masks can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; } = null!;

        public bool preserveAspect { get; set; }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; } = null!;
    }

    /// <summary>Scales a screen-space canvas.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }

        /// <summary>How the canvas is scaled.</summary>
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }
    }

    /// <summary>Lets a canvas receive pointer events (none arrive, nothing is drawn).</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
    }

    /// <summary>Clips children to its rectangle.</summary>
    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>Colours of a selectable's states.</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    /// <summary>Keyboard navigation between selectables.</summary>
    public struct Navigation
    {
        public Mode mode { get; set; }

        /// <summary>Navigation modes.</summary>
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }
    }

    /// <summary>Base of interactive UI elements.</summary>
    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public Graphic targetGraphic { get; set; } = null!;

        internal bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    /// <summary>A clickable button.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>Invokes onClick for a left click while the button is interactable and active.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable())
            {
                onClick.Invoke();
            }
        }

        /// <summary>The event of a click.</summary>
        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    /// <summary>A value between a minimum and a maximum, set by dragging.</summary>
    public class Slider : Selectable
    {
        private float valueField;

        public Direction direction { get; set; }

        public RectTransform fillRect { get; set; } = null!;

        public RectTransform handleRect { get; set; } = null!;

        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        public bool wholeNumbers { get; set; }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>The value, clamped (and rounded for whole numbers); a change raises onValueChanged.</summary>
        public float value
        {
            get { return valueField; }
            set { Set(value); }
        }

        private void Set(float input)
        {
            var v = Mathf.Clamp(input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            if (wholeNumbers)
            {
                v = (float)Math.Round(v);
            }
            if (v == valueField)
            {
                return;
            }
            valueField = v;
            onValueChanged.Invoke(v);
        }

        /// <summary>Slider directions.</summary>
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        /// <summary>The event of a value change.</summary>
        public class SliderEvent : UnityEvent<float>
        {
        }
    }

    /// <summary>A legacy text input field.</summary>
    public class InputField : Selectable
    {
    }

    /// <summary>A scrolling viewport over a content rectangle.</summary>
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; } = null!;

        public RectTransform viewport { get; set; } = null!;

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>Behaviour at the content's edges.</summary>
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }
    }

    /// <summary>Layout sizes a child asks for.</summary>
    public class LayoutElement : UIBehaviour
    {
        public virtual float preferredWidth { get; set; } = -1f;

        public virtual float preferredHeight { get; set; } = -1f;
    }

    /// <summary>Fits the rectangle to its content.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public FitMode verticalFit { get; set; }

        /// <summary>Fit modes.</summary>
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }
    }

    /// <summary>Base of layout groups.</summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }

        /// <summary>
        /// Lays out the rectangle's subtree, the deepest first: a vertical group stacks its active
        /// children at their own sizes from the top (the plug-in leaves their sizes to them), and a
        /// content size fitter set to the preferred height makes the rectangle as tall as the stack.
        /// </summary>
        internal static void Rebuild(RectTransform rect)
        {
            var items = new List<RectTransform>();
            foreach (var child in rect.children)
            {
                if (child is RectTransform r && child.gameObject.activeSelf)
                {
                    Rebuild(r);
                    items.Add(r);
                }
            }
            var group = rect.GetComponent<VerticalLayoutGroup>();
            if (group == null || !group.enabled)
            {
                return;
            }
            var total = 0f;
            foreach (var item in items)
            {
                total += item.rect.height;
            }
            total += group.spacing * Math.Max(0, items.Count - 1);
            var fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
            {
                var parentHeight = rect.parentValue is RectTransform p ? p.rect.height : 0f;
                var height = total - parentHeight * (rect.anchorMax.y - rect.anchorMin.y);
                if (rect.sizeDelta.y != height)
                {
                    rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
                }
            }
            var area = rect.rect;
            var across = (int)group.childAlignment % 3 * 0.5f;
            var y = area.y + area.height - (area.height - total) * ((int)group.childAlignment / 3 * 0.5f);
            foreach (var item in items)
            {
                var size = item.rect.size;
                item.localPosition = new Vector3(
                    area.x + (area.width - size.x) * across + size.x * item.pivot.x,
                    y - size.y * (1f - item.pivot.y),
                    item.localPosition.z);
                y -= size.y + group.spacing;
            }
        }
    }

    /// <summary>A row or column layout.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;
    }

    /// <summary>A column layout.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
