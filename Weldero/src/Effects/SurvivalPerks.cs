/*
 * Keeps per-player timing state (running and blocking start times, dodge and block regen windows,
 * air-jump use) and combines it with equipped-item perk values to adjust noise, stealth, jumping,
 * food, wetness, rest, parry, fall damage and stamina. SurvivalStateUpdate refreshes the timers
 * each Update on the owning client, and Bonus reads them to report conditional stat bonuses.
 * OnDodge and OnBlock open timed windows whose stored regen values Bonus reports as second_wind.
 * SkywardLeap sets AirHeightBonus only around its own call to ApplyStatusEffectJumpMods, so
 * Featherbound adds that extra height only to the air jump.
 */
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;

using System.Linq;
using System.Reflection.Emit;
using Weldero.Core;
using UnityEngine;

namespace Weldero.Effects;

static class SurvivalPerks
{
    /// <summary>
    /// ConditionalWeakTable lets each player's State be collected together with the Player it
    /// belongs to.
    /// </summary>
    static readonly ConditionalWeakTable<Player, State> States = new();
    internal sealed class State
    {
        /// <summary>
        /// The timer fields hold Time.time values. RunningSince and BlockingSince use -1 to mean
        /// "not currently doing it".
        /// </summary>
        internal float GuardUntil, GuardRegen, StormUntil, StormRegen, RunningSince = -1f, BlockingSince = -1f;
        internal bool AirJumpUsed;
    }
    /// <summary>
    /// This is zero except inside SkywardLeap's try block, which restores the previous value
    /// afterwards.
    /// </summary>
    [ThreadStatic] internal static float AirHeightBonus;
    internal static State Get(Player player) => States.GetValue(player, _ => new());
    /// <summary>
    /// Raw sums a perk's value over every equipped item, whereas Best uses only the single perk
    /// that Strongest picks.
    /// </summary>
    internal static float Raw(Player p, string id) => EffectRuntime.Equipped(p).Sum(item => EffectRuntime.Item(item, id));
    internal static float Best(Player p, string id) => EffectRuntime.Value(EffectRuntime.Strongest(p, id));
    internal static float Bonus(Player p, string stat)
    {
        var state = Get(p);
        switch (stat)
        {
            // Example: running since 10 with Time.time at 14.5 gives 4.5 seconds, which is at
            // least 4, so the longstride value applies.
            case "springstep": return state.RunningSince >= 0 && Time.time - state.RunningSince >= 4 ? Best(p, "longstride") : 0;
            case "fleetfoot": return p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet) ? Best(p, "rainwalker") : 0;
            case "efficient_guard": return state.BlockingSince >= 0 && Time.time - state.BlockingSince >= 1.5f ? Best(p, "anchor_stance") : 0;
            case "recovery": return p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting) ? Best(p, "breath_of_hearth") : 0;
            // Each window counts only while it is unexpired and the matching perk is still
            // equipped, and the two are added together.
            case "second_wind": return (state.GuardUntil > Time.time && Best(p, "guard_focus") > 0 ? state.GuardRegen : 0) + (state.StormUntil > Time.time && Best(p, "storm_step") > 0 ? state.StormRegen : 0);
            case "soft_landing": return Best(p, "valkyrie_poise");
        }
        return 0;
    }
    internal static void OnDodge(Player p)
    {
        var perk = EffectRuntime.Strongest(p, "storm_step"); if (!EffectRuntime.Activate(p, perk)) return;
        var state = Get(p); state.StormRegen = EffectRuntime.Value(perk); state.StormUntil = Time.time + 4;
    }
    internal static void OnBlock(Player p, float blocked)
    {
        var guard = EffectRuntime.Strongest(p, "guard_focus"); if (EffectRuntime.Activate(p, guard)) { var state = Get(p); state.GuardRegen = EffectRuntime.Value(guard); state.GuardUntil = Time.time + 6; }
        // Example: max stamina 100, 50 blocked and a perk value of 20 give 50*20/100 = 10. That is
        // under the 15 cap, so 10 stamina is restored.
        var reserve = EffectRuntime.Strongest(p, "oathkeepers_reserve"); if (blocked > 0 && EffectRuntime.Activate(p, reserve)) p.AddStamina(Mathf.Min(p.GetMaxStamina() * .15f, blocked * EffectRuntime.Value(reserve) / 100));
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
static class SurvivalStateUpdate
{
    static void Postfix(Player __instance)
    {
        if (!__instance.IsOwner()) return;
        var state = SurvivalPerks.Get(__instance);
        bool running = __instance.IsRunning() && __instance.GetVelocity().sqrMagnitude > .1f;
        // The start time is set on the first running frame, kept while running continues, and
        // reset to -1 when running stops.
        state.RunningSince = running ? state.RunningSince < 0 ? Time.time : state.RunningSince : -1;
        bool blocking = __instance.IsBlocking() && __instance.GetVelocity().sqrMagnitude < .1f && __instance.IsOnGround();
        state.BlockingSince = blocking ? state.BlockingSince < 0 ? Time.time : state.BlockingSince : -1;
        // Touching ground or water is what re-arms SkywardLeap's single air jump.
        if (__instance.IsOnGround() || __instance.IsSwimming()) state.AirJumpUsed = false;
    }
}
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyNoise))]
static class MuffledSteps
{
    /// <summary>
    /// The clamp limits the reduction to 80%. For example, a summed value of 30 multiplies noise by
    /// 0.7.
    /// </summary>
    static void Postfix(Character ___m_character, ref float noise) { if (___m_character is Player p) noise *= 1 - Mathf.Clamp(SurvivalPerks.Raw(p, "muffled_steps"), 0, 80) / 100; }
}
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStealth))]
static class Shadowweave
{
    static void Postfix(Character ___m_character, ref float stealth)
    {
        // The .05 floor keeps stealth from reaching zero even at the 75% cap.
        if (___m_character is Player p && p.IsSneaking())
            stealth = Mathf.Max(.05f, stealth * (1 - Mathf.Clamp(SurvivalPerks.Raw(p, "shadowweave"), 0, 75) / 100));
    }
}
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
static class Featherbound
{
    /// <summary>
    /// The square root is applied because jump height grows with the square of vertical speed. A
    /// total of 100 scales speed by about 1.41, which roughly doubles the height.
    /// </summary>
    static void Postfix(Character ___m_character, ref Vector3 jump) { if (___m_character is Player p && jump.y > 0) jump.y *= Mathf.Sqrt(1 + Mathf.Clamp(SurvivalPerks.Raw(p, "featherbound") + SurvivalPerks.AirHeightBonus, 0, 150) / 100); }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
static class SlowFeast
{
    static void Prefix(Player __instance, float dt, bool forceUpdate, ref float ___m_foodUpdateTimer)
    {
        if (forceUpdate || !__instance.IsOwner()) return;
        // Example: slow_feast 100 gives a rate of 2, so the prefix adds dt * m_foodRate * (0.5 -
        // 1), subtracting half of that amount from the timer.
        float rate = 1 + Mathf.Clamp(SurvivalPerks.Raw(__instance, "slow_feast"), 0, 100) / 100;
        ___m_foodUpdateTimer += dt * Game.m_foodRate * (1 / rate - 1);
    }
}
[HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
static class RainShedding
{
    /// <summary>
    /// Harmony's __state carries the pre-update m_time to the postfix.
    /// </summary>
    static void Prefix(float ___m_time, out float __state) => __state = ___m_time;
    static void Postfix(SE_Wet __instance, ref float ___m_time, float __state)
    {
        if (__instance.m_character is not Player player || !player.IsOwner()) return;
        float shedding = Mathf.Clamp(SurvivalPerks.Raw(player, "rain_shedding"), 0, 85) / 100;
        // The elapsed change is divided by 1 - shedding. With shedding 0.5, a step of 1 becomes 2.
        // The 85 clamp keeps the divisor at 0.15 or above.
        ___m_time = __state + (___m_time - __state) / (1 - shedding);
    }
}
[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
static class CampMemory
{
    static void Prefix(SE_Rested __instance, out Vector2 __state)
    {
        // The original TTL values are saved even for non-players so the Finalizer can always
        // restore them.
        __state = new(__instance.m_baseTTL, __instance.m_TTLPerComfortLevel);
        if (__instance.m_character is not Player player) return;
        float bonus = 1 + Mathf.Clamp(SurvivalPerks.Raw(player, "camp_memory"), 0, 100) / 100;
        __instance.m_baseTTL *= bonus; __instance.m_TTLPerComfortLevel *= bonus;
    }
    /// <summary>
    /// A Finalizer runs even when UpdateTTL throws, so the scaled TTLs never outlive this single
    /// call or compound across calls.
    /// </summary>
    static void Finalizer(SE_Rested __instance, Vector2 __state) { __instance.m_baseTTL = __state.x; __instance.m_TTLPerComfortLevel = __state.y; }
}
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyTimedBlockBonus))]
static class MeasuredParry
{
    /// <summary>
    /// The clamp caps the timed-block multiplier at 1.8.
    /// </summary>
    static void Postfix(Character ___m_character, ref float timedBlockBonus) { if (___m_character is Player p) timedBlockBonus *= 1 + Mathf.Clamp(SurvivalPerks.Raw(p, "measured_parry"), 0, 80) / 100; }
}
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
static class ValkyriePoise
{
    /// <summary>
    /// Running last lets damage reflect changes made by other postfixes of ModifyFallDamage.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character ___m_character, float baseDamage, float damage)
    {
        if (___m_character is not Player p || !p.IsOwner() || baseDamage <= damage) return;
        var perk = EffectRuntime.Strongest(p, "valkyrie_poise");
        // Example: baseDamage 50 and damage 10 give 40 * 0.3 = 12 stamina, capped at 20% of max
        // stamina.
        if (EffectRuntime.Activate(p, perk)) p.AddStamina(Mathf.Min(p.GetMaxStamina() * .2f, (baseDamage - Mathf.Max(0, damage)) * .3f));
    }
}
// Single air jump.
[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
static class SkywardLeap
{
    static bool Prefix(Character __instance, bool force)
    {
        // Returning true leaves every grounded, forced, remote, attached or otherwise exempt jump
        // to the native code.
        if (force || __instance is not Player p || !p.IsOwner() || p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.InIntro() || p.IsDebugFlying() || GrapplingPoint.m_localGrappler) return true;
        var perk = EffectRuntime.Strongest(p, "skyward_leap"); var state = SurvivalPerks.Get(p);
        if (perk == null || state.AirJumpUsed || p.IsDead() || p.IsEncumbered() || p.IsKnockedBack() || p.IsStaggering() || p.InAttack() || p.InDodge()) return true;
        // The cost is built from the player's jump stamina with equipment modifiers, then status
        // effects and the move stamina rate; the affordability check also applies m_staminaRate.
        float stamina = p.m_jumpStaminaUsage * (1 - p.GetEquipmentMovementModifier() + p.GetEquipmentJumpStaminaModifier());
        p.GetSEMan().ModifyJumpStaminaUsage(stamina, ref stamina);
        stamina *= Game.m_moveStaminaRate;
        if (!p.HaveStamina(stamina * Game.m_staminaRate) || !EffectRuntime.Activate(p, perk)) return true;
        state.AirJumpUsed = true; p.UseStamina(stamina);
        // Only the vertical speed is replaced, so horizontal momentum is kept. Example: a skill
        // factor of 0.5 gives 1.2 times m_jumpForce.
        Vector3 velocity = p.GetVelocity(); velocity.y = p.m_jumpForce * (1 + p.GetSkills().GetSkillFactor(Skills.SkillType.Jump) * .4f);
        float oldBonus = SurvivalPerks.AirHeightBonus; try { SurvivalPerks.AirHeightBonus = EffectRuntime.Value(perk); p.GetSEMan().ApplyStatusEffectJumpMods(ref velocity); }
        finally { SurvivalPerks.AirHeightBonus = oldBonus; }
        // Returning false skips the native Jump, since ForceJump has already launched the player.
        p.ForceJump(velocity, true); return false;
    }
}
