/*
 * Hooks the inventory GUI's crafting flow into CraftingService. DoCrafting is bracketed: a
 * first-priority prefix calls Begin, whose context travels through Harmony state and whose result
 * can skip the original, and a last-priority finalizer passes that context and any thrown
 * exception to Finish. While a craft is active, matching AddItem and CanAddItem calls are answered
 * by the service. Cancelling or hiding the GUI cancels a wait, and item clones and inventory
 * changes are reported for recovery.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Crafting;

[HarmonyPatch]
internal static class CancelPendingCraftPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed));
        yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide));
    }

    /// <summary>
    /// Runs before both the cancel button and the GUI hide, so a pending wait is dropped however
    /// the panel closes.
    /// </summary>
    private static void Prefix() => CraftingService.CancelWaiting();
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class CraftTransactionPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InventoryGui __instance, Player player, out CraftingService.CraftContext __state)
    {
        return CraftingService.Begin(__instance, player, out __state);
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("Azumatt.AzuCraftyBoxes", "Azumatt.AzuAntiArthriticCrafting",
        "MidnightsFX.ImpactfulSkills", "Azumatt.AzuExtendedPlayerInventory")]
    private static Exception? Finalizer(Exception? __exception, CraftingService.CraftContext __state)
    {
        // Finish runs whether DoCrafting succeeded or threw; returning the incoming exception
        // rethrows it unchanged rather than swallowing it.
        CraftingService.Finish(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int),
    typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
internal static class CraftedOutputPatch
{
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("MidnightsFX.ImpactfulSkills", "Azumatt.AzuExtendedPlayerInventory")]
    private static bool Prefix(Inventory __instance, string name, int stack, int quality, int variant,
        long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp,
        ref ItemDrop.ItemData? __result)
    {
        // Insert's return value decides whether vanilla AddItem still runs; when it returns false,
        // the __result it sets becomes the call's result.
        return CraftingService.Insert(__instance, name, stack, quality, variant, crafterID, crafterName,
            position, cheated, pickedUp, ref __result);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(GameObject), typeof(int))]
internal static class CraftedCapacityPatch
{
    private static bool Prefix(Inventory __instance, GameObject prefab, int stack, ref bool __result)
    {
        var context = CraftingService.Active;
        // Defers to vanilla unless a non-upgrade craft is active, the inventory is the crafting
        // player's own and the prefab is the recipe's output.
        if (context is null || context.Upgrade != null || context.Player.GetInventory() != __instance
            || prefab != context.Recipe.m_item.gameObject)
        {
            return true;
        }
        // Needs one empty slot per unit rather than stacking: with MaximumCount 5, a stack of 3
        // and 2 empty slots gives false; a stack of 0 or above 5 is always false.
        __result = stack > 0 && stack <= context.MaximumCount && __instance.GetEmptySlots() >= stack;
        return false;
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone))]
internal static class PendingCloneRecoveryPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData __result)
    {
        CraftingService.ObserveClone(__instance, __result);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
internal static class InventoryRecoveryPatch
{
    private static void Postfix(Inventory __instance)
    {
        // Once a local player exists, every changed inventory is observed, but only the local
        // player's own inventory is marked dirty.
        if (Player.m_localPlayer == null)
        {
            return;
        }
        CraftingService.ObserveInventory(__instance);
        if (Player.m_localPlayer.GetInventory() == __instance)
        {
            CraftingService.MarkInventoryDirty();
        }
    }
}
