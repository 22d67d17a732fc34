// Stand-in for the Unity engine's renderers, mesh filters, LOD groups and lights (UnityEngine.dll); not the real engine. Nothing is drawn.
using UnityEngine.Rendering;
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        /// <summary>
        /// Only checks enabled and active state; in Unity it is true only while some camera sees
        /// the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_blocks.Remove(materialIndex); return; }
            if (!m_blocks.TryGetValue(materialIndex, out var b)) m_blocks[materialIndex] = b = new MaterialPropertyBlock();
            properties.CopyTo(b);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { if (m_blocks.TryGetValue(materialIndex, out var b)) b.CopyTo(dest); else dest.Clear(); }
        internal virtual Bounds LocalMeshBounds() => default;
        /// <summary>
        /// The setter is ignored here, while Unity stores the given bounds as an override.
        /// </summary>
        public Bounds localBounds { get => LocalMeshBounds(); set { } }
        public Bounds bounds
        {
            get
            {
                var lb = LocalMeshBounds(); var m = transform.localToWorldMatrix; Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (var i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh ? f.sharedMesh.bounds : default; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum SkinQuality { Auto }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_bones = Array.Empty<Transform>();
        readonly Dictionary<int, float> m_blendWeights = new();
        Bounds? m_localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public new Bounds localBounds { get => LocalMeshBounds(); set => m_localBounds = value; }
        internal override Bounds LocalMeshBounds() => m_localBounds ?? (sharedMesh ? sharedMesh.bounds : default);
        public float GetBlendShapeWeight(int index) => m_blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_blendWeights[index] = value;
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh; if (!src || mesh == null) return;
            var v = src.vertices; var n = src.normals; var count = v.Length;
            // Only the last frame of each blend shape is used, scaled linearly by weight over that
            // frame's weight; Unity interpolates between all frames of a shape.
            for (var s = 0; s < src.blendShapeCount; s++)
            {
                var w = GetBlendShapeWeight(s); var frames = src.GetBlendShapeFrameCount(s); if (w == 0f || frames == 0) continue;
                var fw = src.GetBlendShapeFrameWeight(s, frames - 1); var dv = new Vector3[count]; var dn = new Vector3[count];
                src.GetBlendShapeFrameVertices(s, frames - 1, dv, dn, null);
                var k = fw == 0f ? 0f : w / fw;
                for (var i = 0; i < count; i++) { v[i] += dv[i] * k; if (i < n.Length) n[i] += dn[i] * k; }
            }
            var counts = src.GetBonesPerVertex(); var weights = src.GetAllBoneWeights(); var bind = src.bindposes;
            var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, useScale ? transform.lossyScale : Vector3.one).inverse;
            if (counts.Length == count && m_bones.Length > 0)
            {
                var at = 0;
                for (var i = 0; i < count; i++)
                {
                    Vector3 p = Vector3.zero, q = Vector3.zero; var total = 0f;
                    for (var j = 0; j < counts[i]; j++, at++)
                    {
                        var bw = weights[at]; if (bw.boneIndex >= m_bones.Length || bw.boneIndex >= bind.Length || !m_bones[bw.boneIndex]) continue;
                        var m = toLocal * m_bones[bw.boneIndex].localToWorldMatrix * bind[bw.boneIndex];
                        p += m.MultiplyPoint3x4(v[i]) * bw.weight; if (i < n.Length) q += m.MultiplyVector(n[i]) * bw.weight; total += bw.weight;
                    }
                    if (total > 0f) { v[i] = p / total; if (i < n.Length) n[i] = q.normalized; }
                }
            }
            else if (useScale) for (var i = 0; i < count; i++) v[i] = Vector3.Scale(v[i], transform.lossyScale);
            mesh.Clear(); mesh.vertices = v; mesh.normals = n; mesh.uv = src.uv; mesh.subMeshCount = src.subMeshCount;
            for (var s = 0; s < src.subMeshCount; s++) mesh.SetIndices(src.GetIndices(s), src.GetTopology(s), s);
            mesh.RecalculateBounds();
        }
    }

    public enum LODFadeMode { None, CrossFade }
    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }
    /// <summary>
    /// Stores LODs only; nothing here switches renderers by screen size as Unity does.
    /// </summary>
    public sealed class LODGroup : Component
    {
        LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone() ?? Array.Empty<Renderer>()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) => m_lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone() ?? Array.Empty<Renderer>()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum LightRenderMode { Auto, ForceVertex = 2 }
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, bounceIntensity = 1f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }
}
