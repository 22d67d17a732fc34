// Stand-in for the Unity engine's mesh and graphics buffers (UnityEngine.dll); not the real engine.
using Unity.Collections;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }
    public struct BoneWeight1 { public float weight; public int boneIndex; }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2 }
        readonly byte[] m_data;
        public int count { get; }
        public int stride { get; }
        public Target target { get; }
        internal GraphicsBuffer(Target target, int count, int stride, byte[] data) { this.target = target; this.count = count; this.stride = stride; m_data = data; }
        /// <summary>
        /// Copies from the bytes captured when the mesh built this buffer, so later mesh edits
        /// don't show up; Dispose releases nothing here, where Unity frees the GPU buffer.
        /// </summary>
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        sealed class Sub { public MeshTopology topology; public int[] indices = Array.Empty<int>(); public int baseVertex; }
        sealed class BlendShape { public string name; public List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames = new(); }
        Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        Color[] m_colors = Array.Empty<Color>();
        Vector4[][] m_uv = Enumerable.Repeat(Array.Empty<Vector4>(), 8).ToArray();
        int[] m_uvDim = new int[8];
        List<Sub> m_subs = new() { new Sub() };
        Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        byte[] m_bonesPerVertex = Array.Empty<byte>();
        BoneWeight1[] m_weights = Array.Empty<BoneWeight1>();
        List<BlendShape> m_blends = new();
        bool m_readable = true;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Mesh() { }
        internal override Object CloneAsset()
        {
            var m = (Mesh)MemberwiseCloneObject();
            m.m_uv = m_uv.Select(u => (Vector4[])u.Clone()).ToArray(); m.m_uvDim = (int[])m_uvDim.Clone();
            m.m_subs = m_subs.Select(s => new Sub { topology = s.topology, indices = (int[])s.indices.Clone(), baseVertex = s.baseVertex }).ToList();
            m.m_blends = m_blends.Select(b => new BlendShape { name = b.name, frames = new(b.frames) }).ToList();
            return m;
        }

        public bool isReadable => m_readable;
        /// <summary>
        /// Only clears the readable flag; the arrays are kept, so GetVertexBuffer and
        /// GetIndexBuffer still return the full data afterwards, whereas Unity uploads the data and
        /// then frees its CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }
        public void MarkDynamic() { }
        /// <summary>
        /// A non-readable mesh yields empty arrays here with no message; Unity also logs an error
        /// when such a mesh is read.
        /// </summary>
        T[] Read<T>(T[] a) => m_readable ? (T[])a.Clone() : Array.Empty<T>();
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => Read(m_vertices); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => Read(m_normals); set => m_normals = (Vector3[])value.Clone(); }
        public Color[] colors { get => Read(m_colors); set => m_colors = (Color[])value.Clone(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        Vector2[] UV2(int ch) => Read(m_uv[ch]).Select(v => (Vector2)v).ToArray();
        void SetUV(int ch, IEnumerable<Vector4> v, int dim) { m_uv[ch] = v.ToArray(); m_uvDim[ch] = dim; }
        public void SetUVs(int channel, IEnumerable<Vector2> v) => SetUV(channel, v.Select(x => (Vector4)x), 2);
        public void SetUVs(int channel, IEnumerable<Vector3> v) => SetUV(channel, v.Select(x => (Vector4)x), 3);
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertices); }
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(normals); }
        public void Clear() { m_vertices = m_normals = Array.Empty<Vector3>(); m_colors = Array.Empty<Color>(); for (var i = 0; i < 8; i++) m_uv[i] = Array.Empty<Vector4>(); m_subs = new() { new Sub() }; m_bonesPerVertex = Array.Empty<byte>(); m_weights = Array.Empty<BoneWeight1>(); m_blends.Clear(); }

        public int subMeshCount
        {
            get => m_subs.Count;
            set { while (m_subs.Count < value) m_subs.Add(new Sub()); if (value >= 0 && m_subs.Count > value) m_subs.RemoveRange(value, m_subs.Count - value); }
        }
        public int[] triangles
        {
            get => m_readable ? m_subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray() : Array.Empty<int>();
            // Replaces every submesh with one triangle submesh without recalculating bounds or
            // checking indices against vertexCount, unlike Unity, which recalculates bounds on
            // this assignment and rejects out-of-range indices.
            set { m_subs = new() { new Sub { indices = (int[])value.Clone() } }; }
        }
        public int[] GetTriangles(int submesh) => m_readable && m_subs[submesh].topology == MeshTopology.Triangles ? GetIndices(submesh) : Array.Empty<int>();
        public int[] GetIndices(int submesh) => m_readable ? m_subs[submesh].indices.Select(i => i + m_subs[submesh].baseVertex).ToArray() : Array.Empty<int>();
        public MeshTopology GetTopology(int submesh) => m_subs[submesh].topology;
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            // calculateBounds is ignored here, so bounds change only through RecalculateBounds or
            // the bounds setter, unlike Unity, which recalculates them when it is true.
            m_subs[submesh] = new Sub { topology = topology, indices = (int[])indices.Clone(), baseVertex = baseVertex };
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            var start = m_subs.Take(index).Sum(s => s.indices.Length); var s = m_subs[index];
            // vertexCount is always the whole mesh's vertex count here, while Unity gives the
            // range of vertices the submesh's indices actually use.
            return new SubMeshDescriptor(start, s.indices.Length, s.topology) { baseVertex = s.baseVertex, vertexCount = m_vertices.Length };
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero); foreach (var v in m_vertices) b.Encapsulate(v); bounds = b;
        }

        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights
        {
            get
            {
                var r = new BoneWeight[m_bonesPerVertex.Length]; var at = 0;
                for (var v = 0; v < r.Length; v++)
                {
                    var w = m_weights.Skip(at).Take(m_bonesPerVertex[v]).Take(4).ToArray(); at += m_bonesPerVertex[v];
                    BoneWeight1 W(int i) => i < w.Length ? w[i] : default;
                    r[v] = new BoneWeight { weight0 = W(0).weight, boneIndex0 = W(0).boneIndex, weight1 = W(1).weight, boneIndex1 = W(1).boneIndex, weight2 = W(2).weight, boneIndex2 = W(2).boneIndex, weight3 = W(3).weight, boneIndex3 = W(3).boneIndex };
                }
                return r;
            }
            set
            {
                var counts = new List<byte>(); var weights = new List<BoneWeight1>();
                foreach (var b in value)
                {
                    var set = new[] { (b.weight0, b.boneIndex0), (b.weight1, b.boneIndex1), (b.weight2, b.boneIndex2), (b.weight3, b.boneIndex3) }.Where(x => x.Item1 > 0f).OrderByDescending(x => x.Item1).ToArray();
                    counts.Add((byte)set.Length); weights.AddRange(set.Select(x => new BoneWeight1 { weight = x.Item1, boneIndex = x.Item2 }));
                }
                m_bonesPerVertex = counts.ToArray(); m_weights = weights.ToArray();
            }
        }
        /// <summary>
        /// The stub NativeArray copies the mesh array, so writes to the result never reach the
        /// mesh; Unity returns a view of the mesh's own data.
        /// </summary>
        public NativeArray<byte> GetBonesPerVertex() => new(m_bonesPerVertex, Allocator.None);
        public NativeArray<BoneWeight1> GetAllBoneWeights() => new(m_weights, Allocator.None);

        public int blendShapeCount => m_blends.Count;
        public int GetBlendShapeFrameCount(int shapeIndex) => m_blends[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => m_blends[shapeIndex].frames[frameIndex].weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = m_blends[shapeIndex].frames[frameIndex];
            f.dv?.CopyTo(deltaVertices, 0);
            if (deltaNormals != null) f.dn?.CopyTo(deltaNormals, 0);
            if (deltaTangents != null) f.dt?.CopyTo(deltaTangents, 0);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var b = m_blends.FirstOrDefault(x => x.name == shapeName);
            if (b == null) m_blends.Add(b = new BlendShape { name = shapeName });
            b.frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        // GPU view of the data: stream 0 holds position, normal, tangent, color and uv0 as floats; stream 1 holds skin weights and indices.
        IEnumerable<(VertexAttribute attr, VertexAttributeFormat fmt, int dim, int stream)> Layout()
        {
            int n = m_vertices.Length;
            yield return (VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0);
            if (n > 0 && m_normals.Length == n) yield return (VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0);
            if (n > 0 && m_colors.Length == n) yield return (VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 0);
            for (var c = 0; c < 8; c++) if (n > 0 && m_uv[c].Length == n) yield return (VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, m_uvDim[c], 0);
            if (n > 0 && m_bonesPerVertex.Length == n && m_weights.Length > 0)
            {
                yield return (VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4, 1);
                yield return (VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, 1);
            }
        }
        public bool HasVertexAttribute(VertexAttribute attr) => Layout().Any(l => l.attr == attr);
        public int GetVertexAttributeDimension(VertexAttribute attr) => Layout().FirstOrDefault(l => l.attr == attr).dim;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Layout().FirstOrDefault(l => l.attr == attr).fmt;
        public int GetVertexAttributeStream(VertexAttribute attr) => Layout().Where(l => l.attr == attr).Select(l => l.stream).DefaultIfEmpty(-1).First();
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            var off = 0;
            foreach (var l in Layout()) { if (l.attr == attr) return off; if (l.stream == GetVertexAttributeStream(attr)) off += l.dim * 4; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => Layout().Where(l => l.stream == stream).Sum(l => l.dim * 4);
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = GetVertexBufferStride(index), n = m_vertices.Length; var data = new byte[stride * n]; var at = 0;
            void F(float f) { BitConverter.TryWriteBytes(data.AsSpan(at), f); at += 4; }
            void U(uint u) { BitConverter.TryWriteBytes(data.AsSpan(at), u); at += 4; }
            var starts = new int[n]; for (int v = 1; v < n; v++) starts[v] = starts[v - 1] + m_bonesPerVertex[v - 1];
            for (var v = 0; v < n; v++)
                foreach (var l in Layout().Where(l => l.stream == index))
                    switch (l.attr)
                    {
                        case VertexAttribute.Position: F(m_vertices[v].x); F(m_vertices[v].y); F(m_vertices[v].z); break;
                        case VertexAttribute.Normal: F(m_normals[v].x); F(m_normals[v].y); F(m_normals[v].z); break;
                        case VertexAttribute.Color: for (var i = 0; i < 4; i++) F(m_colors[v][i]); break;
                        case >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7: for (var i = 0; i < l.dim; i++) F(m_uv[l.attr - VertexAttribute.TexCoord0][v][i]); break;
                        case VertexAttribute.BlendWeight: for (var i = 0; i < 4; i++) F(i < m_bonesPerVertex[v] ? m_weights[starts[v] + i].weight : 0f); break;
                        case VertexAttribute.BlendIndices: for (var i = 0; i < 4; i++) U(i < m_bonesPerVertex[v] ? (uint)m_weights[starts[v] + i].boneIndex : 0u); break;
                    }
            return new GraphicsBuffer(vertexBufferTarget, n, stride, data);
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = m_subs.SelectMany(s => s.indices).ToArray(); var size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var data = new byte[all.Length * size];
            for (var i = 0; i < all.Length; i++) if (size == 4) BitConverter.TryWriteBytes(data.AsSpan(i * 4), (uint)all[i]); else BitConverter.TryWriteBytes(data.AsSpan(i * 2), (ushort)all[i]);
            return new GraphicsBuffer(indexBufferTarget, all.Length, size, data);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16, UInt32 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, vertexCount;
        public MeshTopology topology;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this = default; this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4 }
    public enum RenderQueue { Transparent = 3000 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace Unity.Collections
{
    public enum Allocator { None = 1 }
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly T[] m_items;
        /// <summary>
        /// The allocator is ignored and Dispose is empty, unlike Unity, whose constructor throws
        /// for Allocator.None and whose Dispose frees native memory.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { m_items = (T[])array.Clone(); }
        public int Length => m_items?.Length ?? 0;
        public T this[int index] { get => m_items[index]; set => m_items[index] = value; }
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? Array.Empty<T>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
