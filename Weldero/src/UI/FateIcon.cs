/*
 * Tints the background image of inventory-style slots with a colour derived from a Fateprint rank,
 * adding one FateIcon component to each owner the first time it is shown with a nonzero rank.
 * Show, ShowSlot and ShowRevealSlot all go through ApplySlot, which binds the component to the
 * backdrop that FindBackground locates, works out a target colour through TargetColor, Tint and
 * VisibleState, and has Render write it, either at once or over a 0.32 second fade. Update repeats
 * this every frame. Before each write, ReadNativeChanges compares the backdrop with the last
 * colour written here, so a colour set by the game is adopted as the new native one. Restore only
 * puts back values that still equal what was written. StyleNativeSlotBackground copies the game's
 * slot look onto other owners and records their equipped tone; Shutdown restores and destroys
 * every live component and empties the static tables.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Weldero.Core;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Weldero.UI;

/// <summary>Tints one cloned inventory slot's native background by Fate rank.</summary>
public sealed class FateIcon : MonoBehaviour
{
    /// <summary>
    /// Weak map from owner to its component. An entry outlives a destroyed component while its
    /// owner lives, so ApplySlot checks for that case.
    /// </summary>
    private static ConditionalWeakTable<GameObject, FateIcon> Icons = new ConditionalWeakTable<GameObject, FateIcon>();
    /// <summary>
    /// Strong list of every component created here, so Shutdown can reach them; OnDestroy removes
    /// entries.
    /// </summary>
    private static readonly List<FateIcon> Live = new List<FateIcon>();
    /// <summary>
    /// Equipped tones for owners styled by StyleNativeSlotBackground. TargetColor also treats the
    /// presence of an entry as marking a styled summary owner.
    /// </summary>
    private static ConditionalWeakTable<GameObject, NativeTone> NativeTones = new ConditionalWeakTable<GameObject, NativeTone>();

    /// <summary>Whether rank reveals animate. Maintained by <see cref="FateUi"/>.</summary>
    public static bool AnimatedBackgrounds = true;
    /// <summary>Whether colour changes snap instead of animating. Maintained by <see cref="FateUi"/>.</summary>
    public static bool ReducedMotion;
    /// <summary>Whether this build can show its separate count. Maintained by <see cref="FateUi"/>.</summary>
    public static bool ShowPerkCount;

    private Image _background, _original;
    private Button _button;
    private ColorBlock _nativeButtonColors, _writtenButtonColors;
    private Color _equippedTone;
    private bool _hasButtonWritten;
    /// <summary>
    /// _nativeColor is the game's own backdrop colour, and _writtenColor is the last colour Render
    /// wrote. Comparing the live colour with _writtenColor is how this class tells its own writes
    /// from the game's.
    /// </summary>
    private Color _nativeColor, _writtenColor, _fromColor, _targetColor;
    private bool _hasWritten, _transition;
    private float _transitionAt;
    private int _rank;

    internal static void Show(InventoryElement element, Fateprint fate)
    {
        if (element && element.m_icon) ShowSlot(element.gameObject, element.m_icon, fate);
    }

    /// <summary>Tints another owner's backdrop, leaving the diegetic item art isolated from UI state.</summary>
    internal static void ShowSlot(GameObject owner, Image original, Fateprint fate, RectTransform? durability = null)
    {
        ApplySlot(owner, original, fate, false);
    }

    internal static void ShowRevealSlot(GameObject owner, Image original, Fateprint fate, bool animate)
        => ApplySlot(owner, original, fate, animate);

    private static void ApplySlot(GameObject owner, Image original, Fateprint fate, bool animate)
    {
        if (owner == null || original == null) return;
        FateIcon? icon;
        // Unity's == reports a destroyed component as null. The stale entry is removed because
        // ConditionalWeakTable.Add throws on a key that is already present.
        if (Icons.TryGetValue(owner, out icon) && icon == null) { Icons.Remove(owner); icon = null; }
        if (icon == null)
        {
            // No component is created for a null fate or rank 0. An existing component still goes
            // on, takes rank 0 and restores.
            if (fate == null || fate.Rank == 0) return;
            icon = owner.AddComponent<FateIcon>();
            Icons.Add(owner, icon);
            Live.Add(icon);
        }
        icon.Bind(original);
        // The previous rank is kept so that a reveal animates only when the rank actually changes.
        var was = icon._rank;
        icon._rank = fate != null ? fate.Rank : 0;
        // A pooled row may stop being an equipped-strip source without being destroyed.
        if (icon._rank == 0 || !original.enabled || !original.gameObject.activeSelf) { icon.Restore(); return; }
        if (icon._background == null) return;
        icon.ReadNativeChanges();
        icon._targetColor = icon.TargetColor();
        if (animate && AnimatedBackgrounds && !ReducedMotion && was != icon._rank)
        {
            icon._fromColor = icon._background.color;
            icon._transitionAt = Time.unscaledTime;
            icon._transition = true;
        }
        else if (!animate || ReducedMotion || !AnimatedBackgrounds)
        {
            // This is reached when animation is off or not requested. When animate is true, motion
            // is allowed and the rank is unchanged, neither branch runs, so a reveal already in
            // flight keeps fading.
            icon._transition = false;
        }
        icon.Render(Time.unscaledTime);
    }

    private void Bind(Image original)
    {
        // Rebinding to the same item art is a no-op. A different original first restores the old
        // backdrop so it is not left tinted.
        if (_original == original && _background != null) return;
        Restore();
        _original = original; _background = FindBackground(gameObject, original);
        if (_background == null) return;
        // Read before any write here, so it holds the game's colour.
        _nativeColor = _background.color;
        // Only a colour-tint button that drives this backdrop is tinted along with it.
        _button = gameObject.GetComponent<Button>();
        if (_button != null && (_button.targetGraphic != _background || _button.transition != Selectable.Transition.ColorTint))
            _button = null;
        if (_button != null) _nativeButtonColors = _button.colors;
        _equippedTone = EquippedTone(gameObject, _nativeColor);
    }

    /// <summary>
    /// Search order is the owner's own Image, then a child named bkg, Bkg, background or
    /// Background, then the Button's target under the owner. Each candidate is skipped if it is the
    /// item art, and the method returns null instead of tinting the item art.
    /// </summary>
    internal static Image? FindBackground(GameObject owner, Image original)
    {
        if (owner == null || original == null) return null;
        var own = owner.GetComponent<Image>();
        if (own != null && own != original) return own;
        foreach (var name in new[] { "bkg", "Bkg", "background", "Background" })
        {
            var t = owner.transform.Find(name);
            var img = t != null ? t.GetComponent<Image>() : null;
            if (img != null && img != original) return img;
        }
        var button = owner.GetComponent<Button>();
        var target = button != null ? button.targetGraphic as Image : null;
        if (target != null && target != original && target.transform.IsChildOf(owner.transform))
        {
            // A button target that is a state highlight is not a backdrop.
            var state = target.name.ToLowerInvariant();
            if (state == "selected" || state == "equiped" || state == "equipped" ||
                state == "queued" || state == "dropfocus")
                return null;
            return target;
        }
        return null;
    }

    /// <summary>Copies the native slot's own backdrop into an equipped-strip owner.</summary>
    internal static bool StyleNativeSlotBackground(GameObject owner)
    {
        var dest = owner != null ? owner.GetComponent<Image>() : null;
        if (dest == null) return false;
        // The egg toolbar can construct before InventoryGrid.Awake has copied its
        // prefab. The live inventory may be closed, so inspect the scene too.
        var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
        if (grid == null || grid.m_elementPrefab == null)
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<InventoryGrid>())
                if (candidate.m_elementPrefab != null) { grid = candidate; break; }
        }
        if (grid == null || grid.m_elementPrefab == null) return false;
        // The element prefab is used as the model of a native slot; its item icon comes from
        // InventoryElement or, failing that, a child named icon.
        var prefab = grid.m_elementPrefab;
        var element = prefab.GetComponent<InventoryElement>();
        var icon = element != null ? element.m_icon : prefab.transform.Find("icon")?.GetComponent<Image>();
        if (icon == null) return false;
        var background = FindBackground(prefab, icon);
        if (background == null || background == dest) return false;
        dest.sprite = background.sprite;
        dest.overrideSprite = background.overrideSprite;
        dest.type = background.type;
        dest.material = background.material;
        dest.color = background.color;
        dest.preserveAspect = background.preserveAspect;
        dest.fillCenter = background.fillCenter;
        dest.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
        // Add throws on an existing key, so any earlier tone is removed first; Remove does nothing
        // when the key is absent.
        NativeTones.Remove(owner);
        NativeTones.Add(owner, new NativeTone { Equipped = EquippedTone(prefab, background.color) });
        // The template's clickable root retains native hover. A non-interactive
        // summary shows the requested selected tone without dimming or flashing.
        var ownerButton = owner.GetComponent<Button>();
        // An owner with its own Button gets the native slot's colour block, so hover and press
        // behave like a native slot.
        if (ownerButton != null && element != null && element.m_button != null)
        {
            ownerButton.colors = element.m_button.colors;
        }
        else if (ownerButton == null && element != null && element.m_button != null)
        {
            // Without a Button, the native normal tint is baked into the image colour instead. For
            // example, normalColor 0.8 grey with multiplier 1 scales each channel of dest by 0.8.
            dest.color *= element.m_button.colors.normalColor * element.m_button.colors.colorMultiplier;
        }
        var rule = owner.transform.Find("GoldRule");
        if (rule != null) rule.gameObject.SetActive(false);
        return true;
    }

    /// <summary>
    /// Prefers a tone recorded by StyleNativeSlotBackground, then the colour of an equiped or
    /// equipped child image, then the given fallback.
    /// </summary>
    private static Color EquippedTone(GameObject owner, Color fallback)
    {
        NativeTone native;
        if (NativeTones.TryGetValue(owner, out native)) return native.Equipped;
        var slot = owner.transform.Find("equiped") ?? owner.transform.Find("equipped");
        var image = slot != null ? slot.GetComponent<Image>() : null;
        return image != null ? image.color : fallback;
    }


    private void ApplyButtonTint()
    {
        if (_button == null || _button.targetGraphic != _background ||
            _button.transition != Selectable.Transition.ColorTint) return;
        var current = _button.colors;
        // Accept a new ordinary native live tint, but reclaim ours if another
        // equipped-strip copy or native refresh has just reverted this component.
        if (_hasButtonWritten && current != _writtenButtonColors)
        {
            if (current.normalColor != _writtenButtonColors.normalColor) _nativeButtonColors.normalColor = current.normalColor;
            if (current.highlightedColor != _writtenButtonColors.highlightedColor)
                _nativeButtonColors.highlightedColor = current.highlightedColor;
            if (current.pressedColor != _writtenButtonColors.pressedColor) _nativeButtonColors.pressedColor = current.pressedColor;
            if (current.selectedColor != _writtenButtonColors.selectedColor)
                _nativeButtonColors.selectedColor = current.selectedColor;
            if (current.disabledColor != _writtenButtonColors.disabledColor)
                _nativeButtonColors.disabledColor = current.disabledColor;
            if (current.colorMultiplier != _writtenButtonColors.colorMultiplier)
                _nativeButtonColors.colorMultiplier = current.colorMultiplier;
            if (current.fadeDuration != _writtenButtonColors.fadeDuration)
                _nativeButtonColors.fadeDuration = current.fadeDuration;
        }
        else if (!_hasButtonWritten)
            _nativeButtonColors = current;

        // Each state colour is mapped through VisibleState with the equipped tone; colorMultiplier
        // and fadeDuration stay native.
        var tinted = _nativeButtonColors;
        tinted.normalColor = VisibleState(_nativeButtonColors.normalColor, _equippedTone);
        tinted.highlightedColor = VisibleState(_nativeButtonColors.highlightedColor, _equippedTone);
        tinted.pressedColor = VisibleState(_nativeButtonColors.pressedColor, _equippedTone);
        tinted.selectedColor = VisibleState(_nativeButtonColors.selectedColor, _equippedTone);
        tinted.disabledColor = VisibleState(_nativeButtonColors.disabledColor, _equippedTone);
        // The block is assigned only when it differs from the current one.
        if (current != tinted) _button.colors = tinted;
        _writtenButtonColors = tinted; _hasButtonWritten = true;
    }

    private Color TargetColor()
    {
        // A styled summary owner without a Button has no state tint of its own, so its native
        // colour is first passed through VisibleState, as a button would show it.
        var source = _button == null && NativeTones.TryGetValue(gameObject, out _)
            ? VisibleState(_nativeColor, _equippedTone)
            : _nativeColor;
        return Tint(source, FateUi.ColorOf(_rank));
    }

    /// <summary>Keeps the equipped slot's selected luminance and empty metal hue.</summary>
    internal static Color VisibleState(Color native, Color equipped)
    {
        // Maps each native channel from 0 to 1 onto the range from peak times alpha up to peak of
        // the equipped tone, and keeps the native alpha. For equipped (0.6, 0.5, 0.4, 0.5): peak
        // is 0.6 and darkest is 0.3, so a native r of 0.5 becomes 0.45.
        float peak = Mathf.Max(equipped.r, Mathf.Max(equipped.g, equipped.b));
        float darkest = peak * equipped.a;
        return new Color(
            Mathf.Lerp(darkest, peak, native.r),
            Mathf.Lerp(darkest, peak, native.g),
            Mathf.Lerp(darkest, peak, native.b), native.a);
    }

    /// <summary>Tints native background chroma by rarity without copying its palette.</summary>
    internal static Color Tint(Color native, Color rarity)
    {
        // Scale the rarity hue to the native brightness, then blend most of the way toward it.
        float nativeLift = Mathf.Max(native.r, Mathf.Max(native.g, native.b));
        float rarityPeak = Mathf.Max(rarity.r, Mathf.Max(rarity.g, rarity.b));
        // For a rarity colour with a peak at or below 0.0001, such as black, the native colour is
        // returned unchanged. For native (0.4, 0.3, 0.2) and rarity (1, 0.5, 0), intended is (0.4,
        // 0.2, 0), and an 82% blend gives (0.4, 0.218, 0.036).
        var intended = rarityPeak > 0.0001f
            ? new Color(rarity.r / rarityPeak * nativeLift,
                rarity.g / rarityPeak * nativeLift, rarity.b / rarityPeak * nativeLift, native.a)
            : native;
        var color = Color.Lerp(native, intended, 0.82f);
        color.a = native.a;
        return color;
    }

    private void ReadNativeChanges()
    {
        // If the backdrop still shows the colour written here, nothing changed. Otherwise the game
        // set a new colour, which becomes native; the written flag clears so Restore will not
        // overwrite it.
        if (_background == null || (_hasWritten && _background.color == _writtenColor)) return;
        _nativeColor = _background.color; _hasWritten = false;
    }

    private void Render(float time)
    {
        if (_background == null || _rank == 0) return;
        ApplyButtonTint();
        // Eases over 0.32 seconds of unscaled time, so a zero timeScale does not stall it. At 0.16
        // seconds the clamp gives 0.5 and SmoothStep gives 0.5.
        float age = _transition && !ReducedMotion && AnimatedBackgrounds
            ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((time - _transitionAt) / 0.32f))
            : 1f;
        // When not transitioning, age is 1, so _fromColor has no effect.
        var color = Color.Lerp(_fromColor, _targetColor, age);
        color.a = _nativeColor.a;
        // Recording the written colour lets ReadNativeChanges and Restore recognise this
        // component's own write.
        _background.color = _writtenColor = color; _hasWritten = true;
        if (age >= 1f) _transition = false;
    }

    private void Update()
    {
        // After the first Restore the written flags are cleared, so later calls while hidden
        // change nothing.
        if (_rank == 0 || _original == null || !_original.enabled || !_original.gameObject.activeInHierarchy)
        { Restore(); return; }
        if (_background == null)
        {
            // Searches again when the bound backdrop has been destroyed, because Bind's early
            // return requires a live backdrop.
            Bind(_original);
            if (_background == null) return;
        }
        ReadNativeChanges();
        _targetColor = TargetColor(); Render(Time.unscaledTime);
    }

    private void Restore()
    {
        // Do not replace a live native drag, select, or power-warmup tint.
        if (_background != null && _hasWritten && _background.color == _writtenColor)
            _background.color = _nativeColor;
        // Each button state is restored only if it still holds the value written here, so a state
        // changed by the game is kept.
        if (_button != null && _hasButtonWritten)
        {
            var current = _button.colors;
            if (current.normalColor == _writtenButtonColors.normalColor)
                current.normalColor = _nativeButtonColors.normalColor;
            if (current.highlightedColor == _writtenButtonColors.highlightedColor)
                current.highlightedColor = _nativeButtonColors.highlightedColor;
            if (current.pressedColor == _writtenButtonColors.pressedColor)
                current.pressedColor = _nativeButtonColors.pressedColor;
            if (current.selectedColor == _writtenButtonColors.selectedColor)
                current.selectedColor = _nativeButtonColors.selectedColor;
            if (current.disabledColor == _writtenButtonColors.disabledColor)
                current.disabledColor = _nativeButtonColors.disabledColor;
            _button.colors = current;
        }
        _hasButtonWritten = _hasWritten = false;
        _transition = false;
    }

    private void OnDisable() { Restore(); }
    /// <summary>
    /// The Icons entry stays behind and is cleared by ApplySlot the next time that owner is shown.
    /// </summary>
    private void OnDestroy() { Restore(); Live.Remove(this); }
    public static void Shutdown()
    {
        // Iterates a copy because OnDestroy also removes entries from Live.
        foreach (var live in Live.ToArray())
            if (live != null) { live.Restore(); UnityEngine.Object.Destroy(live); }
        // The tables are replaced with empty ones, so every owner loses its component and tone
        // entries.
        Live.Clear(); Icons = new ConditionalWeakTable<GameObject, FateIcon>();
        NativeTones = new ConditionalWeakTable<GameObject, NativeTone>();
    }

    /// <summary>
    /// ConditionalWeakTable values must be reference types, so the Color struct is wrapped in this
    /// class.
    /// </summary>
    private sealed class NativeTone { internal Color Equipped; }
}
