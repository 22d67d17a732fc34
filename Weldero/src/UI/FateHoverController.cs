/*
 * Swaps Valheim's item tooltip for a Fateprint panel, and keeps the game's own tooltip object
 * alive but invisible. Observe acts only on the current UITooltip and runs ObserveCurrent. That
 * method looks the item up in TooltipTopicPatch.Items and builds a FateHoverModel, with an
 * equipment comparison while Shift is held. It then shows and places the panel on a canvas made by
 * EnsurePanel and zeroes the native tooltip's CanvasGroup. Static fields cache the last tooltip,
 * item, body, fate text and title, so the model is rebuilt only when one changes, the comparison
 * mode flips, or 0.75 s pass. Tick recomputes the blocked state and applies wheel scrolling,
 * Hidden resets all of it and restores the native CanvasGroup, and the Harmony patches below route
 * the game's hide, disable, hover-start and scroll calls through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Weldero.Core;

namespace Weldero.UI;

/// <summary>Native Fateprint tooltip: the original Valheim body stays below ours.</summary>
public static class FateHoverController
{
    /// <summary>
    /// Private game fields read by reflection. m_current is read with a null target as the tooltip
    /// now shown, and m_tooltip the same way as the native tooltip GameObject. m_dragItem is
    /// non-null while InventoryGui is dragging an item.
    /// </summary>
    private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(UITooltip), "m_current");
    private static readonly FieldInfo NativeField = AccessTools.Field(typeof(UITooltip), "m_tooltip");
    private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    /// <summary>
    /// Reused buffer for GetWorldCorners, filled bottom-left, top-left, top-right, bottom-right, so
    /// averaging entries 2 and 3 gives the middle of the right edge.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static FateHoverPanel? _panel;
    private static RectTransform? _parent;
    /// <summary>
    /// _canvas is the sorting canvas EnsurePanel adds on _parent. _host is the native root canvas
    /// it was built under, and a different host makes EnsurePanel rebuild.
    /// </summary>
    private static Canvas? _canvas, _host;
    private static UITooltip? _source;
    private static ItemDrop.ItemData? _item;
    /// <summary>
    /// The native tooltip currently hidden and its CanvasGroup; the saved alpha, raycast and
    /// interactable values live in _nativeAlpha, _nativeRaycasts and _nativeInteractable until
    /// RestoreNative puts them back.
    /// </summary>
    private static GameObject? _native;
    private static CanvasGroup? _nativeGroup;
    private static bool _nativeRaycasts, _nativeInteractable, _blocked, _comparing;
    /// <summary>
    /// Cache keys compared in ObserveCurrent to skip rebuilding the model; _lastFailure keeps
    /// Observe from logging the same exception text every frame.
    /// </summary>
    private static string _body = "", _fateSource = "", _title = "", _lastFailure = "";
    /// <summary>
    /// _transferUntil is the end of the grace window in KeepNativeTooltip, with 0 meaning no window
    /// has started.
    /// </summary>
    private static float _nativeAlpha, _nextComparisonRefresh, _transferUntil;
    /// <summary>
    /// Frame in which Tick last applied a wheel step, so a frame's scroll delta is applied at most
    /// once.
    /// </summary>
    private static int _wheelFrame = -1;
    /// <summary>
    /// Set while the pointer is on the panel or crossing to it; Place is skipped then, so the panel
    /// does not follow the pointer it is waiting for.
    /// </summary>
    private static bool _pinned;

    /// <summary>
    /// False forces the reduced animation path in ObserveCurrent's Animate call.
    /// </summary>
    public static bool AnimatedQuality = true;
    public static bool IsVisible => _panel?.IsVisible == true;
    public static bool Comparing => IsVisible && _comparing;
    public static bool NativeSuppressed => _nativeGroup && _nativeGroup.alpha == 0f;
    public static RectTransform? Root => _panel?.Root;
    public static UITooltip? Source => _source;

    /// <summary>
    /// True during a Weldero forge drag or while the inventory holds a dragged item; ObserveCurrent
    /// and Tick both hide the panel then.
    /// </summary>
    internal static bool IsDragging =>
        ForgeController.IsDraggingItem
        || (InventoryGui.instance && DragItemField.GetValue(InventoryGui.instance) != null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool ComparisonHeld() =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>
    /// Ignores calls for a tooltip other than the current one. Any exception hides the panel and
    /// restores the native tooltip, so the game falls back to its own display. A given message is
    /// logged once, and a later successful show clears _lastFailure so it can be logged again.
    /// </summary>
    public static void Observe(UITooltip instance, UITooltip? current)
    {
        if (instance != current) return;
        try { ObserveCurrent(instance); }
        catch (Exception exception)
        {
            Hidden();
            var failure = exception.GetType().Name + ": " + exception.Message;
            if (_lastFailure != failure) Plugin.LogWarning("Item hover uses the native tooltip: " + failure);
            _lastFailure = failure;
        }
    }

    /// <summary>
    /// Checks run in order: dragging, hovering another slot while the pointer is on the panel, an
    /// empty tooltip, an unknown item, the expanded Fate UI, the blocked state, then an item
    /// without fate or classification. Each exit except the second and the expanded case calls
    /// Hidden.
    /// </summary>
    private static void ObserveCurrent(UITooltip instance)
    {
        if (IsDragging)
        {
            Hidden();
            UITooltip.HideTooltip();
            return;
        }
        // A different tooltip started while the pointer is over the panel leaves the current panel
        // in place, so sliding across other slots toward the panel does not replace it.
        if (_source != instance && IsVisible && _panel!.ContainsScreenPoint(ZInput.pointerPosition)) return;
        var native = NativeField.GetValue(null) as GameObject;
        // A tooltip with neither topic nor text hides both our panel and the game's tooltip.
        if (instance && native && string.IsNullOrEmpty(instance.m_topic) && string.IsNullOrEmpty(instance.m_text))
        {
            Hidden();
            UITooltip.HideTooltip();
            return;
        }
        if (!instance || !native || !TooltipTopicPatch.Items.TryGetValue(instance, out var reference) || reference.Item is null)
        {
            Hidden();
            return;
        }
        // The expanded Fate UI owns the display: our panel is hidden without resetting state, but
        // the native tooltip is still suppressed.
        if (FateUi.Expanded)
        {
            _panel?.Hide();
            Suppress(native);
            return;
        }
        if (_blocked || !native.activeInHierarchy)
        {
            Hidden();
            return;
        }
        var comparison = ComparisonHeld();
        // Items with neither a fate nor a classification keep the native tooltip.
        if (Items.ItemFate.Read(reference.Item) is null && Items.Classification.Describe(reference.Item) is null)
        {
            Hidden();
            return;
        }
        if (!EnsurePanel(instance))
        {
            Hidden();
            return;
        }
        // The raw fate text is the cache key, so a re-roll that rewrites custom data forces a
        // rebuild; a missing or null entry counts as "".
        var fate = reference.Item.m_customData.TryGetValue("weldero.fate", out var raw) ? raw ?? "" : "";
        var body = reference.NativeBody ?? instance.m_text;
        // Unlike the rebuild test below, this ignores body and comparison mode, so a Shift press
        // still rebuilds but is passed to Show as the same item when the panel is already up.
        var unchanged = _source == instance && _item == reference.Item && _fateSource == fate && _title == instance.m_topic;
        // Also rebuilds when the refresh time is reached. A model built at t = 10.0 s is rebuilt
        // on the first call at or after 10.75 s, even if nothing else changed.
        if (_source != instance || _item != reference.Item || _body != body || _fateSource != fate
            || _title != instance.m_topic || !_panel!.IsVisible || _comparing != comparison
            || Time.unscaledTime >= _nextComparisonRefresh)
        {
            var comparisonModel = comparison
                ? EquipmentComparison.Build(reference.Item, Player.m_localPlayer, null, EquipmentComparisonController.German, false)
                : null;
            _panel!.Show(FateHoverModel.Build(reference.Item, body, comparisonModel), unchanged && _panel.IsVisible);
            _source = instance;
            _item = reference.Item;
            _body = body;
            _fateSource = fate;
            _title = instance.m_topic;
            _comparing = comparison;
            _nextComparisonRefresh = Time.unscaledTime + 0.75f;
        }
        if (!_pinned) Place(instance);
        // Motion is reduced if any one of the three settings asks for it.
        _panel!.Animate(Time.unscaledTime, !AnimatedQuality || FateIcon.ReducedMotion || Weldero.Visuals.FateVisuals.Reduced);
        // The native tooltip is hidden only after our panel is really visible on an enabled
        // canvas; otherwise Hidden leaves the native one showing.
        if (_panel.IsVisible && _canvas && _canvas.isActiveAndEnabled)
        {
            Suppress(native);
            _lastFailure = "";
        }
        else Hidden();
    }

    /// <summary>
    /// The panel counts as blocked without a live local player, with the inventory closed, with a
    /// menu, the console or a text input panel open, or during a drag.
    /// </summary>
    public static void Tick(bool blocked)
    {
        var player = Player.m_localPlayer;
        var text = TextInput.instance;
        _blocked = blocked || IsDragging || !player || player.IsDead() || !InventoryGui.IsVisible()
            || Menu.IsVisible() || Console.IsVisible()
            || (text && text.m_panel && text.m_panel.activeInHierarchy);
        // The panel is dropped once its source tooltip is disabled or the game reports a different
        // current tooltip.
        if (_source
            && (!_source!.isActiveAndEnabled || CurrentField.GetValue(null) as UITooltip != _source))
        {
            Hidden();
            return;
        }
        if (FateUi.Expanded) { _panel?.Hide(); return; }
        if (_blocked) { Hidden(); return; }
        if (!IsVisible || !_source) return;
        // A pinned panel the pointer has left calls HideTooltip. The patch's Prefix then sees
        // KeepNativeTooltip false, so the game hides its tooltip and the Postfix calls Hidden.
        if (_pinned && !KeepNativeTooltip())
        {
            UITooltip.HideTooltip();
            return;
        }
        // FateHoverScrollPatch stops scroll rects from taking the same wheel input while
        // CapturesScroll holds.
        if (_wheelFrame != Time.frameCount && Input.mouseScrollDelta.y != 0f && CapturesScroll(ZInput.pointerPosition))
        {
            _wheelFrame = Time.frameCount;
            _panel!.ScrollBy(Input.mouseScrollDelta.y);
        }
    }

    public static void Hidden()
    {
        _panel?.Hide();
        RestoreNative();
        _source = null; _item = null;
        _title = _fateSource = _body = "";
        _comparing = _pinned = false;
        _transferUntil = 0f;
        _nextComparisonRefresh = 0f;
        // FateUi's hover state is kept while the expanded view is open, since that view still uses
        // it.
        if (!FateUi.Expanded) { FateUi.Hovered = null; FateUi.HoverTime = float.NegativeInfinity; }
    }

    /// <summary>
    /// Beyond Hidden, destroys the canvas object and forgets the host, so the next EnsurePanel
    /// builds from scratch.
    /// </summary>
    public static void Shutdown()
    {
        Hidden();
        _panel?.Dispose(); _panel = null;
        if (_parent) UnityEngine.Object.Destroy(_parent!.gameObject);
        _parent = null; _canvas = null; _host = null;
        _blocked = false;
        _wheelFrame = -1;
        _lastFailure = "";
    }

    internal static bool CapturesScroll(Vector2 screenPoint) =>
        !_blocked && !IsDragging && !FateUi.Expanded
        && IsVisible && _source && _source!.isActiveAndEnabled
        && (CurrentField.GetValue(null) as UITooltip) == _source
        && ZInput.IsMouseActive()
        && _panel!.ContainsScreenPoint(screenPoint);

    /// <summary>
    /// Returns true to stop the game hiding its tooltip. A pointer on the panel pins it. A pointer
    /// back on the source slot area unpins it, keeping the tooltip only if it had been pinned. A
    /// pointer within 48 local units of the panel gets a 0.35 s window to reach it.
    /// </summary>
    internal static bool KeepNativeTooltip()
    {
        if (_blocked || IsDragging || FateUi.Expanded || !IsVisible || !_source || !_source!.isActiveAndEnabled
            || !ZInput.IsMouseActive() || CurrentField.GetValue(null) as UITooltip != _source
            || (string.IsNullOrEmpty(_source.m_topic) && string.IsNullOrEmpty(_source.m_text))
            || !TooltipTopicPatch.Items.TryGetValue(_source, out var reference)
            || reference.Item != _item) return false;
        var pointer = ZInput.pointerPosition;
        if (_panel!.ContainsScreenPoint(pointer))
        {
            _pinned = true;
            _transferUntil = 0f;
            return true;
        }
        if (_source.transform is RectTransform anchor && CompactPerkDetails.Contains(anchor, pointer))
        {
            var wasPinned = _pinned;
            _pinned = false;
            _transferUntil = 0f;
            return wasPinned;
        }
        var panel = _panel.Root;
        var canvas = panel.GetComponentInParent<Canvas>();
        var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(panel, pointer, camera, out var point)) return false;
        var rect = panel.rect;
        // Closest point of the panel rect, which equals the point when inside. With rect xMin 0, a
        // point (-30, 10) has nearest (0, 10) and distance 30, within 48.
        var nearest = new Vector2(Mathf.Clamp(point.x, rect.xMin, rect.xMax), Mathf.Clamp(point.y, rect.yMin, rect.yMax));
        if (Vector2.Distance(point, nearest) > 48f) return false;
        // The window starts on the first near call and is not extended. Near at t = 5.0 s, it
        // holds until 5.35 s unless the pointer enters the panel first.
        if (_transferUntil == 0f) _transferUntil = Time.unscaledTime + 0.35f;
        if (Time.unscaledTime >= _transferUntil) return false;
        _pinned = true;
        return true;
    }

    internal static void SourceDisabled(UITooltip source)
    {
        if (_source == source) Hidden();
    }

    /// <summary>
    /// While our panel is shown and under the pointer, another tooltip may not start hovering; the
    /// patch then skips the game's OnHoverStart.
    /// </summary>
    internal static bool CanStart(UITooltip source) =>
        _source == source || !IsVisible || !_panel!.ContainsScreenPoint(ZInput.pointerPosition);

    /// <summary>
    /// Needs an active root canvas of at least 80 × 80 units. The existing panel is reused while
    /// its parent is active and the host is the same; otherwise the old panel is disposed and a
    /// full-size child rect is built with its own Canvas and a GraphicRaycaster.
    /// </summary>
    private static bool EnsurePanel(UITooltip source)
    {
        var nativeCanvas = source ? source.GetComponentInParent<Canvas>() : null;
        var host = nativeCanvas ? nativeCanvas!.rootCanvas : null;
        var hostRect = host ? host.transform as RectTransform : null;
        if (!host || !host.isActiveAndEnabled || hostRect is null
            || hostRect.rect.width < 80f || hostRect.rect.height < 80f) return false;
        if (_panel?.Root && _parent && _parent!.gameObject.activeInHierarchy && _host == host) return true;
        _panel?.Dispose();
        if (_parent) UnityEngine.Object.Destroy(_parent!.gameObject);
        _host = host;
        _parent = NornWidgets.Rect("WelderoHoverCanvas", hostRect);
        NornWidgets.Fill(_parent, 0f, 0f, 0f, 0f);
        _canvas = _parent!.gameObject.AddComponent<Canvas>();
        _canvas!.overrideSorting = true;
        // Sorts above the host and never below 2000: host order 5 gives 2000, host order 2500
        // gives 2501.
        _canvas.sortingOrder = Mathf.Max(2000, host.sortingOrder + 1);
        // Copies the host's extra vertex channels so text materials render the same on the new
        // canvas.
        _canvas.additionalShaderChannels = host.additionalShaderChannels;
        _parent.gameObject.AddComponent<GraphicRaycaster>();
        _panel = new FateHoverPanel(_parent);
        return true;
    }

    private static void Place(UITooltip source)
    {
        if (!_parent) return;
        var screen = ZInput.pointerPosition;
        // With only gamepad or touch input the pointer position means nothing, so the panel
        // anchors to the middle of the slot's right edge instead.
        if ((ZInput.IsExclusiveGamepadActive() || ZInput.IsTouchActive()) && !ZInput.IsMouseActive()
            && source.transform is RectTransform item)
        {
            item.GetWorldCorners(Corners);
            var nativeCanvas = source.GetComponentInParent<Canvas>();
            var camera = nativeCanvas && nativeCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? nativeCanvas.worldCamera : null;
            screen = RectTransformUtility.WorldToScreenPoint(camera, (Corners[2] + Corners[3]) * 0.5f);
        }
        // Screen-space overlay canvases need a null camera for RectTransformUtility.
        var cameraForPanel = _canvas && _canvas!.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent!, screen, cameraForPanel, out var local))
            _panel!.Place(local);
    }

    /// <summary>
    /// Repeat calls for the same object only reapply the hidden values, so the saved originals are
    /// never overwritten with 0. A new object first restores the previous one.
    /// </summary>
    private static void Suppress(GameObject native)
    {
        if (_native == native && _nativeGroup)
        {
            _nativeGroup!.alpha = 0f; _nativeGroup.blocksRaycasts = false; _nativeGroup.interactable = false;
            return;
        }
        RestoreNative();
        _native = native;
        _nativeGroup = native.GetComponent<CanvasGroup>();
        // An added group stays on the tooltip; its defaults are what RestoreNative later puts
        // back.
        if (!_nativeGroup) _nativeGroup = native.AddComponent<CanvasGroup>();
        _nativeAlpha = _nativeGroup!.alpha;
        _nativeRaycasts = _nativeGroup.blocksRaycasts;
        _nativeInteractable = _nativeGroup.interactable;
        _nativeGroup.alpha = 0f; _nativeGroup.blocksRaycasts = false; _nativeGroup.interactable = false;
    }

    private static void RestoreNative()
    {
        if (_nativeGroup)
        {
            _nativeGroup!.alpha = _nativeAlpha;
            _nativeGroup.blocksRaycasts = _nativeRaycasts;
            _nativeGroup.interactable = _nativeInteractable;
        }
        _native = null; _nativeGroup = null;
    }
}

/// <summary>
/// Prefix skips the game's HideTooltip while KeepNativeTooltip holds. __state carries that choice
/// to Postfix, so Hidden runs only when the game really hid its tooltip.
/// </summary>
[HarmonyPatch(typeof(UITooltip), "HideTooltip")]
internal static class FateHoverHiddenPatch
{
    private static bool Prefix(out bool __state)
    {
        __state = !FateHoverController.KeepNativeTooltip();
        return __state;
    }

    private static void Postfix(bool __state)
    {
        if (__state) FateHoverController.Hidden();
    }
}

[HarmonyPatch(typeof(UITooltip), "OnDisable")]
internal static class FateHoverSourceDisabledPatch
{
    private static void Prefix(UITooltip __instance) => FateHoverController.SourceDisabled(__instance);
}

[HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
internal static class FateHoverSourceStartPatch
{
    /// <summary>
    /// Returning false skips the game's OnHoverStart for this tooltip.
    /// </summary>
    private static bool Prefix(UITooltip __instance) => FateHoverController.CanStart(__instance);
}

[HarmonyPatch(typeof(ScrollRect), "OnScroll")]
internal static class FateHoverScrollPatch
{
    /// <summary>
    /// __0 is OnScroll's PointerEventData argument; the scroll rect skips its handler whenever the
    /// panel takes the wheel.
    /// </summary>
    private static bool Prefix(PointerEventData __0) => !FateHoverController.CapturesScroll(__0.position);
}

public sealed class FateHoverPerk
{
    public string Name = "", Effect = "", Quality = "", Summary = "", Value = "", Description = "", Details = "";
    public string DropChance = "", Score = "";
    public Color Color = Color.white;
    public PerkTextAppearance? NameStyle;
    public PerkClass? Class;
    /// <summary>
    /// -1 marks no quality, as for unsupported perks or a missing percentage.
    /// </summary>
    public float QualityScore = -1f;
    public bool IsPenalty;
    public string ChangeLabel = "";
    public Color ChangeColor = Color.white;
    /// <summary>
    /// Sort key for comparison mode: 0 gained, 1 changed, 2 other, 3 removed.
    /// </summary>
    public int ChangeOrder = 2;

    /// <summary>
    /// An empty Summary falls back to a shortened Effect, and empty Details to the full Effect;
    /// QualityScore, IsPenalty and ChangeOrder are not carried over.
    /// </summary>
    public CompactPerkData Compact() => new()
    {
        Name = Name,
        Summary = Summary.Length > 0 ? Summary : CompactPerkData.Shorten(Effect), Value = Value,
        Description = Description, Details = Details.Length > 0 ? Details : Effect,
        Quality = Quality, DropChance = DropChance, Score = Score, Color = Color, NameStyle = NameStyle,
        Class = Class,
        ChangeLabel = ChangeLabel, ChangeColor = ChangeColor
    };
}

public sealed class FateHoverModel
{
    public string Title = "", NativeBody = "", RarityLabel = "", Subtitle = "";
    public string ComparisonContext = "", ChangeSummary = "", ChangeOverview = "", GearScore = "", GearScoreDifference = "";
    public bool ComparisonActive;
    public Color RarityColor = Color.white;
    public Sprite? Icon;
    public List<FateHoverPerk> Perks = new();
    public List<string> LostPerks = new();
    public List<FateHoverPerk> RemovedPerks = new();

    /// <summary>
    /// Fills the header from item and fate, adds comparison text and removed perks when a
    /// comparison is given, then one FateHoverPerk per rolled perk, sorted by change when
    /// comparing.
    /// </summary>
    public static FateHoverModel Build(ItemDrop.ItemData item, string nativeBody, EquipmentComparisonModel? comparison = null)
    {
        var fate = Items.ItemFate.Read(item);
        var rarity = FateUi.Rarity(fate);
        var german = EquipmentComparisonController.German;
        var score = Items.Classification.Describe(item) is null ? null : Items.GearScoreService.ForItem(item);
        var model = new FateHoverModel
        {
            Title = FateUi.Title(item),
            NativeBody = Localization.instance is null ? nativeBody : Localization.instance.Localize(nativeBody),
            Icon = item.GetIcon(),
            GearScore = score is null ? "" : FateUi.GearScoreNumber(score.Score),
            RarityColor = FateUi.ColorOf(fate?.Rank ?? 0),
            RarityLabel = rarity is null ? Items.ItemFate.HasMetadata(item) ? german ? "Fateprint ausstehend / inaktiv" : "Fateprint pending / inactive" : "Unrated"
                : rarity.Name + (fate!.Rank == 0 ? "" : " · " + (fate.Rank > 0 ? "+" : "") + fate.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Subtitle = fate is null ? german ? "Kein aktiver Fateprint" : "No active Fateprint"
                : fate.Perks.Count == 0 ? german ? "Normale Ausrüstung · keine Perks" : "Normal equipment · no perks"
                : fate.Perks.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (fate.Rank < 0 ? german ? " Nachteile" : " penalties" : " perks")
                    + (german ? " · dauerhafter Fateprint" : " · permanent Fateprint")
        };
        if (comparison is not null)
        {
            model.ComparisonActive = true;
            model.ComparisonContext = HoverComparison.Context(comparison, german);
            model.ChangeSummary = HoverComparison.ChangeSummary(comparison, german);
            model.ChangeOverview = HoverComparison.ChangeOverview(comparison, german);
            model.GearScoreDifference = HoverComparison.GearScoreDifference(comparison, german);
            model.NativeBody = HoverComparison.AnnotateNativeBody(model.NativeBody, comparison, german);
            model.LostPerks.AddRange(HoverComparison.LostPerks(comparison, german));
            if (model.LostPerks.Count > 0)
            {
                // Removed perks are those active before and absent after, plus the perks of other
                // equipped items that would be removed, if their effects are implemented.
                var removed = comparison.Perks.Where(p => p.BeforeActive && p.Before is not null && p.After is null)
                    .Select(p => p.Before!)
                    .Concat(comparison.AdditionalRemovedItems.Where(p => p.IsEquipped && p.Fate is not null)
                        .SelectMany(p => p.Fate!.Perks)
                        .Where(Effects.EffectRuntime.IsImplemented));
                foreach (var rolled in removed)
                {
                    var definition = FateUi.Definition(rolled.Id);
                    var compact = CompactPerkData.From(definition, rolled, german, null, "");
                    // Losing a negative perk is labelled green, losing any other red.
                    ColorUtility.TryParseHtmlString(definition?.Class == PerkClass.Negative ? "#8FE0A2" : "#F09393", out var labelColor);
                    model.RemovedPerks.Add(new FateHoverPerk
                    {
                        Name = compact.Name, Effect = compact.Summary, Summary = compact.Summary,
                        Value = compact.Value, Description = compact.Description, Details = compact.Details,
                        Quality = compact.Quality, DropChance = compact.DropChance,
                        Color = compact.Color, NameStyle = compact.NameStyle,
                        Class = compact.Class, ChangeLabel = german ? "− ENTFÄLLT" : "− REMOVED",
                        ChangeColor = labelColor, ChangeOrder = 3
                    });
                }
            }
        }
        // Runs after the comparison annotation so added text is normalized too.
        model.NativeBody = PercentageText.Normalize(model.NativeBody, german);
        if (fate is null) return model;
        if (fate.Odds is not null)
            model.Subtitle += " · " + (german ? "Seltenheitschance: " : "Rarity chance: ")
                + ProbabilityText.Percentage(fate.Odds.RarityProbability);
        foreach (var rolled in fate.Perks)
        {
            var definition = FateUi.Definition(rolled.Id);
            var supported = definition is not null && Effects.EffectRuntime.IsImplemented(rolled);
            // This perk's gear score share, or null when there is no score or no entry with this
            // id.
            var contribution = score?.Contributions.FirstOrDefault(p => p.PerkId == rolled.Id)?.Score;
            var compact = CompactPerkData.From(definition, rolled, german, contribution,
                comparison is null || definition is null ? "" : HoverComparison.PerkEffect(definition, rolled, comparison, german));
            var perk = new FateHoverPerk
            {
                Name = FateUi.Escape(definition?.Name ?? rolled.Id),
                Effect = supported ? comparison is null ? FateUi.Escape(PerkGuidance.Describe(definition!, rolled, german, Plugin.Settings.Limits).Summary) : HoverComparison.PerkEffect(definition!, rolled, comparison, german) : "Unsupported effect · disabled",
                Quality = FateUi.QualityWithOdds(rolled, german),
                QualityScore = supported ? (float)(FateUi.QualityPercent(rolled) ?? -1d) : -1f,
                Summary = compact.Summary, Value = compact.Value, Description = compact.Description,
                Details = compact.Details,
                DropChance = compact.DropChance, Score = compact.Score, Color = compact.Color,
                NameStyle = compact.NameStyle, Class = compact.Class,
                IsPenalty = definition?.Class == PerkClass.Negative
            };
            if (comparison is not null)
            {
                perk.ChangeLabel = HoverComparison.ChangeLabel(rolled, comparison, german);
                ColorUtility.TryParseHtmlString(HoverComparison.ChangeColor(rolled, comparison), out perk.ChangeColor);
                var candidate = HoverComparison.CandidatePerk(rolled, comparison);
                perk.ChangeOrder = candidate?.Change == PerkChange.Gained ? 0 : candidate?.Change == PerkChange.Changed ? 1 : 2;
            }
            // The cap marker is added only for supported perks for which CapNotice returns text.
            if (supported && FateUi.CapNotice(fate, rolled).Length > 0) perk.Effect += " <color=#F0AA77>[cap: F6]</color>";
            model.Perks.Add(perk);
        }
        // OrderBy is stable, so perks with the same ChangeOrder keep their roll order.
        if (comparison is not null) model.Perks = model.Perks.OrderBy(p => p.ChangeOrder).ToList();
        return model;
    }
}
