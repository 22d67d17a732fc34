/*
 * A loading strip whose hierarchy of images and custom graphics is built in the constructor,
 * placed by Layout, and repainted by TickVisual. The host calls Set, Impact, ShowSuccess or
 * Finish; each one updates the active, success and finishing flags and repaints immediately. A
 * lifecycle component on Root also repaints every LateUpdate using unscaled time, suspends on
 * disable and disposes on destroy. BindChargeRegion can add a larger emblem inside a host region,
 * and TickHero fades it with progress while charging before any count is banked. A finish plays a
 * 1.2-second exit and then calls Reset, which hides everything.
 */
using System;
using Weldero.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Presentation-only forge loader. It holds no gameplay state; the host supplies
/// progress, the visible count and the outcome.
/// </summary>
public sealed class ForgeRollLoadingVisual : IDisposable
{
    private static readonly Color Success = new Color(0.57f, 0.87f, 0.59f);
    private static readonly Color Failed = new Color(0.98f, 0.39f, 0.33f);

    private readonly RectTransform _mark;
    private readonly Image _base;
    private readonly Image _heat;
    private readonly CanvasGroup _visibility;
    private readonly ForgeLoadingOrnament _ornament;

    /// <summary>
    /// These fields stay null until BindChargeRegion runs, and TickHero skips its work until they
    /// exist.
    /// </summary>
    private RectTransform _chargeRegion;
    private RectTransform _hero;
    private Image _heroBase;
    private Image _heroHeat;
    private CanvasGroup _heroGroup;
    private ForgeChargeHaloGraphic _heroHalo;
    private ForgeRollMetalLightGraphic _heroLight;
    private float _heroHeatAmount;
    private float _progress;
    private float _finishedAt;
    /// <summary>
    /// Negative infinity makes the flash term clamp to 0 until Impact records a real time.
    /// </summary>
    private float _impactAt = float.NegativeInfinity;
    private int _count;
    private bool _active;
    private bool _success;
    private bool _finishing;
    private bool _maximum;
    private bool _disposed;

    public RectTransform Root { get; }
    public TextMeshProUGUI Label { get; }
    /// <summary>
    /// Unity's own truthiness makes a destroyed Root read as inactive rather than throwing.
    /// </summary>
    public bool Active => Root && Root.gameObject.activeSelf;

    public ForgeRollLoadingVisual(RectTransform parent)
    {
        // Root starts hidden; only Set, ShowSuccess and Finish show it.
        Root = NornWidgets.Rect("ForgeRavenLoading", parent);
        Root.gameObject.SetActive(false);
        NornWidgets.SurfaceAt(Root, NornWidgets.CardSurface, false);

        // The canvas group fades the strip during a finish and lets input pass through.
        _visibility = Root.gameObject.AddComponent<CanvasGroup>();
        _visibility.interactable = false;
        _visibility.blocksRaycasts = false;

        var channel = NornWidgets.Rect("EmberChannel", Root);
        NornWidgets.Fill(channel, 0f, 0f, 0f, 0f);
        _ornament = channel.gameObject.AddComponent<ForgeLoadingOrnament>();
        _ornament.raycastTarget = false;

        _mark = NornWidgets.Rect("RavenHammer", Root);
        var baseRegion = NornWidgets.Rect("ForgedMetal", _mark);
        NornWidgets.Fill(baseRegion, 0f, 0f, 0f, 0f);
        _base = baseRegion.gameObject.AddComponent<Image>();
        _base.sprite = NornBrandAssets.Emblem;
        _base.preserveAspect = true;
        _base.raycastTarget = false;
        // This is a second copy of the emblem sprite, filled from the bottom up. Its fillAmount
        // follows the displayed progress.
        var heatRegion = NornWidgets.Rect("EmberFill", _mark);
        NornWidgets.Fill(heatRegion, 0f, 0f, 0f, 0f);
        _heat = heatRegion.gameObject.AddComponent<Image>();
        _heat.sprite = _base.sprite;
        _heat.preserveAspect = true;
        _heat.raycastTarget = false;
        _heat.type = Image.Type.Filled;
        _heat.fillMethod = Image.FillMethod.Vertical;
        _heat.fillOrigin = (int)Image.OriginVertical.Bottom;

        Label = NornWidgets.Text(Root, "ForgingCaption", "Forging…", 14f, NornWidgets.Gold, false);
        Label.enableAutoSizing = true;
        Label.fontSizeMin = 11f;
        Label.fontSizeMax = 14f;

        // The component hooks per-frame repainting and teardown onto Root's lifetime.
        var lifecycle = Root.gameObject.AddComponent<ForgeLoadingLifecycle>();
        lifecycle.Owner = this;
    }

