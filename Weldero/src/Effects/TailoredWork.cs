/*
 * Tracks consecutive successful uses of the same tool per player and turns tool perks into effects
 * on stamina costs, stamina regen, durability, carried supply weight, supply pickup and equip
 * time. Success updates the chain counters and fires periodic perks on every 3rd, 6th, 8th and
 * 10th success. WorkCost, RecentValue and Carry read that state only while the same tool is still
 * in the right hand within a time window. Transpilers reroute the placement stamina checks to
 * CanAfford and feed equip durations through ApplyDuration. PullSupplies moves nearby supply drops
 * toward the player, either as a perk pulse or from the throttled auto-pickup postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects;

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
static class TailoredWorkAffordability
{
    internal static bool CanAfford(Player player, float nativeCost, bool remove)
    {
        ItemDrop.ItemData held = ToolEffects.Held(player);
        // When the local-player check fails or the held item has no build pieces, the native cost
        // is checked unchanged.
        if (!ToolPerks.Local(player) || held?.m_shared.m_buildPieces == null) return player.HaveStamina(nativeCost);
        // Kind records "remove" or the selected piece's kind before GetBuildCost is invoked by
        // reflection to get the adjusted cost.
        ToolPerks.Kind(player, remove ? "remove" : ToolPerks.PieceKind(player.GetSelectedPiece()));
        float adjusted = (float)ToolEffects.GetBuildCost.Invoke(player, null);
        return player.HaveStamina(adjusted * Game.m_staminaRate);
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var haveStamina = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
        var rawCost = AccessTools.Field(typeof(Attack), nameof(Attack.m_attackStamina));
        // The search starts at 1 so code[i - 1] always exists. It matches HaveStamina calls whose
        // argument was just loaded from Attack.m_attackStamina.
        int[] checks = Enumerable.Range(1, Math.Max(0, code.Count - 1)).Where(i => code[i].Calls(haveStamina) && code[i - 1].opcode == OpCodes.Ldfld && Equals(code[i - 1].operand, rawCost)).ToArray();
        // Exactly two matches are required; any other count returns the method unchanged.
        if (checks.Length != 2) { Plugin.LogWarning("Tool perk affordability disabled: native placement stamina checks changed."); return code; }
        // Walking backwards keeps earlier indices valid after each Insert. The copied instruction
        // keeps the original's labels, so existing jumps land on the new bool argument. The first
        // check gets remove = true and the second gets false, and CanAfford receives (player,
        // cost, remove).
        for (int n = checks.Length - 1; n >= 0; n--) { int i = checks[n]; var arg = new CodeInstruction(code[i]) { opcode = n == 0 ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0, operand = null }; code[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TailoredWorkAffordability), nameof(CanAfford))); code.Insert(i, arg); }
        return code;
    }
}

static class TailoredWork
{
    /// <summary>
    /// Last starts at -1000 so the 8 and 10 second windows are closed before any work is done.
    /// </summary>
    sealed class State { internal ItemDrop.ItemData Tool; internal float Last = -1000, CarryUntil, Carry; internal int Chain, Total, TranceCharges; internal float Trance; }
    static readonly ConditionalWeakTable<Player, State> States = new();
    static readonly FieldInfo RegenTimer = AccessTools.Field(typeof(Player), "m_staminaRegenTimer"), AutoPickup = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
    static float NextPickup;
    static State Get(Player p) => States.GetValue(p, _ => new());
    /// <summary>
    /// RecentValue and Carry require the same ItemData instance to still be in the right hand.
    /// </summary>
    static bool Recent(Player p, State s) => ReferenceEquals(s.Tool, p.RightItem) && Time.time - s.Last <= 8;
    internal static float RecentValue(Player p, string id) { var s = Get(p); return Recent(p, s) ? EffectRuntime.Item(s.Tool, id) : 0; }
    internal static float StaminaRegen(Player p) => RecentValue(p, "work_breath") - RecentValue(p, "short_breath");
    internal static float Carry(Player p) { var s = Get(p); return ReferenceEquals(s.Tool, p.RightItem) && s.CarryUntil > Time.time ? s.Carry : 0; }
    internal static float WorkCost(Player p, ItemDrop.ItemData tool)
    {
        var s = Get(p); if (tool == null || !ReferenceEquals(s.Tool, tool) || Time.time - s.Last > 10) return 0;
        // Example: a chain of 3 with measured_work 10, plus a trance value of 5 with charges left,
        // gives 15.
        return (s.Chain >= 3 ? EffectRuntime.Item(tool, "measured_work") : 0) + (s.TranceCharges > 0 ? s.Trance : 0);
    }
    /// <summary>
    /// Example: tool_care 50 and rough_care 0 give a factor of 0.5. The factor is clamped between
    /// 0.2 and 3.
    /// </summary>
    internal static float Wear(ItemDrop.ItemData tool, float delta) => delta * Mathf.Clamp(1 + (EffectRuntime.Item(tool, "rough_care") - EffectRuntime.Item(tool, "tool_care")) / 100, .2f, 3);
    internal static void Success(Player p, ItemDrop.ItemData tool, float spent)
    {
        // The chain and trance charges reset on a tool change or after a gap of more than 10
        // seconds. Total is never reset and drives the modulo perks below.
        if (!p.IsOwner()) return; var s = Get(p); if (!ReferenceEquals(s.Tool, tool) || Time.time - s.Last > 10) { s.Chain = 0; s.TranceCharges = 0; } s.Tool = tool; s.Last = Time.time; s.Chain++; s.Total++;
        if (s.TranceCharges > 0) s.TranceCharges--;
        // Example: work_recovery 40 multiplies the remaining regen delay by 0.6. The factor never
        // drops below 0.15.
        float recovery = EffectRuntime.Item(tool, "work_recovery"); if (recovery > 0) RegenTimer.SetValue(p, (float)RegenTimer.GetValue(p) * Mathf.Max(.15f, 1 - recovery / 100));
        // Rhythmic work skips Activate and raises Activated directly, refunding a share of the
        // stamina spent.
        var rhythm = EffectRuntime.Find(tool, "rhythmic_work"); if (s.Total % 3 == 0 && spent > 0 && rhythm != null) { p.AddStamina(spent * EffectRuntime.Value(rhythm) / 100); EffectRuntime.Activated?.Invoke(p, rhythm.Id); }
        var trance = EffectRuntime.Find(tool, "craftsman_trance"); if (s.Total % 6 == 0 && EffectRuntime.Activate(p, trance)) { s.Trance = EffectRuntime.Value(trance); s.TranceCharges = 3; }
        if (s.Total % 8 == 0)
        {
            var wind = EffectRuntime.Find(tool, "field_second_wind"); if (EffectRuntime.Activate(p, wind)) p.AddStamina(p.GetMaxStamina() * EffectRuntime.Value(wind) / 100);
            var carry = EffectRuntime.Find(tool, "steady_supplies"); if (EffectRuntime.Activate(p, carry)) { s.Carry = EffectRuntime.Value(carry); s.CarryUntil = Time.time + 12; }
            var couriers = EffectRuntime.Find(tool, "tool_courier"); if (EffectRuntime.Activate(p, couriers)) PullSupplies(p, EffectRuntime.Value(couriers), true);
        }
        // This restores a share of the missing durability. Example: max 200, current 100 and a
        // value of 25 give 125.
        if (s.Total % 10 == 0 && tool.m_shared.m_useDurability) { var repair = EffectRuntime.Find(tool, "repairing_touch"); if (EffectRuntime.Activate(p, repair)) { float max = tool.GetMaxDurability(); tool.m_durability = Mathf.Min(max, tool.m_durability + (max - tool.m_durability) * EffectRuntime.Value(repair) / 100); } }
    }
    internal static bool IsSupply(ItemDrop.ItemData item) => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Fish || Classification.PrefabName(item).IndexOf("bait", StringComparison.OrdinalIgnoreCase) >= 0;
    internal static void PullSupplies(Player p, float radius, bool pulse)
    {
        // Nothing happens unless the radius exceeds the native auto-pickup range.
        if (!p.IsOwner() || p.IsTeleporting() || !(bool)AutoPickup.GetValue(p) || radius <= p.m_autoPickupRange) return;
        // A pulse moves up to 24 drops and a passive pull up to 8. The seen set stops a drop with
        // several colliders from being counted twice.
        int remaining = pulse ? 24 : 8; var seen = new HashSet<ItemDrop>(); Vector3 center = p.transform.position + Vector3.up;
        foreach (var collider in Physics.OverlapSphere(center, Mathf.Min(32, radius), LayerMask.GetMask("item")))
        {
            var item = collider.attachedRigidbody ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (!item || !seen.Add(item) || !item.m_autoPickup || item.IsPiece() || item.InTar() || !IsSupply(item.m_itemData)) continue;
            // A drop this client cannot pick up is only asked for ownership and skipped for this
            // pass.
            if (!item.CanPickup(true)) { item.RequestOwn(); continue; }
            // Drops that would not fit in the inventory or would exceed the carry weight are left
            // where they are.
            if (!p.GetInventory().CanAddItem(item.m_itemData) || p.GetInventory().GetTotalWeight() + item.m_itemData.GetWeight() > p.GetMaxCarryWeight()) continue;
            // A pulse can cover the whole 32-unit search radius in one step, while a passive pull
            // moves a drop 3.75 units per call.
            item.transform.position = Vector3.MoveTowards(item.transform.position, center, pulse ? 32 : 3.75f);
            if (--remaining == 0) break;
        }
    }
    internal static void Pickup(Player p, bool enabled)
    {
        // NextPickup is static, so this limits passive pulls to once every 0.25 seconds across all
        // players.
        if (!enabled || Time.time < NextPickup) return; NextPickup = Time.time + .25f;
        float senses = EffectRuntime.Item(p.RightItem, "supply_sense"); if (senses > 0) PullSupplies(p, p.m_autoPickupRange * (1 + senses / 100), false);
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
static class WorkSupplyPickup { static void Postfix(Player __instance, bool ___m_enableAutoPickup) => TailoredWork.Pickup(__instance, ___m_enableAutoPickup); }

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
static class WorkMaterialWeight
{
    static void Postfix(Inventory __instance, ref float __result)
    {
        // Only the local player's own inventory is adjusted.
        Player player = Player.m_localPlayer; if (!player || player.GetInventory() != __instance) return;
        var tool = player.RightItem; float net = EffectRuntime.Item(tool, "overpacked") - EffectRuntime.Item(tool, "pack_frame"); if (net == 0) return;
        float supplies = __instance.GetAllItems().Where(TailoredWork.IsSupply).Sum(i => i.GetWeight());
        // Only the weight of supply items is rescaled by the Multiplier factor, and the total is
        // floored at 0.
        __result = Mathf.Max(0, __result + supplies * (EffectRuntime.Multiplier(net, float.PositiveInfinity) - 1));
    }
}
[HarmonyPatch]
static class WorkToolEquip
{
    static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(Player), nameof(Player.QueueEquipAction)); yield return AccessTools.Method(typeof(Player), nameof(Player.QueueUnequipAction)); }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var field = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_equipDuration));
        foreach (var instruction in instructions)
        {
            yield return instruction;
            // After m_equipDuration is loaded, the item argument is pushed and ApplyDuration
            // replaces the duration on the stack with the adjusted value.
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field)) { yield return new CodeInstruction(OpCodes.Ldarg_1); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(WorkToolEquip), nameof(ApplyDuration))); }
        }
    }
    public static float Duration(ItemDrop.ItemData item) => ApplyDuration(item.m_shared.m_equipDuration, item);
    /// <summary>
    /// Tool grace and fumbling offset each other before EffectRuntime.Cost applies the net value.
    /// </summary>
    public static float ApplyDuration(float duration, ItemDrop.ItemData item) => EffectRuntime.Cost(duration, EffectRuntime.Item(item, "tool_grace") - EffectRuntime.Item(item, "fumbling"));
}
