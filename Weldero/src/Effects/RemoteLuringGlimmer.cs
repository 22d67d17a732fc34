/*
 * Raises the reach of fishing floats that are not in TailoredFishing.Casts, before each IsInWater
 * check, by one plus the luring_glimmer perk value, clamped to 0–150, over 100.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Weldero.Effects;

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.IsInWater))]
internal static class RemoteLuringGlimmer
{
    private sealed class NativeRange { internal float Value; }
    private static readonly ConditionalWeakTable<FishingFloat, NativeRange> Ranges = new();

    static void Prefix(FishingFloat __instance)
    {
        if (TailoredFishing.Casts.TryGetValue(__instance, out _))
        {
            return;
        }
        // Each float's first range is cached, so repeated checks rescale from it instead of
        // compounding.
        var native = Ranges.GetValue(__instance, f => new() { Value = f.m_range });
        __instance.m_range =
            native.Value
            * (
                1 + Mathf.Clamp(ToolPerks.Value(ToolPerks.World(__instance), "luring_glimmer"), 0, 150)
                    / 100
            );
    }
}
