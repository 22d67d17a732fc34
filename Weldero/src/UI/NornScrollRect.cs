/*
 * Replaces ScrollRect's wheel handling with tick-based vertical scrolling. Wheel deltas become
 * ticks, and NornUiMetrics turns ticks into a distance sized by the viewport.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Weldero.UI;

public sealed class NornScrollRect : ScrollRect
{
    public override void OnScroll(PointerEventData eventData)
    {
        if (!IsActive() || !content || !viewport || eventData == null)
            return;
        var delta = eventData.scrollDelta;
        if (eventData.currentInputModule is InputSystemUIInputModule module)
            delta = module.ConvertPointerEventScrollDeltaToTicks(delta);
        ScrollTicks(delta.y);
    }

    public void ScrollTicks(float ticks)
    {
        if (!content || !viewport)
            return;
        // Extent is how far the content overflows the viewport. Content no taller than the
        // viewport cannot scroll.
        var extent = Mathf.Max(0f, content.rect.height - viewport.rect.height);
        if (extent <= 0f)
            return;
        var units = NornUiMetrics.ScrollUnits(ticks, viewport.rect.height);
        if (Mathf.Approximately(units, 0f))
            return;
        // Clears inertia so leftover velocity does not override the jump.
        StopMovement();
        // Pixels over extent give a normalized step. For example, 2 ticks of 96 over a 480 extent
        // adds 0.4.
        verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + units / extent);
    }
}
