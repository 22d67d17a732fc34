/*
 * Finds every method on Attack, Humanoid, Player and FishingFloat whose IL stores to
 * ItemData.m_durability, and turns each of those stores into a call to Set. Set passes increases
 * through unchanged. For a decrease, it first rolls the item's eternal_temper chance, which can
 * cancel the loss. Otherwise it scales the loss by TailoredWork.Wear.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Weldero.Effects;

[HarmonyPatch]
static class DurabilityLoss
{
    static readonly FieldInfo Field = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[] { typeof(Attack), typeof(Humanoid), typeof(Player), typeof(FishingFloat) }
        .SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(WritesDurability);
    static bool WritesDurability(MethodInfo method)
    {
        var il = method.GetMethodBody()?.GetILAsByteArray(); if (il == null) return false;
        for (var i = 0; i + 4 < il.Length; i++) if (il[i] == OpCodes.Stfld.Value && BitConverter.ToInt32(il, i + 1) == Field.MetadataToken) return true;
        return false;
    }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, Field))
            {
                // The stack before stfld holds the item and then the value, which matches Set's
                // two parameters in order, so only the opcode and operand need to change.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(DurabilityLoss), nameof(Set));
            }
            yield return instruction;
        }
    }
    public static void Set(ItemDrop.ItemData item, float value)
{
    if (value < item.m_durability)
    {
        if (EffectRuntime.Chance(EffectRuntime.Item(item, "eternal_temper"))) return;
        // Example: durability 100 and an incoming value of 90 give a loss of 10. If Wear scales it
        // to 15, the stored value is 85.
        value = item.m_durability - TailoredWork.Wear(item, item.m_durability - value);
    }
    item.m_durability = value;
}
}
