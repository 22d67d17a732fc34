// Stand-in for TextMeshPro (Unity.TextMeshPro.dll); not the real library.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineRight = 4100 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public Vector3 bottomLeft, topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
    }

    // Text is measured with a plain monospaced model: each visible character (rich-text tags removed) advances half the
    // font size, and each line takes 1.2 times the font size.
    public class TMP_Text : MaskableGraphic, ILayoutElement
    {
        const float Unbounded = float.PositiveInfinity;
        string _text = "";
        float _fontSize = 36f, _fontSizeMin = 18f, _fontSizeMax = 72f, _lineSpacing, _characterSpacing;
        bool _autoSize, _richText = true;
        TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        FontStyles _fontStyle;
        TextWrappingModes _wrapping = TextWrappingModes.Normal;
        TextOverflowModes _overflow;
        Vector4 _margin;
        TMP_FontAsset _font;
        Material _sharedMaterial;

        public TMP_TextInfo textInfo { get; } = new();
        public event Action<TMP_TextInfo> OnPreRenderText;

        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
        public virtual string text { get => _text; set => Set(ref _text, value ?? ""); }
        public float fontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public float fontSizeMin { get => _fontSizeMin; set => Set(ref _fontSizeMin, value); }
        public float fontSizeMax { get => _fontSizeMax; set => Set(ref _fontSizeMax, value); }
        public bool enableAutoSizing { get => _autoSize; set => Set(ref _autoSize, value); }
        public bool richText { get => _richText; set => Set(ref _richText, value); }
        public TextAlignmentOptions alignment { get => _alignment; set => Set(ref _alignment, value); }
        public FontStyles fontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }
        public TextWrappingModes textWrappingMode { get => _wrapping; set => Set(ref _wrapping, value); }
        public bool enableWordWrapping { get => _wrapping != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get => _overflow; set => Set(ref _overflow, value); }
        public Vector4 margin { get => _margin; set => Set(ref _margin, value); }
        public float lineSpacing { get => _lineSpacing; set => Set(ref _lineSpacing, value); }
        public float characterSpacing { get => _characterSpacing; set => Set(ref _characterSpacing, value); }
        public TMP_FontAsset font { get => _font; set => Set(ref _font, value); }
        public Material fontSharedMaterial { get => _sharedMaterial ? _sharedMaterial : _font ? _font.material : null; set { _sharedMaterial = value; SetVerticesDirty(); } }
        /// <summary>
        /// Here this only marks the vertices dirty. TextMeshPro recomputes the mesh padding from
        /// the material's shader properties.
        /// </summary>
        public void UpdateMeshPadding() => SetVerticesDirty();

        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
        public float preferredWidth => GetPreferredValues(_text, Unbounded, Unbounded).x;
        public float preferredHeight => GetPreferredValues(_text, rectTransform ? rectTransform.rect.width : Unbounded, Unbounded).y;
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, Unbounded, Unbounded);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var size = _autoSize ? _fontSizeMax : _fontSize;
            var visible = Visible(text);
            if (visible.Length == 0) return Vector2.zero;
            var lines = Lines(visible, width - _margin.x - _margin.z, size);
            return new Vector2(lines.Max(l => l.width) + _margin.x + _margin.z, lines.Count * LineHeight(size) + _margin.y + _margin.w);
        }

        /// <summary>
        /// When rich text is on, anything between angle brackets is dropped. TextMeshPro strips
        /// only the tags it recognises and shows any others as literal text.
        /// </summary>
        string Visible(string text) => _richText ? Regex.Replace(text ?? "", "<[^>]+>", "") : text ?? "";
        float Advance(float size) => size * (0.5f + _characterSpacing / 100f + ((_fontStyle & FontStyles.Bold) != 0 ? 0.07f : 0f));
        float LineHeight(float size) => size * (1.2f + _lineSpacing / 100f);

        // Breaks at line feeds and, when wrapping, at the last space that keeps the line inside the width (mid-word if none).
        List<(int start, int end, float width)> Lines(string s, float width, float size)
        {
            var advance = Advance(size);
            var wrap = _wrapping != TextWrappingModes.NoWrap;
            var lines = new List<(int, int, float)>();
            int start = 0, space = -1;
            for (var i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || s[i] == '\n') { lines.Add((start, i, (i - start) * advance)); start = i + 1; space = -1; continue; }
                if (s[i] == ' ') space = i;
                if (!wrap || i == start || (i + 1 - start) * advance <= width + 0.001f) continue;
                var end = space > start ? space : i;
                lines.Add((start, end, (end - start) * advance));
                start = end == space ? end + 1 : end; space = -1;
            }
            return lines;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            r = Rect.MinMaxRect(r.xMin + _margin.x, r.yMin + _margin.w, r.xMax - _margin.z, r.yMax - _margin.y);
            var s = Visible(_text);
            var wrapWidth = _wrapping != TextWrappingModes.NoWrap ? r.width : Unbounded;
            if (_autoSize)
            {
                // Steps down from the largest size until the text fits the rect; the size found is what fontSize reports.
                var size = _fontSizeMax;
                for (; size > _fontSizeMin; size -= 1f)
                {
                    var fit = Lines(s, wrapWidth, size);
                    if (fit.Max(l => l.width) <= r.width + 0.01f && fit.Count * LineHeight(size) <= r.height + 0.01f) break;
                }
                _fontSize = Mathf.Max(size, _fontSizeMin);
            }
            var lines = Lines(s, wrapWidth, _fontSize);
            float advance = Advance(_fontSize), lineHeight = LineHeight(_fontSize);
            var vertical = (int)_alignment & 0xFF00;
            var horizontal = (int)_alignment & 0xFF;
            var top = vertical == 256 ? r.yMax : vertical == 1024 ? r.yMin + lines.Count * lineHeight : r.center.y + lines.Count * lineHeight / 2f;
            var info = new TMP_CharacterInfo[s.Length];
            for (var n = 0; n < lines.Count; n++)
            {
                var (start, end, width) = lines[n];
                var x = horizontal == 4 ? r.xMax - width : horizontal == 2 ? r.center.x - width / 2f : r.xMin;
                var y = top - n * lineHeight;
                for (var i = start; i < end; i++, x += advance)
                {
                    var c = new TMP_CharacterInfo { bottomLeft = new Vector3(x, y - _fontSize), topRight = new Vector3(x + advance, y) };
                    var outside = c.topRight.x > r.xMax + 0.01f || c.bottomLeft.y < r.yMin - 0.01f;
                    // Any mode other than Overflow just hides the characters that pass the right
                    // or bottom edge, and no ellipsis is added. TextMeshPro's Ellipsis mode ends
                    // the truncated text with an ellipsis character.
                    c.isVisible = !char.IsWhiteSpace(s[i]) && (_overflow == TextOverflowModes.Overflow || !outside);
                    info[i] = c;
                }
            }
            textInfo.characterCount = s.Length;
            textInfo.characterInfo = info;
            OnPreRenderText?.Invoke(textInfo);
            // Each visible character becomes a plain quad in the graphic's colour with UVs from 0
            // to 1. TextMeshPro draws glyphs sampled from the font asset's atlas instead.
            foreach (var c in info)
            {
                if (!c.isVisible) continue;
                var v = vh.currentVertCount;
                vh.AddVert(c.bottomLeft, color, new Vector2(0, 0)); vh.AddVert(new Vector3(c.bottomLeft.x, c.topRight.y), color, new Vector2(0, 1));
                vh.AddVert(c.topRight, color, new Vector2(1, 1)); vh.AddVert(new Vector3(c.topRight.x, c.bottomLeft.y), color, new Vector2(1, 0));
                vh.AddTriangle(v, v + 1, v + 2); vh.AddTriangle(v + 2, v + 3, v);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
