/*
 * Central control for fate visual effects: global settings, FateGlow attachment to models and worn
 * anchors, and activation pulses. Attach and AttachWorn reuse an existing FateGlow when its rank,
 * seed, style signature and the settings Revision all match. When they differ, they reconfigure
 * it. When the style is hidden or particles or intensity are off, they remove it. Activate records
 * the triggering perk on the owner's networked object and then calls PlayActivation, which pulses
 * matching glows. Shutdown tears down the related components before ElementalVfx.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Items;
using UnityEngine;
using UnityEngine.Rendering;

namespace Weldero.Visuals
{
    public static class FateVisuals
    {
        public static bool Reduced;
        public static float Intensity = 0.8f;
        public static bool Trails = true;
        public static bool Particles = true;
        /// <summary>
        /// Packs the settings into one number so a glow can tell it was built under other settings:
        /// intensity to thousandths times 8, plus 1 for Trails, 2 for Particles and 4 for Reduced.
        /// Example: Intensity .8 with Trails and Particles on and Reduced off gives 800 * 8 + 3 =
        /// 6403.
        /// </summary>
        internal static int Revision => Mathf.RoundToInt(Mathf.Clamp01(Intensity) * 1000f) * 8 +
            (Trails ? 1 : 0) + (Particles ? 2 : 0) + (Reduced ? 4 : 0);
        /// <summary>
        /// Surfaces, ribbons, emission and motifs are fixed at zero here; particles, height and
        /// radiance grow linearly with PeakStrength. Example: PeakStrength .5 gives 30 particles,
        /// height .675 and radiance 1.1.
        /// </summary>
        public static FateVisualProfile Profile(FateVisualStyle style) => new FateVisualProfile(
                style.Tier, style.ProfileName, 0, 0,
                Mathf.RoundToInt(12 + 36 * style.PeakStrength), 0f,
                0.35f + 0.65f * style.PeakStrength, 1f, 0.2f + 1.8f * style.PeakStrength);
        /// <summary>
        /// False only on a dedicated server; before a ZNet instance exists, visuals are allowed.
        /// </summary>
        public static bool Available { get => !ZNet.instance || !ZNet.instance.IsDedicated(); }
        public static int SharedMaterialCount => ElementalVfx.SharedMaterialCount;
        public static int SharedTextureCount => ElementalVfx.SharedTextureCount;
        public static string SelectedShader => ElementalVfx.SelectedShader;
        /// <summary>
        /// Every anchor and glow in the scene, inactive ones included, clears its visual before it
        /// is destroyed, and ElementalVfx is shut down only after all of them.
        /// </summary>
        public static void Shutdown()
        {
            StandFateVisuals.Shutdown();
            WeaponSurfaceGlow.Shutdown();
            foreach (var anchors in UnityEngine.Object
                .FindObjectsByType<FateEquipmentAnchors>(FindObjectsInactive.Include,
                    FindObjectsSortMode.None))
            {
                anchors.ClearAll();
                UnityEngine.Object.Destroy(anchors);
            }
            foreach (var glow in UnityEngine.Object.FindObjectsByType<FateGlow>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                glow.ClearVisual();
                UnityEngine.Object.Destroy(glow);
            }
            ElementalVfx.Shutdown();
        }

        public static void Activate(Player player, string effect)
        {
            if (!player) return;
            // Among equipped items whose fate holds a perk with this id, takes the one with the
            // highest PeakStrength; on a tie, the stable sort keeps the item listed first.
            var selected = EffectRuntime.Equipped(player)
                .Select(i => new { Item = i, Fate = ItemFate.Read(i) })
                .Where(x => x.Fate != null && x.Fate.Perks.Any(p => p.Id == effect))
                .Select(x => new { x.Item, x.Fate,
                    Style = FateVisualStyle.FromFate(x.Fate, x.Item) })
                .OrderByDescending(x => x.Style.PeakStrength)
                .FirstOrDefault();
            if (selected == null || !selected.Style.IsVisible) return;
            int rank = selected.Fate.Rank;
            var eventStyle = selected.Style;
            var net = player.GetComponent<ZNetView>();
            // Counts as a weapon only when a description exists and lacks the worn capability; a
            // null description gives false.
            bool weapon = Classification.Describe(selected.Item)?.Capabilities.Contains("worn") == false;
            // Only the owning client writes these fields to the player's ZDO, stamped with network
            // time in ticks.
            if (net && net.IsValid() && net.IsOwner())
            {
                ZDO zdo = net.GetZDO();
                zdo.Set("weldero.activation.effect", effect);
                zdo.Set("weldero.activation.rank", rank);
                zdo.Set("weldero.activation.style", eventStyle.Signature);
                zdo.Set("weldero.activation.weapon", weapon);
                zdo.Set("weldero.activation.seed", selected.Fate.CosmeticSeed);
                zdo.Set("weldero.activation.time", ZNet.instance.GetTime().Ticks);
            }
            // A weapon passes its cosmetic seed so that only its own surface glow pulses; other
            // items pass null and are matched by style.
            PlayActivation(player, effect, rank, eventStyle,
                weapon ? selected.Fate.CosmeticSeed : null);
        }

        /// <summary>
        /// At starts at -10 so a player's first activation is never throttled.
        /// </summary>
        private sealed class ActivationState { public float At = -10; }
        /// <summary>
        /// Weak keys let the per-player state go away with the Player, with no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, ActivationState> Activations =
            new ConditionalWeakTable<Player, ActivationState>();

        internal static void PlayActivation(Player player, string effect, int rank,
            FateVisualStyle style = null, int? weaponSeed = null)
        {
            if (!Available || Reduced || Intensity <= 0f || !player ||
                style?.IsVisible != true) return;
            var state = Activations.GetValue(player, _ => new ActivationState());
            // Activations less than 0.1 s apart in unscaled time are dropped, so pausing or time
            // scaling doesn't change the throttle.
            if (Time.unscaledTime - state.At < 0.1f) return;
            state.At = Time.unscaledTime;
            // With a seed, only WeaponSurfaceGlow components carrying that seed pulse and
            // FateGlows are left alone; without the include-inactive flag, inactive objects are
            // skipped.
            if (weaponSeed.HasValue)
            {
                foreach (var surface in player.GetComponentsInChildren<WeaponSurfaceGlow>())
                    if (surface.Seed == weaponSeed.Value) surface.Pulse();
                return;
            }
            // The signature is matched as an ordinal prefix, so glows whose signature extends the
            // event's signature also pulse.
            foreach (var glow in player.GetComponentsInChildren<FateGlow>())
                if (glow.StyleSignature.StartsWith(style.Signature, StringComparison.Ordinal))
                    glow.Pulse();
        }

        public static FateGlow AttachPreview(GameObject model, int rank, int seed, FateVisualStyle style, bool aura = false)
        {
            return Attach(model, rank, seed, false, aura, style);
        }

        public static FateGlow AttachWorn(GameObject anchor, int rank, int seed,
            FateVisualStyle style, string slot)
        {
            if (!anchor || !Available) return null;
            var existing = anchor.GetComponent<FateGlow>();
            if (!style.IsVisible || Intensity <= 0f || !Particles)
            {
                if (existing)
                {
                    existing.ClearVisual();
                    UnityEngine.Object.Destroy(existing);
                }
                return null;
            }
            // A matching glow is returned untouched; any settings change alters Revision and
            // forces Configure to run again.
            if (existing && existing.IsConfigured && existing.Rank == rank &&
                existing.Seed == seed && existing.SettingsRevision == Revision &&
                existing.StyleSignature == style.Signature) return existing;
            // Slots not named in a chain take its last value, e.g. leg emission .2 and helmet size
            // .35.
            float emission = slot == "helmet" ? .13f : slot == "accessory" ? .14f :
                slot == "shoulder" ? .22f : .2f;
            float size = slot == "leg" ? .8f : slot == "chest" ? .65f :
                slot == "shoulder" ? .6f : .35f;
            if (!existing) existing = anchor.AddComponent<FateGlow>();
            existing.Configure(rank, seed, emission, false, true, Vector3.zero,
                style, Vector3.up, size, false, false, false, true);
            return existing;
        }
        internal static FateGlow Attach(GameObject model, int rank, int seed, bool ground = false,
            bool aura = false, FateVisualStyle style = null, bool marker = false)
        {
            if (!model || !Available) return null;
            // A null style becomes an all-zero style before the visibility check.
            style = style ?? new FateVisualStyle(0, 0, 0, 0, 0, 0, 0);
            var existing = model.GetComponent<FateGlow>();
            if (!style.IsVisible || Intensity <= 0f || !Particles)
            {
                if (existing)
                {
                    existing.ClearVisual();
                    UnityEngine.Object.Destroy(existing);
                }
                return null;
            }
            if (existing && existing.IsConfigured && existing.Rank == rank &&
                existing.Seed == seed && existing.SettingsRevision == Revision &&
                existing.StyleSignature == style.Signature) return existing;
            // These defaults hold when no renderer is left to measure; aura mode replaces them
            // with a raised area .9 up.
            float emission = 0.14f, size = 0.7f;
            Vector3 area = Vector3.zero;
            Vector3 axis = Vector3.up;
            if (aura)
            {
                emission = 0.30f;
                area = Vector3.up * .9f;
                size = .8f;
            }
            else
            {
                // Particle, line and trail renderers, and renderers whose names start with
                // Weldero, are left out of the measurement.
                var renderers = model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer) &&
                        !(r is LineRenderer) && !(r is TrailRenderer) &&
                        !r.name.StartsWith("Weldero", StringComparison.Ordinal))
                    .ToArray();
                if (renderers.Length > 0)
                {
                    // The first corner seeds the bounds; growing default Bounds would pull the
                    // model origin into the box.
                    Bounds b = default;
                    bool first = false;
                    foreach (var r in renderers)
                    {
                        Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                        // Skinned renderers use their local bounds and mesh filters their mesh
                        // bounds; anything else counts as a .2 cube around its own origin.
                        Bounds local = r is SkinnedMeshRenderer skinned
                            ? skinned.localBounds
                            : mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one * .2f);
                        // All eight corners pass through the renderer's and the model's
                        // transforms, so rotated or scaled parts still land correctly in model
                        // space.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 sign = new Vector3((i & 1) == 0 ? -1 : 1,
                                (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                            Vector3 point = model.transform.InverseTransformPoint(
                                r.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign)));
                            if (!first) { b = new Bounds(point, Vector3.zero); first = true; }
                            else b.Encapsulate(point);
                        }
                    }
                    area = b.center;
                    Vector3 size3 = b.size;
                    // x wins only when strictly longest and z only when strictly longer than y;
                    // every other case, ties included, gives up.
                    axis = size3.x > size3.y && size3.x > size3.z ? Vector3.right :
                        size3.z > size3.y ? Vector3.forward : Vector3.up;
                    // Example: a largest extent of 1.2 gives size 1.2 and emission .18; an extent
                    // of 3 clamps size to 2.5 and emission to .3, or to .2 for ground glows.
                    size = Mathf.Clamp(Mathf.Max(size3.x, Mathf.Max(size3.y, size3.z)), .2f, 2.5f);
                    emission = Mathf.Clamp(size * .15f, .065f, ground ? .2f : .3f);
                }
            }
            // Markers are applied after measuring: emission drops to 68% and size is fixed at .12.
            if (marker) { emission *= .68f; size = .12f; }
            var glow = existing ? existing : model.AddComponent<FateGlow>();
            glow.Configure(rank, seed, emission, ground, aura, area, style, axis, size, marker);
            return glow;
        }
    }
}
