/*
 * Installs a fixed table of minimum and maximum values onto perk parameters, keyed by definition
 * id and parameter id joined with a dot. Ranges builds the table from compact helper calls. Apply
 * walks every parameter of every definition, copies the matching range and sets one precision. The
 * table and the definitions must correspond exactly: a parameter with no entry stops the run with
 * an exception, and so does a table entry that no parameter used.
 */
using System;
using System.Collections.Generic;

namespace Weldero.Core;

/// <summary>Reviewed range values installed by Weldero version 0.2.0.</summary>
/// <remarks>
/// Add new reviewed ranges, maxima or curve changes in a new Balance table instead of editing this one.
/// </remarks>
public static class Balance020
{
    public const string Version = "0.2.0";
    /// <summary>
    /// Decimal precision written onto every parameter Apply visits, whatever its range or unit.
    /// </summary>
    public const int GameplayPrecision = 3;

    /// <summary>
    /// Applies the reviewed 0.2.0 balance table by definition and parameter id.
    /// Existing identifiers, units, categories, costs and conflict groups are intentionally unchanged.
    /// </summary>
    public static void Apply(IReadOnlyList<PerkDefinition> definitions)
    {
        // A fresh table is built on each call, so Apply never sees changes a caller made to an
        // earlier result of Ranges.
        Dictionary<string, (double Min, double Max)> ranges = Ranges();
        int applied = 0;
        foreach (PerkDefinition definition in definitions)
        {
            foreach (PerkParameter parameter in definition.Parameters)
            {
                // Keys take the form definition id, dot, parameter id, for example
                // razor_edge.amount, and must match Ranges exactly because the table compares
                // ordinally.
                string key = definition.Id + "." + parameter.Id;
                // Throwing here leaves the definitions partly updated, since parameters visited
                // earlier in the loop have already been changed.
                if (!ranges.TryGetValue(key, out (double Min, double Max) range))
                    throw new InvalidOperationException("Missing reviewed 0.2.0 balance range: " + key);

                parameter.Min = range.Min;
                parameter.Max = range.Max;
                parameter.Precision = GameplayPrecision;
                applied++;
            }
        }

        // Every parameter reaching this point matched a key, so applied equals the parameter
        // count. It equals the table size only when each entry was used, assuming no
        // definition-parameter key appears twice. All values have already been written when this
        // throws.
        if (applied != ranges.Count)
            throw new InvalidOperationException("The 0.2.0 balance table contains an unused parameter range.");
    }

