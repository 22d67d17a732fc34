/*
 * Plays a one-shot screen-edge flourish over the crafting panel when a crafted fate has a positive
 * rank and at least eight perks. TryPlay checks the game state and derives a 0–1 quality. PlayOn
 * builds or reuses one full-screen overlay under the root canvas. The driver component on that
 * overlay animates it each frame until its power fades or play becomes blocked. The static driver
 * reference is the only shared state, and Shutdown tears it down.
 */
using System;
using System.Linq;
using Weldero.Core;
using UnityEngine;

namespace Weldero.UI;

/// <summary>Native Crafting completion telegraph for highly refined fates.</summary>
public static class ForgeCraftCelebration
{
    /// <summary>
    /// A single overlay is reused across plays; Shutdown clears it, and PlayOn rebuilds it when the
    /// root canvas changes.
    /// </summary>
    private static ForgeCraftCelebrationDriver _driver;

    public static bool TryPlay(Fateprint fate)
    {
        if (fate is null || fate.Rank <= 0 || fate.Perks.Count < 8
            || ForgeController.IsOpen || FateIcon.ReducedMotion || Visuals.FateVisuals.Reduced) return false;
        var player = Player.m_localPlayer;
        var inventory = InventoryGui.instance;
        if (!player || player.IsDead() || !inventory || !InventoryGui.IsVisible()
            || !inventory.m_crafting || !inventory.m_crafting.gameObject.activeInHierarchy) return false;
        var canvas = inventory.m_crafting.GetComponentInParent<Canvas>();
        if (!canvas || canvas.rootCanvas.transform is not RectTransform parent) return false;

        // All quality values come from this committed Fateprint. Do not read any project setting here.
        float quality = (float)fate.Perks.Average(p =>
            p.QualityScores.TryGetValue("amount", out int q)
                ? Math.Max(0, Math.Min(10000, q))
                / 10000d : 0);
        // Quality above is the mean over perks of each "amount" score, clamped to 0–10000 and
        // scaled to 0–1; a missing score counts as 0, so 5000, 10000 and missing give (0.5 + 1 +
        // 0) / 3 = 0.5.
        PlayOn(parent, fate.Perks.Count, quality);
        return true;
    }

    internal static void PlayOn(RectTransform parent, int count, float quality)
    {
        // A driver parented to a different canvas is destroyed so that the overlay is rebuilt on
        // the current one.
        if (_driver && _driver.transform.parent != parent) Shutdown();
        if (!_driver)
        {
            var overlay = NornWidgets.Rect("WelderoCraftCelebration", parent);
            NornWidgets.Fill(overlay, 0, 0, 0, 0);
            // Being the last sibling draws it above the other root canvas children, and the
            // CanvasGroup and raycastTarget settings keep it from catching clicks.
            overlay.SetAsLastSibling();
            var group = overlay.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            var graphic = overlay.gameObject.AddComponent<ForgeRevealScreenGraphic>();
            graphic.raycastTarget = false;
            _driver = overlay.gameObject.AddComponent<ForgeCraftCelebrationDriver>();
            _driver.Bind(graphic);
        }
        _driver.Play(count, quality);
    }

    /// <summary>Remove the game-owned celebration host immediately on unload.</summary>
    public static void Shutdown()
    {
        if (_driver)
        {
            // Deactivating first runs OnDisable at once, zeroing the graphic, because Destroy only
            // takes effect later in the frame.
            _driver.gameObject.SetActive(false); UnityEngine.Object.Destroy(_driver.gameObject);
        }
        _driver = null;
    }
}

internal sealed class ForgeCraftCelebrationDriver : MonoBehaviour
{
    private ForgeRevealScreenGraphic _graphic;
    private float _started, _quality;
    private int _count;

    internal void Bind(ForgeRevealScreenGraphic graphic)
    {
        _graphic = graphic;
    }

    internal void Play(int count, float quality)
    {
        _started = Time.unscaledTime;
        // Clamps to 8–12, the strongest tiers of ScreenPower and ScreenEnvelope; TryPlay already
        // rejects fewer than eight perks.
        _count = Math.Max(8, Math.Min(12, count));
        _quality = Mathf.Clamp01(quality);
        gameObject.SetActive(true);
        // An immediate tick draws the first frame without waiting for Update.
        Tick(_started, false);
    }

    private void Update()
    {
        bool blocked = ForgeController.IsOpen || FateIcon.ReducedMotion || Visuals.FateVisuals.Reduced
            || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !InventoryGui.IsVisible();
        Tick(Time.unscaledTime, blocked);
    }

    internal void Tick(float now, bool blocked)
    {
        float age = Mathf.Max(0f, now - _started);
        float power = blocked ? 0f : ForgeRevealPresentation.ScreenPower(_count)
            * ForgeRevealPresentation.ScreenEnvelope(age, _count);
        // Once power is .001 or below the driver deactivates itself, for example after about 1.4 s
        // at count 8, or at once when blocked. This stops Update until the next Play.
        if (!_graphic || power <= .001f) { gameObject.SetActive(false); return; }
        _graphic.SetState(power, age, _count, false, _quality);
    }

    private void OnDisable()
    {
        // Zero the graphic's state before its GameObject destroy takes effect.
        if (_graphic) _graphic.SetState(0, 0, 0, false, 0);
    }
}
