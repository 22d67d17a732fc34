// Stand-in for the engine's UI graphics (UnityEngine.UI.dll); not the real engine.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public class VertexHelper
    {
        internal readonly List<UIVertex> verts = new();
        internal readonly List<int> indices = new();
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        internal void Quad(Rect r, Color32 c)
        {
            var v = verts.Count;
            AddVert(new Vector2(r.xMin, r.yMin), c, new Vector2(0, 0)); AddVert(new Vector2(r.xMin, r.yMax), c, new Vector2(0, 1));
            AddVert(new Vector2(r.xMax, r.yMax), c, new Vector2(1, 1)); AddVert(new Vector2(r.xMax, r.yMin), c, new Vector2(1, 0));
            AddTriangle(v, v + 1, v + 2); AddTriangle(v + 2, v + 3, v);
        }
    }

    public static class CanvasUpdateRegistry
    {
        internal static int s_graphics, s_layout;
        public static bool IsRebuildingGraphics() => s_graphics > 0;
        public static bool IsRebuildingLayout() => s_layout > 0;
    }

    // There is no render loop here: a dirty graphic rebuilds its mesh at once, through the same OnPopulateMesh path the
    // canvas update uses, and keeps the vertex count of the last build.
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_defaultMaterial;
        Color _color = Color.white;
        Material _material;
        Vector2 _builtSize;
        public int vertexCount { get; private set; }
        public bool raycastTarget { get; set; } = true;
        public virtual Color color { get => _color; set { if (_color == value) return; _color = value; SetVerticesDirty(); } }
        public virtual Material defaultMaterial => s_defaultMaterial ? s_defaultMaterial : s_defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        /// <summary>
        /// Assigning a material here rebuilds the mesh and never passes the material to the canvas
        /// renderer. The engine's setter marks only the material dirty.
        /// </summary>
        public virtual Material material { get => _material ? _material : defaultMaterial; set { if (_material == value) return; _material = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// Returns the raw rect even on a pixel-perfect canvas, where the engine snaps the rect to
        /// whole pixels.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : default;

        protected override void OnEnable() { SetVerticesDirty(); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(rectTransform);

        public virtual void SetVerticesDirty() { if (IsActive() && rectTransform) Rebuild(); }

        public void Rebuild()
        {
            CanvasUpdateRegistry.s_graphics++;
            try
            {
                var vh = new VertexHelper();
                OnPopulateMesh(vh);
                foreach (var effect in GetComponents<BaseMeshEffect>()) if (effect.IsActive()) effect.ModifyMesh(vh);
                vertexCount = vh.currentVertCount;
                _builtSize = rectTransform.rect.size;
            }
            finally { CanvasUpdateRegistry.s_graphics--; }
        }

        // Stands for the engine's dimension-change notice: a graphic whose rect a layout pass resized is rebuilt.
        internal void RebuildIfResized() { if (rectTransform && rectTransform.rect.size != _builtSize) SetVerticesDirty(); }

        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); vh.Quad(GetPixelAdjustedRect(), color); }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginVertical { Bottom, Top }
        Sprite _sprite, _override;
        Type _type;
        FillMethod _fillMethod = FillMethod.Radial360;
        int _fillOrigin;
        float _fillAmount = 1f, _ppuMultiplier = 1f;
        bool _preserveAspect, _fillCenter = true;

        void Set<T>(ref T field, T value) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; SetVerticesDirty(); }
        public Sprite sprite { get => _sprite; set { Set(ref _sprite, value); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); } }
        public Sprite overrideSprite { get => _override ? _override : _sprite; set => Set(ref _override, value); }
        public Type type { get => _type; set => Set(ref _type, value); }
        public FillMethod fillMethod { get => _fillMethod; set => Set(ref _fillMethod, value); }
        public int fillOrigin { get => _fillOrigin; set => Set(ref _fillOrigin, value); }
        public float fillAmount { get => _fillAmount; set => Set(ref _fillAmount, Mathf.Clamp01(value)); }
        public bool fillCenter { get => _fillCenter; set => Set(ref _fillCenter, value); }
        public bool preserveAspect { get => _preserveAspect; set => Set(ref _preserveAspect, value); }
        public float pixelsPerUnitMultiplier { get => _ppuMultiplier; set => Set(ref _ppuMultiplier, Mathf.Max(0.01f, value)); }

        Vector2 SpriteSize => overrideSprite ? overrideSprite.rect.size * (100f / overrideSprite.pixelsPerUnit) : Vector2.zero;
        // Sliced and tiled images prefer their sprite's border; the canvas reference is 100 pixels per unit.
        float Preferred(int axis)
        {
            if (type is Type.Simple or Type.Filled) return SpriteSize[axis];
            var s = overrideSprite;
            return s ? (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) * 100f / (s.pixelsPerUnit * pixelsPerUnitMultiplier) : 0f;
        }
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float preferredWidth => Preferred(0);
        public float preferredHeight => Preferred(1);
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var size = SpriteSize;
            // Preserve aspect applies here to every image type. The engine honours it only for
            // simple and filled images.
            if (preserveAspect && size.x > 0f && size.y > 0f && r.height > 0f)
            {
                var pivot = rectTransform.pivot;
                if (size.x / size.y > r.width / r.height) { var h = r.height; r.height = r.width * size.y / size.x; r.y += (h - r.height) * pivot.y; }
                else { var w = r.width; r.width = r.height * size.x / size.y; r.x += (w - r.width) * pivot.x; }
            }
            if (type == Type.Filled)
            {
                if (fillAmount <= 0f) return;
                // Radial fills are kept as the whole quad; only the linear fills crop it.
                if (fillMethod is FillMethod.Horizontal or FillMethod.Vertical)
                {
                    var axis = fillMethod == FillMethod.Horizontal ? 0 : 1;
                    var min = r.min; var max = r.max; var cut = (max[axis] - min[axis]) * fillAmount;
                    if (fillOrigin == 0) max[axis] = min[axis] + cut; else min[axis] = max[axis] - cut;
                    r = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                }
            }
            // Sliced and tiled images also come out as this single quad, where the engine builds a
            // nine-slice or repeated-tile mesh.
            vh.Quad(r, color);
        }
    }

    /// <summary>
    /// Clips nothing here. The engine's mask hides children outside its graphic through the stencil
    /// buffer.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    /// <summary>
    /// Does no raycasting here, unlike the engine's raycaster, which hit-tests the canvas graphics
    /// for pointer events.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);

        // The copies go first so that they are drawn under the original vertices, as the engine's shadow does.
        public override void ModifyMesh(VertexHelper vh)
        {
            var verts = vh.verts.ToArray(); var indices = vh.indices.ToArray();
            vh.Clear();
            foreach (var v in verts)
            {
                var c = effectColor; c.a *= v.color.a / 255f;
                vh.verts.Add(new UIVertex { position = v.position + (Vector3)effectDistance, color = c, uv0 = v.uv0 });
            }
            vh.verts.AddRange(verts);
            vh.indices.AddRange(indices);
            foreach (var i in indices) vh.indices.Add(i + verts.Length);
        }
    }
}
