/*
 * Awards an extra copy of a caught fish when the held tool has the aegirs_favor perk, but only
 * after the catch has actually been picked up. When the local player catches a fish, a claim is
 * stored under the fish object's instance id, with a six-second window in unscaled time. One of
 * two pickup paths then calls Award with that id: a generic Humanoid.Pickup that succeeded, or
 * Fish.RPC_Pickup that raised the local inventory count. Award removes the claim before checking
 * anything else, so any later call for the same id finds nothing.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Weldero.Core;
using UnityEngine;

namespace Weldero.Effects;

/// <summary>
/// Snapshot taken at catch time: a clone of the fish item, the catcher, the tool, the perk's
/// chance, the stamina spent, and the deadline in unscaled seconds.
/// </summary>
internal sealed class CatchClaim
{
    public ItemDrop.ItemData Item = null!;
    public Player Player = null!;
    public float Chance, Expires;
    public ItemDrop.ItemData Tool = null!;
    public float Spent;
}

internal static class FishClaims
{
    internal static readonly Dictionary<int, CatchClaim> Pending = [];
    internal static void Award(int id)
    {
        // The claim is removed before the expiry and player checks, so a stale or orphaned claim
        // is still cleared.
        if (!Pending.TryGetValue(id, out var claim)) return;
        Pending.Remove(id);
        // Past the deadline, or with the player object destroyed, nothing is credited, not even
        // the work.
        if (Time.unscaledTime > claim.Expires || !claim.Player) return;
        // Work is credited on every valid pickup, whatever the chance roll below gives.
        EffectRuntime.SuccessfulWork(claim.Player, claim.Tool, claim.Spent);
        if (!EffectRuntime.Chance(claim.Chance)) return;
        // The copy is cloned from the stored item and forced to a stack of one, so a multi-stack
        // catch still yields one extra fish.
        var copy = claim.Item.Clone();
        copy.m_stack = 1;
        if (!claim.Player.GetInventory().AddItem(copy))
            ItemDrop.DropItem(copy, 1, claim.Player.transform.position + Vector3.up, Quaternion.identity);
        EffectRuntime.Activated?.Invoke(claim.Player, "aegirs_favor");
    }
}

[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
internal static class FishCatchScopePatch
{
    static void Prefix(Fish fish, Character owner)
    {
        // Only a local player catching a live fish holding a tool proceeds; remote owners never
        // create claims.
        if (owner is not Player player || player != Player.m_localPlayer || !fish)
            return;
        var tool = ToolEffects.Held(player);
        if (tool is null)
            return;
        var perk = EffectRuntime.Find(tool, "aegirs_favor");
        // Expired claims are pruned on each catch, which keeps the dictionary from growing with
        // fish that were never picked up.
        foreach (var id in FishClaims.Pending.Where(x => x.Value.Expires < Time.unscaledTime).Select(x => x.Key).ToArray())
            FishClaims.Pending.Remove(id);
        // Item data comes from the fish's own ItemDrop, or else from its pickup item's ItemDrop;
        // with neither, no claim is made.
        var data = fish.GetComponent<ItemDrop>()?.m_itemData ?? fish.m_pickupItem?.GetComponent<ItemDrop>()?.m_itemData;
        if (data is null) return;
        var fishId = fish.gameObject.GetInstanceID();
        // An existing claim for this fish is kept, so repeated catch calls on the same object
        // don't reset its deadline or chance.
        if (!FishClaims.Pending.ContainsKey(fishId))
            FishClaims.Pending[fishId] = new CatchClaim
            {
                Item = data.Clone(), Player = player, Tool = tool, Spent = FishingActions.Current?.Spent ?? 0f,
                Chance = EffectRuntime.Value(perk, "amount"), Expires = Time.unscaledTime + 6f
            };
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup), typeof(GameObject), typeof(bool), typeof(bool))]
internal static class FishPickupCommitPatch
{
    /// <summary>
    /// The id is captured before the original runs, because a successful pickup may destroy the
    /// object; a null object gives 0.
    /// </summary>
    static void Prefix(GameObject go, out int __state) => __state = go ? go.GetInstanceID() : 0;
    static void Postfix(bool __result, int __state) { if (__result) FishClaims.Award(__state); }
}

[HarmonyPatch(typeof(Fish), nameof(Fish.RPC_Pickup))]
internal static class LegacyFishPickupPatch
{
    /// <summary>
    /// The item count is recorded before the RPC and compared afterward, since RPC_Pickup gives no
    /// success result; a missing pickup item gives an empty name.
    /// </summary>
    static void Prefix(Fish __instance, out (int Id, int Before, string Name) __state)
    {
        var name = __instance.m_pickupItem?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "";
        __state = (__instance.gameObject.GetInstanceID(), Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems(name) : 0, name);
    }
    static void Postfix((int Id, int Before, string Name) __state)
    {
        if (Player.m_localPlayer && Player.m_localPlayer.GetInventory().CountItems(__state.Name) > __state.Before)
            FishClaims.Award(__state.Id);
    }
}
