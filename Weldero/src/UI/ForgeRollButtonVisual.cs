using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Builds a mesh of streaks from the left and right edges of its rect, plus a brief lateral flash,
/// driven only by the state pushed through SetState. The mesh is rebuilt only when SetState marks
/// the vertices dirty, so changing the fields in any other way does not redraw it.
/// </summary>
internal sealed class ForgeRevealScreenGraphic : MaskableGraphic
{
    [SerializeField] private float _strength;
    [SerializeField] private float _age;
    [SerializeField] private float _quality;
    [SerializeField] private int _count;
    [SerializeField] private bool _negative;

    /// <summary>
    /// Clamps every input so OnPopulateMesh can rely on these ranges: strength and quality in
    /// [0,1], age at least 0, count in [0,12]. SetVerticesDirty then makes the Graphic rebuild its
    /// mesh on the next canvas update.
    /// </summary>
    internal void SetState(float strength, float age, int count, bool negative, float quality)
    {
        _strength = Mathf.Clamp01(strength);
        _age = Mathf.Max(0f, age);
        _count = Math.Max(0, Math.Min(12, count));
        _negative = negative;
        _quality = Mathf.Clamp01(quality);
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // Clearing first means a zero strength or an empty rect leaves an empty mesh instead of
        // the previous frame's geometry.
        mesh.Clear();
        if (_strength <= 0f) return;
        var rect = rectTransform.rect;
        if (rect.width <= 0f || rect.height <= 0f) return;
        // Scale is the smaller of the width and height ratios against 1920x1080, clamped to [.65,
        // 2.5]. For a 960x1080 rect, min(.5, 1) gives .5, which is clamped up to .65.
        float scale = Mathf.Clamp(Mathf.Min(rect.width / 1920f, rect.height / 1080f), .65f, 2.5f);
        Color ember = _negative ? new Color(.89f, .29f, .12f) : new Color(1f, .49f, .16f);
        Color cool = new(.67f, .83f, .94f);
        Color bright = new(1f, .91f, .69f);
        // The ray count depends on count. Counts 0 to 5 give 0 rays, 6 gives 8 and 7 gives 16. At
        // 8 and above the formula changes, so 8 gives 44 and 12 gives 44 + 4*16 = 108.
        int rays = _count < 8 ? Math.Max(0, _count - 5) * 8 : 44 + (_count - 8) * 16;
        for (int n = 0; n < rays; n++)
        {
            // side0 and slot are per-ray values in [0,1) taken from fractional parts of n times
            // fixed constants. The layout therefore repeats exactly for the same count without any
            // random numbers, and side0 also shifts with count.
            float side0 = Mathf.Repeat(n * .61803399f + _count * .137f, 1f);
            float slot = Mathf.Repeat(n * .41421357f, 1f);
            // Even rays start at the left edge and travel right, odd rays start at the right edge
            // and travel left. Rays with n%4 < 2 start near 86% of the height with a negative
            // rise, the rest start near 14% with a positive rise, so both groups move toward the
            // vertical middle.
            float deterministicSign = n % 2 == 0 ? 1f : -1f;
            bool upper = n % 4 < 2;
            // Each ray starts up to .045 s late, depending on side0. Before its start the age is
            // clamped to 0 rather than going negative.
            float rayAge = Mathf.Max(0f, _age - side0 * .045f);
            // Life ranges from .58 to 1.28 s, and progress falls linearly from 1 to 0 over it.
            // Alpha is proportional to progress, so an expired ray is fully transparent.
            float life = .58f + slot * .70f;
            float progress = Mathf.Clamp01(1f - rayAge / life);
            // settle is the distance covered under a velocity that decays as exp(-1.65t), and it
            // approaches 1/1.65 ≈ .606. At rayAge .5 it is (1 - .438)/1.65 ≈ .34.
            float settle = (1f - Mathf.Exp(-rayAge * 1.65f)) / 1.65f;
            float travel = (110f + slot * 290f) * scale;
            float rise = (upper ? -1f : 1f) * (65f + side0 * 205f) * scale;
            // The head starts 13*scale inside its edge, with a vertical jitter of up to 11% of the
            // height at count 8 or more (4% otherwise). It then moves by travel*settle sideways
            // and by rise*settle, minus a quadratic drop of 70*age²*scale.
            Vector2 head = new Vector2(deterministicSign > 0 ? rect.xMin + 13f * scale : rect.xMax - 13f * scale,
                Mathf.Lerp(rect.yMin, rect.yMax, upper ? .86f : .14f) + (side0 - .5f) * rect.height * (_count >= 8 ? .22f : .08f)) + new Vector2(deterministicSign * (side0 * 24f * scale + travel * settle), rise * settle - 70f * rayAge * rayAge * scale);
            // These clamps keep each head within 22% of the width from its starting edge and
            // 10*scale away from the top and bottom.
            head.x = deterministicSign > 0 ? Mathf.Min(head.x, rect.xMin + rect.width * .22f) : Mathf.Max(head.x, rect.xMax - rect.width * .22f);
            head.y = Mathf.Clamp(head.y, rect.yMin + 10f * scale, rect.yMax - 10f * scale);
            // This is the time derivative of the head's motion: the decaying launch velocity,
            // minus 140*age*scale downward, which is the derivative of the 70*age² drop.
            Vector2 velocity = new Vector2(deterministicSign * travel, rise) * Mathf.Exp(-rayAge * 1.65f) - Vector2.up * (140f * rayAge * scale);
            // The tail trails opposite the velocity, and its length is capped at 24*scale.
            Vector2 tail = head - Vector2.ClampMagnitude(velocity * (.035f + side0 * .038f), 24f * scale);
            float width = (.85f + slot * .95f) * scale;
            // Every seventh ray (n%7 == 0) uses the cool color. The others blend from ember toward
            // bright by at most .5 + .12 = .62.
            Color baseColor = n % 7 == 0 ? cool : Color.Lerp(ember, bright, progress * .5f + _quality * .12f);
            float alpha = _strength * progress * (.58f + slot * .16f);
            Color headColor = baseColor;
            headColor.a = alpha * .24f;
            // Three layers are drawn in order: a soft halo at the head, a tail that fades to
            // transparent, and a short hot core stretched along the velocity direction.
            SoftHead(mesh, head, width * 3.3f, headColor);
            Color tailColor = baseColor; tailColor.a = alpha * .72f;
            Color transparent = ember; transparent.a = 0f;
            Taper(mesh, head, tail, width * .68f, tailColor, transparent);
            Color hotColor = Color.Lerp(baseColor, bright, progress); hotColor.a = alpha;
            Taper(mesh, head + velocity.normalized * width, head - velocity.normalized * width * 1.6f, width * .45f, hotColor, tailColor);
        }
        // The lateral flash fades linearly over the first .24 s of age and appears only at count 8
        // or more. It draws a horizontal streak of (28 + 2*count)*scale and a 24*scale vertical
        // streak at each of the four corners, with the vertical streaks pointing toward the
        // middle.
        float lateral = Mathf.Clamp01(1f - _age / .24f);
        if (_count >= 8 && lateral > 0f)
        {
            for (int side = 0; side < 2; side++)
                for (int n = 0; n < 2; n++)
                {
                    float sign = side == 0 ? 1f : -1f;
                    Vector2 origin = new(side == 0 ? rect.xMin + 16f * scale : rect.xMax - 16f * scale,
                        Mathf.Lerp(rect.yMin, rect.yMax, n == 0 ? .14f : .86f));
                    Color color = bright; color.a = lateral * _strength * .55f;
                    Color transparent = ember; transparent.a = 0f;
                    float lateralTravel = (28 + _count * 2) * scale;
                    Taper(mesh, origin, origin + new Vector2(sign * lateralTravel, (n == 0 ? 1f : -1f) * 5f * scale), .65f * scale, color, transparent);
                    Taper(mesh, origin, origin + Vector2.up * (n == 0 ? 1f : -1f) * 24f * scale, .45f * scale, color, transparent);
                }
        }
    }

