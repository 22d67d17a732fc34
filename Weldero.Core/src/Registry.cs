/*
 * Builds the default perk catalog as a list of PerkDefinition records, and supplies validation
 * item profiles for each category, a character-wide cooldown store and a bounded deduplicator for
 * effect events. CreateDefault fills one shared list through local factory functions and attaches
 * extra parameters and exclusion groups. It then tags required capabilities, passes the list
 * through several registry and balance steps in a fixed order, and can apply placement
 * restrictions last. CharacterCooldowns keeps expiry times that can be saved to JSON with Snapshot
 * and restored through its constructor. CharacterCooldowns and EffectEventDeduplicator each guard
 * their collections with a private lock, so concurrent callers see consistent state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Weldero.Core;
public static class Registry
{
    /// <summary>
    /// ValidationProfiles builds one profile per entry in this order, so it yields 17 profiles.
    /// </summary>
    public static readonly string[] Categories = { "melee", "bow", "crossbow", "offensive_staff", "support_staff", "shield", "pickaxe", "axe", "hammer", "hoe", "cultivator", "fishing", "helmet", "chest", "legs", "cape", "accessory" };
    public static List<PerkDefinition> CreateDefault(bool applyPlacementPolicy = true)
    {
        // The local Create function captures this list, so every Standard, Special, Ultra and
        // Negative call appends here. The Single lookups further down find entries by Id in it.
        var result = new List<PerkDefinition>();
        // Create splits these comma lists into category lists. Pickaxe and axe appear in both
        // weapons and tools, so perks using either constant can roll on them.
        const string weapons = "melee,bow,crossbow,offensive_staff,axe,pickaxe";
        const string tools = "pickaxe,axe,hammer,hoe,cultivator,fishing";
        // Adds a "cooldown" parameter in seconds with HigherIsBetter false. The {cooldown}
        // placeholder in a perk's text matches this parameter's Id.
        void Cool(PerkDefinition d, double lo, double hi) => AddParameter(d, "cooldown", lo, hi, "s", false);
        // Arguments are id, display name, the min and max of the "amount" parameter, the text,
        // categories and required capabilities. Razor Edge, for example, rolls amount between 2
        // and 32.
        Standard("razor_edge", "Razor Edge", 2, 32, "+{amount}% physical damage on this weapon.", weapons, "physical");
        Standard("runic_potency", "Runic Potency", 2, 25, "+{amount}% existing elemental damage; added elements are excluded from this baseline.", weapons, "elemental");
        Standard("efficient_strikes", "Efficient Strikes", 2, 20, "-{amount}% attack stamina cost on this weapon.", weapons, "attack_stamina");
        Standard("quickstrike", "Quickstrike", 1, 12, "+{amount}% melee attack animation speed.", "melee,axe,pickaxe");
        Standard("quick_draw", "Quick Draw", 3, 20, "+{amount}% bow draw speed.", "bow");
        Standard("rapid_reload", "Rapid Reload", 3, 18, "-{amount}% crossbow reload time.", "crossbow");
        Standard("steady_aim", "Steady Aim", 3, 20, "-{amount}% aiming stamina cost.", "bow,crossbow", "aim_stamina");
        Standard("eitr_efficiency", "Eitr Efficiency", 2, 18, "-{amount}% Eitr cost.", "", "eitr");
        Standard("punishing_blows", "Punishing Blows", 3, 25, "+{amount}% direct damage against staggered enemies.", weapons);
        Standard("crushing_force", "Crushing Force", 3, 25, "+{amount}% stagger buildup on direct hits.", weapons, "stagger_damage");
        Standard("duelists_guard", "Duelist's Guard", 3, 25, "+{amount}% item block power.", "", "block");
        Standard("reinforced", "Reinforced", 10, 120, "+{amount}% maximum item durability.", "", "durability");
        Standard("lightweight", "Lightweight", 5, 60, "-{amount}% item weight.", "", "weight");
        Standard("frostbound", "Frostbound", 2, 15, "Add frost damage equal to {amount}% of baseline attack damage, before Weldero bonuses.", weapons, "");
        Standard("emberbound", "Emberbound", 2, 15, "Add fire damage equal to {amount}% of baseline attack damage, before Weldero bonuses.", weapons);
        Standard("resource_breaker", "Resource Breaker", 3, 35, "+{amount}% native gathering damage; native tool tier is unchanged.", "pickaxe,axe", "gathering");
        Standard("efficient_labor", "Efficient Labor", 3, 20, "-{amount}% tool action stamina cost.", tools, "stamina");
        Standard("swift_labor", "Swift Labor", 2, 15, "+{amount}% working animation, building cadence and fishing reeling speed.", tools, "working");
        Standard("resource_magnet", "Resource Magnet", 10, 100, "+{amount}% pickup radius for wood, stone and ore resource materials while this tool is held.", "pickaxe,axe", "gathering");
        Standard("extended_reach", "Extended Reach", 5, 25, "+{amount}% tool working reach.", tools, "working");
        Standard("haulers_strength", "Hauler's Strength", 3, 15, "+{amount}% carrying capacity from the unmodified vanilla baseline.");
        Standard("builders_reach", "Builder's Reach", 5, 30, "+{amount}% building and repair reach.", "hammer");
        Standard("green_hands", "Green Hands", 3, 25, "-{amount}% planting stamina cost.", "cultivator");
        Standard("patient_angler", "Patient Angler", 3, 25, "-{amount}% reeling stamina cost.", "fishing");
        Standard("long_cast", "Long Cast", 5, 25, "+{amount}% horizontal casting distance with the same vertical arc, and maximum fishing line length.", "fishing");
        Standard("fortified", "Fortified", 2, 15, "+{amount}% armor on this item.", "helmet,chest,legs,cape", "armor");
        Standard("vitality", "Vitality", 2, 10, "+{amount}% maximum health from vanilla base health plus current food.");
        Standard("endurance", "Endurance", 2, 10, "+{amount}% maximum stamina from vanilla base stamina plus current food.");
        Standard("runic_reservoir", "Runic Reservoir", 2, 12, "+{amount}% maximum Eitr from current food; grants no Eitr without a native Eitr pool.", "", "mage");
        Standard("recovery", "Recovery", 3, 20, "+{amount}% food and status-effect health regeneration.");
        Standard("second_wind", "Second Wind", 3, 20, "+{amount}% stamina regeneration.");
        Standard("runic_flow", "Runic Flow", 3, 20, "+{amount}% Eitr regeneration.", "", "mage");
        Standard("fleetfoot", "Fleetfoot", 1, 5, "+{amount}% walking, jogging and running speed while equipped.");
        Standard("tireless", "Tireless", 3, 15, "-{amount}% sprint stamina cost.");
        Standard("nimble", "Nimble", 3, 15, "-{amount}% dodge stamina cost.");
        Standard("springstep", "Springstep", 3, 15, "-{amount}% jump stamina cost.");
        Standard("riverstride", "Riverstride", 3, 15, "-{amount}% swimming stamina cost.");
        Standard("quiet_steps", "Quiet Steps", 3, 15, "-{amount}% sneaking stamina cost.");
        // Each element yields one ward perk and excludes that element's native immunity effect.
        foreach (var e in new[] { "fire", "frost", "lightning", "poison", "spirit", "blunt", "slash", "pierce" })
        {
            // The name is built by upper-casing the first letter, so "fire" gives "Fire Ward".
            // Fire and frost wards cap amount at 10, and the other six cap it at 6.
            Standard("ward_" + e, char.ToUpperInvariant(e[0]) + e[1..] + " Ward", 2, e is "fire" or "frost" ? 10 : 6,
                "-{amount}% incoming " + e + " damage after native resistance.").ExcludedNativeEffects.Add(e + "_immunity");
        }
        // Soft Landing is limited to legs and cape and is excluded alongside the native
        // fall_immunity effect.
        Standard("soft_landing", "Soft Landing", 10, 60, "-{amount}% fall damage.", "legs,cape").ExcludedNativeEffects.Add("fall_immunity");
        Standard("efficient_guard", "Efficient Guard", 3, 20, "-{amount}% blocking stamina cost.", "shield");
        Standard("firm_grip", "Firm Grip", 5, 30, "-{amount}% knockback received while blocking.", "shield");
        // Special returns the definition, so Cool can append a cooldown of 6 to 12 s after
        // amount's 15 to 40.
        Cool(Special("stormspark", "Stormspark", 15, 40, "A direct hit chains {amount}% of damage actually dealt to one other enemy within 8 m; {cooldown} s cooldown.",
            weapons), 6, 12);
        Special("executioner", "Executioner", 10, 30, "+{amount}% direct damage against enemies below 20% health.", weapons);
        Special("runic_reserve", "Runic Reserve", 10, 30, "Every fifth manual spell refunds {amount}% of Eitr actually spent.", "offensive_staff,support_staff", "eitr");
        Special("veinbreaker", "Veinbreaker", 30, 90, "Every sixth successful gathering strike deals +{amount}% gathering damage.", "pickaxe,axe", "gathering");
        Special("natures_favor", "Nature's Favor", 5, 20, "+{amount}% average yield when eligible natural resources are first produced.", "pickaxe,axe", "gathering");
        // The repair_pulse group is also given to Worldsmith below, so the two repair perks fall
        // in the same exclusion group.
        var masterRepair = Special("master_repair", "Master Repair", 2, 5, "A successful repair repairs up to 3 owned pieces in total within {amount} m; {cooldown} s cooldown.",
            "hammer", "", "repair_pulse");
        // Parameters[0] is always the amount parameter added by Create. Here it is a radius in
        // metres rather than a percentage.
        masterRepair.Parameters[0].Unit = "m";
        Cool(masterRepair, 3, 8);
        // Emergency Ward shares the low_health_barrier group with Yggdrasil's Shelter further
        // down.
        Cool(Special("emergency_ward", "Emergency Ward", 5, 15, "Below 30% health after a hit, gain a {amount}% maximum-health barrier for 4 s; {cooldown} s cooldown.",
            "", "", "low_health_barrier"), 60, 120);
        // Windstep shares dodge_speed with Bifrost Stride, and Runic Guard below shares
        // block_barrier with Heimdall's Bastion.
        Cool(Special("windstep", "Windstep", 5, 15, "Dodging grants +{amount}% movement speed for 2 s; {cooldown} s cooldown.", "legs,cape", "", "dodge_speed"), 10, 20);
        Cool(Special("runic_guard", "Runic Guard", 5, 12, "A successful block grants a {amount}% maximum-health barrier for 4 s; {cooldown} s cooldown.",
            "shield", "", "block_barrier"), 20, 40);
        // Second Breath is created without a group. Its stamina_emergency group is added only
        // after Fate's Renewal exists.
        var secondBreath = Special("second_breath", "Second Breath", 5, 15, "When stamina falls below 20%, restore {amount}% maximum stamina; {cooldown} s cooldown.");
        Cool(secondBreath, 45, 90);
        Special("calm_heart", "Calm Heart", 5, 25, "After 8 s without taking damage, gain +{amount}% health regeneration.");
        Special("patient_recovery", "Patient Recovery", 5, 25, "Below 50% health, gain +{amount}% health regeneration.");
        Special("deep_breath", "Deep Breath", 5, 25, "Below 40% stamina, gain +{amount}% stamina regeneration.");
        Cool(Special("steady_foothold", "Steady Foothold", 10, 30, "After taking damage, reduce incoming stagger buildup by {amount}% for 4 s; {cooldown} s cooldown.",
            ""), 15, 30);
        Special("travelers_vigor", "Traveler's Vigor", 5, 20, "While health is above 80%, gain +{amount}% stamina regeneration.");
        // Ultra perks get the same Special/Ultra stacking text as Special ones. Thor's Judgment
        // rolls amount 50 to 110 with an 8 to 16 s cooldown.
        Cool(Ultra("thors_judgment", "Thor's Judgment", 50, 110, "Every sixth direct hit sends {amount}% of damage actually dealt as lightning to up to 3 enemies within 8 m; {cooldown} s cooldown.",
            weapons), 8, 16);
        Ultra("fenrirs_hunger", "Fenrir's Hunger", 2, 6, "Heal {amount}% of direct damage actually dealt. Fixed ceiling: 3% maximum health per second.", weapons);
        // The parameter order becomes amount, boss, cooldown, matching the {amount}, {boss} and
        // {cooldown} placeholders in the text.
        var fatebreaker = Ultra("fatebreaker", "Fatebreaker", 35, 90, "A direct hit against an enemy below 30% health gains +{amount}% damage (+{boss}% against bosses); {cooldown} s cooldown.", weapons);
        AddParameter(fatebreaker, "boss", 10, 30, "%"); Cool(fatebreaker, 10, 20);
        // The chance parameter uses AddParameter's default HigherIsBetter true. The cooldown added
        // by Cool uses false.
        var phantom = Ultra("phantom_strike", "Phantom Strike", 30, 65, "Direct hits have a {chance}% chance to deal a secondary strike for {amount}% of actual damage; {cooldown} s cooldown.", weapons);
        AddParameter(phantom, "chance", 10, 25, "%"); Cool(phantom, 4, 8);
        Cool(Ultra("winter_sovereign", "Winter Sovereign", 40, 90, "Every eighth direct hit releases a 5 m frost burst for {amount}% of actual damage; {cooldown} s cooldown. Bosses retain native frost resistance.",
            weapons), 12, 24);
        Cool(Ultra("runic_echo", "Runic Echo", 30, 65, "Every fourth manual offensive cast repeats its direct damage at {amount}% strength; {cooldown} s cooldown. No summons, barriers or proc chaining.",
            "offensive_staff", "eitr"), 10, 20);
        Cool(Ultra("ymirs_awakening", "Ymir's Awakening", 120, 250, "Every eighth successful gathering strike pulses {amount}% native gathering damage in 3 m; {cooldown} s cooldown. Tool tier and natural-resource restrictions apply.",
            "pickaxe,axe", "gathering"), 10, 20);
        Ultra("earths_bounty", "Earth's Bounty", 20, 50, "+{amount}% average first-production yield from eligible natural resources.", "pickaxe,axe", "gathering");
        Ultra("eternal_temper", "Eternal Temper", 85, 99, "Each normal durability-loss event has a {amount}% chance to consume no durability.", "", "durability");
        // AddParameter takes the definition returned by Ultra directly. Chance uses the default
        // "%" unit, range 15 to 35.
        AddParameter(Ultra("tireless_creator", "Tireless Creator", 40, 80, "Successful working actions have a {chance}% chance to refund {amount}% of stamina actually spent.", tools), "chance", 15, 35);
        Cool(Ultra("runic_momentum", "Runic Momentum", 10, 25, "Every fifth successful working action grants +{amount}% working speed for 6 s; {cooldown} s cooldown.",
            tools, "working"), 15, 30);
        var worldsmith = Ultra("worldsmith", "Worldsmith", 4, 8, "A successful repair repairs up to 10 owned pieces in total within {amount} m; {cooldown} s cooldown.",
            "hammer", "", "repair_pulse");
        // As with Master Repair, the amount here is a radius in metres, 4 to 8.
        worldsmith.Parameters[0].Unit = "m";
        Cool(worldsmith, 8, 20);
        Ultra("freyrs_garden", "Freyr's Garden", 20, 50, "Hold Left Shift while planting to plant a valid 3 by 3 group; -{amount}% total planting stamina cost. Every plant consumes its required seeds.", "cultivator");
        Ultra("aegirs_favor", "Aegir's Favor", 15, 40, "A successful catch has a {amount}% chance to award one additional matching fish.", "fishing");
        Cool(Ultra("yggdrasils_shelter", "Yggdrasil's Shelter", 15, 30, "Below 35% health after a hit, gain a {amount}% maximum-health barrier for 6 s; {cooldown} s cooldown.",
            "", "", "low_health_barrier"), 45, 90);
        var bifrost = Ultra("bifrost_stride", "Bifrost Stride", 15, 30, "Dodging grants +{amount}% movement speed for 3 s and -{reduction}% cost on the next dodge; {cooldown} s cooldown.",
            "legs,cape", "", "dodge_speed");
        // Reduction gets the default "%" unit, range 40 to 80, and the dodge cooldown is 8 to 16
        // s.
        AddParameter(bifrost, "reduction", 40, 80); Cool(bifrost, 8, 16);
        // A cooldown range of 1080 to 1800 s is 18 to 30 minutes, the longest in this catalog.
        Cool(Ultra("einherjars_return", "Einherjar's Return", 15, 35, "Prevent a lethal hit, restore {amount}% maximum health and gain 2 s protection; {cooldown} s cooldown. One character-wide effect.",
            ""), 1080, 1800);
        Cool(Ultra("heimdalls_bastion", "Heimdall's Bastion", 15, 30, "Three successful blocks within 5 s grant a {amount}% maximum-health barrier for 6 s; {cooldown} s cooldown.",
            "shield", "", "block_barrier"), 25, 50);
        Cool(Ultra("guardians_wrath", "Guardian's Wrath", 30, 70, "After a successful block, your next direct melee hit within 3 s gains +{amount}% damage; {cooldown} s cooldown.",
            "shield"), 8, 16);
        Cool(Ultra("runic_rebound", "Runic Rebound", 40, 90, "After blocking an enemy projectile, return {amount}% of its incoming damage to its attacker; {cooldown} s cooldown. Reflections cannot proc.",
            "shield"), 10, 20);
        Cool(Ultra("fates_renewal", "Fate's Renewal", 15, 35, "When stamina falls below 15%, restore {amount}% maximum stamina; {cooldown} s cooldown.",
            "", "", "stamina_emergency"), 30, 60);
        // Second Breath and Fate's Renewal now share the stamina_emergency exclusion group.
        secondBreath.ExclusionGroups.Add("stamina_emergency");
        Cool(Ultra("ancient_resolve", "Ancient Resolve", 8, 20, "Taking damage grants {amount}% damage reduction for 4 s; {cooldown} s cooldown.", ""), 20, 40);
        Cool(Ultra("travelers_mercy", "Traveler's Mercy", 2, 6, "Dodging heals {amount}% maximum health; {cooldown} s cooldown. Shared healing-rate cap applies.", ""), 15, 30);
        Ultra("norns_respite", "Norn's Respite", 20, 60, "After 12 s without taking damage, gain +{amount}% health regeneration.");
        Ultra("undying_tenacity", "Undying Tenacity", 10, 30, "Below 30% health, reduce incoming stagger buildup by {amount}%; native stagger behavior remains.");
        // Negative returns nothing, so negative perks are only changed afterwards through Id
        // lookups, as with dulled and restrictive.
        Negative("dulled", "Dulled", 3, 20, "-{amount}% physical and gathering damage.", weapons);
        Negative("faded_runes", "Faded Runes", 3, 20, "-{amount}% existing elemental spell damage.", "offensive_staff", "elemental");
        Negative("exhausting", "Exhausting", 3, 20, "+{amount}% stamina costs while equipped.");
        Negative("sluggish", "Sluggish", 1, 8, "-{amount}% compatible attack or working animation speed.", "melee,bow,crossbow,offensive_staff,support_staff,axe,pickaxe,hammer,hoe,cultivator,fishing");
        Negative("brittle", "Brittle", 10, 40, "-{amount}% maximum item durability.", "", "durability");
        Negative("heavy", "Heavy", 10, 60, "+{amount}% item weight.", "", "weight");
        Negative("restrictive", "Restrictive", 1, 4, "-{amount}% movement speed while equipped.");
        Negative("poor_guard", "Poor Guard", 5, 20, "-{amount}% item block power.", "", "block");
        Negative("thin_plating", "Thin Plating", 3, 12, "-{amount}% armor on this item.", "", "armor");
        Negative("draining", "Draining", 1, 8, "-{amount}% maximum stamina from vanilla base and food.");
        Negative("frail", "Frail", 1, 8, "-{amount}% maximum health from vanilla base and food.");
        Negative("tiring", "Tiring", 3, 12, "-{amount}% stamina regeneration.");
        Negative("unbalanced", "Unbalanced", 5, 20, "+{amount}% knockback received.");
        Negative("short_reach", "Short Reach", 5, 15, "-{amount}% tool working reach.", tools, "working");
        Negative("slow_mending", "Slow Mending", 3, 12, "-{amount}% health regeneration.");
        Negative("burdened", "Burdened", 3, 12, "-{amount}% carrying capacity from the vanilla baseline.");
        Negative("vulnerable", "Vulnerable", 2, 8, "+{amount}% incoming physical damage after native resistance.");
        Negative("runic_leak", "Runic Leak", 3, 18, "+{amount}% Eitr costs.", "", "eitr");
        // Single throws unless exactly one perk has each id, so a missing or duplicated id fails
        // catalog creation here.
        foreach (var id in new[] { "stormspark", "thors_judgment", "fenrirs_hunger", "phantom_strike", "winter_sovereign", "runic_echo" })
            result.Single(x => x.Id == id).RequiredCapabilities.Add("direct_damage");
        foreach (var id in new[] { "frostbound", "emberbound", "punishing_blows", "executioner", "fatebreaker" })
            result.Single(x => x.Id == id).RequiredCapabilities.Add("combat_damage");
        result.Single(x => x.Id == "dulled").RequiredCapabilities.Add("physical_or_gathering");
        // These calls run in a fixed order on the same list. The capability tags added before and
        // after them depend on which perks exist at each point.
        Balance020.Apply(result);
        TailoredRegistry.Add(result);
        result.Single(x => x.Id == "quick_draw").RequiredCapabilities.Add("bow_draw");
        result.Single(x => x.Id == "rapid_reload").RequiredCapabilities.Add("reload");
        // Farshot and point_blank are not created by the local factories. Single throws unless
        // exactly one of each is in the list by this point.
        foreach (var id in new[] { "farshot", "point_blank" }) result.Single(x => x.Id == id).RequiredCapabilities.Add("projectile");
        ArsenalRegistry.Add(result);
        Balance021.Apply(result);
        Expansion045.Add(result);
        // Restrictive starts with no categories. The Contains check adds each tool category at
        // most once, even if earlier steps already added it.
        var restriction = result.Single(p => p.Id == "restrictive");
        foreach (var c in "pickaxe,axe,hammer,hoe,cultivator,fishing".Split(','))
            if (!restriction.Categories.Contains(c)) restriction.Categories.Add(c);
        // Placement restrictions run last so they see every perk and category added above. Passing
        // false returns the list without them.
        if (applyPlacementPolicy) PerkEligibility.ApplyDefaultRestrictions(result);
        // The functions below are local functions. Placing them after the return is legal, and
        // they can be called from the code above.
        return result;

        // Every perk has amount as its first parameter; AddParameter appends more. An empty category or
        // capability string gives an empty list, not a list holding one empty string.
        PerkDefinition Create(string id, string name, PerkClass cls, double min, double max, string text, string cats = "", string caps = "", string group = "")
        {
            // Effect is set equal to Id. Stacking text is chosen by class: Special and Ultra share
            // one wording, and Standard and Negative share the other.
            var definition = new PerkDefinition
            {
                Id = id, Effect = id, Name = name, Class = cls, Trigger = text,
                Categories = cats.Length == 0 ? new() : cats.Split(',').ToList(),
                RequiredCapabilities = caps.Length == 0 ? new() : caps.Split(',').ToList(),
                Parameters = new() { new PerkParameter { Id = "amount", Min = min, Max = max } },
                Stacking = cls == PerkClass.Special || cls == PerkClass.Ultra ? "Strongest eligible instance; character-wide family cooldown persists across swaps and saves." : "Add same-stat equipped contributions before configured caps; item stats affect this item only.",
                SafetyLimits = "Stats have a 20% baseline floor; costs have a 300% ceiling. Movement, speed, reduction and healing use configured aggregate caps."
            };
            // An empty group string adds nothing, so only perks given a group through Special or
            // Ultra, or changed later, carry exclusion groups.
            if (group.Length > 0) definition.ExclusionGroups.Add(group);
            // Appending before returning means every factory call registers the perk, even when
            // the caller discards the return value, as Negative does.
            result.Add(definition);
            return definition;
        }
        PerkDefinition Standard(string id, string n, double lo, double hi, string t, string cats = "", string caps = "") => Create(id, n, PerkClass.Standard, lo, hi, t, cats, caps);
        PerkDefinition Special(string id, string n, double lo, double hi, string t, string cats = "", string caps = "", string group = "") => Create(id, n, PerkClass.Special, lo, hi, t, cats, caps, group);
        PerkDefinition Ultra(string id, string n, double lo, double hi, string t, string cats = "", string caps = "", string group = "") => Create(id, n, PerkClass.Ultra, lo, hi, t, cats, caps, group);
        // Negative discards Create's return value, so negative perks cannot be chained with Cool
        // or AddParameter here.
        void Negative(string id, string n, double lo, double hi, string t, string cats = "", string caps = "") => Create(id, n, PerkClass.Negative, lo, hi, t, cats, caps);
    }
    /// <summary>
    /// Unit defaults to "%" and high to true. Cool passes "s" and false for cooldowns.
    /// </summary>
    internal static void AddParameter(PerkDefinition d, string id, double lo, double hi, string unit = "%", bool high = true)
    { d.Parameters.Add(new PerkParameter { Id = id, Min = lo, Max = hi, Unit = unit, HigherIsBetter = high }); }
    /// <summary>
    /// Each profile's prefab is "validation_" plus the category, e.g. "validation_melee", with
    /// capabilities from ValidationCapabilities.
    /// </summary>
    public static List<ItemProfile> ValidationProfiles() => Categories.Select(c => new ItemProfile { Prefab = "validation_" + c, Category = c, Capabilities = ValidationCapabilities(c) }).ToList();
    /// <summary>
    /// Hammer, hoe, cultivator and fishing are delegated to TailoredRegistry. Every other category
    /// starts with "weight", and worn categories return after adding only "worn".
    /// </summary>
    private static HashSet<string> ValidationCapabilities(string category)
    {
        if ("hammer,hoe,cultivator,fishing".Split(',').Contains(category)) return TailoredRegistry.ValidationCapabilities(category);
        var caps = new HashSet<string> { "weight" };
        if (PerkEligibility.WornCategories.Contains(category)) { caps.Add("worn"); return caps; }
        // Shields end with weight, durability and block. Support staffs add eitr, mage and block
        // to weight and durability.
        caps.Add("durability"); if (category == "shield") { caps.Add("block"); return caps; }
        if (category == "support_staff") { caps.UnionWith(new[] { "eitr", "mage", "block" }); return caps; }
        // The remaining attack categories all get attack, combat_damage, direct_damage and block.
        // Offensive staffs then add eitr and mage, and every other category adds the physical and
        // stamina tags.
        caps.UnionWith(new[] { "attack", "combat_damage", "direct_damage", "block" });
        if (category == "offensive_staff") caps.UnionWith(new[] { "eitr", "mage" }); else caps.UnionWith(new[] { "physical", "physical_or_gathering", "attack_stamina", "stamina" });
        // Tracing "bow" gives weight, durability, attack, combat_damage, direct_damage, block,
        // physical, physical_or_gathering, attack_stamina, stamina, bow_draw and projectile.
        if (category == "bow") caps.UnionWith(new[] { "bow_draw", "projectile" });
        if (category == "crossbow") caps.UnionWith(new[] { "reload", "projectile" });
        // Axe and pickaxe also get gathering, working and equip_duration on top of the physical
        // set.
        if (category == "axe" || category == "pickaxe") caps.UnionWith(new[] { "gathering", "working", "equip_duration" });
        return caps;
    }
}
/// <summary>Character-wide record for share-family cooldowns that survives equipment replacement or saving.</summary>
public sealed class CharacterCooldowns
{
    /// <summary>
    /// Maps a length-prefixed character and family key to an expiry time in Unix milliseconds.
    /// Entries are overwritten by TryStart, not removed.
    /// </summary>
    private readonly Dictionary<string, long> expires;
    /// <summary>
    /// Every read and write of expires takes this lock, including Snapshot.
    /// </summary>
    private readonly object gate = new();
    public CharacterCooldowns(string? snapshot = null)
    {
        // A null or whitespace snapshot starts empty. JSON that deserializes to null throws
        // ArgumentException instead of leaving the store unset.
        expires = string.IsNullOrWhiteSpace(snapshot) ? new(StringComparer.Ordinal) :
            Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, long>>(snapshot!) ?? throw new ArgumentException("Invalid cooldown snapshot.");
    }
    /// <summary>
    /// Returns false while the family is still cooling for that character. Otherwise it records a
    /// new expiry and returns true.
    /// </summary>
    public bool TryStart(string characterId, string family, double seconds, long nowUnixMilliseconds)
    {
        // Seconds must be finite and between 0 and one year, 31,536,000 s. Negative, NaN or
        // infinite values throw.
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds > 365 * 24 * 3600)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        var key = Key(characterId, family);
        lock (gate)
        {
            // A stored expiry equal to now counts as finished, so a zero-second cooldown can start
            // again at the same timestamp.
            if (expires.TryGetValue(key, out var existing) && existing > nowUnixMilliseconds) return false;
            // The duration is rounded up to whole milliseconds. With now 1,000,000 and 2.5 s the
            // expiry is 1,002,500, and 0.0004 s becomes 1 ms. The checked block throws
            // OverflowException instead of wrapping.
            expires[key] = checked(nowUnixMilliseconds + (long)Math.Ceiling(seconds * 1000d));
            return true;
        }
    }
    public double RemainingSeconds(string characterId, string family, long nowUnixMilliseconds)
    {
        // Unknown keys and past expiries both give 0. With until 1,002,500 and now 1,001,000 the
        // result is 1.5 s.
        lock (gate) return expires.TryGetValue(Key(characterId, family), out var until) ? Math.Max(0, (until - nowUnixMilliseconds) / 1000d) : 0;
    }
    /// <summary>
    /// The JSON produced here is the format the constructor accepts, so passing it back restores
    /// the same cooldowns.
    /// </summary>
    public string Snapshot() { lock (gate) return Newtonsoft.Json.JsonConvert.SerializeObject(expires); }
    private static string Key(string characterId, string family)
    {
        // Null, empty or whitespace identifiers throw, so no cooldown can be keyed on a blank
        // character or family.
        if (string.IsNullOrWhiteSpace(characterId) || string.IsNullOrWhiteSpace(family)) throw new ArgumentException("Cooldowns require character and effect family identifiers.");
        // The length prefix keeps pairs apart: ("abc","fire") gives "3:abcfire", while
        // ("ab","cfire") gives "2:abcfire".
        return characterId.Length + ":" + characterId + family;
    }
}
/// <summary>Bounded stable-event registry; procs and replayed native callbacks are rejected.</summary>
public sealed class EffectEventDeduplicator
{
    /// <summary>
    /// Maximum number of event identities remembered before the oldest ones are forgotten.
    /// </summary>
    private readonly int capacity;
    /// <summary>
    /// The set answers membership in constant time, while the queue keeps insertion order for
    /// eviction. Both always hold the same strings.
    /// </summary>
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private readonly Queue<string> order = new();
    private readonly object gate = new();
    public EffectEventDeduplicator(int capacity = 8192)
    {
        // A capacity of zero or less throws, since at least one identity must be remembered.
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
    }
    public bool TryAccept(string characterId, string family, string eventId, bool procGenerated = false)
    {
        // Proc-generated events are rejected without being recorded, so they never take space in
        // the set.
        if (procGenerated) return false;
        if (string.IsNullOrWhiteSpace(eventId)) throw new ArgumentException("An effect callback requires the original stable event identity.");
        // Serializing the three parts as a JSON array quotes and separates them, so ("a","bc") and
        // ("ab","c") inputs do not collide.
        var composite = Newtonsoft.Json.JsonConvert.SerializeObject(new[] { characterId, family, eventId });
        lock (gate)
        {
            // HashSet.Add returns false for an identity already present, which rejects the replay.
            if (!seen.Add(composite)) return false;
            order.Enqueue(composite);
            while (order.Count > capacity) seen.Remove(order.Dequeue());
            return true;
        }
    }
}
