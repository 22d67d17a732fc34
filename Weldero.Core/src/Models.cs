/*
 * Data models for a crafting and perk system, serialized with Newtonsoft.Json. They cover item
 * profiles, perk definitions with parameter ranges, rarity tiers with slot counts, and rolled
 * perks grouped into a Fateprint record. GameplayConfig is the root and holds balance caps,
 * per-prefab overrides and forge settings. Several collections use ObjectCreationHandling.Replace,
 * so values loaded from JSON take the place of the preset defaults. An OnDeserializing hook
 * records which GameplayConfig settings actually came from the loaded JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
namespace Weldero.Core;
/// <summary>
/// Both sets use ordinal comparison, so capability and effect names match case-sensitively and
/// duplicate names collapse into one entry.
/// </summary>
public sealed class ItemProfile{public string Prefab{get;set;}="";public string Category{get;set;}="";public HashSet<string> Capabilities{get;set;}=new(StringComparer.Ordinal);public HashSet<string> NativeEffects{get;set;}=new(StringComparer.Ordinal);}
public sealed class PerkParameter
{
 public string Id{get;set;}="";public double Min{get;set;}public double Max{get;set;}public string Unit{get;set;}="%";public int Precision{get;set;}=3;public bool HigherIsBetter{get;set;}=true;
 /// <summary>
 /// Replace makes a JSON map become the new dictionary instead of being merged into the initialized
 /// one.
 /// </summary>
 [JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]
 public Dictionary<int,double> HighRankMaxima{get;set;}=new();
}
public sealed class PerkDefinition{public string Id{get;set;}="";public string Name{get;set;}="";public PerkClass Class{get;set;}public List<string>Categories{get;set;}=new();public List<string>RequiredCapabilities{get;set;}=new();public List<string>ExcludedNativeEffects{get;set;}=new();public int Weight{get;set;}=1;public List<string>ExclusionGroups{get;set;}=new();public List<string>IncompatibleIds{get;set;}=new();public List<PerkParameter>Parameters{get;set;}=new();public string Effect{get;set;}="";public string Trigger{get;set;}="While equipped.";public string Stacking{get;set;}="Add contributions before aggregate caps.";public string SafetyLimits{get;set;}="";public int DefinitionVersion{get;set;}=1;}
/// <summary>
/// PerkCount adds all four slot kinds. For example, 2 standard, 1 special, 0 ultra and 1 negative
/// slots give 4 perks.
/// </summary>
public sealed class RarityDefinition{public string Id{get;set;}="";public string Name{get;set;}="";public int Rank{get;set;}public int Weight{get;set;}public int StandardSlots{get;set;}public int SpecialSlots{get;set;}public int UltraSlots{get;set;}public int NegativeSlots{get;set;}public string Color{get;set;}="#FFFFFF";public int PerkCount=>StandardSlots+SpecialSlots+UltraSlots+NegativeSlots;}
public sealed class StrengthBand{public int MinScore{get;set;}public int MaxScore{get;set;}public int Weight{get;set;}}
public sealed class RolledPerk{public string Id{get;set;}="";public int DefinitionVersion{get;set;}=1;
/// <summary>
/// Odds is left out of the JSON when null, and the same holds for Fateprint.Odds.
/// </summary>
public Dictionary<string,double>Values{get;set;}=new(StringComparer.Ordinal);public Dictionary<string,int>QualityScores{get;set;}=new(StringComparer.Ordinal);[JsonProperty(NullValueHandling=NullValueHandling.Ignore)]public PerkOdds Odds{get;set;}}
/// <summary>
/// A new record starts at schema 2. A loaded record keeps 2 when its JSON has no SchemaVersion,
/// because the initializer value is not cleared.
/// </summary>
public sealed class Fateprint{public const int CurrentSchema=2;public int SchemaVersion{get;set;}=CurrentSchema;public string ItemId{get;set;}="";public string TransactionId{get;set;}="";public string RarityId{get;set;}="";public int Rank{get;set;}public int CosmeticSeed{get;set;}public List<RolledPerk>Perks{get;set;}=new();public string CrafterId{get;set;}="";public string CrafterName{get;set;}="";public string Epithet{get;set;}="";[JsonProperty(NullValueHandling=NullValueHandling.Ignore)]public FateOdds Odds{get;set;}}
public sealed class BalanceLimits{public double MovementSpeedPercent{get;set;}=65;public double AttackSpeedPercent{get;set;}=90;public double CostReductionPercent{get;set;}=85;public double DamageReductionPercent{get;set;}=75;public double ResourceBonusPercent{get;set;}=250;public double HealingMaxHealthPerSecondPercent{get;set;}=3;public double StatFloorMultiplier{get;set;}=.2;public double MaximumCostMultiplier{get;set;}=3;}
public sealed class ItemOverride{public string Prefab{get;set;}="";public bool Enabled{get;set;}=true;public string Category{get;set;}="";public List<string>Capabilities{get;set;}=new();public List<string>NativeEffects{get;set;}=new();}
public sealed class GameplayConfig
{
 public int SchemaVersion{get;set;}=1;
 // Set to 0 during deserialization so that absent versions are distinguishable from 1.
 [JsonProperty(DefaultValueHandling=DefaultValueHandling.Populate)]
 public int PerkPlacementVersion{get;set;}=1;
 /// <summary>
 /// Replace stops JSON tiers from being appended to the default list, which would otherwise
 /// duplicate the default rarities. The same applies to StrengthBands.
 /// </summary>
 [JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]public List<RarityDefinition>Rarities{get;set;}=Defaults.Rarities();
 [JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]public List<StrengthBand>StrengthBands{get;set;}=Defaults.StrengthBands();public List<PerkDefinition>Perks{get;set;}=new();public BalanceLimits Limits{get;set;}=new();public List<ItemOverride>ItemOverrides{get;set;}=new();
 /// <summary>
 /// serializeForge starts true for configs built in code. Deserialization resets it, and only the
 /// Forge setter sets it again.
 /// </summary>
 private ForgeSettings forge=new();private bool serializeForge=true;
 [JsonProperty(ObjectCreationHandling=ObjectCreationHandling.Replace)]
 public ForgeSettings Forge{get=>forge;set{forge=value;serializeForge=true;}}
 /// <summary>
 /// Json.NET calls ShouldSerializeForge by naming convention. A loaded file without a Forge section
 /// and default settings omits Forge when saved. Setting SalvageReturnPercent to 30 makes it get
 /// written.
 /// </summary>
 public bool ShouldSerializeForge()=>serializeForge||forge==null||!forge.ReforgeEnabled||!forge.SalvageEnabled||forge.SalvageReturnPercent!=20;
 /// <summary>
 /// This runs before any members are read, so the resets happen before the Forge setter or the
 /// version property can be assigned.
 /// </summary>
 [OnDeserializing]private void BeginDeserialization(StreamingContext context){serializeForge=false;PerkPlacementVersion=0;}
}
/// <summary>
/// These defaults must match the values tested in ShouldSerializeForge, or default settings would
/// always be written out.
/// </summary>
public sealed class ForgeSettings{public bool ReforgeEnabled{get;set;}=true;public bool SalvageEnabled{get;set;}=true;public int SalvageReturnPercent{get;set;}=20;}