    /// <summary>
    /// Draws a six-triangle hexagon fan that is opaque at the center and transparent at the rim.
    /// Each triangle adds its own three vertices, so each call adds 18 vertices.
    /// </summary>
    private static void SoftHead(VertexHelper mesh, Vector2 center, float radius, Color color)
    {
        Color transparent = color; transparent.a = 0;
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f;
            float b = (i + 1) * Mathf.PI / 3f;
            int v = mesh.currentVertCount;
            mesh.AddVert(center, color, Vector2.zero);
            mesh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, transparent, Vector2.zero);
            mesh.AddVert(center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, transparent, Vector2.zero);
            mesh.AddTriangle(v, v + 1, v + 2);
        }
    }

    /// <summary>
    /// Draws a quad that spans width on each side of the head and a tenth of that at the tail, so
    /// it narrows along its length. Its color blends from color at the head to end at the tail.
    /// </summary>
    private static void Taper(VertexHelper mesh, Vector2 head, Vector2 tail, float width, Color color, Color end)
    {
        Vector2 normal = new Vector2(-(tail - head).y, (tail - head).x).normalized * width;
        int v = mesh.currentVertCount;
        mesh.AddVert(head - normal, color, Vector2.zero); mesh.AddVert(head + normal, color, Vector2.zero);
        mesh.AddVert(tail + normal * .1f, end, Vector2.zero); mesh.AddVert(tail - normal * .1f, end, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }
}

