/*
 * Stops an item locked by a pending forge operation from leaving the local player's inventory for
 * another inventory through any of the three AddItem overloads.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Weldero.Forging
{
    [HarmonyPatch]
    internal static class ForgeInventoryGuard
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = Player.m_localPlayer;
            // Only a held, locked item headed for a different inventory is refused; a missing or
            // dead local player, the player's own inventory, an item not currently held, or the
            // forge's own mutation all let the original run.
            if (ForgeService.Mutating || !ForgeService.IsLocked(item) || !player || player.IsDead() || __instance == player.GetInventory() || !player.GetInventory().ContainsItem(item))
                return true;
            player.Message(MessageHud.MessageType.TopLeft, ForgeRules.T("Finish the pending forge operation before storing this item.", "Schließe den offenen Schmiedevorgang ab, bevor du dieses Item lagerst."));
            // False tells the caller the add failed, and the original is skipped, so the item
            // stays in the player's inventory.
            __result = false;
            return false;
        }
    }
}
