/*
 * Patches a reflected damage method so that, for an item the local player has not equipped,
 * ItemDamageStats.Suppress is on during the call and ItemDamageStats.Apply adjusts the returned
 * damage afterwards. Scope carries the prior Suppress value and whether Apply should run.
 * Finalizer restores Suppress even when the target throws, and returns the exception unchanged.
 */
using HarmonyLib;
using Weldero.Effects;

namespace Weldero.Compatibility;

[HarmonyPatch]
internal static class EpicLootPreviewDamage
{
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.TypeByName("EpicLoot.MagicItemEffects.ModifyDamage")?.GetMethod("GetDamageWithMagicEffects", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
    private static bool Prepare() => TargetMethod() != null;
    internal struct Scope { internal bool Previous, Apply; }

    private static void Prefix(ItemDrop.ItemData item, out Scope __state)
    {
        // With no local player, equipped is false and the item is treated as unequipped.
        bool equipped = Player.m_localPlayer && Player.m_localPlayer.IsItemEquiped(item);
        // Apply is false when Suppress was already set on entry, so only the outermost unequipped
        // call adjusts the result.
        __state = new Scope { Previous = ItemDamageStats.Suppress, Apply = !equipped && !ItemDamageStats.Suppress };
        if (!equipped) ItemDamageStats.Suppress = true;
    }
    private static void Postfix(ItemDrop.ItemData item, Scope __state, ref HitData.DamageTypes __result)
    {
        if (__state.Apply) __result = ItemDamageStats.Apply(item, __result);
    }
    private static System.Exception Finalizer(System.Exception __exception, Scope __state)
    { ItemDamageStats.Suppress = __state.Previous; return __exception; }
}
