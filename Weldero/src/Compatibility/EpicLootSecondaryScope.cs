/*
 * Clears CombatRuntime.Current while either of two reflected damage methods runs, then restores
 * the saved context. Prepare checks only the first type, while TargetMethods yields both. Because
 * the restore is a Harmony Finalizer, the context comes back even when the target throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using Weldero.Effects;

namespace Weldero.Compatibility;

[HarmonyPatch]
internal static class EpicLootSecondaryScope
{
    private static bool Prepare() => AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch") != null;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch"), "PostDamagePatch");
        yield return AccessTools.Method(AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterRpcDamagePatch"), "Prefix");
    }

    internal sealed class Scope { internal CombatRuntime.ActionContext Context; }
    private static void Prefix(out Scope __state)
    {
        __state = new Scope { Context = CombatRuntime.Current };
        CombatRuntime.Current = null;
    }

    private static void Finalizer(Scope __state) { if (__state != null) CombatRuntime.Current = __state.Context; }
}
