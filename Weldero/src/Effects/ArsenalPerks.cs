/*
 * Evaluates item and shield perks in combat: conditional bonus-damage percentages on outgoing
 * hits, a stagger bonus for long shots, effects on confirmed hits and kills, and reactions to
 * successful shield blocks. Per-player State in a weak table links these paths, for example
 * relentless-hit tracking, the riposte window a timed block opens for later melee hits, and the
 * martial-rhythm counter. A block runs as a scope: the BlockAttack prefix publishes a
 * thread-static BlockFrame. While it is open, the BlockDamage and RPC_UseStamina patches add the
 * damage blocked and the stamina spent to it, and the postfix sends the frame to the block
 * handlers and restores the outer frame. A SEMan.Update postfix mirrors the wet, burning and frost
 * states into a ZDO int so that non-owners can test them.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects
{
    static class ArsenalPerks
    {
        /// <summary>
        /// LastHit starts at -1000 so the 3-second relentless window is closed until a real hit;
        /// Attacks and AttackOrder together form a bounded set of claimed cast tokens.
        /// </summary>
        internal sealed class State
        {
            public float LastHit = -1000f;
            public ZDOID LastVictim;
            public readonly HashSet<string> Attacks = new(System.StringComparer.Ordinal);
            public readonly Queue<string> AttackOrder = new();
            public float RiposteUntil;
            public float Riposte;
            public ItemDrop.ItemData RiposteShield;
            public int PaidHits;
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, State> States = new();

        /// <summary>
        /// The State is created on first request and dropped together with its Player.
        /// </summary>
        internal static State Get(Player player) => States.GetValue(player, _ => new State());

        /// <summary>
        /// Returns the sum of bonus percentages whose conditions hold and logs each one as
        /// contribution parts on the hit's stamp; returns 0 for suppressed contexts, a missing
        /// player or item, and proc hits.
        /// </summary>
        internal static float Apply(
            CombatRuntime.ActionContext context, Character target, HitData hit)
        {
            if (context.SuppressProcs || !context.Player || context.Item == null ||
                CombatRuntime.Stamps.TryGetValue(hit, out var identity) && identity.Proc)
                return 0f;
            var player = context.Player;
            var item = context.Item;
            var state = Get(player);
            float total = 0f;
            // A bonus counts only when its condition holds and the item's value for that id is
            // positive.
            void Bonus(string id, bool enabled)
            {
                if (!enabled) return;
                float amount = EffectRuntime.Item(item, id);
                if (amount <= 0f) return;
                total += amount;
                AddDirectContribution(hit, id, amount);
            }

            string category = Classification.Describe(item)?.Category;
            // Positional and riposte bonuses apply only to non-ranged hits with melee, axe or
            // pickaxe items.
            if (!hit.m_ranged &&
                category is "melee" or "axe" or "pickaxe")
            {
                // Lateral points from the target to the player on the ground plane; a dot product
                // with the target's facing below -0.5 puts the player more than 120° off the
                // target's front, and directly behind gives -1.
                var lateral = player.transform.position - target.transform.position;
                lateral.y = 0f;
                var forward = target.transform.forward;
                forward.y = 0f;
                Bonus("flanking_edge", lateral.sqrMagnitude > 0.001f &&
                    Vector3.Dot(lateral.normalized, forward.normalized) < -0.5f);
                // The Find check keeps the enemy scan from running unless the perk exists; 36 is 6
                // squared, so the target must be within 6 units and the only enemy nearby.
                if (EffectRuntime.Find(item, "dueling_edge") != null)
                    Bonus("dueling_edge",
                        Vector3.SqrMagnitude(target.transform.position - player.transform.position) <= 36f &&
                        Enemies(player, 6f) == 1);
                if (EffectRuntime.Find(item, "surrounded_edge") != null)
                    Bonus("surrounded_edge", Enemies(player, 8f) >= 3);
                // Relentless needs a confirmed hit on the same ZDOID within the last 3 seconds, as
                // recorded by Confirmed.
                Bonus("relentless_edge",
                    Time.time - state.LastHit <= 3f && state.LastVictim == target.GetZDOID());
                // Grounded impact scales push force only and adds no damage percentage.
                float grounded = EffectRuntime.Item(item, "grounded_impact");
                if (grounded > 0f && target.IsOnGround())
                    hit.m_pushForce *= EffectRuntime.Multiplier(grounded);
                // The riposte adds its stored amount directly, and only while the window is open
                // and the shield that opened it is still equipped.
                if (state.RiposteUntil > Time.time && state.RiposteShield != null &&
                    state.RiposteShield.m_equipped &&
                    EffectRuntime.Equipped(player).Contains(state.RiposteShield))
                {
                    total += state.Riposte;
                    AddDirectContribution(hit, "parry_riposte", state.Riposte);
                }
            }
            // Ranged bonuses need a known launch position; highground requires launching at least
            // 3 units above the impact point.
            if (hit.m_ranged && context.LaunchPosition is { } launch)
            {
                Bonus("highground", launch.y - hit.m_point.y >= 3f);
                // For example, a player with 100 max health qualifies against a target with 300 or
                // more.
                Bonus("giant_hunter", target.GetMaxHealth() >= player.GetMaxHealth() * 3f);
                if (EffectRuntime.Find(item, "airborne_hunter") != null)
                    Bonus("airborne_hunter", !target.IsOnGround() && !target.IsSwimming());
                // Needs stamina above half and at least 8 seconds since the player's recorded
                // LastDamage time.
                Bonus("steady_release", player.GetStaminaPercentage() > .5f &&
                    Time.time - EffectRuntime.Get(player).LastDamage >= 8f);
            }
            // The bit values match NativeMask: 1 wet, 2 burning, 4 frost.
            if (EffectRuntime.Find(item, "wet_conduit") != null)
                Bonus("wet_conduit", ArsenalStatus.Has(target, 1));
            if (EffectRuntime.Find(item, "cinder_hunter") != null)
                Bonus("cinder_hunter", ArsenalStatus.Has(target, 2));
            if (EffectRuntime.Find(item, "frozen_focus") != null)
                Bonus("frozen_focus", ArsenalStatus.Has(target, 4));
            // The GetMaxEitr check keeps the eitr ratio from dividing by zero for players without
            // eitr.
            if (EffectRuntime.Find(item, "arcane_precision") != null)
                Bonus("arcane_precision", player.GetHealthPercentage() > .75f &&
                    player.GetMaxEitr() > 0f && player.GetEitr() / player.GetMaxEitr() > .5f);
            return total;
        }

        /// <summary>
        /// Ranged, non-proc hits launched at least 15 units from the impact point get the item's
        /// pinning_shot value.
        /// </summary>
        internal static float StaggerBonus(CombatRuntime.ActionContext context, HitData hit)
        {
            if (context.SuppressProcs || CombatRuntime.Stamps.TryGetValue(hit, out var stamp) && stamp.Proc ||
                !hit.m_ranged || context.LaunchPosition is not { } launch ||
                Vector3.Distance(launch, hit.m_point) < 15f) return 0f;
            return EffectRuntime.Item(context.Item, "pinning_shot");
        }

        /// <summary>
        /// Counting stops at 3, so the result is at most 3; the callers only test for 1 or for at
        /// least 3.
        /// </summary>
        static int Enemies(Player p, float radius)
        {
            int n = 0; float limit = radius * radius;
            foreach (var c in Character.GetAllCharacters())
                if (c && Vector3.SqrMagnitude(c.transform.position - p.transform.position) <= limit &&
                    CombatRuntime.Enemy(p, c) && ++n >= 3) break;
            return n;
        }

        /// <summary>
        /// Spreads the percentage over each positive channel of the hit, so 20 percent on 50 slash
        /// logs a slash part of 10; only the seven listed channels are recorded.
        /// </summary>
        internal static void AddDirectContribution(HitData hit, string id, float percent)
        {
            if (percent <= 0f) return;
            var parts = CombatRuntime.Stamps.GetOrCreateValue(hit).Parts;
            var d = hit.m_damage;
            void Part(string element, float amount)
            {
                if (amount > 0f)
                    parts.Add(new DamageContribution
                    {
                        SourceId = id, Element = element, Amount = amount * percent / 100f
                    });
            }
            Part("damage", d.m_damage); Part("blunt", d.m_blunt); Part("slash", d.m_slash);
            Part("pierce", d.m_pierce); Part("frost", d.m_frost); Part("lightning", d.m_lightning);
            Part("nonplayer", d.m_nonPlayer);
        }

        /// <summary>
        /// Adds percent of each baseline channel to result, and a negative percent adds nothing;
        /// baseline slash 40 at 25 percent adds 10.
        /// </summary>
        internal static void AddDirectDamage(
            ref HitData.DamageTypes result, HitData.DamageTypes baseline, float percent)
        {
            float fraction = Mathf.Max(0f, percent) / 100f;
            result.m_damage += baseline.m_damage * fraction;
            result.m_blunt += baseline.m_blunt * fraction;
            result.m_slash += baseline.m_slash * fraction;
            result.m_pierce += baseline.m_pierce * fraction;
            result.m_frost += baseline.m_frost * fraction;
            result.m_lightning += baseline.m_lightning * fraction;
            result.m_nonPlayer += baseline.m_nonPlayer * fraction;
        }

        /// <summary>
        /// Runs for a confirmed hit; it refreshes the relentless tracking before applying the
        /// on-hit perks and, when killed, the kill perks.
        /// </summary>
        internal static void Confirmed(Player p, CombatRuntime.Pending pending, bool killed)
        {
            var state = Get(p); state.LastHit = Time.time; state.LastVictim = pending.TargetId;
            var item = pending.Item;
            var martial = EffectRuntime.Find(item, "martial_rhythm");
            // Martial rhythm counts only melee hits that spent stamina and carry a cast token seen
            // for the first time.
            if (!pending.Ranged && martial != null && pending.SpentStamina > 0f &&
                pending.CastToken.Length > 0 && state.Attacks.Add(pending.CastToken))
            {
                // Only one victim may claim a cast token; old tokens expire.
                state.AttackOrder.Enqueue(pending.CastToken);
                // Keeps at most 256 tokens; the oldest leaves the set first, so it could be
                // claimed again.
                while (state.AttackOrder.Count > 256)
                    state.Attacks.Remove(state.AttackOrder.Dequeue());
                // Every third paid hit refunds the clamped percentage of that hit's stamina:
                // spending 20 at amount 30 returns 6 on hits 3, 6, 9.
                if (++state.PaidHits % 3 == 0)
                {
                    p.AddStamina(pending.SpentStamina *
                        Mathf.Clamp(EffectRuntime.Value(martial, "amount"), 0f, 85f) / 100f);
                    EffectRuntime.Activated?.Invoke(p, martial.Id);
                }
            }
            var mend = EffectRuntime.Find(item, "spell_repair");
            if (EffectRuntime.Activate(p, mend))
                Repair(item, EffectRuntime.Value(mend, "amount"));
            if (!killed) return;
            var breath = EffectRuntime.Find(item, "sorcerers_breath");
            // Kill perks: restore a percentage of maximum stamina, then the soul shelter barrier.
            if (EffectRuntime.Activate(p, breath))
                p.AddStamina(p.GetMaxStamina() *
                    Mathf.Clamp(EffectRuntime.Value(breath, "amount"), 0f, 100f) / 100f);
            var soul = EffectRuntime.Find(item, "soul_shelter");
            if (EffectRuntime.Activate(p, soul)) EffectRuntime.Barrier(p, soul, 6f);
        }

        /// <summary>
        /// Restores a fraction of the missing durability: max 200, current 100, amount 25 gives
        /// 125; the fraction is clamped to 0..1, and items without durability are unchanged.
        /// </summary>
        internal static void Repair(ItemDrop.ItemData item, float amount)
        {
            if (!item.m_shared.m_useDurability) return;
            float maximum = item.GetMaxDurability();
            item.m_durability = Mathf.Min(maximum, item.m_durability +
                Mathf.Max(0f, maximum - item.m_durability) * Mathf.Clamp01(amount / 100f));
        }

        /// <summary>
        /// Reflection handle for Player's private stamina regen timer, read and written by shield
        /// composure.
        /// </summary>
        static readonly System.Reflection.FieldInfo RegenTimer =
            AccessTools.Field(typeof(Player), "m_staminaRegenTimer");

        /// <summary>
        /// Holds the totals for one block: Incoming is the hit's total before blocking, Blocked is
        /// the damage BlockDamage removed, and Spent is the stamina drained.
        /// </summary>
        internal sealed class BlockFrame
        {
            public Player Player;
            public ItemDrop.ItemData Shield;
            public HitData Hit;
            public bool Timed;
            public float Incoming, Blocked, Spent;
        }

        /// <summary>
        /// Thread-static, so each thread sees its own open frame; nested blocks chain through
        /// Scope.Previous.
        /// </summary>
        [System.ThreadStatic] internal static BlockFrame Blocking;

        /// <summary>
        /// Nothing triggers for proc hits, blocks that stopped no damage, or attackers that are
        /// missing or not enemies.
        /// </summary>
        internal static void Blocked(BlockFrame frame, Character attacker)
        {
            if (CombatRuntime.Stamps.TryGetValue(frame.Hit, out var manufactured) && manufactured.Proc ||
                frame.Blocked <= 0f || !attacker || !CombatRuntime.Enemy(frame.Player, attacker)) return;
            var player = frame.Player;
            var shield = frame.Shield;
            var breath = EffectRuntime.Find(shield, "shield_breath");
            if (frame.Spent > 0f && EffectRuntime.Activate(player, breath))
                player.AddStamina(frame.Spent *
                    Mathf.Clamp(EffectRuntime.Value(breath, "amount"), 0f, 85f) / 100f);
            var mend = EffectRuntime.Find(shield, "shield_mending");
            if (EffectRuntime.Activate(player, mend))
                Repair(shield, EffectRuntime.Value(mend, "amount"));
            if (frame.Hit.m_ranged)
            {
                // Composure shortens the remaining regen delay by the clamped percentage on ranged
                // blocks, so a delay of 2 at 50 percent becomes 1.
                var composure = EffectRuntime.Find(shield, "shield_composure");
                // Reuse Valheim's shared regen timer.
                if (EffectRuntime.Activate(player, composure))
                    RegenTimer.SetValue(player, Mathf.Max(0f, (float)RegenTimer.GetValue(player)) *
                        (1f - Mathf.Clamp(EffectRuntime.Value(composure, "amount"), 0f, 85f) / 100f));
            }
            else
            {
                // On melee blocks, rebuke sends frost damage back as a proc, equal to a percentage
                // of the damage blocked.
                var rebuke = EffectRuntime.Find(shield, "shield_rebuke");
                if (EffectRuntime.Activate(player, rebuke))
                    CombatRuntime.SendProc(player, attacker,
                        frame.Blocked * EffectRuntime.Value(rebuke, "amount") / 100f,
                        HitData.DamageType.Frost, null, "shield_rebuke");
            }
            // A timed block opens a 4-second riposte window that Apply reads on the player's next
            // melee hits.
            if (frame.Timed)
            {
                var riposte = EffectRuntime.Find(shield, "parry_riposte");
                if (EffectRuntime.Activate(player, riposte))
                {
                    var state = Get(player);
                    state.Riposte = EffectRuntime.Value(riposte, "amount");
                    state.RiposteUntil = Time.time + 4f;
                    state.RiposteShield = shield;
                }
            }
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
    static class ArsenalStatus
    {
        /// <summary>
        /// A stable hash keeps the key the same on every client.
        /// </summary>
        internal static readonly int Key =
            StringExtensionMethods.GetStableHashCode("Weldero.Arsenal.Status");

        internal static int NativeMask(SEMan manager) =>
            (manager.HaveStatusEffect(SEMan.s_statusEffectWet) ? 1 : 0) |
            (manager.HaveStatusEffect(SEMan.s_statusEffectBurning) ? 2 : 0) |
            (manager.HaveStatusEffect(SEMan.s_statusEffectFrost) ? 4 : 0);

        /// <summary>
        /// Non-owners of a networked character read the mask its owner published; otherwise the
        /// local SEMan is checked directly.
        /// </summary>
        internal static bool Has(Character target, int bit)
        {
            var view = target.GetComponent<ZNetView>();
            int mask = view && view.IsValid() && !view.IsOwner()
                ? view.GetZDO().GetInt(Key) : NativeMask(target.GetSEMan());
            return (mask & bit) != 0;
        }

        static void Postfix(SEMan __instance, ZDO zdo)
        {
            // Only the ZDO owner writes, and only on change; the -1 default forces a first write
            // even when the mask is 0.
            if (zdo == null || !zdo.IsOwner()) return;
            int mask = NativeMask(__instance);
            if (zdo.GetInt(Key, -1) != mask) zdo.Set(Key, mask);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class ArsenalBlockScope
    {
        static readonly System.Reflection.MethodInfo CurrentBlocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        sealed class Scope
        {
            public ArsenalPerks.BlockFrame Previous, Frame;
        }

        /// <summary>
        /// Blocking is cleared first so that a block with no qualifying shield cannot add to an
        /// outer frame; the previous frame is saved for restoring.
        /// </summary>
        static void Prefix(Humanoid __instance, HitData hit, float ___m_blockTimer,
            out Scope __state)
        {
            __state = new Scope { Previous = ArsenalPerks.Blocking };
            ArsenalPerks.Blocking = null;
            if (__instance is not Player player || !player.IsOwner()) return;
            if (CombatRuntime.Stamps.TryGetValue(hit, out var manufactured) && manufactured.Proc)
                return;
            var shield = CurrentBlocker.Invoke(player, null) as ItemDrop.ItemData;
            if (shield is not { m_shared: { m_itemType: ItemDrop.ItemData.ItemType.Shield } })
                return;
            // A block counts as timed when the shield has a timed bonus above 1 and the block
            // timer is in [0, 0.25).
            __state.Frame = new ArsenalPerks.BlockFrame
            {
                Player = player, Shield = shield, Hit = hit,
                Incoming = hit.GetTotalDamage(),
                Timed = shield.m_shared.m_timedBlockBonus > 1f &&
                    ___m_blockTimer >= 0f && ___m_blockTimer < .25f
            };
            ArsenalPerks.Blocking = __state.Frame;
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped BlockAttack; the outer frame is
        /// restored before the handlers run, in a fixed order.
        /// </summary>
        static void Postfix(Character attacker, bool __result, bool __runOriginal, Scope __state)
        {
            if (__state == null) return;
            ArsenalPerks.Blocking = __state.Previous;
            var frame = __state.Frame;
            if (!__runOriginal || !__result || frame == null || frame.Blocked <= 0f ||
                CombatRuntime.Stamps.TryGetValue(frame.Hit, out var manufactured) && manufactured.Proc)
                return;
            BlockTriggers.Apply(frame, attacker);
            SurvivalPerks.OnBlock(frame.Player, frame.Blocked);
            ArsenalPerks.Blocked(frame, attacker);
            GuardExpansionEffects.Blocked(frame, attacker);
        }

        /// <summary>
        /// Restores the outer frame if BlockAttack throws, since the postfix would not run.
        /// </summary>
        static void Finalizer(Scope __state)
        {
            if (__state != null) ArsenalPerks.Blocking = __state.Previous;
        }
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.BlockDamage))]
    static class ArsenalBlockedAmount
    {
        /// <summary>
        /// Records blockable damage before the call only for the open frame's hit; -1 marks calls
        /// that are not tracked.
        /// </summary>
        static void Prefix(HitData __instance, out float __state) =>
            __state = ArsenalPerks.Blocking?.Hit == __instance ? __instance.GetTotalBlockableDamage() : -1f;

        static void Postfix(HitData __instance, float __state)
        {
            var frame = ArsenalPerks.Blocking;
            if (__state >= 0f && frame?.Hit == __instance)
                frame.Blocked += Mathf.Max(0f, __state - __instance.GetTotalBlockableDamage());
        }
    }

    [HarmonyPatch(typeof(Player), "RPC_UseStamina")]
    static class ArsenalBlockCost
    {
        /// <summary>
        /// Stamina is read before the RPC; with first priority the postfix measures the drop before
        /// other postfixes change stamina.
        /// </summary>
        static void Prefix(Player __instance, out float __state) =>
            __state = ArsenalPerks.Blocking?.Player == __instance ? __instance.GetStamina() : -1f;

        [HarmonyPriority(Priority.First)]
        static void Postfix(Player __instance, float __state)
        {
            var frame = ArsenalPerks.Blocking;
            if (__state >= 0f && frame?.Player == __instance)
                frame.Spent += Mathf.Max(0f, __state - __instance.GetStamina());
        }
    }
}