/// <summary>
/// Overlays an emblem, a light and an ornament on a Button while logo mode is on. It snapshots the
/// button's native target, image, navigation, colors and label layout so that leaving logo mode can
/// restore them. Animation is driven per frame from ForgeRollButtonInput.LateUpdate.
/// </summary>
public sealed class ForgeRollButtonVisual : IDisposable
{
    private readonly Button _button;
    private readonly Graphic _nativeTarget;
    private readonly Image _nativeImage;
    private readonly bool _nativeEnabled;
    private readonly RectTransform _mark;
    private readonly Image _emblem;
    private readonly ForgeRollMetalLightGraphic _light;
    private readonly ForgeRollButtonOrnament _ornament;
    private readonly ForgeRollButtonInput _input;
    private readonly TextMeshProUGUI? _label;
    private readonly LabelState? _labelState;
    /// <summary>
    /// Unlike the other snapshots, this is re-captured every time logo mode is entered.
    /// </summary>
    private Navigation _navigation;
    private readonly ColorBlock _nativeColors;
    private bool _logoMode, _enabled, _charging, _reduced, _disposed;
    /// <summary>
    /// NegativeInfinity means "never". For _impactAt it makes impactT 0, because the fade term
    /// becomes -infinity and clamps to 0. For _motionAt it makes the first tick's elapsed time 0.
    /// </summary>
    private float _progress, _pressAmount, _impactAt = float.NegativeInfinity, _motionAt = float.NegativeInfinity;
    private int _count;
    public RectTransform Root { get; }

