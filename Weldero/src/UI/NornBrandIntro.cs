/*
 * Builds a hidden full-screen overlay showing the brand lockup, or a mark and title when the
 * artwork is unavailable, with a localized tagline and skip hint. Play starts it from a given
 * time, and the owner then calls Tick each frame with the current time. Tick animates fade, settle
 * and shimmer through Render and returns true only on the frame the 2.05 second run ends. Stop
 * hides it early, and Dispose also destroys its objects.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>A short Weldero presentation built around the lockup.</summary>
internal sealed class NornBrandIntro : IDisposable
{
    private const float Duration = 2.05f;
    private readonly CanvasGroup _visibility;
    private readonly Image _shine;
    private float _started;

    internal RectTransform Root { get; }
    internal RectTransform Stage { get; }
    internal bool IsPlaying { get; private set; }

    internal NornBrandIntro(Transform parent)
    {
        Root = NornWidgets.Rect("NornBrandIntro", parent);
        NornWidgets.Fill(Root);
        _visibility = Root.gameObject.AddComponent<CanvasGroup>();
        // The overlay never takes input, so clicks go to whatever lies beneath it.
        _visibility.blocksRaycasts = false; _visibility.interactable = false;

        Stage = NornWidgets.Rect("Stage", Root);
        Stage.anchorMin = Stage.anchorMax = Stage.pivot = new Vector2(.5f, .5f);
        Stage.sizeDelta = new Vector2(680f, 430f);

        RectTransform artwork = NornWidgets.Rect("Lockup", Stage);
        NornWidgets.At(artwork, 10f, 12f, 660f, 350f);
        Sprite lockup = NornBrandAssets.Lockup;
        if (lockup)
        {
            Image image = NornWidgets.SurfaceAt(artwork, Color.white, false);
            image.sprite = lockup;
            image.preserveAspect = true;
            RectTransform shineRect = NornWidgets.Rect("SoftShine", artwork);
            NornWidgets.Fill(shineRect);
            // A tinted copy of the lockup drawn over it, starting fully transparent; Render raises
            // its alpha for the shimmer.
            _shine = NornWidgets.SurfaceAt(shineRect, new Color(.72f, .85f, 1f, 0f), false);
            _shine.sprite = lockup;
            _shine.preserveAspect = true;
        }
        else
        {
            NornWidgets.BrandMark(Stage, 280f, 20f, 120f);
            NornWidgets.Label(Stage, "Title", "WELDERO", 68f, NornWidgets.Pale, 15f, 167f, 650f, 92f, true)
                .alignment = TextAlignmentOptions.Center;
        }
        bool german = EquipmentComparisonController.German;
        NornWidgets.Label(Stage, "Tagline", german ? "S C H I C K S A L   A N   D E R   S C H M I E D E" : "F A T E   A T   T H E   F O R G E", 17f, NornWidgets.Pale, 10f, 350f, 660f, 30f, false)
            .alignment = TextAlignmentOptions.Center;
        NornWidgets.Label(Stage, "SkipHint", german ? "Escape, Leertaste oder Klick zum Überspringen" : "Escape, Space or click to skip", 12f, NornWidgets.Muted, 10f, 394f, 660f, 23f, false)
            .alignment = TextAlignmentOptions.Center;
        // Starts hidden until Play is called.
        Stop();
    }

    internal void Play(float now)
    {
        if (!Root) return;
        _started = now; IsPlaying = true;
        Root.gameObject.SetActive(true);
        // Moves the overlay last among its siblings so it draws over them.
        Root.SetAsLastSibling();
        Render(0f);
    }

    internal bool Tick(float now)
    {
        if (!IsPlaying || !Root) return false;
        float elapsed = Mathf.Max(0f, now - _started);
        if (elapsed >= Duration) { Stop(); return true; }
        Render(elapsed);
        return false;
    }

    private void Render(float elapsed)
    {
        // Fades in over the first 0.42 s and out over the last 0.42 s; at 0.21 s the alpha is
        // SmoothStep of 0.5, which is 0.5.
        float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / .42f));
        float fadeOut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Duration - elapsed) / .42f));
        _visibility.alpha = Mathf.Min(fadeIn, fadeOut);
        // Cubic ease-out over 1.6 s: at 0.8 s settle is 1 - 0.5^3 = 0.875, so the stage grows from
        // 97.5% toward full size and rises from 9 units below centre, both multiplied by the
        // viewport fit.
        float settle = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / 1.6f), 3f);
        float viewport = NornUiMetrics.FitScale(Root.rect.size, Stage.sizeDelta, NornUiMetrics.Scale(Root.rect.size), 24f);
        Stage.localScale = Vector3.one * (viewport * Mathf.Lerp(.975f, 1f, settle));
        Stage.anchoredPosition = new Vector2(0f, Mathf.Lerp(-9f, 0f, settle) * viewport);
        if (_shine)
        {
            // Half a sine wave from 0.4 s to 1.5 s, peaking at alpha 0.18 at 0.95 s and zero
            // outside that window.
            float shimmer = Mathf.Sin(Mathf.Clamp01((elapsed - .4f) / 1.1f) * Mathf.PI) * .18f;
            _shine.color = new Color(.72f, .85f, 1f, shimmer);
        }
    }

    internal void Stop()
    {
        IsPlaying = false;
        if (_visibility) _visibility.alpha = 0f;
        if (Root) Root.gameObject.SetActive(false);
    }

    public void Dispose() { Stop(); if (Root) UnityEngine.Object.Destroy(Root.gameObject); }
}
