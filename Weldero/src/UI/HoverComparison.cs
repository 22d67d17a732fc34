/*
 * Builds the rich-text tooltip pieces that compare a candidate item with a baseline item, all read
 * from one EquipmentComparisonModel: the gear-score difference, a context header, perk change
 * counts and lists, per-perk labels and colours, and deltas inserted into the game's own stat
 * text. Each public method checks Comparable or PerkComparable and both fate diagnostics on its
 * own, then falls back to empty text, the model summary or an unannotated summary, so callers may
 * use them in any order. Delta, Number and the three colour constants keep signs, units and
 * colours the same in every output. Every text comes in English or German, chosen by the german
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Weldero.Core;
using Weldero.Items;
namespace Weldero.UI; public static class HoverComparison{
 /// <summary>
 /// Both items are scored the same way and the difference is formatted by FateUi.GearScoreDelta.
 /// Neutrality is judged on that formatted text, so a difference that renders as "0.00" shows as
 /// neutral "±0.00" even when the raw scores differ. Otherwise a higher candidate score is green
 /// and a lower one is red.
 /// </summary>
 public const string BetterColor="#8FE0A2",WorseColor="#F09393",NeutralColor="#B9C2C5"; public static string GearScoreDifference(EquipmentComparisonModel model,bool german=false){if(!Comparable(model)||Classification.Describe(model.Candidate)==null||Classification.Describe(model.Baseline)==null)return"";double b=GearScoreService.ForItem(model.Baseline,int.MaxValue).Score,c=GearScoreService.ForItem(model.Candidate,int.MaxValue).Score;string raw=FateUi.GearScoreDelta(c-b);string color=raw=="0.00"?NeutralColor:c>b?BetterColor:WorseColor;return "<color="+color+">("+(FateUi.GearScoreDigits(raw=="0.00"?"±0.00":raw))+")</color>";}
 /// <summary>
 /// When the model is not comparable, the model's own Summary is returned unchanged. Otherwise the
 /// baseline name is localized when a Localization instance exists, then escaped. Flags for a
 /// sheathed reference, an already-equipped item and an unhealthy diagnostic are appended in that
 /// order.
 /// </summary>
 public static string Context(EquipmentComparisonModel model,bool german=false){if(!Comparable(model))return model.Summary;string name=model.Baseline.m_shared.m_name;if(Localization.instance!=null)name=Localization.instance.Localize(name);string text=(german?"Vergleich mit ":"Compared with ")+FateUi.Escape(name);if(model.BaselineSheathed)text+=german?" · Vergleichswaffe am Rücken":" · sheathed reference";if(model.Status==ComparisonStatus.SameItem)text+=german?" · bereits ausgerüstet":" · already equipped";if(!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic))text+=german?" · Perk-Vergleich nicht verfügbar; Status: F6":" · perk comparison unavailable; status: F6";return text;}
 /// <summary>
 /// A row whose before and after are both inactive is counted once in "inactive", because the two
 /// tests are ORed. The removed count also includes perks from extra unequipped items, taken from
 /// AdditionalPerks. Example: 2 gained rows, 1 dropped row and one perk on an unequipped item give
 /// "+2 added · −2 removed · …".
 /// </summary>
 public static string ChangeSummary(EquipmentComparisonModel model,bool german=false){if(!PerkComparable(model))return"";if(!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic))return german?"Perk-Vergleich nicht verfügbar · Status: F6":"Perk comparison unavailable · status: F6";var all=model.Perks;int added=all.Count(p=>Added(p,model));int removed=all.Count(p=>p.BeforeActive&&p.After==null)+AdditionalPerks(model).Count();int changed=all.Count(p=>p.BeforeActive&&p.AfterActive&&p.Change==PerkChange.Changed);int same=all.Count(p=>p.BeforeActive&&p.AfterActive&&p.Change==PerkChange.Unchanged);int inactive=all.Count(p=>p.After!=null&&!p.AfterActive||p.Before!=null&&!p.BeforeActive);string text=german?"+"+added+" neu · −"+removed+" entfallen · "+changed+" verändert · "+same+" gleich":"+"+added+" added · −"+removed+" removed · "+changed+" changed · "+same+" unchanged";if(inactive>0)text+=" · "+inactive+(german?" inaktiv":" inactive");return text;}
 /// <summary>
 /// Rows colours a gained perk green unless it is Negative, and a lost perk red unless it is
 /// Negative. Changed rows (gain null) are amber. Empty groups add no line. Extra removed items get
 /// their own lines between the REMOVED and CHANGED groups. Stowed items always list no perks,
 /// because AdditionalPerks only yields equipped items.
 /// </summary>
 public static string ChangeOverview(EquipmentComparisonModel model,bool german=false){if(!PerkComparable(model)||!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic))return"";var lines=new List<string>(); void Rows(IEnumerable<ComparisonPerk>source,string label,bool? gain){var rendered=source.Select(p=>{var d=FateUi.Definition(p.Id);bool negative=d!=null&&d.Class==PerkClass.Negative;string color=gain==null?"#E8C47A":gain!=negative?BetterColor:WorseColor;return "<color="+color+">"+FateUi.Escape(p.Name)+"</color>";}).ToArray();if(rendered.Length>0)lines.Add("<b>"+label+":</b> "+string.Join(", ",rendered));} Rows(model.Perks.Where(p=>Added(p,model)),german?"+ NEU":"+ ADDED",true);Rows(model.Perks.Where(p=>p.BeforeActive&&p.After==null),german?"− ENTFÄLLT":"− REMOVED",false);foreach(var removed in model.AdditionalRemovedItems){string name=ItemName(removed.Item);var perks=AdditionalPerks(model).Where(p=>ReferenceEquals(p.Item1,removed)).Select(p=>{var d=FateUi.Definition(p.Item2.Id);string color=d.Class==PerkClass.Negative?BetterColor:WorseColor;return "<color="+color+">"+FateUi.Escape(d.Name)+"</color>";}).ToArray();string title=removed.IsEquipped?(german?"− WIRD ABGELEGT: ":"− UNEQUIPPED: "):(german?"RÜCKENPLATZ WECHSELT: ":"STOWED SLOT CHANGES: ");lines.Add("<b>"+title+name+"</b>"+(perks.Length>0?" · "+string.Join(", ",perks):""));}Rows(model.Perks.Where(p=>p.BeforeActive&&p.AfterActive&&p.Change==PerkChange.Changed),german?"~ VERÄNDERT":"~ CHANGED",null);return string.Join("\n",lines);}
 /// <summary>
 /// The definition version must match as well as the id, so a perk rolled under an older definition
 /// does not pair with a newer row.
 /// </summary>
 public static ComparisonPerk? CandidatePerk(RolledPerk roll,EquipmentComparisonModel model)=>model.Perks.FirstOrDefault(p=>p.Id==roll.Id&&p.DefinitionVersion==roll.DefinitionVersion&&p.After!=null);
 /// <summary>
 /// The checks run in a fixed order: no perk comparison gives an empty label, a missing or inactive
 /// candidate side gives INACTIVE, and an unusable baseline side gives NOT COMPARED. Only after all
 /// three is the Change kind shown. Any kind other than Gained or Changed reads as unchanged.
 /// </summary>
 public static string ChangeLabel(RolledPerk roll,EquipmentComparisonModel model,bool german=false){if(!PerkComparable(model))return"";var row=CandidatePerk(roll,model);if(row==null||!row.AfterActive||!Healthy(model.CandidateDiagnostic))return german?"INAKTIV":"INACTIVE";if(!Healthy(model.BaselineDiagnostic)||UnknownPrevious(roll.Id,model))return german?"NICHT VERGLICHEN":"NOT COMPARED";return row.Change switch{PerkChange.Gained=>german?"+ NEU":"+ NEW",PerkChange.Changed=>german?"VERÄNDERT":"CHANGED",_=>german?"GLEICH":"UNCHANGED"};}
 /// <summary>
 /// For a Changed row, each parameter present in both the old and the new values is scored with
 /// ParameterDirection. Zeros are dropped and duplicates removed. Exactly one remaining direction
 /// picks green or red. Example: one parameter better (+1) and one worse (−1) leaves {1,−1}, which
 /// gives amber, as does a set where every direction is zero.
 /// </summary>
 public static string ChangeColor(RolledPerk roll,EquipmentComparisonModel model){var row=CandidatePerk(roll,model);if(!PerkComparable(model)||row==null||!row.AfterActive||!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic)||UnknownPrevious(roll.Id,model))return NeutralColor;var definition=FateUi.Definition(roll.Id);if(definition==null)return NeutralColor;if(row.Change==PerkChange.Gained)return definition.Class!=PerkClass.Negative?BetterColor:WorseColor;if(row.Change!=PerkChange.Changed||row.Before==null)return NeutralColor;var directions=definition.Parameters.Where(p=>row.Before.Values.ContainsKey(p.Id)&&roll.Values.ContainsKey(p.Id)).Select(p=>EquipmentComparison.ParameterDirection(definition,p,row.Before.Values[p.Id],roll.Values[p.Id])).Where(d=>d!=0).Distinct().ToArray();return directions.Length==1?(directions[0]>0?BetterColor:WorseColor):"#E8C47A";}
 /// <summary>
 /// Each tooltip line is stripped of tags, its label before the first colon is looked up in Labels,
 /// and the first number after the colon must match the stat's After value before a delta is
 /// inserted after that number, mapped back into the tagged text. Only the first matching line per
 /// stat is annotated. Durability with a percent uses the first number after the slash. Block also
 /// annotates its second number. Insertions go in from the highest offset down so that earlier
 /// offsets stay valid. Stat ids must be unique, since ToDictionary throws on duplicates.
 /// </summary>
 public static string AnnotateNativeBody(string body,EquipmentComparisonModel model,bool german=false){if(string.IsNullOrEmpty(body)||!Comparable(model))return PercentageText.Normalize(body,german); var stats=(model.NativeStats.Count==0?model.Stats:model.NativeStats).ToDictionary(s=>s.Id,StringComparer.Ordinal); var annotated=new HashSet<string>(StringComparer.Ordinal); var encountered=new HashSet<string>(StringComparer.Ordinal); string[] lines=body.Split('\n'); for(int line=0;line<lines.Length;line++){string original=lines[line],plain=Visible(original,out var map); int colon=plain.IndexOf(':'); if(colon<0)continue; string label=plain[..colon].Trim(); var row=Labels.FirstOrDefault(b=>LabelMatches(label,b.key,b.english,b.german)); if(row.id==null)continue; string id=row.id; var values=Numbers.Matches(plain,colon+1).Cast<Match>().ToArray(); if(values.Length==0)continue; int valueIndex=0; if(id=="attack_health_base"&&HasPercent(plain,values[0]))id="attack_health_percent_base"; encountered.Add(id); if(!stats.TryGetValue(id,out var stat)||stat.Delta==null||annotated.Contains(id))continue; string suffix=stat.Unit; if(id=="durability"&&HasPercent(plain,values[0])){int slash=plain.IndexOf('/',values[0].Index+values[0].Length);valueIndex=Array.FindIndex(values,n=>n.Index>slash);if(slash<0||valueIndex<0)continue;suffix=german?"max.":"max";} if(!MatchesValue(values[valueIndex].Value,stat.After))continue; var insertions=new List<(int offset,string text)>(); void Add(Match value,ComparisonStat row,string suffix){ int end=value.Index+value.Length; while(end<plain.Length&&(plain[end]=='%'||plain[end]=='x'||plain[end]=='×'))end++; if(id=="durability"&&end<plain.Length&&plain[end]==')')end++; if(end==0||end>map.Count)return; string delta=Delta(row.Delta!.Value,row.Direction,suffix,german); if(delta.Length>0)insertions.Add((map[end-1]+1," "+delta));} Add(values[valueIndex],stat,suffix); if(id=="block"&&values.Length>1&&stats.TryGetValue("block_effective",out var effective)&&effective.Delta!=null&&MatchesValue(values[1].Value,effective.After))Add(values[1],effective,""); foreach(var insert in insertions.OrderByDescending(p=>p.offset))original=original.Insert(insert.offset,insert.text); lines[line]=original; annotated.Add(id);} StringBuilder result=new StringBuilder(string.Join("\n",lines)); foreach(var stat in stats.Values.Where(s=>OmittedZeroStats.Contains(s.Id)&&!encountered.Contains(s.Id)&&Math.Abs(s.After)<0.0005&&s.Before is{}before&&Math.Abs(before)>=0.0005)){var row=Labels.FirstOrDefault(b=>b.id==(stat.Id=="attack_health_percent_base"?"attack_health_base":stat.Id));if(row.id==null)continue;string label=german?row.german:row.english;if(Localization.instance!=null){string localized=Localization.instance.Localize(row.key);if(!localized.StartsWith("[",StringComparison.Ordinal)&&localized!=row.key)label=localized;}result.Append('\n').Append(FateUi.Escape(label)).Append(": 0").Append(stat.Unit.Length==0?"":" "+FateUi.Escape(stat.Unit)).Append(' ').Append(Delta(stat.Delta!.Value,stat.Direction,stat.Unit,german));} return PercentageText.Normalize(result.ToString(),german);}
 /// <summary>
 /// Matches an optional sign (plus, hyphen or Unicode minus) and digits, with an optional dot or
 /// comma decimal part. For example "150/200" yields "150" and "200".
 /// </summary>
 private static readonly Regex Numbers=new Regex(@"[+−-]?\d+(?:[.,]\d+)?",RegexOptions.CultureInvariant);
 /// <summary>
 /// An annotated summary is returned only when the perk is active now and its id has no inactive
 /// copy on the baseline. In every other case the escaped guidance summary is returned. For a newly
 /// gained perk, row.Before is null, so AnnotatePerk measures deltas from zero.
 /// </summary>
 public static string PerkEffect(PerkDefinition definition,RolledPerk rolled,EquipmentComparisonModel model,bool german=false){var guide=PerkGuidance.Describe(definition,rolled,german,Plugin.Settings.Limits);string escaped=FateUi.Escape(guide.Summary); if(!guide.IsKnown||!PerkComparable(model)||!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic))return escaped; var row=model.Perks.FirstOrDefault(p=>p.Id==rolled.Id&&p.DefinitionVersion==rolled.DefinitionVersion&&p.After!=null); if(row==null||!row.AfterActive||row.Before!=null&&!row.BeforeActive)return escaped; if(row.Before==null&&model.Perks.Any(p=>p.Id==rolled.Id&&p.Before!=null&&!p.BeforeActive))return escaped; return AnnotatePerk(definition,rolled,row.Before,german,false);} 
 /// <summary>
 /// Builds one line per perk lost from the baseline, then a block for each extra item that gets
 /// unequipped.
 /// </summary>
 public static IReadOnlyList<string> LostPerks(EquipmentComparisonModel model,bool german=false){
  if(!PerkComparable(model)||!Healthy(model.CandidateDiagnostic)||!Healthy(model.BaselineDiagnostic))
   return Array.Empty<string>();
  var result=new List<string>();
  foreach(var row in model.Perks.Where(p=>p.Before!=null&&p.BeforeActive&&p.After==null)){
   var definition=FateUi.Definition(row.Id);
   // The stored perk must match the current definition version and be describable. Otherwise the
   // template could reference parameters that the old roll does not have.
   if(definition==null||definition.DefinitionVersion!=row.Before!.DefinitionVersion||
      !PerkGuidance.Describe(definition,row.Before!,german,Plugin.Settings.Limits).IsKnown)
    continue;
   // Losing a Negative perk is an improvement, so the colours are the reverse of a normal loss.
   string color=definition.Class==PerkClass.Negative?BetterColor:WorseColor;
   result.Add("<color="+color+">"+(german?"Entfällt: ":"Lost: ")+FateUi.Escape(definition.Name)+"</color> · "+AnnotatePerk(definition,row.Before!,null,german,true));
  }
  // Only equipped extra items are listed here. Items that only change stowed slot appear in
  // ChangeOverview instead.
  foreach(var removed in model.AdditionalRemovedItems.Where(p=>p.IsEquipped)){
   string itemName=ItemName(removed.Item);
   // The .0005 cut-off is the same one Delta uses for "no change", so values that would display as
   // zero are hidden.
   var changes=removed.Stats.Where(s=>Math.Abs(s.After)>=.0005)
    .Select(s=>FateUi.Escape(s.Label)+" "+Number(s.After,german,s.Unit)+FateUi.Escape(s.Unit)).ToArray();
   result.Add("<b>"+(german?"Abgelegt: ":"Unequipped: ")+itemName+"</b>"+(changes.Length>0?"\n"+string.Join(" · ",changes):""));
   // AdditionalPerks only yields perks whose FateUi.Definition was non-null, which is why
   // definition is used here without a null check.
   foreach(var row in AdditionalPerks(model).Where(p=>ReferenceEquals(p.Item1,removed))){
    var definition=FateUi.Definition(row.Item2.Id);
    string color=definition.Class==PerkClass.Negative?BetterColor:WorseColor;
    result.Add("<color="+color+">"+(german?"Entfällt: ":"Lost: ")+FateUi.Escape(definition.Name)+"</color> · "+AnnotatePerk(definition,row.Item2,null,german,true));
   }
   // An unhealthy item contributes no perks through AdditionalPerks, so this note stands in for
   // them.
   if(!Healthy(removed.Diagnostic))result.Add(german?"Gespeicherte Perks dieses Items sind inaktiv.":"This item's stored perks are inactive.");
  }
  return result;
 }
 /// <summary>
 /// Pairs each extra removed item with its perks. An item is kept only if it is equipped, healthy
 /// and has a fate. A perk is kept only if it is implemented and has a definition. The tuple keeps
 /// the item reference so that callers can regroup the perks with ReferenceEquals.
 /// </summary>
 private static IEnumerable<(RemovedComparisonItem,RolledPerk)>AdditionalPerks(EquipmentComparisonModel model)=>model.AdditionalRemovedItems.Where(i=>i.IsEquipped&&Healthy(i.Diagnostic)&&i.Fate!=null).SelectMany(i=>i.Fate!.Perks.Where(p=>Effects.EffectRuntime.IsImplemented(p)&&FateUi.Definition(p.Id)!=null).Select(p=>(i,p)));
 private static string ItemName(ItemDrop.ItemData item)=>FateUi.Escape(Localization.instance==null?item.m_shared.m_name:Localization.instance.Localize(item.m_shared.m_name));
 /// <summary>
 /// Returns nothing for NaN, infinity or a magnitude under .0005. Percent units read as percentage
 /// points. Example: Delta(-2.5,-1,"s") gives "(−2.5 s)" in WorseColor.
 /// </summary>
 public static string Delta(double delta,int direction,string unit="",bool german=false){if(double.IsNaN(delta)||double.IsInfinity(delta)||Math.Abs(delta)<.0005)return"";string amount=(delta>0?"+":"−")+Number(Math.Abs(delta),german,unit),suffix=unit=="%"?(german?" Pp.":" pp"):(unit.Length==0?"":" "+unit);return "<color="+(direction==0?NeutralColor:direction>0?BetterColor:WorseColor)+">("+amount+suffix+")</color>";}
 /// <summary>
 /// Captures the {parameter} name, plus an optional unit that follows it after optional spaces (%,
 /// s, m or ×), so that the unit stays next to the substituted number.
 /// </summary>
 private static readonly Regex Tokens=new Regex(@"\{([A-Za-z0-9_]+)\}(\s*(?:%|s\b|m\b|×))?",RegexOptions.CultureInvariant);
 /// <summary>
 /// Fills the perk's summary template with the rolled values and adds a coloured delta after each
 /// one. When lost is true, the perk is going away and deltas run from its value down to zero.
 /// </summary>
 private static string AnnotatePerk(PerkDefinition definition,RolledPerk rolled,RolledPerk? before,bool german,bool lost){
  // Without a template, no numbers can be located, so the plain guidance summary is used.
  string template=PerkGuidance.SummaryTemplate(definition,german);if(template.Length==0)return FateUi.Escape(PerkGuidance.Describe(definition,rolled,german,Plugin.Settings.Limits).Summary);
  var used=new HashSet<string>(StringComparer.Ordinal);string escapedTemplate=FateUi.Escape(template);
  // A token with no parameter or no rolled value becomes "?". The minus test reads the escaped
  // template at the match index, the same string the regex ran on. A preceding minus sign flips
  // the delta's sign so that it agrees with the shown text.
  string result=Tokens.Replace(escapedTemplate,match=>{string id=match.Groups[1].Value;var parameter=definition.Parameters.FirstOrDefault(p=>p.Id==id);if(parameter==null||!rolled.Values.TryGetValue(id,out var value))return"?";used.Add(id);bool minus=match.Index>0&&(escapedTemplate[match.Index-1]=='-'||escapedTemplate[match.Index-1]=='−');return Number(value,german,parameter.Unit)+match.Groups[2].Value+Parameter(parameter,value,minus);});
  // Parameters the template never mentions are appended as " · label value unit" with their delta,
  // so that no rolled value is left out.
  foreach(var parameter in definition.Parameters.Where(p=>!used.Contains(p.Id))){if(!rolled.Values.TryGetValue(parameter.Id,out var value))continue;string label=parameter.Id=="cooldown"?(german?"Abklingzeit":"Cooldown"):EquipmentComparison.ParameterLabel(parameter.Id,german);result+=" · "+FateUi.Escape(label)+" "+Number(value,german,parameter.Unit)+(parameter.Unit.Length==0?"":" "+FateUi.Escape(parameter.Unit))+Parameter(parameter,value,false);}return PercentageText.Normalize(result,german);
  string Parameter(PerkParameter parameter,double value,bool minus){
   double old;
   // With a baseline perk, a parameter it lacks gets no delta. Without one, only amount, reduction
   // and boss get a delta, measured from zero for a gain or from the current value for a loss.
   if(before!=null){if(!before.Values.TryGetValue(parameter.Id,out old))return"";}else{if(parameter.Id!="amount"&&parameter.Id!="reduction"&&parameter.Id!="boss")return"";old=lost?value:0;}
   // Example: a lost perk with amount 10 gives old=10 and current=0, so signed is −10, or +10
   // under a minus sign. The direction is still judged on the unsigned old and current values.
   double current=lost?0:value;double signed=(current-old)*(minus?-1:1);
   int direction=EquipmentComparison.ParameterDirection(definition,parameter,old,current);
   string delta=Delta(signed,direction,parameter.Unit,german);
   return delta.Length==0?"":" "+delta;
  }
 }
 /// <summary>
 /// Non-percent values use at most three decimals and no grouping. For example 0.12345 shows as
 /// "0.123" in English and "0,123" in German.
 /// </summary>
 private static string Number(double value,bool german,string unit="")=>unit=="%"?PercentageText.Number(value,german):value.ToString("0.###",CultureInfo.GetCultureInfo(german?"de-DE":"en-US"));
 /// <summary>
 /// Requires a baseline item plus a Compared or SameItem status.
 /// </summary>
 private static bool Comparable(EquipmentComparisonModel model)=>model.Baseline!=null&&(model.Status==ComparisonStatus.Compared||model.Status==ComparisonStatus.SameItem);
 /// <summary>
 /// True when the baseline has the same perk id but inactive, so its old values cannot be trusted
 /// for a comparison.
 /// </summary>
 private static bool UnknownPrevious(string id,EquipmentComparisonModel model)=>model.Perks.Any(p=>p.Id==id&&p.Before!=null&&!p.BeforeActive);
 /// <summary>
 /// A gain counts only if the baseline had no row for it and no inactive copy of the same id.
 /// </summary>
 private static bool Added(ComparisonPerk row,EquipmentComparisonModel model)=>row.AfterActive&&row.Before==null&&!UnknownPrevious(row.Id,model);
 /// <summary>
 /// Also allows a resolved automatic swap with no baseline, so perks can be listed as gains even
 /// where Comparable is false.
 /// </summary>
 private static bool PerkComparable(EquipmentComparisonModel model)=>Comparable(model)||(model.IsAutomatic&&model.AutomaticSwapResolved&&model.Status==ComparisonStatus.NoBaseline);
 /// <summary>
 /// Active, Default and Unrated diagnostics all count as usable. Any other status disables perk
 /// comparison.
 /// </summary>
 private static bool Healthy(FateDiagnostic d)=>d.Status==FateStatus.Active||d.Status==FateStatus.Default||d.Status==FateStatus.Unrated;
 /// <summary>
 /// The percent sign must directly follow the digits: "12%" counts and "12 %" does not.
 /// </summary>
 private static bool HasPercent(string line,Match value)=>value.Index+value.Length<line.Length&&line[value.Index+value.Length]=='%';
 /// <summary>
 /// Comparison ignores case. Besides the key, English and German texts, the localized key text and
 /// American spellings of two armour labels are accepted.
 /// </summary>
 private static bool LabelMatches(string label,string key,string english,string german)=>string.Equals(label,key,StringComparison.OrdinalIgnoreCase)||string.Equals(label,english,StringComparison.OrdinalIgnoreCase)||string.Equals(label,german,StringComparison.OrdinalIgnoreCase)||(key=="$item_armor"&&string.Equals(label,"Armor",StringComparison.OrdinalIgnoreCase))||(key=="$item_blockarmor"&&string.Equals(label,"Block armor",StringComparison.OrdinalIgnoreCase))||(Localization.instance!=null&&string.Equals(label,Localization.instance.Localize(key).Trim(),StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// The tolerance is half a unit of the last shown digit, with at most 8 digits, plus a small
 /// margin. Example: "12.5" accepts values within about 0.05, so 12.54 matches and 12.56 does not.
 /// A comma is read as a decimal point.
 /// </summary>
 private static bool MatchesValue(string number,double value){if(!double.TryParse(number.Replace('−','-').Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed))return false;int separator=Math.Max(number.LastIndexOf('.'),number.LastIndexOf(','));int digits=separator<0?0:number.Length-separator-1;return Math.Abs(parsed-value)<=(.50001)*Math.Pow(10,-Math.Min(8,digits))+.00001;}
 /// <summary>
 /// These stats may disappear from the tooltip once they reach zero. AnnotateNativeBody therefore
 /// appends a "Label: 0" line for them when they dropped from a non-zero value.
 /// </summary>
 private static readonly HashSet<string> OmittedZeroStats=new(StringComparer.Ordinal){"damage","blunt","slash","pierce","fire","frost","lightning","poison","spirit","attack_stamina_base","attack_eitr_base","attack_health_base","attack_health_percent_base","draw_stamina","movement","eitr_regeneration","home_stamina","heat_resistance","jump_stamina","attack_stamina_modifier","block_stamina","dodge_stamina","swim_stamina","sneak_stamina","run_stamina","max_adrenaline","health_hit_return","eitr_hit_return","missing_total_health_damage","missing_health_damage"};
 /// <summary>
 /// Each entry is (stat id, localization key, English, German). FirstOrDefault takes the first
 /// match. The percent health variant has no entry of its own and reuses attack_health_base.
 /// </summary>
 private static readonly (string id,string key,string english,string german)[]Labels={("quality","$item_quality","Quality","Qualität"),("weight","$item_weight","Weight","Gewicht"),("durability","$item_durability","Durability","Haltbarkeit"),("damage","$inventory_damage","Damage","Schaden"),("blunt","$inventory_blunt","Blunt","Stumpf"),("slash","$inventory_slash","Slash","Hieb"),("pierce","$inventory_pierce","Pierce","Stich"),("fire","$inventory_fire","Fire","Feuer"),("frost","$inventory_frost","Frost","Frost"),("lightning","$inventory_lightning","Lightning","Blitz"),("poison","$inventory_poison","Poison","Gift"),("spirit","$inventory_spirit","Spirit","Geist"),("armor","$item_armor","Armour","Rüstung"),("block","$item_blockarmor","Block armour","Blockrüstung"),("block_force","$item_blockforce","Block force","Blockkraft"),("parry","$item_parrybonus","Parry bonus","Parierbonus"),("parry_adrenaline","$item_parryadrenaline","Parry adrenaline","Parier-Adrenalin"),("knockback","$item_knockback","Knockback","Rückstoß"),("backstab","$item_backstab","Backstab","Hinterhalt"),("attack_stamina_base","$item_staminause","Use stamina","Ausdauerverbrauch"),("attack_eitr_base","$item_eitruse","Use Eitr","Eitr-Verbrauch"),("attack_health_base","$item_healthuse","Use health","Lebenspunkteverbrauch"),("draw_stamina","$item_staminahold","Hold stamina","Ausdauer beim Halten"),("health_hit_return","$item_healthhitreturn","Health return","Lebenspunkterückgabe"),("eitr_hit_return","$item_eitrhitreturn","Eitr return","Eitr-Rückgabe"),("missing_total_health_damage","$item_damagemultipliertotal","Damage per missing health","Schaden pro fehlender Gesundheit"),("missing_health_damage","$item_damagemultiplierhp","Damage per missing HP","Schaden pro fehlendem LP"),("movement","$item_movement_modifier","Movement speed","Bewegungstempo"),("eitr_regeneration","$item_eitrregen_modifier","Eitr regeneration","Eitr-Regeneration"),("home_stamina","$base_item_modifier","Home item stamina","Ausdauer für Heimgegenstände"),("heat_resistance","$item_heat_modifier","Heat resistance","Hitzewiderstand"),("jump_stamina","$se_jumpstamina","Jump stamina usage","Sprung-Ausdauerverbrauch"),("attack_stamina_modifier","$se_attackstamina","Attack stamina usage","Angriffs-Ausdauerverbrauch"),("block_stamina","$se_blockstamina","Block stamina usage","Block-Ausdauerverbrauch"),("dodge_stamina","$se_dodgestamina","Dodge stamina usage","Ausweich-Ausdauerverbrauch"),("swim_stamina","$se_swimstamina","Swim stamina usage","Schwimm-Ausdauerverbrauch"),("sneak_stamina","$se_sneakstamina","Sneak stamina usage","Schleich-Ausdauerverbrauch"),("run_stamina","$se_runstamina","Run stamina usage","Lauf-Ausdauerverbrauch"),("max_adrenaline","$item_maxadrenaline","Maximum adrenaline","Maximales Adrenalin")};
 /// <summary>
 /// Removes &lt;...&gt; tags and records map[i] as the tagged-text index of visible character i. A
 /// '&lt;' with no closing '&gt;' stays visible. Example: "&lt;b&gt;Weight&lt;/b&gt;: 5" becomes
 /// "Weight: 5" with map[0]=3.
 /// </summary>
 private static string Visible(string rich,out List<int>map){map=new();var s=new StringBuilder();for(int i=0;i<rich.Length;i++){if(rich[i]=='<'){int c=rich.IndexOf('>',i+1);if(c>=0){i=c;continue;}}map.Add(i);s.Append(rich[i]);}return s.ToString();}
}
