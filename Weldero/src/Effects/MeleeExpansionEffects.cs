/*
 * Extends melee weapons with per-family perk effects, reading perk values from the wielded item
 * and applying them through Harmony patches on Attack, Humanoid, Player and Character. Each attack
 * clone is mapped back to its item's primary or secondary attack template, so later hooks can tell
 * which attack is running. Only attacks with a recorded origin and a local owning player get
 * geometry, cost or cleave changes. Geometry is changed in a prefix and restored in a finalizer
 * around each melee, area and projectile call, while thread-static slots expose the triggering or
 * costed attack to code that runs inside those calls. Short-lived state, such as dodge discounts,
 * atgeir sweep refunds and stagger slowdowns, lives in weak tables or a capped dictionary keyed by
 * player, character or cast token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;
using static Weldero.Effects.CombatRuntime;

namespace Weldero.Effects;

internal static class MeleeExpansionEffects
{
    /// <summary>
    /// Maps every clone to the template it ultimately came from. Weak keys let discarded clones be
    /// collected without explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Origin> Origins = new();
    private static readonly ConditionalWeakTable<Player, DodgeCharge> DodgeCharges = new();
    /// <summary>
    /// Per-character slowdown of stagger decay from ringing_blow, read each stagger update until it
    /// expires.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Ring> Rings = new();
    /// <summary>
    /// Atgeir sweeps are keyed by cast token. SweepOrder keeps insertion order so AttackTriggered
    /// can evict the oldest first.
    /// </summary>
    private static readonly Dictionary<string, Sweep> Sweeps = new(StringComparer.Ordinal);
    private static readonly Queue<string> SweepOrder = new();
    private static readonly FieldInfo CurrentAttackField =
        AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo ChainLevel = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");

    /// <summary>
    /// Set only for the duration of OnAttackTrigger, so Outgoing can tell which attack produced a
    /// hit. The previous value is restored afterwards, so nested triggers unwind correctly.
    /// </summary>
    [ThreadStatic]
    internal static Attack? ActiveAttack;

    /// <summary>
    /// Set only during GetAttackStamina, which is the only time AttackCostReduction returns a
    /// nonzero value.
    /// </summary>
    [ThreadStatic]
    internal static Attack? CostAttack;

    internal static void RememberClone(Attack source, Attack clone)
    {
        // ConditionalWeakTable.Add throws on an existing key, so any stale entry for a reused
        // clone is removed first.
        Origins.Remove(clone);
        // If the source is itself a clone, its root is stored instead. Example: template T is
        // cloned to A, and A is cloned to B; B maps to T, so Primary and Secondary still match.
        Origins.Add(clone, new Origin
        {
            Source = Origins.TryGetValue(source, out Origin? origin) ? origin.Source : source
        });
    }

    internal static bool Secondary(Attack attack, ItemDrop.ItemData item)
    {
        // Matches by reference against the item's secondary template. An attack with no recorded
        // origin is never treated as secondary.
        return Origins.TryGetValue(attack, out Origin? origin) &&
               ReferenceEquals(origin.Source, item.m_shared.m_secondaryAttack);
    }

    internal static bool Primary(Attack attack, ItemDrop.ItemData item)
    {
        return Origins.TryGetValue(attack, out Origin? origin) &&
               ReferenceEquals(origin.Source, item.m_shared.m_attack);
    }

    private static Attack? Current(Player player)
    {
        return CurrentAttackField.GetValue(player) as Attack;
    }

    /// <summary>
    /// Succeeds only for an attack that has a recorded origin, a weapon, and a Player owner that is
    /// the local owner.
    /// </summary>
    private static bool Local(Attack attack, out Player player, out ItemDrop.ItemData item)
    {
        item = attack.GetWeapon()!;
        player = CharacterField.GetValue(attack) as Player;
        return player && player.IsOwner() && item != null && Origins.TryGetValue(attack, out _);
    }

    /// <summary>
    /// Clamps a perk value to the range 0 to cap, so negative or oversized rolls can't invert or
    /// exceed the effect. For example, a roll of 30 with cap 22 yields 22.
    /// </summary>
    private static float Amount(ItemDrop.ItemData item, string id, float cap)
    {
        return Mathf.Clamp(EffectRuntime.Item(item, id), 0, cap);
    }

    private static float Progress(Attack attack)
    {
        // The chain level is read by reflection and unboxed as an int before being passed with the
        // chain length.
        return (float)MeleeExpansion045.ComboProgress((int)ChainLevel.GetValue(attack)!, attack.m_attackChainLevels);
    }

    internal static Geometry ApplyGeometry(Attack attack)
    {
        // The snapshot is built before any check, so the caller always gets a value to hand back.
        // Changed stays false unless a melee family is found.
        Geometry saved = new()
        {
            Attack = attack,
            Range = attack.m_attackRange,
            Angle = attack.m_attackAngle,
            Radius = attack.m_attackRayWidth,
            Vertical = attack.m_maxYAngle,
            Noise = attack.m_attackHitNoise,
            Velocity = attack.m_projectileVel,
            MinimumVelocity = attack.m_projectileVelMin
        };
        if (!Local(attack, out Player? player, out ItemDrop.ItemData? item)) return saved;
        string family = Classification.MeleeFamily(item);
        bool melee = attack.m_attackType is Attack.AttackType.Horizontal or Attack.AttackType.Vertical;
        bool primary = Primary(attack, item);
        bool secondary = Secondary(attack, item);
        // Changed is set for any known family, even if no field below ends up modified. Restoring
        // then just writes the same values back.
        saved.Changed = family.Length != 0;
        // Example: longpoint 22 multiplies the sword's secondary range by 1.22.
        if (family == "sword" && secondary && melee)
            attack.m_attackRange *= 1f + Amount(item, "longpoint", 22) / 100f;
        if (family == "battleaxe" && primary && melee)
            attack.m_attackRange *= 1f + Amount(item, "long_haft", 18) / 100f;
        // Example: a 90° sweep with broad_sweep 35 becomes 121.5°, while 150° would become 202.5°
        // and is capped at 180°. Sweeps already at 180° or wider are skipped.
        if (family == "greatsword" && attack.m_attackType == Attack.AttackType.Horizontal &&
            saved.Angle < 180f)
            attack.m_attackAngle = Mathf.Min(180f, saved.Angle * (1f + Amount(item, "broad_sweep", 35) / 100f));
        // The two perks offset each other. Ringing 80 with hushed 0 gives 1.8, and hushed 70 with
        // ringing 0 gives 0.3.
        if (family == "knife")
            attack.m_attackHitNoise *=
                Mathf.Clamp(1f + (Amount(item, "ringing_steel", 80) - Amount(item, "hushed_steel", 70)) / 100f, .3f, 1.8f);
        if (family == "sledge" && attack.m_attackType == Attack.AttackType.Area)
            attack.m_attackRayWidth *=
                Mathf.Clamp(1f + (Amount(item, "earthshaker", 25) - Amount(item, "narrow_shock", 25)) / 100f, .75f, 1.25f);
        if (family == "spear")
        {
            // Example: a base of 30 plus high_thrust 20 gives 50, and a base of 50 gives 70 capped
            // to 60. The outer Max keeps a base already above 60 from being lowered.
            if (primary && melee)
                attack.m_maxYAngle = Mathf.Max(saved.Vertical,
                    Mathf.Min(60f, saved.Vertical + Amount(item, "high_thrust", 20)));
            // Only the thrown spear, a secondary projectile that consumes the item, gets faster.
            // Minimum and maximum velocity are scaled by the same factor.
            if (secondary && attack.m_attackType == Attack.AttackType.Projectile &&
                attack.m_consumeItem)
            {
                float factor = 1f + Amount(item, "spear_cast", 35) / 100f;
                attack.m_projectileVel *= factor;
                attack.m_projectileVelMin *= factor;
            }
        }
        return saved;
    }

    internal static void RestoreGeometry(Geometry? saved)
    {
        // Skips a null state and snapshots that were never marked changed, leaving the attack
        // untouched.
        if (saved is not { Changed: true }) return;
        Attack attack = saved.Attack;
        attack.m_attackRange = saved.Range;
        attack.m_attackAngle = saved.Angle;
        attack.m_attackRayWidth = saved.Radius;
        attack.m_maxYAngle = saved.Vertical;
        attack.m_attackHitNoise = saved.Noise;
        attack.m_projectileVel = saved.Velocity;
        attack.m_projectileVelMin = saved.MinimumVelocity;
    }

    /// <summary>
    /// Returns a bonus only for an active dual-axe primary combo, scaled by combo progress. For
    /// example, rising_tempo 18 at progress 0.5 gives 9.
    /// </summary>
    internal static float AnimationSpeedBonus(Player player, ItemDrop.ItemData? item)
    {
        Attack? attack = Current(player);
        if (item is null || attack is null || !player.InAttack() || !Primary(attack, item) ||
            Classification.MeleeFamily(item) != "dual_axes")
            return 0;
        return Amount(item, "rising_tempo", 18f) * Progress(attack);
    }

    internal static float AttackCostReduction(Player player)
    {
        // The owner comparison keeps a cost lookup for one player's attack from discounting
        // another player.
        if (CostAttack is not { } attack ||
            !Local(attack, out Player? owner, out ItemDrop.ItemData? item) ||
            owner != player || !Secondary(attack, item) ||
            Classification.MeleeFamily(item) != "battleaxe")
            return 0;
        return Amount(item, "haft_balance", 35);
    }

    internal static float AttackMovement(Player player, float native, bool rotation)
    {
        Attack? attack = Current(player);
        // Native factors outside 0 to just below 1 are returned unchanged, as is any call made
        // outside an attack.
        if (!player.InAttack() || attack is null || native >= 1f || native < 0f) return native;
        ItemDrop.ItemData weapon = attack.GetWeapon()!;
        if (weapon is null) return native;
        string family = Classification.MeleeFamily(weapon);
        // Rotation uses blade_pivot for greatswords. Movement uses duelist_step for swords, and
        // committed_swing negated for greatswords, so its sign passes into PenaltyFactor.
        float penaltyPercent = rotation
            ? family == "greatsword" ? Amount(weapon, "blade_pivot", 45f) : 0f
            : family == "sword" ? Amount(weapon, "duelist_step", 45f) :
              family == "greatsword" ? -Amount(weapon, "committed_swing", 35f) : 0f;
        return penaltyPercent == 0
            ? native
            : (float)MeleeExpansion045.PenaltyFactor(native, penaltyPercent);
    }

    internal static void AttackTriggered(Attack attack)
    {
        // Registers a refund window only for atgeir secondary attacks whose item carries
        // sweeping_reserve.
        if (!Local(attack, out Player player, out ItemDrop.ItemData item) ||
            !Secondary(attack, item) || Classification.MeleeFamily(item) != "atgeir" ||
            EffectRuntime.Find(item, "sweeping_reserve") is null)
            return;
        string token = SpellEffects.WorkTokenFor(attack);
        // Each cast token is registered at most once, so repeated triggers of the same cast keep
        // the first sweep and its victim set.
        if (token.Length == 0 || Sweeps.ContainsKey(token)) return;
        Sweeps.Add(token, new Sweep { Player = player, Item = item, Created = Time.time });
        SweepOrder.Enqueue(token);
        // Evicts from the front while more than 256 tokens are queued or the oldest sweep is over
        // 30 seconds old. The age check stops at a token whose sweep is already gone.
        while (SweepOrder.Count > 256 ||
               SweepOrder.Count > 0 && Sweeps.TryGetValue(SweepOrder.Peek(), out Sweep? expired) &&
               Time.time - expired.Created > 30)
            Sweeps.Remove(SweepOrder.Dequeue());
    }

    internal static void Outgoing(ActionContext context, Character target, HitData hit)
    {
        // Skips suppressed procs, ranged hits, non-enemies and hits already stamped as procs, so
        // effects never chain off their own proc damage.
        if (context.SuppressProcs || context.Item is null || !context.Player ||
            hit.m_ranged || !Enemy(context.Player, target) ||
            (Stamps.TryGetValue(hit, out Stamp? stamp) && stamp.Proc)) return;
        ItemDrop.ItemData item = context.Item;
        string family = Classification.MeleeFamily(item);
        Attack? attack = ActiveAttack;
        // Only the part of the bonus above 1 grows. Example: a bonus of 3 with needlework 40
        // becomes 3 + 2 × 0.4 = 3.8.
        if (family == "knife" && hit.m_backstabBonus > 1f)
            hit.m_backstabBonus += (hit.m_backstabBonus - 1f) * Amount(item, "needlework", 40) / 100f;
        if (family == "axe" && attack is not null && Secondary(attack, item))
            hit.m_staggerMultiplier *= 1f + Amount(item, "hooked_edge", 65) / 100f;
        // Twin finish applies only to multi-step primary chains once progress reaches 1.
        if (family == "dual_axes" && attack is not null && Primary(attack, item) &&
            attack.m_attackChainLevels > 1 && Progress(attack) >= 1)
            hit.m_staggerMultiplier *= 1f + Amount(item, "twin_finish", 80) / 100f;
        if (family == "mace")
        {
            // Example: controlled_impact 65 leaves 35% of the push force.
            hit.m_pushForce *= 1f - Amount(item, "controlled_impact", 65) / 100f;
            // Copies the item's proof onto the hit stamp, which ConfirmRinging later verifies on
            // the target's owner.
            if (EffectRuntime.Find(item, "ringing_blow") is not null)
                GatheringRuntime.CopyProof(Stamps.GetOrCreateValue(hit), item);
        }
    }

    internal static void Confirmed(Player player, Pending hit)
    {
        if (!player || !player.IsOwner() || hit.Ranged || hit.Item is null) return;
        // A fist hit grants a 3-second dodge discount, but only while the hitting item is still
        // the current weapon. A new hit overwrites the item, amount and expiry.
        if (Classification.MeleeFamily(hit.Item) == "fist" && ReferenceEquals(player.GetCurrentWeapon(), hit.Item))
        {
            float reduction = Amount(hit.Item, "pugilist_flow", 35);
            if (reduction > 0)
            {
                DodgeCharge charge = DodgeCharges.GetOrCreateValue(player);
                charge.Item = hit.Item;
                charge.Reduction = reduction;
                charge.Until = Time.time + 3;
                EffectRuntime.Activated?.Invoke(player, "pugilist_flow");
            }
        }
        // A refund requires a matching token, player and item, an age of 30 seconds or less,
        // positive spent stamina, and a new victim. HashSet.Add rejects repeat targets.
        if (hit.CastToken.Length == 0 ||
            !Sweeps.TryGetValue(hit.CastToken, out Sweep? sweep) ||
            sweep.Player != player || !ReferenceEquals(hit.Item, sweep.Item) ||
            Time.time - sweep.Created > 30 || hit.SpentStamina <= 0 ||
            !sweep.Victims.Add(hit.TargetId)) return;
        // The first victim earns nothing, and bonus victims are capped at two. Example: 20 stamina
        // with reserve 20 refunds 4 on the second victim and another 4 on the third, reaching 8 in
        // total. Later victims add nothing, because only the amount above what was already
        // refunded is paid out.
        int bonusVictims = Mathf.Min(2, sweep.Victims.Count - 1);
        float amount = hit.SpentStamina *
                       Amount(hit.Item, "sweeping_reserve", 20) * bonusVictims / 100f;
        float refund = Mathf.Max(0f, amount - sweep.Refunded);
        if (refund <= 0) return;
        player.AddStamina(refund);
        sweep.Refunded += refund;
        EffectRuntime.Activated?.Invoke(player, "sweeping_reserve");
    }

    internal static float DodgeCostReduction(Player player)
    {
        if (!DodgeCharges.TryGetValue(player, out DodgeCharge? charge))
            return 0;
        // An expired charge, or one whose item is no longer wielded, is removed as soon as it is
        // read.
        if (Time.time > charge.Until || !ReferenceEquals(player.GetCurrentWeapon(), charge.Item))
        {
            DodgeCharges.Remove(player);
            return 0;
        }
        return charge.Reduction;
    }

    internal static void ClearDodge(Player player) => DodgeCharges.Remove(player);

    internal static void EquipmentChanged(Player player)
    {
        // Drops the charge only when the current weapon is no longer the item that earned it.
        if (DodgeCharges.TryGetValue(player, out DodgeCharge? charge) &&
            !ReferenceEquals(player.GetCurrentWeapon(), charge.Item))
            DodgeCharges.Remove(player);
    }
    internal static float CleaveDivide(float skillFactor, float divisor, Attack attack)
    {
        // Called in place of a division inside DoMeleeAttack. A divisor of 1 or less, meaning no
        // split, keeps the native result.
        float native = skillFactor / divisor;
        if (divisor <= 1f || !Local(attack, out Player? player, out ItemDrop.ItemData? item) ||
            Classification.MeleeFamily(item) != "axe")
            return native;
        // Recovers part of the damage lost to the split. Example: skillFactor 10 and divisor 4
        // give a native 2.5, and hewing_edge 60 gives 2.5 + 7.5 × 0.6 = 7.
        return native + (skillFactor - native) *
            Amount(item, "hewing_edge", 60) / 100f;
    }

    internal static void ConfirmRinging(Character target, HitData hit)
    {
        // Runs on the target's owner and needs a non-proc stamp with positive health damage whose
        // fate JSON mentions ringing_blow.
        if (!target || !target.IsOwner() || target.IsPlayer() || target.IsDead() ||
            target.IsTamed() || hit.m_ranged ||
            hit.GetAttacker() is not Player player || !BaseAI.IsEnemy(player, target) ||
            !Stamps.TryGetValue(hit, out Stamp? stamp) ||
            stamp.Proc || stamp.ActualHealthDamage <= 0 ||
            stamp.FateJson.IndexOf("ringing_blow", StringComparison.Ordinal) < 0) return;
        GameObject? prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(stamp.Prefab) : null;
        // The stamped prefab must resolve to a mace, and the perk must come from the verified
        // stamp rather than from the hit itself.
        if (!prefab || Classification.MeleeFamily(prefab.GetComponent<ItemDrop>()
            ?.m_itemData) != "mace") return;
        RolledPerk? perk = GatheringRuntime.Verified(stamp)?.Perks.FirstOrDefault(p => p.Id == "ringing_blow");
        if (perk is null || !EffectRuntime.IsImplemented(perk)) return;
        float reduction = Mathf.Clamp(EffectRuntime.Value(perk, "amount"), 0f, 60f);
        if (reduction <= 0f) return;
        Ring ring = Rings.GetOrCreateValue(target);
        // While a ring is active, the stronger reduction is kept. An expired ring is replaced
        // outright, and either way the window resets to 3 seconds.
        ring.Reduction = ring.Until > Time.time ? Mathf.Max(ring.Reduction, reduction) : reduction;
        ring.Until = Time.time + 3f;
    }

    internal static float StaggerDecayTime(Character target, float dt)
    {
        if (!target.IsOwner() || !Rings.TryGetValue(target, out Ring? ring)) return dt;
        if (ring.Until <= Time.time)
        {
            Rings.Remove(target);
            return dt;
        }
        // Example: a reduction of 40 passes 60% of dt, so stagger decays more slowly. An expired
        // ring is removed and dt is returned unchanged.
        return dt * (1f - ring.Reduction / 100f);
    }

    private sealed class Origin
    {
        internal Attack Source = null!;
    }

    private sealed class DodgeCharge
    {
        internal ItemDrop.ItemData Item = null!;
        internal float Until;
        internal float Reduction;
    }

    private sealed class Sweep
    {
        internal Player Player = null!;
        internal ItemDrop.ItemData Item = null!;
        internal float Created;
        internal float Refunded;
        internal readonly HashSet<ZDOID> Victims = new();
    }

    private sealed class Ring
    {
        internal float Until;
        internal float Reduction;
    }

    /// <summary>
    /// Passed as Harmony state from the geometry prefix to its finalizer.
    /// </summary>
    internal sealed class Geometry
    {
        internal Attack Attack = null!;
        internal float Range, Angle, Radius, Vertical, Noise, Velocity, MinimumVelocity;
        internal bool Changed;
    }
}

[HarmonyPatch(typeof(Attack), "Clone")]
internal static class MeleeClone045
{
    private static void Postfix(Attack __instance, Attack __result) =>
        MeleeExpansionEffects.RememberClone(__instance, __result);
}

[HarmonyPatch]
internal static class MeleeGeometry045
{
    /// <summary>
    /// A finalizer runs even when the patched method throws, so the changed geometry is always
    /// restored.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        new[] { "DoMeleeAttack", "DoAreaAttack", "FireProjectileBurst" }
            .Select(name => AccessTools.Method(typeof(Attack), name)!);

    private static void Prefix(Attack __instance, out MeleeExpansionEffects.Geometry? __state) =>
        __state = MeleeExpansionEffects.ApplyGeometry(__instance);

    private static void Finalizer(MeleeExpansionEffects.Geometry? __state) =>
        MeleeExpansionEffects.RestoreGeometry(__state);
}

[HarmonyPatch(typeof(Attack), "Update")]
internal static class MeleeStartNoise045
{
    private static void Prefix(Attack __instance, Humanoid ___m_character,
        out float? __state)
    {
        __state = null;
        ItemDrop.ItemData item = __instance.GetWeapon()!;
        // Knife start noise uses the same offsetting clamp as hit noise in ApplyGeometry.
        if (___m_character is not Player player || !player.IsOwner() ||
            Classification.MeleeFamily(item) != "knife") return;
        float factor = Mathf.Clamp(1f +
                                   (Mathf.Clamp(EffectRuntime.Item(item, "ringing_steel"), 0f, 80f) -
                                    Mathf.Clamp(EffectRuntime.Item(item, "hushed_steel"), 0f, 70f)) / 100f,
            .3f, 1.8f);
        // Leaves the state null when the factor is effectively 1, so the finalizer skips the
        // write.
        if (Mathf.Approximately(factor, 1f)) return;
        __state = __instance.m_attackStartNoise;
        __instance.m_attackStartNoise *= factor;
    }

    private static void Finalizer(Attack __instance, float? __state)
    {
        if (__state.HasValue) __instance.m_attackStartNoise = __state.Value;
    }
}

[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
internal static class MeleeAction045
{
    /// <summary>
    /// Runs first so other prefixes on OnAttackTrigger already see ActiveAttack.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Attack __instance, out Attack? __state)
    {
        __state = MeleeExpansionEffects.ActiveAttack;
        MeleeExpansionEffects.ActiveAttack = __instance;
        MeleeExpansionEffects.AttackTriggered(__instance);
    }

    private static void Finalizer(Attack? __state) => MeleeExpansionEffects.ActiveAttack = __state;
}

[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class MeleeCostScope045
{
    private static void Prefix(Attack __instance, out Attack? __state)
    {
        __state = MeleeExpansionEffects.CostAttack;
        MeleeExpansionEffects.CostAttack = __instance;
    }

    private static void Finalizer(Attack? __state) => MeleeExpansionEffects.CostAttack = __state;
}

[HarmonyPatch]
internal static class MeleeAttackMotion045
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        new[] { "GetAttackSpeedFactorMovement", "GetAttackSpeedFactorRotation" }
            .Select(name => AccessTools.Method(typeof(Humanoid), name)!);

    private static void Postfix(Humanoid __instance, MethodBase __originalMethod, ref float __result)
    {
        // The original method's name ending tells the rotation factor apart from the movement
        // factor.
        if (__instance is Player player && player.IsOwner())
            __result = MeleeExpansionEffects.AttackMovement(player, __result,
                __originalMethod.Name.EndsWith("Rotation", StringComparison.Ordinal));
    }
}

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class MeleeCleave045
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        // Looks for a float 0.75 load followed by mul and then div. With a numerator a and a base
        // b on the stack, this computes a / (b × 0.75), so the div's operands become
        // CleaveDivide's first two arguments.
        int[] matches = Enumerable.Range(2, Math.Max(0, code.Count - 2)).Where(i =>
            code[i].opcode == System.Reflection.Emit.OpCodes.Div &&
            code[i - 1].opcode == System.Reflection.Emit.OpCodes.Mul &&
            code[i - 2].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
            code[i - 2].operand is float f && Math.Abs(f - .75f) < .0001f).ToArray();
        // Anything other than exactly one match leaves the method unpatched and logs a warning.
        if (matches.Length != 1)
        {
            Plugin.LogWarning("Hewing Edge disabled: native multi-target damage divisor changed.");
            return code;
        }
        int insertAt = matches[0];
        // Copying the div instruction carries its labels and blocks onto the inserted load, so
        // branches that targeted the div now land on it.
        CodeInstruction loadAttack = new(code[insertAt])
        {
            opcode = System.Reflection.Emit.OpCodes.Ldarg_0, operand = null
        };
        // The div is replaced by a call to CleaveDivide, and the attack is loaded just before it
        // as the third argument.
        code[insertAt] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
            AccessTools.Method(typeof(MeleeExpansionEffects), nameof(MeleeExpansionEffects.CleaveDivide)));
        code.Insert(insertAt, loadAttack);
        return code;
    }
}

[HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class MeleeDodgeUsed045
{
    /// <summary>
    /// Records whether a dodge was already underway, so the postfix can detect a dodge starting and
    /// consume the discount once.
    /// </summary>
    private static void Prefix(Player __instance, out bool __state) =>
        __state = __instance.InDodge();

    private static void Postfix(Player __instance, bool __state)
    {
        if (!__state && __instance.InDodge())
            MeleeExpansionEffects.ClearDodge(__instance);
    }
}

[HarmonyPatch]
internal static class MeleeWeaponChange045
{
    /// <summary>
    /// Both equip and unequip with an item and a flag re-check whether a pending dodge discount
    /// still matches the wielded weapon.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        new[]
        {
            AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) }),
            AccessTools.Method(typeof(Humanoid), "UnequipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })
        }!;

    private static void Postfix(Humanoid __instance)
    {
        if (__instance is Player player) MeleeExpansionEffects.EquipmentChanged(player);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class MeleeRingingHit045
{
    /// <summary>
    /// Runs last and only when the original ran, so skipped damage calls never apply a ring.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Character __instance, HitData hit, bool __runOriginal)
    {
        if (__runOriginal) MeleeExpansionEffects.ConfirmRinging(__instance, hit);
    }
}

[HarmonyPatch(typeof(Character), "UpdateStagger")]
internal static class MeleeRingingDecay045
{
    /// <summary>
    /// Replaces dt before the native stagger update, slowing its decay while a ring is active.
    /// </summary>
    private static void Prefix(Character __instance, ref float dt) =>
        dt = MeleeExpansionEffects.StaggerDecayTime(__instance, dt);
}
