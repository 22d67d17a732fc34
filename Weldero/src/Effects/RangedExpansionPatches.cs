/*
 * Feeds ranged and spell perks into the game through Harmony patches that hand each hook to
 * RangedExpansionEffects. Attack health cost is rewritten for the owning player, and the eitr
 * regen delay is rewritten only after a spend that belongs to the cast held in
 * SpellEffects.Spending. Aoe hits and damage RPCs save the shared static AreaItem, AreaOwner and
 * ShieldItem values and put them back in finalizers, so nested or failing calls leave the outer
 * values intact. Shield proof is stamped into HitData when Character.Damage runs and read back in
 * RPC_Damage on the owning instance.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Weldero.Core;
using UnityEngine;

namespace Weldero.Effects;

[HarmonyLib.HarmonyPatch(typeof(Attack), "GetAttackHealth")]
internal static class RangedCastingHealth
{
    private static void Postfix(Attack __instance, Humanoid ___m_character, ref float __result)
    {
        // Only a player this client owns is changed; every other attacker keeps the game's health
        // cost.
        if (___m_character is Player player && player.IsOwner())
            __result = RangedExpansionEffects.HealthCost(__instance.GetWeapon(), __result);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "RPC_UseEitr")]
internal static class RangedEitrDelay
{
    /// <summary>
    /// Computed before the original runs, because the eitr check must see the value before this
    /// spend; the postfix then touches the regen timer only for a real spend by the tracked caster.
    /// </summary>
    private static void Prefix(Player __instance, float v, out bool __state) => __state =
        __instance.IsOwner() && v > 0f && __instance.GetEitr() > 0f && SpellEffects.Spending?.Player == __instance;

    private static void Postfix(Player __instance, bool __state, ref float ___m_eitrRegenTimer)
    {
        if (__state)
            ___m_eitrRegenTimer = RangedExpansionEffects.EitrDelay(SpellEffects.Spending?.Item, ___m_eitrRegenTimer);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Aoe), "Setup")]
internal static class RangedAreaSetup
{
    private static void Postfix(Aoe __instance, Character owner, ItemDrop.ItemData item) =>
        RangedExpansionEffects.SetupArea(__instance, owner, item);
}

[HarmonyLib.HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class RangedShieldAreaScope
{
    internal sealed class Frame
    {
        internal ItemDrop.ItemData? Item;
        internal Player? Owner;
    }

    /// <summary>
    /// Saves the current area values so that an Aoe hit inside another hit gets the outer values
    /// back when it ends.
    /// </summary>
    private static void Prefix(Aoe __instance, out Frame __state)
    {
        __state = new Frame { Item = RangedExpansionEffects.AreaItem, Owner = RangedExpansionEffects.AreaOwner };
        RangedExpansionEffects.EnterArea(__instance);
    }

    /// <summary>
    /// Harmony runs this on both normal return and exception; returning the exception unchanged
    /// lets it propagate after the state is restored.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception, Frame __state)
    {
        RangedExpansionEffects.AreaItem = __state.Item;
        RangedExpansionEffects.AreaOwner = __state.Owner;
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
internal static class RangedShieldProofWrite
{
    /// <summary>
    /// First priority writes the stamp before other Damage prefixes can read or copy the hit.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(HitData hit) => RangedExpansionEffects.StampShield(hit);
}

[HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RangedShieldProofRead
{
    private static void Prefix(Character __instance, HitData hit, out ItemDrop.ItemData? __state)
    {
        __state = RangedExpansionEffects.ShieldItem;
        // Non-owners get null, so shield proof is only acted on by the instance that applies the
        // damage.
        RangedExpansionEffects.ShieldItem = __instance.IsOwner()
            ? RangedExpansionEffects.ReadShieldProof(hit) : null;
    }

    private static Exception? Finalizer(Exception? __exception, ItemDrop.ItemData? __state)
    {
        RangedExpansionEffects.ShieldItem = __state;
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(typeof(SE_Shield), "SetLevel")]
internal static class RangedShieldLevel
{
    private static void Prefix(SE_Shield __instance) => RangedExpansionEffects.BeforeShieldLevel(__instance);
    private static void Postfix(SE_Shield __instance) => RangedExpansionEffects.AfterShieldLevel(__instance);
}
