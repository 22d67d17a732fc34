/*
 * Builds Unity UI hierarchies (positioned rects, TextMeshPro labels, buttons, framed panels,
 * scroll lists, cards) and dresses them in Valheim's own sprites where it can, falling back to
 * flat palette colours otherwise. Every element starts in Rect and is placed with At (top-left
 * pixel layout) or Fill (stretch with margins). SurfaceAt adds the Image and routes the panel and
 * inset palette colours to StyleNativePanel or StyleNativeInset. Those, and the button styling,
 * first try live InventoryGui objects and then Jötunn sprite lookups, which are cached in
 * NativeSprites and yield nothing until Valheim's font is loaded. Selectable colours always pass
 * through ApplyColors.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

internal static class NornWidgets
{
    /// <summary>
    /// Palette shared by all widgets. SurfaceAt compares colours against Surface, HeaderSurface,
    /// CardSurface and RaisedSurface to pick native styling, so changing those values also changes
    /// which images receive Valheim sprites.
    /// </summary>
    internal static readonly Color Copper = new Color32(0xB5, 0x80, 0x43, 0xFF);
    internal static readonly Color Gold = new Color32(0xEE, 0xB4, 0x4C, 0xFF);
    internal static readonly Color Amber = new Color32(0xFF, 0xCA, 0x5B, 0xFF);
    internal static readonly Color Pale = new Color32(0xEF, 0xE5, 0xCE, 0xFF);
    internal static readonly Color Muted = new Color32(0xBA, 0xAE, 0x96, 0xFF);
    internal static readonly Color Surface = new Color32(0x27, 0x1D, 0x12, 0xFD);
    internal static readonly Color HeaderSurface = new Color32(0x31, 0x23, 0x15, 0xFF);
    internal static readonly Color CardSurface = new Color32(0x1C, 0x17, 0x10, 0xFF);
    internal static readonly Color RaisedSurface = new Color32(0x4D, 0x36, 0x1B, 0xFF);
    internal static readonly Color Border = new Color32(0x69, 0x4E, 0x27, 0xFF);
    /// <summary>
    /// Sprite cache keyed by sprite name. Only successful lookups are stored, and a destroyed entry
    /// is looked up again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> NativeSprites = new();
    internal static readonly Vector2 TopLeft = new(0f, 1f);

    /// <summary>
    /// Creates a named child on Unity's built-in UI layer (5). SetParent with worldPositionStays
    /// false keeps the default local values instead of preserving a world position.
    /// </summary>
    internal static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.gameObject.layer = 5;
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// A plain cast, so it throws InvalidCastException for a Transform that is not a RectTransform.
    /// </summary>
    internal static RectTransform AsRectTransform(this Transform transform) => (RectTransform)transform;

    /// <summary>
    /// Pins anchors and pivot to the top-left corner and measures y downward. For example, At(rect,
    /// 10, 20, 100, 30) gives anchoredPosition (10, -20) and size 100×30.
    /// </summary>
    internal static void At(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = TopLeft;
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Stretches to the parent with per-side margins. offsetMax is measured from the top-right
    /// corner, so right and top are negated: Fill(r, 26, 40, 26, 10) gives offsetMin (26, 10) and
    /// offsetMax (-26, -40).
    /// </summary>
    internal static void Fill(RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Decorative images default to raycastTarget false so they never swallow clicks. Any other
    /// colour, such as white or Border, stays a flat tint on the default sprite.
    /// </summary>
    internal static Image SurfaceAt(RectTransform rect, Color color, bool interactive = false)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = interactive;
        if (color == Surface) StyleNativePanel(image);
        else if (color == HeaderSurface || color == CardSurface || color == RaisedSurface) StyleNativeInset(image);
        return image;
    }

    /// <summary>Styles an existing Valheim panel with the shared native wood panel background.</summary>
    internal static bool StyleNativePanel(Image? image)
    {
        // Unity's overloaded null check, so a destroyed Image also returns false.
        if (!image) return false;
        var inventory = InventoryGui.instance;
        // First choice is the crafting panel's own "Bkg" image. This works only while InventoryGui
        // exists and its crafting panel is assigned.
        var background = inventory && inventory.m_crafting ? inventory.m_crafting.transform.Find("Bkg") : null;
        var nativeBackground = background ? background.GetComponent<Image>() : null;
        if (nativeBackground && nativeBackground.sprite)
        {
            CopyNativeImage(nativeBackground, image);
            // Overrides the copied colour with the fixed wood tint also used in the sprite
            // fallback below, so both paths look alike.
            image.color = new Color(0.60f, 0.57f, 0.51f, 0.99f);
            return true;
        }

        // Fallback when the inventory panel is unavailable: the named sprite with Jötunn's cached
        // "litpanel" material. Returns false, leaving the image untouched, if the sprite cannot be
        // found yet.
        var sprite = NativeSprite("woodpanel_trophys");
        if (!sprite) return false;
        // overrideSprite takes precedence over sprite in a Unity Image, so it is cleared for the
        // new sprite to show.
        image.overrideSprite = null;
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = 1f;
        image.material = PrefabManager.Cache.GetPrefab<Material>("litpanel");
        image.color = new Color(0.60f, 0.57f, 0.51f, 0.99f);
        return true;
    }

    /// <summary>Styles an existing Valheim panel with the shared native text-field inset background.</summary>
    internal static bool StyleNativeInset(Image? image)
    {
        // Same order as the panel fallback, but with the text-field sprite and the default UI
        // material (null) instead of a lit material.
        if (!image) return false;
        var sprite = NativeSprite("text_field");
        if (!sprite) return false;
        image.overrideSprite = null;
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = 1f;
        image.material = null;
        image.color = new Color(0.70f, 0.62f, 0.49f, 0.94f);
        return true;
    }

    /// <summary>Styles an existing Jötunn/Valheim button without replacing its prefab layout or click handler.</summary>
    internal static bool StyleNativeButton(Button? button)
    {
        // ApplyColors runs only on success. TryStyleNativeButton returns false for a null button,
        // so the null-forgiving use below is sound.
        if (!TryStyleNativeButton(button, out var colors)) return false;
        ApplyColors(button!, colors);
        return true;
    }

    private static bool TryStyleNativeButton(Button? button, out ColorBlock colors)
    {
        // colors starts as the button's current block, so a caller still has a usable block to
        // edit when native styling fails.
        colors = button ? button.colors : default;
        // Native styling needs an Image target graphic. Any other graphic type fails here with the
        // graphic untouched.
        if (!button || button.targetGraphic is not Image graphic) return false;

        var inventory = InventoryGui.instance;
        var craftButton = inventory ? inventory.m_craftButton : null;
        // Requires the crafting button to exist, to use an Image, and for that Image to have a
        // sprite. Otherwise it falls through to the sprite lookup.
        if (craftButton && craftButton.targetGraphic is Image nativeGraphic && nativeGraphic.sprite)
        {
            // Use Valheim's actual crafting-button asset/colors rather than a hand-made copy.
            CopyNativeImage(nativeGraphic, graphic);
            colors = craftButton.colors;
            return true;
        }

        // Second choice is Jötunn's "button" sprite paired with Jötunn's Valheim colour block. If
        // that sprite is also missing, the caller falls back to flat colours.
        var sprite = NativeSprite("button");
        if (!sprite) return false;
        // Each property is written only when it differs, so restyling an already-styled button
        // changes nothing on the graphic.
        if (graphic.sprite != sprite) graphic.sprite = sprite;
        // An override equal to the new sprite is left alone; any other override would hide the
        // sprite and is cleared.
        if (graphic.overrideSprite != sprite) graphic.overrideSprite = null;
        if (graphic.type != Image.Type.Sliced) graphic.type = Image.Type.Sliced;
        if (graphic.pixelsPerUnitMultiplier != 1f) graphic.pixelsPerUnitMultiplier = 1f;
        // Disable only Jötunn's "opaque" tint-material clone; otherwise the native wood asset disappears.
        if (graphic.material != graphic.defaultMaterial) graphic.material = null;
        // White graphic colour lets the ColorBlock tint alone decide the visible shade, because
        // the transition tint is multiplied with it.
        if (graphic.color != Color.white) graphic.color = Color.white;
        colors = GUIManager.Instance.ValheimButtonColorBlock;
        return true;
    }

    /// <summary>
    /// Copies the six visual properties that make up the native look, writing only those that
    /// differ.
    /// </summary>
    private static void CopyNativeImage(Image source, Image target)
    {
        if (target.sprite != source.sprite) target.sprite = source.sprite;
        if (target.overrideSprite != source.overrideSprite) target.overrideSprite = source.overrideSprite;
        if (target.type != source.type) target.type = source.type;
        if (target.pixelsPerUnitMultiplier != source.pixelsPerUnitMultiplier) target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        if (target.material != source.material) target.material = source.material;
        if (target.color != source.color) target.color = source.color;
    }

    /// <summary>Looks up a real Valheim sprite by name, such as "woodpanel_trophys".</summary>
    private static Sprite? NativeSprite(string name)
    {
        // The truthiness check on cached catches sprites destroyed since caching, which are then
        // fetched again.
        if (NativeSprites.TryGetValue(name, out var cached) && cached) return cached;
        if (!GUIManager.Instance.TMP_AveriaSansLibre) return null;   // Valheim's atlas is not loaded yet.

        // A failed lookup is not cached, so later calls retry once assets are available.
        var sprite = GUIManager.Instance.GetSprite(name);
        if (sprite) NativeSprites[name] = sprite;
        return sprite;
    }

    /// <summary>
    /// Produces a single-line label: no wrapping, overflow cut with an ellipsis, no raycast, and
    /// the Norse font when norse is true.
    /// </summary>
    internal static TextMeshProUGUI Text(Transform parent, string name, string value, float size, Color color, bool norse = false)
    {
        var rect = Rect(name, parent);
        // Configure hidden text before activation so TMP does not immediately rebuild with an unset font.
        rect.gameObject.SetActive(false);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = norse ? GUIManager.Instance.TMP_Norse : GUIManager.Instance.TMP_AveriaSansLibre;
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.richText = true;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = TextAlignmentOptions.Left;
        rect.gameObject.SetActive(true);
        return text;
    }

    /// <summary>
    /// Text plus At: a label placed by top-left coordinates.
    /// </summary>
    internal static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Color color, float x, float y, float w, float h, bool norse = false)
    {
        var text = Text(parent, name, value, size, color, norse);
        At(text.rectTransform, x, y, w, h);
        return text;
    }

    /// <summary>
    /// Buttons are always 34 units high. The background starts white and unstyled; StyleButton at
    /// the end gives it the native or fallback look.
    /// </summary>
    internal static Button Button(Transform parent, string name, string value, float x, float y, float w, Action action)
    {
        var rect = Rect(name, parent);
        At(rect, x, y, w, 34f);
        var background = SurfaceAt(rect, Color.white, true);
        var rule = Rect("GoldRule", rect);
        // The rule sits at y 32 with height 2, so it fills the bottom two units of the 34-unit
        // button.
        At(rule, 0f, 32f, w, 2f);
        // Border is not one of the native palette colours, so the rule stays a flat strip.
        SurfaceAt(rule, Border);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        // The panel owns Up/Down focus; normal pointer and controller activation still work.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // The lambda captures action, so it runs on every click. A null action would throw at
        // click time, not here.
        button.onClick.AddListener(() => action());
        var text = Text(rect, "Label", value, 17f, Pale);
        // 9-unit side margins; auto-sizing shrinks long labels from 17 down to 12 before the
        // ellipsis applies.
        Fill(text.rectTransform, 9f, 0f, 9f, 0f);
        text.alignment = TextAlignmentOptions.Center;
        text.enableAutoSizing = true;
        text.fontSizeMin = 12f;
        text.fontSizeMax = 17f;
        StyleButton(button);
        return button;
    }

    /// <summary>Applies Valheim's wood button treatment plus the Weldero accent rule/label colors.</summary>
    internal static void StyleButton(Button? button, bool selected = false, bool danger = false)
    {
        // A null or destroyed button is ignored.
        if (!button) return;
        var usedNativeStyle = TryStyleNativeButton(button, out var colors);
        // Without native styling, the graphic is forced white so the fallback block's normalColor
        // is the exact visible surface colour.
        if (!usedNativeStyle && button.targetGraphic && button.targetGraphic.color != Color.white) button.targetGraphic.color = Color.white;

        if (usedNativeStyle)
        {
            // In the native path these colours multiply the wood sprite. danger is applied after
            // selected, so a button that is both gets the danger tints.
            if (selected) colors.normalColor = new Color(1f, 0.90f, 0.65f);
            if (danger)
            {
                colors.normalColor = new Color(0.94f, 0.59f, 0.46f);
                colors.highlightedColor = new Color(1.18f, 0.77f, 0.59f);
                colors.pressedColor = new Color(0.72f, 0.40f, 0.29f);
            }
            // Selected is a panel/tab state; do not let a normal hover brighten it down to Valheim's white highlight.
            colors.selectedColor = selected ? new Color(1.1f, 0.99f, 0.73f) : colors.highlightedColor;
        }
        else
        {
            // Flat fallback colours. danger again wins over selected, and an unselected button
            // rests on CardSurface.
            colors.normalColor = danger ? new Color32(0x49, 0x28, 0x1E, 0xFF) : selected ? RaisedSurface : CardSurface;
            colors.highlightedColor = danger ? new Color32(0x6E, 0x34, 0x23, 0xFF) : new Color32(0x67, 0x4C, 0x21, 0xFF);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color32(0x46, 0x2D, 0x18, 0xFF);
            colors.disabledColor = new Color32(0x1F, 0x1A, 0x12, 0xFF);
        }
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.12f;
        // ApplyColors skips the write when the block is unchanged, so repeated calls with the same
        // state are cheap.
        ApplyColors(button, colors);

        // Native rows have no accent child; keep it only on fallback custom buttons so it never sits over the sprite.
        var rule = button.transform.Find("GoldRule");
        if (rule && rule.TryGetComponent<Image>(out var ruleGraphic))
        {
            // Written only when the state has to flip: the rule is disabled when native styling is
            // used and enabled otherwise.
            if (ruleGraphic.enabled == usedNativeStyle) ruleGraphic.enabled = !usedNativeStyle;
            // Priority order: non-interactable first, then danger, then selected; the plain state
            // shares Border with the disabled one.
            var ruleColor = !button.interactable ? Border
                : danger ? new Color32(0xDC, 0x81, 0x6B, 0xFF)
                : selected ? Amber
                : Border;
            if (ruleGraphic.color != ruleColor) ruleGraphic.color = ruleColor;
        }

        // Keep the native wood look, but make the action text use the panel's restrained gold/pale hierarchy.
        var text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        var textColor = !button.interactable ? Muted : selected ? Amber : Gold;
        if (text && text.color != textColor) text.color = textColor;
    }

    internal static void Frame(RectTransform parent)
    {
        // A full-size overlay child that holds the fallback border lines.
        var inlay = Rect("SteelFrame", parent);
        // Keep the asset edge outside the panel; a larger inset reads as a second internal border.
        Fill(inlay, 0f, 0f, 0f, 0f);
        inlay.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;   // Framing must never become content.
        // If the parent Image takes the native panel look, the overlay stays empty and no lines
        // are drawn.
        if (parent.TryGetComponent<Image>(out var panel) && StyleNativePanel(panel)) return;
        // Fallback only; the intended asset is Valheim's native woodpanel_trophys panel.
        const float weight = 1f;
        // Each edge is a 1-unit strip. For example, UpperEdge spans anchors (0,1)–(1,1) with
        // offsetMin (0,-1), giving a full-width line one unit tall along the top.
        Edge(inlay, "UpperEdge", TopLeft, Vector2.one, new Vector2(0,-weight), Vector2.zero, Border);
        Edge(inlay, "LowerEdge", Vector2.zero, new Vector2(1,0), Vector2.zero, new Vector2(0,weight), Border);
        Edge(inlay, "LeftEdge", Vector2.zero, TopLeft, Vector2.zero, new Vector2(weight,0), Border);
        Edge(inlay, "RightEdge", new Vector2(1,0), Vector2.one, new Vector2(-weight,0), Vector2.zero, Border);
        // Anchored to the top, inset 20 units from each side and lying between 1 and 2 units below
        // the top, just inside the upper edge.
        Edge(inlay, "CopperInlay", TopLeft, Vector2.one, new Vector2(20,-2), new Vector2(-20,-1), Copper);
    }

    private static void Edge(RectTransform parent, string name, Vector2 min, Vector2 max, Vector2 insetMin, Vector2 insetMax, Color color)
    {
        // Takes raw anchors and offsets. Border and Copper are not native palette colours, so
        // SurfaceAt leaves the strips flat.
        var edge = Rect(name, parent);
        edge.anchorMin = min; edge.anchorMax = max;
        edge.offsetMin = insetMin; edge.offsetMax = insetMax;
        SurfaceAt(edge, color);
    }

    internal static RectTransform BrandMark(Transform parent, float x, float y, float size)
    {
        var rect = Rect("RavenEmblem", parent);
        At(rect, x, y, size, size);
        // White is not a native palette colour, so the image keeps the emblem sprite set next
        // rather than a wood sprite.
        var image = SurfaceAt(rect, Color.white);
        image.sprite = NornBrandAssets.Emblem;
        image.preserveAspect = true;
        // The image is hidden when the emblem sprite is missing, avoiding a blank white square.
        image.enabled = image.sprite;
        return rect;
    }


    /// <summary>Applies Weldero brass colors while remaining on Valheim's native scrollbar layout.</summary>
    internal static void StyleScrollbar(Scrollbar? scrollbar)
    {
        if (!scrollbar) return;
        var background = scrollbar.GetComponent<Image>();
        // Overwrites any earlier tint; for a bar made by AttachScrollbar this leaves the inset
        // sprite with a HeaderSurface tint.
        if (background) background.color = HeaderSurface;
        // Handle graphic forced white so the colour block below shows unaltered.
        if (scrollbar.targetGraphic && scrollbar.targetGraphic.color != Color.white) scrollbar.targetGraphic.color = Color.white;

        var colors = scrollbar.colors;
        colors.normalColor = Border;
        colors.highlightedColor = Copper;
        colors.selectedColor = Amber;
        colors.pressedColor = Amber;
        colors.disabledColor = CardSurface;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.12f;
        ApplyColors(scrollbar, colors);
    }

    /// <summary>Writes Selectable colors without starting a color tween; inactive UI cannot finish tweens.</summary>
    private static void ApplyColors(Selectable selectable, ColorBlock colors)
    {
        // An identical block is not rewritten.
        if (selectable.colors == colors) return;
        // The zero-fade copy is assigned first so the graphic jumps straight to its new state
        // colour. The second assignment then restores the real fade duration for later
        // transitions.
        var instant = colors;
        instant.fadeDuration = 0f;
        selectable.colors = instant;
        selectable.colors = colors;
    }

    /// <summary>Creates a panel; interactive=true centers it and lets it catch pointer input.</summary>
    internal static RectTransform Panel(string name, Transform parent, float width, float height, bool interactive = false)
    {
        // Rect leaves anchors and pivot centred, so width and height are the panel size around
        // that centre.
        var root = Rect(name, parent);
        root.sizeDelta = new Vector2(width, height);
        // A panel that is not interactive keeps the default centred anchors but no position change, and does
        // not block pointer input.
        if (interactive) { root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f); root.anchoredPosition = Vector2.zero; }
        // Surface triggers native panel styling here. Frame then calls StyleNativePanel again on
        // the same Image and, if it succeeds, draws no fallback lines.
        SurfaceAt(root, Surface, interactive);
        Frame(root);
        return root;
    }

    internal static RectTransform Scroll(RectTransform parent, float top, float bottom, out ScrollRect scroll)
    {
        var rect = Rect("Scroll", parent);
        // 26-unit side margins; top and bottom come from the caller.
        Fill(rect, 26f, top, 26f, bottom);
        scroll = rect.gameObject.AddComponent<NornScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        // Valheim's list controls clear their linear velocity on release; Unity's traveling drift was the
        // identified overshoot source in the Building tab's mouse wheel.
        scroll.inertia = false;
        // 96 units per wheel step, clamped so the list never scrolls past its ends.
        scroll.scrollSensitivity = 96f;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        var viewport = Rect("Viewport", rect);
        Fill(viewport);
        // An invisible but raycast-enabled image: it defines the mask shape and receives pointer
        // drag and wheel input over empty areas.
        SurfaceAt(viewport, Color.white, true);
        viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var content = Rect("Content", viewport);
        // Content stretches horizontally from the top edge, with its pivot at the top so added
        // rows grow it downward.
        content.anchorMin = TopLeft;
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;
        var list = content.gameObject.AddComponent<VerticalLayoutGroup>();
        // Wider vertical rhythm improves hover/press separation between neighbouring upgrade rows.
        list.spacing = 9f;
        list.padding = new RectOffset(4, 4, 4, 12);   // Generous breathing room below the row resting on the border.
        // The layout group sizes every row. Rows fill the width but keep their preferred heights.
        list.childControlWidth = list.childControlHeight = true;
        list.childForceExpandWidth = true;
        list.childForceExpandHeight = false;
        // Content height tracks the rows' preferred total, which gives the ScrollRect its scroll
        // range.
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = viewport;
        scroll.content = content;
        // Callers parent their rows into the returned content.
        return content;
    }

    /// <summary>Adds an 8px scroll-range indicator beside the viewport without replacing the existing scroller.</summary>
    internal static void AttachScrollbar(ScrollRect? scroll)
    {
        // Returns early when a scrollbar is already attached, so a second call adds nothing.
        if (!scroll || !scroll.viewport || scroll.verticalScrollbar) return;
        const float width = 8f;
        // Reserve a fixed gutter beside the readable width for the bar.
        scroll.viewport.offsetMax = new Vector2(-width * 2f, scroll.viewport.offsetMax.y);
        var bar = Rect("ReadingScrollbar", scroll.transform);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = Vector2.one;
        // Anchored to the right edge: 8 units wide and inset 1 unit at top and bottom.
        bar.offsetMin = new Vector2(-width, 1f);
        bar.offsetMax = new Vector2(0f, -1f);
        SurfaceAt(bar, HeaderSurface, true);
        var area = Rect("SlidingArea", bar);
        Fill(area, 1f, 1f, 1f, 1f);
        var handle = Rect("Handle", area);
        Fill(handle);
        var graphic = SurfaceAt(handle, Color.white, true);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = graphic;
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        scroll.verticalScrollbar = scrollbar;
        // AutoHide hides the bar whenever the content fits inside the viewport.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        StyleScrollbar(scrollbar);
    }

    /// <summary>
    /// Multi-line text: wraps, lets extra lines overflow for the layout to measure, and uses Pale
    /// when no colour is given.
    /// </summary>
    internal static TextMeshProUGUI Paragraph(RectTransform content, string name, string value, float size = 17f, Color? color = null)
    {
        var text = Text(content, name, value, size, color ?? Pale);
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.TopLeft;
        return text;
    }

    /// <summary>Vertically laid-out content container; the left accent is reserved for selected/rarity emphasis.</summary>
    internal static RectTransform Card(Transform parent, string name, Color? accent = null)
    {
        var card = Rect(name, parent);
        SurfaceAt(card, CardSurface);
        var layout = card.gameObject.AddComponent<VerticalLayoutGroup>();
        // The 16-unit left padding leaves room for the 2-unit accent strip along the left edge.
        layout.padding = new RectOffset(16, 14, 12, 12);
        layout.spacing = 6f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        var rule = Rect("Accent", card);
        // After Fill, anchors run from (0,0) to (0,1); sizeDelta (2,0) then makes a 2-unit-wide
        // strip covering the full height at the left edge.
        Fill(rule); rule.anchorMax = TopLeft; rule.pivot = new Vector2(0, 0.5f); rule.sizeDelta = new Vector2(2, 0); rule.anchoredPosition = Vector2.zero;
        // Ignored by the layout group, so the accent never becomes a row or shifts the content.
        rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        SurfaceAt(rule, accent ?? Border);
        return card;
    }

    /// <summary>
    /// Case-insensitive match. Unrecognised names get the final default colour, and a null element
    /// throws on ToLowerInvariant.
    /// </summary>
    internal static Color ElementColor(string element) => element.ToLowerInvariant() switch
    {
        "fire" => new Color(1f,0.24f,0.16f),
        "frost" => new Color(0.35f,0.82f,1f),
        "lightning" => new Color(0.85f,0.58f,1f),
        "poison" => new Color(0.56f,0.93f,0.26f),
        "spirit" => new Color(1f,0.9f,0.58f),
        _ => new Color(1f,0.73f,0.32f),
    };
}
