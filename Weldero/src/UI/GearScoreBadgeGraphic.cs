/*
 * Draws a rating badge's decorations as flat quads: a halo of stacked chamfered rings, a dark
 * chamfered backing with two corner ticks around the badge rect, and, for ultra ratings, two comet
 * glints circling the rect. SetBadgeRect, SetRating and Animate only store state and mark the
 * vertices dirty when a value actually changes. OnPopulateMesh then rebuilds the whole mesh from
 * that state. Fill and Ring share the _outer and _inner scratch arrays, which Corners refills
 * before each use.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Weldero.UI;

public sealed class GearScoreBadgeGraphic : MaskableGraphic
{
    private Color _accent;
    /// <summary>
    /// _time starts at -1 so the first Animate call never matches a snapped value and always
    /// triggers a rebuild.
    /// </summary>
    private float _strength, _time = -1f, _phase;
    private Rect _badgeRect;
    private bool _ultra, _motion;
    internal Rect BadgeRect => _badgeRect;

    internal void SetBadgeRect(Rect rect) { if (_badgeRect == rect) return; _badgeRect = rect; SetVerticesDirty(); }

    internal void SetRating(Color accent, float strength, bool ultra, float phase)
    {
        if (_accent == accent && _strength == strength && _ultra == ultra && _phase == phase) return;
        _accent = accent; _strength = strength; _ultra = ultra; _phase = phase;
        SetVerticesDirty();
    }

    internal void Animate(float time, bool motion)
    {
        // With no strength and no ultra there is nothing to animate, so motion is dropped and time
        // changes cause no rebuilds.
        motion &= _strength > 0f || _ultra;
        // Time is snapped to 1/30 steps, so rebuilds happen only when the step changes; 1.234
        // becomes 37/30, about 1.2333.
        var next = motion ? Mathf.Floor(time * 30f) / 30f : 0f;
        if (_time == next && _motion == motion) return;
        _time = next;
        _motion = motion;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = GetPixelAdjustedRect();
        // Every size below scales by unit, one 64th of the shorter side; a 128 by 96 rect gives
        // unit 1.5.
        if (r.width < 10f || r.height < 10f) return;
        var unit = Mathf.Min(r.width, r.height) / 64f;
        // Pulse swings between 0.64 and 1.0 over 5.6 time units, offset by the rating's phase, and
        // rests at 0.82 without motion.
        var pulse = _motion ? .82f + .18f * Mathf.Sin((_time / 5.6f + _phase) * Mathf.PI * 2f) : .82f;
        var warmth = _ultra
            ? Color.Lerp(_accent, new Color(.7f, .9f, 1f), .45f)
            : Color.Lerp(_accent, NornWidgets.Amber, .35f);
        // Ultra ratings glow at no less than 0.45 even with zero strength.
        var emphasis = Mathf.Max(_strength, _ultra ? .45f : 0f);
        // A compact halo keeps the effect behind the badge without letting it become a heap
        // of vertices. A stronger rating increases the brightness, not the expansion.
        if (emphasis > 0f)
            for (var step = 5; step >= 0; step--)
            {
                // Step 5 is inset 6 units with alpha factor 0.025, and step 0 is inset 1.5 units
                // with 0.095, so the outermost ring is brightest.
                var outset = (1.5f + step * .9f) * unit;
                Ring(vh, Inset(r, outset), 4f * unit, .85f * unit,
                    Alpha(warmth, emphasis * pulse * (.025f + (5 - step) * .014f)));
            }
        if (_badgeRect.width > 0f)
        {
            var b = _badgeRect;
            Fill(vh, b, .5f, new Color(.04f, .055f, .06f, .28f));
            var frame = Alpha(Color.Lerp(NornWidgets.Copper, NornWidgets.Pale, .12f), .9f);
            // The four lines form 2.5-long L ticks at the top-left and bottom-right corners of the
            // badge.
            Line(vh, new(b.xMin, b.yMax - 2.5f), new(b.xMin, b.yMax), .7f, frame);
            Line(vh, new(b.xMin, b.yMax), new(b.xMin + 2.5f, b.yMax), .7f, frame);
            Line(vh, new(b.xMax - 2.5f, b.yMin), new(b.xMax, b.yMin), .7f, frame);
            Line(vh, new(b.xMax, b.yMin), new(b.xMax, b.yMin + 2.5f), .7f, frame);
        }
        if (_ultra)
        {
            var core = Inset(r, 2f * unit);
            // One lap takes 8 time units; without motion the glints hold still at 0.12 and 0.62.
            var phase = _motion ? Mathf.Repeat(_time / 8f + _phase, 1f) : .12f;
            // The clockwise glint is a true trailing stroke: a bright head encircles the core
            // while dimmer segments stagger just behind it; the twin half a lap behind gives the
            // same unrushed cadence a second fire.
            Glint(vh, core, phase, warmth, unit);
            Glint(vh, core, Mathf.Repeat(phase + .5f, 1f), warmth, unit);
        }
    }

    // A bright head with nine segments staggered behind it, each 0.012 of the lap long and
    // thinner and dimmer as it trails, so the comet reads as a sweep of light around the border.
    private void Glint(VertexHelper vh, Rect r, float head, Color light, float unit)
    {
        for (var i = 0; i < 9; i++)
        {
            // Repeat wraps segments across the lap's start, so the tail continues past the
            // top-left corner.
            var a = Mathf.Repeat(head - i * .012f, 1f);
            var b = Mathf.Repeat(a - .012f, 1f);
            // Width falls from 1.05 to 0.35 units and alpha from 0.7 to about 0.08 across the nine
            // segments.
            Line(vh, Perimeter(r, a), Perimeter(r, b), Mathf.Lerp(1.05f, .35f, i / 8f) * unit, Alpha(light, (1 - i / 9f) * .7f));
        }
        Diamond(vh, Perimeter(r, head), 1.45f * unit, new Color(.92f, .98f, 1f, .92f));
    }

    /// <summary>
    /// Maps t from 0 to 1 clockwise from the top-left corner. For a 40 by 20 rect, t 0.5 gives
    /// distance 60, which lands on the bottom-right corner.
    /// </summary>
    private static Vector2 Perimeter(Rect r, float t)
    {
        var distance = t * (r.width + r.height) * 2f;
        if (distance < r.width) return new(r.x + distance, r.yMax);
        distance -= r.width;
        if (distance < r.height) return new(r.xMax, r.yMax - distance);
        distance -= r.height;
        if (distance < r.width) return new(r.xMax - distance, r.y);
        return new(r.x, r.y + distance - r.width);
    }

    /// <summary>
    /// Only the size is clamped at zero, so an oversized inset collapses the rect without moving
    /// its origin back.
    /// </summary>
    private static Rect Inset(Rect r, float n) =>
        new(r.x + n, r.y + n, Mathf.Max(0f, r.width - 2f * n), Mathf.Max(0f, r.height - 2f * n));

    private static Color Alpha(Color c, float a) { c.a = a; return c; }

    private readonly Vector2[] _outer = new Vector2[8];
    private readonly Vector2[] _inner = new Vector2[8];
    private static void Corners(Rect r, float cut, Vector2[] p)
    {
        // Limiting the cut to half the shorter side keeps opposite chamfers from crossing.
        cut = Mathf.Min(cut, Mathf.Min(r.width, r.height) * .5f);
        p[0] = new(r.x + cut, r.y); p[1] = new(r.xMax - cut, r.y); p[2] = new(r.xMax, r.y + cut);
        p[3] = new(r.xMax, r.yMax - cut); p[4] = new(r.xMax - cut, r.yMax); p[5] = new(r.x + cut, r.yMax);
        p[6] = new(r.x, r.yMax - cut); p[7] = new(r.x, r.y + cut);
    }

    private void Fill(VertexHelper vh, Rect r, float cut, Color c)
    {
        Corners(r, cut, _outer);
        var v = vh.currentVertCount;
        vh.AddVert(r.center, c, Vector2.zero);
        for (var i = 0; i < 8; i++) vh.AddVert(_outer[i], c, Vector2.zero);
        // Eight triangles fan from the centre to each octagon edge, with the modulo closing the
        // last edge back to the first point.
        for (var i = 0; i < 8; i++) vh.AddTriangle(v, v + i + 1, v + ((i + 1) % 8 + 1));
    }

    private void Ring(VertexHelper vh, Rect r, float cut, float width, Color c)
    {
        Corners(r, cut, _outer);
        // The inner octagon's cut shrinks by half the width so the band keeps a similar thickness
        // along the chamfers.
        Corners(Inset(r, width), Mathf.Max(0f, cut - width * .5f), _inner);
        for (var i = 0; i < 8; i++)
            Quad(vh, _outer[i], _outer[(i + 1) % 8], _inner[(i + 1) % 8], _inner[i], c);
    }

    private static void Line(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c)
    {
        var n = new Vector2(-(b - a).y, (b - a).x);
        // Coincident endpoints give no direction, so such a segment adds no quad rather than
        // normalizing a zero vector.
        if (n.sqrMagnitude < .00001f) return;
        n = n.normalized * width * .5f;
        Quad(vh, a + n, b + n, b - n, a - n, c);
    }

    private static void Diamond(VertexHelper vh, Vector2 p, float size, Color c) =>
        Quad(vh, p + Vector2.up * size, p + Vector2.right * size * .6f, p + Vector2.down * size, p + Vector2.left * size * .6f, c);

    private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        var v = vh.currentVertCount;
        vh.AddVert(a, color, Vector2.zero); vh.AddVert(b, color, Vector2.zero);
        vh.AddVert(c, color, Vector2.zero); vh.AddVert(d, color, Vector2.zero);
        vh.AddTriangle(v, v + 1, v + 2); vh.AddTriangle(v, v + 2, v + 3);
    }
}
