using UnityEngine;
using UnityEngine.UI;
namespace Weldero.UI;

// A craft's working field: one work line crossing the panel near its bottom, a heat seam that
// answers the bar, and glowing sparks driving along it while work is answered.
internal sealed class ForgeLoadingOrnament : MaskableGraphic
{
    /// <summary>
    /// Panel-local point; nothing in this class's drawing reads it.
    /// </summary>
    [SerializeField] internal Vector2 MarkCenter;
    // Kept for API stability; the field has no disc to size.
    [SerializeField] internal float MarkRadius = 20f;

    [SerializeField] float _heat, _clock, _impact, _fade;
    [SerializeField] int _count;
    [SerializeField] bool _embers;
    [SerializeField] Color _result;
    // Where the heat-seam channel begins (panel-local x), so it can line up with the bar's fill.
    [SerializeField] internal float ChannelStart = 60f;

    /// <summary>
    /// Skips SetVerticesDirty when every value is unchanged, so an idle caller feeding the same
    /// state each frame costs no mesh rebuild.
    /// </summary>
    internal void SetState(float heat, int count, float clock, float impact, float fade, bool embers, Color result = default)
    { if (_heat == heat && _count == count && _clock == clock && _impact == impact && _fade == fade && _embers == embers && _result == result) return; _heat = heat; _count = count; _clock = clock; _impact = impact; _fade = fade; _embers = embers; _result = result; SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Zero or negative fade draws nothing at all, leaving an empty mesh.
        if (_fade <= 0f) return;
        var r = rectTransform.rect;
        // The channel start is clamped to at least 8 and at most width minus 24, so on a 100-wide
        // panel a ChannelStart of 90 becomes 76.
        var heatLeft = r.xMin + Mathf.Clamp(ChannelStart, 8f, Mathf.Max(8f, r.width - 24f));
        // Keeps the line at least one unit long even when the panel is narrower than the insets.
        var right = Mathf.Max(heatLeft + 1f, r.xMax - 15f);
        var y = r.yMin + 6f;
        // Work line weight: base and answered heat burn a salvaged-forge colour that warms to incandescence as the bar fills.
        var work = new Color(0.61f, 0.47f, 0.29f);
        var incandescent = new Color(1f, 0.72f, 0.39f);
        var warm = Color.Lerp(work, incandescent, _heat);
        // Any result colour with nonzero alpha overrides the heat-driven warmth entirely.
        if (_result.a > 0f) warm = _result;
        var track = new Color(0.46f, 0.44f, 0.38f, 0.33f * _fade);
        Line(mesh, new(heatLeft, y), new(right, y), 1f, track);
        var seam = warm; seam.a = (0.32f + _heat * 0.16f) * _fade;
        // The answered seam ends at the heat fraction: heat 0.5 on a 60 to 160 channel stops at x
        // = 110.
        var seamX = Mathf.Lerp(heatLeft, right, _heat);
        Line(mesh, new(heatLeft, y), new(seamX, y), 1.15f, seam);
        // Below 4% heat the sparks are skipped, so they never crowd a barely started seam.
        if (!_embers || _heat <= 0.04f) return;
        // The finest sparks drive along the answered bar: a few short, thin gradient streaks with
        // a pale hot core, fading as they go.
        var clockX = Mathf.Lerp(heatLeft, seamX, Mathf.Repeat(_clock * 0.18f, 1f));
        // Streak width is 6.5% of the channel, between 1 and 14 units; a 100-unit channel gives
        // 6.5.
        var stripW = Mathf.Min(14f, Mathf.Max(1f, (right - heatLeft) * 0.065f));
        // Six strips with f0 running from -1 to 1 in thirds span one stripW on each side of the
        // clock point.
        for (var j = 0; j < 6; j++)
        {
            // Two stacked tint layers per strip give a graduated shear off the seam itself, not
            // flat rectangles behind it.
            var f0 = j / 3f - 1f;
            var f1 = (j + 1) / 3f - 1f;
            var left = Mathf.Max(heatLeft, clockX + f0 * stripW);
            var rightEnd = Mathf.Min(seamX, clockX + f1 * stripW);
            // Strips clipped away by the channel start or the seam end are dropped.
            if (rightEnd <= left) continue;
            // Opacity falls off with distance from the clock point with power 1.5, so the centre
            // is brightest.
            var fa0 = Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs((left - clockX) / stripW)), 1.5f);
            var fa1 = Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs((rightEnd - clockX) / stripW)), 1.5f);
            var tintC = warm; tintC.a = 0.12f * _heat * _fade;
            Band(mesh, left, rightEnd, y, 3.3f, tintC, fa0, fa1);
            var hotC = Color.Lerp(warm, Color.white, 0.6f);
            hotC.a = (0.35f + _impact * 0.12f) * _heat * _fade;
            Band(mesh, left, rightEnd, y, 0.85f, hotC, fa0, fa1);
        }
        // Sparks sprung up as the work is answered: a warm gradient streak each, drawn up from a
        // point on the seam to where it peaks, faint at its start and brightest at its peak.
        var emberCount = 2 + System.Math.Min(12, _count) / 6;
        // Two sparks plus one per six counted, capped at four once count reaches 12.
        for (var i = 0; i < emberCount; i++)
        {
            // Golden-ratio offsets spread the phases, and the slightly different speeds stop the
            // sparks locking step.
            var phase = Mathf.Repeat(i * 0.6180339f + _clock * (0.25f + i * 0.018f), 1f);
            var across = Mathf.Repeat(0.19f + i * 0.287f + phase * 0.09f, 1f);
            var sx = Mathf.Lerp(heatLeft + 1f, Mathf.Max(heatLeft + 1f, seamX - 1f), across);
            var riseH = 0.6f + Mathf.Sin(phase * Mathf.PI) * Mathf.Min(4f, r.height * 0.085f);
            var peak = new Vector2(sx, y + riseH);
            var streakLen = 0.9f + (i % 2) * 0.7f + _impact * 0.5f;
            // The horizontal run is capped at the distance to the channel start so a streak never
            // reaches left of it.
            var streakStart = peak - new Vector2(Mathf.Min(streakLen, sx - heatLeft), streakLen * 0.34f);
            var hotTip = warm; hotTip.a = Mathf.Sin(phase * Mathf.PI) * _heat * (0.31f + _impact * 0.13f) * _fade;
            var coldQ = hotTip; coldQ.a *= 0.12f;
            var off = Vector2.up * 0.22f;
            GradientQuad(mesh, streakStart - off, streakStart + off, peak + off, peak - off, coldQ, hotTip);
        }
    }

    // One thin horizontal tint band on the seam, graduated from one opacity factor at its left to the other at its right.
    static void Band(VertexHelper mesh, float left, float right, float y, float width, Color tint, float from, float to)
    {
        var a = tint; a.a *= from;
        var b = tint; b.a *= to;
        GradientQuad(mesh, new(left, y - width * 0.5f), new(left, y + width * 0.5f), new(right, y + width * 0.5f), new(right, y - width * 0.5f), a, b);
    }

    // A quad with independent colours at each end, for a streak drawn brightest at its peak and fading away from it.
    static void GradientQuad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color start, Color end)
    {
        var v = mesh.currentVertCount;
        mesh.AddVert(a, start, Vector2.zero); mesh.AddVert(b, start, Vector2.zero);
        mesh.AddVert(c, end, Vector2.zero); mesh.AddVert(d, end, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }

    // Draws a thin heat-seam line from one point to another in unscaled panel space.
    static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * 0.5f;
        Quad(mesh, a - normal, a + normal, b + normal, b - normal, tint);
    }

    // Fills a quadrilateral in one tint (4 vertices).
    static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
    {
        var v = mesh.currentVertCount;
        mesh.AddVert(a, tint, Vector2.zero); mesh.AddVert(b, tint, Vector2.zero);
        mesh.AddVert(c, tint, Vector2.zero); mesh.AddVert(d, tint, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }

}
