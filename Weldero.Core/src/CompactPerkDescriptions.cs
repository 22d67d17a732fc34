/*
 * Maps perk ids to short one-line effect texts, and for a given perk definition returns either
 * that text or the definition's own Trigger text. The map is built once, when the class is first
 * used, in three stages: a fixed literal set, then eight generated resistance-ward entries, then
 * one entry per perk in Expansion045.Details. Template is the only entry point, and it only reads
 * the shared map. The texts keep placeholders such as {amount} and {cooldown} as literal text.
 * This class does not substitute them; it only passes a looked-up text through
 * PercentageText.Normalize.
 */
using System;
using System.Collections.Generic;

namespace Weldero.Core
{
    /// <summary>
    /// Holds no state except the read-only map built at type initialization, so callers never
    /// create it and every lookup goes through Template.
    /// </summary>
    public static class CompactPerkDescriptions
    {
        /// <summary>
        /// Builds the complete id-to-text map. The two loops use Add, so an id generated there that
        /// already exists anywhere in the map throws ArgumentException and stops the build. Because
        /// this method runs from the static initializer, that failure shows up as a
        /// TypeInitializationException on first use of the class, and every later use fails the
        /// same way. The Dictionary is returned typed as a read-only view, and no other reference
        /// to it leaves this method.
        /// </summary>
        private static IReadOnlyDictionary<string, string> CreateTemplates()
        {
            // Keys use ordinal comparison, so matching is case-sensitive and culture-independent:
            // 'razor_edge' is found, 'Razor_Edge' is not. These entries use index initializers,
            // which assign through the indexer, so a key repeated inside this block would quietly
            // keep its last text instead of throwing. Each text carries its own + or - and %
            // around {amount}, so an effect's direction lives in the string, not the key. Entries
            // that read as drawbacks, such as brittle or heavy, sit in the same map with no
            // separate marker. Some texts also use {cooldown}, {chance}, {boss} or {reduction}.
            Dictionary<string, string> templates = new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["razor_edge"] = "+{amount}% physical damage",
                ["runic_potency"] = "+{amount}% existing elemental damage",
                ["efficient_strikes"] = "-{amount}% attack stamina cost",
                ["quickstrike"] = "+{amount}% melee attack speed",
                ["quick_draw"] = "+{amount}% bow draw speed",
                ["rapid_reload"] = "-{amount}% crossbow reload time",
                ["steady_aim"] = "-{amount}% aiming stamina cost",
                ["eitr_efficiency"] = "-{amount}% Eitr cost",
                ["punishing_blows"] = "+{amount}% direct damage vs staggered enemies",
                ["crushing_force"] = "+{amount}% direct-hit stagger",
                ["duelists_guard"] = "+{amount}% block power",
                ["reinforced"] = "+{amount}% max durability",
                ["lightweight"] = "-{amount}% item weight",
                ["frostbound"] = "+{amount}% base damage as Frost",
                ["emberbound"] = "+{amount}% base damage as Fire",
                ["resource_breaker"] = "+{amount}% gathering damage",
                ["efficient_labor"] = "-{amount}% work stamina cost",
                ["swift_labor"] = "+{amount}% work, build and reel speed",
                ["resource_magnet"] = "+{amount}% wood/stone/ore pickup radius while held",
                ["extended_reach"] = "+{amount}% tool reach",
                ["haulers_strength"] = "+{amount}% base carry capacity",
                ["builders_reach"] = "+{amount}% build/repair reach",
                ["green_hands"] = "-{amount}% planting stamina cost",
                ["patient_angler"] = "-{amount}% reeling stamina cost",
                ["long_cast"] = "+{amount}% cast distance and line length",
                ["fortified"] = "+{amount}% Armor",
                ["vitality"] = "+{amount}% max HP from base + food",
                ["endurance"] = "+{amount}% max stamina from base + food",
                ["runic_reservoir"] = "+{amount}% existing food Eitr",
                ["recovery"] = "+{amount}% HP regen",
                ["second_wind"] = "+{amount}% stamina regen",
                ["runic_flow"] = "+{amount}% Eitr regen",
                ["fleetfoot"] = "+{amount}% walk/run speed",
                ["tireless"] = "-{amount}% sprint stamina cost",
                ["nimble"] = "-{amount}% dodge stamina cost",
                ["springstep"] = "-{amount}% jump stamina cost",
                ["riverstride"] = "-{amount}% swim stamina cost",
                ["quiet_steps"] = "-{amount}% sneak stamina cost",
                ["soft_landing"] = "-{amount}% fall damage",
                ["efficient_guard"] = "-{amount}% block stamina cost",
                ["firm_grip"] = "-{amount}% knockback taken while blocking",
                ["stormspark"] = "Direct hit: chain {amount}% damage to 1 enemy within 8m; CD {cooldown}s",
                ["executioner"] = "+{amount}% direct damage vs enemies below 20% HP",
                ["runic_reserve"] = "Every 5th manual spell: refund {amount}% Eitr spent",
                ["veinbreaker"] = "Every 6th gather hit: +{amount}% gathering damage",
                ["natures_favor"] = "+{amount}% average natural-resource yield on first drops",
                ["master_repair"] = "Repair up to 3 owned pieces within {amount}m; CD {cooldown}s",
                ["emergency_ward"] = "Hit leaves HP below 30%: {amount}% max-HP barrier for 4s; CD {cooldown}s",
                ["windstep"] = "Dodge: +{amount}% movement for 2s; CD {cooldown}s",
                ["runic_guard"] = "Block: {amount}% max-HP barrier for 4s; CD {cooldown}s",
                ["second_breath"] = "Below 20% stamina: restore {amount}% max stamina; CD {cooldown}s",
                ["calm_heart"] = "8s unharmed: +{amount}% HP regen",
                ["patient_recovery"] = "Below 50% HP: +{amount}% HP regen",
                ["deep_breath"] = "Below 40% stamina: +{amount}% stamina regen",
                ["steady_foothold"] = "Taking damage: -{amount}% stagger taken for 4s; CD {cooldown}s",
                ["travelers_vigor"] = "Above 80% HP: +{amount}% stamina regen",
                ["thors_judgment"] = "Every 6th direct hit: {amount}% lightning damage, up to 3 enemies/8m; CD {cooldown}s",
                ["fenrirs_hunger"] = "Heal {amount}% of direct damage dealt; shared cap 3% max HP/s",
                ["fatebreaker"] = "+{amount}% direct damage vs enemies below 30% HP (bosses +{boss}%); CD {cooldown}s",
                ["phantom_strike"] = "Direct hit: {chance}% chance of {amount}% extra damage; CD {cooldown}s",
                ["winter_sovereign"] = "Every 8th direct hit: {amount}% frost damage in 5m; CD {cooldown}s",
                ["runic_echo"] = "Every 4th manual offensive cast: repeat {amount}% direct damage; CD {cooldown}s",
                ["ymirs_awakening"] = "Every 8th gather hit: {amount}% gathering damage in 3m; CD {cooldown}s",
                ["earths_bounty"] = "+{amount}% average natural-resource yield on first drops",
                ["eternal_temper"] = "{amount}% chance to avoid durability loss",
                ["tireless_creator"] = "Successful work: {chance}% chance to refund {amount}% stamina spent",
                ["runic_momentum"] = "Every 5th successful work action: +{amount}% work speed for 6s; CD {cooldown}s",
                ["worldsmith"] = "Repair up to 10 owned pieces within {amount}m; CD {cooldown}s",
                ["freyrs_garden"] = "Left Shift: plant 3x3, -{amount}% total stamina cost; needs all seeds",
                ["aegirs_favor"] = "Catch: {amount}% chance of 1 extra matching fish",
                ["yggdrasils_shelter"] = "Hit leaves HP below 35%: {amount}% max-HP barrier for 6s; CD {cooldown}s",
                ["bifrost_stride"] = "Dodge: +{amount}% movement for 3s, next dodge cost -{reduction}%; CD {cooldown}s",
                ["einherjars_return"] = "Survive lethal hit at {amount}% max HP + 2s protection; shared CD {cooldown}s",
                ["heimdalls_bastion"] = "3 blocks in 5s: {amount}% max-HP barrier for 6s; CD {cooldown}s",
                ["guardians_wrath"] = "Block: next direct melee hit within 3s deals +{amount}%; CD {cooldown}s",
                ["runic_rebound"] = "Block enemy projectile: reflect {amount}% incoming damage; CD {cooldown}s",
                ["fates_renewal"] = "Below 15% stamina: restore {amount}% max stamina; CD {cooldown}s",
                ["ancient_resolve"] = "Taking damage: -{amount}% damage taken for 4s; CD {cooldown}s",
                ["travelers_mercy"] = "Dodge: heal {amount}% max HP (shared cap 3%/s); CD {cooldown}s",
                ["norns_respite"] = "12s unharmed: +{amount}% HP regen",
                ["undying_tenacity"] = "Below 30% HP: -{amount}% stagger taken",
                ["dulled"] = "-{amount}% physical/gathering damage",
                ["faded_runes"] = "-{amount}% existing elemental spell damage",
                ["exhausting"] = "+{amount}% stamina costs",
                ["sluggish"] = "-{amount}% attack/work animation speed",
                ["brittle"] = "-{amount}% max durability",
                ["heavy"] = "+{amount}% item weight",
                ["restrictive"] = "-{amount}% movement speed",
                ["poor_guard"] = "-{amount}% block power",
                ["thin_plating"] = "-{amount}% Armor",
                ["draining"] = "-{amount}% max stamina from base + food",
                ["frail"] = "-{amount}% max HP from base + food",
                ["tiring"] = "-{amount}% stamina regen",
                ["unbalanced"] = "+{amount}% knockback taken",
                ["short_reach"] = "-{amount}% tool reach",
                ["slow_mending"] = "-{amount}% HP regen",
                ["burdened"] = "-{amount}% base carry capacity",
                ["vulnerable"] = "+{amount}% physical damage taken after resistance",
                ["runic_leak"] = "+{amount}% Eitr costs"
                ,["work_stride"] = "Successful work: +{amount}% movement for 8s with same tool"
                ,["work_breath"] = "Successful work: +{amount}% stamina regen for 8s with same tool"
                ,["work_reserve"] = "+{amount}% max stamina from base + food while held"
                ,["pack_frame"] = "-{amount}% materials/seed/bait/fish weight while held"
                ,["work_recovery"] = "Successful work: -{amount}% remaining stamina regen delay"
                ,["tool_grace"] = "-{amount}% tool equip/sheathe time"
                ,["tool_care"] = "-{amount}% tool durability loss"
                ,["supply_sense"] = "+{amount}% materials/seed/bait/fish pickup radius while held"
                ,["measured_work"] = "After 3 work successes: -{amount}% work cost; resets on swap/10s idle"
                ,["rhythmic_work"] = "Every 3rd work success: refund {amount}% stamina spent"
                ,["craftsman_trance"] = "Every 6th work success: next 3 work costs -{amount}%; CD {cooldown}s; reset on swap/10s idle"
                ,["field_second_wind"] = "Every 8th work success: restore {amount}% max stamina; CD {cooldown}s"
                ,["steady_supplies"] = "Every 8th work success: +{amount}% carry capacity for 12s with same tool; CD {cooldown}s"
                ,["repairing_touch"] = "Every 10th work success: repair {amount}% missing tool durability; CD {cooldown}s"
                ,["tool_courier"] = "Every 8th work success: pull up to 24 supplies within {amount}m; CD {cooldown}s"
                ,["rough_care"] = "+{amount}% tool durability loss"
                ,["fumbling"] = "+{amount}% tool equip/sheathe time"
                ,["short_breath"] = "Successful work: -{amount}% stamina regen for 8s with same tool"
                ,["overpacked"] = "+{amount}% materials/seed/bait/fish weight while held"
                ,["muffled_steps"] = "-{amount}% noise radius (80% cap)"
                ,["shadowweave"] = "-{amount}% visibility while sneaking (75% cap)"
                ,["featherbound"] = "+{amount}% jump height (150% cap)"
                ,["slow_feast"] = "+{amount}% food duration (100% cap)"
                ,["rain_shedding"] = "-{amount}% Wet duration (85% cap)"
                ,["camp_memory"] = "+{amount}% next Rested duration (100% cap)"
                ,["measured_parry"] = "+{amount}% shield parry bonus (80% cap)"
                ,["longstride"] = "Running for 4s: -{amount}% jump stamina cost"
                ,["rainwalker"] = "While Wet: +{amount}% movement speed"
                ,["anchor_stance"] = "After blocking still for 1.5s: -{amount}% block cost"
                ,["breath_of_hearth"] = "While Resting: +{amount}% HP regen"
                ,["guard_focus"] = "Block: +{amount}% stamina regen for 6s; CD {cooldown}s"
                ,["skyward_leap"] = "1 extra jump/landing, +{amount}% height (150% cap); stamina required; CD {cooldown}s"
                ,["oathkeepers_reserve"] = "Block: gain {amount}% blocked damage as stamina (15% max-stamina cap); CD {cooldown}s"
                ,["storm_step"] = "Dodge: +{amount}% stamina regen for 4s; CD {cooldown}s"
                ,["valkyrie_poise"] = "-{amount}% fall damage; 30% prevented damage to stamina (20% max cap); refund CD {cooldown}s"
                ,["opening_cut"] = "+{amount}% direct damage vs targets above 90% HP"
                ,["desperate_edge"] = "Below 25% stamina: +{amount}% direct damage"
                ,["farshot"] = "+{amount}% direct projectile damage at 15m+ from launch"
                ,["point_blank"] = "+{amount}% direct projectile damage within 5m of launch"
                ,["ambushers_edge"] = "+{amount}% direct damage vs unalerted enemies"
                ,["retaliation_edge"] = "After taking HP damage: +{amount}% direct damage for 4s"
                ,["guardbreaker"] = "+{amount}% direct damage vs blocking humanoids"
                ,["spellbattery"] = "Above 80% Eitr: +{amount}% direct spell damage"
                ,["followthrough"] = "Direct hit: next direct hit on a different enemy within 3s deals +{amount}%"
                ,["tyrs_measure"] = "Below 50% HP: +{amount}% direct boss damage; CD {cooldown}s"
                ,["bloodstar"] = "Direct enemy kill: +{amount}% direct damage for 6s; no buffed-kill refresh; CD {cooldown}s"
                ,["runesurge"] = "Direct spell hit: refund {amount}% Eitr spent (20% max Eitr/cast cap); CD {cooldown}s"
                ,["quiet_construction"] = "-{amount}% build/repair/demolition noise"
                ,["careful_demolition"] = "-{amount}% successful demolition stamina cost"
                ,["leveling_focus"] = "-{amount}% level-ground stamina cost"
                ,["raising_focus"] = "-{amount}% raise-ground stamina cost"
                ,["seed_focus"] = "-{amount}% planting stamina cost"
                ,["cultivation_focus"] = "-{amount}% cultivation stamina cost"
                ,["luring_glimmer"] = "+{amount}% fish attraction radius; correct bait required"
                ,["hook_window"] = "+{amount}% manual hook window (base 0.5s); correct bait"
                ,["bait_keeper"] = "Catch: {amount}% chance to return 1 bait used"
                ,["restoration_reserve"] = "Manual repair: restore {amount}% max stamina; CD {cooldown}s"
                ,["fortress_oath"] = "New owned pieces take {amount}% less hit damage (75% cap)"
                ,["weatherseal"] = "New owned pieces take {amount}% less weather damage; need support"
                ,["artisan_renewal"] = "Manual repair: restore {amount}% missing hammer durability; CD {cooldown}s"
                ,["verdant_clock"] = "New plants: -{amount}% growth time (85% cap); normal growing conditions"
                ,["deep_roots"] = "New plants: -{amount}% spacing radius (35% cap); normal growing conditions"
                ,["harvest_moon"] = "Plant: advance up to 6 nearby owned healthy plants by {amount}% base growth; CD {cooldown}s"
                ,["unbroken_line"] = "+{amount}% line stretch before breaking"
                ,["stillwater_pact"] = "Hooked fish struggling: -{amount}% fishing stamina cost"
                ,["tidal_memory"] = "Catch: restore {amount}% max stamina; CD {cooldown}s"
                ,["hooked_fortune"] = "Correct-bait nibble: {amount}% auto-hook chance; reel normally; CD {cooldown}s"
                ,["earthshaper"] = "+{amount}% level-ground radius (8m cap); whole area needs permission"
                ,["stoneweaver"] = "+{amount}% height per paid raise-ground action; native terrain limits"
                ,["pathfinder"] = "+{amount}% paint-ground radius (8m cap); whole area needs permission"
                ,["terraced_wisdom"] = "+{amount}% smoothing radius (8m cap); whole area needs permission"
                ,["flanking_edge"] = "+{amount}% direct melee damage from rear 120-degree arc"
                ,["dueling_edge"] = "+{amount}% direct melee damage vs sole enemy within 6m"
                ,["surrounded_edge"] = "3+ enemies within 8m: +{amount}% direct melee damage"
                ,["relentless_edge"] = "+{amount}% direct melee damage vs last directly hit enemy for 3s; no stacking"
                ,["grounded_impact"] = "+{amount}% melee knockback vs grounded enemies"
                ,["martial_rhythm"] = "Every 3rd paid melee attack with direct damage: refund {amount}% stamina spent (85% cap)"
                ,["highground"] = "+{amount}% direct projectile damage launched 3m+ above impact"
                ,["giant_hunter"] = "+{amount}% direct projectile damage vs enemies with 3x your max HP"
                ,["airborne_hunter"] = "+{amount}% direct projectile damage vs airborne enemies; not swimmers"
                ,["steady_release"] = "At impact: above 50% stamina + 8s unharmed, +{amount}% direct projectile damage"
                ,["pinning_shot"] = "+{amount}% projectile stagger at 15m+ from launch; no extra HP damage"
                ,["shield_breath"] = "Enemy block: refund {amount}% block stamina spent (85% cap); CD {cooldown}s"
                ,["shield_mending"] = "Enemy block: repair {amount}% missing shield durability; CD {cooldown}s"
                ,["shield_rebuke"] = "Enemy melee block: return {amount}% blocked damage as Frost; CD {cooldown}s"
                ,["shield_composure"] = "Enemy projectile block: -{amount}% stamina regen delay (85% cap); CD {cooldown}s"
                ,["parry_riposte"] = "Parry: +{amount}% direct melee damage for 4s with same shield; CD {cooldown}s"
                ,["wet_conduit"] = "+{amount}% direct spell damage vs Wet enemies"
                ,["cinder_hunter"] = "+{amount}% direct spell damage vs Burning enemies"
                ,["frozen_focus"] = "+{amount}% direct spell damage vs Frost-slowed enemies"
                ,["arcane_precision"] = "At impact: above 75% HP + 50% Eitr, +{amount}% direct spell damage"
                ,["spell_repair"] = "Direct spell hit: repair {amount}% missing staff durability; CD {cooldown}s"
                ,["sorcerers_breath"] = "Direct spell kill: restore {amount}% max stamina; no DOT/procs; CD {cooldown}s"
                ,["soul_shelter"] = "Direct spell kill: {amount}% max-HP barrier for 6s, strongest only; no DOT/procs; CD {cooldown}s"

            };
            // Generates one ward entry per damage type in this array, so eight names yield eight
            // keys that do not appear in the literal set above. The names are lower case, and the
            // same word forms both the key suffix and the wording of the text.
            foreach (string resistance in new[] {
                "fire", "frost", "lightning", "poison", "spirit",
                "blunt", "slash", "pierce"
            })
            {
                // Builds the key and the text by concatenation. For example, 'frost' gives key
                // 'ward_frost' with text '-{amount}% incoming frost damage after resistance'.
                // Unlike the initializer above, Add throws if the literal set already contains a
                // key of this form, which stops the whole map from being built.
                templates.Add("ward_" + resistance,
                    "-{amount}% incoming " + resistance + " damage after resistance");
            }
            // Expansion perks are added last, so their ids must not collide with any literal or
            // ward id. The iteration order of Details cannot change the result, because each key
            // is either new or the build throws. Reading Expansion045.Details happens during this
            // class's type initialization, so any exception raised while producing it also leaves
            // this class unusable.
            foreach (ExpansionPerk perk in Expansion045.Details.Values)
            {
                // Stores the expansion perk's Compact text exactly as given. Like the literal
                // texts, it goes through PercentageText.Normalize only later, inside Template,
                // when it is looked up.
                templates.Add(perk.Definition.Id, perk.Compact);
            }
            // The caller receives the map only through IReadOnlyDictionary, so code in this class
            // reads it without any mutating members.
            return templates;
        }

