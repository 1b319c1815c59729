// Stand-in for the Unity engine (not Unity's code): uGUI: UnityEngine.UI components (Graphic, Image, Selectable, Button, Slider, layout groups, ScrollRect, RectMask2D, Shadow, Outline), Canvas, CanvasRenderer, RectTransformUtility, TextAnchor, EventSystem, and placeholder namespaces.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Empty here, whereas Unity runs the pending layout and canvas updates at this call, so
        /// positions and sizes set through layout groups are not recalculated.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        // Bounds of child's rect and those of its active RectTransform descendants, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = new List<RectTransform>();
            Collect(child, rects);
            if (rects.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (var rt in rects)
                foreach (var w in WorldCorners(rt))
                {
                    Vector3 v = root.InverseTransformPoint(w);
                    minX = Math.Min(minX, v.x); minY = Math.Min(minY, v.y); minZ = Math.Min(minZ, v.z);
                    maxX = Math.Max(maxX, v.x); maxY = Math.Max(maxY, v.y); maxZ = Math.Max(maxZ, v.z);
                }
            var b = new Bounds(new Vector3(minX, minY, minZ), Vector3.zero);
            b.Encapsulate(new Vector3(maxX, maxY, maxZ));
            return b;
        }

        private static void Collect(Transform t, List<RectTransform> into)
        {
            if (t == null || !t.gameObject.activeInHierarchy) return;
            if (t is RectTransform rt) into.Add(rt);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
        }

        // The four corners of a RectTransform's rect in world space (bottom-left, top-left, top-right, bottom-right).
        internal static Vector3[] WorldCorners(RectTransform rt)
        {
            Rect r = rt.rect;
            float x0 = r.xMin, x1 = r.xMax, y0 = r.yMin, y1 = r.yMax;
            return new[]
            {
                rt.TransformPoint(new Vector3(x0, y0, 0f)), rt.TransformPoint(new Vector3(x0, y1, 0f)),
                rt.TransformPoint(new Vector3(x1, y1, 0f)), rt.TransformPoint(new Vector3(x1, y0, 0f)),
            };
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
        private float fill = 1f;
        public float fillAmount { get => fill; set => fill = Math.Clamp(value, 0f, 1f); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing here raises this event on a pointer click or a submit, as a Unity Button does,
        /// so it fires only when code calls Invoke on it.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();

        private float min = 0f, max = 1f, current;
        private bool whole;

        public float minValue { get => min; set { if (min == value) return; min = value; Set(current); } }
        public float maxValue { get => max; set { if (max == value) return; max = value; Set(current); } }
        public bool wholeNumbers { get => whole; set { if (whole == value) return; whole = value; Set(current); } }
        public float value { get => whole ? MathF.Round(current) : current; set => Set(value); }

        private void Set(float input)
        {
            float v = input < min ? min : input > max ? max : input;
            if (whole) v = MathF.Round(v);
            if (current == v) return;
            current = v;
            onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Constraint constraint = Constraint.Flexible;
        private int count = 2;
        public int constraintCount { get => count; set => count = Math.Max(1, value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;

        // As Unity: 0 = content's bottom at the view's bottom, 1 = content's top at the view's top.
        public float verticalNormalizedPosition
        {
            get
            {
                if (!ViewAndContent(out float vMin, out float vSize, out float cMin, out float cSize)) return 0f;
                if (cSize <= vSize) return vMin > cMin ? 1f : 0f;
                return (vMin - cMin) / (cSize - vSize);
            }
            set
            {
                if (!ViewAndContent(out float vMin, out float vSize, out float cMin, out float cSize)) return;
                float target = vMin - value * (cSize - vSize);
                float y = content.anchoredPosition.y + target - cMin;
                if (Math.Abs(content.anchoredPosition.y - y) > 0.01f)
                    content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
            }
        }

        // Vertical extents of the view rect and of the content rect (in view space; a content
        // smaller than the view is treated as view-sized around its pivot, as Unity does).
        private bool ViewAndContent(out float vMin, out float vSize, out float cMin, out float cSize)
        {
            vMin = vSize = cMin = cSize = 0f;
            RectTransform view = viewport != null ? viewport : transform as RectTransform;
            if (content == null || view == null) return false;
            Rect vr = view.rect;
            vMin = vr.yMin; vSize = vr.height;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var w in RectTransformUtility.WorldCorners(content))
            {
                float y = view.InverseTransformPoint(w).y;
                lo = Math.Min(lo, y); hi = Math.Max(hi, y);
            }
            float center = (lo + hi) * 0.5f; cSize = hi - lo;
            float excess = vSize - cSize;
            if (excess > 0f) { center -= excess * (content.pivot.y - 0.5f); cSize = vSize; }
            cMin = center - cSize * 0.5f;
            return true;
        }
    }

    /// <summary>
    /// Does nothing here, whereas Unity's RectMask2D clips the graphics under it to its own rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable() { current = this; }
        private void OnDisable() { if (ReferenceEquals(current, this)) current = null; }

        // Nothing is drawn, so no UI lies under the pointer.
        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.Animations { internal static class Placeholder { } }
namespace UnityEngine.Serialization { internal static class Placeholder { } }
namespace UnityEngine.InputSystem.UI { internal static class Placeholder { } }
