/*
 * Attaches a particle glow to a game object and keeps it placed, culled and lit each frame.
 * Configure builds a child root that holds an ElementalVfx emitter and a default ring of anchor
 * points. FollowParts or FollowSurfaces then move the anchors onto tracked transforms or onto
 * sampled renderer surfaces, and LateUpdate refreshes them through UpdateAnchors. Visibility needs
 * both a camera-distance check and, when a surface is required, at least one surviving surface
 * sample. SyncLod copies an ancestor LODGroup onto a second LODGroup on the root so the particles
 * switch levels with the host mesh, and ClearVisual removes everything before Configure rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Weldero.Visuals;

/// <summary>
/// The high execution order makes LateUpdate run after scripts with lower order, so the anchors
/// read transforms after those scripts have moved them.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class FateGlow : MonoBehaviour {
    private GameObject root;
    /// <summary>
    /// Placeholder until Configure runs; Configure also falls back to this same constructor when no
    /// style is passed.
    /// </summary>
    private FateVisualStyle style = new(0, 0, 0, 0, 0, 0, 0);
    private ElementalVfx emitter;
    /// <summary>
    /// Eighteen root-local points from Configure, used as anchors only while no surface is required
    /// or sampled.
    /// </summary>
    private Vector3[] points = [];
    private Transform[] following = [];
    /// <summary>
    /// Six entries per followed transform, resized whenever FollowParts changes the set.
    /// </summary>
    private Vector3[] followedPoints = [];
    private readonly List<SurfaceFollower> surfaces = [];
    private readonly List<EquipmentSurfaceVfx> surfaceLayers = [];
    /// <summary>
    /// Root-local surface samples; their length is trimmed to what the last refresh actually wrote.
    /// </summary>
    private Vector3[] surfacePoints = [], surfaceNormals = [];
    /// <summary>
    /// Sorted instance IDs of the region transforms, joined with commas; empty when no region was
    /// given.
    /// </summary>
    private string regionSignature = "";
    private bool distanceVisible = true, surfaceVisible = true;
    private Light illumination;
    private LODGroup nativeLod, particleLod;
    /// <summary>
    /// nextSurfaceRefresh and nextDistance are Time.unscaledTime deadlines that throttle surface
    /// resampling and the camera-distance test.
    /// </summary>
    private float size, nextSurfaceRefresh, nextDistance;
    private bool armor, ground, requiresSurface;
    /// <summary>
    /// Shared seed set by CoordinateSet; null means the glow animates on its own Seed.
    /// </summary>
    private int? setSeed;
    private bool centerpiece;

    public int Rank { get; private set; }
    public int Seed { get; private set; }
    public int SettingsRevision { get; private set; }
    public string StyleSignature => style.Signature;
    public int FlameVertexCount => 0;
    public int MotifVertexCount => 0;
    public int ParticleCapacity => emitter ? emitter.ParticleCapacity : 0;
    public int RibbonCount => 0;
    public bool IsConfigured => root && emitter && emitter.HasVisual;
    public bool HasVisual => IsConfigured && (!requiresSurface || surfaceVisible);
    public bool Coordinated => setSeed.HasValue;
    /// <summary>
    /// Offsets time by the low ten bits of the seed, so pieces sharing a set seed stay in step; for
    /// example, seed 1030 gives 1030 &amp; 1023 = 6, a 0.066 s offset.
    /// </summary>
    public float AnimationPhase => Time.time + ((setSeed ?? Seed) & 1023) * 0.011f;
    public bool CheapIndicator => ground || FateVisuals.Reduced;
    public ElementalVfx Emitter => emitter;
    public IReadOnlyList<EquipmentSurfaceVfx> SurfaceLayers => surfaceLayers;

    public void Configure(int rank, int seed, float size, bool ground, bool aura, Vector3 center,
        FateVisualStyle style = null, Vector3? axis = null, float span = .7f, bool marker = false,
        bool activation = false, bool grandBurst = false, bool requireSurface = false) {
        ClearVisual();
        Rank = rank; Seed = seed; SettingsRevision = FateVisuals.Revision;
        this.style = style ?? new(0, 0, 0, 0, 0, 0, 0);
        // Aura sizes follow span inside [.5, .75], others inside [.15, .65]; with the default span
        // .7, an aura gets .55 + .105 = .655 and a non-aura gets .385.
        this.size = aura ? Mathf.Clamp(.55f + span * .15f, .5f, .75f) : Mathf.Clamp(span * .55f, .15f, .65f);
        this.ground = ground; armor = aura;
        setSeed = null; centerpiece = false;
        requiresSurface = requireSurface;
        surfaceVisible = !requireSurface;
        // On this early return root and emitter stay null, so IsConfigured is false while Rank,
        // Seed and style still hold the new values.
        if (!this.style.IsVisible || FateVisuals.Intensity <= 0f || !FateVisuals.Particles || !FateVisuals.Available) return;
        root = new("Weldero elemental mantle");
        root.transform.SetParent(transform, false); root.transform.localPosition = center;
        var axisN = (axis ?? Vector3.up).normalized;
        // Crosses with forward unless the axis is within about 25 degrees of it (|dot| > .9), then
        // with right, so the cross product never nears zero.
        var side = Vector3.Cross(axisN, Mathf.Abs(Vector3.Dot(axisN, Vector3.forward)) > .9f ? Vector3.right : Vector3.forward).normalized;
        var tangent = Vector3.Cross(axisN, side).normalized;
        // Three rows of six points at 60-degree steps and radius size, with rows at -0.3, 0 and
        // +0.3 span along the axis.
        points = new Vector3[3 * 6];
        for (var row = 0; row < 3; row++)
            for (var i = 0; i < 6; i++) {
                var a = i * Mathf.PI / 3f;
                points[row * 6 + i] = axisN * ((row - 1) * span * .3f) + (side * Mathf.Cos(a) + tangent * Mathf.Sin(a)) * size;
            }
        emitter = root.AddComponent<ElementalVfx>();
        Reconfigure();
        if (activation) emitter.Pulse();
    }
    private void Reconfigure() {
        if (!emitter) return;
        // Once a surface is required or any surface is sampled, the emitter is given
        // surfacePoints, even when that array is empty.
        emitter.Configure(Rank, Seed, style, requiresSurface || surfaces.Count > 0 ? surfacePoints : points,
            size, armor, setSeed);
        UpdateAnchors();
        emitter.SetVisible(distanceVisible && surfaceVisible);
        SyncLod();
    }
    private void SyncLod() {
        if (!root || !emitter) return;
        // Looks up the ancestor group once and caches it, skipping groups tagged with
        // ElementalVfxMarker so another glow's particle group is never copied.
        if (!nativeLod) nativeLod = GetComponentsInParent<LODGroup>(true).FirstOrDefault(l => !l.GetComponent<ElementalVfxMarker>());
        if (!nativeLod) return;
        // The marker is added with the group so later lookups from other glows skip this group.
        if (!particleLod) { root.AddComponent<ElementalVfxMarker>(); particleLod = root.AddComponent<LODGroup>(); }
        var renderers = emitter.Systems.Select(p => (Renderer)p.GetComponent<ParticleSystemRenderer>()).ToArray();
        particleLod.fadeMode = nativeLod.fadeMode; particleLod.animateCrossFading = nativeLod.animateCrossFading;
        // A level gets the particle renderers only if it still holds a live renderer the VFX does
        // not own; each surface layer joins the levels that contain its source renderer.
        particleLod.SetLODs(nativeLod.GetLODs().Select(l => new LOD(l.screenRelativeTransitionHeight, (l.renderers.Any(r => r && !ElementalVfx.IsOwned(r)) ? renderers : [])
            .Concat(surfaceLayers.Where(s => s && l.renderers.Contains(s.Source)).Select(s => s.Surface)).ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray());
        // Moves the reference point into this root's space so both groups measure from the same
        // world position.
        particleLod.localReferencePoint = particleLod.transform.InverseTransformPoint(nativeLod.transform.TransformPoint(nativeLod.localReferencePoint));
        var sourceScale = nativeLod.transform.lossyScale; var particleScale = particleLod.transform.lossyScale;
        // Keeps the world-space size equal across different scales; native size 2 at scale 1 under
        // a root at scale .5 gives 4. The .001 floor stops division by zero.
        particleLod.size = nativeLod.size * Mathf.Max(Mathf.Abs(sourceScale.x), Mathf.Abs(sourceScale.y), Mathf.Abs(sourceScale.z)) /
            Mathf.Max(.001f, Mathf.Abs(particleScale.x), Mathf.Abs(particleScale.y), Mathf.Abs(particleScale.z));
        particleLod.enabled = distanceVisible && nativeLod.enabled;
    }
    public void CoordinateSet(int? seed, bool centerpiece = false) {
        // Repeating the current values returns at once so the emitter is not reconfigured for
        // nothing.
        if (setSeed == seed && this.centerpiece == centerpiece) return;
        setSeed = seed; this.centerpiece = centerpiece; Reconfigure();
        // The light is created at most once per root, only for an armor centerpiece outside
        // reduced mode; it lives on root and is destroyed with it.
        if (centerpiece && armor && root && !FateVisuals.Reduced && !illumination) {
            illumination = root.AddComponent<Light>(); illumination.type = LightType.Point; illumination.shadows = LightShadows.None;
            illumination.renderMode = LightRenderMode.ForceVertex; illumination.range = .75f;
            illumination.color = style.ColorAt(.5f, Rank); illumination.bounceIntensity = 0;
        }
        UpdateLight();
    }
    private void UpdateLight() {
        if (!illumination) return;
        // With a native LOD group, the light also waits until at least one particle renderer is
        // visible to some camera.
        illumination.enabled = centerpiece && distanceVisible && surfaceVisible && isActiveAndEnabled && emitter && emitter.HasVisual && FateVisuals.Particles && !FateVisuals.Reduced && FateVisuals.Intensity > 0 &&
            (!nativeLod || emitter.Systems.Any(s => s.GetComponent<ParticleSystemRenderer>().isVisible));
        // Capped at 1.4; an effective power of 2 would give 1.7 and is clamped.
        illumination.intensity = emitter ? Mathf.Min(1.4f, emitter.EffectivePower * .85f) : 0f;
    }
    public void FollowParts(params Transform[] parts) {
        // Skips null or destroyed parts and keeps at most four, so repeating the same parts
        // changes nothing.
        var valid = parts.Where(p => p).Take(4).ToArray();
        if (following.SequenceEqual(valid)) return;
        following = valid; followedPoints = new Vector3[following.Length * 6]; UpdateAnchors();
    }

    public void FollowSurfaces(IEnumerable<Renderer> renderers, IReadOnlyCollection<Transform> region = null, bool surfaceArmor = false) {
        if (!root || !emitter) return;
        requiresSurface = true;
        // At most eight distinct renderers that pass the equipment check.
        var sources = renderers.Where(EquipmentVfxGeometry.IsEquipmentRenderer).Distinct().Take(8).ToArray();
        // With no sources, clearing while requiresSurface is set makes UpdateSurfaces hide the
        // emitter.
        if (sources.Length == 0) { ClearSurfaces(); UpdateSurfaces(); SyncLod(); return; }
        // IDs are sorted so the same region in any order yields the same signature.
        var signature = region == null ? "" : string.Join(",", region.Select(t => t.GetInstanceID()).OrderBy(i => i));
        // Rebuilds only if the region, the source order or any source's current mesh has changed.
        if (regionSignature == signature && surfaces.Select(s => s.Source).SequenceEqual(sources) &&
            surfaces.All(s => s.Samples.Mesh == EquipmentVfxGeometry.MeshOf(s.Source))) return;
        ClearSurfaces();
        regionSignature = signature;
        foreach (var renderer in sources) {
            var samples = EquipmentVfxGeometry.Create(renderer,
                Math.Max(6, (FateVisuals.Reduced ? 20 : 64) / Math.Max(1, sources.Length)), region);
            var follower = new SurfaceFollower { Source = renderer, Samples = samples };
            Mesh mesh = EquipmentVfxGeometry.MeshOf(renderer);
            // Baking is used only for unrestricted skinned sources with no region, where the
            // samples cannot already follow the skin themselves.
            if (renderer is SkinnedMeshRenderer skinned && region == null && (samples.UsesSurface || !samples.HasRestrictedMask) &&
                (!samples.UsesSkinning || mesh && mesh.blendShapeCount > 0 && !samples.UsesBlendShapes)) {
                // Scratch mesh owned by this follower and destroyed when surfaces are cleared.
                follower.Baked = new Mesh { name = "Weldero worn deformation scratch" };
                skinned.BakeMesh(follower.Baked, true); follower.Baked.GetVertices(follower.Vertices);
                // Without baked refresh, picks evenly spaced vertices: n = min(vertexCount, max(6,
                // 64 / sources)), index i = (i + .5) * vertexCount / n; 1000 vertices and one
                // source give n = 64 and first index 7.
                if (samples.CanRefreshBaked) samples.RefreshBaked(follower.Baked, root.transform);
                else follower.Indices = Enumerable.Range(0, Math.Min(follower.Vertices.Count, Math.Max(6, 64 / Math.Max(1, sources.Length))))
                    .Select(i => (int)((i + .5) * follower.Vertices.Count / Math.Min(follower.Vertices.Count, Math.Max(6, 64 / Math.Max(1, sources.Length))))).ToArray();
            }
            // A follower that yields neither samples nor vertex indices is released and skipped.
            if (samples.Points.Length == 0 && follower.Indices.Length == 0) {
                samples.Dispose(); if (follower.Baked) Destroy(follower.Baked); continue;
            }
            surfaces.Add(follower);
            var layer = EquipmentSurfaceVfx.Create(renderer, transform, style, Seed, armor || surfaceArmor, region);
            if (layer) surfaceLayers.Add(layer);
        }
        // Counts per follower exactly as UpdateSurfaces writes them: vertex indices for
        // index-sampled bakes, sample points otherwise.
        var count = surfaces.Sum(s => s.Baked && !s.Samples.CanRefreshBaked ? s.Indices.Length : s.Samples.Points.Length);
        surfacePoints = new Vector3[count]; surfaceNormals = new Vector3[count];
        UpdateSurfaces();
        emitter.RefreshPlacement();
        SyncLod();
    }

    private void UpdateSurfaces() {
        if (!root || !emitter) return;
        if (surfaces.Count == 0) {
            if (requiresSurface) {
                surfaceVisible = false; emitter.UpdateAnchors(Array.Empty<Vector3>(), null); emitter.SetVisible(false);
                if (illumination) illumination.enabled = false;
            }
            return;
        }
        // Only followers whose renderer is visible and whose mesh is unchanged contribute this
        // frame.
        var total = surfaces.Where(s => s.Samples.NativeVisible && s.Samples.Mesh == EquipmentVfxGeometry.MeshOf(s.Source))
            .Sum(s => s.Baked && !s.Samples.CanRefreshBaked ? s.Indices.Length : s.Samples.Points.Length);
        if (surfacePoints.Length != total) { surfacePoints = new Vector3[total]; surfaceNormals = new Vector3[total]; }
        var at = 0;
        foreach (var surface in surfaces) {
            if (!surface.Samples.NativeVisible || surface.Samples.Mesh != EquipmentVfxGeometry.MeshOf(surface.Source)) continue;
            // Baked followers re-bake every refresh so the positions follow the current skin pose.
            if (surface.Baked && surface.Source is SkinnedMeshRenderer skinned) {
                skinned.BakeMesh(surface.Baked, true); surface.Baked.GetVertices(surface.Vertices);
                if (surface.Samples.CanRefreshBaked) {
                    if (!surface.Samples.RefreshBaked(surface.Baked, root.transform)) continue;
                    Array.Copy(surface.Samples.Points, 0, surfacePoints, at, surface.Samples.Points.Length);
                    Array.Copy(surface.Samples.Normals, 0, surfaceNormals, at, surface.Samples.Normals.Length);
                    at += surface.Samples.Points.Length; continue;
                }
                foreach (var i in surface.Indices) {
                    // Guards against a re-baked mesh with fewer vertices than when the indices
                    // were chosen.
                    if (i >= surface.Vertices.Count) continue;
                    surfacePoints[at] = root.transform.InverseTransformPoint(surface.Source.transform.TransformPoint(surface.Vertices[i]));
                    // Index-sampled points get the world up direction as their normal, expressed
                    // in root space.
                    surfaceNormals[at++] = root.transform.InverseTransformDirection(Vector3.up);
                }
            }
            else if (surface.Samples.Refresh(root.transform)) {
                Array.Copy(surface.Samples.Points, 0, surfacePoints, at, surface.Samples.Points.Length);
                Array.Copy(surface.Samples.Normals, 0, surfaceNormals, at, surface.Samples.Normals.Length);
                at += surface.Samples.Points.Length;
            }
        }
        // A failed refresh leaves slots unwritten, so the arrays are cut to the count actually
        // filled.
        if (at != surfacePoints.Length) { Array.Resize(ref surfacePoints, at); Array.Resize(ref surfaceNormals, at); }
        surfaceVisible = at > 0;
        emitter.UpdateAnchors(surfacePoints, surfaceNormals);
        emitter.SetVisible(distanceVisible && surfaceVisible);
        foreach (var layer in surfaceLayers) if (layer) layer.SetVisible(distanceVisible && surfaceVisible);
        // Resamples at most every .05 s, or .1 s in reduced mode.
        nextSurfaceRefresh = Time.unscaledTime + (FateVisuals.Reduced ? .1f : .05f);
    }

    private void ClearSurfaces() {
        foreach (var surface in surfaces) { surface.Samples.Dispose(); if (surface.Baked) Destroy(surface.Baked); }
        surfaces.Clear();
        foreach (var layer in surfaceLayers) if (layer) layer.Release();
        surfaceLayers.Clear();
        surfacePoints = surfaceNormals = [];
        regionSignature = "";
        // With a surface required and none left, the glow stays hidden until samples return.
        surfaceVisible = !requiresSurface;
    }

    private void UpdateAnchors() {
        // Routes to UpdateSurfaces, which hides the emitter and light when a surface is required
        // but absent.
        if (requiresSurface && surfaces.Count == 0) { UpdateSurfaces(); return; }
        if (surfaces.Count > 0) {
            // Surface anchors refresh on the throttle deadline, not every frame.
            if (Time.unscaledTime >= nextSurfaceRefresh) UpdateSurfaces();
            return;
        }
        if (!root || !emitter || following.Length == 0) return;
        for (var i = 0; i < following.Length; i++) {
            var p = following[i]; if (!p) continue;
            for (var k = 0; k < 6; k++) {
                var a = k * Mathf.PI / 3f;
                var radial = new Vector3(Mathf.Cos(a) * .105f, 0f, Mathf.Sin(a) * .105f);
                // Six points of radius .105, scaled by this object's world scale and turned with
                // the part, then expressed in root space.
                followedPoints[i * 6 + k] = root.transform.InverseTransformPoint(p.position + p.rotation * Vector3.Scale(radial, transform.lossyScale));
            }
        }
        emitter.UpdateAnchors(followedPoints, null);
    }
    private void LateUpdate() {
        if (!emitter) return;
        if (Time.unscaledTime >= nextDistance) {
            // Falls back to the main camera; with no camera at all the distance test passes.
            var camera = GameCamera.instance ? GameCamera.instance.transform : Camera.main ? Camera.main.transform : null;
            var range = ground ? 35f : 65f;
            // Compares squared distances: 35 units for ground items, 65 otherwise.
            distanceVisible = !camera || (camera.position - transform.position).sqrMagnitude < range * range;
            emitter.SetVisible(distanceVisible && surfaceVisible); SyncLod();
            nextDistance = Time.unscaledTime + .3f;
            foreach (var layer in surfaceLayers) if (layer) layer.SetVisible(distanceVisible && surfaceVisible);
        }
        // Anchors are not updated while out of range, which saves the per-frame work for distant
        // glows.
        if (distanceVisible) UpdateAnchors();
        UpdateLight();
    }
    public void AnimatePreview(Camera camera = null) {
        // Bypasses the refresh throttle so a preview always shows current geometry.
        UpdateSurfaces();
        UpdateAnchors();
        if (emitter) emitter.AnimatePreview(Time.unscaledTime);
        UpdateLight();
    }
    public void Pulse() {
        if (emitter) emitter.Pulse();
        foreach (var layer in surfaceLayers) if (layer) layer.Pulse();
    }
    public void ClearVisual() {
        ClearSurfaces();
        if (illumination) illumination.enabled = false;
        if (particleLod) particleLod.enabled = false;
        if (emitter) emitter.ClearVisual();
        // Deactivating first hides the root at once, since Destroy only takes effect at the end of
        // the frame.
        if (root) { root.SetActive(false); Destroy(root); }
        root = null; emitter = null; illumination = null; nativeLod = particleLod = null;
        following = []; followedPoints = []; points = [];
    }
    /// <summary>
    /// Hides emitter, light and layers without freeing them, so OnEnable can restore them.
    /// </summary>
    private void OnDisable() {
        if (emitter) emitter.SetVisible(false);
        if (illumination) illumination.enabled = false;
        foreach (var layer in surfaceLayers) if (layer) layer.SetVisible(false);
    }
    private void OnEnable() {
        // Restores whatever the last distance and surface checks allowed.
        if (emitter) emitter.SetVisible(distanceVisible && surfaceVisible);
        foreach (var layer in surfaceLayers) if (layer) layer.SetVisible(distanceVisible && surfaceVisible);
        UpdateLight();
    }
    /// <summary>
    /// Frees the root, baked meshes and surface samples when the component is destroyed.
    /// </summary>
    private void OnDestroy() => ClearVisual();

    /// <summary>
    /// Per-renderer sampling state: either refreshable samples, or a baked scratch mesh with vertex
    /// indices read from it.
    /// </summary>
    private sealed class SurfaceFollower {
        internal Renderer Source;
        internal EquipmentVfxGeometry.SurfaceSamples Samples;
        internal Mesh Baked;
        internal readonly List<Vector3> Vertices = [];
        internal int[] Indices = [];
    }
}
