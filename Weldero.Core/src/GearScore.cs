/*
 * Data shapes for gear scoring: per-item stat inputs, an item bundling its identity, profile,
 * stats, rolled perks and optional base rating, and the per-perk and overall scores built from
 * them. Contribution and result setters are internal, so only code in this assembly can fill them
 * and callers only read them. Each contribution carries the item identity and perk index it came
 * from. The internal rule type holds one perk's scoring parameters and derives the explanation
 * text shown with its contribution from its mode and uptime.
 */
using System;
using System.Collections.Generic;

namespace Weldero.Core;

public sealed class GearScoreStats
{
    public double PhysicalDamage { get; set; }
    public double GenericDamage { get; set; }
    public double ElementalDamage { get; set; }
    /// <summary>
    /// Nullable, so a missing direct elemental value stays distinct from an explicit zero.
    /// </summary>
    public double? DirectElementalDamage { get; set; }
    public double NativeFireDamage { get; set; }
    public double NativeFrostDamage { get; set; }
    public double GatheringDamage { get; set; }
    public double DrawSeconds { get; set; }
    public double ReloadSeconds { get; set; }
    /// <summary>
    /// Defaults to one second rather than zero, so an item that never sets it still has a nonzero
    /// attack cycle.
    /// </summary>
    public double AttackSeconds { get; set; } = 1;
    /// <summary>
    /// Defaults to 1, the neutral value for a multiplier, so an unset parry multiplier changes
    /// nothing.
    /// </summary>
    public double ParryMultiplier { get; set; } = 1;
    public double Armor { get; set; }
    public double BlockPower { get; set; }
    public double StaminaCost { get; set; }
    public double SecondaryStaminaCost { get; set; }
    public double AimStaminaCost { get; set; }
    public double ReloadStaminaCost { get; set; }
    public double EitrCost { get; set; }
    public double AimEitrCost { get; set; }
    public double ReloadEitrCost { get; set; }
    public double Weight { get; set; }
    public double Durability { get; set; }
    public double MovementModifierPercent { get; set; }
    public double NativeMovementModifierPercent { get; set; }
    public double ToolTier { get; set; }
    public double SupportPower { get; set; }
    public double NativeHealthRegenPercent { get; set; }
    public double NativeStaminaRegenPercent { get; set; }
    public double NativeEitrRegenPercent { get; set; }
    public double NativeEquipmentEitrRegenPercent { get; set; }
    public double NativeCarryBonus { get; set; }
    public double NativeFallReductionPercent { get; set; }
    public double NativeDamageReductionPercent { get; set; }
    /// <summary>
    /// The default dictionary matches keys ordinally, so keys are case-sensitive; a dictionary
    /// assigned through the setter keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, double> NativeDamageMultipliers { get; set; } =
        new Dictionary<string, double>(StringComparer.Ordinal);
}

public sealed class GearScoreItem
{
    public string Identity { get; set; } = "";
    public ItemProfile Profile { get; set; } = new();
    public GearScoreStats Stats { get; set; } = new();
    public IReadOnlyList<RolledPerk> Perks { get; set; } = Array.Empty<RolledPerk>();
    /// <summary>
    /// Null means no base rating is known, as opposed to a rating of zero.
    /// </summary>
    public double? BaseRating { get; set; }
    public string BaseRatingSource { get; set; } = "";
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}

public sealed class GearScoreContribution
{
    /// <summary>
    /// Position of the perk in its item's perk list, which ties this contribution back to the exact
    /// rolled perk.
    /// </summary>
    public int PerkIndex { get; internal set; }
    public string ItemIdentity { get; internal set; } = "";
    public string PerkId { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public double Score { get; internal set; }
    public double Offense { get; internal set; }
    public double Defense { get; internal set; }
    public double Utility { get; internal set; }
    public string Explanation { get; internal set; } = "";
}

public sealed class GearScoreResult
{
    public double Score { get; internal set; }
    public double BaseScore { get; internal set; }
    public double Offense { get; internal set; }
    public double Defense { get; internal set; }
    public double Utility { get; internal set; }
    /// <summary>
    /// Rounds half away from zero, so 12.5 shows as 13 and -12.5 as -13, where the default banker's
    /// rounding would give 12 and -12.
    /// </summary>
    public int DisplayScore => (int)Math.Round(Score, MidpointRounding.AwayFromZero);
    public string Role { get; internal set; } = "unknown";
    public IReadOnlyList<GearScoreContribution> Contributions { get; internal set; } =
        Array.Empty<GearScoreContribution>();
    public IReadOnlyList<string> Warnings { get; internal set; } =
        Array.Empty<string>();
}

/// <summary>
/// One perk's scoring parameters; the defaults are a weight of 1, full uptime (1), a cap of 100000
/// and an Every of 1.
/// </summary>
internal sealed class GearScoreRule
{
    internal string Target = "";
    internal string Mode = "";
    internal string Family = "";
    internal double Weight = 1;
    /// <summary>
    /// A value of 1 means always active; below 1 it is a fraction of time, and the explanation
    /// falls back on it when no mode matches.
    /// </summary>
    internal double Uptime = 1;
    internal double EventSeconds;
    internal double Cap = 100000;
    internal double Every = 1;
    internal double Duration;
    internal bool Local;
    /// <summary>
    /// Mode is checked first with exact, case-sensitive string matches; only unmatched modes reach
    /// the uptime test. A rule with Mode "flat" and Uptime 0.5 gets the conditional-benefit text,
    /// while Uptime 1 gets the shared-limits text.
    /// </summary>
    internal string Explanation =>
        Mode is "opening" or "execution"
            ? "Benchmark encounter mix: 45% short (3 s), 35% regular (6 s), 15% elite (12 s), 5% extended (40 s). Native baseline attack cycles determine the number of evenly spaced pre-hit health steps. Health thresholds are strict. These fixed opportunities are assumptions, not measured player behavior or a time-to-kill simulation; they do not change with rolled strength, PQS, rarity or other perks."
            : Mode == "fatebreaker"
                ? "Strict below-30% eligible hits, saved ordinary/boss amounts and cooldown limit this same-hit bonus."
                : Mode == "tyr"
                    ? "Boss combat and low-health windows weight a cooldown-limited same-hit bonus; it is not secondary damage."
                    : Mode == "nextHit"
                        ? "One melee reply within three seconds after a block, with 80% delivery opportunity and the saved cooldown."
                        : Mode == "delayRecovery"
                            ? "Ranged-block frequency and cooldown value expected stamina recovery time saved; this instant effect has no buff duration."
                            : Mode == "proc"
                                ? "Expected secondary damage uses eligible hit frequency, trigger chance and cooldown; secondary hits do not chain."
                                : Mode == "buff"
                                    ? "Conditional uptime uses the benchmark event interval, buff duration and cooldown."
                                    : Mode is "restore" or "heal" or "barrier"
                                        ? "Expected recovery uses the benchmark trigger interval and cooldown, with shared limits."
                                        : Uptime < 1 ? "Conditional benefit is weighted by disclosed benchmark uptime, not assumed permanently active." : "Saved effective values contribute to this role, after shared limits and diminishing returns.";
}
