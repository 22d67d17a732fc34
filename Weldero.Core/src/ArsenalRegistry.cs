/*
 * Builds the catalogue of weapon and shield perks. Add appends one PerkDefinition per perk to a
 * caller-supplied list, and Ids names the same 23 perks in the same order that Add creates them.
 * Each perk goes through a category helper, which fixes its weapon categories and default
 * capabilities, and then through a shared builder, which adds the percentage parameter and the
 * common stacking and safety text. Cooldown perks then get a second parameter on the definition
 * the builder has already placed in the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Core;
/// <summary>
/// Ids holds only names and is not built from Add. Adding a perk in Add does not extend it, so the
/// two stay aligned only when both are edited.
/// </summary>
public static class ArsenalRegistry
{ public static readonly string[] Ids=new[]{"flanking_edge","dueling_edge","surrounded_edge","relentless_edge","grounded_impact","martial_rhythm","highground","giant_hunter","airborne_hunter","steady_release","pinning_shot","shield_breath","shield_mending","shield_rebuke","shield_composure","parry_riposte","wet_conduit","cinder_hunter","frozen_focus","arcane_precision","spell_repair","sorcerers_breath","soul_shelter"};
 /// <summary>
 /// Add only appends: it neither clears target nor checks for existing ids, so a second call adds a
 /// second copy of every perk. Define sets Effect to the id and splits the comma-separated
 /// categories and capabilities into lists. It gives the perk one "amount" parameter in percent
 /// with precision 3, adds the perk to target and returns it so that callers can extend it.
 /// </summary>
 public static void Add(List<PerkDefinition> target)
 {PerkDefinition Define(string id,string name,PerkClass cls,double min,double max,string trigger,string categories,string caps){var p=new PerkDefinition{Id=id,Name=name,Effect=id,Class=cls,Categories=categories.Split(',').ToList(),RequiredCapabilities=caps.Split(',').ToList(),Parameters=new(){new(){Id="amount",Min=min,Max=max,Precision=3,Unit="%"}},Trigger=trigger,Stacking="Conditional damage bonuses add before one multiplier and keep separate actual-damage attribution. Item-only effects use the attacking weapon or the shield that actually blocked. Character-wide cooldowns survive equipment swaps.",SafetyLimits="Enemy direct hits only; secondary and reflected hits cannot start bonuses or rewards. Resource refunds require confirmed damage or actual successful blocks. Native resistance, armor, blocking, ownership and resource maxima remain."}; target.Add(p);return p;}
  // Each category helper passes a fixed category string and a default capability string. A caps
  // argument replaces that default entirely rather than adding to it, so grounded_impact below
  // ends up without direct_damage.
  PerkDefinition Melee(string id,string name,PerkClass cls,double min,double max,string text,string caps="direct_damage")=>Define(id,name,cls,min,max,text,"melee",caps);
  // "bow,crossbow" splits into two categories, so ranged perks list both weapon types. The default
  // capabilities become direct_damage and projectile.
  PerkDefinition Ranged(string id,string name,PerkClass cls,double min,double max,string text,string caps="direct_damage,projectile")=>Define(id,name,cls,min,max,text,"bow,crossbow",caps);
  PerkDefinition Shield(string id,string name,PerkClass cls,double min,double max,string text,string caps="block")=>Define(id,name,cls,min,max,text,"shield",caps);
  PerkDefinition Staff(string id,string name,PerkClass cls,double min,double max,string text,string caps="direct_damage")=>Define(id,name,cls,min,max,text,"offensive_staff",caps);
  // Appends a parameter with id "cooldown" in seconds. HigherIsBetter is false, so a lower value
  // counts as better. Every trigger text below that contains {cooldown} is wrapped in this call,
  // pairing the placeholder with a parameter of the same id, just as {amount} pairs with the one
  // Define creates.
  void Cooldown(PerkDefinition p,double min,double max){p.Parameters.Add(new PerkParameter{Id="cooldown",Min=min,Max=max,Unit="s",Precision=3,HigherIsBetter=false});}
  // The min and max arguments bound the amount parameter, here 3 to 240 percent.
  Melee("flanking_edge","Flanking Edge",PerkClass.Standard,3,240,"+{amount}% direct melee damage while behind the enemy, within the rear 120-degree arc.");
  Melee("dueling_edge","Dueling Edge",PerkClass.Standard,3,220,"+{amount}% direct melee damage when the target is the only living hostile enemy within 6 m of you.");
  Melee("surrounded_edge","Surrounded Edge",PerkClass.Special,5,420,"+{amount}% direct melee damage while at least 3 living hostile enemies are within 8 m of you.");
  Melee("relentless_edge","Relentless Edge",PerkClass.Special,5,360,"+{amount}% direct melee damage against the same enemy you last dealt acknowledged direct damage to, within 3 s. This bonus does not stack with itself.");
  // Overrides the default capabilities with attack, combat_damage and knockback.
  Melee("grounded_impact","Grounded Impact",PerkClass.Standard,5,300,"+{amount}% native melee knockback against a grounded enemy; targets retain their native mass, resistance and knockback rules.","attack,combat_damage,knockback");

  // The amount range tops out at 85, matching the cap stated in the text, and attack_stamina joins
  // direct_damage in the capabilities.
  Melee("martial_rhythm","Martial Rhythm",PerkClass.Ultra,5,85,"Every third paid manual melee attack that deals acknowledged direct enemy damage refunds {amount}% of that attack's actual stamina cost, capped at 85%. One count and refund per attack, even when it hits several enemies.","direct_damage,attack_stamina");
  Ranged("highground","High Ground",PerkClass.Standard,3,240,"+{amount}% direct projectile damage when its launch point is at least 3 m above the impact point.");
  Ranged("giant_hunter","Giant Hunter",PerkClass.Standard,3,270,"+{amount}% direct projectile damage against an enemy whose maximum health is at least 3 times yours.");
  Ranged("airborne_hunter","Airborne Hunter",PerkClass.Special,5,450,"+{amount}% direct projectile damage against an airborne enemy that is neither grounded nor swimming.");
  Ranged("steady_release","Steady Release",PerkClass.Special,5,330,"+{amount}% direct projectile damage while above 50% stamina and after at least 8 s without taking health damage; checked at impact.");
  // Swaps direct_damage for stagger_damage while keeping projectile.
  Ranged("pinning_shot","Pinning Shot",PerkClass.Standard,5,240,"+{amount}% native stagger buildup from projectile hits at least 15 m from the launch point; no extra health damage.","stagger_damage,projectile");
  // Cooldown receives the definition that Shield returned, which is already in target, so the
  // added parameter appears on the listed perk. Here the cooldown is bounded 1 to 20 s.
  Cooldown(Shield("shield_breath","Shield Breath",PerkClass.Special,5,85,"A successful enemy block refunds {amount}% of stamina actually spent blocking, capped at 85%; {cooldown} s cooldown. The refund occurs after native block success is decided."),1,20);
  Cooldown(Shield("shield_mending","Shield Mending",PerkClass.Special,1,60,"A successful enemy block restores {amount}% of this shield's missing durability; {cooldown} s cooldown.","block,durability"),3,45);
  Cooldown(Shield("shield_rebuke","Shield Rebuke",PerkClass.Ultra,10,600,"A successful enemy melee block deals frost damage equal to {amount}% of the physical and elemental damage actually blocked; {cooldown} s cooldown. Native frost resistance applies; no secondary triggers."),2,30);
  Cooldown(Shield("shield_composure","Shield Composure",PerkClass.Standard,5,85,"A successful enemy projectile block shortens your remaining stamina-regeneration delay by {amount}%, capped at 85%; {cooldown} s cooldown."),1,15);
  // Adds parry to the shield's block capability.
  Cooldown(Shield("parry_riposte","Parry Riposte",PerkClass.Ultra,15,750,"A successful timed enemy shield block grants +{amount}% direct melee damage for 4 s; {cooldown} s cooldown. The same shield must remain equipped.","block,parry"),3,35);
  // Staff perks use the single category offensive_staff.
  Staff("wet_conduit","Wet Conduit",PerkClass.Standard,3,240,"+{amount}% direct spell damage against an enemy with the native Wet status before impact.");
  Staff("cinder_hunter","Cinder Hunter",PerkClass.Standard,3,240,"+{amount}% direct spell damage against an enemy already affected by native Burning before impact.");
  Staff("frozen_focus","Frozen Focus",PerkClass.Special,5,360,"+{amount}% direct spell damage against an enemy already affected by the native Frost slow before impact.");
  // Adds eitr to the capabilities alongside direct_damage.
  Staff("arcane_precision","Arcane Precision",PerkClass.Special,5,420,"+{amount}% direct spell damage while above 75% health and above 50% Eitr; checked at impact.","direct_damage,eitr");
  Cooldown(Staff("spell_repair","Spell Repair",PerkClass.Special,1,60,"Acknowledged direct enemy spell damage restores {amount}% of the attacking staff's missing durability; {cooldown} s cooldown.","direct_damage,durability"),3,45);
  Cooldown(Staff("sorcerers_breath","Sorcerer's Breath",PerkClass.Ultra,5,75,"A direct offensive-spell enemy kill restores {amount}% maximum stamina; {cooldown} s cooldown. Damage-over-time and secondary kills do not count."),3,40);
  // Has the highest cooldown bounds in the catalogue, 5 to 60 s.
  Cooldown(Staff("soul_shelter","Soul Shelter",PerkClass.Ultra,5,75,"A direct offensive-spell enemy kill grants a barrier worth {amount}% maximum health for 6 s; {cooldown} s cooldown. Barriers take the strongest remaining amount; damage-over-time and secondary kills do not count."),5,60);}}
