/*
 * Decides which stretch of an equipment mesh, measured along one local axis, may carry surface
 * effects. Resolve reads the renderer's mesh bounds and looks up the item data and prefab name. It
 * then tries rules in a fixed order (armor, grip or string parts, shields, fists, named staffs and
 * axes, bows, crossbows, native weapon trails, part names, prefab prefixes) and returns the first
 * profile that matches. Accepts later tests points against the stored regions, and CacheKey groups
 * profiles by geometry alone.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Weldero.Visuals
{
    /// <summary>
    /// In Region and GripRegion, x is the start fraction along Axis, y the end fraction, z a fade
    /// margin, and w above zero switches the region on; a zero vector leaves that region off.
    /// </summary>
    public readonly struct EquipmentVfxProfile
    {
        public readonly Vector3 Axis;
        public readonly Vector4 Region;
        public readonly Vector4 GripRegion;
        public readonly string Mode;
        public readonly string Prefab;

        public EquipmentVfxProfile(Vector3 axis, Vector4 region, Vector4 gripRegion, string mode, string prefab)
        { Axis = axis; Region = region; GripRegion = gripRegion; Mode = mode; Prefab = prefab; }

        public bool Restricted { get => Region.w > 0f || GripRegion.w > 0f; }
        /// <summary>
        /// Built from Axis and both regions only, so profiles that differ just in Mode or Prefab
        /// share a key; Axis widens to a Vector4 with w zero, and the "R" format keeps distinct
        /// floats distinct in the text.
        /// </summary>
        internal string CacheKey
        {
            get => VectorKey(Axis) + "/" + VectorKey(Region) + "/" + VectorKey(GripRegion);
        }

        private static string VectorKey(Vector4 value) =>
            value.x.ToString("R", CultureInfo.InvariantCulture) + "," +
            value.y.ToString("R", CultureInfo.InvariantCulture) + "," +
            value.z.ToString("R", CultureInfo.InvariantCulture) + "," +
            value.w.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// With Region on, the fraction must lie strictly inside the region shrunk by 15% of its
        /// fade at each end; with GripRegion on, it must lie outside the grip span. Example: region
        /// (.68, 1, .045, 1) accepts fractions between .68675 and .99325. The (1, 1, .01, 1) region
        /// rejects every finite fraction, since each value is either at most 1.0015 or at least
        /// .9985.
        /// </summary>
        public bool Accepts(Vector3 point, Bounds bounds)
        {
            // 0 is bounds.min and 1 the far face along Axis; the divisor is floored at 0.0001 so a
            // mesh with no thickness along Axis doesn't divide by zero.
            float at = Vector3.Dot(point - bounds.min, Axis) /
                Mathf.Max(0.0001f, Vector3.Dot(bounds.size, Axis));
            if (float.IsNaN(at) || float.IsInfinity(at)) return false;
            if (Region.w > 0f && (at <= Region.x + Region.z * 0.15f ||
                at >= Region.y - Region.z * 0.15f)) return false;
            return GripRegion.w <= 0f || at < GripRegion.x || at > GripRegion.y;
        }
    }

    public static class EquipmentVfxProfiles
    {
        /// <summary>
        /// The checks run top to bottom and the first match wins, so moving one changes which parts
        /// reach later rules; crossbows, for instance, are settled before bows, and native trails
        /// before the name-based guesses.
        /// </summary>
        public static EquipmentVfxProfile Resolve(Renderer source, Transform equipment, bool armor = false)
        {
            Mesh mesh = EquipmentVfxGeometry.MeshOf(source);
            // Without a mesh, unit-cube bounds at the origin give LongAxis something to measure;
            // the mesh check below then returns the unsupported profile.
            Bounds b = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            Vector3 axis = LongAxis(b);
            // item is the shared item data, or null when none is found; every later item?.
            // comparison is then false, and only the prefab name decides.
            var item = Item(equipment, out string prefab)?.m_shared;
            EquipmentVfxProfile Whole(string mode) => new EquipmentVfxProfile(axis,
                Vector4.zero, Vector4.zero, mode, prefab);
            // End lights the end of the mesh away from where the equipment attaches: if the
            // equipment origin lies past the middle, the region is [0, 1 - start], otherwise
            // [start, 1]. Example with start .68: an origin at .2 gives (.68, 1, fade, 1), and an
            // origin at .9 gives (0, .32, fade, 1).
            EquipmentVfxProfile End(float start, float fade, string mode)
            { float p = At(source.transform.InverseTransformPoint(equipment.position), b, axis);
              return new EquipmentVfxProfile(axis, p > .5f ? new Vector4(0, 1 - start, fade, 1) :
                  new Vector4(start, 1, fade, 1), Vector4.zero, mode, prefab); }
            // The (1, 1, .01, 1) region rejects every point in Accepts, so these parts still get a
            // profile but carry no effect.
            if (!source || !equipment || !mesh) return new EquipmentVfxProfile(axis,
                new Vector4(1, 1, .01f, 1), Vector4.zero, "unsupported", prefab);
            if (armor) return Whole("worn-surface");
            // Grip, handle and string parts anywhere between the renderer and the equipment root
            // are excluded before any item-type rule runs.
            if (AccessoryPart(source.transform, equipment))
                return new EquipmentVfxProfile(axis, new Vector4(1, 1, .01f, 1), Vector4.zero,
                    "excluded-grip-or-string", prefab);
            if (item?.m_itemType == ItemDrop.ItemData.ItemType.Shield || Starts(prefab, "Shield"))
                return Whole("shield-face");
            if (item?.m_skillType == Skills.SkillType.Unarmed || Starts(prefab, "Fist"))
                return Whole("fist-surface");
            if (prefab == "StaffSkeleton" || prefab == "StaffFrostOrbs" || prefab == "StaffSpiritCaller")
                return Whole("casting-focus");
            if (prefab == "StaffLightning") return End(.68f, .07f, "staff-crown");
            // These take Vector3.up as the axis instead of the measured long axis, and treat the
            // top 32% as the head.
            if (prefab == "AxeBerzerkr" || prefab == "AxeBerzerkrBlood" ||
                prefab == "AxeBerzerkrLightning" || prefab == "AxeBerzerkrNature")
                return new EquipmentVfxProfile(Vector3.up, new Vector4(.68f, 1, .045f, 1),
                    Vector4.zero, "paired-axe-head", prefab);
            bool crossbow = item?.m_animationState ==
                    ItemDrop.ItemData.AnimationState.Crossbow ||
                Starts(prefab, "Crossbow");
            // bow is forced false for crossbows, so the crossbow branch handles them even when the
            // attack data also sets a bow draw.
            bool bow = !crossbow &&
                (item?.m_attack?.m_bowDraw == true ||
                 item?.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                 Starts(prefab, "Bow"));
            if (bow)
            {
                // The grip centre is where the equipment origin falls along the axis, clamped
                // between .28 and .72; a band of .065 on each side is excluded and both limbs stay
                // lit. Example: an origin at .5 excludes .435 to .565.
                float grip = Mathf.Clamp(At(source.transform.InverseTransformPoint(
                    equipment.position), b, axis), .28f, .72f);
                return new EquipmentVfxProfile(axis, Vector4.zero,
                    new Vector4(grip - .065f, grip + .065f, .025f, 1f),
                    "bow-limbs", prefab);
            }
            if (crossbow)
            {
                // A mesh named default under a parent named Loaded, with a bounds diagonal under
                // .8, is treated as the loaded bolt and lit whole.
                if (source.transform.parent && source.transform.parent.name == "Loaded" &&
                    source.name == "default" && b.size.magnitude < .8f) return Whole("loaded-bolt");
                // Known crossbows use a fixed up axis and light from .62 upward; any other
                // crossbow is lit whole.
                if (KnownCrossbow(prefab))
                    return new EquipmentVfxProfile(Vector3.up,
                        new Vector4(.62f, 1f, .07f, 1f),
                        Vector4.zero, "crossbow-limbs", prefab);
                return Whole("unknown-crossbow-surface");
            }
            // A MeleeWeaponTrail that fits this mesh defines the striking edge ahead of the
            // prefab-name rules below.
            if (TryNativeTrail(source, equipment, b, axis, out Vector4 trail))
                return new EquipmentVfxProfile(axis, trail,
                    Vector4.zero, "native-striking-edge", prefab);
            string s = source.name.ToLowerInvariant();
            if (s == "blade" || s == "head" || s.EndsWith("_blade", StringComparison.Ordinal) ||
                s.EndsWith("_head", StringComparison.Ordinal)) return Whole("separate-striking-part");
            if (Starts(prefab, "Staff")) return End(.68f, .07f, "staff-crown");
            if (Starts(prefab, "Spear") || item?.m_skillType == Skills.SkillType.Spears)
                return End(.72f, .045f, "spear-tip");
            if (Starts(prefab, "Atgeir") || item?.m_skillType == Skills.SkillType.Polearms)
                return End(.64f, .055f, "polearm-head");
            if (Starts(prefab, "Axe") || Starts(prefab, "Battleaxe") ||
                Starts(prefab, "Mace") || Starts(prefab, "Sledge") ||
                Starts(prefab, "Pickaxe") || Starts(prefab, "Hammer"))
                return End(.68f, .045f, "striking-head");
            // Blades use start .22, so the lit region covers the 78% of the length farthest from
            // the attach side.
            if (Starts(prefab, "Sword") || Starts(prefab, "THSword") ||
                Starts(prefab, "Knife") || item?.m_skillType == Skills.SkillType.Swords ||
                item?.m_skillType == Skills.SkillType.Knives) return End(.22f, .07f, "blade");
            if (Starts(prefab, "Club") || Starts(prefab, "Torch")) return End(.56f, .075f, "club-or-torch-head");
            return Whole("unknown-real-surface");
        }
        private static bool Starts(string value, string prefix) =>
            value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        private static bool KnownCrossbow(string prefab) =>
            prefab == "CrossbowArbalest" || prefab == "CrossbowGold" ||
            Starts(prefab, "CrossbowGold_") ||
            prefab == "CrossbowRipper" || prefab == "CrossbowRipperBlood" ||
            prefab == "CrossbowRipperLightning" || prefab == "CrossbowRipperNature";

        /// <summary>
        /// Picks the local axis with the largest bounds size, with ties going to x, then y.
        /// Example: size (0.1, 1.4, 0.2) gives Vector3.up.
        /// </summary>
        private static Vector3 LongAxis(Bounds bounds) =>
            bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? Vector3.right :
            bounds.size.y >= bounds.size.z ? Vector3.up : Vector3.forward;

        /// <summary>
        /// Same projection as Accepts; points beyond the bounds give values below 0 or above 1.
        /// </summary>
        private static float At(Vector3 point, Bounds bounds, Vector3 axis) =>
            Vector3.Dot(point - bounds.min, axis) /
            Mathf.Max(0.0001f, Vector3.Dot(bounds.size, axis));
        /// <summary>
        /// The name defaults to the equipment object's name with "(Clone)" removed. A
        /// FateVisualModelIdentity whose hash ObjectDB resolves wins. Otherwise the nearest
        /// ItemDrop up the hierarchy, inactive ones included, supplies the data, and its drop
        /// prefab name is preferred. Returns null when neither source exists, which leaves the
        /// cleaned object name in prefab.
        /// </summary>
        private static ItemDrop.ItemData Item(Transform equipment, out string prefab)
        {
            prefab = equipment
                ? equipment.name.Replace("(Clone)", "").Trim()
                : "";
            if (!equipment) return null;
            var identity = equipment.GetComponent<FateVisualModelIdentity>();
            if (identity && ObjectDB.instance)
            {
                GameObject exact = ObjectDB.instance.GetItemPrefab(identity.PrefabHash);
                if (exact)
                {
                    prefab = exact.name;
                    return exact.GetComponent<ItemDrop>()?.m_itemData;
                }
            }
            var drop = equipment.GetComponentInParent<ItemDrop>(true);
            if (!drop) return null;
            prefab = drop.m_itemData?.m_dropPrefab
                ? drop.m_itemData.m_dropPrefab.name
                : drop.name.Replace("(Clone)", "").Trim();
            return drop.m_itemData;
        }

        /// <summary>
        /// Walks from the renderer up to the equipment root, excluding the root itself, and matches
        /// lowercased names for string, grip and handle parts; if equipment isn't an ancestor, the
        /// walk goes on to the scene root.
        /// </summary>
        private static bool AccessoryPart(Transform part, Transform equipment)
        {
            for (var current = part; current && current != equipment;
                 current = current.parent)
            {
                string name = current.name.ToLowerInvariant();
                if (name == "string" || name == "bowstring" || name == "bow_string" ||
                    name == "grip" || name == "handle" || name.EndsWith("_grip", StringComparison.Ordinal) ||
                    name.EndsWith("_handle", StringComparison.Ordinal) ||
                    name.EndsWith("_string", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Among the equipment's MeleeWeaponTrail components (inactive ones included and those
        /// under an ElementalVfxMarker skipped), chooses the one whose base and tip best fit this
        /// mesh and turns their span along the axis into a region. Returns false when no trail
        /// passes the filters.
        /// </summary>
        private static bool TryNativeTrail(Renderer source, Transform equipment,
            Bounds bounds, Vector3 axis, out Vector4 region)
        {
            region = Vector4.zero;
            float best = float.MaxValue;
            foreach (var native in equipment.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                if (native.GetComponentInParent<ElementalVfxMarker>(true)) continue;
                Transform a = native.transform.Find("base"), d = native.transform.Find("tip");
                if (!a || !d) continue;
                Vector3 aw = source.transform.InverseTransformPoint(a.position),
                    dw = source.transform.InverseTransformPoint(d.position);
                if (!Finite(aw) || !Finite(dw)) continue;
                float ap = At(aw, bounds, axis), dp = At(dw, bounds, axis);
                // A candidate is dropped when either end projects more than a quarter length
                // outside the mesh, when its span is under .055 or over 1.05 of the length, or
                // when either point lies outside the bounds grown by 16% of the diagonal (8% per
                // face).
                if (ap < -.25f || ap > 1.25f || dp < -.25f || dp > 1.25f) continue;
                float low = Mathf.Min(ap, dp), high = Mathf.Max(ap, dp);
                float extent = high - low;
                if (extent < .055f || extent > 1.05f) continue;
                Bounds expanded = bounds;
                expanded.Expand(bounds.size.magnitude * .16f);
                if (!expanded.Contains(aw) || !expanded.Contains(dw)) continue;
                // SqrDistance is zero inside the bounds, so a trail whose ends both lie in the
                // mesh scores 0; the lowest score wins, and on a tie the first one found stays.
                float quality = bounds.SqrDistance(aw) + bounds.SqrDistance(dw);
                if (quality >= best) continue;
                best = quality;
                // The span is padded by .035 on each side and clamped to 0..1. Example: ends at .3
                // and .9 give (.265, .935, .035, 1).
                region = new Vector4(Mathf.Clamp01(low - .035f),
                    Mathf.Clamp01(high + .035f), .035f, 1f);
            }
            return best < float.MaxValue;
        }
        private static bool Finite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
            !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    }
}
