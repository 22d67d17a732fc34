/*
 * Links tool perks to two optional plugins, found by GUID through the BepInEx chainloader. Inspect
 * runs once and caches reflection handles only for the exact plugin versions it accepts; Install
 * then patches each plugin's helper when its handle is present. For the DirtyHoe plugin, its
 * pending radius delta is moved into the current tool placement as a manual brush while
 * TerrainOp.Awake runs. The delta is zeroed while approved settings are applied in
 * TerrainComp.InternalDoOperation, and restored afterward in both cases. For the AreaRepair
 * plugin, its RepairEach helper is rewritten so durability writes pass through DurabilityLoss.Set.
 */
#nullable enable

using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects;

internal static class ToolModInterop
{
    internal const string DirtyHoe = "MagicMike.MyDirtyHoe";
    internal const string AreaRepair = "Azumatt.AzuAreaRepair";
    internal const string BuildCamera = "Azumatt.BuildCameraCHE";
    internal const string PlantEverything = "advize.PlantEverything";
    /// <summary>
    /// Cached handles filled by Inspect; any of them stays null when its plugin is absent or the
    /// version isn't accepted.
    /// </summary>
    static FieldInfo? deltaField;
    static MethodInfo? resetKey;
    static MethodInfo? wireDelta;
    static object? areaEnabled;
    static bool inspected;
    /// <summary>
    /// One value per thread, set and cleared by RepairScopePatch around Player.Repair.
    /// </summary>
    [ThreadStatic]
    internal static Player? AreaRepairPlayer;

    /// <summary>
    /// Safe to call repeatedly: the work runs only on the first call, and later calls return at
    /// once.
    /// </summary>
    internal static void Inspect()
    {
        if (inspected) return;
        inspected = true;
        if (Chainloader.PluginInfos.TryGetValue(DirtyHoe, out var hoeInfo))
        {
            // Only the two listed hoe versions are bound; any other version leaves every hoe
            // handle null.
            if (hoeInfo.Metadata.Version == new System.Version(2, 0, 6) || hoeInfo.Metadata.Version == new System.Version(2, 1, 1))
            {
                var type = hoeInfo.Instance.GetType();
                deltaField = AccessTools.Field(type, "lastTotalDelta");
                resetKey = AccessTools.Method(type, "GetToolModKey");
                if (hoeInfo.Metadata.Version == new System.Version(2, 1, 1))
                {
                    wireDelta = FindHoeWireDelta(type);
                    // For the second version the wire helper is required, and without it all hoe
                    // handles are cleared, so HoeAvailable reports false.
                    if (wireDelta is null)
                    {
                        wireDelta = null;
                        deltaField = null;
                        resetKey = null;
                        Plugin.LogWarning("MyDirtyHoe 2.1.1 brush integration unavailable: verified wire helper was not found.");
                    }
                }
            }
        }
        if (Chainloader.PluginInfos.TryGetValue(AreaRepair, out var repairInfo) && repairInfo.Metadata.Version == new System.Version(1, 1, 7))
        {
            // Keeps the plugin's static EnableAreaRepair value as an object; AreaEnabled checks
            // its type later.
            areaEnabled = AccessTools.Field(repairInfo.Instance.GetType(), "EnableAreaRepair")?.GetValue(null);
        }
    }
    static MethodInfo? FindHoeWireDelta(Type pluginType)
    {
        var patchesType = pluginType.Assembly.GetType("MyDirtyHoe.Radius_Patches");
        const string name = "DeltaOf";
        var method = patchesType == null ? null : AccessTools.Method(patchesType, name, [typeof(TerrainOp)]);
        // Accepted only if the method is static, takes a TerrainOp and returns a float.
        return method is { IsStatic: true, ReturnType: Type result } && result == typeof(float) ? method : null;
    }
    internal static void Install(Harmony harmony)
    {
        Inspect();
        if (wireDelta is not null)
            harmony.Patch(wireDelta, prefix: new(typeof(ToolModInterop), nameof(ApprovedHoeWireDelta)));
        if (areaEnabled is not null && Chainloader.PluginInfos.TryGetValue(AreaRepair, out var info))
        {
            var type = info.Instance.GetType().Assembly.GetType("AzuAreaRepair.PlayerRepairPatch");
            var method = type == null ? null : AccessTools.Method(type, "RepairEach");
            if (method is null)
                Plugin.LogWarning("AzuAreaRepair durability integration unavailable: verified helper was not found.");
            else
                harmony.Patch(method, transpiler: new(typeof(ToolModInterop), nameof(AreaDurability)));
        }
    }
    /// <summary>
    /// For operations whose settings are approved, the plugin's delta helper returns 0 and the
    /// original is skipped; all other operations fall through to it.
    /// </summary>
    static bool ApprovedHoeWireDelta(TerrainOp placed, ref float __result)
    {
        if (!placed || placed.m_settings is null || !TerrainToolStyle.ApprovedSettings.TryGetValue(placed.m_settings, out _))
            return true;
        __result = 0f;
        return false;
    }
    /// <summary>
    /// Turns each store to ItemData.m_durability into a call to DurabilityLoss.Set; the item and
    /// value already on the stack for the store become the call's arguments.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> AreaDurability(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var durability = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, durability))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(DurabilityLoss), nameof(DurabilityLoss.Set));
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// Requires the delta field and at least one live Harmony patch registered under the plugin's
    /// id.
    /// </summary>
    internal static bool HoeAvailable { get { Inspect(); return deltaField is not null && Harmony.HasAnyPatches(DirtyHoe); } }
    /// <summary>
    /// The delta lives in a static field. Reading it gives 0 and writing it does nothing when the
    /// field wasn't bound.
    /// </summary>
    internal static float HoeDelta { get { Inspect(); return deltaField is null ? 0f : (float)deltaField.GetValue(null); } set { Inspect(); deltaField?.SetValue(null, value); } }
    internal static bool ResettingTerrain
    {
        get
        {
            if (!HoeAvailable || resetKey is null)
                return false;
            // A key of None counts as not resetting.
            var key = (KeyCode)resetKey.Invoke(null, null)!;
            return key != KeyCode.None && Input.GetKey(key);
        }
    }
    internal static bool AreaEnabled(Player player)
    {
        Inspect();
        // True only when the config entry's value reads exactly "On" and the player is in repair
        // mode.
        if (areaEnabled is BepInEx.Configuration.ConfigEntryBase entry && string.Equals(entry.BoxedValue?.ToString(), "On", StringComparison.Ordinal))
            return player.InRepairMode();
        return false;
    }
    /// <summary>
    /// Returns a copy, so the original settings are never changed. Each enabled operation's radius
    /// grows by delta, with a floor of 0.05: a level radius of 1 and a delta of -2 gives 0.05.
    /// </summary>
    internal static TerrainOp.Settings AddManualBrush(TerrainOp.Settings original, float delta)
    {
        var settings = (TerrainOp.Settings)ToolPerks.Memberwise.Invoke(original, null)!;
        if (settings.m_level) settings.m_levelRadius = Mathf.Max(0.05f, settings.m_levelRadius + delta);
        if (settings.m_raise) settings.m_raiseRadius = Mathf.Max(0.05f, settings.m_raiseRadius + delta);
        if (settings.m_smooth) settings.m_smoothRadius = Mathf.Max(0.05f, settings.m_smoothRadius + delta);
        if (settings.m_paintCleared) settings.m_paintRadius = Mathf.Max(0.05f, settings.m_paintRadius + delta);
        return settings;
    }
}

