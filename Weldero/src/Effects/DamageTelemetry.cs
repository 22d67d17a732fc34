/*
 * Builds a per-client damage ledger by tagging each outgoing player hit with attributed source
 * parts. It keeps those parts aligned with the hit's native damage buckets through mitigation,
 * then sends the final split for each owner from the target's owner back to the attacking player.
 * The attacker side remembers each hit's origin token, target and target owner in Origins. Receive
 * accepts a report only when every lane matches a remembered origin and comes from the target's
 * recorded or current owner. Accepted hits go into the ledger and out through HitRecorded, and
 * Snapshot turns the ledger into rounded per-source totals and DPS. Harmony patches set the order:
 * attack modification attaches item parts, Character.Damage stamps the token, each mitigation step
 * resynchronizes, and the RPC_Damage scope lets damage-over-time pools inherit the parts of the
 * hit being applied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;

namespace Weldero.Effects;

/// <summary>Client damage ledger: records attributed hits and exposes DPS snapshots.</summary>
public static class DamageTelemetry
{
    private static readonly DamageLedger Ledger = new(60_000, 1_800);
    /// <summary>
    /// Built once, this id-to-name table is both the label source and the allow-list that demotes
    /// unknown source IDs to "base" on send and on receipt; ordinal comparison means IDs must match
    /// exactly, including case.
    /// </summary>
    private static readonly Dictionary<string, string> Names = Registry.CreateDefault(true)
        .ToDictionary(x => x.Id, x => x.Name, StringComparer.Ordinal);
    private sealed class Origin { public ZDOID Target; public long Owner; public double Time; }
    /// <summary>
    /// Origins and OriginOrder form a bounded FIFO: each token is queued once, while a repeated
    /// PrepareOutgoing for the same token only refreshes its dictionary entry.
    /// </summary>
    private static readonly Dictionary<string, Origin> Origins = new(StringComparer.Ordinal);
    private static readonly Queue<string> OriginOrder = new();
    /// <summary>
    /// Weakly keyed by status effect, so a pool goes away with its effect; Reset replaces the whole
    /// table instead of clearing it.
    /// </summary>
    private static ConditionalWeakTable<StatusEffect, DamageOverTimePool> DotPools = new();
    private const string RpcName = "Weldero.Telemetry.v2";
    /// <summary>
    /// The three frame types are per-thread stacks linked through Previous: a scope saves the old
    /// head and restores it on exit, as TelemetryRpcScope does.
    /// </summary>
    [ThreadStatic] internal static RpcFrame CurrentRpc;
    [ThreadStatic] internal static DamageFrame CurrentDamage;
    [ThreadStatic] internal static DotFrame CurrentDot;
    internal sealed class RpcFrame { public RpcFrame Previous; public HitData Hit; public Character Target; public List<DamageContribution> Delayed; }
    internal sealed class DamageFrame { public DamageFrame Previous; public Character Target; public HitData Hit; public double Actual; public bool Dot; public bool NativeStarted; public List<DamageContribution> Parts; public Dictionary<string, double> Types; }
    internal sealed class DotFrame { public DotFrame Previous; public StatusEffect Effect; }

    /// <summary>
    /// Raised only from Receive, after the ledger has accepted the event.
    /// </summary>
    public static event System.Action<DamageHit> HitRecorded;
    private static double Now => UnityEngine.Time.realtimeSinceStartupAsDouble;

    /// <summary>
    /// Clears the ledger, the pending origins, the damage-over-time pools and
    /// the current frames.
    /// </summary>
    public static void Reset()
    {
        Ledger.Clear();
        Origins.Clear();
        OriginOrder.Clear();
        DotPools = new();
        CurrentRpc = null;
        CurrentDamage = null;
        CurrentDot = null;
    }

    public static DamageSnapshot Snapshot(double windowSeconds = 300)
    {
        // NaN or infinite windows fall back to 300 seconds; others are clamped to 10–1,800, so 5
        // becomes 10 and 5,000 becomes 1,800.
        windowSeconds = double.IsNaN(windowSeconds) || double.IsInfinity(windowSeconds)
            ? 300 : Math.Max(10, Math.Min(1_800, windowSeconds));
        var s = Ledger.Snapshot(Now, windowSeconds);
        var redistributed = DamagePartition.RoundPartition(s.Sources, s.TotalDamage);
        // Rows and TotalDamage are rounded, but Dps divides the unrounded total; PerkDamage is
        // whatever the rounded total leaves after base, so BaseDamage and PerkDamage add up to
        // TotalDamage.
        double total = Math.Round(s.TotalDamage, 3, MidpointRounding.AwayFromZero);
        double baseDamage = redistributed.Where(x => x.SourceId == "base").Sum(x => x.Amount);
        return new()
        {
            WindowSeconds = windowSeconds, TotalDamage = total, Dps = s.TotalDamage / windowSeconds,
            BaseDamage = baseDamage, PerkDamage = total - baseDamage,
            HitCount = s.HitCount, CapacityLimited = s.CapacityLimited,
            Sources = redistributed.Select(x => new DamageSourceTotal
            {
                SourceId = x.SourceId,
                Label = Label(x.SourceId), Element = x.Element, Damage = x.Amount
            }).OrderByDescending(x => x.Damage).ToList()
        };
    }

    /// <summary>
    /// Three tiers: "base" gets a fixed label, registered IDs get their registry name, and anything
    /// else becomes "Other damage".
    /// </summary>
    internal static string Label(string id) => id == "base" ? "Base damage"
        : Names.TryGetValue(id, out var n) ? n : "Other damage";

    // Maps every native damage bucket to its element key.
    internal static Dictionary<string, double> Types(HitData.DamageTypes d) => new(StringComparer.Ordinal)
    {
        ["damage"] = d.m_damage, ["blunt"] = d.m_blunt, ["slash"] = d.m_slash, ["pierce"] = d.m_pierce,
        ["chop"] = d.m_chop, ["pickaxe"] = d.m_pickaxe, ["fire"] = d.m_fire, ["frost"] = d.m_frost,
        ["lightning"] = d.m_lightning, ["poison"] = d.m_poison, ["spirit"] = d.m_spirit, ["nonplayer"] = d.m_nonPlayer
    };

    /// <summary>
    /// Emits one part per strictly positive bucket, all under the same source, so an all-zero hit
    /// yields an empty list.
    /// </summary>
    internal static List<DamageContribution> Base(HitData.DamageTypes damage, string source = "base")
        => Types(damage).Where(x => x.Value > 0).Select(x => new DamageContribution { SourceId = source, Element = x.Key, Amount = x.Value }).ToList();

    internal static void Synchronize(HitData hit)
    {
        // Hits without a stamp or without parts are left alone, so the mitigation patches do
        // nothing on untracked hits.
        if (!CombatRuntime.Stamps.TryGetValue(hit, out var s) || s.Parts.Count == 0) return;
        // Reconcile the stamped parts against the hit's current native buckets,
        // keeping the owner and origin of the first part.
        var t = Types(hit.m_damage);
        var first = s.Parts[0];
        s.Parts = DamagePartition.Reconcile(s.Parts, t, t.Values.Where(v => v > 0).Sum(), first.OwnerId, first.OriginId);
    }

    /// <summary>
    /// Example: with raw blunt 50, fire 10, dulled 20, razor_edge 10 and frostbound 10, base blunt
    /// becomes 40, razor_edge adds 5 blunt from the raw 50, and frostbound adds 6 frost from the
    /// raw non-tool sum of 60.
    /// </summary>
    internal static List<DamageContribution> ItemParts(ItemDrop.ItemData item, HitData.DamageTypes raw)
    {
        var parts = Base(raw);
        double V(string id) => EffectRuntime.Item(item, id);
        void Bonus(string id, string element, double value)
        { if (value > 0) parts.Add(new() { SourceId = id, Element = element, Amount = value }); }
        var t = Types(raw);
        // Native order: dulled/faded modifiers, additive bonuses, then the
        // atomic frostbound/emberbound calculation from that same pre-ember sum.
        foreach (var p in parts)
        {
            // Reductions are floored at zero, so a dulled value of 150 zeroes physical base parts
            // instead of making them negative.
            if (p.Element is "blunt" or "slash" or "pierce") p.Amount *= Math.Max(0, 1 - V("dulled") / 100);
            if (p.Element is "fire" or "frost" or "lightning" or "poison" or "spirit") p.Amount *= Math.Max(0, 1 - V("faded_runes") / 100);
        }
        // Bonuses read the raw buckets in t, not the reduced parts, so dulled does not shrink the
        // razor_edge bonus.
        foreach (var b in new[] { "blunt", "slash", "pierce" }) Bonus("razor_edge", b, t[b] * V("razor_edge") / 100);
        foreach (var e in new[] { "fire", "frost", "lightning", "poison", "spirit" }) Bonus("runic_potency", e, t[e] * V("runic_potency") / 100);
        // The generic damage and nonplayer buckets count toward this sum as well.
        var nonTool = t.Where(x => x.Key is not "chop" and not "pickaxe").Sum(x => x.Value);
        Bonus("frostbound", "frost", nonTool * V("frostbound") / 100);
        Bonus("emberbound", "fire", nonTool * V("emberbound") / 100);
        foreach (var e in new[] { "chop", "pickaxe" }) Bonus("resource_breaker", e, t[e] * V("resource_breaker") / 100);
        return parts;
    }
    internal static HitData.DamageTypes RawItem(ItemDrop.ItemData item)
    {
        // Suppress is forced on only around GetDamage and restored to its earlier value in
        // finally, so a nested call or an exception keeps the outer setting.
        bool old = ItemDamageStats.Suppress; ItemDamageStats.Suppress = true;
        try { return item.GetDamage(item.m_quality, item.m_worldLevel); } finally { ItemDamageStats.Suppress = old; }
    }
    internal static void Attach(HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo = null)
    {
        var s = CombatRuntime.Stamps.GetOrCreateValue(hit);
        // First attribution wins: a hit that already carries parts is left untouched.
        if (s.Parts.Count != 0) return;
        var parts = item == null ? Base(hit.m_damage) : ItemParts(item, RawItem(item));
        if (ammo != null) parts.AddRange(Base(ammo.GetDamage()));
        var t = Types(hit.m_damage);
        // Ammo buckets join as base damage, then Reconcile scales the combined list to the hit's
        // current buckets, with owner and origin left empty for PrepareOutgoing to fill.
        s.Parts = DamagePartition.Reconcile(parts, t, t.Values.Where(x => x > 0).Sum(), "", "");
    }
    internal static void AddConditional(HitData hit, string id, float percent)
    {
        // Zero or negative percentages add nothing; otherwise each positive bucket gains a part,
        // e.g. 15 with slash 40 adds 6 slash under id, without rescaling the others until the next
        // Synchronize.
        if (percent <= 0) return;
        var s = CombatRuntime.Stamps.GetOrCreateValue(hit);
        foreach (var t in Types(hit.m_damage).Where(x => x.Value > 0))
            s.Parts.Add(new() { SourceId = id, Element = t.Key, Amount = t.Value * percent / 100 });
    }
    /// <summary>
    /// Replaces any existing parts: the whole hit goes to id when it is registered, otherwise to
    /// base.
    /// </summary>
    internal static void TagProc(HitData hit, string id)
        => CombatRuntime.Stamps.GetOrCreateValue(hit).Parts = Base(hit.m_damage, Names.ContainsKey(id) ? id : "base");

    /// <summary>
    /// Stamps an outgoing player hit with an origin token and its attributed
    /// parts before Valheim resists or blocks, and remembers the target and the
    /// target's owner that may acknowledge the event.
    /// </summary>
    internal static void PrepareOutgoing(Character target, HitData hit)
    {
        // Only hits from the locally owned player onto another character are stamped.
        if (hit.GetAttacker() is not Player attacker || !attacker.IsOwner() || attacker == target) return;
        var s = CombatRuntime.Stamps.GetOrCreateValue(hit);
        // The token is created once per hit object, so a second call refreshes its origin instead
        // of adding one.
        if (s.Token.Length == 0) s.Token = Guid.NewGuid().ToString("N");
        if (s.Parts.Count == 0 && CombatRuntime.Current?.Player == attacker)
        {
            // Prefer the attribution already captured for the current attack.
            if (CombatRuntime.Current.Attribution != null)
                s.Parts = CombatRuntime.Current.Attribution.Select(x => x.Copy()).ToList();
            else Attach(hit, CombatRuntime.Current.Item);
        }
        // Falls back to crediting everything to base; gathered parts are instead rescaled to the
        // hit's current buckets.
        if (s.Parts.Count == 0) s.Parts = Base(hit.m_damage);
        else Synchronize(hit);
        foreach (var p in s.Parts)
        {
            // The owner is the attacker's player ID in invariant decimal form, the same string
            // Record compares against GetPlayerID.
            p.OwnerId = attacker.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            p.OriginId = s.Token;
            // Never persist a new perk ID outside the receiver's label table.
            if (p.SourceId != "base" && !Names.ContainsKey(p.SourceId)) p.SourceId = "base";
        }
        if (!Origins.ContainsKey(s.Token)) OriginOrder.Enqueue(s.Token);
        // The owner is captured now; Receive also accepts the target's owner at receipt time, so
        // an ownership change in between does not lose the report.
        Origins[s.Token] = new() { Target = target.GetZDOID(), Owner = target.GetOwner(), Time = Now };
        // Trims from the queue head while more than 60,000 tokens are held or the oldest is over
        // 1,830 seconds old, 30 seconds beyond Snapshot's largest window.
        while (OriginOrder.Count > 60_000 || OriginOrder.Count > 0 && Origins.TryGetValue(OriginOrder.Peek(), out var o) && Now - o.Time > 1_830)
            Origins.Remove(OriginOrder.Dequeue());
    }

    internal static void Register(Player p)
    {
        var z = p.GetComponent<ZNetView>();
        // The handler binds this specific player, so Receive can check that it is the local one.
        if (z && z.IsValid()) z.Register<ZPackage>(RpcName, (sender, pkg) => Receive(p, sender, pkg));
    }
    internal static void Record(DamageFrame frame)
    {
        // Only the target's owner reports, and only for positive landed damage with both parts and
        // buckets present.
        if (frame.Actual <= 0 || frame.Parts == null || frame.Types == null || !frame.Target || !frame.Target.IsOwner()) return;
        var parts = DamagePartition.Reconcile(frame.Parts, frame.Types, frame.Actual, "", "");
        if (parts.Count == 0) return;
        var s = CombatRuntime.Stamps.GetOrCreateValue(frame.Hit);
        if (s.Token.Length == 0) s.Token = Guid.NewGuid().ToString("N");
        // One report per attacking owner; parts with an empty OwnerId are never sent.
        foreach (var owner in parts.Where(x => x.OwnerId.Length > 0).GroupBy(x => x.OwnerId))
        {
            // If that owner is not a loaded player on this client, its share is skipped.
            var player = Player.GetAllPlayers().FirstOrDefault(x => x && x.GetPlayerID().ToString(CultureInfo.InvariantCulture) == owner.Key);
            if (!player) continue;
            var sources = DamagePartition.Merge(owner);
            if (sources.Count > 256) { Plugin.LogWarning("Damage telemetry source count exceeded safety bound; event excluded rather than misattributed."); continue; }
            var pkg = new ZPackage();
            // The event ID joins token and target, so one stamped hit landing on two targets
            // yields two IDs; the write order must match the reads in Receive.
            pkg.Write(s.Token + ":" + frame.Target.GetZDOID()); pkg.Write(frame.Target.GetZDOID()); pkg.Write(frame.Hit.m_point); pkg.Write(frame.Target.m_name ?? ""); pkg.Write(frame.Dot);
            pkg.Write(sources.Count);
            foreach (var x in sources) { pkg.Write(x.OriginId); pkg.Write(x.SourceId); pkg.Write(x.Element); pkg.Write(x.Amount); }
            // For the local attacker, delivery is in-process through a fresh package over the
            // written bytes, so reading starts at the beginning; the target's owner is passed as
            // sender so the origin check still passes.
            if (player.IsOwner()) Receive(player, frame.Target.GetOwner(), new ZPackage(pkg.GetArray()));
            else player.GetComponent<ZNetView>().InvokeRPC(RpcName, pkg);
        }
    }
    private static void Receive(Player p, long sender, ZPackage pkg)
    {
        if (!p.IsOwner() || p != Player.m_localPlayer) return;
        try
        {
            var id = pkg.ReadString(); var target = pkg.ReadZDOID(); var pos = pkg.ReadVector3(); var name = pkg.ReadString(); bool dot = pkg.ReadBool();
            int count = pkg.ReadInt();
            // A hostile or stale peer must not grow either the tooltip payload
            // or the immutable origin key beyond the fixed protocol limits.
            if (id.Length > 160 || count < 1 || count > 256 || name.Length > 512) return;
            var parts = new List<DamageContribution>();
            // The target's current owner is looked up once, as the fallback authority when the
            // sender is not the owner recorded with the origin.
            var targetObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(target) : null;
            var nativeView = targetObject ? targetObject.GetComponent<ZNetView>() : null;
            for (int i = 0; i < count; i++)
            {
                string origin = pkg.ReadString(), source = pkg.ReadString(), element = pkg.ReadString(); double amount = pkg.ReadDouble();
                // Reject any lane absent from the origin or emitted by a peer
                // that owns neither the recorded target nor its current view.
                if (origin.Length > 64 || source.Length > 128 || element.Length > 32 || !DamagePartition.Finite(amount) || amount < 0 || amount > 1e12) return;
                // One bad lane discards the whole event instead of keeping a partial split.
                if (!Origins.TryGetValue(origin, out var o) || o.Target != target || Now - o.Time > 1_830
                    || sender != o.Owner && (!nativeView || !nativeView.IsValid() || sender != nativeView.GetZDO().GetOwner())) return;
                // Unknown source IDs from the wire are demoted to base, matching what
                // PrepareOutgoing sends.
                parts.Add(new() { OriginId = origin, SourceId = source == "base" || Names.ContainsKey(source) ? source : "base", Element = element, Amount = amount });
            }
            double actual = parts.Sum(x => x.Amount);
            // When the ledger's Add returns false, neither rounding nor HitRecorded happens.
            if (actual <= 0 || !Ledger.Add(id, Now, actual, parts)) return;
            // Round only the display rows; the ledger keeps the exact amounts.
            var rounded = DamagePartition.RoundPartition(parts, actual);
            var hit = new DamageHit
            {
                EventId = id, Position = pos, TargetName = name, IsDamageOverTime = dot,
                ActualDamage = Math.Round(actual, 3, MidpointRounding.AwayFromZero),
                BaseDamage = rounded.Where(x => x.SourceId == "base").Sum(x => x.Amount),
                Rows = rounded.Select(x => new DamageRow { SourceId = x.SourceId, Label = Label(x.SourceId), Element = x.Element, Damage = x.Amount }).ToList()
            };
            // Subscriber failures have their own catch, so they are not logged as an invalid
            // receipt and the ledger entry stands.
            try { HitRecorded?.Invoke(hit); }
            catch (System.Exception e) { Plugin.LogWarning("Damage telemetry UI subscriber failed: " + e.Message); }
        }
        catch (System.Exception e) { Plugin.LogWarning("Ignored invalid damage telemetry receipt: " + e.Message); }
    }
    /// <summary>
    /// Writes the count, then five fields per part in the order Read expects; a missing stamp or
    /// more than 256 parts writes a count of zero.
    /// </summary>
    internal static void Write(HitData hit, ZPackage pkg)
    { CombatRuntime.Stamps.TryGetValue(hit, out var s); var p = s?.Parts ?? []; if (p.Count > 256) { pkg.Write(0); Plugin.LogWarning("Damage attribution exceeded the supported source bound; the trace was excluded rather than partially reassigned."); return; } pkg.Write(p.Count);
        foreach (var x in p) { pkg.Write(x.OwnerId); pkg.Write(x.OriginId); pkg.Write(x.SourceId); pkg.Write(x.Element); pkg.Write(x.Amount); } }
    internal static void Read(HitData hit, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        // Any bad count or field throws before the stamp is touched; a valid read replaces
        // existing parts, so zero parts gives an empty list.
        if (n < 0 || n > 256) throw new FormatException("Invalid Weldero damage attribution count.");
        var p = new List<DamageContribution>();
        for (int i = 0; i < n; i++)
        {
            var x = new DamageContribution { OwnerId = pkg.ReadString(), OriginId = pkg.ReadString(), SourceId = pkg.ReadString(), Element = pkg.ReadString(), Amount = pkg.ReadDouble() };
            if (x.OwnerId.Length > 32 || x.OriginId.Length > 64 || x.SourceId.Length > 128 || x.Element.Length > 32 || !DamagePartition.Finite(x.Amount) || x.Amount < 0 || x.Amount > 1e12)
                throw new FormatException("Invalid Weldero damage contribution.");
            p.Add(x);
        }
        CombatRuntime.Stamps.GetOrCreateValue(hit).Parts = p;
    }
    internal static void AddDot(StatusEffect effect, string element, double before, double after, double attempted, bool replace)
    {
        // Parts come from the innermost RPC frame: its Delayed list if set, else the stamp of the
        // hit it applies, else none, so a DoT started outside RPC_Damage feeds an unattributed
        // pool.
        var parts = CurrentRpc?.Delayed ?? (CurrentRpc != null && CombatRuntime.Stamps.TryGetValue(CurrentRpc.Hit, out var s) ? s.Parts : null) ?? [];
        var pool = DotPools.GetValue(effect, _ => new());
        if (replace) pool.Replace(element, before, attempted, after, parts);
        else pool.Add(element, before, after, parts);
    }
    internal static void AttachDot(HitData hit)
    {
        // Acts only inside a DotFrame; each tick gets a new token, so each tick is its own ledger
        // event, with parts drawn from the effect's pool for each positive bucket.
        if (CurrentDot == null) return;
        var pool = DotPools.GetValue(CurrentDot.Effect, _ => new());
        var s = CombatRuntime.Stamps.GetOrCreateValue(hit);
        s.Token = Guid.NewGuid().ToString("N"); s.Proc = true;
        s.Parts = [];
        foreach (var t in Types(hit.m_damage).Where(x => x.Value > 0)) s.Parts.AddRange(pool.Take(t.Key, t.Value));
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class TelemetryRegistration
{
    /// <summary>
    /// Every Player registers the RPC, including remote copies; Receive then filters to the local
    /// player.
    /// </summary>
    private static void Postfix(Player __instance) => DamageTelemetry.Register(__instance);
}

[HarmonyPatch(typeof(Attack), "ModifyDamage")]
internal static class AttackAttribution
{
    /// <summary>
    /// Runs after native damage modification, taking the weapon and last used ammo from Attack's
    /// private fields.
    /// </summary>
    private static void Postfix(HitData hitData, ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_lastUsedAmmo)
        => DamageTelemetry.Attach(hitData, ___m_weapon, ___m_lastUsedAmmo);
}
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class StampAllPlayerDamage
{
    /// <summary>
    /// Last priority runs this prefix after the other Character.Damage prefixes, so it stamps the
    /// hit as they left it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Character __instance, HitData hit) => DamageTelemetry.PrepareOutgoing(__instance, hit);
}
[HarmonyPatch]
internal static class NativeMitigationAttribution
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // ApplyModifier is selected by its single float parameter; one postfix covers all four
        // mitigation steps.
        yield return AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier), [typeof(float)]);
        yield return AccessTools.Method(typeof(HitData), "ApplyArmor");
        yield return AccessTools.Method(typeof(HitData), "ApplyResistance");
        yield return AccessTools.Method(typeof(HitData), "BlockDamage");
    }
    private static void Postfix(HitData __instance, System.Reflection.MethodBase __originalMethod)
    {
        // Each step changes the buckets, so the stamped parts are rescaled right after it.
        DamageTelemetry.Synchronize(__instance);
        // Mark that native mitigation has started for the current damage frame.
        if (__originalMethod.Name == nameof(HitData.ApplyModifier) && DamageTelemetry.CurrentDamage?.Hit == __instance)
            DamageTelemetry.CurrentDamage.NativeStarted = true;
    }
}
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class TelemetryRpcScope
{
    /// <summary>
    /// First priority opens the frame before other prefixes; it is pushed only on the owning
    /// client, with the old head saved in __state.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit, out DamageTelemetry.RpcFrame __state)
    { __state = DamageTelemetry.CurrentRpc; if (__instance.IsOwner()) DamageTelemetry.CurrentRpc = new() { Previous = __state, Hit = hit, Target = __instance }; }
    /// <summary>
    /// The finalizer restores the previous frame even when RPC_Damage throws, keeping the
    /// per-thread stack balanced.
    /// </summary>
    private static void Finalizer(DamageTelemetry.RpcFrame __state) => DamageTelemetry.CurrentRpc = __state;
}
