/*
 * Shows cosmetic fate effects on the gear each player wears, shared over the network. After
 * equipment setup, the owning player's Humanoid postfix writes each slot's rank, seed, style
 * signature and weapon-visual binding into the ZDO under "weldero.<slot>.*" keys. It also writes
 * the strongest fate item equipped outside the standard slots under "weldero.extra.*". The
 * VisEquipment update postfix runs on every client, throttled per instance, and reads those keys
 * back. It merges visible armor styles into a shared set palette and seed, then passes weapon
 * models to WeaponVisualBinding and armor slots to FateEquipmentAnchors. FateEquipmentAnchors
 * keeps one pooled mount per slot, parented to a resolved bone, and rescales the mounts every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Weldero.Compatibility;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Visuals;

public sealed partial class FateEquipmentAnchors : MonoBehaviour
{
    /// <summary>
    /// Keyed by slot name. Entries stay while hidden so the mount can be reactivated, and only
    /// ClearAll removes them. A destroyed mount stays keyed until the next Apply rebuilds it.
    /// </summary>
    private readonly Dictionary<string, GameObject> mounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the resolved bone per slot, or the component's own transform when the lookup found
    /// nothing.
    /// </summary>
    private readonly Dictionary<string, Transform> bones = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays null until LegBones first runs, and ClearAll resets it to null.
    /// </summary>
    private Transform[] legBones;

    /// <summary>
    /// Counts only mounts that are alive, active and whose FateGlow reports a visual, so hidden
    /// pooled mounts are not counted.
    /// </summary>
    public int ActiveSlots
        => mounts.Values.Count(g => g && g.activeSelf && g.GetComponent<FateGlow>()?.HasVisual == true);

    /// <summary>
    /// Includes hidden mounts and destroyed ones that are still keyed.
    /// </summary>
    public int PooledSlots => mounts.Count;

    public void Apply(string slot, int rank, int seed, FateVisualStyle style, int? coordinationSeed = null,
        bool centerpiece = false, IEnumerable<GameObject> visualModels = null)
    {
        // Any other slot name, such as "utility", returns without touching state.
        if (slot is not ("helmet" or "chest" or "leg" or "shoulder" or "accessory")) return;
        // Hiding clears the glow and deactivates the mount but leaves it in the pool for later
        // reuse.
        if (!style.IsVisible || FateVisuals.Intensity <= 0 || !FateVisuals.Particles)
        {
            if (mounts.TryGetValue(slot, out var hidden) && hidden)
            {
                hidden.GetComponent<FateGlow>()?.ClearVisual();
                hidden.SetActive(false);
            }
            return;
        }

        // The Unity null check also rebuilds a mount whose GameObject was destroyed.
        if (!mounts.TryGetValue(slot, out var mount) || !mount)
        {
            var bone = Bone(slot);
            mount = new GameObject("Weldero worn " + slot);
            mount.transform.SetParent(bone, false);
            // The offset is expressed in the wearer's space. If Bone fell back to the root
            // transform, it uses full body heights, such as 1.65 up for a helmet. Otherwise it is
            // a small shift from the found bone, and a helmet or chest sits on the bone itself.
            var localGuess = bone == transform
                ? slot == "helmet" ? Vector3.up * 1.65f : slot == "chest" ? Vector3.up * 1.1f :
                  slot == "leg" ? Vector3.up * 0.55f : slot == "shoulder" ? Vector3.up * 1.25f - Vector3.forward * 0.2f :
                  Vector3.up * 0.9f + Vector3.right * 0.22f
                : slot == "leg" ? Vector3.down * 0.3f : slot == "shoulder" ? -Vector3.forward * 0.18f :
                  slot == "accessory" ? Vector3.right * 0.2f : Vector3.zero;
            // The offset goes to world space through the wearer and back into bone space, so the
            // bone's own rotation and scale do not distort it.
            mount.transform.localPosition = bone.InverseTransformVector(transform.TransformVector(localGuess));
            // The world rotation is matched to the wearer, not the bone, so effect axes line up
            // with the body when the mount is created.
            mount.transform.rotation = transform.rotation;
            mounts[slot] = mount;
        }
        // Scale is synced before activation so the first rendered frame already has the right
        // size.
        SyncScale(mount.transform);
        mount.SetActive(true);
        var glow = mount.GetComponent<FateGlow>();
        // If nothing that shapes the glow has changed, the glow is kept and only coordination and
        // surfaces are refreshed.
        if (glow && glow.IsConfigured && glow.Rank == rank && glow.Seed == seed &&
            glow.StyleSignature == style.Signature && glow.SettingsRevision == FateVisuals.Revision)
        {
            glow.CoordinateSet(coordinationSeed, centerpiece);
            BindSurfaces(glow, slot, visualModels);
            return;
        }
        if (glow && !glow.HasVisual) glow.ClearVisual();
        // AttachWorn may return null, so each later step checks created before using it.
        var created = FateVisuals.AttachWorn(mount, rank, seed, style, slot);
        created?.CoordinateSet(coordinationSeed, centerpiece);
        if (slot == "leg" && created) created.FollowParts(LegBones());
        if (created) BindSurfaces(created, slot, visualModels);
    }

    private void BindSurfaces(FateGlow glow, string slot, IEnumerable<GameObject> visualModels)
    {
        // Gathers renderers from every live model through Discover and removes duplicates. A null
        // model list gives an empty array.
        var renderers = visualModels?.Where(g => g)
            .SelectMany(g => EquipmentVfxGeometry.Discover(g.transform))
            .Distinct()
            .ToArray() ?? Array.Empty<Renderer>();
        if (renderers.Length > 0)
        {
            glow.FollowSurfaces(renderers);
            return;
        }
        // Helmet, shoulder and accessory mounts with no item renderers get an empty surface list
        // instead of a body fallback.
        if (slot is not ("chest" or "leg"))
        {
            // Helms and trinkets follow their worn item. They must not wrap
            // an unrelated body mesh merely because a part lookup missed.
            glow.FollowSurfaces(Array.Empty<Renderer>());
            return;
        }
        // A bone matches by exact name or as a suffix after ':', so a name such as "rig:Spine"
        // also counts.
        var names = slot == "leg"
            ? new[] { "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot" }
            : new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm" };
        var parts = GetComponentsInChildren<Transform>(true)
            .Where(t => names.Any(n => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase) ||
                                        t.name.EndsWith(":" + n, StringComparison.OrdinalIgnoreCase))).ToArray();
        // Body meshes are skinned renderers whose name contains "body", excluding renderers that
        // ElementalVfx owns.
        var bodyRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.sharedMesh && r.name.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        !ElementalVfx.IsOwned(r)).Cast<Renderer>().ToArray();
        // Body surfaces are used only when both matching bones and body meshes exist.
        if (parts.Length > 0 && bodyRenderers.Length > 0) glow.FollowSurfaces(bodyRenderers, parts);
        else glow.FollowSurfaces(Array.Empty<Renderer>());
    }

    /// <summary>
    /// Resolves a bone in this order: the VisEquipment helmet point, the cache, the humanoid
    /// Animator bone, a name search, then the root. Shoulder shares the chest bone, while leg and
    /// accessory use the hips.
    /// </summary>
    private Transform Bone(string slot)
    {
        var equipment = GetComponent<VisEquipment>();
        // The helmet point is read fresh on each call and never cached.
        if (slot == "helmet" && equipment && equipment.m_helmet) return equipment.m_helmet;
        if (bones.TryGetValue(slot, out var cached) && cached) return cached;
        var animator = GetComponentInChildren<Animator>();
        Transform found = null;
        if (animator && animator.isHuman)
            found = animator.GetBoneTransform(slot == "helmet" ? HumanBodyBones.Head :
                (slot == "chest" || slot == "shoulder") ? HumanBodyBones.Chest : HumanBodyBones.Hips);
        if (!found)
        {
            var names = slot == "helmet" ? new[] { "Head" }
                : (slot == "chest" || slot == "shoulder") ? new[] { "Spine2", "Chest", "Spine1", "Spine" }
                : new[] { "Hips", "Pelvis" };
            // Only the first 768 transforms in hierarchy order are scanned. This code's own
            // "Weldero" objects are skipped so a mount never resolves to another mount.
            var all = GetComponentsInChildren<Transform>(true).Take(768)
                .Where(t => !t.name.StartsWith("Weldero", StringComparison.Ordinal)).ToArray();
            // Names are tried in list order, so Spine2 wins over Chest, and the first hit ends the
            // search.
            foreach (var name in names)
            {
                found = all.FirstOrDefault(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase) ||
                    t.name.EndsWith(":" + name, StringComparison.OrdinalIgnoreCase));
                if (found) break;
            }
        }
        // A root fallback is cached too, so a failed search is not repeated until ClearAll or the
        // bone is destroyed.
        bones[slot] = found ? found : transform;
        return bones[slot];
    }

    /// <summary>
    /// Thighs, then shins, found by name as BindSurfaces finds them; cached until ClearAll or a
    /// bone is destroyed.
    /// </summary>
    private Transform[] LegBones()
    {
        // If any cached bone has been destroyed, the whole set is scanned again.
        if (legBones != null && legBones.All(b => b)) return legBones;
        var all = GetComponentsInChildren<Transform>(true).Where(t => !t.name.StartsWith("Weldero", StringComparison.Ordinal)).ToArray();
        // Missing names are filtered out, so the result can hold fewer than four bones or none at
        // all.
        return legBones = new[] { "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg" }
            .Select(n => all.FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase) ||
                                               t.name.EndsWith(":" + n, StringComparison.OrdinalIgnoreCase)))
            .Where(t => t).ToArray();
    }

    /// <summary>
    /// Makes the mount's world scale equal the wearer's lossy scale along each local axis. It does
    /// this by dividing that scale by how far the parent stretches a unit vector on that axis. For
    /// example, a bone scaled 0.01 under a wearer of scale 1 gives a local scale of 100. The 0.0001
    /// floor prevents division by zero, and Abs drops mirroring.
    /// </summary>
    private void SyncScale(Transform mount)
    {
        var parent = mount.parent;
        if (!parent) return;
        var rotation = mount.localRotation;
        var lossy = transform.lossyScale;
        float magnitude(Vector3 v) => parent.TransformVector(v).magnitude;
        float x = magnitude(rotation * Vector3.right), y = magnitude(rotation * Vector3.up), z = magnitude(rotation * Vector3.forward);
        mount.localScale = new Vector3(Mathf.Abs(lossy.x) / Mathf.Max(.0001f, x),
            Mathf.Abs(lossy.y) / Mathf.Max(.0001f, y), Mathf.Abs(lossy.z) / Mathf.Max(.0001f, z));
    }

    /// <summary>
    /// Runs every frame because animation can change bone scale. Inactive mounts are skipped.
    /// </summary>
    private void LateUpdate()
    {
        foreach (var m in mounts.Values)
            if (m && m.activeSelf) SyncScale(m.transform);
    }

    /// <summary>
    /// Hides the slot but keeps the mount pooled for reuse.
    /// </summary>
    public void ClearSlot(string slot)
    {
        if (mounts.TryGetValue(slot, out var mount) && mount)
        {
            mount.GetComponent<FateGlow>()?.ClearVisual();
            mount.SetActive(false);
        }
    }

    /// <summary>
    /// Destroys every mount and drops all bone caches, so the next Apply resolves bones from
    /// scratch.
    /// </summary>
    public void ClearAll()
    {
        foreach (var mount in mounts.Values)
            if (mount) { mount.GetComponent<FateGlow>()?.ClearVisual(); mount.SetActive(false); Destroy(mount); }
        mounts.Clear();
        bones.Clear();
        legBones = null;
    }

    private void OnDestroy() => ClearAll();
}

[HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
internal static class PublishEquipmentFate
{
    /// <summary>
    /// Index order is shared by ItemFields, Models and ModelHashes. Indices 0, 1, 8 and 9 are
    /// weapons, 2 to 5 are armor, and 6 and 7 are utility and trinket.
    /// </summary>
    internal static readonly string[] Slots =
    {
        "right", "left", "helmet", "chest", "leg", "shoulder", "utility", "trinket", "rightBack", "leftBack"
    };

    /// <summary>
    /// Indices into Slots for right, left, rightBack and leftBack.
    /// </summary>
    internal static readonly int[] WeaponSlots = { 0, 1, 8, 9 };

    /// <summary>
    /// Back slots map to the hidden item fields, and the rest map to m_&lt;slot&gt;Item.
    /// AccessTools.Field yields null for a missing field, so readers use ?.
    /// </summary>
    internal static readonly FieldInfo[] ItemFields = Slots
        .Select(s => AccessTools.Field(typeof(Humanoid), s == "rightBack" ? "m_hiddenRightItem" :
            s == "leftBack" ? "m_hiddenLeftItem" : "m_" + s + "Item")).ToArray();

    private static void Postfix(Humanoid __instance, VisEquipment visEq)
    {
        Publish(__instance, visEq);
        // Dropping the throttle entry lets the next visual update run at once.
        if (visEq) EquipmentFateVisualPatch.Invalidate(visEq);
    }

    internal static void Publish(Humanoid humanoid, VisEquipment visEq)
    {
        // Only the owning Player writes, so remote copies never overwrite the owner's data.
        if (humanoid is not Player || !visEq) return;
        var view = humanoid.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var zdo = view.GetZDO();
        // Every slot is written, with zeros and "" for an empty slot, so data left by a removed
        // item is overwritten.
        for (int i = 0; i < Slots.Length; i++)
        {
            var item = ItemFields[i]?.GetValue(humanoid) as ItemDrop.ItemData;
            var fate = item == null ? null : ItemFate.Read(item);
            var key = "weldero." + Slots[i];
            zdo.Set(key + ".rank", fate?.Rank ?? 0);
            zdo.Set(key + ".seed", fate?.CosmeticSeed ?? 0);
            zdo.Set(key + ".style", fate == null ? "" : FateVisualStyle.FromFate(fate, item).Signature);
            // The binding carries the stable hash of the drop prefab's name, or 0 when there is
            // none, so receivers can check it against the model they show.
            zdo.Set(key + ".visual", WeaponVisualBinding.Encode(item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0,
                fate?.Rank ?? 0, fate?.CosmeticSeed ?? 0, FateVisualStyle.FromFate(fate, item)));
        }
        // Items in the standard slots are collected so that "extra" only considers items
        // EquipmentInterop reports as equipped elsewhere.
        var native = new HashSet<ItemDrop.ItemData>(ItemFields
            .Select(f => f?.GetValue(humanoid) as ItemDrop.ItemData)
            .Where(i => i != null));
        // Keeps the single extra item with the highest PeakStrength. On a tie, the first one in
        // order is kept.
        var extra = EquipmentInterop.Equipped((Player)humanoid).Where(i => !native.Contains(i))
            .Select(i => new { Item = i, Fate = ItemFate.Read(i) })
            .Where(x => x.Fate != null)
            .OrderByDescending(x => FateVisualStyle.FromFate(x.Fate, x.Item).PeakStrength)
            .FirstOrDefault();
        zdo.Set("weldero.extra.rank", extra?.Fate?.Rank ?? 0);
        zdo.Set("weldero.extra.seed", extra?.Fate?.CosmeticSeed ?? 0);
        zdo.Set("weldero.extra.style", extra == null ? "" : FateVisualStyle.FromFate(extra.Fate, extra.Item).Signature);
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
internal static class EquipmentFateVisualPatch
{
    /// <summary>
    /// Right, left, helmet and the back slots hold a single "Instance" object, while the others
    /// hold an "Instances" collection, such as m_chestItemInstances.
    /// </summary>
    internal static readonly FieldInfo[] Models = PublishEquipmentFate.Slots
        .Select(s => AccessTools.Field(typeof(VisEquipment), "m_" + s + "Item" +
            (s is "right" or "left" or "helmet" || s.EndsWith("Back", StringComparison.Ordinal) ? "Instance" : "Instances"))).ToArray();

    /// <summary>
    /// Builds the hash field name from the slot, so "leg" becomes m_currentLegItemHash.
    /// </summary>
    internal static readonly FieldInfo[] ModelHashes = PublishEquipmentFate.Slots
        .Select(s => AccessTools.Field(typeof(VisEquipment), "m_current" + char.ToUpperInvariant(s[0]) + s.Substring(1) + "ItemHash")).ToArray();

    /// <summary>
    /// Maps each VisEquipment instance ID to the unscaled time before which Postfix skips it.
    /// </summary>
    private static readonly Dictionary<int, float> Next = new();
    /// <summary>
    /// Records the last activation stamp handled per instance, so each stamp is played at most
    /// once.
    /// </summary>
    private static readonly Dictionary<int, long> LastActivation = new();

    internal static void Invalidate(VisEquipment vis) => Next.Remove(vis.GetInstanceID());

    internal static void ClearModels(VisEquipment vis, params int[] slots)
    {
        foreach (var slot in slots)
            if (Models[slot]?.GetValue(vis) is GameObject model) WeaponVisualBinding.Clear(model);
        Invalidate(vis);
    }

    private static void Postfix(VisEquipment __instance)
    {
        if (__instance.m_isArmorStand || !FateVisuals.Available) return;
        int id = __instance.GetInstanceID();
        if (Next.TryGetValue(id, out float due) && Time.unscaledTime < due) return;
        Next[id] = Time.unscaledTime + .35f;
        // Caps both maps at 4096 entries. Clearing them forgets throttles and handled activations
        // for every instance.
        if (Next.Count > 4096) { Next.Clear(); LastActivation.Clear(); }

        var view = __instance.GetComponentInParent<ZNetView>();
        if (!view || !view.IsValid()) return;
        var wearer = __instance.GetComponentInParent<Player>();
        // The owner republishes on each pass that gets past the throttle, keeping the ZDO current.
        if (wearer && view.IsOwner()) PublishEquipmentFate.Publish(wearer, __instance);
        var zdo = view.GetZDO();
        int centerRank = 0, centerSeed = 0;
        var centerStyle = new FateVisualStyle();
        IEnumerable<GameObject> centerModels = null;
        var stamp = zdo.GetLong("weldero.activation.time", 0);
        var anchors = __instance.GetComponent<FateEquipmentAnchors>();
        if (!anchors) anchors = __instance.gameObject.AddComponent<FateEquipmentAnchors>();
        if (wearer && !view.IsOwner() && stamp > 0)
        {
            if (!LastActivation.TryGetValue(id, out var seen) || seen != stamp)
            {
                LastActivation[id] = stamp;
                // Plays only when the stamp is within two seconds of network time. Older stamps
                // are still marked as seen, so they are never replayed later.
                if (Math.Abs(ZNet.instance.GetTime().Ticks - stamp) < TimeSpan.TicksPerSecond * 2)
                    FateVisuals.PlayActivation(wearer, zdo.GetString("weldero.activation.effect"),
                        zdo.GetInt("weldero.activation.rank"),
                        FateVisualStyle.Decode(zdo.GetString("weldero.activation.style")),
                        zdo.GetBool("weldero.activation.weapon") ? zdo.GetInt("weldero.activation.seed") : null);
            }
        }

        var ranks = new int[Models.Length];
        var seeds = new int[Models.Length];
        var styles = new FateVisualStyle[Models.Length];
        for (int i = 0; i < Models.Length; i++)
        {
            var key = "weldero." + PublishEquipmentFate.Slots[i];
            // Received ranks are clamped to the range 0 to 12.
            ranks[i] = Mathf.Clamp(zdo.GetInt(key + ".rank"), 0, 12);
            seeds[i] = zdo.GetInt(key + ".seed");
            styles[i] = FateVisualStyle.Decode(zdo.GetString(key + ".style"));
            // For slots with a hash field, the binding replaces the plain keys. It counts only
            // when it decodes, has a nonzero item hash and matches the model hash now shown.
            // Otherwise, for example after a weapon swap, the slot shows nothing.
            if (ModelHashes[i] != null)
            {
                bool bound = WeaponVisualBinding.TryDecode(zdo.GetString(key + ".visual", ""), out int itemHash,
                    out int boundRank, out int boundSeed, out var boundStyle) && itemHash != 0 &&
                    itemHash == (ModelHashes[i]?.GetValue(__instance) is int currentHash ? currentHash : 0);
                ranks[i] = bound ? boundRank : 0;
                seeds[i] = bound ? boundSeed : 0;
                styles[i] = bound ? boundStyle : new FateVisualStyle();
            }
            // Utility and trinket compete for the accessory mount. The comparison is strict and
            // starts from a default style, so a slot wins only by being stronger, and the earlier
            // slot keeps a tie.
            if (i is 6 or 7 && styles[i].PeakStrength > centerStyle.PeakStrength)
            {
                centerRank = ranks[i]; centerSeed = seeds[i]; centerStyle = styles[i];
                centerModels = Models[i]?.GetValue(__instance) as IEnumerable<GameObject>;
            }
        }

        var extraStyle = FateVisualStyle.Decode(zdo.GetString("weldero.extra.style", ""));
        int extraRank = Mathf.Clamp(zdo.GetInt("weldero.extra.rank"), 0, 12);
        // A stronger extra item takes over the accessory. Its models are not known, so the
        // accessory has no surfaces to bind.
        if (extraStyle.PeakStrength > centerStyle.PeakStrength)
        {
            centerRank = extraRank; centerSeed = zdo.GetInt("weldero.extra.seed");
            centerStyle = FateVisualStyle.Decode(zdo.GetString("weldero.extra.style")); centerModels = null;
        }

        // A set palette needs at least two visible styles from armor (indices 2 to 5) or the
        // centerpiece. Weapons join the palette but do not count toward that threshold. For
        // example, helmet plus chest forms a set, while chest plus sword does not.
        var groupStyles = Enumerable.Range(2, 4).Where(i => styles[i].IsVisible).Select(i => styles[i]).ToList();
        if (centerStyle.IsVisible) groupStyles.Add(centerStyle);
        var setPalette = groupStyles.Count >= 2
            ? FateVisualStyle.Combine(groupStyles.Concat(PublishEquipmentFate.WeaponSlots.Where(i => styles[i].IsVisible)
                .Select(i => styles[i])))
            : null;
        int? setSeed = null;
        if (setPalette != null)
        {
            // The per-slot values are sorted before folding, so the same styles and seeds give the
            // same set seed whichever slots hold them. Integer overflow wraps.
            int hash = 17;
            foreach (var value in Enumerable.Range(0, ranks.Length).Where(i => styles[i].IsVisible)
                .Select(i => seeds[i] * 31 + styles[i].Signature.GetStableHashCode()).OrderBy(v => v))
                hash = hash * 31 + value;
            setSeed = hash * 31 + centerSeed;
        }
        // The chest (index 3) is the centerpiece whenever it is visible. Otherwise the strongest
        // armor slot is chosen, and First always has a candidate.
        int centerpieceSlot = styles[3].IsVisible ? 3 : Enumerable.Range(2, 4).OrderByDescending(i => styles[i].PeakStrength).First();
        for (int i = 0; i < Models.Length; i++)
        {
            var resolved = setPalette == null ? styles[i] : styles[i].WithSetPalette(setPalette);
            // Weapon models get the raw encoded binding along with the set palette and seed.
            if ((i < 2 || i >= 8) && Models[i]?.GetValue(__instance) is GameObject model)
                WeaponVisualBinding.TryApply(model, ModelHashes[i]?.GetValue(__instance) is int h ? h : 0,
                    zdo.GetString("weldero." + PublishEquipmentFate.Slots[i] + ".visual", ""), setPalette, setSeed);
            // Armor models, whether one instance or a collection, are passed on as an enumerable.
            if (i is >= 2 and <= 5)
                anchors.Apply(PublishEquipmentFate.Slots[i], ranks[i], seeds[i], resolved, setSeed, i == centerpieceSlot,
                    Models[i]?.GetValue(__instance) is GameObject one ? new[] { one } :
                    Models[i]?.GetValue(__instance) as IEnumerable<GameObject>);
        }
        // The accessory mount is never marked as the centerpiece.
        anchors.Apply("accessory", centerRank, centerSeed, setPalette == null ? centerStyle : centerStyle.WithSetPalette(setPalette),
            setSeed, false, centerModels);
    }
}
