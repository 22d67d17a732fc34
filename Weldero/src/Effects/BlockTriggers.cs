/*
 * Reacts to a player's block: it counts blocks in a rolling window kept in shared per-player
 * state, grants a barrier from one of two perks, arms a short timed wrath value, and sends part of
 * a ranged hit's damage back to an enemy attacker as blunt damage.
 */
using HarmonyLib;
using Weldero.Core;
using UnityEngine;
using static Weldero.Effects.EffectRuntime;

namespace Weldero.Effects;

internal static class BlockTriggers
{
    internal static void Apply(ArsenalPerks.BlockFrame frame, Character attacker)
    {
        Player p = frame.Player;
        HitData h = frame.Hit;
        State s = Get(p);
        // The count resets only when more than 5 seconds have passed since the window opened, so
        // three blocks must land inside one window to trigger the bastion barrier.
        if (Time.time - s.BlockWindow > 5f) { s.BlockWindow = Time.time; s.Blocks = 0; }
        s.Blocks++;
        RolledPerk bastion = Strongest(p, "heimdalls_bastion");
        if (bastion != null)
        {
            if (s.Blocks >= 3 && Activate(p, bastion, "block_barrier"))
            {
                Barrier(p, bastion, 6f);
                s.Blocks = 0;
            }
        }
        else { RolledPerk guard = Strongest(p, "runic_guard"); if (Activate(p, guard, "block_barrier")) Barrier(p, guard, 4f); }
        RolledPerk wrath = Strongest(p, "guardians_wrath");
        if (Activate(p, wrath, null))
        {
            s.Wrath = Value(wrath, "amount");
            s.WrathUntil = Time.time + 3f;
        }
        RolledPerk rebound = Strongest(p, "runic_rebound");
        // If 200 damage comes in and the amount is 25, 50 blunt damage goes back to the attacker.
        if (h.m_ranged && attacker != null && CombatRuntime.Enemy(p, attacker) && Activate(p, rebound, null))
            CombatRuntime.SendProc(p, attacker, frame.Incoming * Value(rebound, "amount") / 100f, HitData.DamageType.Blunt, null, "runic_rebound");
    }
}
