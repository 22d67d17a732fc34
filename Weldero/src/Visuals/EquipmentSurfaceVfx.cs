/*
 * Builds an overlay renderer that redraws an equipment renderer's mesh with a generated surface
 * material, and keeps it in step with that source. Create checks the source and can filter the
 * mesh to a set of bones. It copies the skinning setup, fills one property block per submesh with
 * style, profile and cutout data, then runs Sync once. Sync then runs every LateUpdate: it mirrors
 * layer, visibility, bounds and blendshapes, checks bones at most every 0.5 s, and writes power
 * and pulse only when they change. Release removes the overlay and any mesh it created, after
 * which Sync does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Weldero.Visuals;

/// <summary>A material layer fitted over a piece of equipment. It follows the source renderer's mesh, bones and
/// blendshapes, and drives its shader's power and pulse from the visual settings.</summary>
public sealed class EquipmentSurfaceVfx : MonoBehaviour
{
    /// <summary>
    /// One block per submesh, sized in Create. Sync rewrites _Power and _Pulse on each and
    /// reapplies it at the same submesh index.
    /// </summary>
    private MaterialPropertyBlock[] blocks = Array.Empty<MaterialPropertyBlock>();
    private Renderer source;
    private Renderer surface;
    /// <summary>
    /// Holds either the region mesh or a readable skin clone, and is destroyed by Release or
    /// OnDestroy. The source's shared mesh is never stored here.
    /// </summary>
    private Mesh ownedMesh;
    private bool visible = true, released;
    /// <summary>
    /// Power is never negative and pulse is never below 1, so the -1 starting values make the first
    /// Sync always upload the blocks.
    /// </summary>
    private float pulseUntil, nextBoneSync, lastPower = -1f, lastPulse = -1f;
    public Renderer Source => source;
    public Renderer Surface => surface;
    public bool OwnsMesh => ownedMesh;
    public bool HasVisual => !released && source && surface;

    /// <summary>
    /// Returns false when the source has no mesh. Otherwise the resolved profile decides whether
    /// the point is accepted against the mesh bounds.
    /// </summary>
    public static bool AcceptsEmission(Renderer source, Transform equipment, Vector3 point, bool armor = false)
    {
        Mesh mesh = EquipmentVfxGeometry.MeshOf(source);
        return mesh && EquipmentVfxProfiles.Resolve(source, equipment, armor).Accepts(point, mesh.bounds);
    }

    public static EquipmentSurfaceVfx Create(Renderer source, Transform equipment, FateVisualStyle style, int seed, bool armor, IReadOnlyCollection<Transform> region = null)
    {
        if (!EquipmentVfxGeometry.IsEquipmentRenderer(source)) return null;
        Mesh sharedMesh = EquipmentVfxGeometry.MeshOf(source);
        Material material = AuthoredVfxAssets.CreateSurfaceMaterial(style, seed, armor);
        if (!sharedMesh || !material) return null;
        // Armour is fitted per region: chest and legs can share one source mesh, so each region gets its own
        // filtered mesh.
        Mesh mesh = region == null ? null : EquipmentVfxGeometry.CreateRegionMesh(source, region);
        if (region != null && !mesh) return null;
        var go = new GameObject("Weldero authored equipment surface");
        // Because worldPositionStays is false, the overlay sits at the source's local origin, so
        // the copied mesh lines up with the original.
        go.transform.SetParent(source.transform, false);
        go.layer = source.gameObject.layer;
        go.AddComponent<ElementalVfxMarker>();
        var component = go.AddComponent<EquipmentSurfaceVfx>();
        component.source = source;
        component.ownedMesh = mesh;
        var renderMesh = mesh ? mesh : sharedMesh;
        // Readable skinned meshes store their rest positions in UV channel 3; otherwise the shader falls back to
        // procedural coordinates.
        float restSpace = 0f;
        if (source is SkinnedMeshRenderer skin) {
            if (renderMesh.isReadable) {
                // The clone is only made when there is no region mesh. SetUVs then writes to a
                // mesh this component owns and destroys, not to the source's asset.
                if (!mesh) { renderMesh = UnityEngine.Object.Instantiate(renderMesh); component.ownedMesh = renderMesh; renderMesh.name = "Weldero stable skin surface"; }
                // Vertex positions are copied into UV channel 3. _RestCoordinates is 1 for this
                // stored case, 2 for an unreadable skinned mesh, and 0 for a static mesh.
                renderMesh.SetUVs(3, new List<Vector3>(renderMesh.vertices));
                restSpace = 1f;
            } else restSpace = 2f;
            // The clone shares the source's bones and bounds; Sync keeps them and the blendshapes in step.
            var surfaceSkin = go.AddComponent<SkinnedMeshRenderer>();
            surfaceSkin.sharedMesh = renderMesh;
            surfaceSkin.bones = skin.bones;
            surfaceSkin.rootBone = skin.rootBone;
            surfaceSkin.quality = skin.quality;
            surfaceSkin.localBounds = skin.localBounds;
            surfaceSkin.updateWhenOffscreen = skin.updateWhenOffscreen;
            component.surface = surfaceSkin;
        } else {
            go.AddComponent<MeshFilter>().sharedMesh = renderMesh;
            component.surface = go.AddComponent<MeshRenderer>();
        }
        var surface = component.surface;
        surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        surface.receiveShadows = false;
        // Probes are off so the generated colour is not dimmed by the scene's lighting.
        surface.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        surface.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        surface.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        surface.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
        // Math.Max(1, …) gives a zero-submesh mesh one slot. A mesh with 3 submeshes gets three
        // material slots and three blocks.
        surface.sharedMaterials = Enumerable.Repeat(material, Math.Max(1, renderMesh.subMeshCount)).ToArray();
        component.blocks = new MaterialPropertyBlock[Math.Max(1, renderMesh.subMeshCount)];
        // The bounds come from the shared mesh, not the region mesh, so chest and legs parts of
        // one item use the same pattern space.
        Bounds bounds = sharedMesh.bounds;
        EquipmentVfxProfile profile = EquipmentVfxProfiles.Resolve(source, equipment, armor);
        Material[] sourceMaterials = source.sharedMaterials;
        for (int i = 0; i < component.blocks.Length; i++) {
            var block = component.blocks[i] = new MaterialPropertyBlock();
            AuthoredVfxAssets.ApplySurfaceStyle(block, style, seed, armor);
            block.SetFloat("_Reduced", FateVisuals.Reduced ? 1f : 0f);
            block.SetFloat("_RestCoordinates", restSpace);
            block.SetFloat("_MaskMode", mesh ? 1f : 0f);
            block.SetVector("_Axis", profile.Axis);
            block.SetVector("_Region", profile.Region);
            block.SetVector("_GripRegion", profile.GripRegion);
            block.SetVector("_BoundsMin", bounds.min);
            // Each axis is raised to at least 0.0001, so a flat plane of size (2, 0, 2) is sent as
            // (2, 0.0001, 2).
            block.SetVector("_BoundsSize", Vector3.Max(bounds.size, Vector3.one * 0.0001f));
            block.SetVector("_PatternScale", source.transform.lossyScale);
            // Submeshes past the source's material count get null. That makes cutout false and
            // leaves _Cutoff at 0.5.
            Material sourceMaterial = i < sourceMaterials.Length ? sourceMaterials[i] : null;
            // Alpha-test cutout is copied from the source material only for unfiltered meshes;
            // region meshes use the mask below instead.
            bool cutout = !mesh && sourceMaterial && (sourceMaterial.IsKeywordEnabled("_ALPHATEST_ON") || sourceMaterial.GetTag("RenderType", false) == "TransparentCutout");
            block.SetFloat("_UseCutout", cutout ? 1f : 0f);
            block.SetFloat("_Cutoff", cutout && sourceMaterial.HasProperty("_Cutoff") ? sourceMaterial.GetFloat("_Cutoff") : 0.5f);
            if (cutout && sourceMaterial.mainTexture) {
                block.SetTexture("_MainTex", sourceMaterial.mainTexture);
                Vector2 scale = sourceMaterial.mainTextureScale, offset = sourceMaterial.mainTextureOffset;
                block.SetVector("_MainTex_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
            }
            if (mesh && sourceMaterial && region != null) {
                // Any bone whose name contains "Leg", in any case, selects the legs mask;
                // otherwise the chest mask is used.
                string wanted = region.Any(bone => bone.name.IndexOf("Leg", StringComparison.OrdinalIgnoreCase) >= 0) ? "_LegsTex" : "_ChestTex";
                Texture mask = sourceMaterial.HasProperty(wanted) ? sourceMaterial.GetTexture(wanted) : null;
                // The authored region mask becomes the cutout, so the layer stays within the masked area.
                if (mask) { block.SetFloat("_UseCutout", 1f); block.SetFloat("_Cutoff", 0.08f); block.SetTexture("_MainTex", mask); block.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f)); }
            }
            // The part is enabled for region meshes, for sources with no materials, or for
            // submeshes whose material counts as equipment; other submeshes get 0.
            block.SetFloat("_PartEnabled", mesh || sourceMaterials.Length == 0 || EquipmentVfxGeometry.IsEquipmentMaterial(sourceMaterial) ? 1f : 0f);
        }
        component.Sync();
        return component;
    }

    public void SetVisible(bool value)
    {
        // Calling with an unchanged value does no work.
        if (visible == value) return;
        visible = value;
        Sync();
    }

    /// <summary>
    /// The window is measured in unscaled time, so pausing the game does not stretch it. In reduced
    /// mode the call is ignored.
    /// </summary>
    public void Pulse() { if (!FateVisuals.Reduced) pulseUntil = Time.unscaledTime + 0.65f; }

    public void Sync()
    {
        if (released || !source || !surface) return;
        surface.gameObject.layer = source.gameObject.layer;
        // Enabled state is recomputed on every call, so changes to the source or to the visual
        // settings take effect within a frame.
        surface.enabled = visible && isActiveAndEnabled && source.enabled && !source.forceRenderingOff && source.gameObject.activeInHierarchy && FateVisuals.Intensity > 0f && FateVisuals.Particles;
        if (surface is SkinnedMeshRenderer childSkin && source is SkinnedMeshRenderer sourceSkin) {
            if (Time.unscaledTime >= nextBoneSync) {
                // Bones are assigned only when the root or the list differs from the source's.
                if (childSkin.rootBone != sourceSkin.rootBone || !childSkin.bones.SequenceEqual(sourceSkin.bones)) {
                    childSkin.bones = sourceSkin.bones;
                    childSkin.rootBone = sourceSkin.rootBone;
                }
                // Bone lists are compared at 2 Hz rather than every frame; runtime mesh swaps are still picked up.
                nextBoneSync = Time.unscaledTime + 0.5f;
            }
            childSkin.localBounds = sourceSkin.localBounds;
            childSkin.quality = sourceSkin.quality;
            childSkin.updateWhenOffscreen = sourceSkin.updateWhenOffscreen;
            // Mirror the blendshape weights that both meshes have.
            int blend = Math.Min(childSkin.sharedMesh ? childSkin.sharedMesh.blendShapeCount : 0, sourceSkin.sharedMesh ? sourceSkin.sharedMesh.blendShapeCount : 0);
            for (int i = 0; i < blend; i++) childSkin.SetBlendShapeWeight(i, sourceSkin.GetBlendShapeWeight(i));
        }
        // The remaining time divided by 0.65 drives the boost. Just after Pulse the value is 1.24,
        // with 0.325 s left it is 1.12, and once expired it is 1.
        float pulse = 1f + 0.24f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pulseUntil - Time.unscaledTime) / 0.65f));
        // Intensity 0.8 in reduced mode gives 0.8 × 0.55 = 0.44; values above 1 are clamped first.
        float power = Mathf.Clamp01(FateVisuals.Intensity) * (FateVisuals.Reduced ? 0.55f : 1f);
        // Only the block upload is skipped; visibility, bones and blendshapes above were already
        // updated.
        if (Mathf.Approximately(power, lastPower) && Mathf.Approximately(pulse, lastPulse)) return;
        lastPower = power;
        lastPulse = pulse;
        for (int i = 0; i < blocks.Length; i++) { blocks[i].SetFloat("_Power", power); blocks[i].SetFloat("_Pulse", pulse); surface.SetPropertyBlock(blocks[i], i); }
    }

    private void LateUpdate() => Sync();
    /// <summary>
    /// Hiding the surface here matters because the surface renderer's own enabled flag is separate
    /// from this component's. OnEnable calls Sync to recompute it.
    /// </summary>
    private void OnDisable() { if (surface) surface.enabled = false; }
    private void OnEnable() { if (source && surface) Sync(); }
    /// <summary>
    /// A second call returns at once. The object is deactivated first because Destroy only takes
    /// effect at the end of the frame.
    /// </summary>
    public void Release()
    {
        if (released) return;
        released = true;
        if (surface) surface.enabled = false;
        if (ownedMesh) { UnityEngine.Object.Destroy(ownedMesh); ownedMesh = null; }
        gameObject.SetActive(false);
        UnityEngine.Object.Destroy(gameObject);
    }
    /// <summary>
    /// This covers destruction without Release. Release has already cleared the field, so the mesh
    /// is not destroyed twice.
    /// </summary>
    private void OnDestroy() { if (ownedMesh) UnityEngine.Object.Destroy(ownedMesh); ownedMesh = null; }
}