    public void BindChargeRegion(RectTransform freeRegion)
    {
        // Binding the same region again does nothing. A new region destroys the previous emblem
        // and builds a fresh one.
        if (_disposed || !freeRegion || _chargeRegion == freeRegion)
        {
            return;
        }
        if (_hero)
        {
            UnityEngine.Object.Destroy(_hero.gameObject);
        }

        _chargeRegion = freeRegion;
        _hero = NornWidgets.Rect("ForgeChargeEmblem", freeRegion);
        _hero.gameObject.SetActive(false);
        // Center anchors make TickHero's size and position relative to the middle of the region.
        _hero.anchorMin = _hero.anchorMax = _hero.pivot = new Vector2(0.5f, 0.5f);
        _heroGroup = _hero.gameObject.AddComponent<CanvasGroup>();
        _heroGroup.interactable = false;
        _heroGroup.blocksRaycasts = false;

        var haloRegion = NornWidgets.Rect("HeatedRuneHalo", _hero);
        // The halo extends 13 units beyond the emblem on every side.
        NornWidgets.Fill(haloRegion, -13f, -13f, -13f, -13f);
        _heroHalo = haloRegion.gameObject.AddComponent<ForgeChargeHaloGraphic>();
        _heroHalo.raycastTarget = false;

        var baseRegion = NornWidgets.Rect("RavenHammer", _hero);
        NornWidgets.Fill(baseRegion, 0f, 0f, 0f, 0f);
        _heroBase = baseRegion.gameObject.AddComponent<Image>();
        _heroBase.sprite = _base.sprite;
        _heroBase.preserveAspect = true;
        _heroBase.raycastTarget = false;
        var heatRegion = NornWidgets.Rect("RavenEmberFill", _hero);
        NornWidgets.Fill(heatRegion, 0f, 0f, 0f, 0f);
        _heroHeat = heatRegion.gameObject.AddComponent<Image>();
        _heroHeat.sprite = _base.sprite;
        _heroHeat.preserveAspect = true;
        _heroHeat.raycastTarget = false;
        _heroHeat.type = Image.Type.Filled;
        _heroHeat.fillMethod = Image.FillMethod.Vertical;
        _heroHeat.fillOrigin = (int)Image.OriginVertical.Bottom;

        // The light is clipped to the emblem's silhouette.
        var lightMask = NornWidgets.Rect("ForgedRavenSilhouette", _hero);
        NornWidgets.Fill(lightMask, 0f, 0f, 0f, 0f);
        var maskImage = lightMask.gameObject.AddComponent<Image>();
        maskImage.sprite = _base.sprite;
        maskImage.preserveAspect = true;
        maskImage.raycastTarget = false;
        var mask = lightMask.gameObject.AddComponent<Mask>();
        // The mask sprite only clips the light graphic and is not drawn itself.
        mask.showMaskGraphic = false;
        var lightRegion = NornWidgets.Rect("ForgedRavenLight", lightMask);
        NornWidgets.Fill(lightRegion, 0f, 0f, 0f, 0f);
        _heroLight = lightRegion.gameObject.AddComponent<ForgeRollMetalLightGraphic>();
        _heroLight.raycastTarget = false;
    }

    public void Layout(float x, float y, float width, float height)
    {
        if (_disposed || !Root)
        {
            return;
        }
        // The strip is at least 80 by 32. The mark is the height minus 8, clamped to 26–44: height
        // 40 gives 32, height 60 gives 44, and height 20 gives 26.
        NornWidgets.At(Root, x, y, Mathf.Max(80f, width), Mathf.Max(32f, height));
        float mark = Mathf.Clamp(height - 8f, 26f, 44f);
        NornWidgets.At(_mark, 8f, (height - mark) * 0.5f, mark, mark);
        _mark.pivot = new Vector2(0.5f, 0.5f);
        // The pivot changes to the center, so the position is reset to the mark's middle, which
        // lets it scale about that point. The same point is passed to the ornament.
        _mark.anchoredPosition = new Vector2(8f + mark * 0.5f, -height * 0.5f);
        NornWidgets.At(Label.rectTransform, mark + 19f, 3f,
            Mathf.Max(20f, width - mark - 29f), Mathf.Max(16f, height * 0.56f));
        _ornament.MarkCenter = new Vector2(8f + mark * 0.5f, -height * 0.5f);
        _ornament.MarkRadius = mark * 0.52f;
        _ornament.ChannelStart = mark + 20f;
    }

