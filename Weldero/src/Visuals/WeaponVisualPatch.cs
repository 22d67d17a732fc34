/*
 * Harmony patches that keep weapon and ground-item fate visuals in sync with the models the game
 * builds. Each model returned by VisEquipment.AttachItem is stamped with a
 * FateVisualModelIdentity, which WeaponVisualBinding.TryApply later checks. Prefixes on the
 * right-hand, left-hand and back equip methods compare the incoming item with the current fields
 * and clear the slot's fate models only on a real change: index 0 for the right hand, 1 for the
 * left and 8 and 9 for the back. Dropped items are refreshed when they load and on each
 * SlowUpdate.
 */
using HarmonyLib;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Visuals;

// Stamps the prefab on every attached model.
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
internal static class StampWeaponVisualIdentity
{
    /// <summary>
    /// An existing identity component is reused, and every field is overwritten each time a model
    /// is attached.
    /// </summary>
    private static void Postfix(int itemHash, int variant, bool backAttach, int quality, GameObject? __result)
    {
        if (!__result) return;
        FateVisualModelIdentity? identity = __result.GetComponent<FateVisualModelIdentity>() ?? __result.AddComponent<FateVisualModelIdentity>();
        identity.PrefabHash = itemHash; identity.Variant = variant; identity.Quality = quality; identity.Back = backAttach;
    }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquipped))]
internal static class ClearReplacedRightWeapon
{
    /// <summary>
    /// Only the hash and quality are compared for the right hand, so a call that changes neither
    /// keeps the current models.
    /// </summary>
    private static void Prefix(VisEquipment __instance, int hash, int quality, int ___m_currentRightItemHash, int ___m_currentRightItemQuality)
    { if (hash != ___m_currentRightItemHash || quality != ___m_currentRightItemQuality) EquipmentFateVisualPatch.ClearModels(__instance, 0); }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquipped))]
internal static class ClearReplacedLeftWeapon
{
    private static void Prefix(VisEquipment __instance, int hash, int variant, int quality, int ___m_currentLeftItemHash, int ___m_currentLeftItemVariant, int ___m_currentLeftItemQuality)
    { if (hash != ___m_currentLeftItemHash || variant != ___m_currentLeftItemVariant || quality != ___m_currentLeftItemQuality) EquipmentFateVisualPatch.ClearModels(__instance, 1); }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetBackEquipped))]
internal static class ClearReplacedBackWeapons
{
    /// <summary>
    /// A difference in any of the five compared values clears both back slots, 8 and 9, together.
    /// </summary>
    private static void Prefix(VisEquipment __instance, int leftItem, int rightItem, int leftVariant, int leftQuality, int rightQuality, int ___m_currentLeftBackItemHash, int ___m_currentRightBackItemHash, int ___m_currentLeftBackItemVariant, int ___m_currentLeftBackItemQuality, int ___m_currentRightBackItemQuality)
    { if (leftItem != ___m_currentLeftBackItemHash || rightItem != ___m_currentRightBackItemHash || leftVariant != ___m_currentLeftBackItemVariant || leftQuality != ___m_currentLeftBackItemQuality || rightQuality != ___m_currentRightBackItemQuality) EquipmentFateVisualPatch.ClearModels(__instance, 8, 9); }
}

[HarmonyPatch(typeof(ItemDrop), "Load")]
internal static class GroundFateVisualPatch
{
    private static void Postfix(ItemDrop __instance) => Refresh(__instance);

    /// <summary>
    /// Nothing happens while FateVisuals is unavailable. Without a fate, rank and seed fall back to
    /// 0 and the style is all-zero.
    /// </summary>
    internal static void Refresh(ItemDrop drop)
    {
        if (!FateVisuals.Available) return;
        ItemDrop.ItemData item = drop.m_itemData;
        Core.Fateprint? fate = ItemFate.Read(item);
        FateVisualStyle style = FateVisualStyle.FromFate(fate, item);
        Core.ItemProfile? profile = Classification.Describe(item);
        // Items classified as not worn get a weapon-style surface glow. Items with a null profile,
        // or with the "worn" capability, take the FateGlow path below.
        if (profile != null && !profile.Capabilities.Contains("worn"))
        {
            WeaponSurfaceGlow.Attach(drop.gameObject, fate?.Rank ?? 0, fate?.CosmeticSeed ?? 0, style, null);
            return;
        }
        // Any surface glow is removed first so the item does not carry both glow kinds. The
        // FateGlow then follows up to 8 surfaces discovered under the drop.
        drop.GetComponent<WeaponSurfaceGlow>()?.ClearSurface();
        FateGlow? glow = FateVisuals.Attach(drop.gameObject, fate?.Rank ?? 0, fate?.CosmeticSeed ?? 0, true, false, style, false);
        if (glow) glow.FollowSurfaces(EquipmentVfxGeometry.Discover(drop.transform, 8), null, true);
    }
}

[HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
internal static class GroundFateTrustRefresh
{
    private static void Postfix(ItemDrop __instance)
    {
        // Items with fate metadata, or that already carry either glow, are refreshed. A glow left
        // on an item whose metadata is gone is therefore refreshed with an empty style. Plain
        // items skip the work.
        if (ItemFate.HasMetadata(__instance.m_itemData) || __instance.GetComponent<WeaponSurfaceGlow>() || __instance.GetComponent<FateGlow>())
            GroundFateVisualPatch.Refresh(__instance);
    }
}
