/*
 * Keeps per-element damage attribution consistent when a hooked method converts damage from some
 * elements into others. Before snapshots the hit's element totals and copies of its stamped
 * contributions. After compares those totals with the new ones. If the amount removed equals the
 * amount created within a tolerance, it re-splits each contribution across the new elements,
 * merges the result and resynchronizes. The two Harmony classes pass Before's State to After
 * through __state, and Prepare skips a patch when its target type is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Weldero.Core;
using Weldero.Effects;

namespace Weldero.Compatibility;

internal static class DamageConversionInterop
{
    internal sealed class State
    {
        internal Dictionary<string, double> Types = new Dictionary<string, double>();
        internal List<DamageContribution> Parts = new List<DamageContribution>();
    }

    internal static State Before(HitData hit)
    {
        // Returns null for an unstamped hit or one with no parts; After treats null as nothing to
        // do.
        if (hit == null || !CombatRuntime.Stamps.TryGetValue(hit, out CombatRuntime.Stamp stamp) || stamp.Parts.Count == 0) return null;
        DamageTelemetry.Synchronize(hit);
        // Parts are copied, so later edits to stamp.Parts cannot change this baseline.
        return new State { Types = DamageTelemetry.Types(hit.m_damage), Parts = stamp.Parts.Select(Copy).ToList() };
    }

    private static DamageContribution Copy(DamageContribution p) => new DamageContribution
    { SourceId = p.SourceId, Element = p.Element, Amount = p.Amount, OwnerId = p.OwnerId, OriginId = p.OriginId };

    internal static void After(HitData hit, State state)
    {
        if (state == null || !CombatRuntime.Stamps.TryGetValue(hit, out CombatRuntime.Stamp stamp)) return;
        Dictionary<string, double> after = DamageTelemetry.Types(hit.m_damage);
        // Keys from one dictionary are looked up in the other, so a key present in only one of
        // them throws KeyNotFoundException.
        Dictionary<string, double> removed = state.Types.ToDictionary(x => x.Key, x => Math.Max(0, x.Value - after[x.Key]));
        Dictionary<string, double> created = after.ToDictionary(x => x.Key, x => Math.Max(0, x.Value - state.Types[x.Key]));
        double removedTotal = removed.Values.Sum(), createdTotal = created.Values.Sum();
        // Reattributes only for a pure conversion: something was removed, and the created total
        // matches it within max(0.001, 0.001% of removed). Example: removed 100 and created
        // 100.0005 passes; created 99 fails, and the hit is only resynchronized.
        if (removedTotal <= 0 || Math.Abs(removedTotal - createdTotal) > Math.Max(0.001, removedTotal * 0.00001)) { DamageTelemetry.Synchronize(hit); return; }
        var result = new List<DamageContribution>();
        foreach (DamageContribution part in state.Parts)
        {
            // Each part gives up the same fraction of its element that the element lost overall.
            // Example: slash total 40 and removed 30, so a 10-slash part transfers 10*30/40 = 7.5
            // and keeps 2.5.
            double transfer = state.Types[part.Element] > 0 ? part.Amount * removed[part.Element] / state.Types[part.Element] : 0;
            var remaining = Copy(part);
            remaining.Amount -= transfer;
            // A part whose whole amount was converted is dropped rather than kept at zero.
            if (remaining.Amount > 0) result.Add(remaining);
            if (transfer <= 0) continue;
            // The transfer is shared among the gaining elements in proportion to their gain. With
            // createdTotal 30, split as fire 20 and poison 10, a transfer of 7.5 becomes 5 fire
            // and 2.5 poison, keeping the source, owner and origin.
            foreach (KeyValuePair<string, double> type in created.Where(x => x.Value > 0))
            {
                var converted = Copy(part);
                converted.Element = type.Key;
                converted.Amount = transfer * type.Value / createdTotal;
                result.Add(converted);
            }
        }
        stamp.Parts = DamagePartition.Merge(result);
        DamageTelemetry.Synchronize(hit);
    }
}

[HarmonyPatch]
internal static class EpicLootIncomingConversion
{
    /// <summary>
    /// Resolves the target by name and returns null when the type is absent, which Prepare uses to
    /// skip patching.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.IncomingPhysicalConversion")?.GetMethod("ModifyIncoming");
    private static bool Prepare() => TargetMethod() != null;
    private static void Prefix(HitData hit, out DamageConversionInterop.State __state) { __state = DamageConversionInterop.Before(hit); }
    private static void Postfix(HitData hit, DamageConversionInterop.State __state) => DamageConversionInterop.After(hit, __state);
}

[HarmonyPatch]
internal static class EpicLootPoisonConversion
{
    /// <summary>
    /// The same snapshot-and-reattribute pair, applied to the outgoing poison conversion.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.PoisonToTrueDamage")?.GetMethod("ModifyOutgoingHit");
    private static bool Prepare() => TargetMethod() != null;
    private static void Prefix(HitData hit, out DamageConversionInterop.State __state) { __state = DamageConversionInterop.Before(hit); }
    private static void Postfix(HitData hit, DamageConversionInterop.State __state) => DamageConversionInterop.After(hit, __state);
}