    /// <summary>
    /// Everything is built once here, and Root stays inactive until Apply enables logo mode. The
    /// input component goes on the button's own GameObject so it receives the button's pointer and
    /// selection events.
    /// </summary>
    public ForgeRollButtonVisual(Button button)
    {
        if (!button) throw new ArgumentNullException(nameof(button));
        _button = button;
        _nativeTarget = button.targetGraphic;
        _nativeImage = button.GetComponent<Image>();
        _nativeEnabled = _nativeImage && _nativeImage!.enabled;
        _nativeColors = button.colors;
        _navigation = button.navigation;
        _label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (_label) _labelState = new LabelState(_label!);

        Root = NornWidgets.Rect("ForgeRollRavenButton", button.transform);
        NornWidgets.Fill(Root, 0, 0, 0, 0);
        // ignoreLayout stops any layout group on the button from positioning the overlay, which
        // instead fills the button through its anchors.
        Root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var sparkRect = NornWidgets.Rect("ForgeButtonSparks", Root);
        NornWidgets.Fill(sparkRect, 0, 0, 0, 0);
        _ornament = sparkRect.gameObject.AddComponent<ForgeRollButtonOrnament>();
        _ornament.raycastTarget = false;
        _mark = NornWidgets.Rect("RavenHammer", Root);
        _mark.anchorMin = _mark.anchorMax = new Vector2(0, .5f);
        _mark.pivot = new Vector2(.5f, .5f);
        _mark.anchoredPosition = new Vector2(30f, 0f);
        _mark.sizeDelta = new Vector2(36f, 40f);
        _emblem = CreateImage("ForgedRaven", _mark);
        var silhouette = CreateImage("RavenSilhouette", _mark);
        // The silhouette uses the same sprite as the emblem, and with showMaskGraphic false it
        // stays invisible while clipping the light graphic to the emblem's shape.
        silhouette.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var lightRect = NornWidgets.Rect("ForgedMetalLight", silhouette.transform);
        NornWidgets.Fill(lightRect, 0, 0, 0, 0);
        _light = lightRect.gameObject.AddComponent<ForgeRollMetalLightGraphic>();
        _light.raycastTarget = false;

        _input = button.gameObject.AddComponent<ForgeRollButtonInput>();
        _input.Owner = this;
        Root.gameObject.SetActive(false);
    }
    /// <summary>
    /// Raycasts are disabled so clicks pass through to the Button underneath.
    /// </summary>
    private static Image CreateImage(string name, Transform parent)
    {
        var rect = NornWidgets.Rect(name, parent); NornWidgets.Fill(rect, 0, 0, 0, 0);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = NornBrandAssets.Emblem; image.preserveAspect = true; image.raycastTarget = false;
        return image;
    }
    /// <summary>
    /// Passing false for logoMode restores the native look. ownershipChanged is true only on
    /// entering logo mode, so the navigation snapshot and the label relayout happen once per entry
    /// rather than on every call. If navigation was None, it is switched to Automatic while logo
    /// mode lasts.
    /// </summary>
    public void Apply(bool logoMode, bool enabled, bool charging, float progress, int disclosedCount, bool reduced)
    {
        if (_disposed || !_button) return;
        if (!logoMode) { RestoreNative(); return; }
        bool ownershipChanged = !_logoMode;
        if (ownershipChanged) _navigation = _button.navigation;
        _logoMode = true; _enabled = enabled; _charging = charging;
        // NaN or infinite progress becomes 0, so it cannot reach the smoothstep curves in
        // TickVisual.
        _progress = float.IsNaN(progress) || float.IsInfinity(progress) ? 0f : Mathf.Clamp01(progress);
        _count = Math.Max(0, Math.Min(12, disclosedCount)); _reduced = reduced;
        Root.gameObject.SetActive(true);
        if (_nativeImage) _nativeImage!.enabled = _nativeEnabled;
        _button.targetGraphic = _nativeTarget;
        if (ownershipChanged && _navigation.mode == Navigation.Mode.None)
            _button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        _emblem.sprite = NornBrandAssets.Emblem; _emblem.overrideSprite = null; _emblem.type = Image.Type.Simple;
        _emblem.material = null; _emblem.preserveAspect = true;
        if (_label && ownershipChanged)
        {
            var rect = _label!.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f,.5f);
            // The 56-unit side insets clear the mark, which is 36 wide and centered at x = 30, so
            // it reaches x = 48.
            rect.offsetMin = new Vector2(56f, 5f); rect.offsetMax = new Vector2(-56f, -5f);
            rect.localScale = Vector3.one;
            _label.fontSize = 20; _label.fontSizeMin = 14; _label.fontSizeMax = 20; _label.enableAutoSizing = true;
            _label.alignment = TextAlignmentOptions.Center; _label.raycastTarget = false;
            // Moving the label to last sibling draws it above Root.
            rect.SetAsLastSibling();
        }
        RefreshVisual();
    }
    internal void RefreshVisual() => TickVisual(Time.unscaledTime);
    /// <summary>
    /// Skips the refresh when an input event has already refreshed at this same unscaled time.
    /// </summary>
    internal void AdvanceFrame() { if (Time.unscaledTime > _motionAt) RefreshVisual(); }
    internal void TickVisual(float now)
    {
        if (_disposed || !_logoMode || !Root || !_button) return;
        bool interactable = _enabled && _button.IsInteractable();
        bool highlighted = interactable && (_input.Hovered || _input.Selected);
        bool pressed = interactable && _input.Pressed;
        float elapsed = float.IsNegativeInfinity(_motionAt) ? 0f : Mathf.Max(0f, now - _motionAt);
        _motionAt = now;
        // Press depth eases toward its target by 1 - exp(-elapsed*k) each tick, which keeps it
        // independent of frame rate. At 16 ms per frame this covers about 40% of the remaining
        // distance per tick while pressed and about 27% after release.
        _pressAmount = _reduced ? 0f : Mathf.Lerp(_pressAmount, pressed ? 1f : 0f, 1f - Mathf.Exp(-elapsed * (pressed ? 32f : 20f)));
        if (!pressed && _pressAmount < .001f) _pressAmount = 0f;
        // Impact intensity fades quadratically over .48 s. At .24 s after Impact it is (1 - .5)² =
        // .25.
        float impactT = _reduced ? 0f : Mathf.Pow(Mathf.Clamp01(1f - (now - _impactAt) / .48f), 2f);
        float eased = _charging ? Mathf.SmoothStep(0f, 1f, _progress) : 0f;
        // warm ramps up as progress goes from .30 to .95. frost rises to 1 at progress .4, falls
        // back to 0 at .8 and stays there.
        float warm = _charging ? Mathf.SmoothStep(0f,1f,Mathf.Clamp01((_progress - .30f) / .65f)) : 0f;
        float frost = _charging ? Mathf.Sin(Mathf.Min(1f,_progress/.8f)*Mathf.PI) : 0f;
        // An impact can enlarge the mark by up to .028 + .0015*count, which is .046 at count 12.
        // Pressing shrinks it by up to .025.
        _mark.localScale = Vector3.one * (1f + impactT * (.028f + _count * .0015f) - _pressAmount * .025f);
        if (_reduced) _mark.localScale = Vector3.one;
        _emblem.color = interactable || _charging ? Color.white : new Color(.82f,.82f,.82f,.55f);
        // Two tints are multiplied together: the Graphic color dims the emblem when it is not
        // interactable, and the CanvasRenderer color shades it for the pressed and highlighted
        // states.
        _emblem.canvasRenderer.SetColor(pressed ? new Color(.88f,.88f,.88f) : highlighted ? new Color(1f,.98f,.93f) : Color.white);
        _light.SetState(_progress, warm, frost, impactT, _charging, _reduced);
        if (_label) _label!.color = interactable || _charging ? (highlighted ? NornWidgets.Amber : NornWidgets.Gold) : NornWidgets.Muted;
        // The time argument is the current time only while charging or an impact is fading, and 0
        // otherwise.
        _ornament.SetState(eased, warm, frost, impactT, _count, highlighted, _charging, _reduced, !_reduced && (_charging || impactT > 0f) ? now : 0f, interactable || _charging);
    }
    public void Impact(int count) { if (_disposed || !_logoMode) return; _count = Math.Max(0, Math.Min(12, count)); _impactAt = Time.unscaledTime; RefreshVisual(); }
    /// <summary>
    /// Clears all animation state but stays in logo mode. The light is switched off with its
    /// reduced flag set.
    /// </summary>
    public void Reset()
    {
        if (_disposed) return;
        _impactAt = float.NegativeInfinity; _progress = 0f; _count = 0; _charging = false; _pressAmount = 0f; _motionAt = float.NegativeInfinity;
        _input.Clear();
        if (_mark) _mark.localScale = Vector3.one;
        if (_light) _light.SetState(0,0,0,0,false,true);
        if (_logoMode) RefreshVisual();
    }
    /// <summary>
    /// The overlay is always hidden and the native image and target are always restored.
    /// Navigation, the native tint and the label are restored only when actually leaving logo mode.
    /// Only Dispose passes false, which also brings back the colors captured at construction.
    /// </summary>
    private void RestoreNative(bool preserveCurrentStyle = true)
    {
        if (!_button || !Root) return;
        bool wasLogoMode = _logoMode;
        _logoMode = false; _charging = false; _impactAt = float.NegativeInfinity; _pressAmount = 0f; _motionAt = float.NegativeInfinity;
        Root.gameObject.SetActive(false);
        _mark.localScale = Vector3.one;
        if (_nativeImage) _nativeImage!.enabled = _nativeEnabled;
        _button.targetGraphic = _nativeTarget;
        if (!wasLogoMode) return;
        _button.navigation = _navigation;
        if (!preserveCurrentStyle) _button.colors = _nativeColors;
        var colors = _button.colors;
        // The tint is set from the current input flags so the restored graphic matches the
        // button's present state.
        if (_nativeTarget)
            _nativeTarget.canvasRenderer.SetColor(!_button.IsInteractable() ? colors.disabledColor : _input.Pressed ? colors.pressedColor : _input.Selected ? colors.selectedColor : _input.Hovered ? colors.highlightedColor : colors.normalColor);
        _labelState?.Restore(); _input.Clear();
    }
    /// <summary>
    /// Runs when the input component is disabled. It stops all animation and blanks the light and
    /// ornament without leaving logo mode.
    /// </summary>
    internal void Suspend()
    {
        if (_disposed) return;
        _charging = false; _impactAt = float.NegativeInfinity; _input.Clear(); _pressAmount = 0f; _motionAt = float.NegativeInfinity;
        if (_mark) _mark.localScale = Vector3.one;
        if (_light) _light.SetState(0,0,0,0,false,true);
        if (_ornament) _ornament.SetState(0,0,0,0,0,false,false,true,0,false);
    }
    /// <summary>
    /// Reset and RestoreNative run before _disposed is set, because Reset returns early once
    /// disposed. Owner is cleared so input callbacks arriving before the deferred Destroy take
    /// effect do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        Reset(); RestoreNative(false);
        _disposed = true; _input.Owner = null;
        if (Root) UnityEngine.Object.Destroy(Root.gameObject);
        if (_input) UnityEngine.Object.Destroy(_input);
    }

    /// <summary>
    /// Holds the label's rect and text settings as they were at construction, before Apply
    /// overrides them, and Restore writes them back.
    /// </summary>
    private sealed class LabelState
    {
        private readonly TextMeshProUGUI _label; private readonly Vector2 _min,_max,_pivot,_position,_size;
        private readonly Vector3 _scale; private readonly float _font,_fontMin,_fontMax; private readonly bool _auto,_raycast;
        private readonly TextAlignmentOptions _align;
        public LabelState(TextMeshProUGUI label) { _label=label; var r=label.rectTransform;_min=r.anchorMin;_max=r.anchorMax;_pivot=r.pivot;_position=r.anchoredPosition;_size=r.sizeDelta;_scale=r.localScale;_font=label.fontSize;_fontMin=label.fontSizeMin;_fontMax=label.fontSizeMax;_auto=label.enableAutoSizing;_align=label.alignment;_raycast=label.raycastTarget; }
        public void Restore()
        {
            if (!_label) return; var r=_label.rectTransform; r.anchorMin=_min;r.anchorMax=_max;r.pivot=_pivot;r.anchoredPosition=_position;r.sizeDelta=_size;r.localScale=_scale;
            _label.fontSize=_font;_label.fontSizeMin=_fontMin;_label.fontSizeMax=_fontMax;_label.enableAutoSizing=_auto;_label.alignment=_align;_label.raycastTarget=_raycast;
        }
    }
}

