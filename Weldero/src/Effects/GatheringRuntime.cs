/*
 * Confirms gathering hits sent over the network and runs the perks tied to them. Each hit is
 * recorded in PendingHits under an id. Receive checks a reply against that record, deduplicates it
 * through the shared receipt store, counts the work and credits it. On every eighth confirmed hit,
 * if ymirs_awakening comes off cooldown, Receive also replays a scaled copy of the hit on each
 * distinct rock or tree within 3 units. CopyProof and Verified move an item's signed fate data
 * onto a combat stamp and check it. Health builds a delegate that reads a resource node's current
 * health.
 */
namespace Weldero.Effects;

using Weldero.Networking;
using Weldero.Core;
using Weldero.Items;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

internal static class GatheringRuntime
{
    /// <summary>
    /// Everything captured when a gathering hit is sent, so Receive can validate the reply and
    /// replay the hit.
    /// </summary>
    internal sealed class Pending { internal Player Player; internal ItemDrop.ItemData Item; internal HitData Hit; internal long Owner; internal ZDOID Target; internal Vector3 Position; internal float Created; internal float Stamina; internal string WorkToken = ""; }
    internal static readonly Dictionary<string, Pending> PendingHits = new();
    /// <summary>
    /// Receive drops any id that TryAccept refuses for the same player id and family name.
    /// </summary>
    private static readonly EffectEventDeduplicator Receipts = new(8192);
    /// <summary>
    /// Previous links to the context that was current before, so nested scopes can restore it.
    /// ThreadStatic gives each thread its own chain.
    /// </summary>
    internal sealed class ResourceContext { internal float Yield; internal Player Player; internal CombatRuntime.Stamp Stamp; internal Func<float> Health; internal float Before; internal long Owner; internal ZDOID Target; internal ResourceContext Previous; }
    [ThreadStatic] internal static ResourceContext Current;
    internal static void CopyProof(CombatRuntime.Stamp s, ItemDrop.ItemData item)
    {
        // A missing key leaves the value null, which is stored as an empty string.
        item.m_customData.TryGetValue("weldero.fate", out var fate); item.m_customData.TryGetValue("weldero.signature", out var sig); item.m_customData.TryGetValue("weldero.issuer", out var issuer);
        s.FateJson = fate ?? ""; s.Signature = sig ?? ""; s.Issuer = issuer ?? ""; s.Prefab = Weldero.Items.Classification.PrefabName(item);
    }
    internal static Fateprint Verified(CombatRuntime.Stamp stamp)
    {
        // Empty or oversized fate JSON over 32768 characters is rejected before signature checking
        // and deserialization. A rejected stamp yields null.
        if (stamp.FateJson.Length == 0 || stamp.FateJson.Length > 32768 || !NetworkAuthority.Verify(stamp.FateJson, stamp.Prefab, stamp.Signature, stamp.Issuer)) return null;
        return Weldero.Core.FateprintSerializer.Deserialize(stamp.FateJson).Value;
    }
    internal static void Receive(Player p, long sender, ZPackage package)
    {
        var id = package.ReadString(); var target = package.ReadZDOID();
        // Ignores the reply unless this client owns the player and the pending entry matches
        // player, target and owning sender. It is also ignored if the entry is more than 30
        // seconds old by Time.time.
        if (!p.IsOwner() || !PendingHits.TryGetValue(id, out var pending) || pending.Player != p || pending.Target != target || sender != pending.Owner || Time.time - pending.Created > 30) return;
        if (!Receipts.TryAccept(p.GetPlayerID().ToString(), "gathering", id)) return;
        PendingHits.Remove(id);
        // The work credit is deduplicated under its own family, keyed by WorkToken when one was
        // set and otherwise by the hit id.
        if (!Receipts.TryAccept(p.GetPlayerID().ToString(), "working_action", pending.WorkToken.Length > 0 ? pending.WorkToken : id)) return;
        var count = EffectRuntime.Count(p, "gathering");
        EffectRuntime.SuccessfulWork(p, pending.Item, pending.Stamina);
        var awakening = EffectRuntime.Find(pending.Item, "ymirs_awakening");
        // Count rises by one per confirmed hit, so only the 8th, 16th and later multiples can
        // trigger the perk, and then only if it is off cooldown.
        if (count % 8 != 0 || !EffectRuntime.Activate(p, awakening)) return;
        var seen = new HashSet<Component>();
        // Building pieces are skipped. MineRock5 is preferred over MineRock, then TreeBase, then
        // TreeLog. The seen set damages each node once even when several of its colliders overlap.
        // Each copy gets a fresh token, is marked as a proc, and has its damage scaled by
        // amount/100: an amount of 50 halves it.
        foreach (var collider in Physics.OverlapSphere(pending.Position, 3)) { if (collider.GetComponentInParent<Piece>()) continue; var rock = (Component)collider.GetComponentInParent<MineRock5>()??collider.GetComponentInParent<MineRock>(); var node = rock??(Component)collider.GetComponentInParent<TreeBase>()??collider.GetComponentInParent<TreeLog>(); if (node==null||!seen.Add(node)) continue; var copy = pending.Hit.Clone(); var s=CombatRuntime.Stamps.GetOrCreateValue(copy); s.Token=Guid.NewGuid().ToString("N"); s.Proc=true; CopyProof(s,pending.Item); copy.m_hitCollider=collider; copy.m_point=collider.ClosestPoint(pending.Position); copy.m_damage.Modify(EffectRuntime.Value(awakening) / 100); ((IDestructible)node).Damage(copy); }
    }
    internal static Func<float> Health(Component node, object[] args)
    {
        var zdo = node.GetComponent<ZNetView>().GetZDO();
        if (node is TreeBase tree) return () => zdo.GetFloat(ZDOVars.s_health, tree.m_health);
        if (node is TreeLog log) return () => zdo.GetFloat(ZDOVars.s_health, log.m_health);
        // The area index is the first int among the hook arguments, or 0 when none is present.
        var areaIndex = args.OfType<int>().FirstOrDefault();
        // Reads the per-area ZDO key, with the health at delegate creation as the fallback.
        if (node is MineRock simple) { var key = "Health" + areaIndex; var fallback = simple.GetHealth(); return () => zdo.GetFloat(key, fallback); }
        // MineRock5 health is reached by reflection: its health is loaded, the area is looked up,
        // and the returned delegate reads that area's m_health on each call. A missing area yields
        // null.
        if (node is MineRock5) { AccessTools.Method(typeof(MineRock5), "LoadHealth").Invoke(node, Array.Empty<object>()); var area=AccessTools.Method(typeof(MineRock5), "GetHitArea").Invoke(node, new object[] { areaIndex }); if (area == null) return null; var field=AccessTools.Field(area.GetType(), "m_health"); return () => (float)field.GetValue(area); }
        return null;
    }
}
