/*
 * Pure sizing helpers for the UI: a resolution scale against 1920×1080, a fit scale for content
 * inside margins, the wheel step size, and a window's position as a 0–1 fraction of its parent's
 * free space.
 */
using UnityEngine;

namespace Weldero.UI;

public static class NornUiMetrics
{
    public static float Scale(Vector2 available)
    {
        if (!Finite(available.x) || !Finite(available.y))
            return 1f;
        // Never below 1, so small screens keep base size. For example, 3840×2160 gives 2.
        return Mathf.Max(1f, Mathf.Min(available.x / 1920f, available.y / 1080f));
    }

    public static float FitScale(Vector2 available, Vector2 content, float preferred, float margin = 16f)
    {
        preferred = Finite(preferred) && preferred > 0f ? preferred : 1f;
        // The margin is taken from both sides. Max(1) avoids dividing by zero for empty content.
        var widthScale = Mathf.Max(1f, available.x - margin * 2f) / Mathf.Max(1f, content.x);
        var heightScale = Mathf.Max(1f, available.y - margin * 2f) / Mathf.Max(1f, content.y);
        return Mathf.Max(0.01f, Mathf.Min(preferred, widthScale, heightScale));
    }

    public static float ScrollUnits(float ticks, float viewportHeight)
    {
        if (!Finite(ticks) || !Finite(viewportHeight) || viewportHeight <= 0f)
            return 0f;
        // A quarter of the viewport per tick, clamped to 24–96. For example, a 200 viewport gives
        // 50 per tick.
        return ticks * Mathf.Min(96f, Mathf.Max(24f, viewportHeight * 0.25f));
    }

    public static Vector2 NormalizedPosition(RectTransform window, Vector2 parentSize)
    {
        var size = Vector2.Scale(window.rect.size, new Vector2(window.localScale.x, window.localScale.y));
        var pivot = window.anchorMin + Vector2.Scale(window.anchorMax - window.anchorMin, window.pivot);
        // Bottom-left corner in parent space: the anchor reference point plus the offset, minus
        // the pivot's share of the scaled size.
        var lower = window.anchoredPosition + Vector2.Scale(parentSize, pivot) - Vector2.Scale(size, window.pivot);
        var free = parentSize - size;
        // An axis with no free space reports 0.5.
        return new Vector2(free.x > 0f ? Mathf.Clamp01(lower.x / free.x) : .5f, free.y > 0f ? Mathf.Clamp01(lower.y / free.y) : .5f);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
