/*
 * Records each attack started by a player this client owns as a Cast, weakly keyed on the Attack,
 * and uses it for spell perks, alongside postfixes that scale item, food, carry, regen, stamina,
 * movement, attack-speed and build values by EffectRuntime perk sums. Attack.Start creates the
 * Cast. The first of four firing methods marks it successful and rolls echo and reserve. Update
 * and FireProjectileBurst put the cast in the thread-static Spending and CombatRuntime.Current for
 * their duration, so eitr and stamina RPCs inside them add measured spends to the cast and can
 * trigger the reserve refund. Finalizers restore the earlier context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using Jotunn.Managers;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects;

internal static class SpellEffects
{
    /// <summary>
    /// Per-attack record; the flags are set once on success and the spend totals grow as RPCs land
    /// during Update or FireProjectileBurst.
    /// </summary>
    internal sealed class Cast
    {
        internal Player Player = null!;
        internal ItemDrop.ItemData? Item;
        internal bool IsSpell;
        internal bool Successful;
        internal bool Echo;
        internal bool Reserve;
        /// <summary>
        /// Spent is eitr actually removed, measured around RPC_UseEitr; RefundedBasis is how much
        /// of Spent has already been used for a refund.
        /// </summary>
        internal float Spent;
        internal float RefundedBasis;
        internal float StaminaSpent;
        /// <summary>
        /// A fresh 32-character hex id for each Cast, copied into the combat context.
        /// </summary>
        internal string WorkToken = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Weak keys let an Attack be collected without this table holding it alive.
    /// </summary>
    internal static readonly ConditionalWeakTable<Attack, Cast> Casts = new();
    /// <summary>
    /// Thread-static and set only inside SpellCostScope, so eitr and stamina RPCs outside an attack
    /// update find null.
    /// </summary>
    [ThreadStatic] internal static Cast? Spending;

    /// <summary>
    /// The three lookups fall back to false, 0 and an empty string for attacks that have no Cast.
    /// </summary>
    internal static bool EchoFor(Attack attack) => Casts.TryGetValue(attack, out var cast) && cast.Echo;
    internal static float StaminaFor(Attack attack) => Casts.TryGetValue(attack, out var cast) ? cast.StaminaSpent : 0f;
    internal static string WorkTokenFor(Attack attack) => Casts.TryGetValue(attack, out var cast) ? cast.WorkToken : "";

    internal static void Successful(Attack attack)
    {
        // At most once per cast, because of the Successful flag; attacks that cost no eitr are not
        // spells and are skipped.
        if (!Casts.TryGetValue(attack, out var cast) || cast.Successful || !cast.IsSpell) return;
        cast.Successful = true;
        var state = EffectRuntime.Get(cast.Player);
        state.Casts++;
        bool offensive = Classification.Describe(cast.Item)?.Category == "offensive_staff";
        // Echo needs an offensive staff, a counter that is a multiple of 4 (4, 8, 12…) and the
        // runic_echo perk on the item.
        cast.Echo = offensive && EffectRuntime.Count(cast.Player, "offensive_spell_cast") % 4 == 0
            && EffectRuntime.Find(cast.Item, "runic_echo") != null;
        // state.Casts was incremented just above, so reserve falls on the player's 5th, 10th, 15th
        // successful spell when the item has runic_reserve.
        cast.Reserve = state.Casts % 5 == 0 && EffectRuntime.Find(cast.Item, "runic_reserve") != null;
        // Keeps an already-built combat context for this player in step with the new echo result.
        if (CombatRuntime.Current?.Player == cast.Player) CombatRuntime.Current.Echo = cast.Echo;
        // Refunds whatever eitr was spent before success; spends after success are refunded from
        // ActualSpellCost.
        Refund(cast);
    }

    internal static void Refund(Cast cast)
    {
        if (!cast.Successful || !cast.Reserve) return;
        // Refunds only the spend not covered yet: with Spent 30 and an amount of 20, basis is 30
        // and 6 eitr comes back; if Spent later reaches 40, basis is 10 and 2 more is added.
        float basis = Mathf.Max(0f, cast.Spent - cast.RefundedBasis);
        cast.RefundedBasis = cast.Spent;
        if (basis <= 0f) return;
        var perk = EffectRuntime.Find(cast.Item, "runic_reserve");
        if (perk != null) cast.Player.AddEitr(basis * EffectRuntime.Value(perk, "amount") / 100f);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Attack), "Start")]
internal static class ManualSpellBegin
{
    private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
    {
        // Start can run again on the same Attack; removing first keeps ConditionalWeakTable.Add
        // from throwing on an existing key and drops the old cast.
        SpellEffects.Casts.Remove(__instance);
        if (character is Player player && player.IsOwner())
            SpellEffects.Casts.Add(__instance, new SpellEffects.Cast { Player = player, Item = weapon, IsSpell = __instance.m_attackEitr > 0f });
    }

    private static void Postfix(Attack __instance, bool __result)
    {
        // A rejected Start leaves no record, so no later hook treats it as a cast.
        if (!__result) SpellEffects.Casts.Remove(__instance);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class SuccessfulManualSpell
{
    /// <summary>
    /// The four paths through which an attack actually fires; the first one reached marks the cast
    /// successful.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "DoAreaAttack");
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "DoNonAttack");
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered");
    }

    private static void Prefix(Attack __instance) => SpellEffects.Successful(__instance);
}

[HarmonyLib.HarmonyPatch]
internal static class SpellCostScope
{
    internal sealed class State
    {
        internal SpellEffects.Cast? Spending;
        internal CombatRuntime.ActionContext? Combat;
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "Update");
        yield return HarmonyLib.AccessTools.Method(typeof(Attack), "FireProjectileBurst");
    }

    private static void Prefix(Attack __instance, out State __state)
    {
        __state = new State { Spending = SpellEffects.Spending, Combat = CombatRuntime.Current };
        // An untracked attack sets Spending to null, hiding any outer cast while it runs.
        SpellEffects.Spending = SpellEffects.Casts.TryGetValue(__instance, out var cast) ? cast : null;
        // The context copies the cast's fields at this moment; later stamina spends are written
        // back by ActualManualStaminaCost.
        if (cast != null) CombatRuntime.Current = new CombatRuntime.ActionContext
            { Player = cast.Player, Item = cast.Item, Echo = cast.Echo, SpentStamina = cast.StaminaSpent, WorkToken = cast.WorkToken };
    }

    private static Exception? Finalizer(Exception? __exception, State __state)
    {
        SpellEffects.Spending = __state.Spending;
        CombatRuntime.Current = __state.Combat;
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "RPC_UseEitr")]
internal static class ActualSpellCost
{
    /// <summary>
    /// -1 means the RPC is not tracked; otherwise the eitr before the spend is saved for the
    /// postfix.
    /// </summary>
    private static void Prefix(Player __instance, out float __state)
        => __state = SpellEffects.Spending?.Player == __instance && __instance.IsOwner() ? __instance.GetEitr() : -1f;

    private static void Postfix(Player __instance, float __state)
    {
        var cast = SpellEffects.Spending;
        if (__state < 0f || cast == null || cast.Player != __instance) return;
        // The real drop is counted, not the requested amount, and any rise in eitr counts as zero.
        cast.Spent += Mathf.Max(0f, __state - __instance.GetEitr());
        SpellEffects.Refund(cast);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "RPC_UseStamina")]
internal static class ActualManualStaminaCost
{
    private static void Prefix(Player __instance, out float __state)
        => __state = SpellEffects.Spending?.Player == __instance && __instance.IsOwner() ? __instance.GetStamina() : -1f;

    private static void Postfix(Player __instance, float __state)
    {
        var cast = SpellEffects.Spending;
        if (__state < 0f || cast == null || cast.Player != __instance) return;
        cast.StaminaSpent += Mathf.Max(0f, __state - __instance.GetStamina());
        // Keeps the active combat context's stamina total equal to the cast's running total.
        if (CombatRuntime.Current?.Player == __instance) CombatRuntime.Current.SpentStamina = cast.StaminaSpent;
    }
}

[HarmonyLib.HarmonyPatch]
internal static class ItemStats
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) });
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) });
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeight");
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetNonStackedWeight");
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) });
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain");
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetDrawEitrDrain");
        yield return HarmonyLib.AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime");
    }

    /// <summary>
    /// Opposing perk pairs are netted, so 10 fortified and 4 thin_plating act as 6; armor,
    /// durability, weight and block are scaled by Multiplier, while drains and loading time go
    /// through Cost.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData __instance, System.Reflection.MethodBase __originalMethod, ref float __result)
    {
        float V(string id) => EffectRuntime.Item(__instance, id);
        float value = __result;
        switch (__originalMethod.Name)
        {
            case "GetArmor":
                value *= EffectRuntime.Multiplier(V("fortified") - V("thin_plating"), float.PositiveInfinity);
                break;
            case "GetMaxDurability":
                value *= EffectRuntime.Multiplier(V("reinforced") - V("brittle"), float.PositiveInfinity);
                break;
            case "GetWeight":
            case "GetNonStackedWeight":
                value *= EffectRuntime.Multiplier(V("heavy") - V("lightweight"), float.PositiveInfinity);
                break;
            case "GetBlockPower":
                value *= EffectRuntime.Multiplier(V("duelists_guard") - V("poor_guard"), float.PositiveInfinity);
                break;
            case "GetDrawStaminaDrain":
                value = EffectRuntime.Cost(value, V("steady_aim") - V("exhausting"));
                break;
            case "GetDrawEitrDrain":
                value = EffectRuntime.Cost(value, V("eitr_efficiency") - V("runic_leak"));
                break;
            case "GetWeaponLoadingTime":
                value = EffectRuntime.Cost(value, V("rapid_reload") - V("sluggish"));
                break;
        }
        __result = value;
    }
}

[HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
internal static class ItemDamageStats
{
    /// <summary>
    /// Thread-static flag that lets callers read GetDamage without these perks applied.
    /// </summary>
    [ThreadStatic] internal static bool Suppress;

    /// <summary>
    /// Ordered after the postfix of the named Harmony id, so these perks scale the damage it
    /// returns.
    /// </summary>
    [HarmonyLib.HarmonyAfter("randyknapp.mods.epicloot")]
    private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        if (!Suppress) __result = Apply(__instance, __result);
    }

    internal static HitData.DamageTypes Apply(ItemDrop.ItemData item, HitData.DamageTypes damage)
    {
        float V(string id) => EffectRuntime.Item(item, id);
        var result = damage;
        // Taken before any scaling and without chop and pickaxe: with blunt 20, chop 10 and
        // frostbound 10, combat is 20 and frost gains 2.
        float combat = result.GetTotalDamage() - result.m_chop - result.m_pickaxe;

        float physical = EffectRuntime.Multiplier(V("razor_edge") - V("dulled"), float.PositiveInfinity);
        result.m_blunt *= physical;
        result.m_slash *= physical;
        result.m_pierce *= physical;

        float elemental = EffectRuntime.Multiplier(V("runic_potency") - V("faded_runes"), float.PositiveInfinity);
        result.m_fire *= elemental;
        result.m_frost *= elemental;
        result.m_lightning *= elemental;
        result.m_poison *= elemental;
        result.m_spirit *= elemental;

        // Added after the elemental scaling, so the converted frost and fire are not multiplied by
        // runic_potency.
        result.m_frost += combat * V("frostbound") / 100f;
        result.m_fire += combat * V("emberbound") / 100f;

        // dulled lowers both the physical and the resource multipliers.
        float resource = EffectRuntime.Multiplier(V("resource_breaker") - V("dulled"), float.PositiveInfinity);
        result.m_chop *= resource;
        result.m_pickaxe *= resource;
        return result;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class FoodStats
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // The three food totals are ref parameters, so each is scaled in place after the game sums
        // them.
        hp *= EffectRuntime.Multiplier(EffectRuntime.Sum(__instance, "vitality") - EffectRuntime.Sum(__instance, "frail"), float.PositiveInfinity);
        // work_reserve counts only from the right-hand item, on top of the player's summed
        // endurance and draining.
        stamina *= EffectRuntime.Multiplier(EffectRuntime.Sum(__instance, "endurance") - EffectRuntime.Sum(__instance, "draining")
            + EffectRuntime.Item(__instance.RightItem, "work_reserve"), float.PositiveInfinity);
        eitr *= EffectRuntime.Multiplier(EffectRuntime.Sum(__instance, "runic_reservoir"), float.PositiveInfinity);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
internal static class CarryStats
{
    private static void Postfix(Player __instance, ref float __result)
    {
        __result *= EffectRuntime.Multiplier(EffectRuntime.Sum(__instance, "haulers_strength") - EffectRuntime.Sum(__instance, "burdened")
            + TailoredWork.Carry(__instance), float.PositiveInfinity);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class RegenerationStats
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] { "ModifyHealthRegen", "ModifyStaminaRegen", "ModifyEitrRegen" }
            .Select(name => HarmonyLib.AccessTools.Method(typeof(SEMan), name));

    /// <summary>
    /// __0 is the regen value that the SEMan method modifies by ref.
    /// </summary>
    private static void Postfix(Character ___m_character, System.Reflection.MethodBase __originalMethod, ref float __0)
    {
        if (___m_character is not Player player) return;
        float Sum(string id) => EffectRuntime.Sum(player, id);
        var state = EffectRuntime.Get(player);
        float bonus = 0f;
        switch (__originalMethod.Name)
        {
            case "ModifyHealthRegen":
                bonus = Sum("recovery") - Sum("slow_mending");
                // Time since LastDamage gates these: calm_heart after 8 seconds and norns_respite
                // after 12, both applying together from 12 seconds.
                if (Time.time - state.LastDamage >= 8f)
                    bonus += EffectRuntime.Value(EffectRuntime.Strongest(player, "calm_heart"), "amount");
                if (Time.time - state.LastDamage >= 12f)
                    bonus += EffectRuntime.Value(EffectRuntime.Strongest(player, "norns_respite"), "amount");
                if (player.GetHealthPercentage() < 0.5f)
                    bonus += EffectRuntime.Value(EffectRuntime.Strongest(player, "patient_recovery"), "amount");
                break;
            case "ModifyStaminaRegen":
                bonus = Sum("second_wind") - Sum("tiring") + TailoredWork.StaminaRegen(player);
                if (player.GetStaminaPercentage() < 0.4f)
                    bonus += EffectRuntime.Value(EffectRuntime.Strongest(player, "deep_breath"), "amount");
                if (player.GetHealthPercentage() > 0.8f)
                    bonus += EffectRuntime.Value(EffectRuntime.Strongest(player, "travelers_vigor"), "amount");
                break;
            case "ModifyEitrRegen":
                bonus = Sum("runic_flow");
                break;
        }
        __0 *= EffectRuntime.Multiplier(bonus, float.PositiveInfinity);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class StaminaAndFallCosts
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[]
        {
            "ModifyRunStaminaDrain", "ModifyJumpStaminaUsage", "ModifyAttackStaminaUsage", "ModifyBlockStaminaUsage",
            "ModifyDodgeStaminaUsage", "ModifySwimStaminaUsage", "ModifySneakStaminaUsage", "ModifyFallDamage"
        }.Select(name => HarmonyLib.AccessTools.Method(typeof(SEMan), name));

    /// <summary>
    /// __1 is the second argument of the SEMan method, the cost or fall damage being modified by
    /// ref.
    /// </summary>
    private static void Postfix(Character ___m_character, System.Reflection.MethodBase __originalMethod, ref float __1)
    {
        if (___m_character is not Player player) return;
        float Sum(string id) => EffectRuntime.Sum(player, id);
        // exhausting raises every stamina cost here; fall damage replaces the reduction and
        // ignores it.
        float reduction = -Sum("exhausting");
        switch (__originalMethod.Name)
        {
            case "ModifyRunStaminaDrain":
                reduction += Sum("tireless");
                break;
            case "ModifyJumpStaminaUsage":
                reduction += Sum("springstep");
                break;
            case "ModifyAttackStaminaUsage":
                reduction += Sum("efficient_strikes") + Sum("efficient_labor") + TailoredWork.WorkCost(player, player.RightItem)
                    + MeleeExpansionEffects.AttackCostReduction(player);
                break;
            case "ModifyBlockStaminaUsage":
                reduction += Sum("efficient_guard") - GuardExpansionEffects.BlockCostPenalty(player);
                break;
            case "ModifyDodgeStaminaUsage":
                // NextDodgeReduction is cleared by DodgeTrigger when a dodge starts, so it applies
                // to one dodge.
                reduction += Sum("nimble") + EffectRuntime.Get(player).NextDodgeReduction + MeleeExpansionEffects.DodgeCostReduction(player);
                break;
            case "ModifySwimStaminaUsage":
                reduction += Sum("riverstride");
                break;
            case "ModifySneakStaminaUsage":
                reduction += Sum("quiet_steps");
                break;
            case "ModifyFallDamage":
                reduction = Sum("soft_landing");
                break;
        }
        __1 = EffectRuntime.Cost(__1, reduction);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "UpdateWalking")]
internal static class MovementStats
{
    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Each of the four speed fields must be loaded exactly once; otherwise the method is left
        // unchanged with a warning.
        if (Speeds.Any(field => code.Count(i => i.opcode == OpCodes.Ldfld && object.Equals(i.operand, field)) != 1))
        {
            Plugin.LogWarning("Movement perks are disabled: this game's walking-speed calculation is unsupported.");
            return code;
        }

        var patched = new List<HarmonyLib.CodeInstruction>();
        foreach (var instruction in code)
        {
            patched.Add(instruction);
            // After the ldfld the speed sits on the stack; loading the Character and calling Speed
            // replaces it with the scaled value.
            if (instruction.opcode == OpCodes.Ldfld && Speeds.Contains(instruction.operand as System.Reflection.FieldInfo))
            {
                patched.Add(new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0));
                patched.Add(new HarmonyLib.CodeInstruction(OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(MovementStats), nameof(Speed))));
            }
        }
        return patched;
    }

    internal static float Speed(float baseline, Character character)
    {
        if (character is not Player player) return baseline;
        var state = EffectRuntime.Get(player);
        // The timed Speed bonus counts only while SpeedUntil is still ahead of the current time.
        float bonus = EffectRuntime.Sum(player, "fleetfoot") - EffectRuntime.Sum(player, "restrictive")
            + (state.SpeedUntil > Time.time ? state.Speed : 0f) + TailoredWork.RecentValue(player, "work_stride");
        // A NaN bonus leaves the game's speed unchanged.
        if (float.IsNaN(bonus)) return baseline;
        // Movement, unlike most stats here, passes a configured limit to Multiplier.
        return baseline * EffectRuntime.Multiplier(bonus, (float)EffectRuntime.Limits.MovementSpeedPercent);
    }

    private static readonly System.Reflection.FieldInfo[] Speeds =
    {
        HarmonyLib.AccessTools.Field(typeof(Character), "m_speed"),
        HarmonyLib.AccessTools.Field(typeof(Character), "m_walkSpeed"),
        HarmonyLib.AccessTools.Field(typeof(Character), "m_runSpeed"),
        HarmonyLib.AccessTools.Field(typeof(Character), "m_crouchSpeed"),
    };
}

[HarmonyLib.HarmonyPatch(typeof(Attack), "GetAttackEitr", typeof(Character), typeof(ItemDrop.ItemData))]
internal static class EitrCost
{
    private static void Postfix(ItemDrop.ItemData weapon, ref float __result)
    {
        __result = EffectRuntime.Cost(__result, EffectRuntime.Item(weapon, "eitr_efficiency") - EffectRuntime.Item(weapon, "runic_leak"));
    }
}

[HarmonyLib.HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
internal static class BowDraw
{
    private static void Postfix(Humanoid __instance, ref float __result)
    {
        var weapon = __instance.GetCurrentWeapon();
        // Clamp01 keeps the draw percentage between 0 and 1 after scaling.
        __result = Mathf.Clamp01(__result * EffectRuntime.Multiplier(
            EffectRuntime.Item(weapon, "quick_draw") - EffectRuntime.Item(weapon, "sluggish"),
            (float)EffectRuntime.Limits.AttackSpeedPercent));
    }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
internal static class AnimationSpeed
{
    private static void Prefix(Character ___m_character, ref float speedScale)
    {
        if (___m_character is not Player player) return;
        var weapon = player.GetCurrentWeapon();
        var state = EffectRuntime.Get(player);
        float bonus = EffectRuntime.Item(weapon, "quickstrike") + EffectRuntime.Item(weapon, "swift_labor") - EffectRuntime.Item(weapon, "sluggish");
        bonus += MeleeExpansionEffects.AnimationSpeedBonus(player, weapon) + RangedExpansionEffects.AnimationSpeedBonus(player, weapon);
        // Momentum counts only before MomentumUntil and only on a weapon with runic_momentum.
        if (state.MomentumUntil > Time.time && EffectRuntime.Find(weapon, "runic_momentum") != null)
            bonus += state.Momentum;
        speedScale *= EffectRuntime.Multiplier(bonus, (float)EffectRuntime.Limits.AttackSpeedPercent);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Attack), "Start")]
internal static class AttackReach
{
    private sealed class Original
    {
        internal float Range;
    }

    private static readonly ConditionalWeakTable<Attack, Original> Values = new();

    private static void Prefix(Attack __instance, ItemDrop.ItemData weapon)
    {
        // The range is stored on the first Start only, so repeated Starts do not compound: a range
        // of 2 with +50% gives 3 every time, never 4.5.
        var original = Values.GetValue(__instance, attack => new Original { Range = attack.m_attackRange });
        __instance.m_attackRange = original.Range * EffectRuntime.Multiplier(
            EffectRuntime.Item(weapon, "extended_reach") - EffectRuntime.Item(weapon, "short_reach"), float.PositiveInfinity);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "GetBuildStamina")]
internal static class BuildStamina
{
    private static void Postfix(Player __instance, ref float __result)
    {
        var item = __instance.RightItem;
        // The garden discount applies only in the frame ToolEffects stamped in DiscountFrame.
        float garden = ToolEffects.DiscountFrame == Time.frameCount ? ToolEffects.GardenReduction * 100f : 0f;
        __result = EffectRuntime.Cost(__result, EffectRuntime.Item(item, "efficient_labor") + ToolPerks.PlantingCost(__instance, item) + garden
            - EffectRuntime.Sum(__instance, "exhausting") + TailoredWork.WorkCost(__instance, item) + ToolPerks.ActionCost(__instance, item));
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class BuildReach
{
    private static void Prefix(Player __instance, out Vector2? __state)
    {
        // The original distance and delay are saved here and restored in the finalizer, so the
        // scaling lasts only for this call.
        __state = new Vector2(__instance.m_maxPlaceDistance, __instance.m_placeDelay);
        var item = __instance.RightItem;
        var state = EffectRuntime.Get(__instance);
        __instance.m_maxPlaceDistance *= EffectRuntime.Multiplier(EffectRuntime.Item(item, "builders_reach")
            + EffectRuntime.Item(item, "extended_reach") - EffectRuntime.Item(item, "short_reach"), float.PositiveInfinity);
        float speed = EffectRuntime.Item(item, "swift_labor") - EffectRuntime.Item(item, "sluggish")
            + (state.MomentumUntil > Time.time ? state.Momentum : 0f);
        // Dividing by the speed multiplier shortens the delay between placements as the bonus
        // grows.
        __instance.m_placeDelay /= EffectRuntime.Multiplier(speed, (float)EffectRuntime.Limits.AttackSpeedPercent);
    }

    /// <summary>
    /// A void finalizer does not swallow exceptions; it only restores the fields on either path.
    /// </summary>
    private static void Finalizer(Player __instance, Vector2? __state)
    {
        if (!__state.HasValue) return;
        __instance.m_maxPlaceDistance = __state.Value.x;
        __instance.m_placeDelay = __state.Value.y;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class DodgeTrigger
{
    /// <summary>
    /// Saving whether a dodge was already running lets the postfix act only when a new dodge
    /// starts.
    /// </summary>
    private static void Prefix(Player __instance, out bool __state) => __state = __instance.InDodge();

    private static void Postfix(Player __instance, bool __state)
    {
        if (__state || !__instance.InDodge() || !__instance.IsOwner()) return;
        // The one-dodge cost reduction is cleared before EffectRuntime.Dodge runs for the new
        // dodge.
        EffectRuntime.Get(__instance).NextDodgeReduction = 0f;
        EffectRuntime.Dodge(__instance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "UseStamina")]
internal static class StaminaTrigger
{
    /// <summary>
    /// Every stamina use passes through EffectRuntime.TickStamina, with no owner check here.
    /// </summary>
    private static void Postfix(Player __instance) => EffectRuntime.TickStamina(__instance);
}
