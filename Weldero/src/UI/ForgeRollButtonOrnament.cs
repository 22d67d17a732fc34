/*
 * Two mask-aware UI graphics turn plain numbers into procedural mesh geometry. Each one caches its
 * inputs in SetState, returns early when nothing changed, and otherwise marks its vertices dirty
 * so Unity calls OnPopulateMesh to rebuild the mesh. The first draws corner braces, rising diamond
 * sparks and impact branches around a point 30 units in from the rect's left edge. The second
 * draws diagonal bands, feathered in alpha, across its whole rect. Every shape is appended as four
 * vertices and two triangles indexed from the current vertex count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Procedural mesh drawn on the roll button: focus corner braces, rising sparks
/// while charging and a brief burst of branches at the strike point on impact.
/// It owns no input and displays only the state it is given.
/// </summary>
internal sealed class ForgeRollButtonOrnament : MaskableGraphic
{
    /// <summary>
    /// These hold the last values passed to SetState and are read only by OnPopulateMesh.
    /// </summary>
    [SerializeField] private float _charge;
    [SerializeField] private float _warm;
    [SerializeField] private float _frost;
    [SerializeField] private float _impact;
    [SerializeField] private float _clock;
    [SerializeField] private int _count;
    [SerializeField] private bool _focus;
    [SerializeField] private bool _charging;
    [SerializeField] private bool _reduced;
    [SerializeField] private bool _enabled;

    internal void SetState(
        float charge,
        float warm,
        float frost,
        float impact,
        int count,
        bool focus,
        bool charging,
        bool reduced,
        float clock,
        bool enabled)
    {
        // Floats are compared exactly, so a host that repeats identical values causes no rebuild.
        // Because the clock usually changes every frame, the mesh is rebuilt each frame while the
        // clock is fed.
        if (_charge == charge && _warm == warm && _frost == frost && _impact == impact &&
            _count == count && _focus == focus && _charging == charging &&
            _reduced == reduced && _clock == clock && _enabled == enabled)
        {
            return;
        }

        _charge = charge;
        _warm = warm;
        _frost = frost;
        _impact = impact;
        _count = count;
        _focus = focus;
        _charging = charging;
        _reduced = reduced;
        _clock = clock;
        _enabled = enabled;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r = rectTransform.rect;
        // The icon size is the height minus 14, capped at 36 with a floor of 1. For example,
        // height 50 gives 36, height 30 gives 16, and height 10 gives -4, which becomes 1.
        float size = Mathf.Max(1, Mathf.Min(36f, r.height - 14f));
        var center = new Vector2(r.xMin + 30f, r.center.y);
        if (_focus && _enabled)
        {
            var brace = new Color(0.87f, 0.67f, 0.33f, 0.75f);
            // For i from 0 to 3, sx runs -1, 1, -1, 1 and sy runs 1, 1, -1, -1, giving the four
            // corners. Each corner sits half the size plus 2 out from the center diagonally, so
            // size 36 puts it 20 out. Two 5-unit strokes drawn back toward the center form an L.
            for (int i = 0; i < 4; i++)
            {
                float sx = i % 2 == 0 ? -1 : 1;
                float sy = i < 2 ? 1 : -1;
                Vector2 c = center + new Vector2(sx, sy) * (size * 0.5f + 2f);
                Line(mesh, c, c - new Vector2(sx * 5f, 0), 1.1f, brace);
                Line(mesh, c, c - new Vector2(0, sy * 5f), 1.1f, brace);
            }
        }

        // Under reduced motion, or with no charge and no impact, only the braces are drawn.
        if (_reduced || (!_charging && _impact <= 0f))
        {
            return;
        }

        if (_charging)
        {
            for (int i = 0; i < 5; i++)
            {
                // Each spark's phase t lies in [0,1) and advances 0.24 per clock unit, so a spark
                // loops about every 4.17 units. The index offset staggers the sparks, which rise
                // from 0.04 to 0.44 of the size above center.
                float t = Mathf.Repeat(i * 0.618034f + _clock * 0.24f, 1f);
                float side = -0.4f + i * 0.185f + Mathf.Sin(t * 3f + i) * 0.016f;
                Vector2 p = center + new Vector2(side, 0.04f + t * 0.4f) * size;
                Color hot = Color.Lerp(new Color(0.63f, 0.88f, 1f), new Color(1f, 0.66f, 0.27f), _warm);
                // sin(tπ) is 0 at the start and end of the rise, so sparks fade in and out. Peak
                // alpha is half the larger of frost and warm.
                hot.a = Mathf.Sin(t * Mathf.PI) * 0.5f * Mathf.Max(_frost, _warm);
                // Odd sparks use a half-width of 0.6 and even sparks 0.4. Each diamond is 1.5
                // times taller than it is wide.
                float s = 0.4f + (i % 2) * 0.2f;
                Quad(mesh, p - Vector2.right * s, p + Vector2.up * s * 1.5f,
                    p + Vector2.right * s, p - Vector2.up * s * 1.5f, hot);
            }
        }

        // A near-zero impact is ignored here, even though it was enough to pass the earlier
        // early-exit.
        if (_impact <= 0.001f)
        {
            return;
        }

        // This uses integer division, so a count of 5 gives 7 + 2 = 9 branches.
        int branches = 7 + _count / 2;
        // growth is 0 at impact 1, 0.5 at impact 0.25 and 1 at impact 0, so branches extend as the
        // impact value decays. The clamp keeps the square root within [0,1].
        float growth = 1f - Mathf.Sqrt(Mathf.Clamp01(_impact));
        Vector2 strike = center + new Vector2(-0.1f, 0.15f) * size;
        for (int i = 0; i < branches; i++)
        {
            // This evaluates as ((i*0.381966) mod 1)*0.86 + 0.11, times π, so every angle lies
            // between 0.11π and 0.97π, in the upper half. For example, i=1 gives about 0.44π.
            float angle = (0.11f + i * 0.381966f % 1f * 0.86f) * Mathf.PI;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            float length = size * (0.055f + growth * (0.12f + (i % 4) * 0.045f));
            // The tip sags downward by growth squared times 0.13 of the size.
            Vector2 q = strike + dir * length - Vector2.up * growth * growth * size * 0.13f;
            // Width grows with count and shrinks to 35% at full growth.
            float width = (1.4f + (i % 3) * 0.9f + _count * 0.1f) * (1f - growth * 0.65f);
            var hotOut = new Color(1f, 0.87f, 0.55f, _impact * 0.74f);
            var coolOut = new Color(1f, 0.46f, 0.12f, _impact * 0.05f);
            Vector2 side = new Vector2(-dir.y, dir.x) * 0.4f;
            // Each branch is a 0.8-unit-thick strip. It runs from a nearly transparent tail at
            // q-dir*width to the bright tip at q.
            GradientQuad(mesh, q - dir * width - side, q - side, q + side, q - dir * width + side,
                coolOut, hotOut);
        }
    }

    private static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        // This is the unit perpendicular to a→b scaled to half the width. When a equals b,
        // normalized returns zero, so the quad collapses to a point.
        Vector2 offset = new Vector2(-(b - a).y, (b - a).x).normalized * width * 0.5f;
        Quad(mesh, a - offset, a + offset, b + offset, b - offset, tint);
    }

    private static void GradientQuad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color start, Color end)
    {
        // Indices are based on the current vertex count, so each quad appends after earlier shapes
        // instead of overwriting them.
        int i = mesh.currentVertCount;
        mesh.AddVert(a, start, Vector2.zero);
        mesh.AddVert(b, end, Vector2.zero);
        mesh.AddVert(c, end, Vector2.zero);
        mesh.AddVert(d, start, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2);
        mesh.AddTriangle(i, i + 2, i + 3);
    }

    private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
    {
        int i = mesh.currentVertCount;
        mesh.AddVert(a, tint, Vector2.zero);
        mesh.AddVert(b, tint, Vector2.zero);
        mesh.AddVert(c, tint, Vector2.zero);
        mesh.AddVert(d, tint, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2);
        mesh.AddTriangle(i, i + 2, i + 3);
    }
}

/// <summary>
/// Diagonal light bands drawn inside the emblem mask: cool and warm sweeps while
/// charging and a bright band after an impact.
/// </summary>
internal sealed class ForgeRollMetalLightGraphic : MaskableGraphic
{
    [SerializeField] private float _progress;
    [SerializeField] private float _warm;
    [SerializeField] private float _frost;
    [SerializeField] private float _impact;
    [SerializeField] private bool _charging;
    [SerializeField] private bool _reduced;

    internal void SetState(float progress, float warm, float frost, float impact, bool charging, bool reduced)
    {
        if (_progress == progress && _warm == warm && _frost == frost && _impact == impact &&
            _charging == charging && _reduced == reduced)
        {
            return;
        }
        _progress = progress;
        _warm = warm;
        _frost = frost;
        _impact = impact;
        _charging = charging;
        _reduced = reduced;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Nothing is drawn when not charging and with no impact.
        if (!_charging && _impact <= 0f)
        {
            return;
        }
        Rect r = rectTransform.rect;
        // Reduced motion replaces every sweep with one faint static band.
        if (_reduced)
        {
            Band(mesh, r, 0.63f, 0.032f, new Color(0.86f, 0.9f, 0.94f, 0.15f));
            return;
        }
        if (_charging)
        {
            // The frost sweep finishes at progress 0.68 and travels from -0.2 to 1.2, so it enters
            // and leaves beyond the rect. Progress 0.34 maps to 0.5, smoothsteps to 0.5, and
            // places the band at 0.5.
            float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_progress / 0.68f));
            float frost = Mathf.Lerp(-0.2f, 1.2f, progress);
            Band(mesh, r, frost, 0.13f, new Color(0.56f, 0.84f, 1f, _frost * 0.21f));
            Band(mesh, r, frost + 0.006f, 0.014f, new Color(0.93f, 0.98f, 1f, _frost * 0.38f));
            // The warm sweep starts at progress 0.28 and completes at 1.
            float warm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_progress - 0.28f) / 0.72f));
            float heat = Mathf.Lerp(-0.16f, 1.02f, warm);
            Band(mesh, r, heat, 0.18f, new Color(1f, 0.57f, 0.21f, _warm * 0.22f));
            Band(mesh, r, heat - 0.018f, 0.016f, new Color(1f, 0.9f, 0.62f, _warm * 0.31f));
        }
        if (_impact > 0f)
        {
            // The strike band slides from 0.48 to 0.94 as the impact decays.
            float age = 1f - Mathf.Sqrt(_impact);
            float strike = Mathf.Lerp(0.48f, 0.94f, age);
            Band(mesh, r, strike, 0.08f, new Color(1f, 0.71f, 0.37f, _impact * 0.23f));
            Band(mesh, r, strike, 0.016f, new Color(1f, 0.98f, 0.87f, _impact * 0.5f));
        }
    }

    private static void Band(VertexHelper mesh, Rect r, float center, float width, Color color)
    {
        // Bands that would be invisible add no geometry.
        if (color.a <= 0.001f)
        {
            return;
        }
        // center and width are fractions of span, measured up from yMin. The right end is lowered
        // by 0.32 of the width, which makes the band diagonal. With center 0.5, width 0.1 and span
        // 100, the band covers 40 to 60 at the left edge.
        float span = r.height + r.width * 0.32f;
        const int Segments = 8;
        for (int i = 0; i < Segments; i++)
        {
            float u0 = i / (float)Segments * 2f - 1f;
            float u1 = (i + 1) / (float)Segments * 2f - 1f;
            float y0 = r.yMin + (center + u0 * width) * span;
            float y1 = r.yMin + (center + u1 * width) * span;
            var a = color;
            var b = color;
            // u runs from -1 to 1 across the eight strips. The alpha factor (1-|u|)^1.7 is zero at
            // both outer edges and peaks in the middle.
            a.a *= Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(u0)), 1.7f);
            b.a *= Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(u1)), 1.7f);
            int vertex = mesh.currentVertCount;
            mesh.AddVert(new Vector2(r.xMin, y0), a, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMin, y1), b, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, y1 - r.width * 0.32f), b, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, y0 - r.width * 0.32f), a, Vector2.zero);
            mesh.AddTriangle(vertex, vertex + 1, vertex + 2);
            mesh.AddTriangle(vertex, vertex + 2, vertex + 3);
        }
    }
}