    public void Set(float progress, int visibleCount, bool active, bool completing = false)
    {
        if (_disposed || !Root)
        {
            return;
        }
        // NaN becomes 0, progress is clamped to [0,1], and the count is clamped to [0,12].
        _progress = float.IsNaN(progress) ? 0f : Mathf.Clamp01(progress);
        _count = Math.Max(0, Math.Min(12, visibleCount));
        _active = active;
        // Going active clears any outcome, which cancels a running finish or success display.
        if (active)
        {
            _finishing = _success = false;
            Label.text = "Forging…";
        }
        // An inactive call hides the strip only when no finish or success is showing.
        if (!_active && !_finishing && !_success)
        {
            Root.gameObject.SetActive(false);
            return;
        }
        Root.gameObject.SetActive(true);
        // The strip repaints now instead of waiting for the next LateUpdate.
        TickVisual(Time.unscaledTime);
    }

    /// <summary>Starts the impact pulse for the given visible count.</summary>
    public void Impact(int count)
    {
        if (_disposed)
        {
            return;
        }
        _count = Math.Max(0, Math.Min(12, count));
        // The timestamp starts the flash decay that TickVisual computes.
        _impactAt = Time.unscaledTime;
        TickVisual(_impactAt);
    }

    public void ShowSuccess(int count)
    {
        if (_disposed || !Root)
        {
            return;
        }
        _active = false;
        _finishing = false;
        _success = true;
        _count = Math.Max(0, Math.Min(12, count));
        // Success shows full progress whatever value was passed before.
        _progress = 1f;
        Label.text = "Success";
        Root.gameObject.SetActive(true);
        TickVisual(Time.unscaledTime);
    }

    public void Finish(bool max)
    {
        if (_disposed || !Root)
        {
            return;
        }
        _active = false;
        _success = false;
        _finishing = true;
        _maximum = max;
        // _finishedAt is the zero point of the timed exit.
        _finishedAt = Time.unscaledTime;
        Label.text = max ? "Success · maximum +12" : "Failed · no further perk";
        Root.gameObject.SetActive(true);
        TickVisual(_finishedAt);
    }

