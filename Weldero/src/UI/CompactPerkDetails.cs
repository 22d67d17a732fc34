/*
 * Shows one floating details panel for a hovered perk element, placed beside that element inside
 * an overlay parent and scaled to fit it. CompactPerkHover and CompactPerkRow drive it through
 * Show, Release and Hide, and a lifetime component calls Tick every LateUpdate. Tick hides the
 * panel after a short grace period once neither the source nor the panel is under the pointer, and
 * lays it out again when the parent is resized. CompactPerkHighlight fades the hovered element's
 * image colour. The remaining classes hold the data of an equipment comparison: stats, perks,
 * removed items and the overall model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weldero.Core;
using Weldero.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Weldero.UI;
/// <summary>
/// One panel is reused for every source; _source records the current owner, and only that owner's
/// Release or targeted Hide affects it.
/// </summary>
public sealed class CompactPerkDetails : IDisposable
{
    private readonly RectTransform _parent;
    private readonly TextMeshProUGUI _title, _body, _quality;
    private readonly Image _rarityAccent;
    private MonoBehaviour _source;
    private RectTransform _target;
    private CompactPerkData _data;
    /// <summary>
    /// Parent size at the last layout; Tick compares against it to lay the panel out again after a
    /// resize.
    /// </summary>
    private Vector2 _lastParentSize;
    /// <summary>
    /// Unscaled time at which Tick may hide the panel; it is infinity while the source is hovered,
    /// and Release sets it a short time ahead.
    /// </summary>
    private float _releaseAt;
    public RectTransform Root { get; }
    public bool IsVisible => Root && Root.gameObject.activeInHierarchy;
    public CompactPerkDetails(RectTransform overlayParent)
    {
        _parent = overlayParent;
        // With anchors and pivot at the top-left, anchoredPosition is an offset from the parent's
        // top-left corner, which is what the placement in Show computes.
        Root = NornWidgets.Rect("CompactPerkDetails", overlayParent); Root.anchorMax=Root.pivot=Root.anchorMin=NornWidgets.TopLeft;
        Image background = NornWidgets.SurfaceAt(Root, new Color32(25, 21, 16, 252), false);
        _rarityAccent = NornWidgets.SurfaceAt(NornWidgets.Rect("PerkClassAccent", Root), Color.clear, false); _rarityAccent.raycastTarget = false;
        _title = NornWidgets.Paragraph(Root, "PerkTitle", "", 19, new Color32(230, 178, 87, 255)); _title.fontStyle = FontStyles.Bold;
        _body = NornWidgets.Paragraph(Root, "Explanation", "", 15, new Color32(224, 214, 190, 255));
        _quality = NornWidgets.Paragraph(Root, "PQSAndScore", "", 14, new Color32(230, 178, 87, 255));
        ApplyNativeStyle(background, _body,_title,_quality);
        // The panel never catches pointer events, so whether the pointer is over it is tested
        // geometrically in Tick instead.
        CanvasGroup group = Root.gameObject.AddComponent<CanvasGroup>(); group.interactable=group.blocksRaycasts=false;
        Root.gameObject.AddComponent<CompactPerkDetailsLifetime>().Owner = this; Root.gameObject.SetActive(false);
    }
    public CompactPerkHover Bind(RectTransform target, CompactPerkData data)
    {
        // An existing hover component on the target is reused, so binding again replaces its data
        // instead of stacking components.
        CompactPerkHover hover = target.GetComponent<CompactPerkHover>() ?? target.gameObject.AddComponent<CompactPerkHover>();
        hover.Configure(this,data);
        return hover;
    }
    public void Show(CompactPerkRow source) => Show(source.Root, source.Data, source);
    internal void Refresh(RectTransform target, CompactPerkData data, MonoBehaviour source)
    {
        // Only updates a panel already showing for this same source, and keeps the pending release
        // time because Show resets it to infinity.
        if (!IsVisible || _source!=source) return;
        float release=_releaseAt; Show(target,data,source); _releaseAt=release;
    }
    internal void Show(RectTransform target, CompactPerkData data, MonoBehaviour source)
    {
        if (!Root || !source || !source.gameObject.activeInHierarchy) return;
        _source = source; _releaseAt = float.PositiveInfinity; _target=target; _data=data;
        _lastParentSize = _parent.rect.size;
        _title.text = data.Name + PerkTextStyle.ClassSuffix(data.Class); PerkTextStyle.Apply(_title, data.NameStyle ?? PerkTextAppearance.Plain(data.Color), data.Name.Length);
        _rarityAccent.gameObject.SetActive(PerkTextStyle.ClassLabel(data.Class).Length>0);
        _rarityAccent.color = PerkTextStyle.ClassAccent(data.Class, Color.clear)*new Color(1,1,1,data.Class==PerkClass.Ultra?.95f:.6f);
        _body.text = (string.IsNullOrEmpty(data.ChangeLabel)?"":$"<color=#{ColorUtility.ToHtmlStringRGB(data.ChangeColor)}>{data.ChangeLabel}</color>\n\n")+data.Details;
        // Empty quality and score lines are skipped; if both are empty the text is empty and
        // Height returns zero for it.
        _quality.text = string.Join("\n",new[] {data.Quality,data.Score}.Where(s=>!string.IsNullOrEmpty(s)));
        // Layout is computed in unscaled units, so parent dimensions are divided by the scale
        // below.
        float scale = NornUiMetrics.Scale(_parent.rect.size); Root.localScale=Vector3.one*scale;
        const float widthLimit = 420f;
        // Example: parent 800x600 at scale 1.25 gives width min(420, 780/1.25 = 624) = 420 and
        // maximum height 580/1.25 = 464.
        float width = Mathf.Min(widthLimit,(_parent.rect.width-20f)/scale), maximumHeight=(_parent.rect.height-20f)/scale;
        // 28 is 14 px of padding on each side; 46 is the vertical padding: 12 above the title, 6
        // before the body, 16 before the quality block and 12 below it.
        float contentWidth = Mathf.Max(1f,width-28f), titleHeight=Height(_title,contentWidth);
        _body.fontSize=15; float bodyHeight=Height(_body,contentWidth);
        float qualityHeight=Height(_quality,contentWidth);
        // First fallback when the content is too tall: shrink the body font by one point.
        if (bodyHeight+titleHeight+qualityHeight+46f>maximumHeight) { _body.fontSize=14; bodyHeight=Height(_body,contentWidth); }
        // If it still does not fit, a localized hint line is appended; the body is then clipped
        // with an ellipsis to the space left.
        if (bodyHeight+titleHeight+qualityHeight+46f>maximumHeight) { _quality.text += (_quality.text.Length>0?"\n":"") + (EquipmentComparisonController.German ? "F6 → Perks erklärt: vollständige Erklärung" : "F6 → Perks explained: complete explanation"); qualityHeight=Height(_quality,contentWidth); }
        float height = Mathf.Min(maximumHeight,titleHeight+bodyHeight+qualityHeight+46f); Root.sizeDelta = new Vector2(width,height);
        // A thin accent strip sits 2 px in from the left edge and spans the height minus 8 px at
        // each end, 3 px wide for Ultra and 2 px otherwise.
        NornWidgets.At(_rarityAccent.rectTransform,2,8,data.Class==PerkClass.Ultra?3:2,Mathf.Max(1f,height-16f));
        NornWidgets.At(_title.rectTransform, 14, 12, contentWidth, titleHeight);
        NornWidgets.At(_body.rectTransform, 14, 18 + titleHeight, contentWidth, Mathf.Max(1, height - titleHeight - qualityHeight - 46));
        _body.overflowMode=TextOverflowModes.Ellipsis;
        NornWidgets.At(_quality.rectTransform, 14, height - qualityHeight - 12, contentWidth, qualityHeight);
        // World corners come in the order bottom-left, top-left, top-right, bottom-right, so index
        // 1 is top-left and index 2 is top-right, both converted into parent space.
        Vector3[] corners = new Vector3[4]; target.GetWorldCorners(corners);
        Vector3 topRight=_parent.InverseTransformPoint(corners[2]), topLeft=_parent.InverseTransformPoint(corners[1]);
        Rect parentRect = _parent.rect; float x=topRight.x+10f;
        // The panel goes 10 px to the right of the target, but flips to its left side if it would
        // cross the parent's right margin.
        if (x+width*scale>parentRect.xMax-10f) x=topLeft.x-width*scale-10f;
        // The Max keeps the clamp range valid when the panel is wider than the parent; the panel
        // then sticks to the left margin.
        x=Mathf.Clamp(x,parentRect.xMin+10f,Mathf.Max(parentRect.xMin+10f,parentRect.xMax-width*scale-10f));
        // y is the panel's top edge, kept 10 px below the parent's top and high enough that its
        // scaled bottom stays 10 px above the parent's bottom.
        float y=Mathf.Clamp(topRight.y+10f,parentRect.yMin+height*scale+10f,parentRect.yMax-10f);
        Root.anchoredPosition=new Vector2(x-parentRect.xMin,y-parentRect.yMax);
        // Moving the panel to the last sibling draws it above the other overlay children.
        Root.gameObject.SetActive(true); Root.SetAsLastSibling();
    }
    public bool ContainsScreenPoint(Vector2 point) => IsVisible && Contains(Root,point);
    /// <summary>
    /// The 0.18 s grace period lets the pointer travel from the source onto the panel without the
    /// panel closing.
    /// </summary>
    public void Release(MonoBehaviour source) { if (_source==source) _releaseAt=Time.unscaledTime+.18f; }
    /// <summary>
    /// A call with a source other than the owner is ignored; a call with null hides
    /// unconditionally.
    /// </summary>
    public void Hide(MonoBehaviour source=null) { if (source!=null && _source!=source) return; _source=null;_target=null;_data=null; if (Root) Root.gameObject.SetActive(false); }
    internal void Tick()
    {
        // This also runs while the panel is hidden; with no source, Hide only keeps it inactive.
        if (!_source || !_source.isActiveAndEnabled) { Hide(); return; }
        // Relays out with the stored target and data after a parent resize, keeping any pending
        // release time.
        if (_parent.rect.size != _lastParentSize && _target && _data!=null)
        {
            float release=_releaseAt; Show(_target,_data,_source); _releaseAt=release;
        }
        // The panel stays while its source is hovered or the pointer is over it; otherwise it
        // closes once the release time has passed.
        if (_source is CompactPerkRow row && row.IsHovered) return;
        if (_source is CompactPerkHover hover && hover.IsHovered) return;
        if (ContainsScreenPoint(ZInput.pointerPosition)) return;
        if (Time.unscaledTime>=_releaseAt) Hide();
    }
    public void Dispose() { Hide(); if(Root) UnityEngine.Object.Destroy(Root.gameObject); }
    public static bool Contains(RectTransform rect, Vector2 point)
    {
        // Screen-space-overlay canvases need a null camera for the hit test, and other render
        // modes use the canvas's world camera.
        Canvas canvas=rect.GetComponentInParent<Canvas>();
        return RectTransformUtility.RectangleContainsScreenPoint(rect,point,canvas && canvas.renderMode!=RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null);
    }
    internal static void ApplyNativeStyle(Image background, params TMP_Text[] labels)
    {
        UITooltip source = FateHoverController.Source;
        GameObject prefab = source ? source.m_tooltipPrefab : null;
        // If no current tooltip source is found, all loaded UITooltip objects are searched,
        // including inactive ones, for a tooltip prefab.
        if (!prefab) prefab = Resources.FindObjectsOfTypeAll<UITooltip>().Where(t=>t && t.m_tooltipPrefab).Select(t=>t.m_tooltipPrefab).FirstOrDefault();
        if (!prefab) return;
        // The largest image with a sprite in the prefab is taken as its frame, and its look is
        // copied onto the background.
        Image frame = prefab.GetComponentsInChildren<Image>(true).Where(i=>i.sprite).OrderByDescending(i=>Mathf.Abs(i.rectTransform.rect.width*i.rectTransform.rect.height)).FirstOrDefault();
        if (frame)
        {
            background.sprite=frame.sprite; background.type=frame.type; background.material=frame.material; background.color=frame.color;
            background.pixelsPerUnitMultiplier=frame.pixelsPerUnitMultiplier;
        }
        // Fonts come from a child text named "Text"; if none exists, the labels keep their own
        // fonts.
        TMP_Text source_text = prefab.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.name=="Text" && t.font);
        if (source_text) foreach (TMP_Text label in labels) { label.font=source_text.font; label.fontSharedMaterial=source_text.fontSharedMaterial; }
        background.raycastTarget=false;
    }
    private static float Height(TMP_Text text,float width)
        => string.IsNullOrEmpty(text.text) ? 0 : Mathf.Ceil(text.GetPreferredValues(text.text,width,32767).y)+2;
}
public sealed class CompactPerkDetailsLifetime : MonoBehaviour { internal CompactPerkDetails Owner; private void LateUpdate() => Owner?.Tick(); }
public sealed class CompactPerkHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private CompactPerkDetails _details;
    /// <summary>
    /// Starts with empty data so a pointer enter before Configure still passes non-null data.
    /// </summary>
    private CompactPerkData _data = new CompactPerkData();
    private Image _image;
    private CompactPerkHighlight _highlight;
    private Color _rest;
    public bool IsHovered { get; private set; }
    internal void Configure(CompactPerkDetails details, CompactPerkData data)
    {
        _details=details; _data=data;
        if (!_image)
        {
            // Without an Image the element cannot receive pointer raycasts, so a transparent one
            // is added.
            _image = GetComponent<Image>() ?? NornWidgets.SurfaceAt((RectTransform)transform, Color.clear, false);
            // The resting colour is captured only on the first Configure, before any highlight
            // changes the image.
            _rest = _image.color; _image.raycastTarget=true; _highlight=CompactPerkHighlight.For(_image);
        }
        // A hovered element shows its new data at once; otherwise Refresh updates the panel only
        // if this element already owns it.
        if (IsHovered) details.Show(transform as RectTransform,_data,this);
        else details.Refresh(transform as RectTransform,_data,this);
    }
    /// <summary>
    /// A transparent resting colour highlights to 30% black; any other colour moves 25% toward
    /// black at the same alpha, for example (1,1,1,0.5) becomes (0.75,0.75,0.75,0.5).
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) { IsHovered=true; _highlight?.To(_rest.a==0 ? new Color(0,0,0,.3f) : Color.Lerp(_rest,new Color(0,0,0,_rest.a),.25f),.11f); _details?.Show(transform as RectTransform,_data,this); }
    /// <summary>
    /// Release starts the grace period instead of hiding immediately.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) { IsHovered=false; _highlight?.To(_rest,.14f); _details?.Release(this); }
    /// <summary>
    /// Disabling the element drops the highlight at once and hides the panel only if this element
    /// owns it.
    /// </summary>
    private void OnDisable() { IsHovered=false; _highlight?.Snap(_rest); _details?.Hide(this); }
}
public sealed class CompactPerkHighlight : MonoBehaviour
{
    private Image _image;
    private Color _from, _target;
    private float _started, _duration;
    internal static CompactPerkHighlight For(Image image)
    {
        // The component starts disabled so Update does nothing until To starts a fade.
        CompactPerkHighlight highlight=image.GetComponent<CompactPerkHighlight>() ?? image.gameObject.AddComponent<CompactPerkHighlight>();
        highlight._image=image; highlight.enabled=false; return highlight;
    }
    internal void To(Color target,float duration)
    {
        if (!_image) return;
        // Jumps straight to the colour when the object is inactive, motion is reduced, or the
        // duration is not positive.
        if (!gameObject.activeInHierarchy || FateIcon.ReducedMotion || FateVisuals.Reduced || duration<=0) { Snap(target); return; }
        // Enabling the component starts Update; it stays disabled when there is nothing to fade.
        _from=_image.color; _target=target; _started=Time.unscaledTime; _duration=duration; enabled=_from!=_target;
    }
    internal void Snap(Color color) { if (_image) _image.color=color; _target=color; enabled=false; }
    public void Advance(float unscaledTime)
    {
        if (!_image || !enabled) return;
        // Example: a 0.11 s fade that is 0.055 s along gives normalized 0.5, and SmoothStep keeps
        // it at 0.5, halfway between the colours.
        float normalized=FateIcon.ReducedMotion || FateVisuals.Reduced ? 1 : Mathf.Clamp01((unscaledTime-_started)/_duration);
        _image.color=Color.Lerp(_from,_target,Mathf.SmoothStep(0,1,normalized));
        if (normalized>=1) enabled=false;
    }
    private void Update()=>Advance(Time.unscaledTime);
}
public sealed class ComparisonStat
{
    public string Id { get; internal set; } = "";
    public string Label { get; internal set; } = "";
    public string Unit { get; internal set; } = "";
    public string Note { get; internal set; } = "";
    public double? Before { get; internal set; }
    public double After { get; internal set; }
    /// <summary>
    /// Delta is null when there is no before value, for example when the slot was empty.
    /// </summary>
    public double? Delta => Before is { } b ? After - b : null;
    public bool HigherIsBetter { get; internal set; }
    /// <summary>
    /// Gives +1 for a better value, -1 for a worse one and 0 within 0.0005; for example, before 10,
    /// after 8 with lower values better gives delta -2 and direction +1.
    /// </summary>
    public int Direction => Delta is { } d && Math.Abs(d)>=.0005 ? Math.Sign(d)*(HigherIsBetter?1:-1) : 0;
}
/// <summary>
/// One perk's rolled state before and after the swap, whether it is active on each side, and its
/// classified change.
/// </summary>
public sealed class ComparisonPerk
{
    public string Id { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public int DefinitionVersion { get; internal set; }
    public RolledPerk Before { get; internal set; }
    public RolledPerk After { get; internal set; }
    public bool BeforeActive { get; internal set; }
    public bool AfterActive { get; internal set; }
    public PerkChange Change { get; internal set; }
}
public sealed class RemovedComparisonItem
{
    public ItemDrop.ItemData Item { get; internal set; }
    public Fateprint Fate { get; internal set; }
    public Weldero.Items.FateDiagnostic Diagnostic { get; internal set; }
    public bool IsEquipped { get; internal set; }
    public IReadOnlyList<ComparisonStat> Stats { get; internal set; } = Array.Empty<ComparisonStat>();
}
/// <summary>
/// The whole comparison between a candidate item and the baseline it would replace, with stats,
/// perks, notes and any other items the swap would remove.
/// </summary>
public sealed class EquipmentComparisonModel
{
    public ItemDrop.ItemData Candidate { get; internal set; }
    public ItemDrop.ItemData Baseline { get; internal set; }
    public ComparisonStatus Status { get; internal set; }
    public string SlotLabel { get; internal set; } = "";
    public string Summary { get; internal set; } = "";
    public string BaselineLabel { get; internal set; } = "";
    public Fateprint CandidateFate { get; internal set; }
    public Fateprint BaselineFate { get; internal set; }
    public Weldero.Items.FateDiagnostic CandidateDiagnostic { get; internal set; }
    public Weldero.Items.FateDiagnostic BaselineDiagnostic { get; internal set; }
    public IReadOnlyList<ComparisonStat> Stats { get; internal set; } = Array.Empty<ComparisonStat>();
    public string CandidateNativeInfo { get; internal set; } = "";
    public string BaselineNativeInfo { get; internal set; } = "";
    public IReadOnlyList<ComparisonStat> NativeStats { get; internal set; } = Array.Empty<ComparisonStat>();
    public IReadOnlyList<ComparisonPerk> Perks { get; internal set; } = Array.Empty<ComparisonPerk>();
    public IReadOnlyList<string> Notes { get; internal set; } = Array.Empty<string>();
    public bool IsAutomatic { get; internal set; }
    public bool AutomaticSwapResolved { get; internal set; }
    public bool BaselineSheathed { get; internal set; }
    public IReadOnlyList<RemovedComparisonItem> AdditionalRemovedItems { get; internal set; } = Array.Empty<RemovedComparisonItem>();
}
