/*
 * Draws a gear-score badge and a signed perk-count label over an item slot's icon, attaching one
 * component to each slot object. ShowInventory builds a cached Rating from the item's custom data
 * and the score service, then creates or reuses the component and draws it. ShowRevealCount shows
 * only the count, and HideSlot clears the slot. Static weak tables map slot objects to components
 * and items to ratings, Live lists components for Shutdown, and outlined count materials are
 * shared per source material. Update hides the badge once the slot or icon goes away, and redraws
 * at most about thirty times a second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using static ItemDrop;

namespace Weldero.UI;

public sealed class GearScoreIcon : MonoBehaviour
{
    /// <summary>
    /// Weak keys let a destroyed slot object drop its entry. An entry can still hold a destroyed
    /// component, which GetOrCreate replaces.
    /// </summary>
    static System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, GearScoreIcon> Icons = new();
    /// <summary>
    /// GetRating revalidates each cached entry against the item's current inputs before reusing it.
    /// </summary>
    static System.Runtime.CompilerServices.ConditionalWeakTable<ItemData, Rating> Ratings = new();
    static readonly List<GearScoreIcon> Live = new();
    static readonly Dictionary<Material, Material> CountMaterials = new();
    /// <summary>
    /// Marks owners whose stray score and count texts were already removed, so HideSlot scans each
    /// owner's children only once.
    /// </summary>
    static System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, object> LegacyCleaned = new();
    public static bool ShowBadges = true;
    public static bool ShowPerkCounts = true;
    public static bool AnimateBadges = true;

    RectTransform _root;
    GearScoreBadgeGraphic _graphic;
    TMPro.TextMeshProUGUI _number, _count;
    Image _original;
    /// <summary>
    /// Set by the Show methods and cleared by HideSlot and the hide paths. While false, Update
    /// keeps the badge hidden.
    /// </summary>
    bool _occupied;
    float _nextFrame;
    bool _stackable;
    /// <summary>
    /// Preferred width of the score text at 9 pt, measured only when the text changes.
    /// </summary>
    float _numberWidth;
    /// <summary>
    /// The last placed badge rectangle, so PlaceBadge can skip layout when nothing moved.
    /// </summary>
    Rect _badgeRect;
    bool _displayScore;
    bool _countTransition;
    int _countRank;
    /// <summary>
    /// Start time of the count colour transition. _countFrom and _countTarget are its end colours,
    /// and _countPosition is its resting spot.
    /// </summary>
    float _countAt;
    Color _countFrom, _countTarget;
    Vector2 _countPosition;

    internal static void HideSlot(GameObject owner, Image original, ItemData item, double? visibleScore = null)
    {
        if (!owner) return;
        // The count is reset to 0 without animation, so a later ShowInventory with a nonzero rank
        // counts as a change.
        if (Icons.TryGetValue(owner, out var current) && current) { current._occupied = false; current.SetCount(0, false); current.Hide(); }
        if (LegacyCleaned.TryGetValue(owner, out _)) return;
        LegacyCleaned.Add(owner, new object());
        // Build gives its own labels these same names, so texts belonging to the current component
        // are skipped and kept.
        foreach (var t in owner.GetComponentsInChildren<TMPro.TMP_Text>(true))
            if ((t.name == "ItemGearScore" || t.name == "PerkCount") && (!current || (current._number != t && current._count != t)))
            { t.gameObject.SetActive(false); Destroy(t.gameObject); }
    }

    internal static void ShowOnHover(GameObject owner, Image original, ItemData item) => ShowInventory(owner, original, item);

    internal static void ShowInventory(GameObject owner, Image original, ItemData item)
    {
        if (!owner || !original) return;
        Icons.TryGetValue(owner, out var current);
        // The component is only hidden, not destroyed, so the next call can reuse it.
        if ((!ShowBadges && !ShowPerkCounts) || item?.m_shared == null || !original.enabled || !original.gameObject.activeSelf)
        { if (current) { current._occupied = false; current.Hide(); } return; }
        var rating = GetRating(item);
        if (!rating.Eligible) { if (current) { current._occupied = false; current.Hide(); } return; }
        current = GetOrCreate(owner, current);
        current._original = original; current._occupied = true; current._displayScore = true;
        // _stackable must be set before SetNumber, because SetNumber lays out the badge with it.
        // Stackable items lift the badge 18 or 20 units from the bottom instead of 8.
        current._stackable = item.m_shared.m_maxStackSize > 1; current.SetNumber(rating.Number); current.SetCount(rating.Rank, false);
        // The glow steps with the score: 820 gives 0.7, and 499 gives none.
        current._graphic.SetRating(rating.Accent, GlowStrength(rating.Score), rating.Ultra, rating.Phase);
        current.RefreshVisibility(); current.Draw();
    }

    static GearScoreIcon GetOrCreate(GameObject owner, GearScoreIcon icon)
    {
        if (icon) return icon;
        // ConditionalWeakTable.Add throws on an existing key, and the old entry may map to a
        // destroyed component.
        Icons.Remove(owner);
        icon = owner.AddComponent<GearScoreIcon>();
        Icons.Add(owner, icon); Live.Add(icon); icon.Build();
        return icon;
    }

    internal static void ShowRevealCount(GameObject owner, Image original, Core.Fateprint visibleFate, bool animate)
    {
        if (!owner || !original) return;
        // A fate of rank 0, a missing fate or a hidden icon falls back to HideSlot, which hides the
        // badge.
        if (!ShowPerkCounts || !original.enabled || !original.gameObject.activeSelf || visibleFate == null || visibleFate.Rank == 0) { HideSlot(owner, original, null); return; }
        Icons.TryGetValue(owner, out var current);
        current = GetOrCreate(owner, current);
        current._original = original;
        // With _displayScore false, RefreshVisibility hides the number and badge graphic.
        // PlaceBadge still runs so the count has a position.
        current._occupied = true; current._displayScore = false; current.PlaceBadge(false); current.SetCount(visibleFate.Rank, animate);
        current.RefreshVisibility(); current.Draw();
    }

    /// <summary>
    /// Ranks 1 to 12 get a plus sign and ranks -6 to -1 a minus sign, so -3 gives "−3". Zero and
    /// anything out of range give an empty string.
    /// </summary>
    internal static string FormatCount(int rank)
    {
        if (rank > 0 && rank <= 12) return "+" + rank.ToString(CultureInfo.InvariantCulture);
        return rank >= -6 && rank < 0 ? "−" + (-rank).ToString(CultureInfo.InvariantCulture) : "";
    }
    /// <summary>
    /// NaN, infinities and negatives show as 0. Otherwise the value is rounded half away from zero
    /// to two places, and trailing zeros are dropped: 3.456 gives "3.46", and 1000.0 gives "1000".
    /// </summary>
    internal static string FormatScore(double score)
    {
        if (double.IsNaN(score) || double.IsInfinity(score)) score = 0;
        return Math.Max(0, Math.Round(score, 2, MidpointRounding.AwayFromZero)).ToString("0.##", CultureInfo.InvariantCulture);
    }
    internal static float GlowStrength(double score) => score >= 1000 ? 1f : score >= 750 ? 0.7f : score >= 500 ? 0.4f : 0f;

    /// <summary>
    /// A missing key reads as an empty string, so absent and empty values compare equal.
    /// </summary>
    static string Value(string key, ItemData item) => item.m_customData.TryGetValue(key, out var value) ? value : "";
    /// <summary>
    /// The cache hits only when every input matches and less than one second has passed. Even an
    /// unchanged item is therefore recomputed about once a second.
    /// </summary>
    static Rating GetRating(ItemData item)
    {
        var rating = Ratings.GetValue(item, _ => new Rating()); var data = Value("weldero.fate", item); var signature = Value("weldero.signature", item);
        var issuer = Value("weldero.issuer", item); var pending = Value("weldero.pending", item); var aborted = Value("weldero.craftAborted", item);
        if (ReferenceEquals(rating.Settings, Plugin.Settings) && ReferenceEquals(rating.Shared, item.m_shared) &&
            rating.Quality == item.m_quality && rating.World == item.m_worldLevel && rating.Data == data && rating.Signature == signature &&
            rating.Issuer == issuer && rating.Pending == pending && rating.Aborted == aborted && rating.Trust == Networking.NetworkAuthority.TrustFingerprint &&
            rating.Ready == Networking.NetworkAuthority.Ready && Time.unscaledTime < rating.Until)
            return rating;
        rating.Settings = Plugin.Settings; rating.Shared = item.m_shared; rating.Quality = item.m_quality; rating.World = item.m_worldLevel;
        rating.Data = data; rating.Signature = signature; rating.Issuer = issuer; rating.Pending = pending; rating.Aborted = aborted;
        rating.Trust = Networking.NetworkAuthority.TrustFingerprint; rating.Ready = Networking.NetworkAuthority.Ready; rating.Until = Time.unscaledTime + 1f;
        // For an ineligible item, the score, rank and accent keep whatever values an earlier
        // computation left.
        rating.Eligible = Items.Classification.Describe(item) != null;
        if (!rating.Eligible) return rating;
        rating.Score = Items.GearScoreService.ForItem(item).Score; rating.Number = FormatScore(rating.Score);
        var fate = Items.ItemFate.Read(item); rating.Rank = fate?.Rank ?? 0;
        // A nonzero rank tints the copper accent 62% of the way toward that rank's colour.
        rating.Accent = fate != null && fate.Rank != 0 ? Color.Lerp(NornWidgets.Copper, FateUi.ColorOf(fate.Rank), 0.62f) : NornWidgets.Copper;
        rating.Ultra = fate?.Rank == 12;
        // Uses the seed's low ten bits as a phase in [0, 1). For example, seed 1536 gives 512/1024
        // = 0.5.
        rating.Phase = fate == null ? 0.3f : (fate.CosmeticSeed & 1023) / 1024f;
        return rating;
    }

    void Build()
    {
        // Removes any earlier labels with these names in the slot's hierarchy, so rebuilding does
        // not stack duplicates.
        foreach (var text in GetComponentsInChildren<TMPro.TMP_Text>(true))
            if (text.name == "ItemGearScore" || text.name == "PerkCount") { text.gameObject.SetActive(false); Destroy(text.gameObject); }
        _root = NornWidgets.Rect("GearScoreBadge", transform);
        NornWidgets.Fill(_root);
        _graphic = _root.gameObject.AddComponent<GearScoreBadgeGraphic>();
        _graphic.raycastTarget = false;
        _number = NornWidgets.Text(_root, "ItemGearScore", "", 9f, NornWidgets.Pale, false);
        _number.alignment = TMPro.TextAlignmentOptions.MidlineRight;
        _number.enableAutoSizing = true; _number.fontSizeMin = 6.5f; _number.fontSizeMax = 9f; _number.overflowMode = TMPro.TextOverflowModes.Overflow;
        _count = NornWidgets.Text(_root, "PerkCount", "", 9f, NornWidgets.Pale, false);
        _count.alignment = TMPro.TextAlignmentOptions.MidlineRight;
        _count.enableAutoSizing = true; _count.fontSizeMin = 6.5f; _count.fontSizeMax = 9f; _count.overflowMode = TMPro.TextOverflowModes.Overflow;
        _count.margin = new Vector4(2f, 1f, 2f, 1f);
        var source = _count.fontSharedMaterial;
        // The count gets a black outline only when the font shader exposes an outline width. The
        // copy is cached per source material and shared by every count label.
        if (source && source.HasProperty(TMPro.ShaderUtilities.ID_OutlineWidth))
        {
            if (!CountMaterials.TryGetValue(source, out var material) || !material)
            {
                // HideAndDontSave keeps the copy out of scene saving and unloading, so Shutdown
                // destroys it explicitly.
                material = new Material(source) { name = "Weldero Perk Count", hideFlags = HideFlags.HideAndDontSave };
                material.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, Color.black);
                material.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, 0.5f);
                material.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, 0.5f);
                material.EnableKeyword("OUTLINE_ON");
                CountMaterials[source] = material;
            }
            _count.fontSharedMaterial = material;
            // Recomputes the glyph padding so the wider outline and dilation are not clipped.
            _count.UpdateMeshPadding();
        }
        _count.gameObject.SetActive(false);
    }

    internal void SetCount(int rank, bool animate)
    {
        if (!_count) return;
        // Ranks outside -6 to 12 are treated as 0, matching what FormatCount can show.
        if (rank < -6 || rank > 12) rank = 0;
        if (_countRank != rank)
        {
            _countFrom = _count.color; _countTarget = FateUi.ColorOf(rank); _countRank = rank;
            // A transition starts only when the rank changes to a nonzero value with animation
            // requested. It fades from whatever colour the label showed.
            _count.text = FormatCount(rank); _countAt = Time.unscaledTime; _countTransition = rank != 0 && animate;
        }
        // A non-animated call cancels a running transition, so the label snaps to its target.
        if (!animate) _countTransition = false;
        DrawCount(Time.unscaledTime, animate && FateIcon.AnimatedBackgrounds && !FateIcon.ReducedMotion && !Visuals.FateVisuals.Reduced);
    }
    internal void SetNumber(string value)
    {
        if (!_number) return;
        // Measured at 9 pt in an effectively unbounded box, before auto-sizing can shrink the
        // text.
        if (_number.text != value) { _number.text = value; _number.fontSize = 9f; _numberWidth = Mathf.Ceil(_number.GetPreferredValues(value, 32767f, 32767f).x); }
        PlaceBadge(_stackable);
    }
    void PlaceBadge(bool stackable)
    {
        _stackable = stackable;
        if (!_root || !_graphic || !_number) return;
        var root = _root.rect;
        // Layout waits until both sides are at least 24 units; OnRectTransformDimensionsChange
        // retries when the size changes. The width is the text plus 6, clamped to 14 and to 36 or
        // 60% of the slot. On a 64-wide slot, text 20 wide gives a 26-wide badge.
        if (root.width < 24f || root.height < 24f) return;
        var maxWidth = Mathf.Min(36f, root.width * 0.6f); var width = Mathf.Clamp(_numberWidth + 6f, 14f, maxWidth);
        var compact = root.height < 54f;
        var badge = new Rect(root.xMax - 2f - width, root.yMin + (stackable ? compact ? 18f : 20f : 8f), width, 11f);
        // Returning here also leaves the count's position and size as they were.
        if (_badgeRect == badge) return;
        _badgeRect = badge;
        _graphic.SetBadgeRect(badge);
        var text = _number.rectTransform;
        text.anchorMin = text.anchorMax = Vector2.zero; text.pivot = Vector2.zero;
        text.anchoredPosition = new Vector2(badge.xMin - root.xMin + 3f, badge.yMin - root.yMin + 1f);
        text.sizeDelta = new Vector2(badge.width - 6f, badge.height - 2f);
        if (_count)
        {
            var count = _count.rectTransform;
            count.anchorMin = count.anchorMax = count.pivot = Vector2.zero;
            var countWidth = 20f; var countY = badge.yMax - root.yMin + (compact ? 0f : 2f); var countX = badge.xMax - root.xMin - 3f - countWidth;
            // By default the count sits right-aligned just above the badge. If it would reach
            // within 14 units of the top, it moves to (2, 15) at the bottom left, sized to fit
            // left of the badge. On a 40-high stackable slot, countY is 29, and 29 + 11 exceeds
            // 26, so it moves.
            if (countY + 11f > root.height - 14f) { countX = 2f; countY = 15f; countWidth = Mathf.Max(8f, Mathf.Min(20f, badge.xMin - root.xMin - 4f)); }
            // The -2, -1 offset and the +4 and 13 sizes make room for the 2 and 1 margins set in
            // Build.
            _countPosition = new Vector2(countX - 2f, countY - 1f);
            count.anchoredPosition = _countPosition;
            count.sizeDelta = new Vector2(countWidth + 4f, 13f);
        }
    }
    void OnRectTransformDimensionsChange() => PlaceBadge(_stackable);
    void Draw()
    {
        if (!_root || !_graphic) return;
        var motion = AnimateBadges && !FateIcon.ReducedMotion && !Visuals.FateVisuals.Reduced;
        // The badge animates only while its graphic is enabled, which is while the score is shown.
        if (_graphic.enabled) _graphic.Animate(Time.unscaledTime, motion);
        DrawCount(Time.unscaledTime, FateIcon.AnimatedBackgrounds && !FateIcon.ReducedMotion && !Visuals.FateVisuals.Reduced);
    }

    void DrawCount(float time, bool motion)
    {
        if (!_count) return;
        // The transition is a 0.22 s cubic ease-out. At 0.11 s, t is 0.5 and ease is 0.875. Alpha
        // rises from 60% to full while the label slides up by one unit. Without motion, t is 1 and
        // the final state shows at once.
        var t = _countTransition && motion ? Mathf.Clamp01((time - _countAt) / 0.22f) : 1f;
        var ease = 1f - Mathf.Pow(1f - t, 3f);
        var color = Color.Lerp(_countFrom, _countTarget, ease);
        color.a *= 0.6f + 0.4f * ease;
        var position = _countPosition + Vector2.down * (1f - ease);
        // Writes happen only on change, so idle frames leave the text's colour and rect untouched.
        if (_count.color != color) _count.color = color;
        if (_count.rectTransform.anchoredPosition != position) _count.rectTransform.anchoredPosition = position;
        if (t >= 1f) _countTransition = false;
    }

    void RefreshVisibility()
    {
        if (!_root || !_number || !_count || !_graphic) return;
        // Runs every Update, so toggling ShowBadges or ShowPerkCounts takes effect without a new
        // Show call.
        var number = _displayScore && ShowBadges;
        var count = _countRank != 0 && ShowPerkCounts;
        if (_number.gameObject.activeSelf != number) _number.gameObject.SetActive(number);
        if (_graphic.enabled != number) _graphic.enabled = number;
        if (_count.gameObject.activeSelf != count) _count.gameObject.SetActive(count);
        var visible = number || count;
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
    }

    void Update()
    {
        if (!_occupied || !_original || !_original.enabled || !_original.gameObject.activeInHierarchy) { Hide(); return; }
        RefreshVisibility();
        if (Time.unscaledTime < _nextFrame) return;
        // Limits redraws to one per 1/30 s of unscaled time.
        _nextFrame = Time.unscaledTime + 0.033333335f;
        Draw();
    }
    void Hide() { if (_root && _root.gameObject.activeSelf) _root.gameObject.SetActive(false); }
    void OnDisable() => Hide();
    /// <summary>
    /// The badge root is a separate child object, so it is destroyed here along with the component.
    /// </summary>
    void OnDestroy() { Hide(); if (_root) Destroy(_root.gameObject); Live.Remove(this); }
    public static void Shutdown()
    {
        // Iterates a copy because destroying a component removes it from Live in OnDestroy.
        foreach (var icon in Live.ToArray()) if (icon) { icon._occupied = false; icon.Hide(); Destroy(icon); }
        Live.Clear();
        // Fresh tables drop every slot mapping, cached rating and cleaned-owner mark.
        Icons = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, GearScoreIcon>();
        Ratings = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemData, Rating>();
        foreach (var material in CountMaterials.Values) if (material) Destroy(material);
        CountMaterials.Clear();
        LegacyCleaned = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, object>();
    }

    /// <summary>
    /// The first fields hold the inputs that decide a cache hit, with Until as its expiry. The rest
    /// hold the computed display values.
    /// </summary>
    sealed class Rating { internal Core.GameplayConfig Settings; internal ItemData.SharedData Shared; internal int Quality, World, Rank; internal bool Ready, Eligible; internal string Data = "", Signature = "", Issuer = "", Pending = "", Aborted = "", Trust = "", Number = ""; internal float Until; internal double Score; internal Color Accent; internal bool Ultra; internal float Phase; }
}
