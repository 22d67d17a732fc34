/*
 * Adds elemental particle, surface and light effects to a weapon model and keeps them matched to
 * that model's renderers. Attach stores rank, seed, palette and set key on the model's component.
 * It rebuilds the effects when any of these, or the global visuals revision, changes. Discover
 * picks up to eight renderers and builds one Attachment for each, with sampled anchor points, an
 * ElementalVfx child, a surface overlay and a mirrored LODGroup, plus one shared point light. Each
 * LateUpdate checks camera distance, rediscovers every half second, re-reads skinned poses on a
 * throttle and syncs visibility; ClearSurface, OnDestroy and Shutdown release everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weldero;
using Weldero.Core;
using UnityEngine;

namespace Weldero.Visuals;

/// <summary>
/// The high execution order runs LateUpdate after scripts with lower order, so anchors and
/// visibility read the state those scripts set in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class WeaponSurfaceGlow : MonoBehaviour
{
    /// <summary>
    /// Per-renderer state. Anchors are positions in the source renderer's local space, which is how
    /// UpdateLight turns them into world positions. They come either from Samples, copied through
    /// SampleIndices, or from mesh vertices blended through Indices and Weights.
    /// </summary>
    public sealed class Attachment
    {
        public Renderer? Source { get; internal set; }
        public Mesh? SourceMesh { get; internal set; }
        public ElementalVfx? Effect { get; internal set; }
        public Vector3[] Anchors { get; internal set; } = Array.Empty<Vector3>();
        public bool UsesVertexAnchors { get; internal set; }
        public EquipmentSurfaceVfx? Surface { get; internal set; }
        /// <summary>
        /// Three vertex indices per anchor, so anchor i uses entries 3i, 3i+1 and 3i+2.
        /// </summary>
        internal int[] Indices = Array.Empty<int>();
        /// <summary>
        /// One set of barycentric weights per anchor. It pairs with the matching Indices triple.
        /// </summary>
        internal Vector3[] Weights = Array.Empty<Vector3>();
        internal int[] SampleIndices = Array.Empty<int>();
        internal Vector3[] SampleNormals = Array.Empty<Vector3>();
        /// <summary>
        /// Null when anchors are built from raw vertices instead. CopySamples and
        /// RefreshDeformation branch on this.
        /// </summary>
        internal EquipmentVfxGeometry.SurfaceSamples? Samples;
        /// <summary>
        /// Scratch mesh that receives the baked skinned pose. It is owned here and destroyed in
        /// ReleaseAttachments.
        /// </summary>
        internal Mesh? Baked;
        /// <summary>
        /// Reused vertex buffer. ReadVertices clears it first, so a failed read leaves it empty.
        /// </summary>
        internal readonly List<Vector3> Vertices = new();
    }

    /// <summary>
    /// Links the source LODGroup that holds an attachment's renderer to the LODGroup added on that
    /// attachment's effect object.
    /// </summary>
    private sealed class LodBinding
    {
        internal LODGroup? Source;
        internal LODGroup? Mirror;
        internal Attachment? Attachment;
    }

    private readonly List<Attachment> attachments = new();
    private readonly List<LodBinding> lods = new();
    private FateVisualStyle style;
    private int? setKey;
    private float nextDiscovery;
    private float nextDistanceCheck;
    private float nextBake;
    private bool distanceVisible = true;
    private int revision;
    /// <summary>
    /// Starts true, so a component added without going through Attach does nothing in LateUpdate,
    /// SyncNow or OnEnable.
    /// </summary>
    private bool cleared = true;
    private Light? glowLight;
    /// <summary>
    /// Every instance that Attach has enabled. RestoreLodOwnership and Shutdown use it to reach all
    /// instances; OnDestroy removes entries.
    /// </summary>
    private static readonly HashSet<WeaponSurfaceGlow> Live = new();

    public Light? GlowLight => glowLight;
    public int Rank { get; private set; }
    public int Seed { get; private set; }
    public int OverlayCount => attachments.Count(attachment => attachment.Surface && attachment.Surface.HasVisual);
    /// <summary>
    /// Counts the baked scratch meshes plus the surface overlays that report owning their mesh.
    /// </summary>
    public int OwnedMeshCount => attachments.Count(attachment => attachment.Baked) + attachments.Count(attachment => attachment.Surface && attachment.Surface.OwnsMesh);
    public bool HasSurface => !cleared && attachments.Any(attachment => attachment.Effect && attachment.Effect.HasVisual || attachment.Surface && attachment.Surface.HasVisual);
    public string ProfileName => style.ProfileName;
    /// <summary>
    /// Largest power among the attachment effects, or 0 when there are none.
    /// </summary>
    public float EffectivePower { get { float result = 0f; foreach (var attachment in attachments) if (attachment.Effect) result = Mathf.Max(result, attachment.Effect.EffectivePower); return result; } }
    public IReadOnlyList<Attachment> Attachments => attachments;
    public static int SharedMaterialCount => ElementalVfx.SharedMaterialCount;
    public static string SelectedShader => ElementalVfx.SelectedShader;

    /// <summary>
    /// Returns null and leaves no active surface when the model is missing, visuals are
    /// unavailable, or the palette, intensity or particle setting disables effects. Otherwise it
    /// returns the model's single component, added if needed.
    /// </summary>
    public static WeaponSurfaceGlow? Attach(GameObject? model, int rank, int seed, FateVisualStyle palette, int? setKey = null)
    {
        if (!model || !FateVisuals.Available)
        {
            return null;
        }

        // A FateGlow particle effect on the same model is cleared and disabled before this surface
        // effect takes over.
        var particleGlow = model.GetComponent<FateGlow>();
        if (particleGlow)
        {
            particleGlow.ClearVisual();
            particleGlow.enabled = false;
        }

        var existing = model.GetComponent<WeaponSurfaceGlow>();
        if (!palette.IsVisible || FateVisuals.Intensity <= 0f || !FateVisuals.Particles)
        {
            if (existing)
            {
                existing.ClearSurface();
            }
            return null;
        }

        // A rebuild is needed for a new or cleared component, or for a change in rank, seed,
        // palette signature, set key or global visuals revision. Otherwise RefreshAttachment only
        // rechecks distance and, when due, rediscovers.
        bool changed = existing == null || existing.cleared || existing.Rank != rank || existing.Seed != seed ||
                       existing.style.Signature != palette.Signature || existing.setKey != setKey ||
                       existing.revision != FateVisuals.Revision;
        if (!existing)
        {
            existing = model.AddComponent<WeaponSurfaceGlow>();
        }
        existing.Rank = rank;
        existing.Seed = seed;
        existing.style = palette;
        existing.setKey = setKey;
        existing.revision = FateVisuals.Revision;
        existing.cleared = false;
        existing.enabled = true;
        // Live is a set, so attaching the same component again adds no duplicate.
        Live.Add(existing);
        existing.RefreshAttachment(changed);
        return existing;
    }

    private static Mesh? MeshOf(Renderer renderer)
    {
        return renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
    }

    private static bool Eligible(Renderer renderer)
    {
        return EquipmentVfxGeometry.IsEquipmentRenderer(renderer);
    }

    /// <summary>
    /// Selects eligible child renderers, including inactive ones. For each LODGroup in the children
    /// or parents, it finds the lowest level holding a selected renderer. Renderers that appear
    /// only in higher levels are excluded, so a weapon with LOD0 and LOD1 meshes gets effects only
    /// on the LOD0 mesh. The remaining renderers are sorted by vertex count, largest first, and
    /// capped at eight.
    /// </summary>
    private Renderer[] Sources()
    {
        var sources = GetComponentsInChildren<Renderer>(true).Where(Eligible).ToArray();
        HashSet<Renderer> excluded = new();
        foreach (var group in GetComponentsInChildren<LODGroup>(true).Concat(GetComponentsInParent<LODGroup>(true)).Distinct())
        {
            var levels = group.GetLODs();
            int owner = Array.FindIndex(levels, lod => lod.renderers.Any(renderer => sources.Contains(renderer)));
            if (owner < 0)
            {
                continue;
            }

            for (int level = owner + 1; level < levels.Length; level++)
            {
                foreach (var renderer in levels[level].renderers)
                {
                    if (renderer && !levels[owner].renderers.Contains(renderer))
                    {
                        excluded.Add(renderer);
                    }
                }
            }
        }

        return sources.Where(renderer => !excluded.Contains(renderer)).OrderByDescending(renderer => MeshOf(renderer)!.vertexCount).Take(8).ToArray();
    }

    /// <summary>
    /// Rebuilds only when forced, or when the selected renderers or their meshes differ from the
    /// current attachments by position. Because Sources sorts by vertex count, a change in order
    /// also counts as a change.
    /// </summary>
    private void Discover(bool force)
    {
        var sources = Sources();
        bool changed = force || sources.Length != attachments.Count;
        for (int index = 0; !changed && index < sources.Length; index++)
        {
            changed = sources[index] != attachments[index].Source || MeshOf(sources[index]) != attachments[index].SourceMesh;
        }

        if (!changed)
        {
            return;
        }

        ReleaseAttachments();
        // Splits the particle budget among sources. With three sources each gets 140 / 3 = 46;
        // with eight, each gets 17.
        int budget = Math.Max(8, 140 / Math.Max(1, sources.Length));
        foreach (var source in sources)
        {
            var mesh = MeshOf(source)!;
            var child = new GameObject("Weldero elemental weapon attachment");
            // Parenting with worldPositionStays false gives the child an identity local transform
            // under the source renderer.
            child.transform.SetParent(source.transform, false);
            child.layer = source.gameObject.layer;
            Attachment binding = new() { Source = source, SourceMesh = mesh, Effect = child.AddComponent<ElementalVfx>() };
            EquipmentVfxProfile profile = EquipmentVfxProfiles.Resolve(source, transform);
            binding.Samples = EquipmentVfxGeometry.Create(source, FateVisuals.Reduced ? 16 : 48, profile: profile);
            // A skinned renderer needs anchors re-read from baked poses when its samples cover the
            // surface or have no restricted mask, and the samples either skip skinning or skip
            // blend shapes the mesh has.
            bool requiresDeformationAnchors = source is SkinnedMeshRenderer &&
                ((binding.Samples.UsesSurface || !binding.Samples.HasRestrictedMask) &&
                 (!binding.Samples.UsesSkinning || mesh.blendShapeCount > 0 && !binding.Samples.UsesBlendShapes));
            if (requiresDeformationAnchors)
            {
                binding.Baked = new() { name = "Weldero deformation anchor scratch" };
                binding.Baked.MarkDynamic();
                ReadVertices(binding);
                // Three fallbacks follow: the samples refresh from the baked mesh; area-weighted
                // vertex anchors from ReadVertices; or no anchors when no vertices could be read.
                if (binding.Samples.CanRefreshBaked)
                {
                    binding.Samples.RefreshBaked(binding.Baked, child.transform);
                    binding.Anchors = binding.Samples.Points;
                    binding.UsesVertexAnchors = true;
                }
                else if (binding.Vertices.Count > 0)
                {
                    binding.Samples.Dispose();
                    binding.Samples = null;
                    SelectSurfaceAnchors(binding, FateVisuals.Reduced ? 16 : 48);
                    binding.Anchors = new Vector3[binding.Weights.Length];
                    binding.UsesVertexAnchors = true;
                    RefreshAnchors(binding);
                }
                else
                {
                    binding.Samples.Dispose();
                    binding.Samples = null;
                    binding.Anchors = System.Array.Empty<Vector3>();
                }
            }
            else
            {
                binding.Samples.Refresh(child.transform);
                binding.Anchors = binding.Samples.Points;
                binding.UsesVertexAnchors = binding.Samples.UsesSurface;
            }

            // Sample path: the attachment keeps its own Anchors and SampleNormals arrays, and
            // CopySamples refills them from Samples by index on every refresh.
            if (binding.Samples != null)
            {
                binding.SampleIndices = Enumerable.Range(0, binding.Anchors.Length).ToArray();
                binding.Anchors = new Vector3[binding.SampleIndices.Length];
                binding.SampleNormals = new Vector3[binding.SampleIndices.Length];
                CopySamples(binding);
            }
            else
            {
                // Vertex path: anchors that the profile rejects against the mesh bounds are
                // dropped. Their Indices triples and Weights are filtered by the same index list
                // so the three arrays stay aligned.
                var selected = Enumerable.Range(0, binding.Weights.Length).Where(index => profile.Accepts(binding.Anchors[index], mesh.bounds)).ToArray();
                binding.Indices = selected.SelectMany(index => binding.Indices.Skip(index * 3).Take(3)).ToArray();
                binding.Weights = selected.Select(index => binding.Weights[index]).ToArray();
                binding.Anchors = new Vector3[selected.Length];
                RefreshAnchors(binding);
            }

            Vector3 sourceSize = source.bounds.size;
            // Effect scale is the largest world-space bounds dimension, clamped to 0.25 to 1.5. A
            // 1.2 unit sword uses 1.2 and a 0.1 unit dagger uses 0.25.
            float scale = Mathf.Clamp(Mathf.Max(sourceSize.x, Mathf.Max(sourceSize.y, sourceSize.z)), 0.25f, 1.5f);
            binding.Effect.SetBudget(budget);
            binding.Effect.Configure(Rank, Seed, style, binding.Anchors, scale, false, setKey: setKey);
            if (binding.Samples != null)
            {
                binding.Effect.UpdateAnchors(binding.Anchors, binding.SampleNormals);
            }
            binding.Surface = EquipmentSurfaceVfx.Create(source, transform, style, Seed, false);
            attachments.Add(binding);
        }
        // LOD mirrors and the light are built after all attachments exist, because both iterate
        // over the attachments.
        BuildLods();
        CreateLight();
    }

    private void BuildLods()
    {
        foreach (var attachment in attachments)
        {
            // Takes the first parent LODGroup that lists this renderer, skipping groups marked as
            // mirrors so an effect's own LODGroup is never chosen as a source.
            var lod = attachment.Source!.GetComponentsInParent<LODGroup>(true)
                .FirstOrDefault(group => !group.GetComponent<ElementalVfxMarker>() && group.GetLODs().Any(value => value.renderers.Contains(attachment.Source)));
            if (!lod)
            {
                continue;
            }

            var mirrorObject = attachment.Effect!.gameObject;
            mirrorObject.name = "Weldero elemental LOD";
            // The effect object itself becomes the mirror. The marker keeps later searches from
            // treating it as a real LOD owner.
            mirrorObject.AddComponent<ElementalVfxMarker>();
            LodBinding binding = new() { Source = lod, Mirror = mirrorObject.AddComponent<LODGroup>(), Attachment = attachment };
            RefreshLod(binding);
            lods.Add(binding);
        }
    }

    /// <summary>
    /// Copies fade settings and every level's transition height and fade width from the source
    /// group. Each level lists the attachment's particle and surface renderers only where the
    /// source renderer appears, so the effects switch in and out with the weapon mesh.
    /// </summary>
    private void RefreshLod(LodBinding lod)
    {
        if (!lod.Source || !lod.Mirror)
        {
            return;
        }

        lod.Mirror.fadeMode = lod.Source.fadeMode;
        lod.Mirror.animateCrossFading = lod.Source.animateCrossFading;
        lod.Mirror.SetLODs(lod.Source.GetLODs().Select(value => new LOD(value.screenRelativeTransitionHeight,
            value.renderers.Where(renderer => renderer == lod.Attachment!.Source).SelectMany(renderer => AttachmentRenderers(lod.Attachment!)).ToArray())
        { fadeTransitionWidth = value.fadeTransitionWidth }).ToArray());
        CopyLodBounds(lod);
    }

    private static IEnumerable<Renderer> AttachmentRenderers(Attachment attachment)
    {
        foreach (var system in attachment.Effect!.Systems)
        {
            if (system) yield return system.GetComponent<ParticleSystemRenderer>();
        }
        if (attachment.Surface && attachment.Surface.Surface) yield return attachment.Surface.Surface!;
    }

    /// <summary>
    /// LODGroup reference point and size are in local space. The point is mapped through world
    /// space into the mirror's space, and size is scaled by the ratio of the largest absolute lossy
    /// scales: source scale 2 against mirror scale 1 doubles it. The 0.0001 floor keeps the
    /// division finite.
    /// </summary>
    private static void CopyLodBounds(LodBinding lod)
    {
        lod.Mirror!.localReferencePoint = lod.Mirror.transform.InverseTransformPoint(lod.Source!.transform.TransformPoint(lod.Source.localReferencePoint));
        var sourceScale = lod.Source.transform.lossyScale;
        var mirrorScale = lod.Mirror.transform.lossyScale;
        float sourceMagnitude = Mathf.Max(Mathf.Abs(sourceScale.x), Mathf.Max(Mathf.Abs(sourceScale.y), Mathf.Abs(sourceScale.z)));
        float mirrorMagnitude = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(mirrorScale.x), Mathf.Max(Mathf.Abs(mirrorScale.y), Mathf.Abs(mirrorScale.z))));
        lod.Mirror.size = lod.Source.size * sourceMagnitude / mirrorMagnitude;
    }

    /// <summary>
    /// Reapplies the mirrored levels for every live, non-cleared glow that tracks the given group.
    /// </summary>
    internal static void RestoreLodOwnership(LODGroup group)
    {
        foreach (var target in Live)
        {
            if (target && !target.cleared)
            {
                foreach (var lod in target.lods)
                {
                    if (lod.Source == group)
                    {
                        target.RefreshLod(lod);
                    }
                }
            }
        }
    }

    private static void ReadVertices(Attachment binding)
    {
        binding.Vertices.Clear();
        if (!binding.Source || !binding.SourceMesh)
        {
            return;
        }

        // Skinned renderers with a scratch mesh give the current animated pose, baked with scale.
        // Other renderers give rest vertices only when the mesh is readable; otherwise the list
        // stays empty.
        if (binding.Source is SkinnedMeshRenderer skinned && binding.Baked)
        {
            skinned.BakeMesh(binding.Baked, true);
            binding.Baked.GetVertices(binding.Vertices);
            return;
        }

        if (binding.SourceMesh.isReadable)
        {
            binding.SourceMesh.GetVertices(binding.Vertices);
        }
    }

    // Farthest-point order guarantees the smallest budget sees the weapon's ends.
    private static int[] SelectVertices(List<Vector3> vertices, int count)
    {
        // Starts at vertex 0 and repeatedly adds the vertex whose squared distance to its nearest
        // chosen vertex is largest. For points at 0, 1 and 5 on a line, the choice runs 0, then 5,
        // then 1.
        if (count == 0)
        {
            return System.Array.Empty<int>();
        }

        int[] result = new int[count];
        float[] distance = Enumerable.Repeat(float.MaxValue, vertices.Count).ToArray();
        int next = 0;
        for (int selected = 0; selected < count; selected++)
        {
            result[selected] = next;
            Vector3 anchor = vertices[next];
            float farthest = -1f;
            for (int i = 0; i < vertices.Count; i++)
            {
                distance[i] = Mathf.Min(distance[i], (vertices[i] - anchor).sqrMagnitude);
                if (distance[i] > farthest)
                {
                    farthest = distance[i];
                    next = i;
                }
            }
        }

        return result;
    }

    // Area-weighted coverage reveals the actual blade surface progressively instead of
    // hiding subdivided edges that continue to extend the silhouette.
    private static void SelectSurfaceAnchors(Attachment binding, int count)
    {
        // Prefers the baked pose so triangle indices match the Vertices that ReadVertices just
        // filled.
        Mesh detail = binding.Baked ? binding.Baked! : binding.SourceMesh!;
        int[] readableTriangles = detail.isReadable ? detail.triangles : System.Array.Empty<int>();
        // Without triangles, each anchor is a single farthest-point vertex. It is stored as the
        // triple (v, v, v) with weight (1, 0, 0), so RefreshAnchors returns the vertex unchanged.
        if (readableTriangles.Length < 3)
        {
            int[] selected = SelectVertices(binding.Vertices, Math.Min(count, binding.Vertices.Count));
            binding.Indices = selected.SelectMany(v => new[] { v, v, v }).ToArray();
            binding.Weights = selected.Select(_ => new Vector3(1f, 0f, 0f)).ToArray();
            return;
        }

        int triangleCount = readableTriangles.Length / 3;
        float[] cumulative = new float[triangleCount];
        float total = 0f;
        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            Vector3 a = binding.Vertices[readableTriangles[triangle * 3]];
            Vector3 b = binding.Vertices[readableTriangles[triangle * 3 + 1]];
            Vector3 c = binding.Vertices[readableTriangles[triangle * 3 + 2]];
            // The cross product magnitude is twice the triangle's area. Every triangle uses the
            // same factor, so the cumulative fractions are still true area fractions.
            total += Vector3.Cross(b - a, c - a).magnitude;
            cumulative[triangle] = total;
        }

        // Makes eight area-stratified candidates per anchor, then thins them with farthest-point
        // selection down to count.
        int sourceCount = count * 8;
        List<Vector3> sourcePoints = new(sourceCount);
        Vector3[] sourceWeights = new Vector3[sourceCount];
        int[] sourceIndices = new int[sourceCount * 3];
        int triangleCursor = 0;
        for (int source = 0; source < sourceCount; source++)
        {
            // Candidate s targets the midpoint of its equal-area slice. The targets only increase,
            // so the triangle cursor only moves forward across the cumulative table.
            float area = (source + 0.5f) / sourceCount * total;
            while (triangleCursor + 1 < triangleCount && cumulative[triangleCursor] < area)
            {
                triangleCursor++;
            }

            // The square root on g spreads points evenly over each triangle. The weights (1-g,
            // g(1-h), gh) always sum to 1. For s = 0, g is about 0.786 and h about 0.414, which
            // gives about (0.214, 0.461, 0.325).
            float g = Mathf.Sqrt(Mathf.Repeat((source + 1) * 0.618034f, 1f));
            float h = Mathf.Repeat((source + 1) * 0.41421357f, 1f);
            Vector3 weight = new(1f - g, g * (1f - h), g * h);
            sourceWeights[source] = weight;
            for (int index = 0; index < 3; index++)
            {
                sourceIndices[source * 3 + index] = readableTriangles[triangleCursor * 3 + index];
            }

            sourcePoints.Add(binding.Vertices[sourceIndices[source * 3]] * weight.x +
                             binding.Vertices[sourceIndices[source * 3 + 1]] * weight.y +
                             binding.Vertices[sourceIndices[source * 3 + 2]] * weight.z);
        }

        int[] selectedSource = SelectVertices(sourcePoints, count);
        binding.Indices = new int[count * 3];
        binding.Weights = new Vector3[count];
        for (int selected = 0; selected < count; selected++)
        {
            binding.Weights[selected] = sourceWeights[selectedSource[selected]];
            for (int index = 0; index < 3; index++)
            {
                binding.Indices[selected * 3 + index] = sourceIndices[selectedSource[selected] * 3 + index];
            }
        }
    }

    private static Vector3[] BoundsAnchors(Bounds bounds)
    {
        int axis = bounds.size.x > bounds.size.y && bounds.size.x > bounds.size.z ? 0 : bounds.size.z > bounds.size.y ? 2 : 1;
        Vector3[] result = new Vector3[9];
        for (int index = 0; index < result.Length; index++)
        {
            Vector3 point = bounds.center;
            point[axis] += bounds.extents[axis] * Mathf.Lerp(-0.85f, 0.85f, index / 8f);
            result[index] = point;
        }

        return result;
    }

    private static void RefreshAnchors(Attachment binding)
    {
        for (int index = 0; index < binding.Weights.Length; index++)
        {
            // A triple whose index is past the current vertex count keeps its previous anchor, for
            // example when a read returned no vertices.
            int a = binding.Indices[index * 3], b = binding.Indices[index * 3 + 1], c = binding.Indices[index * 3 + 2];
            var weight = binding.Weights[index];
            if (a < binding.Vertices.Count && b < binding.Vertices.Count && c < binding.Vertices.Count)
            {
                binding.Anchors[index] = binding.Vertices[a] * weight.x + binding.Vertices[b] * weight.y + binding.Vertices[c] * weight.z;
            }
        }

        binding.Effect!.UpdateAnchors(binding.Anchors);
    }

    private static void CopySamples(Attachment binding)
    {
        if (binding.Samples == null)
        {
            return;
        }

        for (int index = 0; index < binding.SampleIndices.Length; index++)
        {
            // SampleIndices maps each anchor slot to a sample. As built in Discover it is the
            // identity 0..n-1.
            int sample = binding.SampleIndices[index];
            binding.Anchors[index] = binding.Samples.Points[sample];
            binding.SampleNormals[index] = binding.Samples.Normals[sample];
        }
    }

    private void CreateLight()
    {
        // Reduced mode and models with no attachments get no light. The light starts disabled and
        // UpdateLight decides whether it shows.
        if (FateVisuals.Reduced || attachments.Count == 0)
        {
            return;
        }

        var target = new GameObject("Weldero weapon radiance");
        target.transform.SetParent(transform, false);
        glowLight = target.AddComponent<Light>();
        glowLight.type = LightType.Point;
        glowLight.shadows = LightShadows.None;
        glowLight.renderMode = LightRenderMode.Auto;
        glowLight.range = 0.8f;
        glowLight.enabled = false;
    }

    private void UpdateLight()
    {
        if (!glowLight)
        {
            return;
        }

        bool visible = false;
        Vector3 center = Vector3.zero;
        int count = 0;
        // The light sits at the mean world position of all anchors on natively visible sources, or
        // at the model's position when there are none. It turns on only if at least one of those
        // sources is being rendered.
        foreach (var attachment in attachments)
        {
            if (!NativeVisible(attachment.Source))
            {
                continue;
            }

            visible |= attachment.Source!.isVisible;
            foreach (var anchor in attachment.Anchors)
            {
                center += attachment.Source.transform.TransformPoint(anchor);
                count++;
            }
        }

        glowLight.enabled = distanceVisible && !cleared && !FateVisuals.Reduced && FateVisuals.Particles &&
            FateVisuals.Intensity > 0f && visible && gameObject.activeInHierarchy;
        glowLight.transform.position = count == 0 ? transform.position : center / count;
        Color blended = Color.black;
        float weight = 0f;
        // The colour is the average of the element colours weighted by Weight times Strength. It
        // falls back to the palette midpoint colour when every layer weight is zero.
        foreach (var element in style.Composition.Layers)
        {
            float layerWeight = (float)(element.Weight * element.Strength);
            blended += style.ElementColor(element.Channel) * layerWeight;
            weight += layerWeight;
        }
        glowLight.color = weight > 0f ? blended / weight : style.ColorAt(0.5f, Rank);
        // Power 1.0 gives intensity 0.5 and range about 0.67. Power 3.0 reaches the caps of 1.1
        // and 0.8.
        glowLight.intensity = Mathf.Min(1.1f, EffectivePower * 0.5f);
        glowLight.range = Mathf.Lerp(0.4f, 0.8f, Mathf.Clamp01(EffectivePower / 1.5f));
    }

    /// <summary>
    /// Dropped items fade at 35 units and held or placed weapons at 65.
    /// </summary>
    public float VisibilityRange => GetComponent<ItemDrop>() ? 35f : 65f;

    public bool WithinDistance(Vector3 cameraPosition)
    {
        float range = VisibilityRange;
        // Comparing squared lengths avoids a square root: a camera 40 units away shows a 65 unit
        // object but hides a dropped item.
        return (cameraPosition - transform.position).sqrMagnitude < range * range;
    }

    private bool WithinCameraDistance()
    {
        // Prefers the game camera, then the main camera. Without a camera, effects stay visible.
        var camera = GameCamera.instance ? GameCamera.instance.transform : Camera.main ? Camera.main.transform : null;
        return !camera || WithinDistance(camera.position);
    }

    private void SetDistanceVisible(bool visible)
    {
        // Acts only on transitions, so per-frame calls cost nothing while the state holds.
        if (distanceVisible == visible)
        {
            return;
        }

        distanceVisible = visible;
        if (visible)
        {
            // Zeroing both timers makes the next LateUpdate rediscover and rebake at once after
            // coming back into range.
            nextDiscovery = 0f;
            nextBake = 0f;
        }

        foreach (var attachment in attachments)
        {
            if (attachment.Effect)
            {
                attachment.Effect.SetVisible(visible && NativeVisible(attachment.Source));
            }
            if (attachment.Surface)
            {
                attachment.Surface.SetVisible(visible && NativeVisible(attachment.Source));
            }
        }

        foreach (var lod in lods)
        {
            if (lod.Mirror)
            {
                lod.Mirror.enabled = visible && lod.Source && lod.Source!.enabled;
            }
        }

        if (!visible && glowLight)
        {
            glowLight.enabled = false;
        }
    }

    private static bool NativeVisible(Renderer? source)
    {
        // Follows the weapon renderer's own enabled, active and forced-off state, so effects hide
        // whenever the weapon mesh does.
        return source && source!.enabled && source.gameObject.activeInHierarchy && !source.forceRenderingOff;
    }

    private void RefreshAttachment(bool changed)
    {
        // Releasing the attachments here makes the count differ in Discover, so SyncNow rebuilds
        // even though it calls Discover unforced.
        if (changed && attachments.Count > 0)
        {
            ReleaseAttachments();
        }

        SetDistanceVisible(WithinCameraDistance());
        // Distance is rechecked every 0.15 s while visible and every 0.5 s while hidden.
        nextDistanceCheck = Time.unscaledTime + (distanceVisible ? 0.15f : 0.5f);
        if (distanceVisible && (changed || Time.unscaledTime >= nextDiscovery))
        {
            SyncNow();
        }
    }

    public void SyncNow()
    {
        if (cleared)
        {
            return;
        }

        // Treats the model as in range, skipping the camera distance check for this sync and the
        // next 0.15 s.
        distanceVisible = true;
        nextDistanceCheck = Time.unscaledTime + 0.15f;
        Discover(false);
        nextDiscovery = Time.unscaledTime + 0.5f;
        RefreshDeformation();
        Synchronize();
    }

    private void RefreshDeformation()
    {
        foreach (var binding in attachments)
        {
            // Only visible skinned sources with pose-dependent anchors need rereading; static
            // meshes keep their anchors from Discover.
            if (binding.Source is SkinnedMeshRenderer && binding.UsesVertexAnchors && NativeVisible(binding.Source))
            {
                if (binding.Samples != null)
                {
                    if (binding.Baked)
                    {
                        ReadVertices(binding);
                        binding.Samples.RefreshBaked(binding.Baked!, binding.Effect!.transform);
                    }
                    else
                    {
                        binding.Samples.Refresh(binding.Effect!.transform);
                    }
                    CopySamples(binding);
                    binding.Effect.UpdateAnchors(binding.Anchors, binding.SampleNormals);
                }
                else
                {
                    ReadVertices(binding);
                    RefreshAnchors(binding);
                }
            }
        }

        // Pose rereads are throttled to about 20 per second, or 10 in reduced mode.
        nextBake = Time.unscaledTime + (FateVisuals.Reduced ? 0.1f : 0.05f);
    }

    private void Synchronize()
    {
        foreach (var attachment in attachments)
        {
            if (attachment.Source && attachment.Effect)
            {
                // Copies the source layer each time, so an effect follows its weapon when the
                // weapon moves to another render layer.
                attachment.Effect.gameObject.layer = attachment.Source.gameObject.layer;
                attachment.Effect.SetVisible(distanceVisible && NativeVisible(attachment.Source));
                if (attachment.Surface)
                {
                    attachment.Surface.SetVisible(distanceVisible && NativeVisible(attachment.Source));
                }
            }
        }

        foreach (var lod in lods)
        {
            if (lod.Source && lod.Mirror)
            {
                // The mirror is active only while the source group is enabled and the model is
                // within range.
                lod.Mirror.enabled = distanceVisible && lod.Source!.enabled;
                CopyLodBounds(lod);
            }
        }

        UpdateLight();
    }

    private void LateUpdate()
    {
        if (cleared)
        {
            return;
        }

        float now = Time.unscaledTime;
        // Turning intensity or particles off globally clears the surface; it returns only through
        // a new Attach call.
        if (FateVisuals.Intensity <= 0f || !FateVisuals.Particles)
        {
            ClearSurface();
            return;
        }

        if (now >= nextDistanceCheck)
        {
            SetDistanceVisible(WithinCameraDistance());
            nextDistanceCheck = now + (distanceVisible ? 0.15f : 0.5f);
        }

        if (!distanceVisible)
        {
            return;
        }

        // Discovery runs every half second to catch renderers or meshes swapped on the model.
        if (now >= nextDiscovery)
        {
            Discover(false);
            nextDiscovery = now + 0.5f;
        }

        if (now >= nextBake)
        {
            RefreshDeformation();
        }

        // Visibility, LOD bounds and light follow every frame, while the costlier steps above run
        // on their own timers.
        Synchronize();
    }

    public void AnimatePreview(float time)
    {
        foreach (var attachment in attachments)
        {
            if (attachment.Effect)
            {
                attachment.Effect.AnimatePreview(time);
            }
        }
    }

    public void Pulse()
    {
        foreach (var attachment in attachments)
        {
            if (attachment.Effect)
            {
                attachment.Effect.Pulse();
            }
            if (attachment.Surface)
            {
                attachment.Surface.Pulse();
            }
        }
    }

    private void ReleaseAttachments()
    {
        // Deactivating before Destroy hides objects right away, because Unity destroys them only
        // at the end of the frame.
        if (glowLight)
        {
            glowLight.enabled = false;
            glowLight.gameObject.SetActive(false);
            Destroy(glowLight.gameObject);
            glowLight = null;
        }

        foreach (var lod in lods)
        {
            if (lod.Mirror)
            {
                lod.Mirror.enabled = false;
                // Only the LODGroup component is destroyed here, since its GameObject is the
                // effect object destroyed below.
                Destroy(lod.Mirror);
            }
        }
        lods.Clear();

        foreach (var attachment in attachments)
        {
            if (attachment.Effect)
            {
                attachment.Effect.ClearVisual();
                attachment.Effect.gameObject.SetActive(false);
                Destroy(attachment.Effect.gameObject);
            }
            if (attachment.Surface)
            {
                attachment.Surface.Release();
            }
            if (attachment.Baked)
            {
                Destroy(attachment.Baked!);
            }
            attachment.Samples?.Dispose();
        }

        attachments.Clear();
    }

    public void ClearSurface()
    {
        // Blocks LateUpdate, SyncNow and OnEnable until Attach clears the flag.
        cleared = true;
        ReleaseAttachments();
    }

    /// <summary>
    /// Hides the effects and light without releasing them, so OnEnable can show them again through
    /// Synchronize.
    /// </summary>
    private void OnDisable()
    {
        foreach (var attachment in attachments)
        {
            if (attachment.Effect)
            {
                attachment.Effect.SetVisible(false);
            }
            if (attachment.Surface)
            {
                attachment.Surface.SetVisible(false);
            }
        }

        if (glowLight)
        {
            glowLight.enabled = false;
        }
    }

    private void OnEnable()
    {
        if (!cleared)
        {
            Synchronize();
        }
    }

    private void OnDestroy()
    {
        ClearSurface();
        Live.Remove(this);
    }

    public static void Shutdown()
    {
        // Iterates over a copy, since clearing and destroying targets must not modify the set
        // while it is being enumerated.
        foreach (var target in Live.ToArray())
        {
            if (target)
            {
                target.ClearSurface();
                Destroy(target);
            }
        }
        Live.Clear();
    }
}
