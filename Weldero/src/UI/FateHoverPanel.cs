/*
 * Shows a FateHoverModel as a panel that follows the mouse. The panel has a header (icon, title,
 * rarity, subtitle, gear score), a clipped two-column body with native equipment stats on the left
 * and perk rows on the right, and a footer of key hints. The constructor builds the whole widget
 * tree once. Show binds text and pooled perk rows, Layout measures the text to size and place
 * every rect, and Place positions the panel beside the pointer inside the parent rect. Layout
 * records the parent size it used, so Show, Place and Animate re-run it when that size changes;
 * Layout does nothing until a model is bound. A separate CompactPerkDetails panel on the same
 * parent shows perk explanations and is hidden and disposed together with this panel.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>A mouse-anchored inventory projection. Separate from Valheim's tooltip.</summary>
public sealed class FateHoverPanel : IDisposable
{
    /// <summary>
    /// Smallest gap, in parent units, that Place keeps between the panel and the parent edges; it
    /// is also passed to FitScale.
    /// </summary>
    private const float Margin = 12f;
    /// <summary>
    /// Strip at the bottom that holds the footer rule and hint text; Layout adds it to the total
    /// height.
    /// </summary>
    private const float FooterHeight = 27f;
    private static readonly Color BodyColor = new Color32(224, 214, 190, 255);
    private static readonly Color QuietColor = new Color32(179, 166, 137, 255);
    private static readonly Color HeadingColor = new Color32(230, 178, 87, 255);
    private readonly RectTransform _parent;
    private readonly RectTransform _header, _body, _viewport, _content, _columns, _nativeColumn, _perkColumn, _footerRule;
    private readonly ScrollRect _scroll; private readonly Image _border, _accent, _icon;
    private readonly TextMeshProUGUI _title, _rarity, _subtitle, _gearScore, _comparisonContext, _nativeHeading, _nativeBody, _perkHeading, _changeSummary, _empty, _footer;
    /// <summary>
    /// Pool of perk rows that grows on demand in Show and never shrinks; rows it does not need are
    /// deactivated, and Layout counts only active ones.
    /// </summary>
    private readonly List<CompactPerkRow> _cards = new();
    private readonly CompactPerkDetails _details; private FateHoverModel? _model; private float _scale = 1f;
    /// <summary>
    /// _lastParentSize is the parent size the current layout was computed for. _placed stays false
    /// until the first Place, so Show and Animate do not reposition before any pointer is known.
    /// </summary>
    private Vector2 _lastParentSize, _lastPointer; private bool _placed, _disposed;

    public FateHoverPanel(RectTransform parent)
    {
        if (!parent) throw new ArgumentNullException(nameof(parent)); _parent = parent;
        // Root is anchored and pivoted at top-left, so the anchoredPosition set in Place is an
        // offset from the parent's top-left corner.
        Root = NornWidgets.Rect("WelderoItemHover", parent); Root.gameObject.SetActive(false); Root.anchorMin = Root.anchorMax = Root.pivot = NornWidgets.TopLeft;
        _border = NornWidgets.SurfaceAt(Root, new Color32(30, 24, 17, 250));
        // Blocking raycasts makes pointer events over the panel land on it rather than on the UI
        // underneath.
        var group = Root.gameObject.AddComponent<CanvasGroup>(); group.interactable = group.blocksRaycasts = true;

        _header = NornWidgets.Rect("Header", Root); _accent = NornWidgets.SurfaceAt(NornWidgets.Rect("RarityRule", Root), HeadingColor);
        var iconBacking = NornWidgets.Rect("IconBacking", _header); NornWidgets.At(iconBacking, 14, 13, 44, 44); var icon = NornWidgets.Rect("ItemIcon", iconBacking);
        NornWidgets.Fill(icon); _icon = NornWidgets.SurfaceAt(icon, Color.white); _icon.preserveAspect = true;
        _title = Text(_header, "ItemTitle", 23, HeadingColor); _title.fontStyle = FontStyles.Bold; _title.enableWordWrapping = false; _title.overflowMode = TextOverflowModes.Ellipsis;
        _rarity = Text(_header, "Rarity", 15, HeadingColor);
        _subtitle = Text(_header, "ItemSubtitle", 12, QuietColor);
        _gearScore = Text(_header, "GearScore", 24, HeadingColor); _gearScore.alignment = TextAlignmentOptions.TopRight;
        _gearScore.enableAutoSizing = true; _gearScore.fontSizeMin = 18; _gearScore.fontSizeMax = 24;
        _comparisonContext = Text(_header, "ComparisonContext", 13, HeadingColor);
        // Drag scrolling is turned off on both axes; the body moves only through ScrollBy, which
        // shifts _content directly.
        _body = NornWidgets.Rect("Scroll", Root); _scroll = _body.gameObject.AddComponent<ScrollRect>(); _scroll.horizontal = _scroll.vertical = false; _scroll.inertia = false;
        // The white Image serves only as the Mask stencil (showMaskGraphic is false), so the
        // columns are clipped at the body edges.
        _viewport = NornWidgets.Rect("Viewport", _body); NornWidgets.Fill(_viewport); NornWidgets.SurfaceAt(_viewport, Color.white).gameObject.AddComponent<Mask>().showMaskGraphic = false;
        _content = NornWidgets.Rect("Content", _viewport); NornWidgets.Fill(_content); _columns = NornWidgets.Rect("Columns", _content); NornWidgets.Fill(_columns);
        _nativeColumn = NornWidgets.Rect("Equipment", _columns); _nativeHeading = Text(_nativeColumn, "Heading", 13, HeadingColor);
        _nativeBody = Text(_nativeColumn, "NativeStats", 15, BodyColor);
        _nativeBody.overflowMode = TextOverflowModes.Overflow;
        _perkColumn = NornWidgets.Rect("Fateprint", _columns); _perkHeading = Text(_perkColumn, "Heading", 13, HeadingColor);
        _changeSummary = Text(_perkColumn, "ChangeSummary", 12, QuietColor);
        _empty = Text(_perkColumn, "NoPerks", 15, QuietColor);
        _scroll.viewport = _viewport; _scroll.content = _content;
        _footerRule = NornWidgets.Rect("FooterRule", Root); NornWidgets.SurfaceAt(_footerRule, new Color32(142, 113, 63, 100));
        _footer = Text(Root, "Footer", 12, QuietColor);
        CompactPerkDetails.ApplyNativeStyle(_border, _title, _rarity, _subtitle, _gearScore, _comparisonContext, _nativeBody, _nativeHeading, _perkHeading, _changeSummary, _empty, _footer);
        // The details panel is parented to the same parent as Root, not under Root, so it can
        // extend past the panel; Show brings it back above Root.
        _details = new CompactPerkDetails(parent);
    }

    public bool IsVisible => !_disposed && Root && Root.gameObject.activeInHierarchy;
    public RectTransform Root { get; }
    public CompactPerkDetails Details => _details;
    /// <summary>
    /// A point over the details panel also counts as inside, so moving from a perk row onto its
    /// explanation keeps the hover alive.
    /// </summary>
    public bool ContainsScreenPoint(Vector2 point) => IsVisible && (CompactPerkDetails.Contains(Root, point) || _details.ContainsScreenPoint(point));

    public void Show(FateHoverModel model) => Show(model, false);

    public void Show(FateHoverModel model, bool preserveScroll)
    {
        if (_disposed || !Root) return; if (model is null) throw new ArgumentNullException(nameof(model));
        // Passing the same model instance only reactivates the panel and re-lays it out if the
        // parent resized. Text and rows are not rebound, and the scroll offset is kept because
        // Layout is skipped.
        if (ReferenceEquals(_model, model)) { Root.gameObject.SetActive(true); if (_lastParentSize != _parent.rect.size) Layout(); return; }
        _model = model; _title.text = model.Title ?? "";
        _rarity.text = model.RarityLabel ?? ""; _rarity.color = model.RarityColor;
        // Strips the permanent-Fateprint suffix from the subtitle in both its English and German
        // forms.
        _subtitle.text = (model.Subtitle ?? "").Replace(" · permanent Fateprint", "").Replace(" · dauerhafter Fateprint", "");
        _nativeHeading.text = EquipmentComparisonController.German ? "Ausrüstung" : "Equipment";
        // CRLF and lone CR become LF before trimming, so the measured height follows the real line
        // count. The details binding below still receives the raw NativeBody.
        _nativeBody.text = (model.NativeBody ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        _details.Bind(_nativeColumn, new CompactPerkData { Name = _nativeHeading.text, Details = model.NativeBody ?? "", Color = HeadingColor });
        // Context and change summary appear only in comparison mode. An empty string deactivates
        // the object, and Layout checks activeSelf to decide whether to reserve height for it.
        _comparisonContext.text = model.ComparisonActive ? model.ComparisonContext ?? "" : "";
        _comparisonContext.gameObject.SetActive(_comparisonContext.text.Length > 0);
        _changeSummary.text = model.ComparisonActive ? model.ChangeSummary ?? "" : ""; _changeSummary.gameObject.SetActive(_changeSummary.text.Length > 0);
        // Two lines: a small label, then bold digits with an optional difference. An empty
        // GearScore hides the block, and Layout then gives it zero width.
        _gearScore.text = model.GearScore.Length == 0 ? "" :
            $"<size=12>GEAR SCORE</size>\n<b>{FateUi.GearScoreDigits(model.GearScore)}</b>{(model.GearScoreDifference.Length == 0 ? "" : $" <size=14>{model.GearScoreDifference}</size>")}";
        _gearScore.gameObject.SetActive(_gearScore.text.Length > 0);
        // The accent rule takes the rarity color at 35% alpha. The icon Image is disabled when the
        // model has no sprite.
        _accent.color = new Color(model.RarityColor.r, model.RarityColor.g, model.RarityColor.b, .35f); _icon.sprite = model.Icon; _icon.enabled = model.Icon;
        var rows = model.Perks.Select(p => p.Compact()).ToList();
        // Only in comparison mode are removed perks appended after the current ones, and the
        // string-based LostPerks are converted only when RemovedPerks is empty. Example: 3 perks
        // and 2 removed give 5 rows.
        if (model.ComparisonActive) { rows.AddRange(model.RemovedPerks.Select(p => p.Compact())); if (model.RemovedPerks.Count == 0) rows.AddRange(model.LostPerks.Select(LegacyRemoved)); }
        _perkHeading.text = rows.Count == 0 ? "Fateprint" : "Perks"; _empty.text = rows.Count == 0 ? (EquipmentComparisonController.German ? "Keine Perks auf diesem Item." : "No perks on this item.") : ""; _empty.gameObject.SetActive(rows.Count == 0);
        // Rows are reused by index. Example: with 5 pooled rows and 3 needed, rows 0–2 are rebound
        // and the next loop hides rows 3–4.
        for (var i = 0; i < rows.Count; i++) { if (_cards.Count <= i) _cards.Add(CompactPerkRow.Create(_perkColumn, "Perk_" + i, rows[i], _details, 24f)); _cards[i].Root.gameObject.SetActive(true); _cards[i].Set(rows[i]); }
        for (var i = rows.Count; i < _cards.Count; i++) _cards[i].Root.gameObject.SetActive(false);
        // Moving Root to the last sibling draws it over its siblings. After Layout changes the
        // size, the last pointer is re-applied so the panel stays inside the parent.
        Root.gameObject.SetActive(true); Root.SetAsLastSibling(); Layout();
        if (_placed) Place(_lastPointer);
        // Root was just moved to last sibling, so a visible details panel is raised again to stay
        // on top.
        if (_details.IsVisible) _details.Root.SetAsLastSibling();
    }

    public void Hide()
    {
        if (_disposed || !Root) return;
        // StopMovement clears any leftover ScrollRect velocity before the panel is shown again.
        _details.Hide(); Root.gameObject.SetActive(false); _scroll.StopMovement();
    }

    /// <summary>
    /// Example at scale 1 in a parent spanning x −960..960, pointer x 700, width 880: 718+880
    /// exceeds 948, so x flips to 700−880−18 = −198. That lies within the clamp range −948..68 and
    /// is kept.
    /// </summary>
    public void Place(Vector2 pointerInParent)
    {
        if (_disposed || !Root || !_parent) return; _lastPointer = pointerInParent; _placed = true;
        if (_lastParentSize != _parent.rect.size && _model is not null) Layout();
        var r = _parent.rect; var width = Root.sizeDelta.x*_scale; var height = Root.sizeDelta.y*_scale;
        var x = pointerInParent.x + 18f*_scale;
        if (x + width > r.xMax - Margin) x = pointerInParent.x - width - 18f*_scale;
        // The Max keeps the upper bound at or above the lower one, so a panel wider than the space
        // sticks to the left margin.
        x = Mathf.Clamp(x, r.xMin + Margin, Mathf.Max(r.xMin + Margin, r.xMax - Margin - width));
        // y grows upward, so this is the top edge 38 units above the pointer, clamped so the
        // bottom stays above yMin+Margin and the top below yMax−Margin.
        var y = Mathf.Clamp(pointerInParent.y + 38f*_scale, r.yMin + Margin + height, r.yMax - Margin);
        Root.anchoredPosition = new Vector2(x - r.xMin, y - r.yMax);
    }

    /// <summary>Intentionally static: no looping animation.</summary>
    public void Animate(float unscaledTime, bool reducedMotion)
    {
        if (!IsVisible) return;
        // A resize invalidates both size and position: the layout is rebuilt, the details panel is
        // hidden because its placement is stale, and the panel is re-placed.
        if (_lastParentSize != _parent.rect.size) { Layout(); _details.Hide(); if (_placed) Place(_lastPointer); }
    }

    public void ScrollBy(float delta)
    {
        if (!IsVisible) return;
        // A positive wheel delta moves towards the top, as in NornScrollRect; the offset stays
        // within how far the taller column overflows the viewport.
        var overflow = Mathf.Max(0f, Mathf.Max(_nativeColumn.rect.height, _perkColumn.rect.height) - _viewport.rect.height);
        // Example: a 300-high viewport and a 420-high taller column give an overflow of 120, so
        // the offset stays between 0 and 120.
        _content.anchoredPosition = new Vector2(0f, Mathf.Clamp(_content.anchoredPosition.y - NornUiMetrics.ScrollUnits(delta, _viewport.rect.height), 0f, overflow));
    }

    /// <summary>
    /// Safe to call twice. The row objects live under Root and are destroyed with it, so clearing
    /// the list only drops the references.
    /// </summary>
    public void Dispose()
    { if (_disposed) return; _disposed=true; _model=null; _details.Dispose(); if (Root) { Root.gameObject.SetActive(false); UnityEngine.Object.Destroy(Root.gameObject); } _cards.Clear(); }

    private void Layout()
    {
        // _scale starts from the parent size here and may be reduced further by FitScale once the
        // panel size is known.
        if (_model is null || !_parent) return; _lastParentSize = _parent.rect.size; _scale = NornUiMetrics.Scale(_lastParentSize);
        _nativeBody.fontSize = 15f;
        // Huge bounds measure the text without wrapping, at the fixed size of 15 set just above.
        var idealNative = _nativeBody.GetPreferredValues(_nativeBody.text, 32767f, 32767f).x;
        // The native column follows its unwrapped text width held to 245–290; the perk column adds
        // an 18 gap and a fixed 570. Example: native 260 gives bodyWidth 848 and width 880 after 16
        // padding each side.
        float native = Mathf.Clamp(idealNative, 245f, 290f), bodyWidth = native + 18f + 570f, width = bodyWidth + 32f;
        var activeRows = _cards.Count(c => c.Root.gameObject.activeSelf);
        var subtitleH = PreferredHeight(_subtitle, width - 32f);
        var comparisonH = _comparisonContext.gameObject.activeSelf ? PreferredHeight(_comparisonContext, width - 32f) + 3f : 0f;
        // Example: a subtitle measuring 16 with the comparison context hidden gives a header
        // height of 69+16 = 85.
        var headerH = 69f + subtitleH + comparisonH;
        var changeSummaryH = _changeSummary.gameObject.activeSelf ? PreferredHeight(_changeSummary, 570f) + 3f : 0f;
        // Past 12 rows each row shrinks to 21. Example: 14 rows take 294 instead of 336.
        var rowH = activeRows > 12 ? 21f : 24f;
        // 24 covers the heading; with no rows, 42 is reserved for the empty-perks message.
        var perkColumnH = 24f + changeSummaryH + (activeRows == 0 ? 42f : activeRows * rowH);
        var nativeH = PreferredHeight(_nativeBody, native) + 24f;
        _nativeHeading.text = EquipmentComparisonController.German ? "Ausrüstung" : "Equipment";
        var bodyH = Mathf.Max(nativeH, perkColumnH);
        // Size is set unscaled and scaled through localScale. Example: header 85 and body 300 give
        // 85+27+7+300 = 419, above the 190 floor.
        var height = Mathf.Max(190f, headerH + FooterHeight + 7f + bodyH); _scale = NornUiMetrics.FitScale(_lastParentSize, new Vector2(width, height), _scale, Margin); Root.localScale = Vector3.one*_scale; Root.sizeDelta = new Vector2(width, height);
        NornWidgets.At(_header, 0, 0, width, headerH); NornWidgets.At(_accent.rectTransform, 16, headerH - 1, width - 32, 1);
        _gearScore.fontSize = 24f;
        var titleX = _model.Icon ? 68f : 16f;
        // The gear block is at least 155 wide and at most 40% of the panel (352 at width 880),
        // with 4 units of slack over the measured width.
        var gearWidth = _gearScore.gameObject.activeSelf ? Mathf.Clamp(Mathf.Ceil(_gearScore.GetPreferredValues(_gearScore.text, 32767f, 32767f).x) + 4f, 155f, width*.4f) : 0f;
        _icon.transform.parent.gameObject.SetActive(_model.Icon); NornWidgets.At(_title.rectTransform, titleX, 10, width - titleX - 16 - gearWidth, 29); NornWidgets.At(_rarity.rectTransform, titleX, 39, width - titleX - 16 - gearWidth, 22);
        // Hidden elements still get at least 1 unit of width or height so no rect collapses to
        // zero.
        NornWidgets.At(_gearScore.rectTransform, width - gearWidth - 16, 10, Mathf.Max(1f, gearWidth), 51);
        NornWidgets.At(_subtitle.rectTransform, 16, 64, width - 32, subtitleH);
        NornWidgets.At(_comparisonContext.rectTransform, 16, 67 + subtitleH, width - 32, Mathf.Max(1f, comparisonH - 3));
        NornWidgets.At(_body, 16, headerH + 4, bodyWidth, bodyH);
        NornWidgets.At(_nativeColumn, 0, 0, native, nativeH); NornWidgets.At(_nativeHeading.rectTransform, 0, 0, native, 21);
        NornWidgets.At(_nativeBody.rectTransform, 0, 24, native, Mathf.Max(1f, nativeH - 24));
        NornWidgets.At(_perkColumn, native + 18, 0, 570, perkColumnH);
        NornWidgets.At(_perkHeading.rectTransform, 0, 0, 570, 21); NornWidgets.At(_changeSummary.rectTransform, 0, 23, 570, Mathf.Max(1f, changeSummaryH-3f)); var y = 24f + changeSummaryH;
        // Column widths are measured across all visible rows together so every row aligns on the
        // same columns.
        var visibleRows = _cards.Where(c => c.Root.gameObject.activeSelf).ToList(); var columns = CompactPerkRow.MeasureColumns(visibleRows, 570, 15f);
        foreach (var row in visibleRows) { NornWidgets.At(row.Root, 0, y, 570, rowH); row.Layout(570, rowH, 15, columns); y += rowH; }
        // The empty message sits right after the rows; it is only active when there are none, and
        // then y is 24 plus the change-summary height.
        NornWidgets.At(_empty.rectTransform, 4, y, 562, 42); NornWidgets.At(_footerRule, 16, height-FooterHeight, width-32, 1); NornWidgets.At(_footer.rectTransform, 16, height-FooterHeight+5, width-32, 19);
        var german = EquipmentComparisonController.German;
        var compareText = _model.ComparisonActive ? (german ? "Shift loslassen: Item-Werte" : "Release Shift: item values") : (german ? "Shift halten: vergleichen" : "Hold Shift: compare");
        // The perk-hover hint appears only when rows exist. Resetting _content returns the body to
        // the top on every full layout.
        _footer.text = (activeRows > 0 ? (german ? "Über Perk fahren: Erklärung · " : "Hover a perk: explanation · ") : "") + compareText + (german ? " · F6: Vergleich & Details" : " · F6: comparison & details"); _content.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Converts a legacy lost-perk string: tags are stripped, the first " · " splits it into name
    /// and summary, and the prefixes and leading minus signs are removed. Example: "&lt;b&gt;Lost:
    /// Haste&lt;/b&gt; · +5% speed" gives name "Haste" and summary "+5% speed"; the original string
    /// becomes the details.
    /// </summary>
    private static CompactPerkData LegacyRemoved(string value) { var clean = Regex.Replace(value, "<[^>]+>", ""); var split = clean.IndexOf(" · ", StringComparison.Ordinal); var name = (split < 0 ? clean : clean[..split]).Replace("Lost: ", "").Replace("Entfällt: ", "").TrimStart('−', ' '); ColorUtility.TryParseHtmlString("#F09393", out var color); return new CompactPerkData { Name = FateUi.Escape(name), Summary = split < 0 ? "" : clean[(split+3)..], Details = value, ChangeLabel = "− REMOVED", Color = Color.white, ChangeColor = color }; }
    private static TextMeshProUGUI Text(RectTransform parent, string name, float size, Color color) { var t = NornWidgets.Paragraph(parent, name, "", size, color); t.lineSpacing = 0f; return t; }
    /// <summary>
    /// Measures wrapped height at the given width (at least 1), rounds up and adds 2 units of
    /// slack.
    /// </summary>
    private static float PreferredHeight(TMP_Text text, float width) => Mathf.Ceil(text.GetPreferredValues(text.text, Mathf.Max(1f, width), 32767f).y) + 2f;
}
