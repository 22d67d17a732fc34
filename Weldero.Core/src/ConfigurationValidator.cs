/*
 * Checks a gameplay configuration against structural and balance rules and returns every problem
 * as a message, leaving an empty list when it passes. Validate walks the rarity table, the
 * strength bands, the perks with their randomized parameters, the aggregate limits and the item
 * overrides. Then, only if all of that passed and profiles were given, it runs ValidateProfile on
 * each profile. ValidateProfile asks a PerkSelector built from the same configuration whether each
 * rarity can be completed for the item, and can require a minimum count of eligible perks per
 * class. Bad data is reported in the list, not thrown.
 */
using System.Text.RegularExpressions;
namespace Weldero.Core;
public static class ConfigurationValidator {
  /// <summary>
  /// Errors accumulate rather than stopping at the first, except for null tables or null entries,
  /// which return at once because the later checks dereference them.
  /// </summary>
  public static List<string> Validate(GameplayConfig config,IEnumerable<ItemProfile>? profiles=null,bool requireDiversePools=true){
    var errors=new List<string>();
    if(config.SchemaVersion!=1)errors.Add("Unsupported gameplay configuration schema.");
    if(config.PerkPlacementVersion<0||config.PerkPlacementVersion>1)errors.Add("Unsupported perk placement policy version.");
    if(config.Rarities is null||config.StrengthBands is null||config.Perks is null||config.Limits is null||config.ItemOverrides is null||config.Forge is null){errors.Add("Configuration tables must not be null.");return errors;}
    if(config.Rarities.Any(r=>r is null)||config.StrengthBands.Any(b=>b is null)||config.Perks.Any(p=>p is null)||config.ItemOverrides.Any(o=>o is null)){errors.Add("Configuration tables must not contain null entries.");return errors;}
    var hasDefaultRarity=config.Rarities.Any(r=>r.Rank==0);
    if(config.Forge.SalvageReturnPercent<0||config.Forge.SalvageReturnPercent>50)errors.Add("Forge salvage return percentage must be between 0 and 50.");
    // With a rank-zero entry present the table must hold 19 rarities, otherwise exactly 18.
    if(config.Rarities.Count!=18+(hasDefaultRarity?1:0))errors.Add("The full 18 nonzero rarities are required, optionally with rank-zero Default as a nineteenth outcome.");
    // Weights are summed as long so a table of large int weights cannot wrap around before the
    // comparison.
    if(config.Rarities.Sum(r=>(long)r.Weight)!=10000)errors.Add("Rarity weights must total exactly 10,000; automatic normalization is forbidden.");
    if(config.Rarities.Select(r=>r.Id).Distinct(StringComparer.Ordinal).Count()!=config.Rarities.Count)errors.Add("Rarity IDs must be unique.");
    if(config.Rarities.Select(r=>r.Rank).Distinct().Count()!=config.Rarities.Count)errors.Add("Rarity ranks must be unique.");
    foreach(var r in config.Rarities){
      if(string.IsNullOrWhiteSpace(r.Id)||string.IsNullOrWhiteSpace(r.Name))errors.Add("Rarity IDs and names must be present.");
      if(r.Weight<0||r.Rank<-6||r.Rank>12)errors.Add("Invalid rarity weight or rank: "+r.Id);
      // C# reads this as (Rank==0) != (Id=="default"), so the error fires when a rank-zero entry
      // is not "default" or when "default" has a nonzero rank.
      if(r.Rank==0!=(r.Id=="default"))errors.Add("Only Default may use rank zero: "+r.Id);
      // Each slot count for a rarity must lie in 0–12, and together they must add up to the rank's
      // absolute value; for rank -4 they must total 4.
      if(PerkSelector.Slots(r).Any(n=>n<0||n>12)||PerkSelector.Slots(r).Sum(n=>(long)n)!=Math.Abs((long)r.Rank))errors.Add("Perk allocation must equal absolute rarity rank: "+r.Id);
      // && binds tighter than ||, so a rank -3 rarity needs exactly 3 negative slots, a positive
      // rank needs none, and rank zero is not checked here.
      if(r.Rank<0&&r.NegativeSlots!=-r.Rank||r.Rank>0&&r.NegativeSlots!=0)errors.Add("Only negative rarities allocate penalties: "+r.Id);
      if(r.UltraSlots>0&&r.Rank<9)errors.Add("Ultra perks require rarity rank +9 or higher.");
      // A null color is tested as an empty string, which fails the pattern, so only a six-digit
      // hex code such as #1A2B3C passes.
      if(!Regex.IsMatch(r.Color??"","^#[0-9a-fA-F]{6}$"))errors.Add("Invalid rarity color: "+r.Id);
    }
    if(config.StrengthBands.Count==0||config.StrengthBands.Sum(b=>(long)b.Weight)!=10000)errors.Add("Strength band weights must total exactly 10,000.");
    // Each band must start one past the previous MaxScore; for example, bands 0–4999 and
    // 5000–10000 leave expectedMinScore at 10001.
    int expectedMinScore=0;foreach(var b in config.StrengthBands){if(b.MinScore!=expectedMinScore||b.MaxScore<b.MinScore||b.MaxScore>10000||b.Weight<0)errors.Add("Strength bands must cover scores 0–10000 exactly once in order, without gaps or overlap.");expectedMinScore=b.MaxScore+1;}
    // Catches bands that stop short of 10000, and also an empty band list, which leaves
    // expectedMinScore at 0.
    if(expectedMinScore!=10001)errors.Add("Strength bands must include the exact score 10000.");
    var ids=new HashSet<string>(StringComparer.Ordinal);
    foreach(var p in config.Perks){
      // The ids set filled here is reused below to resolve IncompatibleIds references.
      if(!ids.Add(p.Id)||string.IsNullOrWhiteSpace(p.Id))errors.Add("Missing or duplicate perk ID: "+p.Id);
      if(string.IsNullOrWhiteSpace(p.Name)||string.IsNullOrWhiteSpace(p.Effect)||string.IsNullOrWhiteSpace(p.Trigger)||string.IsNullOrWhiteSpace(p.Stacking)||string.IsNullOrWhiteSpace(p.SafetyLimits))errors.Add("Perk must declare its name, implemented effect, trigger, stacking, and safety rules: "+p.Id);
      if(p.Weight<0||p.DefinitionVersion<1||!Enum.IsDefined(typeof(PerkClass),p.Class))errors.Add("Invalid perk weight, class, or definition version: "+p.Id);
      if(p.Categories is null||p.RequiredCapabilities is null||p.ExcludedNativeEffects is null||p.ExclusionGroups is null||p.IncompatibleIds is null||p.Parameters is null)errors.Add("Perk metadata collections must be defined: "+p.Id);
      else{
        if(p.Parameters.Count==0)errors.Add("Every perk requires a randomized numerical parameter: "+p.Id);
        var parameterIds=new HashSet<string>(StringComparer.Ordinal);
        foreach(var parameter in p.Parameters){
          if(parameter is null){errors.Add("Perk parameter must not be null: "+p.Id);continue;}
          if(!parameterIds.Add(parameter.Id)||string.IsNullOrWhiteSpace(parameter.Id))errors.Add("Duplicate or absent parameter: "+p.Id);
          // Each parameter needs a finite, strictly increasing range, a precision of 0 to 6 and a
          // non-blank unit.
          if(!Finite(parameter.Min)||!Finite(parameter.Max)||parameter.Min>=parameter.Max||parameter.Precision<0||parameter.Precision>6||string.IsNullOrWhiteSpace(parameter.Unit))errors.Add("Invalid randomized parameter range, precision, or unit: "+p.Id+"."+parameter.Id);
          if(parameter.HighRankMaxima is null)errors.Add("High-rank maxima must be an object, empty for untiered or historical ranges: "+p.Id+"."+parameter.Id);
          else if(parameter.HighRankMaxima.Count>0){
            // With a count of 4 but a key such as 8, the rank loop below misses one rank and the
            // key-range check reports the stray key.
            if(parameter.HighRankMaxima.Count!=4)errors.Add("A high-rank maximum map must declare all four ranks 9 through 12, or be empty: "+p.Id+"."+parameter.Id);
            if(!Balance021.AllowsHighRankMaximum(p.Id,parameter.Id)||p.Class==PerkClass.Negative||parameter.Unit!="%"||!parameter.HigherIsBetter)errors.Add("High-rank maxima are only supported for reviewed uncapped beneficial percentages: "+p.Id+"."+parameter.Id);
            // previous starts at the base maximum, so each tier must be at least the one before
            // it; with Max 50, maxima 60, 60, 80, 100 pass, while 60, 90, 80, 100 fails at rank 11
            // because 80 < 90.
            double previous=parameter.Max;
            for(int rank=9;rank<=12;rank++)if(parameter.HighRankMaxima.TryGetValue(rank,out double value)){if(!Finite(value)||value<previous||value>9000)errors.Add("High-rank maxima must be finite, nondecreasing, at least the base maximum and at most 9000: "+p.Id+"."+parameter.Id);previous=value;}
            if(parameter.HighRankMaxima.Keys.Any(rank=>rank<9||rank>12))errors.Add("High-rank maxima support only ranks 9 through 12: "+p.Id+"."+parameter.Id);
          }
        }
      }
    }
    // Summed as long so the check cannot itself overflow while testing that the total fits an int.
    if(config.Perks.Sum(p=>(long)p.Weight)>int.MaxValue)errors.Add("Perk weight total exceeds supported integer range.");
    // Perks whose IncompatibleIds is null were reported above and are skipped here rather than
    // dereferenced.
    foreach(var p in config.Perks.Where(p=>p.IncompatibleIds is not null))foreach(var other in p.IncompatibleIds)if(!ids.Contains(other)||other==p.Id)errors.Add("Unknown or self-referencing incompatible perk: "+p.Id+" -> "+other);
    var lim=config.Limits;
    // All six caps share one message, so each bad cap adds another identical line.
    foreach(var cap in new[]{lim.MovementSpeedPercent,lim.AttackSpeedPercent,lim.CostReductionPercent,lim.DamageReductionPercent,lim.ResourceBonusPercent,lim.HealingMaxHealthPerSecondPercent})if(!Finite(cap)||cap<0||cap>1000)errors.Add("Aggregate percent caps must be finite and between 0 and 1000.");
    if(lim.CostReductionPercent>=100||lim.DamageReductionPercent>=100)errors.Add("Cost and damage reduction caps must be below 100%.");
    // The floor multiplier must lie in (0, 1] and the maximum cost multiplier in [1, 20].
    if(!Finite(lim.StatFloorMultiplier)||lim.StatFloorMultiplier<=0||lim.StatFloorMultiplier>1||!Finite(lim.MaximumCostMultiplier)||lim.MaximumCostMultiplier<1||lim.MaximumCostMultiplier>20)errors.Add("Stat floors and action-cost limits must preserve usable equipment.");
    var overrides=new HashSet<string>(StringComparer.Ordinal);
    // Because && binds tighter than ||, a category is required only for enabled overrides, while
    // null capability or native-effect lists fail regardless of Enabled; a repeated prefab fails
    // on its second occurrence.
    foreach(var o in config.ItemOverrides)if(string.IsNullOrWhiteSpace(o.Prefab)||!overrides.Add(o.Prefab)||(o.Enabled&&string.IsNullOrWhiteSpace(o.Category)||o.Capabilities is null||o.NativeEffects is null))errors.Add("Invalid or duplicate supported-item override: "+o.Prefab);
    // Profile checks are skipped whenever any configuration error was found.
    if(errors.Count==0&&profiles is not null)foreach(var profile in profiles)errors.AddRange(ValidateProfile(config,profile,requireDiversePools));
    return errors;
  }
  /// <summary>
  /// Reports whether the selector can complete every rarity for one item and, optionally, whether
  /// each used perk class has enough eligible perks for that item.
  /// </summary>
  public static List<string> ValidateProfile(GameplayConfig config,ItemProfile profile,bool requireDiversePools=false){
    var errors=new List<string>();
    // An unclassified item returns only this one error and skips the selector checks.
    if(string.IsNullOrWhiteSpace(profile.Category)||profile.Capabilities is null||profile.NativeEffects is null){errors.Add("Item classification is incomplete: "+profile.Prefab);return errors;}
    var selector=new PerkSelector(config.Perks,config.PerkPlacementVersion);
    // The first InvalidOperationException from the selector is recorded and ends the rarity loop,
    // so at most one such message is added per profile.
    foreach(var r in config.Rarities){try{if(!selector.CanComplete(profile,r))errors.Add(profile.Prefab+" ("+profile.Category+") cannot complete "+r.Name+".");}catch(InvalidOperationException ex){errors.Add(profile.Prefab+": "+ex.Message);break;}}
    if(requireDiversePools){
      // Minimum eligible perks for class indexes 0–3, with higher floors under placement version 0
      // than version 1.
      int[] floors=config.PerkPlacementVersion==0?new[]{15,6,6,8}:new[]{10,3,4,6};
      // A class is checked only when at least one rarity allocates slots to it.
      for(int cls=0;cls<4;cls++)if(config.Rarities.Any(r=>PerkSelector.Slots(r)[cls]>0)){
        int count=config.Perks.Count(p=>(int)p.Class==cls&&Compatibility.Supports(p,profile,config.PerkPlacementVersion));
        if(count<floors[cls])errors.Add(profile.Category+" has "+count+" eligible "+((PerkClass)cls)+" perks; requires at least "+floors[cls]+" for random variety.");
      }
    }
    return errors;
  }
  /// <summary>
  /// Rejects NaN and both infinities for parameter ranges, high-rank maxima and limits.
  /// </summary>
  static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
