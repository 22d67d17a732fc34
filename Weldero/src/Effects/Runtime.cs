/*
 * Resolves perks on a player's equipped items and applies their timed effects. Per-player State
 * lives in a ConditionalWeakTable. The equipped-item list is cached until Dirty is set, which the
 * two patches at the end do on equipment setup or a local inventory change. Find reads item fate
 * data and drops unimplemented perks; Value, Sum and Strongest read amounts from it. Activate
 * gates each effect with a cooldown stored in the player's custom data and raises Activated. Work,
 * damage, dodge and stamina handlers then write value and deadline pairs into State.
 */
namespace Weldero.Effects;
using Weldero.Compatibility;
using Newtonsoft.Json;
using Weldero.Core;
using Weldero.Items;
using BepInEx;
using HarmonyLib;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public static class EffectRuntime
{
    internal sealed class State
    {
        /// <summary>
        /// Each Until field is a Time.time deadline for the value named next to it.
        /// </summary>
        internal float Barrier, BarrierUntil, ProtectedUntil, SpeedUntil, Speed, NextDodgeReduction, ResolveUntil, Resolve, FootholdUntil, Foothold, MomentumUntil, Momentum, WrathUntil, Wrath;
        internal int Work, Blocks, Casts;
        /// <summary>
        /// Dirty starts true, so the first Equipped call builds the list. LastDamage starts far in
        /// the past.
        /// </summary>
        internal float BlockWindow; internal bool Dirty = true; internal List<ItemDrop.ItemData> Equipped = new(); internal float LastDamage = -1000;
        internal readonly Dictionary<string, int> Counters = new();
        /// <summary>
        /// Holds (realtimeSinceStartup, amount) pairs for heals in the last second, used by
        /// HealCapped.
        /// </summary>
        internal readonly Queue<Tuple<double, float>> Healing = new();
        internal readonly Dictionary<string, bool> EchoCasts = new();
        internal readonly Queue<string> EchoOrder = new();
    }
    private static readonly ConditionalWeakTable<Player, State> States = new();
    private static readonly System.Random RuntimeRandom = NewRandom();
    /// <summary>
    /// Seeds System.Random from four cryptographic random bytes.
    /// </summary>
    private static System.Random NewRandom()
    {
        var bytes = new byte[4];
        using var generator = RandomNumberGenerator.Create();
        generator.GetBytes(bytes);
        return new System.Random(BitConverter.ToInt32(bytes, 0));
    }
    public static BalanceLimits Limits => Plugin.Settings.Limits;
    public static bool Chance(float percent)
    {
        // System.Random is not thread-safe, hence the lock. A percent of 25 succeeds when the draw
        // is below 25; 0 or less never succeeds and 100 or more always does.
        lock (RuntimeRandom)
            return RuntimeRandom.NextDouble() * 100d < percent;
    }
    internal static State Get(Player p) => States.GetValue(p, _ => new());
    public static void Invalidate(Player p) { if (p) Get(p).Dirty = true; }
    /// <summary>
    /// Built once from the default registry, keyed by perk id.
    /// </summary>
    private static readonly Dictionary<string, PerkDefinition> Implemented = Registry.CreateDefault(applyPlacementPolicy: true).ToDictionary(x => x.Id, StringComparer.Ordinal);
    /// <summary>
    /// Ensures each unsupported id:version pair is warned about only once.
    /// </summary>
    private static readonly HashSet<string> Diagnosed = new(StringComparer.Ordinal);
    /// <summary>
    /// Every ItemData field on Humanoid, read by reflection to find equipped slot items.
    /// </summary>
    private static readonly FieldInfo[] EquipmentFields = typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(ItemDrop.ItemData)).ToArray();
    public static IEnumerable<ItemDrop.ItemData> Equipped(Player p)
    {
        var state = Get(p);
        if (!state.Dirty) return state.Equipped;
        var raw = p.GetInventory().GetEquippedItems().Concat(EquipmentFields.Select(f => f.GetValue(p)).OfType<ItemDrop.ItemData>().Where(i => i != null && i.m_equipped)).Concat(EquipmentInterop.Equipped(p)).Distinct();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        state.Equipped = new List<ItemDrop.ItemData>();
        foreach (var item in raw)
        {
            var print = ItemFate.Read(item);
            // Items without fate data are always kept. Items with fate data are kept only for
            // their first ItemId, so two entries with the same fate id count once.
            if (print == null || seen.Add(print.ItemId)) state.Equipped.Add(item);
        }
        state.Dirty = false;
        return state.Equipped;
    }
    public static bool IsImplemented(RolledPerk perk)
    {
        // A perk is implemented only if its id is known and its version matches. The parameter
        // count must be equal, and every defined parameter must be present and finite.
        var implemented = Implemented.TryGetValue(perk.Id, out var definition) && definition.DefinitionVersion == perk.DefinitionVersion && definition.Parameters.Count == perk.Values.Count && definition.Parameters.All(parameter => perk.Values.TryGetValue(parameter.Id, out var value) && !double.IsNaN(value) && !double.IsInfinity(value));
        if (!implemented)
        {
            var diagnosticKey = perk.Id + ":" + perk.DefinitionVersion.ToString();
            if (Diagnosed.Add(diagnosticKey)) Plugin.LogWarning("Preserved unsupported perk metadata; this effect is disabled: " + diagnosticKey);
        }
        return implemented;
    }
    public static RolledPerk Find(ItemDrop.ItemData item, string id)
    {
        var perk = ItemFate.Read(item)?.Perks.FirstOrDefault(x => x.Id == id);
        return perk == null || !IsImplemented(perk) ? null : perk;
    }
    /// <summary>
    /// A null perk or a missing parameter gives 0.
    /// </summary>
    public static float Value(RolledPerk perk, string parameter = "amount") => perk != null && perk.Values.TryGetValue(parameter, out var v) ? (float)v : 0;
    public static float Item(ItemDrop.ItemData item, string id) => Value(Find(item, id));
    public static float Sum(Player p, string id) => Equipped(p).Sum(x => Item(x, id)) + SurvivalPerks.Bonus(p, id);
    /// <summary>
    /// Picks the equipped perk with the highest amount, or null when none is equipped.
    /// </summary>
    public static RolledPerk Strongest(Player p, string id) => Equipped(p).Select(x => Find(x, id)).Where(x => x != null).OrderByDescending(x => Value(x)).FirstOrDefault();
    /// <summary>
    /// A percent of 20 gives 1.2. The cap clips the percent first, and the result never drops below
    /// StatFloorMultiplier.
    /// </summary>
    public static float Multiplier(float percent, float cap = float.PositiveInfinity) => Mathf.Max((float)Limits.StatFloorMultiplier, 1 + Mathf.Min(percent, cap) / 100f);
    /// <summary>
    /// A reduction of 30 gives a multiplier of 0.7, clamped between 1 - CostReductionPercent/100
    /// and MaximumCostMultiplier.
    /// </summary>
    public static float Cost(float baseline, float reduction) => baseline * Mathf.Clamp(1 - reduction / 100f, 1 - (float)Limits.CostReductionPercent / 100f, (float)Limits.MaximumCostMultiplier);
    public static bool TryCooldown(Player p, string family, double seconds)
    {
        var key = "Weldero.Cooldown." + family;
        var now = DateTime.UtcNow.Ticks;
        // An unparseable stored value counts as no cooldown.
        if (p.m_customData.TryGetValue(key, out var raw) && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var until) && until > now) return false;
        // Stores the new deadline as UTC ticks. Zero seconds stores now, so the next call
        // succeeds.
        p.m_customData[key] = (now + (long)(seconds * TimeSpan.TicksPerSecond)).ToString(CultureInfo.InvariantCulture);
        return true;
    }
    /// <summary>
    /// Returns the incremented count, so the first call for a family returns 1.
    /// </summary>
    internal static int Count(Player p, string family) { var s = Get(p); s.Counters.TryGetValue(family, out var n); s.Counters[family] = ++n; return n; }
    /// <summary>
    /// The cooldown family defaults to the perk id. A missing cooldown parameter means 0 seconds.
    /// </summary>
    public static bool Activate(Player p, RolledPerk perk, string family = null) { if (perk == null || !TryCooldown(p, family ?? perk.Id, Value(perk, "cooldown"))) return false; Activated?.Invoke(p, perk.Id); return true; }
    public static Action<Player, string> Activated;
    public static void SuccessfulWork(Player p, ItemDrop.ItemData tool, float spentStamina)
    {
        if (!p.IsOwner()) return;
        var s = Get(p); s.Work++;
        TailoredWork.Success(p, tool, spentStamina);
        var stamina = Find(tool, "tireless_creator");
        // With chance percent, refunds amount percent of the stamina spent on the work.
        if (stamina != null && spentStamina > 0 && Chance(Value(stamina, "chance"))) { p.AddStamina(spentStamina * Value(stamina, "amount") / 100f); Activated?.Invoke(p, stamina.Id); }
        var momentum = Find(tool, "runic_momentum");
        // Every fifth successful work can start runic_momentum for 6 seconds if it is off
        // cooldown.
        if (s.Work % 5 == 0 && Activate(p, momentum)) { s.Momentum = Value(momentum, "amount"); s.MomentumUntil = Time.time + 6; }
    }
    /// <summary>
    /// A barrier does not stack: both size and deadline take the larger value. Max health 200 and
    /// amount 10 give 20.
    /// </summary>
    internal static void Barrier(Player p, RolledPerk perk, float duration) { var s = Get(p); s.Barrier = Mathf.Max(s.Barrier, p.GetMaxHealth() * Value(perk) / 100f); s.BarrierUntil = Mathf.Max(s.BarrierUntil, Time.time + duration); }

    internal static void HealCapped(Player p, float amount)
    {
        var s = Get(p);
        double now = Time.realtimeSinceStartup;
        while (s.Healing.Count > 0 && s.Healing.Peek().Item1 <= now - 1) s.Healing.Dequeue();
        // The budget per rolling second is max health times min(3, setting) percent, minus what
        // was healed already. At 300 health and 3 percent, 9 can be healed per second.
        var remaining = p.GetMaxHealth() * Mathf.Min(3f, (float)Limits.HealingMaxHealthPerSecondPercent) / 100f - s.Healing.Sum(x => x.Item2);
        // Negative requests and an exhausted budget both apply nothing.
        var applied = Mathf.Min(Mathf.Max(0, amount), Mathf.Max(0, remaining));
        if (applied > 0) { s.Healing.Enqueue(Tuple.Create(now, applied)); p.Heal(applied); }
    }
    internal static void AfterDamage(Player p, float actual)
    {
        if (actual <= 0 || !p.IsOwner() || p.IsDead()) return;
        var s = Get(p); s.LastDamage = Time.time;
        var shelter = Strongest(p, "yggdrasils_shelter");
        var emergencyWard = shelter ?? Strongest(p, "emergency_ward");
        // Having yggdrasils_shelter raises the threshold to 35 percent and the duration to 6
        // seconds. Both perks share the low_health_barrier cooldown.
        if (p.GetHealthPercentage() < (shelter != null ? 0.35f : 0.30f) && Activate(p, emergencyWard, "low_health_barrier")) Barrier(p, emergencyWard, shelter != null ? 6 : 4);
        var resolve = Strongest(p, "ancient_resolve");
        if (Activate(p, resolve)) { s.Resolve = Value(resolve); s.ResolveUntil = Time.time + 4; }
        var foothold = Strongest(p, "steady_foothold");
        if (Activate(p, foothold)) { s.Foothold = Value(foothold); s.FootholdUntil = Time.time + 4; }
    }
    internal static void Dodge(Player p)
    {
        SurvivalPerks.OnDodge(p);
        var s = Get(p);
        var stride = Strongest(p, "bifrost_stride");
        var movement = stride ?? Strongest(p, "windstep");
        // bifrost_stride wins over windstep, lasts 3 seconds instead of 2, and is the only one
        // that sets NextDodgeReduction.
        if (Activate(p, movement, "dodge_speed")) { s.Speed = Value(movement); s.SpeedUntil = Time.time + (stride != null ? 3 : 2); if (stride != null) s.NextDodgeReduction = Value(stride, "reduction"); }
        var mercy = Strongest(p, "travelers_mercy");
        if (Activate(p, mercy)) HealCapped(p, p.GetMaxHealth() * Value(mercy) / 100f);
    }
    internal static void TickStamina(Player p)
    {
        if (!p.IsOwner()) return;
        var fate = Strongest(p, "fates_renewal");
        var emergency = fate ?? Strongest(p, "second_breath");
        // fates_renewal triggers below 15 percent stamina and second_breath below 20. Both share
        // one cooldown.
        if (p.GetStaminaPercentage() < (fate != null ? 0.15f : 0.20f) && Activate(p, emergency, "stamina_emergency")) p.AddStamina(p.GetMaxStamina() * Value(emergency) / 100f);
    }
}

[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
static class EquipmentChanged { static void Postfix(Humanoid __instance) { if (__instance is Player p) EffectRuntime.Invalidate(p); } }

[HarmonyPatch(typeof(Inventory), "Changed")]
static class InventoryChanged { static void Postfix(Inventory __instance) { var p = Player.m_localPlayer; if (p && p.GetInventory() == __instance) EffectRuntime.Invalidate(p); } }
