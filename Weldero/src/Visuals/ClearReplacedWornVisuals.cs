/*
 * Keeps socket visuals in step with armor changes by patching the six worn-slot equip methods of
 * VisEquipment: helmet, chest, legs, shoulder, utility and trinket. TargetMethods resolves those
 * methods, and the shared Prefix tells the slots apart by the patched method's name. When the
 * incoming model hash differs from the one stored for that slot, it clears that slot's anchors and
 * then invalidates the per-instance visual state in EquipmentFateVisualPatch.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Weldero.Visuals;

[HarmonyPatch]
internal static class ClearReplacedWornVisuals
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // AccessTools.Method gives null for a method it cannot resolve, and such entries are
        // skipped, so only the methods that resolve get patched.
        foreach (MethodInfo? method in new[]
        {
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetHelmetEquipped)),
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetChestEquipped)),
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetLegEquipped)),
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetShoulderEquipped)),
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetUtilityEquipped)),
            AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetTrinketEquipped))
        })
        {
            if (method != null) yield return method;
        }
    }

    // Only an actual model reconstruction invalidates sockets. The vanilla equip methods are also
    // used as refresh/read paths, so unconditional invalidation would erase valid glow every tick.
    private static void Prefix(VisEquipment __instance, int hash, MethodBase __originalMethod)
    {
        string name = __originalMethod.Name;
        // Helmet maps to 2, chest 3, legs 4, shoulder 5, utility 6, and anything else, meaning the
        // trinket, to 7. These indexes are used for both ModelHashes and
        // PublishEquipmentFate.Slots.
        int slot = name == nameof(VisEquipment.SetHelmetEquipped) ? 2 : name == nameof(VisEquipment.SetChestEquipped) ? 3 : name == nameof(VisEquipment.SetLegEquipped) ? 4 : name == nameof(VisEquipment.SetShoulderEquipped) ? 5 : name == nameof(VisEquipment.SetUtilityEquipped) ? 6 : 7;
        // A null ModelHashes entry, or a value that is not an int, skips the comparison and falls
        // through to clearing. Only an exact match with the incoming hash leaves the slot
        // untouched.
        if (EquipmentFateVisualPatch.ModelHashes[slot]?.GetValue(__instance) is int old && old == hash) return;
        // Utility (6) and trinket (7) share the single "accessory" anchor name instead of indexing
        // Slots.
        __instance.GetComponent<FateEquipmentAnchors>()?.ClearSlot(slot >= 6 ? "accessory" : PublishEquipmentFate.Slots[slot]);
        EquipmentFateVisualPatch.Invalidate(__instance);
    }
}
