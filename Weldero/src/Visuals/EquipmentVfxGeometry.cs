/*
 * Samples points and normals across the visible surface of equipment renderers, and builds
 * sub-meshes limited to chosen bone regions. Create resolves the renderer's mesh and builds one
 * material mask per submesh, which may be alpha-textured. It then asks a per-mesh MeshLayouts
 * entry for a Layout: barycentric samples over triangles, with vertex, particle or bounding-box
 * fallbacks. SurfaceSamples re-evaluates that Layout in place on each refresh, from the rest pose
 * plus blend shapes and bone matrices, or from a baked mesh. Mesh data comes from the CPU copy
 * when readable, otherwise it is decoded from GPU vertex and index buffers. Two weak-keyed static
 * caches, for mesh geometry and downsampled alpha planes, are shared by all calls and reset by
 * ClearCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Weldero.Visuals;

public static partial class EquipmentVfxGeometry
{
    /// <summary>
    /// Entries are keyed weakly by Mesh, so an entry goes away with its mesh. Invalidate drops a
    /// single entry and ClearCache replaces the whole table.
    /// </summary>
    private static ConditionalWeakTable<Mesh,MeshLayouts> cache=new();
    /// <summary>
    /// Downsampled alpha planes keyed weakly by texture. Each added entry counts toward
    /// MaximumAlphaMasks, including failed reads stored as Missing.
    /// </summary>
    private static ConditionalWeakTable<Texture,AlphaPlane> alphaCache=new();
    /// <summary>
    /// Alpha channel of a texture at up to AlphaResolution texels per side, stored as one byte per
    /// texel in rows (index y*Width+x). The texture's wrap modes are kept so UVs outside [0,1] map
    /// the way the sampler would map them.
    /// </summary>
    private sealed class AlphaPlane
    {
        public int Width,Height;
        public byte[] Values=Array.Empty<byte>();
        public TextureWrapMode WrapU,WrapV;
        /// <summary>
        /// Shared sentinel with empty Values. Allows always returns false on it, so every
        /// alpha-tested sample of a material that got this plane is rejected.
        /// </summary>
        public static readonly AlphaPlane Missing=new();
        /// <summary>
        /// Maps a texel index into [0,size) by wrap mode. With size 4: Clamp gives -1→0 and 5→3.
        /// MirrorOnce gives -1→0 and -2→1. Mirror has period 8, so 5→2 and -1→0. Repeat gives -1→3.
        /// </summary>
        private static int Wrap(int value,int size,TextureWrapMode mode)
        {
            if(mode==TextureWrapMode.Clamp)return Mathf.Clamp(value,0,size-1);
            if(mode==TextureWrapMode.MirrorOnce)return Mathf.Clamp(value<0?-value-1:value,0,size-1);
            if(mode==TextureWrapMode.Mirror){int mirrored=((value%(size*2))+(size*2))%(size*2);return mirrored>=size?size*2-mirrored-1:mirrored;}
            // Repeat and any other mode: the second modulo turns C#'s negative remainders
            // positive.
            return ((value%size)+size)%size;
        }
        /// <summary>
        /// Takes the minimum alpha of the 2x2 texel block around the UV instead of interpolating,
        /// so a sample passes only when all four neighbours reach the cutoff. Texel centres sit at
        /// half-integers, hence the -.5. With Width 128 and uv.x .5, px is 63.5, so texels 63 and
        /// 64 are tested.
        /// </summary>
        public bool Allows(Vector2 uv,float cutoff)
        {
            // An empty plane (Missing) or a non-finite UV rejects the sample before any indexing.
            if(Values.Length==0||!Finite(uv.x)||!Finite(uv.y))return false;
            float px=uv.x*Width-.5f;
            float py=uv.y*Height-.5f;
            int x0=Mathf.FloorToInt(px),y0=Mathf.FloorToInt(py);
            int alpha=255;
            for(int x=0;x<2;x++)for(int y=0;y<2;y++)alpha=Math.Min(alpha,Values[Wrap(y0+y,Height,WrapV)*Width+Wrap(x0+x,Width,WrapU)]);
            // The comparison is made in 0..1. An alpha byte of 20 gives about .078, which fails
            // the .08 cutoff used for equipment textures.
            return alpha/255f>=cutoff;
        }
    }
    /// <summary>
    /// Per-submesh rule for where samples may fall. Eligible=false excludes the whole submesh.
    /// Alpha, when set, excludes texels below Cutoff after the UV is scaled by Scale and shifted by
    /// Offset. Key folds the settings into a string used in the layout cache key.
    /// </summary>
    private sealed class MaterialMask
    {
        public bool Eligible;
        public Vector2 Scale=Vector2.one,Offset;
        public float Cutoff;
        public AlphaPlane? Alpha;
        public string Key="";
        /// <summary>
        /// With no alpha plane, eligibility alone decides.
        /// </summary>
        public bool Allows(Vector2 uv)=>Eligible&&(Alpha==null||Alpha.Allows(Vector2.Scale(uv,Scale)+Offset,Cutoff));
    }
    /// <summary>
    /// Geometry snapshot of one mesh, taken once at construction. It also holds a dictionary of
    /// Layouts keyed by sample count, bone selection, mask keys and profile key.
    /// </summary>
    private sealed class MeshLayouts
    {
        private readonly Vector3[] vertices,normals;
        private readonly Vector2[] uv;
        private readonly int[] triangles,triangleMaterials;
        private readonly Bounds bounds;
        private readonly Matrix4x4[] bindposes;
        private readonly Influence[][] influences;
        private readonly Dictionary<string,Layout> layouts=new();
        /// <summary>
        /// Every array starts empty, so a failed read still leaves consistent empty geometry.
        /// Readable meshes use the CPU arrays; other meshes go through ReadGpuMesh. Only
        /// triangle-topology submeshes contribute. triangleMaterials holds the submesh index of
        /// each triangle, in step with triangles/3.
        /// </summary>
        public MeshLayouts(Mesh mesh)
        {
            bounds=mesh.bounds;
            vertices=normals=Array.Empty<Vector3>();triangles=triangleMaterials=Array.Empty<int>();uv=Array.Empty<Vector2>();
            bindposes=Array.Empty<Matrix4x4>();
            influences=Array.Empty<Influence[]>();
            try{
                // Missing or mismatched normals are replaced by zero normals of vertex length, so
                // indexing normals by vertex never goes out of range. Example: submesh 0 with 6
                // indices and submesh 1 with 3 gives triangleMaterials [0,0,1].
                if(mesh.isReadable){vertices=mesh.vertices;uv=mesh.uv;var rawNormals=mesh.normals;normals=rawNormals.Length==vertices.Length?rawNormals:new Vector3[vertices.Length];var collected=new List<int>();var materials=new List<int>();for(int sub=0;sub<mesh.subMeshCount;sub++)if(mesh.GetTopology(sub)==MeshTopology.Triangles){var selected=mesh.GetTriangles(sub);collected.AddRange(selected);materials.AddRange(Enumerable.Repeat(sub,selected.Length/3));}triangles=collected.ToArray();triangleMaterials=materials.ToArray();}
                else if(ReadGpuMesh(mesh,out var gpuVertices,out var gpuNormals,out var gpuTriangles,out var gpuInfluences,out var gpuUv,out var gpuMaterials)){vertices=gpuVertices;normals=gpuNormals;triangles=gpuTriangles;influences=gpuInfluences;uv=gpuUv;triangleMaterials=gpuMaterials;}
            }catch{vertices=normals=Array.Empty<Vector3>();triangles=Array.Empty<int>();}
            // Bindposes are read on their own, so a failure here leaves them empty without
            // discarding the geometry.
            try{bindposes=mesh.bindposes;}catch{}
            // CPU bone weights replace any GPU-decoded influences only when at least one vertex
            // has a positive weight. Otherwise the ReadGpuMesh influences, or the empty array,
            // remain.
            try{var decoded=ReadInfluences(mesh,vertices.Length);if(decoded.Any(vertex=>vertex.Length>0))influences=decoded;}catch{}
        }
        /// <summary>
        /// Returns a cached or newly built Layout. When bones are given, a vertex counts as
        /// selected when its weights on those bone indices sum to at least .45. Example: .3 and .2
        /// on two requested bones give .5, so the vertex is selected.
        /// </summary>
        public Layout Get(Mesh mesh,int count,int[]? bones,MaterialMask[] masks,EquipmentVfxProfile? profile)
        {
            // Example key for count 36 and bones [2,5]: "36:2,5/" followed by the mask keys, "/"
            // and the profile key. A null bone list adds nothing, while an empty list adds ":", so
            // the two are cached apart.
            string key=count.ToString(CultureInfo.InvariantCulture)+(bones==null?"":":"+string.Join(",",bones))+"/"+string.Join(";",masks.Select(mask=>mask.Key))+"/"+profile?.CacheKey;
            if(layouts.TryGetValue(key,out var cached))return cached;
            bool[]? selected=null;
            if(bones!=null)
            {
                var drivers=new HashSet<int>(bones);
                // Vertices with no influence entry are never selected.
                selected=Enumerable.Range(0,vertices.Length).Select(index=>index<influences.Length&&influences[index].Where(influence=>drivers.Contains(influence.Bone)).Sum(influence=>influence.Weight)>=.45f).ToArray();
            }
            // Any limit on where samples may fall marks the request restricted. Build then returns
            // Empty instead of falling back to vertices or a box.
            bool restricted=bones!=null||masks.Any(mask=>!mask.Eligible||mask.Alpha!=null)||(profile?.Restricted==true);
            var layout=Build(vertices,normals,triangles,bounds,count,selected,uv,triangleMaterials,masks,restricted,profile);
            // Empty results are cached as well, so a repeat request costs one lookup. Once the
            // dictionary holds 64 entries it is cleared wholesale before adding.
            if(ReferenceEquals(layout,Layout.Empty)){if(layouts.Count>=64)layouts.Clear();layouts.Add(key,layout);return layout;}
            // Build returns Surface=false only from its Box fallback. The flag is captured here
            // because NativeSurface may replace the layout with particle points that have no mesh
            // vertex ids.
            bool meshVertices=layout.Surface;
            // Only unrestricted whole-mesh requests try particle sampling. If that fails, the Box
            // layout stays.
            if(!layout.Surface&&bones==null&&!restricted)layout=NativeSurface(mesh,count)??layout;
            layout.HasMeshVertexIds=meshVertices;
            // Bindposes and influences apply only when VertexIds are real mesh vertex indices.
            // Influences is aligned with VertexIds, so Influences[i] belongs to layout vertex i.
            layout.Bindposes=meshVertices?bindposes:Array.Empty<Matrix4x4>();
            layout.Influences=layout.VertexIds.Select(index=>meshVertices&&index<influences.Length?influences[index]:Array.Empty<Influence>()).ToArray();
            // Blend-shape frames are read only from readable meshes. An exception leaves the
            // layout with no blends.
            if(meshVertices&&mesh.isReadable)
            {
                try{layout.Blends=ReadBlends(mesh,layout.VertexIds);}
                catch{layout.Blends=Array.Empty<Blend>();}
            }
            // Same 64-entry limit as above.
            if(layouts.Count>=64)layouts.Clear();layouts.Add(key,layout);return layout;
        }
        /// <summary>
        /// Returns a copy of the mesh holding only triangles weighted to the selected bones. Vertex
        /// colour alpha fades from 0 to 1 as selected weight rises from .4 to .75. It needs one
        /// influence list per vertex and returns null when no triangle survives.
        /// </summary>
        public Mesh? Region(Mesh original,Transform[] bones,HashSet<Transform> selected,MaterialMask[] masks)
        {
            if(vertices.Length==0||triangles.Length==0||influences.Length!=vertices.Length)return null;
            var colors=new Color[vertices.Length];
            for(int i=0;i<colors.Length;i++)
            {
                float weight=influences[i].Where(value=>value.Bone>=0&&value.Bone<bones.Length&&selected.Contains(bones[value.Bone])).Sum(value=>value.Weight);
                // Example: weight .575 gives InverseLerp .5, and SmoothStep of that is .5. A
                // weight of .4 or less gives alpha 0.
                colors[i]=new(1,1,1,Mathf.SmoothStep(0,1,Mathf.InverseLerp(.4f,.75f,weight)));
            }
            var filtered=new List<int>();
            // A triangle is kept when all three corners have alpha above zero, meaning a weight
            // above .4, and its submesh mask is eligible. Triangles with no submesh entry or no
            // matching mask are kept. All kept triangles are merged into a single submesh.
            for(int i=0;i+2<triangles.Length;i+=3)if((i/3>=triangleMaterials.Length||triangleMaterials[i/3]>=masks.Length||masks[triangleMaterials[i/3]].Eligible)&&colors[triangles[i]].a>0&&colors[triangles[i+1]].a>0&&colors[triangles[i+2]].a>0)filtered.AddRange(new[]{triangles[i],triangles[i+1],triangles[i+2]});
            if(filtered.Count==0)return null;
            Mesh? region;
            if(original.isReadable)
            {
                // A readable mesh is cloned, which carries over its skinning, blend shapes and
                // other attributes. Only the index data is replaced.
                region=Object.Instantiate(original);region.subMeshCount=1;region.triangles=filtered.ToArray();
            }
            else
            {
                // A non-readable mesh is rebuilt from the decoded arrays. That copy cannot carry
                // blend shapes and needs bindposes for skinning, so without them there is no
                // region.
                if(original.blendShapeCount>0||bindposes.Length==0)return null;
                region=new()
                {
                    indexFormat=original.indexFormat,
                    vertices=vertices,normals=normals,uv=uv,triangles=filtered.ToArray(),bindposes=bindposes
                };
                var weights=new BoneWeight[vertices.Length];
                for(int i=0;i<weights.Length;i++)
                {
                    // BoneWeight holds four influences, so the four heaviest are kept and rescaled
                    // to sum to 1. Example: .5,.3,.1,.05,.05 keeps the first four, which sum to
                    // .95, and become about .526,.316,.105,.053.
                    var values=influences[i].OrderByDescending(value=>value.Weight).Take(4).ToArray();
                    float sum=values.Sum(value=>value.Weight);
                    for(int k=0;k<values.Length;k++)
                    {
                        var value=values[k];float normalized=sum>0?value.Weight/sum:0;
                        if(k==0){weights[i].boneIndex0=value.Bone;weights[i].weight0=normalized;}
                        else if(k==1){weights[i].boneIndex1=value.Bone;weights[i].weight1=normalized;}
                        else if(k==2){weights[i].boneIndex2=value.Bone;weights[i].weight2=normalized;}
                        else {weights[i].boneIndex3=value.Bone;weights[i].weight3=normalized;}
                    }
                }
                region.boneWeights=weights;
            }
            // The original bounds overwrite those computed from the subset when triangles were
            // assigned.
            region.name="Weldero isolated worn surface region";region.colors=colors;region.bounds=original.bounds;return region;
        }
    }
    /// <summary>
    /// One blend-shape frame: the shape weight at which it applies, and position and normal deltas
    /// for each layout vertex.
    /// </summary>
    internal sealed class BlendFrame
    {
        public float Weight;
        public Vector3[] Positions=Array.Empty<Vector3>();
        public Vector3[] Normals=Array.Empty<Vector3>();
    }
    /// <summary>
    /// Blend-shape index on the renderer plus its frames, sorted by ascending weight. ReadBlends
    /// only keeps shapes with two or more frames.
    /// </summary>
    internal sealed class Blend
    {
        public int Index;
        public BlendFrame[] Frames=Array.Empty<BlendFrame>();
    }
    /// <summary>
    /// Sampling recipe. Sample i blends layout vertices Indices[3i], Indices[3i+1] and
    /// Indices[3i+2] with the barycentric Weights[i]. VertexIds maps layout vertices to mesh
    /// vertices, or to particle or box points when HasMeshVertexIds is false. A point sample
    /// repeats one vertex three times with weights (1,0,0).
    /// </summary>
    internal sealed class Layout
    {
        /// <summary>
        /// Shared sentinel with zero samples. Get returns it before setting any fields on a layout.
        /// </summary>
        public static readonly Layout Empty=new();
        public bool Surface;
        public bool HasMeshVertexIds;
        public Vector3[] Vertices=Array.Empty<Vector3>();
        public Vector3[] Normals=Array.Empty<Vector3>();
        public Vector3[] Weights=Array.Empty<Vector3>();
        public int[] VertexIds=Array.Empty<int>();
        public int[] Indices=Array.Empty<int>();
        public Matrix4x4[] Bindposes=Array.Empty<Matrix4x4>();
        public Influence[][] Influences=Array.Empty<Influence[]>();
        public Blend[] Blends=Array.Empty<Blend>();
    }
    public sealed partial class SurfaceSamples : IDisposable
    {
        private readonly Layout layout;
        private readonly SkinnedMeshRenderer? skin;
        private readonly Transform[] bones;
        /// <summary>
        /// Skin matrix per renderer bone index, and its inverse transpose for transforming normals.
        /// </summary>
        private readonly Matrix4x4[] matrices,normalMatrices;
        private readonly bool[] boneValid;
        /// <summary>
        /// Bone indices used by the layout's influences that exist in both the renderer's bones and
        /// the bindposes. Only these are recomputed on each refresh.
        /// </summary>
        private readonly int[] usedBones;
        /// <summary>
        /// Per-layout-vertex working buffers for deformed positions and normals.
        /// </summary>
        private readonly Vector3[] positions,normals;
        private bool disposed;
        public Renderer Source{get;}
        public Mesh Mesh{get;}
        public Vector3[] Points{get;private set;}
        public Vector3[] Normals{get;private set;}
        public bool UsesSurface=>layout.Surface;
        /// <summary>
        /// Baked-mesh vertex indices line up with VertexIds only when the layout was built from
        /// mesh vertices.
        /// </summary>
        public bool CanRefreshBaked=>layout.HasMeshVertexIds;
        public bool UsesSkinning=>skin!=null&&usedBones.Length>0;
        public bool UsesBlendShapes=>skin!=null&&layout.Blends.Length>0;
        public bool HasRestrictedMask{get;}
        /// <summary>
        /// Unity's implicit bool makes a destroyed Source read as not visible.
        /// </summary>
        public bool NativeVisible=>Source!=null&&Source.enabled&&Source.gameObject.activeInHierarchy&&!Source.forceRenderingOff;
        public int SampledVertexCount=>layout.Vertices.Length;
        /// <summary>
        /// Reused between baked refreshes to avoid allocating new lists each time.
        /// </summary>
        private readonly List<Vector3> bakedPositions=new();
        private readonly List<Vector3> bakedNormals=new();
        /// <summary>
        /// Points are computed once here with Refresh(null), which gives them in the renderer's
        /// local space.
        /// </summary>
        internal SurfaceSamples(Renderer source,Mesh mesh,Layout layout,bool restricted=false)
        {
            Source=source;Mesh=mesh;this.layout=layout;skin=source as SkinnedMeshRenderer;HasRestrictedMask=restricted;
            bones=skin?skin.bones:Array.Empty<Transform>();
            // Example: influences on bones 1, 1 and 7, with 5 renderer bones and 5 bindposes, give
            // usedBones [1]. Bone 7 is dropped because it is out of range.
            usedBones=layout.Influences.SelectMany(value=>value).Select(value=>value.Bone).Distinct().Where(index=>index>=0&&index<bones.Length&&index<layout.Bindposes.Length).ToArray();
            matrices=new Matrix4x4[bones.Length];normalMatrices=new Matrix4x4[bones.Length];boneValid=new bool[bones.Length];
            positions=new Vector3[layout.Vertices.Length];normals=new Vector3[layout.Vertices.Length];Points=new Vector3[layout.Weights.Length];Normals=new Vector3[Points.Length];
            Refresh(null);
        }
        /// <summary>
        /// Reads positions from an already baked mesh instead of skinning here. It fails when the
        /// renderer's mesh changed since construction, or when a referenced vertex id is beyond the
        /// baked vertex count. A failure part-way leaves Points unchanged. Normals missing from the
        /// baked mesh fall back to rest normals.
        /// </summary>
        public bool RefreshBaked(Mesh baked,Transform? targetSpace=null)
        {
            if(disposed||Source==null||Mesh==null||MeshOf(Source)!=Mesh||!layout.HasMeshVertexIds||baked==null)return false;
            baked.GetVertices(bakedPositions);baked.GetNormals(bakedNormals);
            for(int i=0;i<layout.VertexIds.Length;i++)
            {
                int source=layout.VertexIds[i];if(source<0||source>=bakedPositions.Count)return false;
                positions[i]=bakedPositions[source];normals[i]=source<bakedNormals.Count?bakedNormals[source]:layout.Normals[i];
            }
            UpdatePoints(targetSpace);return Points.Length>0;
        }
        public bool Refresh(Transform? targetSpace)
        {
            if(disposed||Source==null)return false;
            // Positions restart from the sampled rest pose, because ApplyBlends adds its deltas on
            // top of them.
            Array.Copy(layout.Vertices,positions,positions.Length);Array.Copy(layout.Normals,normals,normals.Length);
            // Blend deltas are applied before skinning, so they act in the mesh's bind space.
            if(UsesBlendShapes)ApplyBlends();
            if(UsesSkinning)
            {
                // Each bone's skin matrix is bone * bindpose, taken back into the renderer's space so
                // the result is what BakeMesh would give. A destroyed bone drops out and the
                // remaining weights are renormalised.
                var toLocal=Source.transform.worldToLocalMatrix;
                foreach(int bone in usedBones)
                {
                    // Unity's implicit bool turns a destroyed or null bone into false.
                    boneValid[bone]=bones[bone];
                    // The inverse transpose keeps normals perpendicular under non-uniform bone
                    // scale.
                    if(boneValid[bone]){matrices[bone]=toLocal*bones[bone].localToWorldMatrix*layout.Bindposes[bone];normalMatrices[bone]=matrices[bone].inverse.transpose;}
                }
                for(int i=0;i<positions.Length&&i<layout.Influences.Length;i++)
                {
                    Vector3 point=Vector3.zero,normal=Vector3.zero;float total=0;
                    foreach(var influence in layout.Influences[i])
                    {
                        if(influence.Bone<0||influence.Bone>=boneValid.Length||!boneValid[influence.Bone]||influence.Weight<=0)continue;
                        point+=matrices[influence.Bone].MultiplyPoint3x4(positions[i])*influence.Weight;
                        normal+=normalMatrices[influence.Bone].MultiplyVector(normals[i])*influence.Weight;total+=influence.Weight;
                    }
                    // Dividing by total renormalises over the valid bones. Example: weights .6 on
                    // a live bone and .4 on a destroyed one give that live bone's result. If every
                    // influence is invalid, the vertex keeps its blended rest position.
                    if(total>0){positions[i]=point/total;normals[i]=normal/total;}
                }
            }
            UpdatePoints(targetSpace);return Points.Length>0;
        }
        /// <summary>
        /// With no targetSpace, points stay in renderer-local space. Otherwise they go from
        /// renderer local to world, then into targetSpace's local space.
        /// </summary>
        private void UpdatePoints(Transform? targetSpace)
        {
            var space=targetSpace?targetSpace.worldToLocalMatrix*Source.transform.localToWorldMatrix:Matrix4x4.identity;
            var normalSpace=space.inverse.transpose;
            for(int v=0;v<Points.Length;v++)
            {
                // Example: weights (.2,.5,.3) give 20% of corner a, 50% of b and 30% of c.
                int a=layout.Indices[v*3],b=layout.Indices[v*3+1],c=layout.Indices[v*3+2];var w=layout.Weights[v];
                var point=positions[a]*w.x+positions[b]*w.y+positions[c]*w.z;var normal=normals[a]*w.x+normals[b]*w.y+normals[c]*w.z;
                // A near-zero blended normal falls back to the face normal of the three corners.
                // For point samples the corners coincide, so this is zero too, and normalising
                // yields zero.
                if(normal.sqrMagnitude<1e-8f)normal=Vector3.Cross(positions[b]-positions[a],positions[c]-positions[a]);
                Points[v]=space.MultiplyPoint3x4(point);Normals[v]=normalSpace.MultiplyVector(normal).normalized;
                // Non-finite results are zeroed, so callers never receive NaN or infinity.
                if(!Finite(Points[v]))Points[v]=Vector3.zero;if(!Finite(Normals[v]))Normals[v]=Vector3.zero;
            }
        }
        /// <summary>
        /// Adds each active blend shape's delta, interpolated between the two frames that bracket
        /// the current weight. `after` stops at the last frame, and LerpUnclamped extrapolates past
        /// either end. Example: frames at 0 and 100 with weight 50 give t=.5, half the full delta.
        /// Weight 150 gives t=1.5.
        /// </summary>
        private void ApplyBlends()
        {
            foreach(var blend in layout.Blends)
            {
                // UsesBlendShapes guarantees skin is not null here.
                float weight=skin!.GetBlendShapeWeight(blend.Index);if(Mathf.Abs(weight)<1e-5f||!Finite(weight))continue;
                var frames=blend.Frames;int after=1;while(after<frames.Length-1&&frames[after].Weight<weight)after++;
                var before=frames[after-1];var next=frames[after];float span=next.Weight-before.Weight;
                float t=Mathf.Abs(span)>1e-5f?(weight-before.Weight)/span:0;
                for(int i=0;i<positions.Length;i++)
                {
                    positions[i]+=Vector3.LerpUnclamped(before.Positions[i],next.Positions[i],t);
                    normals[i]+=Vector3.LerpUnclamped(before.Normals[i],next.Normals[i],t);
                }
            }
        }
        /// <summary>
        /// Releases no engine objects. It only marks the instance disposed and empties the output
        /// arrays.
        /// </summary>
        public void Dispose()
        {
            disposed=true;
            Points=Normals=Array.Empty<Vector3>();
        }
    }
    /// <summary>
    /// Number of alpha planes added to the cache, including failed reads. ClearCache resets it.
    /// </summary>
    public static int CachedAlphaMaskCount{get;private set;}
    /// <summary>
    /// Number of GPU blit readbacks performed.
    /// </summary>
    public static int AlphaReadbackCount{get;private set;}
    /// <summary>
    /// AlphaResolution is also the minimum candidate count in Build and NativeSurface.
    /// </summary>
    private const int AlphaResolution=128,MaximumAlphaMasks=256;
    /// <summary>
    /// A readable Texture2D is point-sampled at texel centres. Any other texture is blitted into a
    /// linear ARGB32 temporary at plane size and read back. Once MaximumAlphaMasks planes are
    /// cached, new textures get Missing without being cached, so their masks reject every sample.
    /// </summary>
    private static AlphaPlane ReadAlpha(Texture texture)
    {
        if(alphaCache.TryGetValue(texture,out var cached))return cached;
        if(CachedAlphaMaskCount>=MaximumAlphaMasks)return AlphaPlane.Missing;
        // Each side is capped at 128. A 512x256 texture gives 128x128, while 64x32 stays 64x32.
        var plane=new AlphaPlane{Width=Math.Min(AlphaResolution,texture.width),Height=Math.Min(AlphaResolution,texture.height),WrapU=texture.wrapModeU,WrapV=texture.wrapModeV};
        Texture2D? readback=null;RenderTexture? temporary=null;
        // The active render target is restored in finally, whichever path runs.
        var previous=RenderTexture.active;
        try
        {
            // A zero-size texture returns Missing here without being cached or counted.
            if(plane.Width<=0||plane.Height<=0)return AlphaPlane.Missing;
            var pixels=new byte[plane.Width*plane.Height];
            if(texture is Texture2D source&&source.isReadable)
            {
                for(int y=0;y<plane.Height;y++)for(int x=0;x<plane.Width;x++)
                {
                    // Example: source width 512, plane width 128 and x=0 give (0.5*512/128)=2, so
                    // texel 2 is sampled.
                    int sx=Math.Min(source.width-1,(int)((x+.5f)*source.width/plane.Width)),sy=Math.Min(source.height-1,(int)((y+.5f)*source.height/plane.Height));
                    pixels[y*plane.Width+x]=(byte)Mathf.RoundToInt(source.GetPixel(sx,sy).a*255f);
                }
            }
            else
            {
                // Without a graphics device no readback is possible. The throw leads to a cached
                // Missing.
                if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)throw new InvalidOperationException("No texture readback device");
                temporary=RenderTexture.GetTemporary(plane.Width,plane.Height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);
                // Blit scales the whole texture into the temporary. Making it active lets
                // ReadPixels copy from it.
                Graphics.Blit(texture,temporary);RenderTexture.active=temporary;
                readback=new(plane.Width,plane.Height,TextureFormat.RGBA32,false,true){hideFlags=HideFlags.HideAndDontSave};
                readback.ReadPixels(new(0,0,plane.Width,plane.Height),0,0);readback.Apply(false,false);
                var sampled=readback.GetPixels32();
                for(int i=0;i<pixels.Length;i++)pixels[i]=sampled[i].a;
                AlphaReadbackCount++;
            }
            plane.Values=pixels;
        }
        catch(Exception)
        {
            // Failed reads are cached as Missing, so the texture is not retried until ClearCache.
            plane=AlphaPlane.Missing;
        }
        finally
        {
            RenderTexture.active=previous;
            if(temporary)RenderTexture.ReleaseTemporary(temporary);
            if(readback)Object.Destroy(readback);
        }
        alphaCache.Add(texture,plane);CachedAlphaMaskCount++;return plane;
    }
    /// <summary>
    /// Builds one mask per submesh. Submeshes without a material get null, which
    /// IsEquipmentMaterial treats as eligible. With a region, alpha comes from a per-slot texture
    /// property with a fixed .08 cutoff. Without one, only alpha-tested materials get masks, using
    /// their main texture, cutoff and tiling.
    /// </summary>
    private static MaterialMask[] MaterialMasks(Renderer source,IReadOnlyCollection<Transform>? region)
    {
        var mesh=MeshOf(source);if(!mesh)return Array.Empty<MaterialMask>();
        var materials=source.sharedMaterials;var masks=new MaterialMask[mesh.subMeshCount];
        // Any region bone whose name contains "Leg" (case-insensitive) selects _LegsTex. Otherwise
        // _ChestTex is used.
        string? equipmentTexture=region==null?null:region.Any(bone=>bone.name.IndexOf("Leg",StringComparison.OrdinalIgnoreCase)>=0)?"_LegsTex":"_ChestTex";
        for(int i=0;i<masks.Length;i++)
        {
            var material=i<materials.Length?materials[i]:null;var mask=new MaterialMask{Eligible=IsEquipmentMaterial(material)};
            Texture? alpha=null;
            if(material&&equipmentTexture!=null&&material.HasProperty(equipmentTexture))
            {
                alpha=material.GetTexture(equipmentTexture);mask.Cutoff=.08f;
            }
            else if(material&&equipmentTexture==null&&(material.IsKeywordEnabled("_ALPHATEST_ON")||material.GetTag("RenderType",false,"")=="TransparentCutout"))
            {
                // Cutoff falls back to .5 when the material has no _Cutoff property.
                alpha=material.mainTexture;mask.Cutoff=material.HasProperty("_Cutoff")?material.GetFloat("_Cutoff"):.5f;
                mask.Scale=material.mainTextureScale;mask.Offset=material.mainTextureOffset;
            }
            if(alpha)mask.Alpha=ReadAlpha(alpha);
            // The key covers eligibility, texture instance id, cutoff, scale and offset, with
            // round-trip formatting. Masks with equal keys therefore filter identically.
            mask.Key=(mask.Eligible?"1":"0")+":"+(alpha?alpha.GetInstanceID():0)+":"+mask.Cutoff.ToString("R",CultureInfo.InvariantCulture)+":"+mask.Scale.x.ToString("R",CultureInfo.InvariantCulture)+","+mask.Scale.y.ToString("R",CultureInfo.InvariantCulture)+":"+mask.Offset.x.ToString("R",CultureInfo.InvariantCulture)+","+mask.Offset.y.ToString("R",CultureInfo.InvariantCulture);
            masks[i]=mask;
        }
        return masks;
    }
    /// <summary>
    /// A skinned renderer yields its sharedMesh. Other renderers use the MeshFilter on the same
    /// object. A destroyed renderer yields null.
    /// </summary>
    public static Mesh? MeshOf(Renderer source)=>source is SkinnedMeshRenderer skin?skin.sharedMesh:!source?null:source.GetComponent<MeshFilter>()?.sharedMesh;
    public static bool IsEquipmentRenderer(Renderer source)
    {
        // Requires a mesh or skinned renderer that has no ElementalVfxMarker on itself or a
        // parent, with inactive parents included. Its name must not start with the prefix used for
        // the meshes and objects this class creates, it must have a mesh, and it needs no
        // materials or at least one equipment material.
        return source&&(source is MeshRenderer||source is SkinnedMeshRenderer)&&!source.GetComponentInParent<ElementalVfxMarker>(true)&&!source.name.StartsWith("Weldero",StringComparison.Ordinal)&&MeshOf(source)&&(source.sharedMaterials.Length==0||source.sharedMaterials.Any(IsEquipmentMaterial));
    }
    public static bool IsEquipmentMaterial(Material material)
    {
        // A missing material counts as equipment.
        if(!material)return true;
        string shader=material.shader?material.shader.name:"";
        // Queues below 2500 are Unity's opaque and alpha-test ranges. Shader names containing any
        // of the listed words are excluded, ignoring case.
        return material.renderQueue<2500&&shader.IndexOf("particle",StringComparison.OrdinalIgnoreCase)<0&&shader.IndexOf("effect",StringComparison.OrdinalIgnoreCase)<0&&shader.IndexOf("weaponglow",StringComparison.OrdinalIgnoreCase)<0&&shader.IndexOf("distort",StringComparison.OrdinalIgnoreCase)<0;
    }
    /// <summary>
    /// Only skinned renderers qualify, and destroyed bones are dropped from the request. Each call
    /// creates a new Mesh that this class keeps no reference to.
    /// </summary>
    public static Mesh? CreateRegionMesh(Renderer source,IReadOnlyCollection<Transform> region)
    {
        if(source is not SkinnedMeshRenderer skin||!skin.sharedMesh||region.Count==0)return null;
        var mesh=skin.sharedMesh;var requested=new HashSet<Transform>(region.Where(bone=>bone));
        var bones=skin.bones;
        var masks=MaterialMasks(source,region);
        return cache.GetValue(mesh,value=>new(value)).Region(mesh,bones,requested,masks);
    }
    /// <summary>
    /// Collects equipment renderers under root, inactive ones included. For each LOD group found
    /// among root's children or ancestors, the first level holding a found renderer is kept.
    /// Renderers that appear only in later levels are excluded. At most min(32, limit) renderers
    /// are returned.
    /// </summary>
    public static Renderer[] Discover(Transform root,int limit=8)
    {
        if(!root||limit<=0)return Array.Empty<Renderer>();
        var renderers=root.GetComponentsInChildren<Renderer>(true).Where(IsEquipmentRenderer).ToArray();
        var found=new HashSet<Renderer>(renderers);
        var excluded=new HashSet<Renderer>();
        foreach(var group in root.GetComponentsInChildren<LODGroup>(true).Concat(root.GetComponentsInParent<LODGroup>(true)).Distinct())
        {
            if(group.GetComponent<ElementalVfxMarker>())continue;
            var levels=group.GetLODs();
            // Example: A in LOD0 and B in LOD1, both found. Level 0 is selected and B is excluded.
            // If LOD0 held no found renderer, LOD1 would be kept instead.
            int selected=Array.FindIndex(levels,level=>level.renderers.Any(found.Contains));
            if(selected<0)continue;
            var keep=new HashSet<Renderer>(levels[selected].renderers);
            for(int i=selected+1;i<levels.Length;i++)foreach(var unselected in levels[i].renderers)if(unselected&&!keep.Contains(unselected))excluded.Add(unselected);
        }
        return renderers.Where(source=>!excluded.Contains(source)).Take(Math.Min(32,limit)).ToArray();
    }
    /// <summary>
    /// count is clamped to 4..96. A non-equipment renderer gets Layout.Empty and zero points. A
    /// bone list is converted to indices into skin.bones.
    /// </summary>
    public static SurfaceSamples Create(Renderer source,int count=36,IReadOnlyCollection<Transform>? bones=null,EquipmentVfxProfile? profile=null)
    {
        if(!source)throw new ArgumentNullException(nameof(source));
        var mesh=IsEquipmentRenderer(source)?MeshOf(source):null;
        int resolution=Mathf.Clamp(count,4,96);
        int[]? requestedBones=null;
        if(bones!=null)
        {
            var requested=new HashSet<Transform>(bones.Where(bone=>bone));
            var actual=source is SkinnedMeshRenderer skinned?skinned.bones:Array.Empty<Transform>();
            // Example: bones [hip, thigh, shin] with {shin} requested give [2]. A non-skinned
            // renderer gives an empty, non-null array, which still counts as restricted.
            requestedBones=Enumerable.Range(0,actual.Length).Where(index=>requested.Contains(actual[index])).ToArray();
        }
        var masks=MaterialMasks(source,bones);
        bool regionRestricted=requestedBones!=null||masks.Any(mask=>!mask.Eligible||mask.Alpha!=null)||profile?.Restricted==true;
        var layout=mesh?cache.GetValue(mesh,value=>new(value)).Get(mesh,resolution,requestedBones,masks,profile):Layout.Empty;
        // A non-surface layout here is the mesh-bounds Box from Build. For skinned renderers it is
        // rebuilt from the renderer's localBounds.
        if(mesh&&!layout.Surface&&!regionRestricted&&requestedBones==null&&source is SkinnedMeshRenderer skin)
            layout=Box(skin.localBounds,resolution);
        return new(source,mesh,layout,regionRestricted);
    }
    public static void Invalidate(Mesh mesh)
    {
        if(mesh)cache.Remove(mesh);
    }
    public static void ClearCache()
    {
        // New tables replace the old ones. Existing SurfaceSamples keep the layouts they already
        // hold.
        cache=new();alphaCache=new();AlphaReadbackCount=CachedAlphaMaskCount=0;
    }
    /// <summary>
    /// One bone influence: an index into the renderer's bones and a positive, finite weight.
    /// </summary>
    internal struct Influence{internal int Bone;internal float Weight;}
    /// <summary>
    /// Splits Unity's flat bone-weight list by each vertex's count. If the counts array's length
    /// differs from count, every vertex gets none. Zero and non-finite weights are skipped but
    /// still consumed. Example: counts [2,1] and weights [w0,w1,w2] give vertex 0 w0 and w1, and
    /// vertex 1 w2.
    /// </summary>
    private static Influence[][] ReadInfluences(Mesh mesh,int count)
    {
        var values=new Influence[count][];var counts=mesh.GetBonesPerVertex();var weights=mesh.GetAllBoneWeights();int read=0;
        for(int vertex=0;vertex<count;vertex++)
        {
            int countForVertex=counts.Length==count?counts[vertex]:0;var set=new List<Influence>(countForVertex);
            for(int i=0;i<countForVertex&&read<weights.Length;i++,read++)
            {
                var value=weights[read];
                if(value.weight>0&&Finite(value.weight))set.Add(new(){Bone=value.boneIndex,Weight=value.weight});
            }
            values[vertex]=set.ToArray();
        }
        return values;
    }
    /// <summary>
    /// Decodes positions, normals, UV0 and up to 8 bone influences from the vertex buffers, and
    /// triangle indices from the index buffer. Each stream is copied to bytes once and kept in
    /// `streams`. Returns false, with empty outputs, on more than 200000 vertices, no position, a
    /// non-finite position, an out-of-range index, fewer than 3 indices, or any exception.
    /// </summary>
    private static bool ReadGpuMesh(Mesh mesh,out Vector3[] vertices,out Vector3[] normals,out int[] triangles,out Influence[][] influences,out Vector2[] uv,out int[] triangleMaterials)
    {
        vertices=normals=Array.Empty<Vector3>();triangles=triangleMaterials=Array.Empty<int>();influences=Array.Empty<Influence[]>();uv=Array.Empty<Vector2>();
        int count=mesh.vertexCount;if(count<=0||count>200000||!mesh.HasVertexAttribute(VertexAttribute.Position))return false;
        var streams=new Dictionary<int,byte[]>();
        // A missing attribute, or a component beyond its dimension, reads as 0. A mesh without UV0
        // therefore gets zero UVs, and one without normals gets zero normals.
        float Read(VertexAttribute attribute,int vertex,int component)
        {
            if(!mesh.HasVertexAttribute(attribute)||component>=mesh.GetVertexAttributeDimension(attribute))return 0;
            int streamIndex=mesh.GetVertexAttributeStream(attribute);
            if(!streams.TryGetValue(streamIndex,out var data)){using var buffer=mesh.GetVertexBuffer(streamIndex);data=ReadBuffer(buffer);streams.Add(streamIndex,data);}
            // Offset = vertex*stride + attribute offset + component*component size. Example:
            // stride 32, offset 12, Float32 component 1 at vertex 10 gives 320+12+4=336. checked
            // turns overflow into an exception, which the catch below turns into false.
            var format=mesh.GetVertexAttributeFormat(attribute);int offset=checked(vertex*mesh.GetVertexBufferStride(streamIndex)+mesh.GetVertexAttributeOffset(attribute)+component*FormatSize(format));
            return ReadComponent(data,offset,format);
        }
        var readVertices=new Vector3[count];var readNormals=new Vector3[count];var readInfluences=new Influence[count][];var readUv=new Vector2[count];
        try
        {
            // Only as many slots as both the weight and index attributes have are read, at most 8.
            int sourceInfluences=Math.Min(8,mesh.HasVertexAttribute(VertexAttribute.BlendWeight)&&mesh.HasVertexAttribute(VertexAttribute.BlendIndices)?Math.Min(mesh.GetVertexAttributeDimension(VertexAttribute.BlendWeight),mesh.GetVertexAttributeDimension(VertexAttribute.BlendIndices)):0);
            for(int i=0;i<count;i++)
            {
                readVertices[i]=new(Read(VertexAttribute.Position,i,0),Read(VertexAttribute.Position,i,1),Read(VertexAttribute.Position,i,2));
                if(!Finite(readVertices[i]))return false;
                readNormals[i]=new(Read(VertexAttribute.Normal,i,0),Read(VertexAttribute.Normal,i,1),Read(VertexAttribute.Normal,i,2));readUv[i]=new(Read(VertexAttribute.TexCoord0,i,0),Read(VertexAttribute.TexCoord0,i,1));
                var set=new List<Influence>(sourceInfluences);
                // Bone indices are decoded as floats and truncated to int.
                for(int k=0;k<sourceInfluences;k++){float weight=Read(VertexAttribute.BlendWeight,i,k);if(weight>0&&Finite(weight))set.Add(new(){Bone=(int)Read(VertexAttribute.BlendIndices,i,k),Weight=weight});}
                readInfluences[i]=set.OrderByDescending(value=>value.Weight).ToArray();
            }
            byte[] indices;
            using(var buffer=mesh.GetIndexBuffer())indices=ReadBuffer(buffer);
            int indexSize=mesh.indexFormat==IndexFormat.UInt32?4:2;var readTriangles=new List<int>();var materials=new List<int>();
            for(int sub=0;sub<mesh.subMeshCount;sub++)
            {
                var description=mesh.GetSubMesh(sub);if(description.topology!=MeshTopology.Triangles)continue;
                // Submesh ids are added per triangle before its indices, keeping materials in step
                // with triangles.
                materials.AddRange(Enumerable.Repeat(sub,description.indexCount/3));
                for(int i=0;i<description.indexCount;i++)
                {
                    // baseVertex is added to each stored index. Example: UInt16 index 5 with
                    // baseVertex 100 gives vertex 105.
                    int offset=checked((description.indexStart+i)*indexSize);long vertex=(indexSize==4?BitConverter.ToUInt32(indices,offset):BitConverter.ToUInt16(indices,offset))+description.baseVertex;
                    if(vertex<0||vertex>=count)return false;readTriangles.Add((int)vertex);
                }
            }
            if(readTriangles.Count<3)return false;
            vertices=readVertices;normals=readNormals;triangles=readTriangles.ToArray();influences=readInfluences;uv=readUv;triangleMaterials=materials.ToArray();return true;
        }
        catch(Exception){return false;}
    }
    private static byte[] ReadBuffer(GraphicsBuffer buffer)
    {
        // Copies the whole buffer to the CPU. A size of zero or above 32 MiB throws, which makes
        // ReadGpuMesh fail.
        long size=(long)buffer.count*buffer.stride;if(size<=0||size>32L*1024*1024)throw new InvalidOperationException();
        var data=new byte[(int)size];buffer.GetData(data);return data;
    }
    /// <summary>
    /// Bytes per component. Formats outside these cases throw.
    /// </summary>
    private static int FormatSize(VertexAttributeFormat format)=>format switch{VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32=>4,VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16=>2,VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or VertexAttributeFormat.SInt8=>1,_=>throw new NotSupportedException()};
    /// <summary>
    /// Normalised formats map to [0,1] or [-1,1], and the signed ones clamp their lowest value to
    /// -1. Integer formats return the raw value as a float.
    /// </summary>
    private static float ReadComponent(byte[] data,int offset,VertexAttributeFormat format)
    {
        switch(format)
        {
        case VertexAttributeFormat.Float32:return BitConverter.ToSingle(data,offset);
        case VertexAttributeFormat.Float16:
        {
            // Half float: exponent 0 is subnormal, mantissa times 2^-24. Exponent 31 becomes NaN.
            // Otherwise (1+m/1024)*2^(e-15). Example: 0x3C00 has e=15 and m=0, giving 1.0.
            ushort h=BitConverter.ToUInt16(data,offset);int exponent=(h>>10)&31,mantissa=h&1023;float value=exponent==0?mantissa/16777216f:exponent==31?float.NaN:(1+mantissa/1024f)*Mathf.Pow(2,exponent-15);return (h&0x8000)==0?value:-value;
        }
        case VertexAttributeFormat.UNorm8:return data[offset]/255f;
        case VertexAttributeFormat.SNorm8:return Mathf.Max(-1,(sbyte)data[offset]/127f);
        case VertexAttributeFormat.UNorm16:return BitConverter.ToUInt16(data,offset)/65535f;
        case VertexAttributeFormat.SNorm16:return Mathf.Max(-1,BitConverter.ToInt16(data,offset)/32767f);
        case VertexAttributeFormat.UInt8:return data[offset];
        case VertexAttributeFormat.SInt8:return (sbyte)data[offset];
        case VertexAttributeFormat.UInt16:return BitConverter.ToUInt16(data,offset);
        case VertexAttributeFormat.SInt16:return BitConverter.ToInt16(data,offset);
        case VertexAttributeFormat.UInt32:return BitConverter.ToUInt32(data,offset);
        case VertexAttributeFormat.SInt32:return BitConverter.ToInt32(data,offset);
        default:throw new NotSupportedException();
        }
    }
    /// <summary>
    /// For each blend shape, keeps each frame's deltas only at the layout's vertex ids. The
    /// full-size delta arrays are reused across frames.
    /// </summary>
    private static Blend[] ReadBlends(Mesh mesh,int[] vertices)
    {
        if(mesh.blendShapeCount==0||vertices.Length==0)return Array.Empty<Blend>();var blends=new List<Blend>();var deltaVertices=new Vector3[mesh.vertexCount];var deltaNormals=new Vector3[mesh.vertexCount];
        for(int blend=0;blend<mesh.blendShapeCount;blend++)
        {
            var frames=new List<BlendFrame>();for(int i=0;i<mesh.GetBlendShapeFrameCount(blend);i++)
            {
                mesh.GetBlendShapeFrameVertices(blend,i,deltaVertices,deltaNormals,null);frames.Add(new(){Weight=mesh.GetBlendShapeFrameWeight(blend,i),Positions=vertices.Select(index=>deltaVertices[index]).ToArray(),Normals=vertices.Select(index=>deltaNormals[index]).ToArray()});
            }
            // If no frame sits at weight 0, a zero-delta frame is added so interpolation starts
            // from the rest shape. Example: a single frame at 100 becomes frames at 0 and 100.
            if(frames.All(frame=>Mathf.Abs(frame.Weight)>1e-5f))frames.Add(new(){Positions=new Vector3[vertices.Length],Normals=new Vector3[vertices.Length]});
            if(frames.Count>=2)blends.Add(new(){Index=blend,Frames=frames.OrderBy(frame=>frame.Weight).ToArray()});
        }
        return blends.ToArray();
    }
    /// <summary>
    /// Area-weighted sampling. Valid triangles are collected with a running area total, and
    /// internalCount candidates are placed at evenly spaced fractions of that total. Candidates
    /// failing the profile or alpha mask are dropped. Spread then picks count mutually distant
    /// survivors.
    /// </summary>
    private static Layout Build(Vector3[] vertices,Vector3[] normals,int[] triangles,Bounds bounds,int count,bool[]? eligible,Vector2[] uv,int[] triangleMaterials,MaterialMask[] masks,bool restricted,EquipmentVfxProfile? profile)
    {
        var cumulative=new List<int>();var areas=new List<double>();double area=0;
        for(int i=0;i+2<triangles.Length;i+=3)
        {
            int a=triangles[i],b=triangles[i+1],c=triangles[i+2];int material=i/3<triangleMaterials.Length?triangleMaterials[i/3]:0;
            // Triangles of ineligible submeshes are skipped. Triangles with no submesh entry count
            // as submesh 0.
            if(material<masks.Length&&!masks[material].Eligible)continue;
            if(a<0||b<0||c<0||a>=vertices.Length||b>=vertices.Length||c>=vertices.Length||eligible!=null&&(!eligible[a]||!eligible[b]||!eligible[c])||!Finite(vertices[a])||!Finite(vertices[b])||!Finite(vertices[c]))continue;
            float value=Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a]).magnitude;
            // The cross-product magnitude is twice the triangle's area, which does not change the
            // proportions. cumulative holds each kept triangle's start offset, and areas holds the
            // running total at that triangle.
            if(!Finite(value)||value<1e-9f)continue;area+=value;cumulative.Add(i);areas.Add(area);
        }
        // When no triangle survives: a restricted request yields Empty. Otherwise the finite
        // eligible vertices become point samples, and a bounding box is used when there are none
        // and no bone selection.
        if(cumulative.Count==0)
        {
            if(restricted)return Layout.Empty;
            var eligibleIndices=Enumerable.Range(0,vertices.Length).Where(index=>Finite(vertices[index])&&(eligible==null||eligible[index])).ToArray();
            if(eligibleIndices.Length==0)return eligible==null?Box(bounds,count):Layout.Empty;
            var selected=Spread(eligibleIndices.Select(index=>vertices[index]).ToArray(),Math.Min(count,eligibleIndices.Length));
            return Pack(vertices,normals,selected.SelectMany(index=>new[]{eligibleIndices[index],eligibleIndices[index],eligibleIndices[index]}).ToArray(),selected.Select(_=>Vector3.right).ToArray(),true);
        }
        // Example: count 36 gives 432 candidates, or 864 when restricted.
        int internalCount=Math.Max(AlphaResolution,count*(restricted?24:12));
        var points=new Vector3[internalCount];var samplerIndices=new int[internalCount*3];var samplerWeights=new Vector3[internalCount];
        int cursor=0;var hits=new List<int>(internalCount);
        for(int i=0;i<internalCount;i++)
        {
            // Targets increase with i, so cursor only moves forward. It picks the first triangle
            // whose running total reaches the target.
            double target=(i+.5)/internalCount*area;while(cursor<cumulative.Count-1&&areas[cursor]<target)cursor++;
            // The square root on r1 with weights (1-r1, r1(1-r2), r1*r2) spreads points uniformly
            // over a triangle's area. r1 and r2 come from fractional parts of multiples of fixed
            // constants.
            int t=cumulative[cursor];float r1=Mathf.Sqrt(Fraction((i+1)*0.6180339887498949)),r2=Fraction((i+1)*0.4142135623730950);
            samplerWeights[i]=new(1-r1,r1*(1-r2),r1*r2);for(int k=0;k<3;k++)samplerIndices[i*3+k]=triangles[t+k];
            points[i]=vertices[samplerIndices[i*3]]*samplerWeights[i].x+vertices[samplerIndices[i*3+1]]*samplerWeights[i].y+vertices[samplerIndices[i*3+2]]*samplerWeights[i].z;
            if(profile!=null&&!profile.Value.Accepts(points[i],bounds))continue;
            int material=t/3<triangleMaterials.Length?triangleMaterials[t/3]:0;
            if(material<masks.Length&&masks[material].Alpha!=null)
            {
                int va=samplerIndices[i*3],vb=samplerIndices[i*3+1],vc=samplerIndices[i*3+2];
                // UV is interpolated with the same weights. Vertices without UVs reject the
                // sample.
                if(va>=uv.Length||vb>=uv.Length||vc>=uv.Length||!masks[material].Allows(uv[va]*samplerWeights[i].x+uv[vb]*samplerWeights[i].y+uv[vc]*samplerWeights[i].z))continue;
            }
            hits.Add(i);
        }
        if(hits.Count==0)return Layout.Empty;
        // Spread returns positions in the hits list, which are mapped back to candidate indices.
        var surface=Spread(hits.Select(index=>points[index]).ToArray(),count).Select(index=>hits[index]).ToArray();
        return Pack(vertices,normals,surface.SelectMany(index=>new[]{samplerIndices[index*3],samplerIndices[index*3+1],samplerIndices[index*3+2]}).ToArray(),surface.Select(index=>samplerWeights[index]).ToArray(),true);
    }
    /// <summary>
    /// Deduplicates the referenced vertices into VertexIds and rewrites Indices into that compact
    /// numbering. Example: [7,3,7,7,7,7] gives ids [7,3] and Indices [0,1,0,0,0,0]. Missing or
    /// non-finite normals become zero.
    /// </summary>
    private static Layout Pack(Vector3[] vertices,Vector3[] normals,int[] indices,Vector3[] weights,bool surface)
    {
        var ids=indices.Distinct().ToArray();var remap=new Dictionary<int,int>();for(int i=0;i<ids.Length;i++)remap.Add(ids[i],i);
        return new()
        {
            Surface=surface,
            VertexIds=ids,
            Vertices=ids.Select(index=>vertices[index]).ToArray(),
            Normals=ids.Select(index=>index<normals.Length&&Finite(normals[index])?normals[index]:Vector3.zero).ToArray(),
            Indices=indices.Select(index=>remap[index]).ToArray(),
            Weights=weights
        };
    }
    /// <summary>
    /// Farthest-point selection starting from point 0. Each pick lowers every remaining point's
    /// distance to its nearest chosen point, and the largest becomes the next pick. Chosen points
    /// are marked -1. Ties keep the earlier index, and the result never exceeds the point count.
    /// </summary>
    private static int[] Spread(Vector3[] points,int count)
    {
        var selected=new int[Math.Min(count,points.Length)];
        var minimum=Enumerable.Repeat(float.MaxValue,points.Length).ToArray();
        int next=0;
        for(int i=0;i<selected.Length;i++)
        {
            selected[i]=next;var point=points[next];minimum[next]=-1;float best=-1;
            for(int k=0;k<points.Length;k++)
            {
                if(minimum[k]<0)continue;minimum[k]=Mathf.Min(minimum[k],(points[k]-point).sqrMagnitude);
                if(minimum[k]>best){best=minimum[k];next=k;}
            }
        }
        return selected;
    }
    private static Layout Box(Bounds bounds,int count)
    {
        // Non-finite bounds become a 0.1 half-extent cube at the origin.
        if(!Finite(bounds.center)||!Finite(bounds.extents))bounds=new(Vector3.zero,Vector3.one*.1f);
        // areas holds one face per axis pair. Using quarter areas keeps the face proportions
        // unchanged.
        var extents=bounds.extents;float[] areas=new[]{extents.y*extents.z,extents.x*extents.z,extents.x*extents.y};
        float total=2*(areas[0]+areas[1]+areas[2]);
        if(total<1e-9f)
        {
            // A flat or empty box gets every extent raised to at least .001, so all faces receive
            // samples.
            extents=Vector3.Max(extents,Vector3.one*.001f);areas=new[]{extents.y*extents.z,extents.x*extents.z,extents.x*extents.y};total=2*(areas[0]+areas[1]+areas[2]);
        }
        var points=new Vector3[count];var normals=new Vector3[count];
        for(int i=0;i<count;i++)
        {
            // Faces run -x,+x,-y,+y,-z,+z. Example: extents (1,1,2) give areas [2,2,1] and total
            // 10. With count 10, i=0 targets .5 and lands on side 0 (-x).
            float target=(i+.5f)/count*total;int side=0;while(side<5&&target>areas[side/2]){target-=areas[side/2];side++;}
            int axis=side/2,u=(axis+1)%3,v=(axis+2)%3;float sign=side%2==0?-1:1;Vector3 point=bounds.center;
            point[axis]+=extents[axis]*sign;point[u]+=extents[u]*(Fraction((i+1)*0.6180339887498949)*2-1);point[v]+=extents[v]*(Fraction((i+1)*0.4142135623730950)*2-1);
            points[i]=point;normals[i][axis]=sign;
        }
        // Surface=false because the points lie on the bounds, not on the mesh.
        return Pack(points,normals,Enumerable.Range(0,count).SelectMany(index=>new[]{index,index,index}).ToArray(),Enumerable.Repeat(Vector3.right,count).ToArray(),false);
    }
    /// <summary>
    /// A hidden particle system emits from the mesh's triangles, and its particles' positions and
    /// velocity directions become points and normals. The fixed seed makes the result repeatable.
    /// Returns null on too few particles, any point outside slightly expanded mesh bounds, all
    /// points coinciding, or any exception.
    /// </summary>
    private static Layout? NativeSurface(Mesh mesh,int count)
    {
        GameObject? temporary=null;
        try
        {
            int capacity=Math.Max(AlphaResolution,count*12);
            temporary=new("Weldero geometry sampler"){hideFlags=HideFlags.HideAndDontSave};
            var system=temporary.AddComponent<ParticleSystem>();system.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
            system.GetComponent<ParticleSystemRenderer>().enabled=false;system.useAutoRandomSeed=false;system.randomSeed=73129;
            var main=system.main;main.playOnAwake=false;main.loop=false;main.maxParticles=capacity;main.simulationSpace=ParticleSystemSimulationSpace.Local;
            // Unit speed with no direction randomisation leaves each velocity along the emitting
            // surface's direction. Zero size keeps the particles invisible.
            main.startSpeed=1;main.startLifetime=1;main.startSize=0;
            var emission=system.emission;emission.enabled=false;
            var shape=system.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Mesh;shape.mesh=mesh;shape.meshShapeType=ParticleSystemMeshShapeType.Triangle;shape.meshSpawnMode=ParticleSystemShapeMultiModeValue.Random;shape.normalOffset=0;shape.randomDirectionAmount=0;shape.sphericalDirectionAmount=0;
            // Fewer particles read back than the requested count means the sampling failed.
            system.Emit(capacity);var particles=new ParticleSystem.Particle[capacity];int read=system.GetParticles(particles);if(read<count)return null;
            // The tolerance is 0.2% of the bounds diagonal, and at least .0001.
            var bounds=mesh.bounds;bounds.Expand(Mathf.Max(.0001f,bounds.size.magnitude*.002f));
            var points=new Vector3[read];var normals=new Vector3[read];
            for(int i=0;i<read;i++){points[i]=particles[i].position;normals[i]=particles[i].velocity.normalized;if(!Finite(points[i])||!bounds.Contains(points[i]))return null;}
            if(points.All(point=>(point-points[0]).sqrMagnitude<1e-8f))return null;
            var selected=Spread(points,count);return Pack(points,normals,selected.SelectMany(index=>new[]{index,index,index}).ToArray(),selected.Select(_=>Vector3.right).ToArray(),true);
        }
        catch(Exception){return null;}
        finally{if(temporary){temporary.SetActive(false);Object.Destroy(temporary);}}
    }
    /// <summary>
    /// Fractional part in [0,1). Example: 2.75 gives .75.
    /// </summary>
    private static float Fraction(double value)=>(float)(value-Math.Floor(value));
    private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    private static bool Finite(Vector3 value)=>Finite(value.x)&&Finite(value.y)&&Finite(value.z);
}
