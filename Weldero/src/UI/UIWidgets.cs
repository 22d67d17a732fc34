/*
 * Colors perk names by element and quality, draws a faint animated mist behind high-quality names,
 * and lets windows be dragged inside their parent. PerkTextStyle builds a PerkTextAppearance, and
 * Apply attaches a PerkTextName to the label. PerkTextName creates a sibling PerkTextMist and
 * refreshes it every 0.05 s or after the text re-renders, waiting out canvas rebuilds.
 * PerkTextMist copies the label's rect, boxes the chosen visible glyphs and fills that box with
 * six soft clouds. WindowDragHandle keeps a dragged window clamped by converting its position to
 * 0..1 fractions of the parent's free space and back.
 */
using System;
using System.Linq;
using Jotunn.Utils;
using Weldero.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Glow above zero turns the mist on and sets its strength; Seed offsets its animation phase.
/// </summary>
[Serializable]
public struct PerkTextAppearance
{
    public Color NameColor; public Color ElementColor; public float Glow; public int Seed;
    public static PerkTextAppearance Plain(Color color) => new() { NameColor = color, ElementColor = color };
}
public sealed class PerkTextName : MonoBehaviour
{
    [SerializeField] private TMP_Text? _label;
    [SerializeField] private PerkTextMist? _mist;
    [SerializeField] private PerkTextAppearance _appearance;
    [SerializeField] private int _firstGlyph;
    [SerializeField] private int _glyphCount = int.MaxValue;
    private float _nextFrame;
    /// <summary>
    /// Set by a text re-render, or by Advance when it defers during a canvas rebuild; LateUpdate
    /// acts on it next.
    /// </summary>
    private bool _refreshPending;
    public PerkTextMist? Mist => _mist;
    internal void Set(TMP_Text label, PerkTextAppearance appearance, int firstGlyph, int glyphCount)
    {
        _label = label; _appearance = appearance; _firstGlyph = firstGlyph; _glyphCount = glyphCount;
        // Zero Glow disables the component, which stops LateUpdate and, through OnDisable, hides a
        // mist bound to this label.
        _label.color = appearance.NameColor; enabled = appearance.Glow > 0f;
        EnsureMist(); Advance(Time.unscaledTime);
    }
    /// <summary>
    /// Only a parented label with positive Glow and no mist already bound to it gets one. The mist
    /// is a layout-ignored sibling inserted at the label's index, so it draws behind the label.
    /// </summary>
    private void EnsureMist()
    {
        if (!_label) _label = GetComponent<TMP_Text>();
        if (!_label || !_label.transform.parent || _mist && _mist.Label == _label || _appearance.Glow <= 0f) return;
        RectTransform mist = NornWidgets.Rect("PerkNameMist", _label.transform.parent);
        mist.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        _mist = mist.gameObject.AddComponent<PerkTextMist>();
        _mist.Bind(_label);
        mist.SetSiblingIndex(_label.transform.GetSiblingIndex());
    }
    public void Advance(float unscaledTime)
    {
        // During a canvas graphic or layout rebuild nothing is touched; the flag makes LateUpdate
        // retry, so the mist is not dirtied mid-rebuild.
        if (CanvasUpdateRegistry.IsRebuildingGraphics() || CanvasUpdateRegistry.IsRebuildingLayout()) { _refreshPending = true; return; }
        _refreshPending = false;
        EnsureMist();
        if (!_mist || !_label) return;
        // Shown only with animated quality on, no reduced-motion setting, both this component and
        // the label active, and positive Glow; SetActive runs only when the state changes.
        bool active = FateHoverController.AnimatedQuality && !FateIcon.ReducedMotion && !Weldero.Visuals.FateVisuals.Reduced &&
            isActiveAndEnabled && _label.isActiveAndEnabled && _appearance.Glow > 0f;
        if (_mist.gameObject.activeSelf != active) _mist.gameObject.SetActive(active);
        if (active) _mist.UpdateShape(_appearance, _firstGlyph, _glyphCount, unscaledTime);
    }
    /// <summary>
    /// Refreshes every 0.05 s of unscaled time, about every third frame at 60 fps, or on the next
    /// frame when a refresh is pending; unscaled time keeps it moving while time scale is zero.
    /// </summary>
    private void LateUpdate() { if (_refreshPending || Time.unscaledTime >= _nextFrame) { _nextFrame = Time.unscaledTime + .05f; Advance(Time.unscaledTime); } }
    /// <summary>
    /// Text regeneration may move glyphs, so the hook only flags a refresh for LateUpdate to
    /// perform.
    /// </summary>
    private void OnEnable() { if (!_label) _label = GetComponent<TMP_Text>(); if (_label) { _label.OnPreRenderText += BeforeRender; Advance(Time.unscaledTime); } }
    private void BeforeRender(TMP_TextInfo info) => _refreshPending = true;
    private void OnDisable() { if (_label) _label.OnPreRenderText -= BeforeRender; if (_mist && _mist.Label == _label) _mist.gameObject.SetActive(false); }
    /// <summary>
    /// The mist sits under the label's parent, not under this object, so it must be destroyed here
    /// or it would outlive the label.
    /// </summary>
    private void OnDestroy() { if (_mist && _mist.Label == _label) { _mist.gameObject.SetActive(false); UnityEngine.Object.Destroy(_mist.gameObject); } }
}
/// <summary>
/// Bind and OnEnable turn off raycast targeting so clicks reach the label; it stays maskable so
/// parent masks clip it.
/// </summary>
public sealed class PerkTextMist : MaskableGraphic
{
    [SerializeField] private TMP_Text? _label;
    [SerializeField] private Color _tint;
    [SerializeField] private float _strength;
    [SerializeField] private float _phase;
    [SerializeField] private Rect _nameBounds;
    public const int WispCount = 6;
    public const int MaximumVertices = WispCount * (1 + 3 * 16);
    public TMP_Text? Label => _label;
    public Rect NameBounds => _nameBounds;
    public float Strength => _strength;
    internal void Bind(TMP_Text label) { _label = label; raycastTarget = false; maskable = true; }
    /// <summary>
    /// Glyph corners in textInfo are in the label's local space, so the mist mirrors the label's
    /// rect transform to use them directly, writing only the properties that differ.
    /// </summary>
    internal void UpdateShape(PerkTextAppearance appearance, int firstGlyph, int glyphCount, float time)
    {
        if (!_label) return;
        RectTransform labelRect = _label.rectTransform;
        if (rectTransform.anchorMin != labelRect.anchorMin) rectTransform.anchorMin = labelRect.anchorMin;
        if (rectTransform.anchorMax != labelRect.anchorMax) rectTransform.anchorMax = labelRect.anchorMax;
        if (rectTransform.pivot != labelRect.pivot) rectTransform.pivot = labelRect.pivot;
        if (rectTransform.sizeDelta != labelRect.sizeDelta) rectTransform.sizeDelta = labelRect.sizeDelta;
        if (rectTransform.anchoredPosition != labelRect.anchoredPosition) rectTransform.anchoredPosition = labelRect.anchoredPosition;
        if (rectTransform.localScale != labelRect.localScale) rectTransform.localScale = labelRect.localScale;
        if (rectTransform.localRotation != labelRect.localRotation) rectTransform.localRotation = labelRect.localRotation;
        // The phase advances 0.34 radians per second. Seed (0..1023) adds up to about 13.3
        // radians, so perks on the same screen pulse apart.
        _tint = appearance.ElementColor; _strength = Mathf.Clamp01(appearance.Glow); _phase = time * .34f + appearance.Seed * .013f;
        TMP_TextInfo info = _label.textInfo;
        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        // The first test avoids overflow in firstGlyph + glyphCount and makes the default count
        // mean the rest of the text. For example, first glyph 3 and count 5 over 20 characters
        // gives end 8.
        int end = glyphCount >= int.MaxValue - firstGlyph ? info.characterCount : Mathf.Min(info.characterCount, firstGlyph + glyphCount);
        for (int i = Mathf.Max(0, firstGlyph); i < end; i++)
        {
            TMP_CharacterInfo c = info.characterInfo[i];
            if (!c.isVisible) continue;
            left = Mathf.Min(left, c.bottomLeft.x); bottom = Mathf.Min(bottom, c.bottomLeft.y);
            right = Mathf.Max(right, c.topRight.x); top = Mathf.Max(top, c.topRight.y);
        }
        Rect labelArea = labelRect.rect;
        // No visible glyph gives an empty rect, so nothing is drawn. Otherwise the box is padded 2
        // units sideways and 3 vertically, then cut to the label area: glyphs at y -8..8 in a
        // label spanning -10..10 give -10..10.
        _nameBounds = left == float.MaxValue ? new Rect() :
            Rect.MinMaxRect(Mathf.Max(labelArea.xMin, left - 2f), Mathf.Max(labelArea.yMin, bottom - 3f),
                Mathf.Min(labelArea.xMax, right + 2f), Mathf.Min(labelArea.yMax, top + 3f));
        SetVerticesDirty();
    }
    protected override void OnEnable() { base.OnEnable(); raycastTarget = false; }
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (_strength <= 0f || _nameBounds.width <= 0f || _nameBounds.height <= 0f) return;
        for (int wisp = 0; wisp < WispCount; wisp++)
        {
            float phase = _phase + wisp * 2.399963f;
            // Centers are spread evenly, wisp 0 at 1/12 and wisp 5 at 11/12 of the width. Each
            // sways by up to 0.028 of the width and 13% of the height.
            float centerT = (wisp + .5f) / WispCount + Mathf.Sin(phase) * .028f;
            Vector2 center = new(Mathf.Lerp(_nameBounds.xMin, _nameBounds.xMax, centerT),
                _nameBounds.center.y + Mathf.Sin(phase * .73f) * _nameBounds.height * .13f);
            Vector2 radius = new(_nameBounds.width * (.16f + .012f * Mathf.Sin(phase * .61f)), _nameBounds.height * .6f);
            // Alpha stays at or below strength × 0.09, so overlapping wisps remain faint.
            Color tint = _tint; tint.a = _strength * (.072f + .018f * Mathf.Sin(phase * .47f));
            Cloud(mesh, center, radius, tint);
        }
    }

    // A cloud is several soft elliptical layers around one shared origin: the bright core sits over
    // glyph ink while a wider transparent rim keeps borders and transparent RGB from being averaged.
    private void Cloud(VertexHelper mesh, Vector2 center, Vector2 radius, Color tint)
    {
        // Indices are offset from start because earlier clouds already fill the helper. The center
        // is start, and sample s of ring r is start + 1 + (r − 1) × 16 + s.
        int start = mesh.currentVertCount;
        mesh.AddVert(center, tint, Vector2.zero);
        for (int ring = 1; ring <= 3; ring++)
        {
            float scale = ring / 3f;
            // Ring alpha falls to 64%, then 19%, then zero of the center's, so the outer edge
            // fades out.
            Color color = tint; color.a *= ring == 1 ? .64f : ring == 2 ? .19f : 0f;
            for (int sample = 0; sample < 16; sample++)
            {
                float angle = sample * Mathf.PI * 2f / 16f;
                Vector2 point = center + new Vector2(Mathf.Cos(angle) * radius.x, Mathf.Sin(angle) * radius.y) * scale;
                // Clamping flattens a cloud against the name box rather than letting it spill past
                // the padded glyphs.
                point.x = Mathf.Clamp(point.x, _nameBounds.xMin, _nameBounds.xMax);
                point.y = Mathf.Clamp(point.y, _nameBounds.yMin, _nameBounds.yMax);
                mesh.AddVert(point, color, Vector2.zero);
            }
        }
        // Each sample adds one fan triangle from the center to ring 1, plus two triangles for each
        // of the bands 1–2 and 2–3: 80 triangles per cloud.
        for (int sample = 0; sample < 16; sample++)
        {
            int next = (sample + 1) % 16;
            mesh.AddTriangle(start, start + 1 + sample, start + 1 + next);
            for (int ring = 0; ring < 2; ring++)
            {
                int inner = start + 1 + ring * 16, outer = inner + 16;
                mesh.AddTriangle(inner + sample, outer + sample, outer + next);
                mesh.AddTriangle(inner + sample, outer + next, inner + next);
            }
        }
    }
}
/// <summary>Single semantic map for every visible perk kind. Element colors carry meaning; text only names the kind.</summary>
public static class PerkTextStyle
{
    public static readonly Color Frost = new Color32(0x84, 0xD6, 0xFF, 0xFF);
    public static readonly Color Fire = new Color32(0xFF, 0x70, 0x5B, 0xFF);
    public static readonly Color Lightning = new Color32(0xF1, 0xD3, 0x73, 0xFF);
    public static readonly Color Poison = new Color32(0xAA, 0xD3, 0x71, 0xFF);
    public static readonly Color Spirit = new Color32(0xBE, 0xD5, 0xFF, 0xFF);
    public static readonly Color Magic = new Color32(0xC0, 0xA7, 0xEC, 0xFF);
    public static readonly Color Health = new Color32(0xE8, 0x97, 0x94, 0xFF);
    public static readonly Color Vigor = new Color32(0xA4, 0xCC, 0x8B, 0xFF);
    public static readonly Color Movement = new Color32(0x9A, 0xD1, 0xC7, 0xFF);
    public static readonly Color Protection = new Color32(0xAB, 0xC1, 0xD6, 0xFF);
    public static readonly Color Craft = new Color32(0xD9, 0xB8, 0x83, 0xFF);
    public static readonly Color Combat = new Color32(0xE2, 0xBB, 0xA4, 0xFF);
    public static readonly Color Neutral = new Color32(0xD2, 0xCE, 0xC0, 0xFF);
    public static readonly Color Penalty = new Color32(0xCF, 0x90, 0x89, 0xFF);
    public static readonly Color Warning = new Color32(0xF0, 0xAA, 0x77, 0xFF);
    public static readonly Color Special = new Color32(0xC5, 0xB7, 0xF2, 0xFF);
    public static readonly Color Ultra = new Color32(0xE8, 0xCB, 0x85, 0xFF);
    public static string ClassLabel(PerkClass? kind) => kind == PerkClass.Special ? "SPECIAL" : kind == PerkClass.Ultra ? "ULTRA" : "";
    public static Color ClassAccent(PerkClass? kind, Color fallback) => kind == PerkClass.Special ? Special : kind == PerkClass.Ultra ? Ultra : fallback;
    /// <summary>
    /// Returns empty unless the kind is Special or Ultra. Otherwise it returns two spaces and the
    /// bold label in rich text, at the given size and in the class accent color.
    /// </summary>
    public static string ClassSuffix(PerkClass? kind, int size = 12)
    {
        string label = ClassLabel(kind);
        return label.Length == 0 ? "" : $"  <size={size}><color=#{ColorUtility.ToHtmlStringRGB(ClassAccent(kind, Neutral))}><b>{label}</b></color></size>";
    }
    public static PerkTextAppearance For(PerkDefinition? definition, RolledPerk rolled, bool active = true)
    {
        // An inactive perk, a missing definition, an id or version mismatch with the rolled perk,
        // or an unimplemented effect gets a plain warning color and no mist.
        if (!active || definition == null || definition.Id != rolled.Id || definition.DefinitionVersion != rolled.DefinitionVersion ||
            !Weldero.Effects.EffectRuntime.IsImplemented(rolled))
            return PerkTextAppearance.Plain(Warning);
        double? quality = FateUi.QualityPercent(rolled);
        if (!quality.HasValue) return PerkTextAppearance.Plain(Color.white);
        // Ties round away from zero, so 74.125 becomes 74.13 and the look follows the displayed
        // percentage.
        float displayed = (float)Math.Round(quality.Value, 2, MidpointRounding.AwayFromZero);
        PerkTextAppearance result = AtQuality(ElementColor(definition), displayed);
        // Deterministic per id: a hash with multiplier 31 is allowed to wrap, and only its low ten
        // bits are kept, which stay non-negative even when the hash is negative.
        int hash = 17; foreach (char c in definition.Id) hash = unchecked(hash * 31 + c);
        result.Seed = hash & 1023; return result;
    }
    public static PerkTextAppearance AtQuality(Color element, float quality)
    {
        // NaN or infinity counts as 0. Name color goes from white to the element color over 0..50,
        // and glow rises from 0 to 1 over 50..100. Quality 25 gives a half-tinted name without
        // mist; quality 75 gives a fully element-colored name at glow 0.5.
        float q = float.IsNaN(quality) || float.IsInfinity(quality) ? 0f : Mathf.Clamp(quality, 0f, 100f);
        return new PerkTextAppearance
        {
            ElementColor = element,
            NameColor = Color.Lerp(Color.white, element, q / 50f),
            Glow = Mathf.Clamp01((q - 50f) / 50f)
        };
    }
    public static Color ElementColor(PerkDefinition definition)
    {
        // A non-empty Effect id is matched instead of the perk id, and the Negative class
        // overrides every rule.
        string id = definition.Effect.Length > 0 ? definition.Effect : definition.Id;
        if (definition.Class == PerkClass.Negative) return Penalty;
        // Exact ids are matched first, then the rules below in order, with the first match
        // deciding. So an id containing both guard and heal is Protection, not Health.
        switch (id)
        {
            case "emberbound": case "ward_fire": return Fire;
            case "frostbound": case "ward_frost": case "winter_sovereign": case "shield_rebuke": return Frost;
            case "stormspark": case "thors_judgment": case "ward_lightning": return Lightning;
            case "ward_poison": return Poison;
            case "ward_spirit": return Spirit;
            case "bloodstar": case "parry_riposte": case "runic_rebound": case "guardians_wrath": case "guardbreaker": return Combat;
            case "storm_step": case "sorcerers_breath": case "shield_composure": case "anchor_stance": case "shield_breath":
            case "fates_renewal": case "martial_rhythm": case "guard_focus": case "efficient_guard": case "oathkeepers_reserve": return Vigor;
            case "firm_grip": case "undying_tenacity": return Protection;
            case "bifrost_stride": case "valkyrie_poise": case "skyward_leap": case "windstep": return Movement;
            case "slow_feast": case "rain_shedding": case "shield_mending": case "camp_memory": case "spell_repair": return Neutral;
            case "norns_respite": case "travelers_mercy": return Health;
        }
        if (id.Contains("ward") || id.Contains("guard") || id.Contains("parry") || id.Contains("shield") || id.Contains("bastion") ||
            id.Contains("shelter") || id == "fortified" || id == "ancient_resolve" || id == "steady_foothold") return Protection;
        // Count is checked because All is true for an empty list; only perks limited entirely to
        // tool categories become Craft.
        if (definition.Categories.Count > 0 && definition.Categories.All(c => c == "hammer" || c == "hoe" || c == "cultivator" || c == "fishing" || c == "pickaxe" || c == "axe")) return Craft;
        if (id.Contains("runic") || id.Contains("eitr") || id.Contains("spell") || id.Contains("cast") || id.Contains("arcane") ||
            (definition.Categories.Count > 0 && definition.Categories.All(c => c == "offensive_staff" || c == "support_staff"))) return Magic;
        if (id.Contains("health") || id.Contains("heart") || id.Contains("heal") || id.Contains("recovery") || id.Contains("mending") || id == "vitality" ||
            id == "fenrirs_hunger" || id == "einherjars_return" || id == "fates_renewal" || id == "undying_tenacity" || id == "breath_of_hearth") return Health;
        if (id.Contains("wind") || id.Contains("breath") || id.Contains("vigor") || id == "endurance" || id == "efficient_strikes" || id == "steady_aim") return Vigor;
        if (id.Contains("stride") || id.Contains("step") || id.Contains("foot") || id.Contains("feather") || id.Contains("landing") ||
            id.Contains("nimble") || id.Contains("tireless") || id.Contains("rain") || id.Contains("shadow") || id == "bifrost_stride") return Movement;
        if (id.Contains("resource") || id.Contains("bounty") || id.Contains("vein") || id.Contains("ymirs") || id.Contains("repair") || id.Contains("labor") ||
            id.Contains("hauler") || id == "reinforced" || id == "lightweight" || id == "eternal_temper") return Craft;
        if (definition.RequiredCapabilities.Contains("combat_damage") || definition.RequiredCapabilities.Contains("direct_damage") || definition.RequiredCapabilities.Contains("physical") ||
            definition.Categories.Any(c => c == "melee" || c == "bow" || c == "crossbow")) return Combat;
        return Neutral;
    }
    /// <summary>
    /// Reuses a PerkTextName already on the label or adds one. Note that glyphCount comes before
    /// firstGlyph here, unlike in Set.
    /// </summary>
    public static PerkTextName Apply(TMP_Text label, PerkTextAppearance appearance, int glyphCount = int.MaxValue, int firstGlyph = 0)
    {
        PerkTextName text = label.GetComponent<PerkTextName>() ?? label.gameObject.AddComponent<PerkTextName>();
        text.Set(label, appearance, firstGlyph, glyphCount);
        return text;
    }
}
/// <summary>
/// Moves a window with the pointer in its parent's local space and invokes the finished callback
/// once when the drag ends by release, disable or focus loss.
/// </summary>
public sealed class WindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private RectTransform? _window;
    private RectTransform? _parent;
    private System.Action? _finished;
    private Vector2 _pointer;
    private Vector2 _position;
    public bool IsDragging { get; private set; }
    public void Initialize(RectTransform window, System.Action finished) { _window = window; _parent = window.parent as RectTransform; _finished = finished; }
    public void OnBeginDrag(PointerEventData data)
    {
        // Only a left-button drag whose point maps into the parent starts. The starting pointer
        // and anchored position become the reference, and SetAsLastSibling brings the window to
        // the front.
        if (data.button != PointerEventData.InputButton.Left || !_window || !_parent ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, data.position, data.pressEventCamera, out _pointer)) return;
        _position = _window.anchoredPosition; IsDragging = true; _window.SetAsLastSibling();
    }
    public void OnDrag(PointerEventData data)
    {
        if (!IsDragging || !_window || !_parent) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, data.position, data.pressEventCamera, out Vector2 pointer)) return;
        // From (100,50), a pointer moving from (10,10) to (30,-5) gives (120,35); the Normalized
        // round trip then clamps the window inside the parent.
        _window.anchoredPosition = _position + pointer - _pointer;
        SetNormalized(_window, Normalized(_window));
    }
    public void OnEndDrag(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) Finish(); }
    private void OnDisable() => Finish();
    /// <summary>
    /// Losing focus ends the drag, so the finished callback still runs even if no end-drag event
    /// arrives.
    /// </summary>
    private void OnApplicationFocus(bool focused) { if (!focused) Finish(); }
    private void Finish()
    {
        if (!IsDragging) return;
        IsDragging = false;
        _finished?.Invoke();
    }
    private static Vector2 Size(RectTransform window) => Vector2.Scale(window.rect.size, new Vector2(window.localScale.x, window.localScale.y));
    /// <summary>
    /// The bottom-left corner is localPosition minus scaled size × pivot, expressed as a fraction
    /// of the free space. A 200-wide window with pivot 0.5 at x 100, in a parent spanning
    /// -500..500, has corner 0 and range 800, giving 0.625. No free space, or no RectTransform
    /// parent, reads 0.5.
    /// </summary>
    public static Vector2 Normalized(RectTransform window)
    {
        if (window.parent is not RectTransform parent) return new Vector2(.5f, .5f);
        Vector2 windowSize = Size(window);
        Vector2 corner = (Vector2)window.localPosition - Vector2.Scale(windowSize, window.pivot);
        Vector2 range = parent.rect.size - windowSize;
        return new Vector2(range.x > 0 ? Mathf.Clamp01((corner.x - parent.rect.xMin) / range.x) : .5f,
            range.y > 0 ? Mathf.Clamp01((corner.y - parent.rect.yMin) / range.y) : .5f);
    }
    /// <summary>
    /// Non-finite parts become 0.5 and the rest clamp to 0..1; the x of 0.625 above gives -500 +
    /// 800 × 0.625 + 100 = 100. An oversized window sits at the parent's minimum corner, and z is
    /// kept.
    /// </summary>
    public static void SetNormalized(RectTransform window, Vector2 position)
    {
        if (window.parent is not RectTransform parent) return;
        Vector2 windowSize = Size(window); Vector2 range = parent.rect.size - windowSize;
        float x = float.IsNaN(position.x) || float.IsInfinity(position.x) ? .5f : Mathf.Clamp01(position.x);
        float y = float.IsNaN(position.y) || float.IsInfinity(position.y) ? .5f : Mathf.Clamp01(position.y);
        window.localPosition = new Vector3(parent.rect.xMin + Mathf.Max(0, range.x) * x + windowSize.x * window.pivot.x,
            parent.rect.yMin + Mathf.Max(0, range.y) * y + windowSize.y * window.pivot.y, window.localPosition.z);
    }
}