[HarmonyPatch(typeof(TerrainOp), "Awake")]
internal static class DirtyHoeOperationScope
{
    /// <summary>
    /// Takes the delta before the DirtyHoe plugin's own Awake patch can read it.
    /// </summary>
    [HarmonyPriority(Priority.First), HarmonyBefore("MagicMike.MyDirtyHoe")]
    static void Prefix(TerrainOp __instance, out State? __state)
    {
        __state = null;
        // Acts only during a tool placement with a brush style, while terrain ops are enabled, the
        // hoe is bound, and its reset key isn't held.
        if (ToolPerks.Current is not { } perk || TerrainOp.m_forceDisableTerrainOps
            || !ToolModInterop.HoeAvailable || ToolModInterop.ResettingTerrain
            || !TerrainToolStyle.HasBrush(ItemFate.Read(perk.Tool)))
            return;
        var delta = ToolModInterop.HoeDelta;
        // Non-finite deltas, or deltas larger than 64 in size, are left with the plugin and not
        // moved.
        if (float.IsNaN(delta) || float.IsInfinity(delta) || Mathf.Abs(delta) > 64f)
            return;
        // Saves the previous manual-brush values so the finalizer can restore them for nested or
        // repeated operations.
        __state = new State { Delta = delta, Scope = perk, Previous = perk.ManualBrushDelta, WasManual = perk.HasManualBrush };
        perk.HasManualBrush = true;
        perk.ManualBrushDelta = delta;
        // The operation gets its own copy of the settings, so later brush edits to it don't reach
        // the shared instance.
        __instance.m_settings = (TerrainOp.Settings)ToolPerks.Memberwise.Invoke(__instance.m_settings, null)!;
        // The plugin's pending delta is zeroed so its own handling doesn't apply it a second time.
        ToolModInterop.HoeDelta = 0f;
    }
    /// <summary>
    /// Restores the plugin's delta and the placement's brush state even when Awake throws.
    /// </summary>
    static Exception? Finalizer(Exception? __exception, State? __state)
    {
        if (__state is not null)
        {
            ToolModInterop.HoeDelta = __state.Delta;
            __state.Scope.ManualBrushDelta = __state.Previous;
            __state.Scope.HasManualBrush = __state.WasManual;
        }
        return __exception;
    }
    internal sealed class State { internal float Delta, Previous; internal ToolPerks.Placement Scope = null!; internal bool WasManual; }
}

[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.InternalDoOperation))]
internal static class DirtyHoeReceiverScope
{
    /// <summary>
    /// While approved settings are applied, the plugin's delta is held at 0 and then restored.
    /// </summary>
    static void Prefix(TerrainOp.Settings modifier, out State? __state)
    {
        __state = null;
        if (!ToolModInterop.HoeAvailable || !TerrainToolStyle.ApprovedSettings.TryGetValue(modifier, out _))
            return;
        __state = new State { Delta = ToolModInterop.HoeDelta };
        ToolModInterop.HoeDelta = 0f;
    }
    static Exception? Finalizer(Exception? __exception, State? __state)
    {
        if (__state is not null) ToolModInterop.HoeDelta = __state.Delta;
        return __exception;
    }
    internal sealed class State { internal float Delta; }
}
