// Stand-in for the engine's UI controls: selectables, buttons, scrollbars and scroll views (UnityEngine.UI.dll); not the real engine.
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
        public bool Equals(ColorBlock o) => normalColor == o.normalColor && highlightedColor == o.highlightedColor && pressedColor == o.pressedColor &&
            selectedColor == o.selectedColor && disabledColor == o.disabledColor && colorMultiplier == o.colorMultiplier && fadeDuration == o.fadeDuration;
        public override bool Equals(object o) => o is ColorBlock b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(normalColor, highlightedColor, pressedColor, selectedColor, disabledColor, colorMultiplier, fadeDuration);
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    // Colour tints go straight to the target's canvas renderer, as the engine's tween ends; nothing fades over time.
    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        bool _interactable = true, _inside, _down, _selected;
        ColorBlock _colors = ColorBlock.defaultColorBlock;
        Graphic _target;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get => _target; set { _target = value; Evaluate(); } }
        public ColorBlock colors { get => _colors; set { _colors = value; Evaluate(); } }
        /// <summary>
        /// Only re-tints here. The engine's setter also clears the event system's selection when
        /// this object is selected and becomes non-interactable.
        /// </summary>
        public bool interactable { get => _interactable; set { if (_interactable == value) return; _interactable = value; Evaluate(); } }

        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            for (var t = transform; t; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (!group) continue;
                if (group.enabled && !group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        void Evaluate()
        {
            // Sprite swap and animation transitions show nothing here, where the engine swaps the
            // target image's sprite or sets animator triggers.
            if (!IsActive() || transition != Transition.ColorTint || !_target) return;
            var c = !IsInteractable() ? _colors.disabledColor : _down ? _colors.pressedColor : _selected ? _colors.selectedColor
                : _inside ? _colors.highlightedColor : _colors.normalColor;
            _target.canvasRenderer.SetColor(c * _colors.colorMultiplier);
        }

        protected override void OnEnable() => Evaluate();
        /// <summary>
        /// Only clears the flags and leaves the renderer's last tint in place. The engine also
        /// resets the tint to white at once on disable.
        /// </summary>
        protected override void OnDisable() { _inside = _down = _selected = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) { _inside = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { _inside = false; Evaluate(); }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
            _down = true; Evaluate();
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { _down = false; Evaluate(); } }
        public virtual void OnSelect(BaseEventData eventData) { _selected = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { _selected = false; Evaluate(); }
    }

    /// <summary>
    /// Only pointer clicks fire onClick here. The engine's button also handles submit events, so
    /// keyboard and gamepad can press it.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>
    /// Has no drag or track-click handling, so the handle moves only through value or Set. The
    /// engine's scrollbar follows pointer drags.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        RectTransform _handle;
        Direction _direction;
        float _value, _size = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new();
        public RectTransform handleRect { get => _handle; set { _handle = value; UpdateVisuals(); } }
        public Direction direction { get => _direction; set { _direction = value; UpdateVisuals(); } }
        public float size { get => _size; set { _size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => _value; set => Set(value, true); }

        internal void Set(float input, bool notify)
        {
            input = Mathf.Clamp01(input);
            if (_value == input) return;
            _value = input; UpdateVisuals();
            if (notify) onValueChanged.Invoke(input);
        }

        // The handle covers `size` of the track, placed along it by `value`.
        void UpdateVisuals()
        {
            if (!_handle) return;
            var axis = _direction is Direction.BottomToTop or Direction.TopToBottom ? 1 : 0;
            Vector2 min = Vector2.zero, max = Vector2.one;
            var movement = _value * (1f - _size);
            if (_direction is Direction.RightToLeft or Direction.TopToBottom) { min[axis] = 1f - movement - _size; max[axis] = 1f - movement; }
            else { min[axis] = movement; max[axis] = movement + _size; }
            _handle.anchorMin = min; _handle.anchorMax = max;
        }
    }

    /// <summary>
    /// Handles only the scroll wheel. The engine's scroll rect also takes pointer drags, which set
    /// its velocity, and supports a horizontal scrollbar, which is absent here.
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        Scrollbar _verticalScrollbar;
        Bounds _view, _contentBounds;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Scrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                if (_verticalScrollbar) _verticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _verticalScrollbar = value;
                if (_verticalScrollbar) _verticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                if (content) { UpdateBounds(); UpdateScrollbars(); }
            }
        }
        RectTransform viewRect => viewport ? viewport : transform as RectTransform;

        public override bool IsActive() => base.IsActive() && content;
        public void StopMovement() => velocity = Vector2.zero;

        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        // 0 is the content's bottom (or left) edge at the viewport's, 1 its top (or right) edge at the viewport's.
        float GetNormalizedPosition(int axis)
        {
            if (!content) return 0f;
            UpdateBounds();
            float contentSize = _contentBounds.size[axis], viewSize = _view.size[axis];
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize)) return _view.min[axis] > _contentBounds.min[axis] ? 1f : 0f;
            return (_view.min[axis] - _contentBounds.min[axis]) / (contentSize - viewSize);
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (!content) return;
            UpdateBounds();
            var hidden = _contentBounds.size[axis] - _view.size[axis];
            var position = content.anchoredPosition;
            var target = position[axis] + _view.min[axis] - value * hidden - _contentBounds.min[axis];
            if (Mathf.Abs(position[axis] - target) <= 0.01f) return;
            position[axis] = target; content.anchoredPosition = position;
            var v = velocity; v[axis] = 0f; velocity = v;
            UpdateBounds(); UpdateScrollbars();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            UpdateBounds();
            var delta = data.scrollDelta;
            // The wheel reports up as positive; moving the content up shows what lies below, so the sign flips.
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            var position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        // Elastic content is pulled fully back in one frame instead of springing back over several.
        protected virtual void LateUpdate()
        {
            if (!content) return;
            UpdateBounds();
            // The deceleration rate is fixed at the engine's default of 0.135. The whole velocity
            // is zeroed once its length drops below 1, where the engine zeroes each axis below 1
            // separately.
            var v = inertia ? velocity * Mathf.Pow(0.135f, Time.unscaledDeltaTime) : Vector2.zero;
            if (v.magnitude < 1f) v = Vector2.zero;
            velocity = v;
            var position = content.anchoredPosition + v * Time.unscaledDeltaTime;
            if (movementType != MovementType.Unrestricted) position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateScrollbars();
        }

        void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            UpdateBounds(); UpdateScrollbars();
        }

        // How far the content, moved by delta, must shift back to stay inside the viewport.
        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Vector2 min = _contentBounds.min, max = _contentBounds.max;
            for (var axis = 0; axis < 2; axis++)
            {
                if (!(axis == 0 ? horizontal : vertical)) continue;
                float maxOffset = _view.max[axis] - (max[axis] + delta[axis]), minOffset = _view.min[axis] - (min[axis] + delta[axis]);
                if (axis == 1 && maxOffset > 0.001f) offset[axis] = maxOffset;
                else if (minOffset < -0.001f) offset[axis] = minOffset;
                else if (maxOffset > 0.001f) offset[axis] = maxOffset;
            }
            return offset;
        }

        void UpdateBounds()
        {
            LayoutRebuilder.RebuildPending();
            var view = viewRect.rect;
            _view = new Bounds(view.center, view.size);
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var toView = viewRect.worldToLocalMatrix;
            var bounds = new Bounds(toView.MultiplyPoint3x4(corners[0]), Vector3.zero);
            for (var i = 1; i < 4; i++) bounds.Encapsulate(toView.MultiplyPoint3x4(corners[i]));
            // Content smaller than the viewport counts as viewport-sized, grown around the content's pivot.
            Vector3 size = bounds.size, center = bounds.center;
            for (var axis = 0; axis < 2; axis++)
            {
                var excess = _view.size[axis] - size[axis];
                if (excess <= 0f) continue;
                center[axis] -= excess * (content.pivot[axis] - 0.5f);
                size[axis] = _view.size[axis];
            }
            _contentBounds = new Bounds(center, size);
        }

        void UpdateScrollbars()
        {
            if (!_verticalScrollbar) return;
            var contentSize = _contentBounds.size.y;
            _verticalScrollbar.size = contentSize > 0f ? Mathf.Clamp01(_view.size.y / contentSize) : 1f;
            _verticalScrollbar.Set(GetNormalizedPosition(1), false);
            // AutoHideAndExpandViewport acts like AutoHide here. The engine also grows the
            // viewport over the hidden scrollbar's space.
            if (verticalScrollbarVisibility == ScrollbarVisibility.Permanent) return;
            var needed = contentSize > _view.size.y + 0.01f;
            if (_verticalScrollbar.gameObject.activeSelf != needed) _verticalScrollbar.gameObject.SetActive(needed);
        }
    }
}