/// <summary>
/// Tracks hover, selection and press through EventSystem handlers and refreshes the owner on every
/// change. Only the left button sets Pressed, while pointer exit and deselect both clear it.
/// </summary>
internal sealed class ForgeRollButtonInput : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IPointerDownHandler, IPointerUpHandler
{
    internal ForgeRollButtonVisual? Owner;
    [SerializeField] internal bool Hovered, Selected, Pressed;
    public void OnPointerEnter(PointerEventData eventData) { Hovered = true; Owner?.RefreshVisual(); }
    public void OnPointerExit(PointerEventData eventData) { Hovered = false; Pressed = false; Owner?.RefreshVisual(); }
    public void OnSelect(BaseEventData eventData) { Selected = true; Owner?.RefreshVisual(); }
    public void OnDeselect(BaseEventData eventData) { Selected = Pressed = false; Owner?.RefreshVisual(); }
    public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Pressed = true; Owner?.RefreshVisual(); }
    public void OnPointerUp(PointerEventData eventData) { Pressed = false; Owner?.RefreshVisual(); }
    internal void Clear() => Hovered = Selected = Pressed = false;
    /// <summary>
    /// LateUpdate drives the per-frame animation and OnDisable suspends it, and both do nothing
    /// once Owner is null.
    /// </summary>
    private void LateUpdate() => Owner?.AdvanceFrame();
    private void OnDisable() => Owner?.Suspend();
}
