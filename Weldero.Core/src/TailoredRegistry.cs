/*
 * Appends tailored perk definitions to a caller-supplied list and tags perks with capability
 * names. ValidationCapabilities maps a non-combat tool category to the capability names it
 * supports, and the Cap calls at the end of Add tag perks with those same names, such as planting
 * or terrain_raise. Add first narrows the categories of perks already in the list, then builds new
 * definitions through local helpers that all go through one factory, and finally appends
 * capabilities. Every lookup uses Single, so each referenced id must be present exactly once.
 */
namespace Weldero.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class TailoredRegistry
    {
        /// <summary>
        /// Six tool categories; P and S use the same text as their default category argument, and N
        /// always passes it.
        /// </summary>
        public const string Tools = "pickaxe,axe,hammer,hoe,cultivator,fishing";
        /// <summary>
        /// The four tools without combat use; Add removes these from Registry.Categories, and
        /// ValidationCapabilities checks against the same four names.
        /// </summary>
        public const string NonCombatTools = "hammer,hoe,cultivator,fishing";
        /// <summary>
        /// Builds a new set on each call, so callers may change it freely. Example: "hammer" yields
        /// 8 names (working, stamina, weight, equip_duration, durability, repairing, removing,
        /// placing_structure), while "fishing" yields 5.
        /// </summary>
        public static HashSet<string> ValidationCapabilities(string category) {
            var result = new HashSet<string>();
            var tools = new HashSet<string>("hammer,hoe,cultivator,fishing".Split(','));
            // Any other category, including pickaxe, axe or a differently cased name, gets an
            // empty set, since the default string comparison is case-sensitive.
            if (!tools.Contains(category)) return result;
            result.UnionWith(new[] {"working","stamina","weight","equip_duration"});
            // Fishing is the only recognized tool that does not receive durability.
            if (category != "fishing") result.Add("durability");
            if (category == "hammer") result.UnionWith(new[] {"repairing","removing","placing_structure"});
            if (category == "hoe") result.UnionWith(new[] {"terrain_level","terrain_raise","terrain_paint","terrain_smooth"});
            // terrain_paint is shared: the hoe and the cultivator both receive it.
            if (category == "cultivator") result.UnionWith(new[] {"planting","terrain_paint"});
            if (category == "fishing") result.Add("fishing");
            return result;
        }
        /// <summary>
        /// Slot list for worn gear; only muffled_steps uses it directly, and the other worn perks
        /// name subsets inline.
        /// </summary>
        const string Worn = "helmet,chest,legs,cape,accessory";
        /// <summary>
        /// Must run once per list: a second call appends duplicate ids, and the Cap lookups then
        /// throw because Single finds two matches.
        /// </summary>
        public static void Add(List<PerkDefinition> target)
        {
            // Precondition: these 38 named ids plus the 8 ward_ ids (for example ward_fire) must
            // each already be in target exactly once, otherwise Single throws.
            foreach (var id in new[]{"vitality","endurance","recovery","second_wind","fleetfoot","tireless","nimble","springstep","riverstride","quiet_steps","runic_reservoir","runic_flow","eitr_efficiency","duelists_guard","poor_guard","thin_plating","runic_leak","emergency_ward","second_breath","calm_heart","patient_recovery","deep_breath","steady_foothold","travelers_vigor","yggdrasils_shelter","einherjars_return","fates_renewal","ancient_resolve","travelers_mercy","norns_respite","undying_tenacity","restrictive","draining","frail","tiring","unbalanced","slow_mending","vulnerable"}.Concat(new[]{"fire","frost","lightning","poison","spirit","blunt","slash","pierce"}.Select(e=>"ward_"+e)))
                target.Single(p=>p.Id==id).Categories = new List<string>(Registry.Categories.Except(NonCombatTools.Split(',')));
            // Standard tool perks pass values equal to P's defaults: all six tool categories and
            // the working capability.
            P("work_stride","Workshop Stride",.25,18,"A successful working action grants +{amount}% movement speed for 8 s while this same tool remains held.",Tools,"working");
            P("work_breath","Working Breath",1,60,"A successful working action grants +{amount}% stamina regeneration for 8 s while this same tool remains held.",Tools,"working");
            P("work_reserve","Craftsman's Reserve",1,30,"+{amount}% maximum stamina from native base and food while this working tool is held.",Tools,"working");
            P("pack_frame","Material Harness",1,25,"-{amount}% total carried material, seed, bait and fish weight while this tool is held; equipment weight is unchanged.",Tools,"working");
            P("work_recovery","Settled Breathing",1,45,"A successful working action shortens the remaining stamina-regeneration delay by {amount}%.",Tools,"working");
            // Extra capabilities here leave two entries in RequiredCapabilities;
            // ValidationCapabilities returns durability for hammer, hoe and cultivator but not for
            // fishing.
            P("tool_grace","Ready Hand",1,60,"-{amount}% time to equip or put away this tool.",Tools,"working,equip_duration");
            P("tool_care","Careful Handling",1,55,"-{amount}% actual durability consumed by this tool, after Eternal Temper checks.",Tools,"working,durability");
            P("supply_sense","Supply Sense",2,200,"+{amount}% pickup radius for ordinary materials, seeds, bait and fish while this tool is held. Native auto-pickup, ownership, weight and inventory limits still apply.",Tools,"working");
            P("measured_work","Measured Work",1,35,"After 3 successful working actions no more than 10 s apart, -{amount}% working stamina cost until the chain ends or this tool is put away.",Tools,"working");
            // Special perks get the strongest-instance stacking text in R instead of the additive
            // text used for Standard and Negative perks.
            S("rhythmic_work","Rhythmic Work",5,60,"Every third successful working action refunds {amount}% of the stamina that action actually spent.",Tools,"working");
            // C takes the definition S already appended and adds a cooldown parameter, here 5 to
            // 60 s. The {cooldown} placeholder matches that parameter id, just as {amount} matches
            // the first.
            C(S("craftsman_trance","Craftsman's Trance",5,65,"Every sixth successful working action reduces the next 3 working actions' stamina cost by {amount}%; {cooldown} s cooldown. The chain ends after 10 s idle or a tool swap.",Tools,"working"),5,60);
            C(S("field_second_wind","Field Second Wind",5,45,"Every eighth successful working action restores {amount}% maximum stamina; {cooldown} s cooldown.",Tools,"working"),20,180);
            C(S("steady_supplies","Steady Supplies",5,120,"Every eighth successful working action grants +{amount}% carrying capacity for 12 s while this tool remains held; {cooldown} s cooldown.",Tools,"working"),10,90);
            C(S("repairing_touch","Repairing Touch",.5,18,"Every tenth successful working action restores {amount}% of this tool's missing durability; {cooldown} s cooldown.",Tools,"working,durability"),10,180);
            // Kept in a variable because its amount is a distance, so its unit is changed before
            // the cooldown is added.
            var courier=S("tool_courier","Tool Courier",3,24,"Every eighth successful working action pulls up to 24 eligible material, seed, bait or fish drops within {amount} m into normal pickup reach; {cooldown} s cooldown. Ownership, access, capacity and auto-pickup rules remain.",Tools,"working");
            // Parameters[0] is the amount parameter R always creates first, so this switches it
            // from % to m; C later appends the cooldown at index 1.
            courier.Parameters[0].Unit="m";
            C(courier,10,120);
            // Negative perks: N always uses all six tool categories and returns nothing, so these
            // get no cooldown or later edits.
            N("rough_care","Rough Handling",1,65,"+{amount}% actual durability consumed by this tool.","working,durability");
            N("fumbling","Fumbling",1,60,"+{amount}% time to equip or put away this tool.","working,equip_duration");
            N("short_breath","Short Breath",1,25,"A successful working action reduces stamina regeneration by {amount}% for 8 s while this tool remains held.","working");
            N("overpacked","Overpacked",1,25,"+{amount}% total carried material, seed, bait and fish weight while this tool is held.","working");
            // Worn-gear perks pass an empty capability string, which R turns into an empty
            // RequiredCapabilities list.
            P("muffled_steps","Muffled Steps",2,55,"-{amount}% outgoing noise radius while worn; total noise reduction is capped at 80%.",Worn,"");
            P("shadowweave","Shadowweave",3,45,"-{amount}% native visibility while sneaking; total reduction is capped at 75%.","legs,cape,accessory","");
            P("featherbound","Featherbound",3,65,"+{amount}% native jump height; vertical velocity scales by the square root. Total jump-height bonus is capped at 150%.","legs,cape","");
            P("slow_feast","Slow Feast",3,65,"+{amount}% food lifetime while worn; total lifetime bonus is capped at 100%.","chest,accessory","");
            P("rain_shedding","Rain Shedding",5,75,"-{amount}% effective Wet duration while worn by advancing its native elapsed-time clock faster; total reduction is capped at 85%.","helmet,cape","");
            P("camp_memory","Camp Memory",5,70,"+{amount}% Rested duration at the next application or refresh; total extension is capped at 100%.","helmet,cape,accessory","");
            // Shield perks require parry or block instead of working.
            P("measured_parry","Measured Parry",3,60,"+{amount}% native timed-block bonus on this shield; total bonus is capped at 80%.","shield","parry");
            S("longstride","Longstride",8,70,"After running continuously for 4 s, -{amount}% jump stamina cost.","legs,cape","");
            S("rainwalker","Rainwalker",3,40,"+{amount}% movement speed while Wet, within the shared movement cap.","legs,cape","");
            S("anchor_stance","Anchor Stance",8,65,"After blocking while stationary for 1.5 s, -{amount}% block stamina cost.","shield","block");
            S("breath_of_hearth","Breath of the Hearth",15,160,"+{amount}% health regeneration while the native Resting condition is active.","chest,helmet,accessory","");
            C(S("guard_focus","Guard Focus",20,160,"A successful block grants +{amount}% stamina regeneration for 6 s; {cooldown} s cooldown.","shield","block"),5,30);
            // Ultra perks use A, which needs explicit categories and defaults to no required
            // capability.
            C(A("skyward_leap","Skyward Leap",20,150,"Jump once more while airborne with +{amount}% native jump height; {cooldown} s cooldown. One extra jump per landing, with the normal affordable jump stamina cost and a shared 150% height-bonus cap.","legs,cape"),6,40);
            C(A("oathkeepers_reserve","Oathkeeper's Reserve",5,80,"A successful block converts {amount}% of blocked physical and elemental damage into stamina, at most 15% maximum stamina; {cooldown} s cooldown.","shield","block"),3,25);
            C(A("storm_step","Storm Step",40,300,"Dodging grants +{amount}% stamina regeneration for 4 s; {cooldown} s cooldown.","legs,cape"),5,30);
            // The only perk in Add given an excluded native effect; the entry is added before C
            // appends the cooldown.
            var poise=A("valkyrie_poise","Valkyrie's Poise",10,75,"-{amount}% fall damage within the shared reduction cap. Landing refunds 30% of prevented fall damage as stamina, at most 20% maximum stamina; {cooldown} s cooldown applies to the refund only.","legs,cape");
            poise.ExcludedNativeEffects.Add("fall_immunity");
            C(poise,3,20);
            // Local to Add: weapon categories plus axe and pickaxe, so these combat perks also
            // list those two tools.
            const string Offensive="melee,bow,crossbow,offensive_staff,axe,pickaxe";
            P("opening_cut","Opening Cut",2,65,"+{amount}% direct damage against a target above 90% health immediately before the hit.",Offensive,"direct_damage");
            P("desperate_edge","Desperate Edge",3,70,"+{amount}% direct damage while your stamina is below 25%.",Offensive,"direct_damage");
            P("farshot","Farshot",3,75,"+{amount}% direct projectile damage when launch-to-impact distance is at least 15 m.","bow,crossbow","direct_damage");
            P("point_blank","Point Blank",2,50,"+{amount}% direct projectile damage when launch-to-impact distance is at most 5 m.","bow,crossbow","direct_damage");
            P("ambushers_edge","Ambusher's Edge",3,60,"+{amount}% direct damage against an enemy whose native AI is not alerted before the hit.",Offensive,"direct_damage");
            S("retaliation_edge","Retaliation Edge",5,120,"+{amount}% direct damage for 4 s after you actually take health damage.",Offensive,"direct_damage");
            S("guardbreaker","Guardbreaker",5,100,"+{amount}% direct damage against a humanoid currently blocking; native block resolution still applies.",Offensive,"direct_damage");
            // Spell perks carry two required capabilities, direct_damage and eitr.
            S("spellbattery","Spellbattery",5,100,"+{amount}% direct spell damage while your Eitr is above 80%.","offensive_staff","direct_damage,eitr");
            S("followthrough","Followthrough",5,120,"After an acknowledged direct hit, the next direct hit on a different victim within 3 s gains +{amount}% damage. Proc damage cannot start this effect.",Offensive,"direct_damage");
            C(A("tyrs_measure","Tyr's Measure",20,500,"While your health is below 50%, a direct hit against a boss gains +{amount}% damage; {cooldown} s cooldown.",Offensive,"direct_damage"),3,45);
            C(A("bloodstar","Bloodstar",20,250,"An acknowledged direct enemy kill grants +{amount}% direct damage for 6 s; {cooldown} s cooldown. Proc kills and kills made with this buff cannot refresh it.",Offensive,"direct_damage"),5,60);
            C(A("runesurge","Runesurge",5,70,"A successful direct offensive spell refunds {amount}% of its actual Eitr expenditure, at most 20% maximum Eitr per manual cast; {cooldown} s cooldown. Repeated hit callbacks cannot duplicate a refund.","offensive_staff","direct_damage,eitr"),3,30);
            // Single-tool perks start with working only; the Cap calls below extend it, so
            // quiet_construction ends with working and placing_structure.
            P("quiet_construction","Quiet Construction",2,75,"-{amount}% outgoing construction noise during native placement, repair and removal actions.","hammer","working");
            P("careful_demolition","Careful Demolition",2,70,"-{amount}% stamina cost of a successful native piece removal.","hammer","working");
            P("leveling_focus","Leveling Focus",2,70,"-{amount}% stamina cost of a native hoe level-ground action.","hoe","working");
            P("raising_focus","Raising Focus",2,70,"-{amount}% stamina cost of a native hoe raise-ground action; stone consumption remains native.","hoe","working");
            P("seed_focus","Seed Focus",2,70,"-{amount}% stamina cost of planting an actual plant; every seed is still required.","cultivator","working");
            P("cultivation_focus","Cultivation Focus",2,70,"-{amount}% stamina cost of a native cultivation terrain action.","cultivator","working");
            P("luring_glimmer","Luring Glimmer",3,150,"+{amount}% native fish-attraction radius around this rod's fishing float; bait compatibility remains native.","fishing","working");
            P("hook_window","Hook Window",5,200,"+{amount}% duration of the correct-bait manual hook window from the native 0.5 s baseline.","fishing","working");
            S("bait_keeper","Bait Keeper",3,75,"A successful catch has a {amount}% chance to return one bait consumed by that cast. Failed or released casts never return bait.","fishing","working");
            C(S("restoration_reserve","Restoration Reserve",3,45,"A successful native manual repair restores {amount}% maximum stamina; {cooldown} s cooldown.","hammer","working"),5,90);
            // A appends the definition itself, so discarding its return value still registers the
            // perk, without a cooldown.
            A("fortress_oath","Fortress Oath",5,70,"New owned building pieces placed with this hammer permanently take {amount}% less incoming hit damage, capped at 75%. Their authenticated original tool proof is stored with them.","hammer","working");
            A("weatherseal","Weatherseal",5,95,"New owned building pieces placed with this hammer permanently take {amount}% less native weather damage. This does not prevent collapse without support.","hammer","working");
            // After Cap runs, artisan_renewal requires working, durability and repairing.
            C(A("artisan_renewal","Artisan Renewal",1,40,"A successful native manual repair restores {amount}% of this hammer's missing durability; {cooldown} s cooldown.","hammer","working,durability"),3,90);
            A("verdant_clock","Verdant Clock",3,85,"New plants planted with this cultivator require {amount}% less native growth time, capped at 85%; native climate, soil and health requirements remain.","cultivator","working");
            A("deep_roots","Deep Roots",2,35,"New plants planted with this cultivator require {amount}% less native grow radius, capped at 35%; native climate, soil and sunlight requirements remain.","cultivator","working");
            C(A("harvest_moon","Harvest Moon",3,80,"After planting, advance up to 6 nearby owned healthy plants by {amount}% of their baseline growth time; {cooldown} s cooldown. Each plant can be advanced only once per pulse.","cultivator","working"),10,180);
            A("unbroken_line","Unbroken Line",10,250,"+{amount}% native fishing-line break-distance tolerance; native ownership and fish checks remain.","fishing","working");
            A("stillwater_pact","Stillwater Pact",5,80,"While a hooked fish struggles, -{amount}% fishing stamina cost, within the shared 85% default cost cap.","fishing","working");
            C(A("tidal_memory","Tidal Memory",5,60,"A successful fish catch restores {amount}% maximum stamina; {cooldown} s cooldown.","fishing","working"),3,90);
            C(A("hooked_fortune","Hooked Fortune",3,85,"A correct-bait nibble has a {amount}% chance to hook automatically; {cooldown} s cooldown. The fish must still be reeled and caught normally.","fishing","working"),3,45);
            A("earthshaper","Earthshaper",10,180,"+{amount}% native hoe level-ground brush radius, capped at 8 m. The selected center keeps native placement reach, and the entire expanded footprint requires private-area permission.","hoe","working");
            A("stoneweaver","Stoneweaver",5,250,"+{amount}% native raise-ground height per paid stone action. Native terrain-depth limits and material consumption remain.","hoe","working");
            A("pathfinder","Pathfinder",10,250,"+{amount}% native hoe paint-ground brush radius, capped at 8 m. The selected center keeps native placement reach, and the entire expanded footprint requires private-area permission.","hoe","working");
            A("terraced_wisdom","Terraced Wisdom",10,180,"+{amount}% native hoe smoothing brush radius, capped at 8 m. The selected center keeps native placement reach, and the entire expanded footprint requires private-area permission.","hoe","working");
            // Runs only after every definition above exists, because each id is looked up with
            // Single; a capability already present is not added again.
            Cap("placing_structure",new[]{"quiet_construction","fortress_oath","weatherseal"});
            Cap("removing",new[]{"careful_demolition"});
            // master_repair and worldsmith are not created in Add, so they must already be in
            // target; the same holds for green_hands, freyrs_garden, patient_angler, long_cast and
            // aegirs_favor.
            Cap("repairing",new[]{"master_repair","worldsmith","artisan_renewal","restoration_reserve"});
            // ValidationCapabilities returns planting only for the cultivator, and the planting
            // perks created above all list only the cultivator category.
            Cap("planting",new[]{"green_hands","freyrs_garden","seed_focus","verdant_clock","deep_roots","harvest_moon"});
            Cap("terrain_level",new[]{"leveling_focus","earthshaper"});
            Cap("terrain_raise",new[]{"raising_focus","stoneweaver"});
            Cap("terrain_paint",new[]{"cultivation_focus","pathfinder"});
            Cap("terrain_smooth",new[]{"terraced_wisdom"});
            // fishing is both a category and a capability; ValidationCapabilities returns the
            // capability only for the fishing category.
            Cap("fishing",new[]{"patient_angler","long_cast","aegirs_favor","luring_glimmer","hook_window","bait_keeper","unbroken_line","stillwater_pact","tidal_memory","hooked_fortune"});
            // Shared factory behind P, S, A and N. It sets Effect equal to Id, splits the comma
            // lists and creates one amount parameter at precision 3 with unit %, which no caller
            // here overrides. Splitting an empty string would give one empty entry, so an empty
            // caps string yields an empty list instead. Standard and Negative perks get the
            // additive stacking text, Special and Ultra the strongest-instance text, and every
            // definition gets the same safety text.
            PerkDefinition R(string id,string name,PerkClass cls,double min,double max,string trigger,string cats,string caps="",string unit="%")=>new PerkDefinition{Id=id,Name=name,Effect=id,Class=cls,Categories=cats.Split(',').ToList(),RequiredCapabilities=caps.Length==0?new():caps.Split(',').ToList(),
                Parameters=new(){new PerkParameter{Id="amount",Min=min,Max=max,Unit=unit,Precision=3}},Trigger=trigger,
                Stacking=cls is PerkClass.Standard or PerkClass.Negative?"Add relevant contributions before the shared stat cap. Tool effects require this tool; recent-work effects end when it is put away.":"Strongest eligible instance and character-wide effect cooldown. Native successful actions only; counters persist across equipment swaps during the session.",
                SafetyLimits="Native ownership, permissions, inventory space and material costs remain. Stats retain a 20% baseline floor, costs a 300% ceiling; configured speed/cost/reduction caps apply."
            };
            // Creates a Standard perk, appends it to target and returns it so C or later edits can
            // adjust it.
            PerkDefinition P(string id,string name,double min,double max,string trigger,string cats="pickaxe,axe,hammer,hoe,cultivator,fishing",string caps="working") { var p=R(id,name,PerkClass.Standard,min,max,trigger,cats,caps); target.Add(p); return p; }
            // Same as P, but creates a Special perk.
            PerkDefinition S(string id,string name,double min,double max,string trigger,string cats="pickaxe,axe,hammer,hoe,cultivator,fishing",string caps="working") { var p=R(id,name,PerkClass.Special,min,max,trigger,cats,caps); target.Add(p); return p; }
            // Ultra perks must name their categories and default to no required capability.
            PerkDefinition A(string id,string name,double min,double max,string trigger,string cats,string caps="") { var p=R(id,name,PerkClass.Ultra,min,max,trigger,cats,caps); target.Add(p); return p; }
            // Returns void and fixes categories to Tools, so negative perks get no cooldown in
            // Add.
            void N(string id,string name,double min,double max,string trigger,string caps="working")=>target.Add(R(id,name,PerkClass.Negative,min,max,trigger,Tools,caps));
            // Appends the cooldown in seconds after amount, at the same precision, marked so that
            // lower values count as better.
            void C(PerkDefinition d,double min,double max)=>d.Parameters.Add(new PerkParameter{Id="cooldown",Min=min,Max=max,Unit="s",Precision=3,HigherIsBetter=false});
            // Appends the capability only when it is missing, so repeated tags are ignored; Single
            // throws if an id is absent or appears more than once.
            void Cap(string cap,string[] ids){foreach(var id in ids){var p=target.Single(x=>x.Id==id);if(!p.RequiredCapabilities.Contains(cap))p.RequiredCapabilities.Add(cap);}}
        }
    }
}
