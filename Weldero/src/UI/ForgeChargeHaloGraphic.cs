using UnityEngine;
using UnityEngine.UI;
namespace Weldero.UI;

// A charge halo whose glow warms from cool to hot as the heat climbs. Flat quads keep the layer
// within the same low-cost language as the existing editorial graphics.
internal sealed class ForgeChargeHaloGraphic : MaskableGraphic
{
    [SerializeField] float _heat, _clock;

    internal void SetState(float heat, float clock)
    { if (_heat == heat && _clock == clock) return; _heat = heat; _clock = clock; SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var r = rectTransform.rect;
        var s = Mathf.Min(r.width, r.height);
        var cool = new Color(0.53f, 0.76f, 0.87f);
        var warm = new Color(1f, 0.7f, 0.33f);
        var tint = Color.Lerp(cool, warm, Mathf.SmoothStep(0f, 1f, _heat));
        // Two columns of slender root-like holds, one on each side, light up one after another
        // from the bottom as the heat climbs.
        for (var side = -1; side <= 1; side += 2)
            for (var i = 0; i < 5; i++)
            {
                // Five holds per side stepping up by 0.12 of the shorter side, from -0.29 to 0.19.
                var y = s * (-.29f + i * .12f);
                // Odd holds sit 0.03 further out, giving the columns a zigzag.
                var x = side * s * (.36f + i % 2 * .03f);
                // Hold i lights over heat from i/5 to (i+1)/5, so heat 0.5 fully lights holds 0
                // and 1 and half-lights hold 2.
                var on = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_heat * 5f - i));
                var c = tint; c.a = .06f + on * .2f;
                Vector2 root = new Vector2(x, y), tip = root + new Vector2(-side * s * .065f, s * .025f);
                Stroke(mesh, root, tip, 1f, c);
                Stroke(mesh, root, root + Vector2.up * s * .065f, .8f, c);
            }
        // Rare motes drift upward on each side, fading in and out as they rise.
        for (var i = 0; i < 8; i++)
        {
            // Golden-ratio spacing and three speed tiers keep the eight motes from rising
            // together.
            var p = Mathf.Repeat(i * .618034f + _clock * (.17f + i % 3 * .015f), 1f);
            var side = i % 2 == 0 ? -1 : 1;
            var pos = new Vector2(side * s * (.33f - p * .06f), s * (-.23f + p * .62f));
            // The sine of the phase makes each mote fade in at the bottom and out at the top of
            // its rise.
            var c = tint; c.a = (.12f + _heat * .29f) * Mathf.Sin(p * Mathf.PI);
            Stroke(mesh, pos, pos - new Vector2(side * .5f, 1.5f + _heat), .6f, c);
        }
    }

    static void Stroke(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        var d = b - a;
        var n = new Vector2(-d.y, d.x).normalized * width * .5f;
        Quad(mesh, a - n, a + n, b + n, b - n, tint);
    }

    static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        var v = mesh.currentVertCount;
        mesh.AddVert(a, color, Vector2.zero); mesh.AddVert(b, color, Vector2.zero);
        mesh.AddVert(c, color, Vector2.zero); mesh.AddVert(d, color, Vector2.zero);
        mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
    }
}
