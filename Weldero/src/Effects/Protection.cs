/*
 * Harmony patches that measure how much health each hit actually removes and attribute it to its
 * sources. The ApplyDamage prefix pushes a DamageFrame onto DamageTelemetry.CurrentDamage, linked
 * through Previous, and the finalizer pops it and records it. While a frame is active, the
 * SetHealth hooks measure the health lost and copy the hit stamp's damage parts. Burning and
 * poison updates run inside a DotFrame scope. The ownership patches report each DoT pool's before
 * and after remaining damage to AddDot. Native damage numbers are shown with three decimals.
 */
namespace Weldero.Effects;

using Weldero.Core;
using HarmonyLib;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[HarmonyPatch(typeof(Character), "ApplyDamage")]
static class MeasureNativeDamage
{
    /// <summary>
    /// Runs ahead of other prefixes so the frame exists before they act.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Prefix(Character __instance, HitData hit, out DamageTelemetry.DamageFrame __state)
    {
        // The outer frame is saved first so the finalizer restores it even when the owner check
        // returns early.
        __state = DamageTelemetry.CurrentDamage;
        if (!__instance.IsOwner()) return;
        // When this hit is the one delivered by the current RPC, copies of its fire, poison and
        // spirit parts are kept as Delayed.
        if (DamageTelemetry.CurrentRpc?.Hit==hit&&CombatRuntime.Stamps.TryGetValue(hit, out var s)) DamageTelemetry.CurrentRpc.Delayed = s.Parts.Where(x => x.Element == "fire" || x.Element == "poison" || x.Element == "spirit").Select(x => x.Copy()).ToList();
        DamageTelemetry.AttachDot(hit);
        // Dot is true when this damage is applied during a burning or poison tick scope.
        DamageTelemetry.CurrentDamage = new DamageTelemetry.DamageFrame { Previous = __state, Target = __instance, Hit = hit, Dot = DamageTelemetry.CurrentDot != null };
    }
    static void Finalizer(DamageTelemetry.DamageFrame __state, Exception __exception)
    {
        // Pops the frame by restoring the outer one, even when ApplyDamage threw.
        var frame = DamageTelemetry.CurrentDamage; DamageTelemetry.CurrentDamage = __state;
        // Records only when this call pushed its own frame and no exception escaped. The non-owner
        // path leaves CurrentDamage equal to __state, so nothing is recorded.
        if (__exception == null && frame != null && !ReferenceEquals(frame, __state)) { CombatRuntime.Stamps.GetOrCreateValue(frame.Hit).ActualHealthDamage = frame.Actual; DamageTelemetry.Record(frame); }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
static class ObserveHealthLoss
{
    static void Prefix(Character __instance, out float __state)
    {
        var frame = DamageTelemetry.CurrentDamage;
        // Health is measured only for the frame's own target, after NativeStarted is set, and
        // until parts are captured. -1 marks calls to ignore.
        __state = frame?.Target == __instance && frame.NativeStarted && frame.Parts == null ? __instance.GetHealth() : -1;
    }
    static void Postfix(Character __instance, float __state)
    {
        var frame = DamageTelemetry.CurrentDamage;
        if (__state < 0 || frame?.Target != __instance) return;
        // Loss is clamped to between 0 and the health before: 40 before and -5 after gives min(40,
        // 45) = 40, and healing gives 0.
        var loss = Math.Max(0, Math.Min(__state, __state - __instance.GetHealth()));
        if (loss <= 0) return;
        frame.Actual += loss; frame.Types = DamageTelemetry.Types(frame.Hit.m_damage);
        // Setting Parts here stops later SetHealth calls in the same frame from being measured.
        frame.Parts = CombatRuntime.Stamps.TryGetValue(frame.Hit, out var s) ? s.Parts.Select(x => x.Copy()).ToList() : new List<DamageContribution>();
    }
}
[HarmonyPatch]
static class DotTickScope
{
    /// <summary>
    /// Both burning and poison status updates open a DoT scope.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(SE_Burning), "UpdateStatusEffect"); yield return AccessTools.Method(typeof(SE_Poison), "UpdateStatusEffect"); }
    /// <summary>
    /// Nested scopes chain through Previous, and the finalizer restores the outer one.
    /// </summary>
    static void Prefix(StatusEffect __instance, out DamageTelemetry.DotFrame __state) { __state = DamageTelemetry.CurrentDot; DamageTelemetry.CurrentDot = new DamageTelemetry.DotFrame { Previous = __state, Effect = __instance }; }
    static void Finalizer(DamageTelemetry.DotFrame __state) => DamageTelemetry.CurrentDot = __state;
}

/// <summary>
/// The prefix keeps the remaining fire damage before the call. The postfix reports only if
/// AddFireDamage returned true.
/// </summary>
[HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))] static class FireOwnership { static void Prefix(float ___m_fireDamageLeft, out float __state) => __state = ___m_fireDamageLeft; static void Postfix(SE_Burning __instance, float damage, float ___m_fireDamageLeft, bool __result, float __state) { if (__result) DamageTelemetry.AddDot(__instance, "fire", __state, ___m_fireDamageLeft, damage, false); } }
/// <summary>
/// Same pattern as fire, for the spirit pool.
/// </summary>
[HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage))] static class SpiritOwnership { static void Prefix(float ___m_spiritDamageLeft, out float __state) => __state = ___m_spiritDamageLeft; static void Postfix(SE_Burning __instance, float damage, float ___m_spiritDamageLeft, bool __result, float __state) { if (__result) DamageTelemetry.AddDot(__instance, "spirit", __state, ___m_spiritDamageLeft, damage, false); } }
[HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))] static class PoisonOwnership {
    static void Prefix(float ___m_damageLeft, out float __state) => __state = ___m_damageLeft;
    /// <summary>
    /// Poison is reported without a result check and with true as the last argument.
    /// </summary>
    static void Postfix(SE_Poison __instance, float damage, float ___m_damageLeft, float __state) => DamageTelemetry.AddDot(__instance, "poison", __state, ___m_damageLeft, damage, true);
}
/// <summary>
/// The parameter list selects the numeric overload of ShowText.
/// </summary>
[HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText), new Type[] {typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool)})]
static class NativeDamagePrecision
{
    // Forwards to the string overload with invariant "F3" formatting, so 12.5 shows as "12.500".
    // Returning false skips the original.
    static bool Prefix(DamageText __instance, DamageText.TextType type, Vector3 pos, float dmg, bool player)
    { __instance.ShowText(type, pos, dmg.ToString("F3", CultureInfo.InvariantCulture), player); return false; }
}
