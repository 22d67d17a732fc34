/*
 * Builds and shows one row of a compact perk table. CompactPerkData.From turns a perk definition
 * and its rolled values into escaped display strings: name, value, short effect, details, drop
 * chance and score. To do this it uses CompactPerkProjection, which splits the primary parameter's
 * number out of the summary template. CompactPerkRow.Create builds the text widgets once. Set then
 * fills them and Layout positions them, and calling Set again reuses a row for new data.
 * MeasureColumns finds shared widths across many rows, so passing its result to each row's Layout
 * lines the columns up.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Weldero.Core;
using Weldero.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>Presentation data for one authoritative perk in the compact reference/archive table.</summary>
public readonly struct CompactPerkProjection
{
    public string Value { get; }
    public string Description { get; }

    private CompactPerkProjection(string value, string description)
    {
        Value = value;
        Description = description;
    }

    public static CompactPerkProjection From(PerkDefinition definition, RolledPerk rolled, bool german, string summary)
    {
        // The parameter with id "amount" becomes the shown value, and the first parameter is used
        // if there is none. If the definition has no parameters, or the rolled perk lacks that
        // value, the plain summary path is taken instead.
        var primary = definition.Parameters.FirstOrDefault(p => p.Id == "amount") ?? definition.Parameters.FirstOrDefault();
        if (primary is null || !rolled.Values.TryGetValue(primary.Id, out var primaryValue))
            return FromSummary(summary, german);
        var template = CompactPerkData.Shorten(PerkGuidance.SummaryTemplate(definition, german));
        // Finds the primary placeholder in the shortened template, such as "+{amount}%" or
        // "{amount} s". It captures an optional leading sign and, if it directly follows, the
        // parameter's unit.
        var token = Regex.Match(template, @"(?<sign>[+−–-]?)\{" + Regex.Escape(primary.Id) + @"\}\s*(?<unit>" + Regex.Escape(primary.Unit) + ")?");
        if (!token.Success) return FromSummary(summary, german);
        // The parameter's unit is appended even when the template doesn't write it. Example:
        // template "{amount} s" with amount 2.5 in English gives "2.5 s", and a "%" unit is glued
        // on, giving "−12%". Hyphen and en-dash signs become the minus sign.
        var unit = token.Groups["unit"].Success ? token.Groups["unit"].Value : primary.Unit;
        var value = token.Groups["sign"].Value.Replace('-', '−').Replace('–', '−')
            + Number(primaryValue, unit, german) + (unit == "%" ? "%" : " " + unit);
        // A private sentinel cannot collide with user text; normalize the remaining descriptor.
        var descriptor = template[..token.Index] + "\uE000" + template[(token.Index + token.Length)..];
        // Every remaining placeholder is filled with its rolled number. It becomes "—" when the id
        // is not a parameter of this definition or has no rolled value. Percent wording is
        // normalized afterwards.
        var description = PercentageText.Normalize(Regex.Replace(descriptor, @"\{(?<id>[a-zA-Z0-9_]+)\}", token =>
        {
            var id = token.Groups["id"].Value;
            var parameter = definition.Parameters.FirstOrDefault(p => p.Id == id);
            return parameter is not null && rolled.Values.TryGetValue(id, out var actual) ? Number(actual, parameter.Unit, german) : "—";
        }), german);
        // The sentinel marks where the value stood: text before it becomes the effect, and text
        // after it is appended to the effect.
        var marker = description.IndexOf('\uE000');
        var effect = description[..marker].Trim();
        var afterValue = description[(marker + 1)..].Trim();
        // A "Label:" prefix is moved to the end. For "Hit: +{amount}% damage", the text before the
        // marker is "Hit:", so the label is "Hit" and the effect "damage", later giving "damage ·
        // Hit".
        var labelSplit = effect.IndexOf(':');
        var label = labelSplit >= 0 ? effect[..labelSplit].Trim() : "";
        effect = (labelSplit >= 0 ? effect[(labelSplit + 1)..].Trim() : effect) + " " + afterValue;
        // Collapses whitespace and trims leftover spaces, commas, colons and dots at both ends. A
        // trailing "deals" becomes "damage".
        effect = Regex.Replace(effect, @"\s+", " ").Trim(' ', ',', ':', '·');
        effect = Regex.Replace(effect, @"\bdeals$", "damage");
        // These perk ids get fixed wording instead of template text. The counts 3, 10 and 24 are
        // literals here and are not read from rolled values.
        if (definition.Id == "fenrirs_hunger") effect = german ? "Direktschaden als Heilung" : "direct damage healed";
        if (definition.Id == "einherjars_return") effect = german ? "Maximal-LP bei tödlichem Treffer + 2 s Schutz" : "max HP on lethal hit + 2s protection";
        if (definition.Id == "master_repair" || definition.Id == "worldsmith")
            effect = german ? "Reparaturradius · bis zu " + (definition.Id == "master_repair" ? "3" : "10") + " eigene Bauteile" : "repair radius · up to " + (definition.Id == "master_repair" ? "3" : "10") + " owned pieces";
        if (definition.Id == "tool_courier") effect = german ? "Vorräte heranziehen · bis zu 24" : "supply pull radius · up to 24 drops";
        if (label.Length > 0) effect += " · " + label;
        return new CompactPerkProjection(value.Trim(), CompactPerkData.Shorten(effect));
    }

    public static CompactPerkProjection FromSummary(string summary, bool german = false)
    {
        var shortened = CompactPerkData.Shorten(summary);
        // Only a leading percentage is split off: "+15% move speed" gives value "+15%" and
        // description "move speed". Any other text yields "—" and the whole shortened summary as
        // the description.
        var match = Regex.Match(shortened, @"^(?<value>[+−–-]?\d+(?:[.,]\d+)?\s*%)\s*(?<description>.+)$");
        return match.Success
            ? new CompactPerkProjection(PercentageText.Normalize(match.Groups["value"].Value, german).Replace('-', '−').Replace('–', '−'),
                PercentageText.Normalize(match.Groups["description"].Value, german))
            : new CompactPerkProjection("—", PercentageText.Normalize(shortened, german));
    }

    /// <summary>
    /// Percent values are formatted by PercentageText. Other numbers use up to three decimals in
    /// German or US culture, so 2.5 prints as "2,5" in German.
    /// </summary>
    private static string Number(double value, string unit, bool german)
    {
        if (unit == "%") return PercentageText.Number(value, german);
        return value.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo(german ? "de-DE" : "en-US"));
    }
}

/// <summary>Comparison-ready presentation data for one compact perk row.</summary>
public sealed class CompactPerkData
{
    public string Name = "";
    public string Summary = "";
    public string Value = "";
    public string Description = "";
    public string Details = "";
    public string Quality = "";
    public string DropChance = "";
    public string Score = "";
    public PerkTextAppearance? NameStyle;
    public string ChangeLabel = "";
    public Color Color = Color.white;
    public Color ChangeColor = Color.white;
    public PerkClass? Class;

    /// <summary>
    /// A null definition or an unimplemented rolled perk gets an inactive placeholder and returns
    /// early. Otherwise the guidance text fills the summary, value, description and details. The
    /// name falls back to the rolled id.
    /// </summary>
    public static CompactPerkData From(PerkDefinition definition, RolledPerk rolled, bool german = false, double? contribution = null, string comparisonDetails = "")
    {
        var active = definition is not null && EffectRuntime.IsImplemented(rolled);
        var appearance = PerkTextStyle.For(definition, rolled, active);
        // Class is set only when the definition's id and version match the rolled perk, so a
        // mismatched definition shows no class tint or suffix.
        var data = new CompactPerkData
        {
            Name = FateUi.Escape(definition?.Name ?? rolled.Id),
            Color = appearance.NameColor,
            NameStyle = appearance,
            Class = definition is not null && definition.Id == rolled.Id && definition.DefinitionVersion == rolled.DefinitionVersion ? definition.Class : null,
            Quality = FateUi.QualityWithOdds(rolled, german),
            DropChance = FateUi.DropChance(rolled, german)
        };
        if (!active)
        {
            data.Summary = german ? "Inaktiver Effekt" : "Inactive effect";
            data.Value = "—"; data.Description = data.Summary;
            data.Details = (german ? "Diese gespeicherte Effektversion wird nicht unterstützt. Die Daten bleiben unverändert." : "This saved effect version is unsupported. Its data is preserved unchanged.") + "\n\n" + ProbabilityText.Explanation(german);
            return data;
        }
        var guide = PerkGuidance.Describe(definition!, rolled, german, Plugin.Settings.Limits);
        // The escaped, shortened summary is also the fallback text the projection parses when no
        // primary placeholder is found.
        data.Summary = Shorten(FateUi.Escape(guide.Summary));
        var projection = CompactPerkProjection.From(definition!, rolled, german, data.Summary);
        data.Value = projection.Value;
        data.Description = FateUi.Escape(projection.Description);
        // Sections are separated by blank lines, and blank sections and exact duplicates are
        // dropped. comparisonDetails is inserted as given, without escaping.
        data.Details = string.Join("\n\n", new[] { FateUi.Escape(guide.Summary), comparisonDetails, FateUi.Escape(guide.Trigger), FateUi.Escape(guide.Example), FateUi.Escape(guide.Notes), ProbabilityText.Explanation(german) }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        // A score appears only when a contribution is passed. The "Gear Score" prefix is English
        // in both languages.
        if (contribution.HasValue) data.Score = "Gear Score: " + FateUi.GearScoreDigits(FateUi.GearScoreDelta(contribution.Value)) + (german ? " · Rollen-Schätzung" : " · role benchmark");
        return data;
    }

    /// <summary>
    /// Collapses whitespace and keeps only the text before the first semicolon. It then rewrites
    /// "Every Nth …" phrases and applies fixed English and German abbreviations. Example: "Every
    /// 3rd direct hit: heal; lasts 5 seconds" becomes "3rd hit: heal". Null input yields "".
    /// </summary>
    public static string Shorten(string summary)
    {
        var s = System.Text.RegularExpressions.Regex.Replace(summary ?? "", @"\s+", " ").Trim();
        var split = s.IndexOf(';');
        if (split >= 0) s = s[..split];
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) (?:successful work action|work success)", "$1 work");
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) paid melee attack with direct damage", "$1 melee hit");
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) direct hit", "$1 hit");
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) manual offensive cast", "$1 offensive cast");
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) manual spell", "$1 spell");
        s = Regex.Replace(s, @"Every (\d+(?:st|nd|rd|th)) gather hit", "$1 gather hit");
        // Replacements run left to right, so longer phrases such as "direct melee damage" are
        // shortened before the general "direct damage". "cooldown" and "seconds" are replaced
        // anywhere in the text.
        return s.Replace("Successful work:", "Work:").Replace("Direct hit:", "Hit:").Replace("Hit leaves HP below ", "Hit below ").Replace("Direct enemy kill:", "Kill:").Replace("Direct spell hit:", "Spell hit:").Replace("Direct spell kill:", "Spell kill:").Replace("Enemy projectile block:", "Projectile block:").Replace("Block enemy projectile:", "Projectile block:").Replace("Enemy melee block:", "Melee block:").Replace("Enemy block:", "Block:").Replace("Taking damage:", "When hit:").Replace("with same tool", "with tool").Replace("direct projectile damage", "projectile dmg").Replace("direct melee damage", "melee dmg").Replace("direct spell damage", "spell dmg").Replace("physical damage", "physical dmg").Replace("elemental damage", "elemental dmg").Replace("direct damage", "direct dmg").Replace("base damage", "base dmg").Replace("movement speed", "move speed").Replace("attack stamina cost", "attack stamina").Replace("dodge stamina cost", "dodge stamina").Replace("aiming stamina cost", "aiming stamina").Replace("stamina regeneration", "stamina regen").Replace("health regeneration", "health regen").Replace("maximum health", "max health").Replace("maximum stamina", "max stamina").Replace("cooldown", "CD").Replace("seconds", "s").Replace("physischer Schaden", "phys. Schaden").Replace("Ausdauerverbrauch", "Ausdauerkosten").Replace("Bewegungsgeschwindigkeit", "Bewegungstempo").Replace("Erfolgreiche Arbeit:", "Arbeit:").Replace("Direkter Treffer:", "Treffer:").Replace("Direkter Zaubertreffer:", "Zaubertreffer:").Replace("Bei erlittenem Schaden:", "Bei Treffer:");
    }
}

/// <summary>
/// Shared horizontal metrics for a compact perk table. The effect begins after the value
/// column and stops at the optional chance column's inner boundary.
/// </summary>
public readonly struct CompactPerkColumns
{
    public float NameWidth { get; }
    public float ValueWidth { get; }
    public float ChanceWidth { get; }
    public float NameFontSize { get; }

    /// <summary>
    /// Widths are in the row's layout units. A ChanceWidth of 0 means no row shows a drop chance,
    /// so no chance column is reserved.
    /// </summary>
    internal CompactPerkColumns(float nameWidth, float valueWidth, float nameFontSize, float chanceWidth)
    { NameWidth = nameWidth; ValueWidth = valueWidth; NameFontSize = nameFontSize; ChanceWidth = chanceWidth; }
}

/// <summary>
/// Content-first perk row: perk name, authoritative value, value-derived summary and
/// integrated chance indicator. One continuous block; hover changes only its surface (colour /
/// opacity). Long effect text is width-capped and ellipsized (single line). Rows are recycled (`Set`).
/// </summary>
public sealed class CompactPerkRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public RectTransform Root => (RectTransform)transform;
    public CompactPerkData Data => _data;
    private CompactPerkData _data = new();
    public bool IsHovered { get; private set; }
    public TMP_Text NameText => _name;
    public TMP_Text ValueText => _value;
    /// <summary>
    /// Both properties return the same effect label.
    /// </summary>
    public TMP_Text DescriptionText => _summary;
    public TMP_Text SummaryText => _summary;
    public TMP_Text ChanceText => _chance;

    private const float Padding = 5f;
    /// <summary>
    /// Also serves as the upper clamp for the name font size, which is therefore kept between 14
    /// and 16.
    /// </summary>
    private const float MarkerWidth = 16f;
    private const float ColumnGap = 6f;
    private const float ValueFontSize = 14f;
    private const float ChanceFontSize = 12f;
    // Only the surface changes hue/opacity on hover. Text stays in place and readable.
    private static readonly Color RestColor = new(0f, 0f, 0f, 0.035f);
    private static readonly Color HoverColor = new(0f, 0f, 0f, 0.48f);
    private CompactPerkDetails _details;
    private Image _background, _rarityAccent;
    private CompactPerkHighlight _highlight;
    private TextMeshProUGUI _name, _value, _summary, _change, _chance;
    /// <summary>
    /// _width stays 0 until the first Layout, so Set re-lays out a row only after it has been laid
    /// out once.
    /// </summary>
    private float _width, _height = 24f, _fontSize = 15f;
    /// <summary>
    /// The columns from the last Layout are reused when Set re-lays out, which keeps a row aligned
    /// with its table after new data arrives.
    /// </summary>
    private CompactPerkColumns? _columns;

    /// <summary>
    /// The background is the only raycast target, so it receives the hover events. Set must run
    /// after every label exists, and the first Layout measures only this row until shared columns
    /// are passed in.
    /// </summary>
    public static CompactPerkRow Create(RectTransform parent, string name, CompactPerkData data, CompactPerkDetails details, float height = 24f)
    {
        var root = NornWidgets.Rect(name, parent);
        var row = root.gameObject.AddComponent<CompactPerkRow>();
        row._details = details;
        row._background = NornWidgets.SurfaceAt(root, RestColor);
        row._background.raycastTarget = true;
        // The highlight animates the background's colour between the rest and hover values.
        row._highlight = CompactPerkHighlight.For(row._background);
        row._rarityAccent = NornWidgets.SurfaceAt(NornWidgets.Rect("PerkClassAccent", root), Color.clear);
        row._rarityAccent.raycastTarget = false;
        row._name = row.Label("PerkName", 15f, Color.white); row._name.fontStyle = TMPro.FontStyles.Bold;
        row._value = row.Label("Value", ValueFontSize, new Color32(235, 226, 205, 255)); row._value.alignment = TextAlignmentOptions.Right;
        row._summary = row.Label("Effect", ValueFontSize, new Color32(214, 203, 179, 255)); row._summary.overflowMode = TextOverflowModes.Ellipsis;
        row._chance = row.Label("DropChance", ChanceFontSize, new Color32(192, 177, 145, 255));
        row._chance.alignment = TextAlignmentOptions.Right;
        row._change = row.Label("ChangeLabel", ValueFontSize, Color.white);
        row.Set(data);
        row.Layout(Mathf.Max(1f, parent.rect.width), height);
        return row;
    }

    /// <summary>Stable classification tint. Hover changes only highlight opacity.</summary>
    private Color RestingColor => PerkTextStyle.ClassAccent(_data.Class, RestColor)
        * new Color(1, 1, 1, _data.Class == PerkClass.Ultra ? .10f : _data.Class == PerkClass.Special ? .055f : 1);

    /// <summary>
    /// Null data throws. An empty Value or Description falls back to parsing Summary with
    /// FromSummary, using English number handling. The change marker and the details panel are
    /// updated on every call.
    /// </summary>
    public void Set(CompactPerkData data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _name.text = data.Name + PerkTextStyle.ClassSuffix(data.Class, 12);
        PerkTextStyle.Apply(_name, data.NameStyle ?? PerkTextAppearance.Plain(data.Color), data.Name.Length, 0);
        var classified = PerkTextStyle.ClassLabel(data.Class).Length > 0;
        _rarityAccent.gameObject.SetActive(classified);
        _rarityAccent.color = PerkTextStyle.ClassAccent(data.Class, Color.clear)
            * new Color(1, 1, 1, data.Class == PerkClass.Ultra ? 0.95f : 0.6f);
        _highlight.Snap(IsHovered ? HoverColor : RestingColor);
        var projection = CompactPerkProjection.FromSummary(data.Summary);
        var value = data.Value.Length > 0 ? data.Value : projection.Value;
        // Wraps the leading number in a monospace tag so digits line up across rows, e.g. "+12%"
        // becomes "<mspace=0.6em>+12</mspace>%".
        _value.text = Regex.Replace(value, @"^([+−–-]?\d+(?:[.,]\d+)?)", "<mspace=0.6em>$1</mspace>");
        _summary.text = CompactPerkData.Shorten(data.Description.Length > 0 ? data.Description : projection.Description);
        _chance.text = data.DropChance.Length == 0 ? "" : "Drop: " + Regex.Replace(data.DropChance, @"(\d+(?:[.,]\d+)?)", "<mspace=0.6em>$1</mspace>");
        _chance.gameObject.SetActive(_chance.text.Length > 0);
        var change = data.ChangeLabel ?? "";
        // A "+" label shows "+" and a minus label shows "−". A label containing CHANGED or
        // VERÄNDERT, but not their UN- forms, shows "↔". Anything else hides the marker.
        _change.text = change.StartsWith("+") ? "+" : change.StartsWith("−") || change.StartsWith("-") ? "−"
            : change.IndexOf("CHANGED", StringComparison.OrdinalIgnoreCase) >= 0 && change.IndexOf("UNCHANGED", StringComparison.OrdinalIgnoreCase) < 0 ? "↔"
            : change.IndexOf("VERÄNDERT", StringComparison.OrdinalIgnoreCase) >= 0 && change.IndexOf("UNVERÄNDERT", StringComparison.OrdinalIgnoreCase) < 0 ? "↔" : "";
        _change.color = data.ChangeColor;
        _change.gameObject.SetActive(_change.text.Length > 0);
        if (_width > 0) Layout(_width, _height, _fontSize, _columns);
        // A hovered row pushes its new data to the open details panel. Other rows only let the
        // panel refresh its record.
        if (IsHovered) _details?.Show(this); else _details?.Refresh(Root, data, this);
    }

    /// <summary>
    /// Measures the widest name, value and chance text across the given rows at their column font
    /// sizes. The chance width stays 0 when no row has chance text. Every width is at least 1,
    /// apart from that chance width.
    /// </summary>
    public static CompactPerkColumns MeasureColumns(System.Collections.Generic.IEnumerable<CompactPerkRow> rows, float width, float fontSize = 15f)
    {
        var visible = rows.ToArray();
        var nameFontSize = Mathf.Clamp(fontSize, ValueFontSize, MarkerWidth);
        var nameWidth = 1f;
        foreach (var row in visible) nameWidth = Mathf.Max(nameWidth, PreferredWidth(row._name, nameFontSize));
        var valueWidth = 1f;
        foreach (var row in visible) valueWidth = Mathf.Max(valueWidth, PreferredWidth(row._value, ValueFontSize));
        var chanceWidth = 0f;
        foreach (var row in visible)
            if (row._chance.text.Length > 0) chanceWidth = Mathf.Max(chanceWidth, PreferredWidth(row._chance, ChanceFontSize));

        // Names keep the requested size unless the row cannot fit; only then scale them down.
        if (nameFontSize > ValueFontSize && nameWidth + valueWidth + chanceWidth + Padding * 2 + MarkerWidth + ColumnGap * 3 + 150f > width)
        {
            nameFontSize = ValueFontSize; nameWidth = 1f;
            foreach (var row in visible) nameWidth = Mathf.Max(nameWidth, PreferredWidth(row._name, nameFontSize));
        }
        return new(nameWidth, valueWidth, nameFontSize, chanceWidth);
    }

    /// <summary>
    /// Without columns, only this row is measured. The change marker, name and value are placed
    /// left to right, the chance is pinned to the right edge, and the effect fills the space
    /// between them.
    /// </summary>
    public void Layout(float width, float height = 24f, float fontSize = 15f, CompactPerkColumns? columns = null)
    {
        _width = Mathf.Max(1f, width); _height = height; _fontSize = Mathf.Clamp(fontSize, ValueFontSize, MarkerWidth);
        _columns = columns ?? MeasureColumns([this], _width, _fontSize);
        var c = _columns.Value;
        Root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _width);
        Root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        // The class accent is a strip at the left edge, inset 3 at top and bottom, and 3 wide for
        // Ultra instead of 2.
        NornWidgets.At(_rarityAccent.rectTransform, 0f, 3f, _data.Class == PerkClass.Ultra ? 3f : 2f, Mathf.Max(1f, height - 6f));
        _name.fontSize = c.NameFontSize;
        // Horizontal signs align across every row while the right edge keeps the chance gutter.
        NornWidgets.At(_change.rectTransform, Padding, 0, MarkerWidth, height);
        NornWidgets.At(_name.rectTransform, Padding + MarkerWidth, 0, c.NameWidth, height);
        var x = Padding + MarkerWidth + c.NameWidth + ColumnGap;
        NornWidgets.At(_value.rectTransform, x, 0, c.ValueWidth, height); _value.fontSize = ValueFontSize;
        x += c.ValueWidth + ColumnGap;
        var chanceX = _width - Padding - c.ChanceWidth;
        NornWidgets.At(_chance.rectTransform, chanceX, 0, Mathf.Max(1f, c.ChanceWidth), height);
        // Example: width 500, name 120, value 50, chance 60 gives x = 5+16+120+6+50+6 = 203 and
        // chanceX = 435, so available = 435−203−6 = 226. Below 32 the effect is hidden.
        var available = chanceX - x - (c.ChanceWidth > 0 ? ColumnGap : 0);
        _summary.fontSize = ValueFontSize;
        _summary.gameObject.SetActive(available >= 32f && _summary.text.Length > 0);
        NornWidgets.At(_summary.rectTransform, x, 0, Mathf.Max(1f, available), height);
    }

    /// <summary>
    /// Temporarily applies the target size, measures the text without width limits, then restores
    /// the size. The result is rounded up plus 2.
    /// </summary>
    private static float PreferredWidth(TMP_Text text, float fontSize)
    {
        var original = text.fontSize;
        text.fontSize = fontSize;
        var width = Mathf.Ceil(text.GetPreferredValues(text.text, 32767f, 32767f).x) + 2f;
        text.fontSize = original;
        return width;
    }

    /// <summary>
    /// Fades in over 0.11 s and opens the shared details panel for this row.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        IsHovered = true;
        _highlight.To(HoverColor, 0.11f);
        _details?.Show(this);
    }

    /// <summary>
    /// Fades back to the class-tinted rest colour over 0.14 s and lets the details panel release
    /// this row.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        IsHovered = false;
        _highlight.To(RestingColor, 0.14f);
        _details?.Release(this);
    }

    /// <summary>
    /// A disabled or recycled row drops its hover state, resets its surface at once and hides its
    /// details. The highlight check uses Unity's destroyed-object test.
    /// </summary>
    private void OnDisable() { IsHovered = false; if (_highlight) _highlight.Snap(RestingColor); _details?.Hide(this); }

    /// <summary>
    /// Labels are single-line, left-aligned and not raycast targets, so pointer events reach the
    /// background.
    /// </summary>
    private TextMeshProUGUI Label(string name, float size, Color color)
    {
        var text = NornWidgets.Paragraph(Root, name, "", size, color);
        text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.Left; text.raycastTarget = false; text.lineSpacing = 0;
        return text;
    }
}
