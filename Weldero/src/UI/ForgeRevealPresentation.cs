/*
 * Drives the Forge gear-score reveal: a score that eases to each new value, a coloured delta, a
 * scale pulse, a shake of the content, an optional charge-up shake of its parent, and a
 * full-screen edge overlay whose strength grows with the visible count. ForgeRevealTiming supplies
 * repeatable, seed-driven pacing curves. The owner calls Step for each new value and Tick every
 * frame. Each Tick undoes the previous frame's position offsets before adding new ones, so offsets
 * never pile up. A lifecycle component on the content's parent suspends effects when disabled and
 * disposes the presentation when destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>Cosmetic pacing for a Forge reveal.</summary>
public static class ForgeRevealTiming
{
    public const float SuccessHold = .4f;

    /// <summary>
    /// Base 1.12 s, plus up to .66 s of seeded variation, plus .018 s per visible item with the
    /// count clamped to 0–12; for example 12 items range from 1.336 s to 1.996 s.
    /// </summary>
    public static float AttemptDuration(int cosmeticSeed, int visibleCount)
    {
        int c = Mathf.Clamp(visibleCount, 0, 12);
        return 1.12f + Sample(cosmeticSeed, c, 0x5c4191u) * .66f + c * .018f;
    }

    /// <summary>
    /// Maps linear time 0–1 onto three phases: a fast rise to arrivalValue, a short creep up to
    /// held, then a slow finish to 1. NaN and values at or below 0 return 0.
    /// </summary>
    public static float Progress(int cosmeticSeed, int visibleCount, float linear)
    {
        if (float.IsNaN(linear) || linear <= 0f) return 0f;
        if (linear >= 1f) return 1f;
        int c = Mathf.Clamp(visibleCount, 0, 12);
        float arrival = .26f + Sample(cosmeticSeed, c, 0x137b29u) * .1f;
        float settle = arrival + .2f + Sample(cosmeticSeed, c, 0x631cf7u) * .1f;
        float arrivalValue = .31f + Sample(cosmeticSeed, c, 0x413d71u) * .18f;
        float held = arrivalValue + .03f + Sample(cosmeticSeed, c, 0x9572b3u) * .025f;
        // For example, an arrival of .3 and an arrivalValue of .4 give .2 at linear .15, since
        // Ease(.5) = .5.
        if (linear < arrival) return arrivalValue * Ease(linear / arrival);
        if (linear < settle) return Mathf.Lerp(arrivalValue, held, Ease((linear - arrival) / (settle - arrival)));
        return Mathf.Lerp(held, 1f, Ease((linear - settle) / (1f - settle)));
    }

    /// <summary>
    /// Smootherstep maps 0 to 0 and 1 to 1 with zero slope at both ends, so the phases join without
    /// jumps.
    /// </summary>
    private static float Ease(float value)
        => value * value * value * (value * (value * 6f - 15f) + 10f);

    /// <summary>
    /// Integer hash of seed, count and salt: each salt gives an independent, repeatable draw, and
    /// the low 16 bits are scaled into 0–1.
    /// </summary>
    private static float Sample(int seed, int count, uint salt)
    {
        int v = seed ^ (count * 747796405) ^ (int)salt;
        v = (v ^ (v >>> 16)) * -2048144777;
        v = (v ^ (v >>> 13)) * -1028477379;
        return ((v ^ (v >>> 16)) & 0xffff) / 65535f;
    }
}

public sealed class ForgeRevealPresentation : IDisposable
{
    // Colourblind-safe diverging pair.
    private static readonly Color Gain = new Color(.59f, .88f, .66f);
    private static readonly Color Loss = new Color(.98f, .62f, .51f);
    private readonly RectTransform _content;
    private readonly RectTransform _chargeRoot;
    private readonly TextMeshProUGUI _score, _delta;
    private RectTransform _overlay;
    private ForgeRevealScreenGraphic _screen;
    private Vector2 _offset, _chargeOffset;
    private readonly ForgeRevealLifecycle _lifecycle;
    /// <summary>
    /// NaN never equals a rounded value, so the first UpdateScoreText always writes the text.
    /// </summary>
    private double _shownScore = double.NaN;
    /// <summary>
    /// Negative infinity makes age infinite in Tick, so every time-based effect reads as fully
    /// decayed until Step sets a real start.
    /// </summary>
    private float _started = float.NegativeInfinity, _chargeStarted;
    private double _from, _target, _displayed;
    private Color _scoreAccent;
    private float _duration, _motion, _border, _quality;
    private int _count;
    private bool _negative, _disposed;

    public double DisplayedScore => _displayed;
    public double TargetScore => _target;
    public Vector2 MotionOffset => _offset;
    public bool EffectsVisible => _overlay && _overlay.gameObject.activeSelf;
    public float ImpactPulse { get; private set; }
    public bool Charging { get; private set; }
    public Color ImpactColor => _negative ? Loss : NornWidgets.Gold;

    public ForgeRevealPresentation(RectTransform content, TextMeshProUGUI score, TextMeshProUGUI delta)
    {
        _content = content;
        // The charge shake moves this parent while the impact shake moves the content, so the two
        // offsets are undone separately.
        _chargeRoot = (RectTransform)content.parent;
        _score = score;
        _delta = delta;
        // Ties cleanup to the parent GameObject: disabling it suspends the effects, and destroying
        // it disposes this object.
        _lifecycle = content.parent.gameObject.AddComponent<ForgeRevealLifecycle>();
        _lifecycle.Bind(this);
    }

    public static string FormatScore(double value) => FateUi.GearScoreNumber(Safe(value));
    public static string FormatDelta(double value) => FateUi.GearScoreDelta(value);
    private static double Safe(double value)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Max(0, value);

    public void SetScore(double value)
    {
        // Snaps all three values together so that Tick has nothing to animate.
        _from = _target = _displayed = Safe(value);
        _duration = 0f;
        _scoreAccent = NornWidgets.Gold;
        if (_score)
        {
            UpdateScoreText();
            _score.color = _scoreAccent;
            _score.rectTransform.localScale = Vector3.one;
        }
        if (_delta) _delta.text = "";
    }

    public void Begin(double value) { ResetEffects(); SetScore(value); }

    public void BeginCharge()
    {
        if (_disposed) return;
        ResetEffects();
        _count = 0;
        _negative = false;
        _chargeStarted = Time.unscaledTime;
        Charging = true;
    }

    public void EndCharge()
    {
        RestoreCharge();
        Charging = false;
    }

    public void Step(double value, int count, float quality, bool reduced)
    {
        if (_disposed || !_score || !_delta) return;
        EndCharge();
        // The change is measured against the previous target, not the displayed value, so an
        // interrupted count-up still reports the full step. _from takes the displayed value so the
        // animation continues from what is on screen.
        double next = Safe(value), change = next - _target;
        _from = _displayed;
        _target = next;
        _count = Math.Max(0, Math.Min(12, count));
        _quality = float.IsNaN(quality) ? 0f : Mathf.Clamp01(quality);
        _negative = change < 0;
        _started = Time.unscaledTime;
        _duration = reduced ? 0f : .3f;
        _delta.text = change == 0 ? "" : FateUi.GearScoreDigits(FormatDelta(change));
        _delta.color = _negative ? Loss : Gain;
        _scoreAccent = change == 0 ? NornWidgets.Gold : _delta.color;
        _score.color = _scoreAccent;
        // Quality scales the shake by 75–100%; for example count 8 at quality .5 gives 5.8 × .875
        // ≈ 5.08.
        _motion = reduced ? 0f : ShakePower(_count) * Mathf.Lerp(.75f, 1f, _quality);
        _border = reduced ? 0f : ScreenPower(_count);
        if (_border > 0f) EnsureOverlay();
        Tick(Time.unscaledTime, reduced);
    }

    public void Tick(float now, bool reduced)
    {
        if (_disposed) return;
        // If the UI targets have been destroyed, the presentation ends.
        if (!_content || !_score) { Dispose(); return; }
        if (reduced) { RestoreMotion(); HideOverlay(); EndCharge(); }
        float age = Mathf.Max(0f, now - _started);
        float t = reduced || _duration <= 0f ? 1f : Mathf.Clamp01(age / _duration);
        // Cubic ease-out over the .3 s duration; for example t = .5 covers .875 of the distance.
        float eased = 1f - Mathf.Pow(1f - t, 3f);
        _displayed = _from + (_target - _from) * eased;
        if (t >= 1f) _displayed = _target;
        UpdateScoreText();
        // One bounded composite settles into its certain figure while the
        // shared overlay fades.
        _score.rectTransform.localScale = Vector3.one * (reduced ? 1f : 1f + .065f * Mathf.Sin(t * Mathf.PI));
        // The pulse decays to zero over .7 s, squared, and is scaled from a floor of .15 (.45 from
        // four items) up to 1 by ScreenPower.
        ImpactPulse = reduced ? 0f : Mathf.Pow(Mathf.Clamp01(1f - age / .7f), 2f) * Mathf.Lerp(_count >= 4 ? .45f : .15f, 1f, ScreenPower(_count));
        _score.color = Color.Lerp(_scoreAccent, NornWidgets.Gold,
            reduced ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - .3f) / .4f)));
        // Undoes last frame's shake before computing a new one, since anchoredPosition is adjusted
        // additively.
        RestoreMotion();
        // The shake lasts .62 s from eight items and .48 s below that, with a squared fade.
        float shakeWindow = reduced ? 0f : Mathf.Pow(Mathf.Clamp01(1f - age / (_count >= 8 ? .62f : .48f)), 2f);
        if (shakeWindow > 0f && _motion > 0f)
        {
            float x = -Mathf.Sin(age * 54f) * .8f;
            float y = Mathf.Sin(age * 41f) * .55f;
            _offset = new Vector2(x, y) * (_motion * shakeWindow);
            _content.anchoredPosition += _offset;
        }
        if (_screen && _overlay)
        {
            // Always decay even when the edge event itself is below threshold.
            float envelope = reduced ? 0f
                : Mathf.Pow(Mathf.Clamp01(1f - age / (_count >= 9 ? 1.65f : _count >= 8 ? 1.4f : 1.1f)), 1.25f);
            // The overlay stays hidden when this step had no border power, even if an earlier step
            // created it.
            bool show = envelope > .001f && _border > 0f;
            _overlay.gameObject.SetActive(show);
            if (show) _screen.SetState(_border * envelope, age, _count, _negative, _quality);
        }
        // The charge offset is undone here as well, keeping the restore-then-apply order every
        // frame.
        RestoreCharge();
        if (Charging && !reduced)
        {
            float chargeAge = Mathf.Max(0f, now - _chargeStarted);
            // The charge ramps over .85 s to an amplitude of 1.8, while the pulse rises from .16
            // to .41.
            float p = Mathf.Clamp01(chargeAge / .85f);
            float chargePower = 1.8f * Mathf.SmoothStep(0f, 1f, p);
            _chargeOffset = new Vector2(
                Mathf.Sin(chargeAge * 31f) * .75f,
                Mathf.Sin(chargeAge * 23f) * .4f) * chargePower;
            if (_chargeRoot) _chargeRoot.anchoredPosition += _chargeOffset;
            ImpactPulse = .16f + p * .25f;
        }
    }

    private void UpdateScoreText()
    {
        // Two-decimal rounding, away from zero at midpoints, also lets frames with no visible
        // change skip the text rebuild.
        double display = Math.Round(Safe(_displayed), 2, MidpointRounding.AwayFromZero);
        if (_shownScore == display) return;
        _shownScore = display;
        _score.text = FateUi.GearScoreDigits(FormatScore(display));
    }

    /// <summary>
    /// Zero below four items, 2.2 rising .6 per item to 4.0 at seven, 5.8 at eight, then 7.2 at
    /// nine rising .5 per item to a cap of 8.7, which is reached at twelve.
    /// </summary>
    internal static float ShakePower(int count)
        => count < 4 ? 0f : count >= 8
            ? count == 8 ? 5.8f : Mathf.Min(8.7f, 7.2f + (count - 9) * .5f)
            : 2.2f + (count - 4) * .6f;

    /// <summary>
    /// For example count 10 gives min(1, .85 + .05) = .9; twelve or more items reach 1.
    /// </summary>
    internal static float ScreenPower(int count)
        => count < 6 ? 0f : count switch
        {
            6 => .12f,
            7 => .22f,
            8 => .64f,
            _ => Mathf.Min(1f, .85f + (count - 9) * .05f),
        };

    /// <summary>
    /// The same decay Tick uses for its overlay: 1.1 s, 1.4 s from eight items, 1.65 s from nine.
    /// For example count 8 at .7 s gives .5^1.25 ≈ .42.
    /// </summary>
    internal static float ScreenEnvelope(float age, int count)
        => Mathf.Pow(Mathf.Clamp01(1f - age / (count >= 9 ? 1.65f : count >= 8 ? 1.4f : 1.1f)), 1.25f);

    public void RestoreMotion()
    {
        RestoreCharge();
        if (_content && _offset != Vector2.zero) _content.anchoredPosition -= _offset;
        _offset = Vector2.zero;
    }

    private void RestoreCharge()
    {
        if (_chargeRoot && _chargeOffset != Vector2.zero)
            _chargeRoot.anchoredPosition -= _chargeOffset;
        _chargeOffset = Vector2.zero;
    }

    private void EnsureOverlay()
    {
        // Created lazily once and then reused; with no root canvas it stays null and Tick skips
        // the overlay.
        if (_overlay) return;
        var canvas = _content.GetComponentInParent<Canvas>();
        if (!canvas || canvas.rootCanvas.transform is not RectTransform parent) return;
        _overlay = NornWidgets.Rect("WelderoForgeRevealEdges", parent);
        NornWidgets.Fill(_overlay, 0f, 0f, 0f, 0f);
        // Draws above its siblings without blocking input.
        _overlay.SetAsLastSibling();
        var group = _overlay.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        _screen = _overlay.gameObject.AddComponent<ForgeRevealScreenGraphic>();
        _screen.raycastTarget = false;
    }

    private void HideOverlay()
    {
        if (_overlay) _overlay.gameObject.SetActive(false);
    }

    private void ResetEffects()
    {
        EndCharge();
        RestoreMotion();
        HideOverlay();
        _motion = _border = ImpactPulse = 0f;
        // A negative-infinity start keeps any later Tick from replaying the old impact.
        _started = float.NegativeInfinity;
        if (_score) _score.rectTransform.localScale = Vector3.one;
    }

    public void Finish(double value) { ResetEffects(); SetScore(value); }

    internal void Suspend()
    {
        // Only resets the visuals, so a later Step or Tick can resume once the host is enabled
        // again.
        if (!_disposed) ResetEffects();
    }

    public void Dispose()
    {
        if (_disposed) return;
        ResetEffects();
        if (_overlay) UnityEngine.Object.Destroy(_overlay.gameObject);
        _overlay = null;
        _screen = null;
        _disposed = true;
        // _disposed is already set, so the lifecycle's OnDestroy calling back into Dispose returns
        // at once.
        if (_lifecycle) UnityEngine.Object.Destroy(_lifecycle);
    }
}

internal sealed class ForgeRevealLifecycle : MonoBehaviour
{
    private ForgeRevealPresentation _owner;

    internal void Bind(ForgeRevealPresentation owner)
    {
        _owner = owner;
    }

    private void OnDisable()
    {
        // The null-conditional covers a disable that happens before Bind runs.
        _owner?.Suspend();
    }

    private void OnDestroy()
    {
        _owner?.Dispose();
    }
}
