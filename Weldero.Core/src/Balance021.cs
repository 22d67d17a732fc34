/*
 * Raises the upper bounds of percentage parameters to a reviewed table and adds per-rank maxima
 * for ranks 9 through 12 on a fixed set of parameters. ReviewedMaxima supplies replacement maxima,
 * and the static constructor fills the set of parameters eligible for high-rank maxima. Apply
 * walks every parameter of every definition and does three things: it overrides Max where a table
 * entry exists, sets precision on all parameters and builds the high-rank map for eligible ones.
 * The high-rank values derive from Max after any override, so within each parameter the override
 * must come first. Apply throws on a non-percentage override, a lowered maximum, an ineligible
 * high-rank parameter or a table entry nothing used.
 */
using System;
using System.Collections.Generic;

namespace Weldero.Core;

/// <summary>Final reviewed caps installed by Weldero version 0.2.1.</summary>
/// <remarks>
/// Reviewed maxima may only rise above the 0.2.0 ranges. Selected percentage lines additionally
/// receive higher maxima for ranks 9 through 12.
/// </remarks>
public static class Balance021
{
    public const string Version = "0.2.1";

    /// <summary>
    /// Written to every parameter Apply visits, including those with no entry in the maxima table.
    /// </summary>
    public const int GameplayPrecision = 3;

    /// <summary>
    /// Holds full keys such as razor_edge.amount; ordinal comparison makes lookups case-sensitive.
    /// </summary>
    private static readonly HashSet<string> HighRankParameters = new(StringComparer.Ordinal);

    static Balance021()
    {
        // The list is split on commas only, so each id must be written without spaces to match.
        // The set is independent of ReviewedMaxima: ids such as dueling_edge or surrounded_edge
        // have no reviewed maximum and get high-rank maxima from whatever Max they already hold.
        foreach (string id in ("razor_edge,runic_potency,punishing_blows,crushing_force,duelists_guard," +
            "reinforced,frostbound,emberbound,resource_breaker,extended_reach,haulers_strength,builders_reach," +
            "long_cast,fortified,vitality,endurance,runic_reservoir,recovery,second_wind,runic_flow,stormspark," +
            "executioner,veinbreaker,emergency_ward,runic_guard,calm_heart,patient_recovery,deep_breath,travelers_vigor," +
            "thors_judgment,fatebreaker,phantom_strike,winter_sovereign,runic_echo,ymirs_awakening,yggdrasils_shelter," +
            "heimdalls_bastion,guardians_wrath,runic_rebound,norns_respite,work_breath,work_reserve,steady_supplies," +
            "breath_of_hearth,guard_focus,storm_step,opening_cut,desperate_edge,farshot,point_blank,ambushers_edge," +
            "retaliation_edge,guardbreaker,spellbattery,followthrough,tyrs_measure,bloodstar,flanking_edge,dueling_edge,surrounded_edge,relentless_edge," +
            "grounded_impact,highground,giant_hunter,airborne_hunter,steady_release,pinning_shot,shield_rebuke,parry_riposte," +
            "wet_conduit,cinder_hunter,frozen_focus,arcane_precision,soul_shelter").Split(','))
        {
            HighRankParameters.Add(id + ".amount");
        }

        // fatebreaker.boss is the only eligible parameter not named amount, so it is added by its
        // full key.
        HighRankParameters.Add("fatebreaker.boss");
    }

    /// <summary>
    /// Whether the parameter receives higher percentage maxima for ranks 9 through 12, derived
    /// from its reviewed maximum.
    /// </summary>
    public static bool AllowsHighRankMaximum(string definitionId, string parameterId)
        => HighRankParameters.Contains(definitionId + "." + parameterId);

