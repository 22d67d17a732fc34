/*
 * Builds the catalogue of ranged and staff perks for this expansion as a list of ExpansionPerk
 * entries. Create calls the local Perk helper once per perk, and each call both builds an entry
 * and appends it to the shared result list. Once every perk exists, Create links opposing pairs
 * through shared exclusion groups and switches one perk to a different scoring mode before
 * returning. Both of these lookups need the entries to be present already, so they must stay after
 * the Perk calls.
 */
namespace Weldero.Core;

using System.Collections.Generic;
using System.Linq;

public static class RangedExpansion045
{
    public static List<ExpansionPerk> Create()
    {
        // Perk captures this list and appends to it, so entries come back in call order.
        var result = new List<ExpansionPerk>();
        // Positional arguments are id, display name, class, amount min and max, comma-separated
        // categories and capabilities, description, compact label, example, score target, then
        // weight, uptime, guide mode and unit. Here weight is .25 and uptime is 1.0.
        Perk("trueflight", "Trueflight", PerkClass.Standard, 3, 35, "bow", "r045_ballistic", "+{amount}% launched arrow speed, capped at 35%. Native gravity remains; this is not extra damage.", "+{amount}% arrow speed", "An arrow launched at 100 m/s travels initially at {plus100} m/s.", "projectileSpeed", .25, 1.0, "fixed35", "%");
        Perk("snap_shot", "Snap Shot", PerkClass.Special, 5, 60, "bow", "r045_ballistic,bow_draw", "A partially drawn arrow recovers {amount}% of the damage missing from a full draw, capped at 60%. Fully drawn arrows gain nothing.", "+{amount}% partial-draw recovery", "At 50% draw, a 100-damage full shot gains {part50} damage on top of its native 50 before enemy defenses.", "conditionalDamage", 1.0, .30, "fixed60", "%");
        Perk("silent_string", "Silent String", PerkClass.Standard, 5, 75, "bow", "r045_ballistic", "-{amount}% bow firing and arrow-impact noise radius, capped at 75%. Visible attacks can still alert enemies.", "-{amount}% shot noise", "A 20 m noise radius becomes {minus20} m; this does not make you invisible.", "combatNoise", 1.0, .50, "fixed75", "%");
        // Negative-class perks here pass a negative weight, such as -1.0 or -5, and it is stored
        // unchanged as ScoreWeight.
        Perk("warped_limbs", "Warped Limbs", PerkClass.Negative, 5, 45, "bow", "r045_ballistic", "+{amount}% native arrow gravity, capped at 45%. The arrow drops faster; initial damage is unchanged.", "+{amount}% arrow gravity", "Native gravity of 10 becomes {plus10}; you must aim higher over distance.", "projectileGravity", -1.0, 1.0, "fixed45", "%");
        Perk("through_shot", "Through Shot", PerkClass.Ultra, 10, 55, "crossbow", "r045_crossbow_projectile,direct_damage", "A confirmed bolt hit can strike one other enemy directly behind it within 8 m for {amount}% of damage actually dealt, capped at 55%. Solid obstacles stop the continuation; it cannot trigger other perks.", "{amount}% bolt follow-through", "A confirmed 100-damage hit can send {part100} damage to one enemy behind it before that enemy's defenses.", "procDamage", 1.0, .30, "fixed55", "%");
        Perk("reserve_crank", "Reserve Crank", PerkClass.Standard, 3, 35, "crossbow", "r045_reload_stamina", "-{amount}% native crossbow reload stamina drain. Reload duration and ammunition are unchanged; shared cost limits apply.", "-{amount}% reload stamina", "A reload costing 20 stamina costs {minus20} before other compatible cost modifiers.", "reloadCost", 1.0, 1.0, "cost", "%");
        Perk("crank_friction", "Crank Friction", PerkClass.Negative, 5, 35, "crossbow", "r045_reload_stamina", "+{amount}% native crossbow reload stamina drain. Reload duration and ammunition are unchanged; shared cost limits apply.", "+{amount}% reload stamina", "A reload costing 20 stamina costs {plus20} before other compatible cost modifiers.", "reloadCost", -1.0, 1.0, "costUp", "%");
        // This is the only entry with a fractional minimum (.5) and a "deg" unit, and the only one
        // with an empty guide mode. Its amount is therefore rolled in degrees rather than percent.
        Perk("loose_stock", "Loose Stock", PerkClass.Negative, .5, 3, "crossbow", "r045_crossbow_projectile", "Adds up to {amount} degrees of random bolt launch deviation, capped at 3 degrees. The original bolt and ammunition are still used.", "+{amount}° bolt deviation", "Each bolt gains a random deviation within a {amount}-degree cone; its damage does not increase.", "accuracy", -5, 1.0, "", "deg");
        Perk("wide_sigil", "Wide Sigil", PerkClass.Special, 3, 25, "offensive_staff", "r045_damaging_aoe", "+{amount}% native damaging spell area radius, capped at 25%. No area is added to a spell that has none; damage per target is unchanged.", "+{amount}% spell area radius", "A native 4 m radius becomes {plus4} m; terrain, target and friendly-fire checks remain native.", "combatArea", 1.0, .45, "fixed25", "%");
        Perk("spellweaver", "Spellweaver", PerkClass.Standard, 2, 15, "offensive_staff", "r045_staff_cast", "+{amount}% manual offensive-staff casting animation speed within the shared attack-speed limit. Channel burst cadence, Eitr costs and projectiles are unchanged.", "+{amount}% cast animation speed", "A 2 s casting animation takes {faster2} s before other animation-speed modifiers.", "speed", 1.0, 1.0, "speed", "%");
        Perk("runic_afterglow", "Runic Afterglow", PerkClass.Standard, 3, 35, "offensive_staff", "eitr,r045_staff_cast", "-{amount}% Eitr-regeneration delay after this staff actually spends Eitr, capped at 35%. Regeneration rate and maximum Eitr are unchanged.", "-{amount}% Eitr recovery delay", "A 1 s native regeneration delay becomes {minus1} s after a paid cast.", "eitrDelay", 1.0, 1.0, "fixed35", "%");
        Perk("focused_burst", "Focused Burst", PerkClass.Standard, 5, 45, "offensive_staff", "r045_burst_spread", "-{amount}% native projectile dispersion on a multi-projectile or channeled spell, capped at 45%. Projectile count, damage and costs are unchanged.", "-{amount}% burst dispersion", "A native 10-degree spread becomes {minus10} degrees.", "accuracy", .35, 1.0, "fixed45", "%");
        Perk("steady_formula", "Steady Formula", PerkClass.Special, 5, 50, "offensive_staff", "r045_staff_cast,combat_damage", "A manual offensive spell recovers {amount}% of the gap between its rolled native skill damage and that skill's maximum, capped at 50%. Maximum damage, projectile count and knockback are unchanged.", "{amount}% low-roll recovery", "If the native damage roll is 50 below its skill maximum, this cast recovers {part50} damage. A maximum roll gains nothing.", "conditionalDamage", .234375, 1.0, "fixed50", "%");
        Perk("runic_drag", "Runic Drag", PerkClass.Negative, 5, 35, "offensive_staff", "eitr,r045_staff_cast", "+{amount}% Eitr-regeneration delay after this staff actually spends Eitr, capped at 35%. Maximum Eitr and its regeneration rate are unchanged.", "+{amount}% Eitr recovery delay", "A 1 s native regeneration delay becomes {plus1} s after a paid cast.", "eitrDelay", -1, 1.0, "fixed35", "%");
        Perk("bloodcraft", "Bloodcraft", PerkClass.Standard, 3, 25, "support_staff", "r045_health_sacrifice", "-{amount}% this staff's native health sacrifice per manual cast, capped at 25%. A native health cost is required; Eitr costs and the minimum-health rule remain.", "-{amount}% casting health cost", "A native 20-health sacrifice costs {minus20} health before other cost modifiers.", "healthCost", 1.0, 1.0, "fixed25", "%");
        Perk("wardweave", "Wardweave", PerkClass.Special, 5, 35, "support_staff", "r045_cast_shield", "+{amount}% absorption capacity of native protective shields cast by this staff, capped at 35%. The recipient keeps the native shield's resistance and refresh rules.", "+{amount}% cast shield capacity", "A shield with 100 native absorption receives {plus100}; recasting does not multiply the earlier bonus.", "supportCapacity", 1.0, 1.0, "fixed35", "%");
        Perk("lingering_ward", "Lingering Ward", PerkClass.Standard, 5, 35, "support_staff", "r045_cast_shield", "+{amount}% native protective-shield duration when cast by this staff, capped at 35%. Recasting refreshes from the native duration rather than multiplying the previous duration.", "+{amount}% cast shield duration", "A 100 s native shield lasts {plus100} s unless incoming damage breaks it first.", "supportDuration", 1.0, .40, "fixed35", "%");
        Perk("blood_debt", "Blood Debt", PerkClass.Negative, 5, 25, "support_staff", "r045_health_sacrifice", "+{amount}% this staff's native health sacrifice per manual cast, capped at 25%. The native minimum-health check still prevents a lethal cast.", "+{amount}% casting health cost", "A native 20-health sacrifice costs {plus20} health before other cost modifiers.", "healthCost", -1.0, 1.0, "fixed25", "%");
        // Both perks in each pair get the same group, named after the first id. For example,
        // reserve_crank and crank_friction both receive "r045_reserve_crank". Single throws if an
        // id is missing from the list or appears more than once, so renaming a perk above requires
        // updating this table.
        foreach (var (a, b) in new[] { ("reserve_crank", "crank_friction"), ("runic_afterglow", "runic_drag"), ("bloodcraft", "blood_debt") })
            foreach (var id in new[] { a, b })
                result.Single(x => x.Definition.Id == id).Definition.ExclusionGroups.Add("r045_" + a);
        // Of all the perks built here, only this one gets a ScoreMode set after construction.
        result.Single(x => x.Definition.Id == "through_shot").ScoreMode = "proc";
        return result;

        // This local function is declared after the return, which C# permits. It writes into the
        // captured result list rather than returning a separate collection, and also returns the
        // perk to its caller.
        ExpansionPerk Perk(string id, string name, PerkClass kind, double min, double max, string cats, string caps, string text, string compact, string example, string target,
            double weight = 1, double uptime = 1, string mode = "", string unit = "%")
        {
            var perk = new ExpansionPerk
            {
                Definition = new PerkDefinition
                {
                    Id = id,
                    Name = name,
                    Effect = id,
                    Class = kind,
                    Categories = cats.Split(',').ToList(),
                    RequiredCapabilities = caps.Split(',').ToList(),
                    Parameters = new List<PerkParameter> { new PerkParameter { Id = "amount", Min = min, Max = max, Unit = unit, Precision = 3 } },
                    Trigger = text,
                    Stacking = "This casting or attacking item only. Native prefab data is never changed; the saved result stays with the item.",
                    SafetyLimits = "Native ownership, ammunition, health/resource costs, blocking and collision rules remain. Effect-specific limits apply; secondary hits never chain."
                },
                Compact = compact,
                When = text,
                Example = example,
                Notes = "Only equipment with the required native action can roll this perk.",
                GuideMode = mode,
                ScoreTarget = target,
                ScoreWeight = weight,
                ScoreUptime = uptime,
                ScoreCap = max,
                ScoreLocal = true
            };
            result.Add(perk);
            return perk;
        }
    }
}
