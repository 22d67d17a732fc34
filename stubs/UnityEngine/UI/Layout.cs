// Stand-in for the engine's UI auto-layout (UnityEngine.UI.dll); not the real engine.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => Get(rect, axis == 0 ? e => e.minWidth : e => e.minHeight);
        public static float GetPreferredSize(RectTransform rect, int axis) =>
            Mathf.Max(GetMinSize(rect, axis), Get(rect, axis == 0 ? e => e.preferredWidth : e => e.preferredHeight));
        public static float GetFlexibleSize(RectTransform rect, int axis) => Get(rect, axis == 0 ? e => e.flexibleWidth : e => e.flexibleHeight);

        // The highest-priority element with a non-negative value wins; equal priorities take the largest value.
        static float Get(RectTransform rect, Func<ILayoutElement, float> property)
        {
            float result = 0f; var priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled || e.layoutPriority < priority) continue;
                var v = property(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { result = v; priority = e.layoutPriority; }
                else if (v > result) result = v;
            }
            return result;
        }
    }

    public static class LayoutRebuilder
    {
        static readonly HashSet<RectTransform> s_pending = new();

        // Layout runs per axis: sizes are gathered bottom-up, then controllers place and size top-down, widths before
        // heights so that wrapped text measures against its final width.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot) return;
            CanvasUpdateRegistry.s_layout++;
            try { for (var axis = 0; axis < 2; axis++) { Calculate(layoutRoot, axis); Control(layoutRoot, axis); } }
            finally { CanvasUpdateRegistry.s_layout--; }
            foreach (var graphic in layoutRoot.GetComponentsInChildren<Graphic>()) graphic.RebuildIfResized();
        }

        static void Calculate(RectTransform rect, int axis)
        {
            if (!rect || !rect.gameObject.activeInHierarchy) return;
            for (var i = 0; i < rect.childCount; i++) Calculate(rect.GetChild(i) as RectTransform, axis);
            var group = rect.GetComponent<LayoutGroup>();
            if (group && group.isActiveAndEnabled) group.CalculateAlongAxis(axis);
        }

        /// <summary>
        /// Drives only ContentSizeFitter and LayoutGroup. The engine drives every enabled
        /// ILayoutController on the object, self-controllers first, so controllers such as
        /// AspectRatioFitter do nothing here.
        /// </summary>
        static void Control(RectTransform rect, int axis)
        {
            if (!rect || !rect.gameObject.activeInHierarchy) return;
            var fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter && fitter.isActiveAndEnabled) fitter.SetLayout(axis);
            var group = rect.GetComponent<LayoutGroup>();
            if (group && group.isActiveAndEnabled) group.SetChildrenAlongAxis(axis);
            for (var i = 0; i < rect.childCount; i++) Control(rect.GetChild(i) as RectTransform, axis);
        }

        /// <summary>
        /// Marked roots wait in s_pending until RebuildPending is called, rather than joining the
        /// engine's per-frame canvas update queue. A lone rect is marked only when it carries an
        /// enabled LayoutGroup or ContentSizeFitter, where the engine accepts any enabled layout
        /// controller.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (!rect) return;
            var root = rect;
            for (var parent = rect.parent as RectTransform; IsGroup(parent); parent = parent.parent as RectTransform) root = parent;
            if (root == rect && !IsGroup(rect) && !(rect.GetComponent<ContentSizeFitter>() is { isActiveAndEnabled: true })) return;
            s_pending.Add(root);
        }

        static bool IsGroup(RectTransform rect) => rect && rect.GetComponent<LayoutGroup>() is { isActiveAndEnabled: true };

        // Runs the rebuilds marked since the last update, as the canvas update does before drawing.
        internal static void RebuildPending()
        {
            if (CanvasUpdateRegistry.IsRebuildingLayout()) return;
            var roots = s_pending.ToArray();
            s_pending.Clear();
            foreach (var root in roots) if (root && root.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(root);
        }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        bool _ignore;
        float _minWidth = -1f, _minHeight = -1f, _preferredWidth = -1f, _preferredHeight = -1f, _flexibleWidth = -1f, _flexibleHeight = -1f;
        /// <summary>
        /// Marks the layout on every assignment, even of an equal value. The engine's setters mark
        /// only when the value changes.
        /// </summary>
        void Set<T>(ref T field, T value) { field = value; if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        public bool ignoreLayout { get => _ignore; set => Set(ref _ignore, value); }
        public float minWidth { get => _minWidth; set => Set(ref _minWidth, value); }
        public float minHeight { get => _minHeight; set => Set(ref _minHeight, value); }
        public float preferredWidth { get => _preferredWidth; set => Set(ref _preferredWidth, value); }
        public float preferredHeight { get => _preferredHeight; set => Set(ref _preferredHeight, value); }
        public float flexibleWidth { get => _flexibleWidth; set => Set(ref _flexibleWidth, value); }
        public float flexibleHeight { get => _flexibleHeight; set => Set(ref _flexibleHeight, value); }
        /// <summary>
        /// Fixed at 1 here, while the engine's layout element exposes a settable priority that
        /// defaults to 1.
        /// </summary>
        public int layoutPriority => 1;
        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        RectOffset _padding = new();
        TextAnchor _childAlignment;
        Vector3 _horizontal, _vertical;
        /// <summary>
        /// This setter also marks the layout even when the value is unchanged, which the engine's
        /// layout group skips.
        /// </summary>
        protected void Set<T>(ref T field, T value) { field = value; if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public RectOffset padding { get => _padding; set => Set(ref _padding, value); }
        public TextAnchor childAlignment { get => _childAlignment; set => Set(ref _childAlignment, value); }
        protected RectTransform rectTransform => transform as RectTransform;

        // Totals per axis as (min, preferred, flexible), gathered by CalculateAlongAxis during a rebuild.
        protected Vector3 Total(int axis) => axis == 0 ? _horizontal : _vertical;
        protected void SetTotal(int axis, Vector3 value) { if (axis == 0) _horizontal = value; else _vertical = value; }
        public float minWidth => _horizontal.x;
        public float preferredWidth => _horizontal.y;
        public float flexibleWidth => _horizontal.z;
        public float minHeight => _vertical.x;
        public float preferredHeight => _vertical.y;
        public float flexibleHeight => _vertical.z;
        public int layoutPriority => 0;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (var i = 0; i < transform.childCount; i++)
                    if (transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy &&
                        !(child.GetComponent<LayoutElement>() is { isActiveAndEnabled: true, ignoreLayout: true })) list.Add(child);
                return list;
            }
        }

        internal abstract void CalculateAlongAxis(int axis);
        internal abstract void SetChildrenAlongAxis(int axis);

        protected float Padding(int axis) => axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;
        protected float Alignment(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
        protected float StartOffset(int axis, float requiredSpaceWithoutPadding) =>
            (axis == 0 ? padding.left : padding.top) + (rectTransform.rect.size[axis] - requiredSpaceWithoutPadding - Padding(axis)) * Alignment(axis);

        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) =>
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);

        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float _spacing;
        bool _forceWidth = true, _forceHeight = true, _controlWidth = true, _controlHeight = true;
        public float spacing { get => _spacing; set => Set(ref _spacing, value); }
        public bool childForceExpandWidth { get => _forceWidth; set => Set(ref _forceWidth, value); }
        public bool childForceExpandHeight { get => _forceHeight; set => Set(ref _forceHeight, value); }
        public bool childControlWidth { get => _controlWidth; set => Set(ref _controlWidth, value); }
        public bool childControlHeight { get => _controlHeight; set => Set(ref _controlHeight, value); }
        protected abstract bool isVertical { get; }

        Vector3 ChildSizes(RectTransform child, int axis)
        {
            var control = axis == 0 ? childControlWidth : childControlHeight;
            var sizes = control
                ? new Vector3(LayoutUtility.GetMinSize(child, axis), LayoutUtility.GetPreferredSize(child, axis), LayoutUtility.GetFlexibleSize(child, axis))
                : new Vector3(child.sizeDelta[axis], child.sizeDelta[axis], 0f);
            if (axis == 0 ? childForceExpandWidth : childForceExpandHeight) sizes.z = Mathf.Max(sizes.z, 1f);
            return sizes;
        }

        internal override void CalculateAlongAxis(int axis)
        {
            var pad = Padding(axis);
            float min = pad, preferred = pad, flexible = 0f;
            var across = isVertical ^ (axis == 1);
            var children = rectChildren;
            foreach (var child in children)
            {
                var s = ChildSizes(child, axis);
                if (across) { min = Mathf.Max(s.x + pad, min); preferred = Mathf.Max(s.y + pad, preferred); flexible = Mathf.Max(s.z, flexible); }
                else { min += s.x + spacing; preferred += s.y + spacing; flexible += s.z; }
            }
            if (!across && children.Count > 0) { min -= spacing; preferred -= spacing; }
            SetTotal(axis, new Vector3(min, Mathf.Max(min, preferred), flexible));
        }

        internal override void SetChildrenAlongAxis(int axis)
        {
            var size = rectTransform.rect.size[axis];
            var control = axis == 0 ? childControlWidth : childControlHeight;
            var alignment = Alignment(axis);
            var children = rectChildren;
            if (isVertical ^ (axis == 1))
            {
                var inner = size - Padding(axis);
                foreach (var child in children)
                {
                    var s = ChildSizes(child, axis);
                    var space = Mathf.Clamp(inner, s.x, s.z > 0f ? size : s.y);
                    var start = StartOffset(axis, space);
                    if (control) SetChildAlongAxis(child, axis, start, space);
                    else SetChildAlongAxis(child, axis, start + (space - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                }
                return;
            }
            var total = Total(axis);
            var pos = axis == 0 ? (float)padding.left : padding.top;
            var flexibleMultiplier = 0f;
            var surplus = size - total.y;
            if (surplus > 0f)
            {
                if (total.z == 0f) pos = StartOffset(axis, total.y - Padding(axis));
                else flexibleMultiplier = surplus / total.z;
            }
            var minMaxLerp = total.x != total.y ? Mathf.Clamp01((size - total.x) / (total.y - total.x)) : 0f;
            foreach (var child in children)
            {
                var s = ChildSizes(child, axis);
                var childSize = Mathf.Lerp(s.x, s.y, minMaxLerp) + s.z * flexibleMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool isVertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool isVertical => true; }

    /// <summary>
    /// Fits only the vertical axis. The engine's fitter also has a horizontalFit that sizes the
    /// width.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        FitMode _vertical;
        public FitMode verticalFit { get => _vertical; set { _vertical = value; LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); } }

        internal void SetLayout(int axis)
        {
            if (axis == 0 || _vertical == FitMode.Unconstrained || transform is not RectTransform rect) return;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _vertical == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, 1) : LayoutUtility.GetPreferredSize(rect, 1));
        }

        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }
}