    /// <summary>Overrides only percentage maxima, sets gameplay precision and assigns high-rank maxima.</summary>
    public static void Apply(IReadOnlyList<PerkDefinition> definitions)
    {
        // A new dictionary per call, so the count check below compares against an untouched table.
        Dictionary<string, double> maxima = ReviewedMaxima();
        int overridden = 0;
        foreach (PerkDefinition definition in definitions)
        {
            foreach (PerkParameter parameter in definition.Parameters)
            {
                // Parameters without an entry keep their current Max; only Precision and possibly
                // the high-rank maxima change for them.
                if (maxima.TryGetValue(definition.Id + "." + parameter.Id, out double maximum))
                {
                    // A reviewed maximum may equal the current Max but not fall below it, so
                    // eternal_temper at 99 passes against an existing maximum of 99. No
                    // non-percentage parameter may appear in the table. Parameters earlier in the
                    // loop have already been changed when this throws.
                    if (parameter.Unit != "%" || maximum < parameter.Max)
                        throw new InvalidOperationException("Invalid reviewed 0.2.1 percentage maximum: " + definition.Id + "." + parameter.Id);

                    parameter.Max = maximum;
                    overridden++;
                }

                // Set for every parameter, whether or not it had an override.
                parameter.Precision = GameplayPrecision;
                if (AllowsHighRankMaximum(definition.Id, parameter.Id))
                {
                    // High-rank maxima are allowed only for non-negative definitions with a
                    // percentage unit where larger values are better; listing any other parameter
                    // in the high-rank set makes Apply throw.
                    if (definition.Class == PerkClass.Negative || parameter.Unit != "%" || !parameter.HigherIsBetter)
                        throw new InvalidOperationException("Invalid high-rank percentage contract: " + definition.Id + "." + parameter.Id);

                    // The multipliers 1.5, 2, 2.5 and 3 apply to Max as it stands after any
                    // override above, so razor_edge with a reviewed maximum of 150 gets 225, 300,
                    // 375 and 450. Each Apply replaces the map rather than merging into it.
                    parameter.HighRankMaxima = new Dictionary<int, double>
                    {
                        [9] = parameter.Max * 1.5,
                        [10] = parameter.Max * 2,
                        [11] = parameter.Max * 2.5,
                        [12] = parameter.Max * 3,
                    };
                }
            }
        }

        // Every entry must have been matched by some parameter. Because overridden counts matches,
        // this assumes each definition-parameter key appears once among the definitions.
        if (overridden != maxima.Count)
            throw new InvalidOperationException("The 0.2.1 balance table contains an unused parameter maximum.");
    }