    internal void TickVisual(float now)
    {
        // Nothing is painted while hidden; activating the strip and calling again repaints it.
        if (_disposed || !Root || !Root.gameObject.activeInHierarchy)
        {
            return;
        }
        // Either reduced-motion flag turns off flash, hammer and ornament animation.
        bool reduced = FateIcon.ReducedMotion || Weldero.Visuals.FateVisuals.Reduced;
        float age = Mathf.Max(0f, now - _finishedAt);
        if (_finishing && age >= 1.2f)
        {
            Reset();
            return;
        }
        // Alpha stays at 1 until 0.8 s into a finish, then smooths to 0 by 1.2 s. At 1.0 s the
        // ramp is 0.5, which smoothsteps to an alpha of 0.5.
        _visibility.alpha = _finishing
            ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.8f) / 0.4f))
            : 1f;
        // A maximum finish stays full. A failed finish drains from 1 to 0 over 0.65 s, so at 0.325
        // s it shows 0.5.
        float displayed = _finishing
            ? (_maximum ? 1f : Mathf.Clamp01(1f - age / 0.65f))
            : (_success ? 1f : _progress);
        // A clear tint means no outcome recolouring is applied.
        Color stateTint = _success || (_finishing && _maximum) ? Success :
            _finishing ? Failed :
            Color.clear;
        // The flash is 1 at impact and decays quadratically to 0 after 0.42 s. At 0.21 s it is
        // 0.5², or 0.25.
        float flash = reduced
            ? 0f
            : Mathf.Pow(Mathf.Clamp01(1f - (now - _impactAt) / 0.42f), 2f);
        float hammer = reduced ? 0f : Mathf.Sin(now * 4.5f) * 0.025f * displayed;
        // A count of 12 adds up to 0.111 of flash scale. The hammer wobble adds up to ±0.025 times
        // the displayed progress.
        _mark.localScale = Vector3.one * (1f + flash * (0.075f + _count * 0.003f) + hammer);
        _base.color = Color.Lerp(new Color(0.47f, 0.43f, 0.37f, 0.8f),
            new Color(1f, 0.91f, 0.73f, 1f), displayed);
        _heat.fillAmount = displayed;
        _heat.color = new Color(1f, 0.49f + flash * 0.12f, 0.13f, displayed * 0.65f);
        // An outcome replaces the ember colour and pulls the base 35% toward the tint.
        if (stateTint.a > 0f)
        {
            _heat.color = new Color(stateTint.r, stateTint.g, stateTint.b, displayed * 0.65f);
            _base.color = Color.Lerp(_base.color, stateTint, 0.35f);
        }
        Label.color = stateTint.a > 0f ? stateTint : NornWidgets.Gold;
        // The ornament state falls from 1 to 0 over the 1.2-second finish.
        float ornamentState = _finishing ? Mathf.Clamp01(1f - age / 1.2f) : 1f;
        // Under reduced motion the ornament receives time 0 and is disabled.
        _ornament.SetState(displayed, _count, reduced ? 0f : now, flash,
            ornamentState, !reduced && (_active || _success || _finishing), stateTint);
        TickHero(now, reduced);
    }

    private void TickHero(float now, bool reduced)
    {
        if (!_hero || !_chargeRegion || !_heroGroup ||
            !_heroBase || !_heroHeat || !_heroHalo)
        {
            return;
        }
        // Fades in over the first 12% of progress and out over the last 20%;
        // shown only while charging with nothing banked yet.
        bool eligible = _active && !_finishing && _count == 0 && !reduced;
        // It fades in over the first 12% of progress and out over the last 20%.
        float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_progress / 0.12f));
        float fadeOut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_progress - 0.8f) / 0.2f));
        float alpha = eligible ? fadeIn * fadeOut : 0f;
        _heroGroup.alpha = alpha;
        // The emblem is deactivated whenever it would be invisible.
        _hero.gameObject.SetActive(alpha > 0.001f);
        if (!eligible)
        {
            return;
        }

        // The emblem takes the smaller of 35% of the region width and 45% of its height, clamped
        // to 32–96. A 200×300 region gives 70.
        float emblem = Mathf.Clamp(Mathf.Min(_chargeRegion.rect.width * 0.35f,
            _chargeRegion.rect.height * 0.45f), 32f, 96f);
        _hero.sizeDelta = Vector2.one * emblem;
        _hero.anchoredPosition = new Vector2(0f,
            -Mathf.Min(18f, _chargeRegion.rect.height * 0.05f));
        _hero.localScale = Vector3.one * (1f + Mathf.Sin(now * 3f) * 0.012f);

        _heroHeatAmount = Mathf.SmoothStep(0f, 1f, _progress);
        _heroBase.color = Color.Lerp(new Color(0.6f, 0.55f, 0.45f, 1f), new Color(1f, 0.95f, 0.81f, 1f), _heroHeatAmount);
        _heroHeat.fillAmount = _heroHeatAmount;
        _heroHeat.color = new Color(1f, 0.58f, 0.17f, 0.12f * _heroHeatAmount);
        float released = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_progress - 0.3f) / 0.65f));
        // reveal is 0 at progress 0, peaks at 0.4, and is 0 from 0.8 onward.
        float reveal = Mathf.Sin(Mathf.Min(1f, _progress / 0.8f) * Mathf.PI);
        // released feeds the warm sweep and reveal feeds the frost sweep. Passing charging true
        // with no impact keeps the light graphic drawing its sweeps.
        _heroLight.SetState(_progress, released, reveal, 0f, true, false);
        _heroHalo.SetState(_heroHeatAmount, now);
    }

    public void Reset()
    {
        if (_disposed)
        {
            return;
        }
        Suspend();
        if (Root)
        {
            Root.gameObject.SetActive(false);
        }
    }

    internal void Suspend()
    {
        // This clears the state and visuals but leaves _count, _maximum and the label text alone.
        // OnDisable calls it, so hiding Root from elsewhere also resets the loader.
        _active = _success = _finishing = false;
        _progress = 0f;
        _impactAt = float.NegativeInfinity;
        if (_visibility)
        {
            _visibility.alpha = 1f;
        }
        if (_mark)
        {
            _mark.localScale = Vector3.one;
        }
        if (_heat)
        {
            _heat.fillAmount = 0f;
        }
        if (_ornament)
        {
            _ornament.SetState(0f, 0, 0f, 0f, 0f, false, default);
        }
        if (_hero)
        {
            _hero.localScale = Vector3.one;
            _hero.gameObject.SetActive(false);
        }
        if (Root && Root.gameObject.activeSelf)
        {
            Root.gameObject.SetActive(false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Reset runs before _disposed is set, because Reset does nothing once disposed.
        Reset();
        _disposed = true;
        // The emblem lives under the host region rather than Root, so it is destroyed separately.
        if (_hero)
        {
            UnityEngine.Object.Destroy(_hero.gameObject);
        }
        if (Root)
        {
            // Destroying Root fires the lifecycle's OnDestroy, which calls Dispose again. That
            // second call returns at once because _disposed is already set.
            UnityEngine.Object.Destroy(Root.gameObject);
        }
    }
}

internal sealed class ForgeLoadingLifecycle : MonoBehaviour
{
    /// <summary>
    /// When Owner is null, every callback does nothing.
    /// </summary>
    internal ForgeRollLoadingVisual? Owner;

    private void LateUpdate()
    {
        // This per-frame driver runs only while Root is active and the component is enabled.
        Owner?.TickVisual(Time.unscaledTime);
    }

    private void OnDisable()
    {
        Owner?.Suspend();
    }

    private void OnDestroy()
    {
        Owner?.Dispose();
    }
}
