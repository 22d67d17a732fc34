/*
 * Refuses the local player's attempts to drop or equip an item that ForgeService reports as
 * locked, and shows a localized message instead; ForgeService's own mutations and other humanoids
 * are unaffected.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Weldero.Forging
{
    [HarmonyPatch]
    internal static class ForgeEquipmentGuard
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DropItem));
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));
        }

        /// <summary>
        /// First priority places this check ahead of other prefixes on these methods; a refusal
        /// sets __result false and skips the original method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (ForgeService.Mutating || !ForgeService.IsLocked(item) || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer) return true;
            __instance.Message(MessageHud.MessageType.TopLeft, ForgeRules.T("Finish the pending forge operation first.", "Schließe zuerst den offenen Schmiedevorgang ab."));
            __result = false;
            return false;
        }
    }
}