    /// <summary>Replacement percentage maxima keyed by definition and parameter identifier.</summary>
    public static Dictionary<string, double> ReviewedMaxima()
    {
        // Each call returns a new, mutable dictionary. It is built with indexer assignments, so a
        // repeated key keeps its last value without error, unlike Balance020.Ranges, which uses
        // Add.
        return new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["razor_edge.amount"] = 150, ["runic_potency.amount"] = 144, ["efficient_strikes.amount"] = 85,
            ["quickstrike.amount"] = 75, ["quick_draw.amount"] = 90, ["rapid_reload.amount"] = 85,
            ["steady_aim.amount"] = 85, ["eitr_efficiency.amount"] = 85, ["punishing_blows.amount"] = 165,
            ["crushing_force.amount"] = 150, ["duelists_guard.amount"] = 150, ["reinforced.amount"] = 660,
            ["lightweight.amount"] = 80, ["frostbound.amount"] = 84, ["emberbound.amount"] = 84,
            ["resource_breaker.amount"] = 195, ["efficient_labor.amount"] = 85, ["swift_labor.amount"] = 90,
            ["resource_magnet.amount"] = 540, ["extended_reach.amount"] = 165, ["haulers_strength.amount"] = 105,
            ["builders_reach.amount"] = 210, ["green_hands.amount"] = 85, ["patient_angler.amount"] = 85,
            ["long_cast.amount"] = 165, ["fortified.amount"] = 90, ["vitality.amount"] = 66,
            ["endurance.amount"] = 75, ["runic_reservoir.amount"] = 90, ["recovery.amount"] = 150,
            ["second_wind.amount"] = 150, ["runic_flow.amount"] = 150, ["fleetfoot.amount"] = 36,
            ["tireless.amount"] = 85, ["nimble.amount"] = 85, ["springstep.amount"] = 85,
            ["riverstride.amount"] = 85, ["quiet_steps.amount"] = 85, ["ward_fire.amount"] = 60,
            ["ward_frost.amount"] = 60, ["ward_lightning.amount"] = 48, ["ward_poison.amount"] = 48,
            ["ward_spirit.amount"] = 48, ["ward_blunt.amount"] = 48, ["ward_slash.amount"] = 48,
            ["ward_pierce.amount"] = 48, ["soft_landing.amount"] = 85, ["efficient_guard.amount"] = 85,
            ["firm_grip.amount"] = 80, ["stormspark.amount"] = 300, ["executioner.amount"] = 195,
            ["runic_reserve.amount"] = 100, ["veinbreaker.amount"] = 660, ["natures_favor.amount"] = 195,
            ["emergency_ward.amount"] = 105, ["windstep.amount"] = 65, ["runic_guard.amount"] = 90,
            ["second_breath.amount"] = 100, ["calm_heart.amount"] = 210, ["patient_recovery.amount"] = 210,
            ["deep_breath.amount"] = 210, ["steady_foothold.amount"] = 75, ["travelers_vigor.amount"] = 180,
            ["thors_judgment.amount"] = 1950, ["fenrirs_hunger.amount"] = 54, ["fatebreaker.amount"] = 1650,
            ["fatebreaker.boss"] = 600, ["phantom_strike.amount"] = 1500, ["phantom_strike.chance"] = 99,
            ["winter_sovereign.amount"] = 1800, ["runic_echo.amount"] = 1350, ["ymirs_awakening.amount"] = 2700,
            ["earths_bounty.amount"] = 250, ["eternal_temper.amount"] = 99, ["tireless_creator.amount"] = 100,
            ["tireless_creator.chance"] = 99, ["runic_momentum.amount"] = 90, ["freyrs_garden.amount"] = 85,
            ["aegirs_favor.amount"] = 99, ["yggdrasils_shelter.amount"] = 270, ["bifrost_stride.amount"] = 65,
            ["bifrost_stride.reduction"] = 85, ["einherjars_return.amount"] = 100,
            ["heimdalls_bastion.amount"] = 270, ["guardians_wrath.amount"] = 1350, ["runic_rebound.amount"] = 1500,
            ["fates_renewal.amount"] = 100, ["ancient_resolve.amount"] = 75, ["travelers_mercy.amount"] = 3,
            ["norns_respite.amount"] = 1050, ["undying_tenacity.amount"] = 75,
            ["dulled.amount"] = 64, ["faded_runes.amount"] = 64, ["exhausting.amount"] = 70,
            ["sluggish.amount"] = 30, ["brittle.amount"] = 80, ["heavy.amount"] = 200,
            ["restrictive.amount"] = 16, ["poor_guard.amount"] = 70, ["thin_plating.amount"] = 50,
            ["draining.amount"] = 30, ["frail.amount"] = 30, ["tiring.amount"] = 50,
            ["unbalanced.amount"] = 90, ["short_reach.amount"] = 60, ["slow_mending.amount"] = 50,
            ["burdened.amount"] = 50, ["vulnerable.amount"] = 36, ["runic_leak.amount"] = 70,

            ["work_stride.amount"] = 54, ["work_breath.amount"] = 180, ["work_reserve.amount"] = 90,
            ["pack_frame.amount"] = 75, ["work_recovery.amount"] = 85, ["tool_grace.amount"] = 85,
            ["tool_care.amount"] = 80, ["supply_sense.amount"] = 600, ["measured_work.amount"] = 85,
            ["rhythmic_work.amount"] = 100, ["craftsman_trance.amount"] = 85, ["field_second_wind.amount"] = 100,
            ["steady_supplies.amount"] = 360, ["repairing_touch.amount"] = 54, ["rough_care.amount"] = 130,
            ["fumbling.amount"] = 120, ["short_breath.amount"] = 50, ["overpacked.amount"] = 50,
            ["muffled_steps.amount"] = 80, ["shadowweave.amount"] = 75, ["featherbound.amount"] = 150,
            ["slow_feast.amount"] = 100, ["rain_shedding.amount"] = 85, ["camp_memory.amount"] = 100,
            ["measured_parry.amount"] = 80, ["longstride.amount"] = 85, ["rainwalker.amount"] = 65, ["anchor_stance.amount"] = 85,
            ["breath_of_hearth.amount"] = 480, ["guard_focus.amount"] = 480, ["skyward_leap.amount"] = 150,
            ["oathkeepers_reserve.amount"] = 240, ["storm_step.amount"] = 900, ["valkyrie_poise.amount"] = 85,
            ["opening_cut.amount"] = 195, ["desperate_edge.amount"] = 210, ["farshot.amount"] = 225,
            ["point_blank.amount"] = 150, ["ambushers_edge.amount"] = 180, ["retaliation_edge.amount"] = 360,
            ["guardbreaker.amount"] = 300, ["spellbattery.amount"] = 300, ["followthrough.amount"] = 360,
            ["tyrs_measure.amount"] = 1500, ["bloodstar.amount"] = 750, ["runesurge.amount"] = 100,

            ["quiet_construction.amount"] = 80, ["careful_demolition.amount"] = 85, ["leveling_focus.amount"] = 85,
            ["raising_focus.amount"] = 85, ["seed_focus.amount"] = 85, ["cultivation_focus.amount"] = 85,
            ["luring_glimmer.amount"] = 150, ["hook_window.amount"] = 200, ["bait_keeper.amount"] = 99,
            ["restoration_reserve.amount"] = 100, ["fortress_oath.amount"] = 75, ["weatherseal.amount"] = 95,
            ["artisan_renewal.amount"] = 100, ["verdant_clock.amount"] = 85, ["deep_roots.amount"] = 35,
            ["harvest_moon.amount"] = 80, ["unbroken_line.amount"] = 250, ["stillwater_pact.amount"] = 85,
            ["tidal_memory.amount"] = 100, ["hooked_fortune.amount"] = 99, ["earthshaper.amount"] = 180,
            ["stoneweaver.amount"] = 250, ["pathfinder.amount"] = 250, ["terraced_wisdom.amount"] = 180,
        };
    }
}
