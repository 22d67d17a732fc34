/*
 * Builds and drives script-controlled particle effects for a fate card: one child particle system
 * per dominant element, plus an optional spark channel, each emitting at supplied local anchor
 * points. Configure compares a signature string and either reuses the current channels or clears
 * and rebuilds them, splitting a particle budget between the primary and secondary element before
 * warming them up. Unity never advances the systems itself: they stay paused, and each LateUpdate
 * adjusts live particles for changes in this transform's scale and anchor motion, steps every
 * system by hand, emits new particles and pauses again. A static set of configured instances lets
 * Shutdown tear all of them down along with the shared asset caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Weldero.Visuals
{
    /// <summary>Authored ongoing fate-card particle channels. Elements stay separate.</summary>
    [DefaultExecutionOrder(11000)]
    public sealed class ElementalVfx : MonoBehaviour
    {
        /// <summary>
        /// Per-channel state. Fraction carries fractional emission between calls, Serial counts
        /// emitted particles so each sample hash is distinct, and Particles is a reusable
        /// GetParticles/SetParticles buffer sized to Capacity.
        /// </summary>
        private sealed class Channel
        {
            internal int Element, Capacity, Serial;
            internal bool Accent, World;
            internal ParticleSystem System;
            internal ParticleSystemRenderer Renderer;
            internal float Fraction, Rate, Lifetime, Size, Strength;
            internal ParticleSystem.Particle[] Particles = Array.Empty<ParticleSystem.Particle>();
        }

        /// <summary>
        /// Filled in step with systems; both are emptied together in ClearVisual.
        /// </summary>
        private readonly List<Channel> channels = new List<Channel>();
        private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        /// <summary>
        /// Instances with a built visual, added in Configure and removed in ClearVisual, so
        /// Shutdown can reach every one of them.
        /// </summary>
        private static readonly HashSet<ElementalVfx> Live = new HashSet<ElementalVfx>();
        /// <summary>
        /// Anchor positions in this transform's local space; channels marked World convert them
        /// with TransformPoint.
        /// </summary>
        private Vector3[] anchors = Array.Empty<Vector3>();
        /// <summary>
        /// Optional emission directions, used only when there is exactly one per anchor.
        /// </summary>
        private Vector3[] normals = Array.Empty<Vector3>();
        /// <summary>
        /// Anchor snapshot from the last warm-up or deformation step; FollowDeformation moves
        /// particles by the difference.
        /// </summary>
        private Vector3[] previousAnchors = Array.Empty<Vector3>();
        private FateVisualStyle style = new FateVisualStyle(0, 0, 0, 0, 0, 0, 0);
        private float scale = 1f, pulseUntil;
        private bool visible = true, armor, configured, reduced;
        private string signature = "";
        private int seed;
        /// <summary>
        /// Zero means no budget was set, and Configure falls back to its defaults.
        /// </summary>
        private int budget;
        private int setKey;
        /// <summary>
        /// Rotation-stripped local-to-world matrix that the stored local particle positions are
        /// currently expressed in.
        /// </summary>
        private Matrix4x4 simulationStretch;
        private Vector3 lastPosition;
        public bool HasVisual => configured && channels.Count > 0;
        public int ParticleCapacity => channels.Sum(c => c.Capacity);
        /// <summary>
        /// Counts distinct elements, so a flow channel and a spark channel of the same element
        /// count once.
        /// </summary>
        public int ChannelCount => channels.Select(c => c.Element).Distinct().Count();
        public IReadOnlyList<ParticleSystem> Systems => systems;
        public IReadOnlyList<Vector3> Anchors => anchors;
        /// <summary>
        /// Example: intensity 1 and PeakStrength 0.5 give 0.15 + 1.175 = 1.325, raised by up to 14%
        /// during a pulse.
        /// </summary>
        public float EffectivePower => configured
            ? Mathf.Clamp01(FateVisuals.Intensity) * (0.15f + 2.35f * style.PeakStrength) * PulsePower
            : 0f;
        /// <summary>
        /// Starts at 1.14 when a pulse begins and eases back to 1 over 0.65 s; in reduced mode it
        /// is always 1.
        /// </summary>
        private float PulsePower => reduced ? 1f : 1f + 0.14f *
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pulseUntil - Time.unscaledTime) / 0.65f));
        public static int SharedMaterialCount => AuthoredVfxAssets.SharedMaterialCount;
        public static int SharedTextureCount => AuthoredVfxAssets.SharedTextureCount;
        public static string SelectedShader => AuthoredVfxAssets.SelectedShader;
        /// <summary>
        /// True for any renderer below a generated channel node, including nodes under inactive
        /// parents.
        /// </summary>
        public static bool IsOwned(Renderer renderer) =>
            renderer && renderer.GetComponentInParent<ElementalVfxMarker>(true);
        /// <summary>
        /// Budget is part of the Configure signature, so a new value only applies at the next
        /// Configure call.
        /// </summary>
        public void SetBudget(int particles) => budget = Mathf.Clamp(particles, 4, 144);

        public void Configure(int rank, int seed, FateVisualStyle style, Vector3[] anchors, float scale,
            bool armor, int? setKey = null)
        {
            // Global particle settings that are off or unavailable tear down any existing visual
            // rather than hiding it.
            if (!style.IsVisible || FateVisuals.Intensity <= 0f || !FateVisuals.Particles ||
                !FateVisuals.Available)
            {
                ClearVisual();
                return;
            }

            this.seed = seed;
            this.style = style;
            this.armor = armor;
            this.scale = Mathf.Clamp(scale, 0.25f, 1.5f);
            this.setKey = setKey ?? seed;
            // Matching inputs reuse the existing channels; any difference, including a new global
            // revision, rebuilds them.
            string next = seed + ":" + style.Signature + ":" + armor + ":" + budget + ":" + this.setKey +
                ":" + FateVisuals.Revision;
            // Runs before the reuse check so that an unchanged configuration still receives new
            // anchors and renderer bounds. Because no directions are passed, the normals are
            // cleared.
            UpdateAnchors(anchors);
            if (configured && signature == next)
            {
                SetVisible(true);
                return;
            }

            ClearVisual();
            signature = next;
            reduced = FateVisuals.Reduced;
            visible = true;
            // Slot 0 is treated as the primary element and slot 1 as the secondary element.
            var elements = AuthoredVfxAssets.DominantChannels(style);
            if (elements.Length == 0 || !AuthoredVfxAssets.IsReady)
                return;

            // Uses the budget if one is set, otherwise 48 for armor and 144 otherwise, then caps
            // the result at 24 for armor or 72 otherwise. Examples: budget 100 on non-armor gives
            // 72; armor with no budget gives 24.
            int total = Math.Min(budget > 0 ? budget : armor ? 48 : 144, armor ? 24 : 72);
            if (reduced) total = Math.Min(total, armor ? 14 : 28);
            // Scales between 23% and 100% of total by peak strength, with at least two particles
            // per element where total allows. Example: total 72 and peak 0.5 give round(72 ×
            // 0.615) = 44.
            int worldTotal = Mathf.Clamp(
                Mathf.RoundToInt(total * (0.23f + 0.77f * style.PeakStrength)), Math.Min(total, elements.Length * 2), total);
            // Secondary share, clamped so that both elements get at least one particle. Example:
            // 44 × 0.3 rounds to 13, which leaves 31 for the primary.
            int secondTotal = elements.Length > 1
                ? Mathf.Clamp(Mathf.RoundToInt(worldTotal * (float)style.Composition.SecondaryWeight), 1, worldTotal - 1)
                : 0;
            for (int slot = 0; slot < elements.Length; slot++)
            {
                int core = slot == 0 ? worldTotal - secondTotal : secondTotal;
                // Elements below 5 with strength of at least 0.25 and six or more particles give a
                // fifth of them to sparks. Example: core 31 becomes 25 flow and 6 spark particles.
                int accent = !reduced && style.ElementStrength(elements[slot]) >= 0.25f && core >= 6 &&
                    elements[slot] < 5 ? Math.Max(1, core / 5) : 0;
                AddChannel(elements[slot], false, core - accent);
                if (accent > 0) AddChannel(elements[slot], true, accent);
            }
            // A missing material can skip every channel, and the instance then stays unconfigured.
            configured = channels.Count > 0;
            // Tying enabled to configured means LateUpdate only runs while channels exist.
            enabled = configured;
            lastPosition = transform.position;
            if (configured)
            {
                Live.Add(this);
                // Pre-simulates so the first rendered frame already shows established particles.
                WarmUp(0.55f);
            }
        }

        /// <summary>
        /// Null or empty positions give no anchors. previousAnchors is reset only when the anchor
        /// count changes; otherwise it keeps the old positions for FollowDeformation.
        /// </summary>
        public void UpdateAnchors(Vector3[] positions, Vector3[] directions = null)
        {
            anchors = positions != null && positions.Length > 0 ? positions : Array.Empty<Vector3>();
            normals = directions != null && directions.Length == anchors.Length ? directions : Array.Empty<Vector3>();
            if (previousAnchors.Length != anchors.Length)
                previousAnchors = (Vector3[])anchors.Clone();
            if (anchors.Length == 0) return;
            var bounds = new Bounds(anchors[0], Vector3.zero);
            for (int i = 1; i < anchors.Length; i++) bounds.Encapsulate(anchors[i]);
            // Converts a 0.65 world-unit margin into local units so the bounds cover particles
            // that drift away from the anchors.
            float padding = transform.InverseTransformVector(Vector3.one * 0.65f).magnitude;
            bounds.Expand(Mathf.Max(0.001f, padding));
            foreach (var channel in channels)
                if (channel.Renderer) channel.Renderer.localBounds = bounds;
        }

        /// <summary>
        /// Creates one inactive child node with a paused particle system that is fed only through
        /// Emit, then activates it and registers the channel.
        /// </summary>
        private void AddChannel(int element, bool accent, int capacity)
        {
            // Spark channels with no allocation, or flow channels that lost everything to sparks,
            // are skipped here.
            if (capacity < 1) return;
            var material = AuthoredVfxAssets.CreateParticleMaterial(element, accent);
            if (!material) return;
            var owner = new GameObject("Weldero authored " + element + (accent ? " sparks" : " flow"));
            owner.SetActive(false); owner.transform.SetParent(transform, false);
            owner.layer = gameObject.layer; owner.AddComponent<ElementalVfxMarker>();
            var currentSystem = owner.AddComponent<ParticleSystem>();
            currentSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Only enabled spark channels of elements 0 to 2 simulate in world space, and they are
            // excluded from the stretch and deformation corrections.
            bool trails = accent && element < 3 && FateVisuals.Trails && !reduced;
            var main = currentSystem.main;
            main.loop = true; main.duration = 5f; main.prewarm = false; main.startDelay = 0f;
            main.playOnAwake = false; main.maxParticles = capacity;
            main.simulationSpace = trails ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Shape; main.simulationSpeed = 1f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // Start speed stays 0 because each particle's velocity comes from EmitParams.
            main.startSpeed = 0f; main.gravityModifier = 0f; main.startSize3D = false; main.startRotation3D = false;

            // Built-in emission and shape are off, since Emit places every particle itself.
            var emission = currentSystem.emission; emission.enabled = false;
            var shape = currentSystem.shape; shape.enabled = false;
            var motion = currentSystem.velocityOverLifetime; motion.enabled = false;
            var force = currentSystem.forceOverLifetime; force.enabled = false;
            var inherit = currentSystem.inheritVelocity; inherit.enabled = false;

            var colorModule = currentSystem.colorOverLifetime;
            var gradient = new Gradient();
            // Alpha fades in over the first 4% of life for element 2 and 13% for the others, holds
            // 0.65 at 55%, and reaches zero at death.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, element == 2 ? 0.04f : 0.13f),
                    new GradientAlphaKey(0.65f, 0.55f), new GradientAlphaKey(0f, 1f) });
            colorModule.enabled = true; colorModule.color = gradient;

            var sizeModule = currentSystem.sizeOverLifetime;
            sizeModule.enabled = true;
            sizeModule.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.45f), new Keyframe(0.2f, 1f), new Keyframe(1f, accent ? 0.1f : 0.65f)));

            var limit = currentSystem.limitVelocityOverLifetime; limit.enabled = false;
            var noise = currentSystem.noise;
            // Elements 2, 5, 6 and 10 get no turbulence; element 0 gets stronger and faster noise.
            noise.enabled = element is not (2 or 5 or 6 or 10);
            noise.strength = element == 0 ? 0.035f : 0.012f; noise.frequency = element == 0 ? 2.2f : 0.8f;
            noise.scrollSpeed = element == 0 ? 0.7f : 0.2f; noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var lights = currentSystem.lights; lights.enabled = false;
            var rendererTrails = currentSystem.trails; rendererTrails.enabled = false;
            float strength = style.ElementStrength(element);
            float lifetime = element switch { 0 => accent ? 0.38f : 0.48f,
                2 => accent ? 0.2f : 0.18f, 1 => accent ? 0.55f : 1.05f, _ => 0.75f };
            // A flow material flagged as a native flame plays an 8×8 flipbook at 45 fps from a
            // random frame, and lifetime becomes 0.65 s.
            if (element == 0 && !accent && material.GetFloat("_NativeFlame") > 0.5f)
            {
                var texture = currentSystem.textureSheetAnimation;
                texture.enabled = true; texture.mode = ParticleSystemAnimationMode.Grid;
                texture.numTilesX = 8; texture.numTilesY = 8; texture.animation = ParticleSystemAnimationType.WholeSheet;
                texture.timeMode = ParticleSystemAnimationTimeMode.FPS; texture.fps = 45f;
                texture.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f);
                lifetime = 0.65f;
            }
            // Example: element 0 flow at strength 0.5 and scale 1 gives 0.22 × (0.7 + 0.35 × 0.667
            // ≈ 0.933) ≈ 0.205, or about 0.144 on armor.
            float size = (accent ? element == 1 ? 0.018f : 0.012f : element switch
            {
                0 => 0.13f + 0.18f * strength,
                5 or 6 => 0.02f + 0.016f * strength,
                2 => 0.1f + 0.14f * strength,
                1 => 0.1f + 0.16f * strength,
                7 or 9 or 10 => 0.04f + 0.045f * strength,
                8 or 11 => 0.09f + 0.11f * strength,
                _ => 0.1f + 0.15f * strength
            }) * Mathf.Lerp(0.7f, 1.05f, scale / 1.5f) * (armor ? 0.7f : 1f);
            if (element == style.Composition.SecondaryChannel) size *= 0.85f;
            var renderer = currentSystem.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
                { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
                  ParticleSystemVertexStream.UV });
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false; renderer.minParticleSize = 0f; renderer.maxParticleSize = 0.18f;
            renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            var channel = new Channel { Element = element, Accent = accent, World = trails, Capacity = capacity,
                System = currentSystem, Renderer = renderer, Lifetime = lifetime, Size = size, Strength = strength,
                Rate = capacity / lifetime * (element >= 5 ? 0.25f : 0.42f), Particles = new ParticleSystem.Particle[capacity] };
            channels.Add(channel); systems.Add(currentSystem);
            currentSystem.useAutoRandomSeed = false;
            // The | 1 binds after the additions, so it makes the whole sum odd.
            currentSystem.randomSeed = (uint)(seed + element * 919 + (accent ? 71 : 1) | 1);
            currentSystem.gameObject.SetActive(true);
            // Kept paused so that only this script advances the simulation.
            currentSystem.Pause(false);
            // Applies the current bounds to the new renderer.
            UpdateAnchors(anchors, normals);
        }

        /// <summary>
        /// Integer bit-mixing hash; the low 24 bits divided by 2^24 give a value in [0, 1), and
        /// equal inputs always give equal outputs.
        /// </summary>
        private static float Unit(int number)
        {
            int x = (number ^ (number >>> 16)) * unchecked((int)0x7feb352d);
            x = (x ^ (x >>> 15)) * unchecked((int)0x846ca68b);
            return (uint)((x ^ (x >>> 16)) & 0xffffff) / 16777216f;
        }

        /// <summary>
        /// Adds seconds × rate to Fraction and emits its whole part, at most Capacity particles per
        /// call.
        /// </summary>
        private void Emit(float seconds)
        {
            if (anchors.Length == 0) return;
            float intensity = Mathf.Clamp01(FateVisuals.Intensity);
            var localFromCard = Quaternion.Inverse(transform.rotation);
            // Stripping this transform's rotation from local-to-world leaves scale only, so
            // local-space channels receive offsets already scaled to world size.
            var worldFromLocalStretch = Matrix4x4.Rotate(localFromCard) * transform.localToWorldMatrix;
            // The transpose of worldToLocal is the inverse-transpose of localToWorld, which
            // carries normals correctly through non-uniform scale.
            var cardFromEquipment = transform.worldToLocalMatrix.transpose;
            foreach (var channel in channels)
            {
                if (!channel.System || !channel.Renderer) continue;
                channel.Fraction += seconds * channel.Rate * Mathf.Lerp(0.35f, 1f, intensity) * PulsePower;
                int count = Math.Min(channel.Capacity, Mathf.FloorToInt(channel.Fraction));
                channel.Fraction -= count;
                for (int i = 0; i < count; i++)
                {
                    // The | 1 applies to the whole sum, so sample is already odd and the
                    // randomSeed below equals it.
                    int sample = seed + channel.Serial++ * 199 + channel.Element * 9281 +
                        (channel.Accent ? 31 : 0) | 1;
                    float u = Unit(sample), v = Unit(sample + 71), w = Unit(sample + 127);
                    // The clamp guards against u × length rounding up to the array length.
                    int anchor = Math.Min(anchors.Length - 1, (int)(u * anchors.Length));
                    Vector3 normal = normals.Length == anchors.Length
                        ? cardFromEquipment.MultiplyVector(normals[anchor]).normalized : Vector3.up;
                    // Element 0 rises, element 1 sinks, and all other elements drift up slightly;
                    // each then gets a push along its anchor normal.
                    Vector3 velocity = channel.Element == 0 ? Vector3.up * (channel.Accent ? 0.35f : 0.21f)
                        : channel.Element == 1 ? Vector3.down * (channel.Accent ? 0.07f : 0.016f)
                        : Vector3.up * 0.018f;
                    velocity += normal * (channel.Accent ? 0.06f : 0.015f);
                    // Brightness is multiplied above 1 so the additive-looking colors stay vivid
                    // after alpha fading.
                    var color = style.ElementColor(channel.Element) * (channel.Element == 2 ? 1.9f : 1.5f);
                    float alpha = channel.Element == 0 ? 0.74f : channel.Element == 2 ? 0.82f
                        : channel.Accent ? 0.85f : channel.Element >= 5 ? 0.7f : 0.56f;
                    // Example: element 0 at strength 0.5 and full intensity gives 0.74 × 0.825 ≈
                    // 0.61.
                    color.a = Mathf.Clamp01(alpha * (0.4f + 0.85f * channel.Strength) * intensity * PulsePower);
                    var emit = new ParticleSystem.EmitParams
                    {
                        position = channel.World
                            ? transform.TransformPoint(anchors[anchor])
                            : worldFromLocalStretch.MultiplyVector(anchors[anchor]),
                        velocity = channel.World ? velocity * (0.6f + 0.4f * channel.Strength)
                            : localFromCard * (velocity * (0.6f + 0.4f * channel.Strength)),
                        startSize = channel.Size * (0.78f + 0.44f * w),
                        startLifetime = channel.Lifetime * (0.8f + 0.4f * v),
                        startColor = color,
                        rotation = channel.Element == 0 ? (w - 0.5f) * 20f : w * 360f,
                        randomSeed = (uint)(sample | 1),
                        applyShapeToPosition = false
                    };
                    channel.System.Emit(emit, 1);
                }
            }
        }

        /// <summary>
        /// Resets the stretch baseline, anchor snapshot and emission serial, then replays up to 60
        /// steps of 0.05 s, so equal inputs reproduce the same particle sequence.
        /// </summary>
        private void WarmUp(float duration)
        {
            simulationStretch = Matrix4x4.Rotate(Quaternion.Inverse(transform.rotation)) * transform.localToWorldMatrix;
            Array.Copy(anchors, previousAnchors, anchors.Length);
            foreach (var channel in channels)
            {
                channel.System.Clear(false);
                channel.Serial = 0;
                // The starting fraction depends on setKey, so channels sharing a key begin
                // emitting in step.
                channel.Fraction = Unit(setKey + channel.Element) * 0.8f;
            }
            // Example: 0.55 s becomes 11 steps; any duration over 3 s is capped at 60 steps.
            int steps = Mathf.Clamp(Mathf.CeilToInt(duration / 0.05f), 1, 60);
            for (int i = 0; i < steps; i++)
            {
                Emit(0.05f);
                foreach (var channel in channels) channel.System.Simulate(0.05f, false, false, false);
            }
            foreach (var channel in channels) channel.System.Pause(false);
        }

        /// <summary>
        /// Rebuilds the preview from scratch for a clamped 0.2 to 3 s, so repeating a time repeats
        /// the same particles.
        /// </summary>
        public void AnimatePreview(float time)
        {
            if (!HasVisual) return;
            WarmUp(Mathf.Clamp(time, 0.2f, 3f));
            foreach (var channel in channels) channel.System.Pause(false);
        }

        /// <summary>
        /// Re-warms the particles, then reapplies visibility, which clears them again if the visual
        /// is hidden.
        /// </summary>
        public void RefreshPlacement()
        {
            if (!configured) return;
            WarmUp(0.75f);
            SetVisible(visible);
        }

        public void SetVisible(bool value)
        {
            bool becameVisible = value && !visible;
            visible = value;
            foreach (var channel in channels)
            {
                if (!channel.Renderer) continue;
                // Showing also requires an active component and global particles that are on with
                // intensity above zero.
                bool shown = value && isActiveAndEnabled && FateVisuals.Intensity > 0f && FateVisuals.Particles;
                channel.Renderer.enabled = shown;
                // Hidden channels are emptied so that no stale particles reappear later.
                if (!shown) { channel.System.Clear(false); channel.System.Pause(false); }
            }
            if (becameVisible && configured)
            {
                lastPosition = transform.position;
                // Prime a newly shown component from the particle idle rather than from its last
                // pre-hide frame (or empty start).
                WarmUp(0.15f);
            }
        }
        /// <summary>
        /// Restarts the 0.65 s pulse window that PulsePower and emission read.
        /// </summary>
        public void Pulse() { if (configured && !reduced) pulseUntil = Time.unscaledTime + 0.65f; }

        /// <summary>
        /// Detects a change of scale or shear in the upper 3×3 block with a relative tolerance of
        /// 1e-4, then remaps live local particles so they keep their place on the resized card.
        /// </summary>
        private void RefreshSimulationStretch()
        {
            var next = Matrix4x4.Rotate(Quaternion.Inverse(transform.rotation)) * transform.localToWorldMatrix;
            bool changed = false;
            for (int r = 0; r < 3 && !changed; r++)
                for (int c = 0; c < 3 && !changed; c++)
                    changed = Mathf.Abs(next[r, c] - simulationStretch[r, c]) >
                        0.0001f * Mathf.Max(1f, Mathf.Abs(next[r, c]));
            if (!changed) return;
            // A singular old matrix cannot be inverted, so those channels are cleared instead of
            // remapped.
            bool invertible = Mathf.Abs(simulationStretch.determinant) > 1e-12f;
            // The delta maps offsets from the old stretched frame into the new one.
            var delta = invertible ? next * simulationStretch.inverse : Matrix4x4.identity;
            foreach (var channel in channels)
            {
                if (!channel.System || channel.World) continue;
                if (!invertible) { channel.System.Clear(false); continue; }
                int count = channel.System.GetParticles(channel.Particles);
                for (int i = 0; i < count; i++)
                    channel.Particles[i].position = delta.MultiplyVector(channel.Particles[i].position);
                channel.System.SetParticles(channel.Particles, count);
            }
            simulationStretch = next;
        }

        /// <summary>Body/weapon animation moves the worn node below generated Shuriken after simulation. Apply
        /// the anchor delta to already-live local particles so the element remains attached without a
        /// noticeable one-frame jump.</summary>
        private void FollowDeformation()
        {
            // Moving particles needs a snapshot entry for every anchor.
            if (anchors.Length == 0 || anchors.Length != previousAnchors.Length) return;
            bool changed = false;
            for (int i = 0; i < anchors.Length && !changed; i++)
                changed = (anchors[i] - previousAnchors[i]).sqrMagnitude > 1e-10f;
            if (!changed) return;
            foreach (var channel in channels)
            {
                if (channel.World || !channel.System) continue;
                int count = channel.System.GetParticles(channel.Particles);
                for (int i = 0; i < count; i++)
                {
                    // Rehashing the stored seed finds the same anchor that Emit picked for this
                    // particle.
                    int anchor = Math.Min(anchors.Length - 1,
                        (int)(Unit((int)channel.Particles[i].randomSeed) * anchors.Length));
                    // The anchor shift is converted into the stretched frame that local particle
                    // positions use.
                    channel.Particles[i].position += simulationStretch.MultiplyVector(anchors[anchor] - previousAnchors[anchor]);
                }
                channel.System.SetParticles(channel.Particles, count);
            }
            // Advances the snapshot so the same motion is not applied twice.
            Array.Copy(anchors, previousAnchors, anchors.Length);
        }

        /// <summary>
        /// Order matters here: corrections run first, then one manual simulation step, then
        /// emission, so new particles appear exactly at their anchors this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!configured || !visible) return;
            if (FateVisuals.Intensity <= 0f || !FateVisuals.Particles)
            {
                SetVisible(false);
                return;
            }
            var delta = transform.position - lastPosition;
            // A jump of more than 2.5 units (6.25 squared) in one frame clears the particles so no
            // streak is drawn across the gap.
            if (delta.sqrMagnitude > 6.25f)
                foreach (var channel in channels) if (channel.System) channel.System.Clear(false);
            lastPosition = transform.position;
            RefreshSimulationStretch();
            FollowDeformation();
            float dt = Mathf.Max(0f, Time.deltaTime);
            foreach (var channel in channels) if (channel.System) channel.System.Simulate(dt, false, false, false);
            // Emission time is capped at 0.1 s so a long frame does not release a burst.
            Emit(Mathf.Min(0.1f, Time.deltaTime));
            foreach (var channel in channels) if (channel.System) channel.System.Pause(false);
        }

        /// <summary>
        /// Deactivates before Destroy because destruction is deferred to the end of the frame.
        /// </summary>
        public void ClearVisual()
        {
            configured = false;
            foreach (var channel in channels)
            {
                if (!channel.System) continue;
                channel.Renderer.enabled = false;
                channel.System.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                channel.System.gameObject.SetActive(false);
                Destroy(channel.System.gameObject);
            }
            channels.Clear(); systems.Clear(); Live.Remove(this);
        }
        /// <summary>
        /// Hides and empties the channels but keeps them, so OnEnable can restore them through
        /// SetVisible.
        /// </summary>
        private void OnDisable()
        {
            foreach (var channel in channels)
            {
                if (!channel.Renderer) continue;
                channel.Renderer.enabled = false;
                channel.System.Clear(false); channel.System.Pause(false);
            }
        }
        private void OnEnable() { if (configured) SetVisible(visible); }
        private void OnDestroy() { ClearVisual(); }
        /// <summary>
        /// Iterates over a copy because ClearVisual removes entries from Live. The Unity null check
        /// skips destroyed instances, and the shared material, texture and geometry caches are
        /// released afterwards.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var live in Live.ToArray()) if (live) live.ClearVisual();
            Live.Clear(); AuthoredVfxAssets.Shutdown(); NativeEquipmentVfxAssets.Shutdown(); EquipmentVfxGeometry.ClearCache();
        }
    }

    /// <summary>Identifies generated nodes for renderer discovery and reset rejection.</summary>
    internal sealed class ElementalVfxMarker : MonoBehaviour { }
}