        /// <summary>
        /// Initialized once, during type initialization, before Template first runs. The runtime
        /// runs that initialization a single time even when several threads call Template at once.
        /// After CreateTemplates returns, no code writes to the map, so every later call only reads
        /// it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Templates = CreateTemplates();

        /// <summary>
        /// Returns the display template for one perk definition. It gives the compact text from the
        /// map when the definition is version 1 and its Id is a known key; otherwise it gives the
        /// definition's own Trigger. Examples: Id 'razor_edge' at version 1 gives
        /// Normalize('+{amount}% physical damage'). The same Id at version 2 gives def.Trigger. An
        /// unknown Id at version 1 also gives def.Trigger. Whatever Trigger holds, including null,
        /// is returned unchanged in those fallback cases.
        /// </summary>
        public static string Template(PerkDefinition def)
        {
            // Rejects a null definition up front, so callers get a named argument error instead of
            // a NullReferenceException from the property reads below.
            if (def == null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            // The && short-circuits, so for any version other than 1 the map is never consulted,
            // even when the Id is a key in it. A null Id at version 1 reaches TryGetValue on the
            // underlying Dictionary, which throws ArgumentNullException. Only a text found in the
            // map passes through PercentageText.Normalize; the Trigger fallback is returned as it
            // stands.
            return def.DefinitionVersion == 1 &&
                   Templates.TryGetValue(def.Id, out string compact)
                ? PercentageText.Normalize(compact)
                : def.Trigger;
        }
    }
}