    /// <summary>Reviewed ranges keyed by the stable Weldero definition and parameter IDs.</summary>
    public static Dictionary<string, (double Min, double Max)> Ranges()
    {
        // Ordinal comparison makes keys case-sensitive, and Add throws on a repeated key, so
        // listing the same parameter twice fails while the table is built.
        Dictionary<string, (double Min, double Max)> result = new(StringComparer.Ordinal);
        // Amt covers the amount parameter, Cd the cooldown parameter, and Param any other name
        // such as boss, chance or reduction.
        void Amt(string id, double min, double max) => result.Add(id + ".amount", (min, max));
        void Param(string id, string parameter, double min, double max) => result.Add(id + "." + parameter, (min, max));
        void Cd(string id, double min, double max) => Param(id, "cooldown", min, max);

        Amt("razor_edge", 1, 50); Amt("runic_potency", 1, 48); Amt("efficient_strikes", 1, 38);
        Amt("quickstrike", .5, 25); Amt("quick_draw", 1, 35); Amt("rapid_reload", 1, 35);
        Amt("steady_aim", 1, 38); Amt("eitr_efficiency", .5, 35); Amt("punishing_blows", 1, 55);
        Amt("crushing_force", 1, 50); Amt("duelists_guard", 1, 50);
        Amt("reinforced", 3, 220); Amt("lightweight", 1, 75); Amt("frostbound", .5, 28);
        Amt("emberbound", .5, 28); Amt("resource_breaker", 1, 65); Amt("efficient_labor", 1, 38);
        Amt("swift_labor", .5, 30); Amt("resource_magnet", 2, 180); Amt("extended_reach", 1, 55);
        Amt("haulers_strength", 1, 35); Amt("builders_reach", 1, 70); Amt("green_hands", 1, 45);
        Amt("patient_angler", 1, 45); Amt("long_cast", 1, 55); Amt("fortified", .5, 30);
        Amt("vitality", .5, 22); Amt("endurance", .5, 25); Amt("runic_reservoir", 1, 30);
        Amt("recovery", 1, 50); Amt("second_wind", 1, 50); Amt("runic_flow", 1, 50);
        Amt("fleetfoot", .25, 12); Amt("tireless", 1, 32); Amt("nimble", 1, 32);
        Amt("springstep", 1, 32); Amt("riverstride", 1, 32); Amt("quiet_steps", 1, 32);
        // Eight ward perks share a minimum of .5; fire and frost get a maximum of 20, the rest 16,
        // so ward_fire becomes (.5, 20) and ward_poison (.5, 16).
        foreach (string elementWard in new[] { "fire", "frost", "lightning", "poison", "spirit", "blunt", "slash", "pierce" })
            Amt("ward_" + elementWard, .5, elementWard is "fire" or "frost" ? 20 : 16);
        Amt("soft_landing", 2, 75); Amt("efficient_guard", 1, 38); Amt("firm_grip", 1, 60);

        // From here some definitions also carry a cooldown or a second named parameter; each needs
        // its own entry, or Apply throws on that parameter.
        Amt("stormspark", 5, 100); Cd("stormspark", 3, 24);
        Amt("executioner", 3, 65); Amt("runic_reserve", 3, 65); Amt("veinbreaker", 10, 220);
        Amt("natures_favor", 1, 65); Amt("master_repair", 1, 9); Cd("master_repair", 1, 20);
        Amt("emergency_ward", 2, 35); Cd("emergency_ward", 20, 240);
        Amt("windstep", 1, 30); Cd("windstep", 3, 45); Amt("runic_guard", 2, 30); Cd("runic_guard", 5, 90);
        Amt("second_breath", 2, 35); Cd("second_breath", 15, 180);
        Amt("calm_heart", 3, 70); Amt("patient_recovery", 3, 70); Amt("deep_breath", 3, 70);
        Amt("steady_foothold", 3, 60); Cd("steady_foothold", 4, 75);
        Amt("travelers_vigor", 3, 60);

        Amt("thors_judgment", 20, 650); Cd("thors_judgment", 2.5, 40);
        Amt("fenrirs_hunger", .5, 18);
        Amt("fatebreaker", 10, 550); Param("fatebreaker", "boss", 3, 200); Cd("fatebreaker", 2, 60);
        Amt("phantom_strike", 10, 500); Param("phantom_strike", "chance", 2, 65); Cd("phantom_strike", 1, 35);
        Amt("winter_sovereign", 15, 600); Cd("winter_sovereign", 3, 65);
        Amt("runic_echo", 10, 450); Cd("runic_echo", 2, 50);
        Amt("ymirs_awakening", 50, 900); Cd("ymirs_awakening", 3, 75);
        Amt("earths_bounty", 5, 225); Amt("eternal_temper", 25, 99);
        Amt("tireless_creator", 5, 95); Param("tireless_creator", "chance", 2, 80);
        Amt("runic_momentum", 2, 80); Cd("runic_momentum", 3, 75);
        Amt("worldsmith", 2, 20); Cd("worldsmith", 1, 45);

        Amt("freyrs_garden", 5, 80); Amt("aegirs_favor", 2, 90);
        Amt("yggdrasils_shelter", 5, 90); Cd("yggdrasils_shelter", 10, 240);
        Amt("bifrost_stride", 3, 60); Param("bifrost_stride", "reduction", 5, 85); Cd("bifrost_stride", 1, 45);
        Amt("einherjars_return", 5, 90); Cd("einherjars_return", 600, 3600);
        Amt("heimdalls_bastion", 5, 90); Cd("heimdalls_bastion", 5, 120);
        Amt("guardians_wrath", 10, 450); Cd("guardians_wrath", 1.5, 40);
        Amt("runic_rebound", 10, 500); Cd("runic_rebound", 2, 60);
        Amt("fates_renewal", 5, 90); Cd("fates_renewal", 5, 120);
        Amt("ancient_resolve", 2, 70); Cd("ancient_resolve", 5, 120);
        Amt("travelers_mercy", .2, 3); Cd("travelers_mercy", .75, 60);
        Amt("norns_respite", 5, 350);
        Amt("undying_tenacity", 2, 70);

        // Every id in this last group has only an amount entry, so a definition with one of these
        // ids and any other parameter makes Apply throw.
        Amt("dulled", 1, 32); Amt("faded_runes", 1, 32); Amt("exhausting", 1, 35);
        Amt("sluggish", .25, 15); Amt("brittle", 3, 65); Amt("heavy", 2, 100);
        Amt("restrictive", .25, 8); Amt("poor_guard", 1, 35); Amt("thin_plating", 1, 25);
        Amt("draining", .25, 15); Amt("frail", .25, 15); Amt("tiring", 1, 25);
        Amt("unbalanced", 1, 45); Amt("short_reach", 1, 30); Amt("slow_mending", 1, 25);
        Amt("burdened", 1, 25); Amt("vulnerable", .5, 18); Amt("runic_leak", 1, 35);
        return result;
    }
}
