/*
 * Adds conditional damage bonuses to a player's hits and handles follow-ups once a hit is
 * confirmed. Per-player state records the last victim, for a follow-through bonus, and a timed
 * bloodstar bonus earned on a kill. Spell casts that start successfully are tracked by their work
 * token. This lets confirmed hits refund a share of the eitr spent, capped per cast. Each eitr
 * payment keeps the tracking alive.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;
using static Weldero.Effects.EffectRuntime;

namespace Weldero.Effects;

internal static class CombatPerks
{
    /// <summary>
    /// Each Player gets its own state object, created on first use and held weakly, so it goes away
    /// with the Player.
    /// </summary>
    readonly static ConditionalWeakTable<Player, State> States = new();
    /// <summary>
    /// CastOrder keeps the order tokens were added in, so the oldest tracked casts can be evicted
    /// first.
    /// </summary>
    readonly static Dictionary<string, TrackedCast> Casts = new();
    readonly static Queue<string> CastOrder = new();

    sealed class State
    {
        internal ZDOID PreviousVictim;
        internal float PreviousUntil, BloodstarUntil, Bloodstar;
    }
    sealed class TrackedCast
    {
        internal SpellEffects.Cast Cast;
        internal float Created, Refunded, SpentBasis;
        internal bool Decided, Enabled;
    }

    internal static bool Apply(CombatRuntime.ActionContext context, Character target, HitData hit, System.Action<string, float> bonus)
    {
        Player p = context.Player;
        ItemDrop.ItemData item = context.Item;
        // The perk id is both the bonus name and the perk whose rolled value is read from the
        // item.
        void B(string id, bool condition) { if (condition) bonus(id, Item(item, id)); }
        State state = States.GetOrCreateValue(p);
        B("opening_cut", target.GetHealthPercentage() > .9f);
        B("desperate_edge", p.GetStaminaPercentage() < .25f);
        if (context.LaunchPosition.HasValue)
        {
            float distance = Vector3.Distance(context.LaunchPosition.Value, hit.m_point);
            B("farshot", distance >= 15f);
            B("point_blank", distance <= 5f);
        }
        BaseAI ai = target.GetBaseAI();
        B("ambushers_edge", ai && !ai.IsAlerted());
        B("retaliation_edge", Time.time - Get(p).LastDamage <= 4f);
        B("guardbreaker", target is Humanoid defender && defender.IsBlocking());
        B("spellbattery", p.GetMaxEitr() > 0f && p.GetEitr() / p.GetMaxEitr() > .8f);
        // Hitting a different victim within 3 seconds of a confirmed hit grants follow-through
        // once, then clears the timer.
        if (state.PreviousUntil > Time.time && state.PreviousVictim != target.GetZDOID()) { B("followthrough", true); state.PreviousUntil = 0f; }
        RolledPerk tyr = Find(item, "tyrs_measure");
        if (target.IsBoss() && p.GetHealthPercentage() < .5f && Activate(p, tyr, null)) bonus("tyrs_measure", Value(tyr, "amount"));
        // Bloodstar is not consumed here; it stays active until its timer expires.
        bool applied = state.BloodstarUntil > Time.time && state.Bloodstar > 0f;
        if (applied) bonus("bloodstar", state.Bloodstar);
        return applied;
    }

    internal static void Confirmed(Player p, ItemDrop.ItemData item, ZDOID victim, bool killed, bool bloodstarUsed, string castToken)
    {
        State state = States.GetOrCreateValue(p);
        state.PreviousVictim = victim;
        state.PreviousUntil = Time.time + 3f;
        if (killed && !bloodstarUsed)
        {
            RolledPerk blood = Find(item, "bloodstar");
            if (Activate(p, blood, null)) { state.Bloodstar = Value(blood, "amount"); state.BloodstarUntil = Time.time + 6f; }
        }
        // The token must exist, belong to this player and be at most 120 seconds old.
        if (castToken.Length == 0 || !Casts.TryGetValue(castToken, out TrackedCast tracked) || tracked.Cast.Player != p || Time.time - tracked.Created > 120f) return;
        SpellEffects.Cast cast = tracked.Cast;
        if (!cast.IsSpell || !cast.Successful || Classification.Describe(cast.Item)?.Category != "offensive_staff") return;
        // The runesurge roll is made once per cast, on its first confirmed hit, and the result is
        // reused for later hits.
        if (!tracked.Decided) { tracked.Decided = true; tracked.Enabled = Activate(p, Find(cast.Item, "runesurge"), null); }
        if (!tracked.Enabled) return;
        // Only eitr spent since the last confirmed hit counts: with Spent at 30 and then 50,
        // consumed is 30 and then 20.
        float consumed = Mathf.Max(0f, cast.Spent - tracked.SpentBasis);
        tracked.SpentBasis = cast.Spent;
        // Refunds per cast total at most 20% of max eitr. With max 100, runesurge 50 and 30
        // consumed, the refund is min(15, 20 minus what was already refunded).
        float refund = Mathf.Min(consumed * Item(cast.Item, "runesurge") / 100f, Mathf.Max(0f, p.GetMaxEitr() * .2f - tracked.Refunded));
        if (refund > 0f) { tracked.Refunded += refund; p.AddEitr(refund); }
    }

    /// <summary>
    /// The queue is trimmed to 512 entries, and entries older than 120 seconds are dropped from its
    /// front.
    /// </summary>
    internal static void Remember(Attack attack)
    {
        if (!SpellEffects.Casts.TryGetValue(attack, out SpellEffects.Cast cast) || !cast.IsSpell) return;
        Casts[cast.WorkToken] = new TrackedCast { Cast = cast, Created = Time.time };
        CastOrder.Enqueue(cast.WorkToken);
        while (CastOrder.Count > 512 || CastOrder.Count > 0 && Casts.TryGetValue(CastOrder.Peek(), out TrackedCast oldest) && Time.time - oldest.Created > 120f) Casts.Remove(CastOrder.Dequeue());
    }

    /// <summary>
    /// Resets the age of the cast now paying eitr, so a channelled spell keeps its token past 120
    /// seconds.
    /// </summary>
    internal static void Paid()
    {
        if (SpellEffects.Spending is { } cast && Casts.TryGetValue(cast.WorkToken, out TrackedCast tracked)) tracked.Created = Time.time;
    }
}

/// <summary>
/// Runs last, and only for attacks that actually started.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
internal static class TrackCombatCast
{ [HarmonyPriority(Priority.Last)] static void Postfix(Attack __instance, bool __result) { if (__result) CombatPerks.Remember(__instance); } }

[HarmonyPatch(typeof(Player), "RPC_UseEitr")]
internal static class KeepChannelAttribution
{ [HarmonyPriority(Priority.Last)] static void Postfix() => CombatPerks.Paid(); }
