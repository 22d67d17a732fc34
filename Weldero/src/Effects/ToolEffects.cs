/*
 * Adds two tool perks on top of the game's building code, using reflection handles to private
 * Player and Humanoid members. Repair pulse: RepairScopePatch records the local player and tool
 * for the span of Player.Repair. Each successful WearNTear.Repair then calls RepairNeighbors,
 * which repairs nearby pieces the player built, and the finalizer clears the scope. Freyr's
 * garden: the TryPlacePiece prefix runs PrepareGarden, which walks a three-by-three grid by
 * setting GardenRay and re-running the ghost update, so GardenRayAim aims at each cell in turn. If
 * every check passes, the original places the centre piece and the postfix places the other eight
 * and charges for them. The static flags are shared between these patches and must be reset on
 * every exit path.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Weldero.Core;
using UnityEngine;

namespace Weldero.Effects;

internal static class ToolEffects
{
    /// <summary>
    /// Handles resolved once by name; Held reads the right-hand item through Right.
    /// </summary>
    internal static readonly FieldInfo Right = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    internal static readonly MethodInfo GetBuildCost = AccessTools.Method(typeof(Player), "GetBuildStamina");
    internal static readonly MethodInfo UpdateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
    internal static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
    internal static readonly FieldInfo PlaceStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
    internal static readonly FieldInfo MaxDistance = AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
    internal static readonly FieldInfo TerrainMask = AccessTools.Field(typeof(Player), "m_terrainMask");
    /// <summary>
    /// Holds the frame number on which the garden's build-stamina cost is read; -1 when unset.
    /// </summary>
    internal static int DiscountFrame = -1;
    /// <summary>
    /// Set while a garden is being validated or placed; PrepareGarden returns null while it is
    /// true.
    /// </summary>
    internal static bool GardenRunning;
    /// <summary>
    /// The grid cell GardenRayAim drops onto; null means normal camera aiming.
    /// </summary>
    internal static Vector3? GardenRay;
    internal static float GardenReduction;
    internal static Player? RepairPlayer;
    internal static ItemDrop.ItemData? RepairTool;
    internal static bool RepairPulse;

    internal static ItemDrop.ItemData? Held(Player p) => Right.GetValue(p) as ItemDrop.ItemData;

    /// <summary>
    /// Checks stamina for all nine plants at once: a cost of 5 with a stamina rate of 1 needs 45.
    /// </summary>
    internal static bool CanAffordGarden(Player player, float cost) =>
        player.HaveStamina(cost * 9f * Game.m_staminaRate);

    /// <summary>
    /// Repairs the nearest pieces around a just-repaired piece. RepairPulse stops recursion: each
    /// wear.Repair() below fires SuccessfulRepairPatch again, which returns here at once.
    /// </summary>
    internal static void RepairNeighbors(WearNTear source)
    {
        var player = RepairPlayer;
        var tool = RepairTool;
        if (!player || tool is null || RepairPulse)
            return;
        var worldsmith = EffectRuntime.Find(tool, "worldsmith");
        // worldsmith takes precedence over master_repair when the tool has both.
        var repair = worldsmith ?? EffectRuntime.Find(tool, "master_repair");
        if (repair is null
            || source.GetComponent<Piece>() is not { } piece
            || piece.GetCreator() != player!.GetPlayerID()
            || !EffectRuntime.TryCooldown(player, "repair_pulse", EffectRuntime.Value(repair, "cooldown")))
            return;
        // The perk's amount serves as the search radius around the source piece.
        var amount = EffectRuntime.Value(repair, "amount");
        // Budget of extra repairs, excluding the source piece: 9 with worldsmith, 2 otherwise.
        var cap = (worldsmith is not null ? 10 : 3) - 1;
        try
        {
            RepairPulse = true;
            // Colliders are mapped to their WearNTear, the source is excluded, duplicates from
            // multi-collider pieces are removed, and the results are sorted nearest-first so the
            // budget goes to the closest pieces.
            foreach (var wear in Physics.OverlapSphere(source.transform.position, amount, LayerMask.GetMask("piece"))
                .Select(c => c.GetComponentInParent<WearNTear>()).Where(w => w && w != source)
                .Distinct().OrderBy(w => (w.transform.position - source.transform.position).sqrMagnitude))
            {
                if (cap <= 0)
                    break;
                var pulsePiece = wear.GetComponent<Piece>();
                // A neighbour counts against the budget only if it is the player's own, is
                // accessible under ward rules, has its required crafting station in range (or the
                // no-workbench key is set), and Repair reports success.
                if (pulsePiece
                    && pulsePiece.GetCreator() == player.GetPlayerID()
                    && PrivateArea.CheckAccess(wear.transform.position, 0f, true, false)
                    && (!pulsePiece.m_craftingStation
                        || CraftingStation.HaveBuildStationInRange(pulsePiece.m_craftingStation.m_name, player.transform.position)
                        || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                    && wear.Repair())
                    cap--;
            }
            // Fires once the cooldown has been taken, even if no neighbour was repaired.
            EffectRuntime.Activated?.Invoke(player, repair.Id);
        }
        finally { RepairPulse = false; }
    }

    /// <summary>
    /// Returns null to let a normal single placement proceed, or a validated state for the full
    /// grid. Any failed check throws InvalidOperationException, whose message the placement prefix
    /// shows to the player.
    /// </summary>
    internal static GardenState? PrepareGarden(Player player, Piece piece)
    {
        if (GardenRunning || player != Player.m_localPlayer || !Input.GetKey(KeyCode.LeftShift))
            return null;
        var tool = Held(player);
        var perk = tool is null ? null : EffectRuntime.Find(tool, "freyrs_garden");
        // Plants with an attach distance are excluded.
        if (perk is null || !piece.TryGetComponent<Plant>(out var proto) || proto.m_attachDistance > 0f)
            return null;
        if (Ghost.GetValue(player) is not GameObject ghost || !ghost)
            return null;
        // The perk's amount is taken as a percentage: 25 gives a reduction of 0.25.
        var state = new GardenState { Player = player, Piece = piece, Tool = tool!, Reduction = EffectRuntime.Value(perk, "amount") / 100f };
        var origin = ghost.transform.position;
        var rotation = ghost.transform.rotation;
        // Cells are spaced at 2.1 times the grow radius, with a floor of 1.2: a radius of 0.5
        // gives 1.2, and a radius of 1 gives 2.1.
        var spacing = Mathf.Max(1.2f, proto.m_growRadius * 2.1f);
        GardenRunning = true;
        try
        {
            // Offsets are rotated by the ghost's rotation, so the grid follows the placement
            // facing. Row 0, column 0 is the fifth cell (index 4), the ghost's own spot.
            for (var row = -1; row <= 1; row++)
                for (var column = -1; column <= 1; column++)
                {
                    GardenRay = origin + rotation * new Vector3(column * spacing, 0f, row * spacing);
                    // Re-running the ghost update with GardenRay set makes the ray test land on
                    // this cell, so the status and ghost pose read next belong to that cell.
                    UpdateGhost.Invoke(player, [false]);
                    if ((Player.PlacementStatus)PlaceStatus.GetValue(player) != Player.PlacementStatus.Valid)
                        throw new InvalidOperationException("Freyr's Garden needs nine valid planting positions within reach.");
                    if (ghost.GetComponent<Plant>() is { } plant)
                    {
                        plant.UpdateHealth(11d);
                        if (plant.GetStatus() != Plant.Status.Healthy)
                            throw new InvalidOperationException("Freyr's Garden needs room, sunlight, suitable ground and climate for every plant.");
                    }
                    state.Positions.Add((ghost.transform.position, ghost.transform.rotation));
                }
            // Seed costs are grouped by item name, so several entries for the same item are summed
            // before being checked against nine times the per-plant cost.
            foreach (var group in piece.m_resources
                .Where(r => r.m_resItem && r.GetAmount(0) > 0)
                .GroupBy(r => r.m_resItem!.m_itemData.m_shared.m_name))
            {
                if (player.GetInventory().CountItems(group.Key) < group.Sum(r => r.GetAmount(0)) * 9)
                    throw new InvalidOperationException("Freyr's Garden needs the full seed cost for all nine plants.");
            }
            // Both values are set just before the private build-stamina getter is read.
            GardenReduction = state.Reduction;
            DiscountFrame = Time.frameCount;
            state.Cost = (float)GetBuildCost.Invoke(player, null)!;
            if (!CanAffordGarden(player, state.Cost))
                throw new InvalidOperationException("Not enough stamina to plant all nine seeds.");
            return state;
        }
        finally
        {
            // The finally block runs on success and on every throw: it clears the flags, puts the
            // ghost back, and re-runs the update, so the ghost returns to normal camera aim.
            GardenRunning = false;
            GardenRay = null;
            ghost.transform.position = origin;
            ghost.transform.rotation = rotation;
            UpdateGhost.Invoke(player, [false]);
        }
    }

    /// <summary>
    /// Carries the validated grid from prefix to postfix: the nine cell poses in loop order and the
    /// per-plant stamina cost.
    /// </summary>
    internal sealed class GardenState
    {
        public Player Player = null!;
        public Piece Piece = null!;
        public ItemDrop.ItemData Tool = null!;
        public float Cost, Reduction;
        public List<(Vector3 Position, Quaternion Rotation)> Positions = [];
    }
}

/// <summary>
/// While a garden cell is aimed, the placement ray drops straight down onto the ground at that
/// cell instead of following the camera, within the player's placement reach.
/// </summary>
[HarmonyPatch(typeof(Player), "PieceRayTest")]
internal static class GardenRayAim
{
    /// <summary>
    /// With no cell set, the original ray test runs. Otherwise it is replaced by a downward ray
    /// starting 5 units above the cell and reaching 5 below, which hits only if the point is within
    /// the player's placement reach from the eye.
    /// </summary>
    static bool Prefix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal, ref Piece? piece, ref Heightmap? heightmap, ref Collider? waterSurface)
    {
        if (ToolEffects.GardenRay is not { } cell)
            return true;
        __result = Physics.Raycast(cell + Vector3.up * 5f, Vector3.down, out var hit, 10f, (int)ToolEffects.TerrainMask.GetValue(__instance))
            && Vector3.Distance(__instance.m_eye.position, hit.point) < (float)ToolEffects.MaxDistance.GetValue(__instance);
        point = __result ? hit.point : Vector3.zero;
        normal = __result ? hit.normal : Vector3.zero;
        // No piece or water surface is reported, so only ground counts as a hit.
        piece = null; waterSurface = null;
        heightmap = __result ? hit.collider.GetComponent<Heightmap>() : null;
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Repair))]
internal static class RepairScopePatch
{
    /// <summary>
    /// Runs ahead of the area repair plugin's patch so that the scope, and AreaRepairPlayer, are
    /// set before it runs.
    /// </summary>
    [HarmonyPriority(Priority.First), HarmonyBefore("Azumatt.AzuAreaRepair")]
    static void Prefix(Player __instance, ItemDrop.ItemData toolItem)
    {
        if (__instance == Player.m_localPlayer)
        {
            ToolEffects.RepairPlayer = __instance;
            ToolEffects.RepairTool = toolItem;
            ToolModInterop.AreaRepairPlayer = ToolModInterop.AreaEnabled(__instance) ? __instance : null;
        }
    }
    /// <summary>
    /// The finalizer clears the scope even when Repair throws, and passes any exception on
    /// unchanged.
    /// </summary>
    static Exception? Finalizer(Exception? __exception)
    {
        ToolEffects.RepairPlayer = null;
        ToolEffects.RepairTool = null;
        ToolModInterop.AreaRepairPlayer = null;
        return __exception;
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
internal static class SuccessfulRepairPatch
{
    static void Postfix(WearNTear __instance, bool __result) { if (__result) ToolEffects.RepairNeighbors(__instance); }
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class GardenPlacementPatch
{
    /// <summary>
    /// When PrepareGarden returns state, the original still runs and places the centre piece at the
    /// ghost. A validation failure clears DiscountFrame, shows the message, and skips placement
    /// with a false result.
    /// </summary>
    static bool Prefix(Player __instance, Piece piece, ref bool __result, out ToolEffects.GardenState? __state)
    {
        __state = null;
        try { __state = ToolEffects.PrepareGarden(__instance, piece); return true; }
        catch (InvalidOperationException e)
        {
            ToolEffects.DiscountFrame = -1;
            __instance.Message(MessageHud.MessageType.Center, e.Message);
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Runs only if the original placement succeeded and a garden state was prepared.
    /// </summary>
    static void Postfix(Player __instance, bool __result, ToolEffects.GardenState? __state)
    {
        if (!__result || __state is null)
            return;
        // The flag is held during the extra placements, so PrepareGarden declines while they run.
        ToolEffects.GardenRunning = true;
        try
        {
            var free = ZoneSystem.instance.GetGlobalKey(__state.Piece.FreeBuildKey());
            // Removes eight times each cost, or nine when the piece's free-build global key is
            // set.
            foreach (var cost in __state.Piece.m_resources.Where(r => r.m_resItem && r.GetAmount(0) > 0))
                __instance.GetInventory().RemoveItem(cost.m_resItem!.m_itemData.m_shared.m_name, cost.GetAmount(0) * (free ? 9 : 8));
            for (var index = 0; index < __state.Positions.Count; index++)
            {
                // Skips the centre cell, which the original placement already filled.
                if (index == 4)
                    continue;
                var position = __state.Positions[index];
                __instance.PlacePiece(__state.Piece, position.Position, position.Rotation, false, __instance.NoCostCheat());
            }
            // Charges the per-plant cost for the eight extra plants.
            __instance.UseStamina(__state.Cost * 8f);
            EffectRuntime.Activated?.Invoke(__instance, "freyrs_garden");
        }
        finally
        {
            ToolEffects.GardenRunning = false;
            ToolEffects.GardenRay = null;
        }
    }
    /// <summary>
    /// Clears the garden flags on every exit path, and clears DiscountFrame only when an exception
    /// escapes.
    /// </summary>
    static Exception? Finalizer(Exception? __exception)
    {
        ToolEffects.GardenRunning = false;
        ToolEffects.GardenRay = null;
        if (__exception is not null)
            ToolEffects.DiscountFrame = -1;
        return __exception;
    }
}
