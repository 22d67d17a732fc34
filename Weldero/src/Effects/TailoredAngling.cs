/*
 * Harmony patches that let the local player's held tool change fishing, building and stamina. A
 * catch on a tailored cast leaves a six-second receipt keyed by the fish's instance ID, and
 * FishClaims.Award commits the cast only if a matching, unexpired claim exists. UpdatePlacement
 * and FishingFloat.FixedUpdate open thread-static scopes that hold the player and tool. Place,
 * remove and repair postfixes mark a scope successful, and the stamina patches read the scopes to
 * adjust costs and add up stamina spent. Finalizers restore every value they changed even when the
 * original throws, and the long-cast patches scale launch velocity and line length.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Weldero.Effects;


[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
internal static class FortuneHook
{
    static void Postfix(FishingFloat __instance, bool correctBait)
    {
        // The hook fires only for correct bait on a tailored cast owned by the local player, with
        // a Fish nibbling, and a nibble time within 0.1 s, meaning this call just registered the
        // nibble.
        if (
            !correctBait || !TailoredFishing.Casts.TryGetValue(__instance, out var cast)
            || !ToolPerks.Local(cast.Player)
            || TailoredFishing.Nibbler.GetValue(__instance) is not Fish
            || Time.time - (float)TailoredFishing.NibbleAt.GetValue(__instance) > .1f
        )
        {
            return;
        }
        var perk = EffectRuntime.Find(cast.Tool, "hooked_fortune");
        if (
            perk is not null
            && EffectRuntime.Chance(EffectRuntime.Value(perk, "amount"))
            && EffectRuntime.Activate(cast.Player, perk)
        )
        {
            // TryHook is invoked by reflection to hook the fish at once, without waiting for the
            // player.
            TailoredFishing.TryHook.Invoke(__instance, null);
        }
    }
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
internal static class StillwaterPact
{
    static void Prefix(FishingFloat __instance, out float __state)
    {
        // The previous value goes into __state and is reset to zero, so a float without an
        // escaping fish adds no struggle reduction.
        __state = ToolPerks.StruggleReduction;
        ToolPerks.StruggleReduction = 0;
        if (
            __instance.GetCatch() is { } fish
            && fish.IsEscaping()
            && TailoredFishing.Casts.TryGetValue(__instance, out var cast)
            && ToolPerks.Local(cast.Player)
        )
        {
            ToolPerks.StruggleReduction = EffectRuntime.Item(
                cast.Tool,
                "stillwater_pact"
            );
        }
    }

    /// <summary>
    /// A finalizer runs even when FixedUpdate throws, so the shared value is always restored, and
    /// returning the exception rethrows it unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, float __state)
    {
        ToolPerks.StruggleReduction = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
internal static class TailoredCatchReceipt
{
    static void Prefix(Fish fish, Character owner)
    {
        if (!fish || owner is not Player player || !ToolPerks.Local(player))
        {
            return;
        }
        var floatInstance = FishingFloat.FindFloat(fish);
        if (
            !floatInstance
            || !TailoredFishing.Casts.TryGetValue(floatInstance, out var cast)
        )
        {
            return;
        }
        // Expired receipts are pruned before adding. Once 128 remain the new catch is not
        // recorded, which keeps the table bounded.
        foreach (
            var id in TailoredFishing
                .CatchReceipts.Where(x => x.Value.Item2 < Time.unscaledTime)
                .Select(x => x.Key)
                .ToArray()
        )
        {
            TailoredFishing.CatchReceipts.Remove(id);
        }
        if (TailoredFishing.CatchReceipts.Count < 128)
        {
            // The key is the fish's GameObject instance ID, the same id TailoredCatchCommit later
            // receives in Award.
            TailoredFishing.CatchReceipts[fish.gameObject.GetInstanceID()] = (
                cast,
                Time.unscaledTime + 6
            );
        }
    }
}

[HarmonyPatch(typeof(FishClaims), nameof(FishClaims.Award))]
internal static class TailoredCatchCommit
{
    static void Prefix(int id, out TailoredFishing.Cast __state)
    {
        __state = null;
        if (!TailoredFishing.CatchReceipts.TryGetValue(id, out var receipt))
        {
            return;
        }
        // The receipt is removed on any lookup, so it is used at most once even if the checks
        // below fail.
        TailoredFishing.CatchReceipts.Remove(id);
        // The commit needs an unexpired receipt, an unexpired pending claim for the id, and the
        // same player on both.
        if (
            receipt.Item2 >= Time.unscaledTime
            && FishClaims.Pending.TryGetValue(id, out var claim)
            && claim.Expires >= Time.unscaledTime
            && claim.Player == receipt.Item1.Player
        )
        {
            __state = receipt.Item1;
        }
    }

    static void Postfix(TailoredFishing.Cast __state)
    {
        if (__state is not null)
        {
            TailoredFishing.Commit(__state);
        }
    }
}

/// <summary>
/// One per UpdatePlacement call. Success is set by the place, remove and repair postfixes, and
/// Spent is summed from measured stamina loss.
/// </summary>
internal sealed class WorkAction
{
    internal required Player Player;
    internal required ItemDrop.ItemData Tool;
    internal bool Success;
    internal float Spent;
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
internal static class PlacementWork
{
    /// <summary>
    /// Thread-static and restored from Scope.Previous, so nested UpdatePlacement calls do not lose
    /// the outer action.
    /// </summary>
    [ThreadStatic] internal static WorkAction Current;

    static void Prefix(Player __instance, out Scope __state)
    {
        __state = new() { Previous = Current };
        var tool = ToolEffects.Held(__instance);
        if (
            __instance == Player.m_localPlayer
            && tool is not null
        )
        {
            // Only the local player holding a tool gets a new action. Otherwise Current keeps its
            // previous value.
            Current = __state.Action = new() { Player = __instance, Tool = tool };
        }
    }

    static Exception Finalizer(Exception __exception, Scope __state)
    {
        if (__state is null)
        {
            return __exception;
        }
        var action = __state.Action;
        Current = __state.Previous;
        // The work reward is granted only when the call completed without an exception and some
        // piece was placed, removed or repaired.
        if (__exception is null && action is { Success: true })
        {
            EffectRuntime.SuccessfulWork(action.Player, action.Tool, action.Spent);
        }
        return __exception;
    }

    internal sealed class Scope
    {
        internal required WorkAction Previous;
        internal WorkAction Action;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class PlacedWork
{
    static void Postfix(Player __instance, bool __runOriginal, bool __result)
    {
        // __runOriginal is false when a prefix skipped PlacePiece, so a true __result then does
        // not mean a piece was placed.
        if (
            __runOriginal
            && __result
            && PlacementWork.Current is { } action
            && action.Player == __instance
        )
        {
            action.Success = true;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
internal static class RemovedWork
{
    static void Postfix(Player __instance, bool __result)
    {
        if (__result && PlacementWork.Current?.Player == __instance)
        {
            PlacementWork.Current.Success = true;
        }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
internal static class RepairedWork
{
    static void Postfix(bool __result)
    {
        // A repair counts as work only while ToolEffects.RepairPlayer is set and a placement scope
        // is open.
        if (
            __result
            && ToolEffects.RepairPlayer
            && PlacementWork.Current is not null
        )
        {
            PlacementWork.Current.Success = true;
        }
    }
}

internal static class FishingActions
{
    [ThreadStatic]
    internal static Reel Current;
    /// <summary>
    /// One Reel per float, created on first use, so Spent keeps adding up across FixedUpdate ticks.
    /// The player and tool stay those of the first tick.
    /// </summary>
    internal static readonly ConditionalWeakTable<FishingFloat, Reel> Reels = new();
    internal static readonly MethodInfo Owner = AccessTools.Method(
        typeof(FishingFloat),
        "GetOwner"
    );

    internal sealed class Reel
    {
        internal required Player Player;
        internal required ItemDrop.ItemData Tool;
        internal float Spent;
    }
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
internal static class ReelingScope
{
    static void Prefix(FishingFloat __instance, out Scope __state)
    {
        // The original pull speeds are saved and put back in the finalizer, so multiplying them
        // every tick never compounds.
        __state = new()
        {
            Previous = FishingActions.Current,
            Speeds = new(__instance.m_pullLineSpeed, __instance.m_pullLineSpeedMaxSkill),
        };
        if (
            FishingActions.Owner.Invoke(__instance, null) is not Player player
            || player != Player.m_localPlayer
            || !player.IsOwner()
        )
        {
            return;
        }
        var tool = ToolEffects.Held(player);
        if (tool is null)
        {
            return;
        }
        FishingActions.Current = FishingActions.Reels.GetValue(
            __instance,
            _ => new() { Player = player, Tool = tool }
        );
        var state = EffectRuntime.Get(player);
        // The speed bonus is swift_labor minus sluggish, plus the stored Momentum while
        // MomentumUntil is still ahead of Time.time.
        var speedBonus =
            EffectRuntime.Item(tool, "swift_labor") - EffectRuntime.Item(tool, "sluggish")
            + (state.MomentumUntil > Time.time ? state.Momentum : 0);
        var multiplier = EffectRuntime.Multiplier(
            speedBonus,
            (float)Plugin.Settings.Limits.AttackSpeedPercent
        );
        __instance.m_pullLineSpeed *= multiplier;
        __instance.m_pullLineSpeedMaxSkill *= multiplier;
    }

    static Exception Finalizer(
        FishingFloat __instance,
        Exception __exception,
        Scope __state
    )
    {
        __instance.m_pullLineSpeed = __state.Speeds.x;
        __instance.m_pullLineSpeedMaxSkill = __state.Speeds.y;
        FishingActions.Current = __state.Previous;
        return __exception;
    }

    internal sealed class Scope
    {
        internal FishingActions.Reel Previous;
        internal Vector2 Speeds;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
internal static class WorkingStamina
{
    static void Prefix(Player __instance, ref float v)
    {
        // During an area repair, the stamina cost is adjusted by the repair tool's
        // efficient_labor, the player's exhausting total and the work cost.
        if (ToolModInterop.AreaRepairPlayer == __instance && ToolEffects.RepairTool is { } repairTool)
        {
            v = EffectRuntime.Cost(
                v,
                EffectRuntime.Item(repairTool, "efficient_labor")
                    - EffectRuntime.Sum(__instance, "exhausting")
                    + TailoredWork.WorkCost(__instance, repairTool)
            );
        }
        if (FishingActions.Current?.Player == __instance)
        {
            var action = FishingActions.Current;
            // StruggleReduction is nonzero only inside StillwaterPact's FixedUpdate window with an
            // escaping fish, so the pact lowers only the cost of reeling against a struggle.
            var change =
                EffectRuntime.Item(action.Tool, "patient_angler")
                + EffectRuntime.Item(action.Tool, "efficient_labor")
                - EffectRuntime.Sum(__instance, "exhausting")
                + TailoredWork.WorkCost(__instance, action.Tool)
                + ToolPerks.StruggleReduction;
            v = EffectRuntime.Cost(v, change);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina))]
internal static class ActualWorkingStamina
{
    static void Prefix(Player __instance, out float __state)
    {
        // Stamina is recorded only when a placement or reeling scope belongs to this player. The
        // value -1 marks calls that are not tracked.
        __state =
            PlacementWork.Current?.Player == __instance
            || FishingActions.Current?.Player == __instance
                ? __instance.GetStamina()
                : -1;
    }

    /// <summary>
    /// Runs before the other postfixes of RPC_UseStamina, so the measured drop comes from the
    /// method itself.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static void Postfix(Player __instance, float __state)
    {
        if (__state < 0)
        {
            return;
        }
        // Max keeps a stamina gain from reducing Spent.
        var spent = Mathf.Max(0, __state - __instance.GetStamina());
        if (PlacementWork.Current?.Player == __instance)
        {
            PlacementWork.Current.Spent += spent;
        }
        if (FishingActions.Current?.Player == __instance)
        {
            FishingActions.Current.Spent += spent;
        }
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class LongCastLaunch
{
    static void Prefix(ItemDrop.ItemData item, ref Vector3 velocity)
    {
        // Only items classified in the fishing category are affected.
        if (item is null || Items.Classification.Describe(item)?.Category != "fishing")
        {
            return;
        }
        var range = EffectRuntime.Multiplier(EffectRuntime.Item(item, "long_cast"));
        // Only the horizontal components are scaled, so the throw goes farther without changing
        // its vertical launch speed.
        velocity.x *= range;
        velocity.z *= range;
    }
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
internal static class LongCastLine
{
    static void Postfix(FishingFloat __instance, Character owner, ItemDrop.ItemData item)
    {
        // When no item is passed, the tool falls back to the one held by the owning player.
        var tool = item ?? (owner as Player is { } player ? ToolEffects.Held(player) : null);
        if (tool is null)
        {
            return;
        }
        var range = EffectRuntime.Multiplier(
            EffectRuntime.Item(tool, "long_cast")
                + EffectRuntime.Item(tool, "extended_reach")
                - EffectRuntime.Item(tool, "short_reach")
        );
        // Line length grows with long_cast plus extended_reach and shrinks with short_reach.
        __instance.m_maxDistance *= range;
    }
}
