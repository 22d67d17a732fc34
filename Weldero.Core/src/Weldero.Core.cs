/*
 * Attributes damage-over-time ticks to their contributing sources, supplies default rarity and
 * strength tables, resolves rank-specific parameter maxima, checks a catalogue of added perks, and
 * rolls an item's rarity, perks and odds. The damage pool keeps each element's remaining
 * attributed damage in step with a caller-supplied native amount before every change, so shares
 * follow the real total. FateGenerator works from its own copy of the configuration, caches
 * profile validation and inclusion odds under one lock, and attaches the probability of each
 * outcome to the rolled result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Weldero.Core
{public sealed class DamageOverTimePool { public const int MaximumSources=1024; readonly Dictionary<string,Bucket> buckets=new Dictionary<string,Bucket>(StringComparer.Ordinal); Bucket Get(string element){Bucket b;if(!buckets.TryGetValue(element,out b))buckets[element]=b=new Bucket();return b;}
        /// <summary>
        /// Syncs to the native amount first, then spreads only the growth (nativeAfter minus
        /// nativeBefore, floored at 0) over the incoming sources and merges it into what remains; a
        /// shrinking or unchanged native amount adds nothing but still refreshes LastWeights.
        /// </summary>
        public void Add(string element,double nativeBefore,double nativeAfter,IEnumerable<DamageContribution> incoming){var b=Get(element);Sync(b,element,Math.Max(0,nativeBefore));double add=Math.Max(0,nativeAfter-nativeBefore);if(add>0)b.Remaining=Bound(DamagePartition.Merge(b.Remaining.Concat(Scale(incoming,element,add))),element);b.LastWeights=b.Remaining.Select(x=>x.Copy()).ToList();}
        /// <summary>
        /// A new application replaces the attributed remainder only when its attempted amount is at
        /// least the current native amount, so a weaker reapplication leaves both Remaining and
        /// LastWeights as they were.
        /// </summary>
        public void Replace(string element,double nativeBefore,double attempted,double nativeAfter,IEnumerable<DamageContribution> incoming){var b=Get(element);Sync(b,element,Math.Max(0,nativeBefore));if(attempted>=nativeBefore){b.Remaining=Bound(Scale(incoming,element,Math.Max(0,nativeAfter)),element);b.LastWeights=b.Remaining.Select(x=>x.Copy()).ToList();}}
        /// <summary>
        /// Splits one tick across sources in proportion to the remaining shares, falling back to
        /// LastWeights once Remaining is empty. Example: A 30 and B 10 with a tick of 8 gives A 6
        /// and B 2, and Remaining is rescaled to a total of 32, namely A 24 and B 8.
        /// </summary>
        public List<DamageContribution> Take(string element,double tickDamage){if(tickDamage<=0)return new List<DamageContribution>();var b=Get(element);var result=Scale(b.Remaining.Count>0?b.Remaining:b.LastWeights,element,tickDamage);double total=b.Remaining.Sum(x=>x.Amount);if(total>0)b.Remaining=Scale(b.Remaining,element,Math.Max(0,total-tickDamage));return result;}
        /// <summary>
        /// Keeps only rows of this element, merges them and rescales them in place so they sum to
        /// amount; with no positive total the whole amount goes to a single row that carries only
        /// the element.
        /// </summary>
        static List<DamageContribution> Scale(IEnumerable<DamageContribution> source,string element,double amount){if(amount<=0)return new List<DamageContribution>();var rows=DamagePartition.Merge(source.Where(x=>x.Element==element));double total=rows.Sum(x=>x.Amount);if(total<=0)return new List<DamageContribution>{new DamageContribution{Element=element,Amount=amount}};foreach(var x in rows)x.Amount*=amount/total;return rows;}
        /// <summary>
        /// Caps a bucket at MaximumSources rows while keeping its total.
        /// </summary>
        static List<DamageContribution> Bound(List<DamageContribution> rows,string element){if(rows.Count<=MaximumSources)return rows;
            var capped=rows.OrderByDescending(x=>x.Amount).Take(MaximumSources-1).ToList();
            // The 1023 largest rows stay and everything else is folded into one element-only row,
            // so a bucket never exceeds 1024 rows and the summed amount is unchanged.
            capped.Add(new DamageContribution{Element=element,Amount=rows.Sum(x=>x.Amount)-capped.Sum(x=>x.Amount)});return capped;
        }
        /// <summary>
        /// Aligns the attributed total with the native amount: a larger attributed total is scaled
        /// down proportionally, and a shortfall is covered by an element-only row for the
        /// difference, e.g. attributed 10 against native 14 adds a row of 4.
        /// </summary>
        static void Sync(Bucket b,string element,double native){double current=b.Remaining.Sum(x=>x.Amount);if(current>native)b.Remaining=Scale(b.Remaining,element,native);else if(native>current)b.Remaining.Add(new DamageContribution{Element=element,Amount=native-current});}
        /// <summary>
        /// Remaining holds shares still to be dealt; LastWeights is the snapshot, made through
        /// Copy, taken after the last change that stored shares.
        /// </summary>
        sealed class Bucket { internal List<DamageContribution> Remaining=new List<DamageContribution>(); internal List<DamageContribution> LastWeights=new List<DamageContribution>(); }
    } public static class Defaults
    { public const string Version="0.5.4";
        /// <summary>
        /// Weights add up to 10000, so each weight reads directly as parts per ten thousand; the
        /// default rarity, for instance, comes up 3500 times in 10000.
        /// </summary>
        public static List<RarityDefinition> Rarities()=>new List<RarityDefinition>{R("worthless","Worthless",-6,30,"#60646C"),R("ruined","Ruined",-5,70,"#746357"),R("broken","Broken",-4,150,"#8D5550"), R("damaged","Damaged",-3,250,"#AA725C"),R("worn","Worn",-2,300,"#A8977C"),R("inferior","Inferior",-1,400,"#B6B0A3"),
            R("default","Default",0,3500,"#B9B9B9"),R("common","Common",1,2500,"#E0E0E0"),R("uncommon","Uncommon",2,1500,"#63C76A"),R("rare","Rare",3,660,"#4B92F1"),R("very_rare","Very Rare",4,300,"#50CFD8"),R("exceptional","Exceptional",5,150,"#6B63E8"),
            R("epic","Epic",6,75,"#AB62EB",5,1),R("heroic","Heroic",7,40,"#DF69B2",6,1),R("legendary","Legendary",8,20,"#F49B3D",6,2),R("mythic","Mythic",9,18,"#F05B68",6,2,1),R("exalted","Exalted",10,15,"#DDB52F",6,2,2),
            R("divine","Divine",11,12,"#FFE48A",7,2,2),R("transcendent","Transcendent",12,10,"#BEF6FF",7,2,3)};
        /// <summary>
        /// Negative ranks get one negative slot per rank step and no standard slots; other ranks
        /// get as many standard slots as their rank unless a nonzero standard count is given.
        /// Example: worn (rank -2) gets 2 negative slots, rare (rank 3) gets 3 standard slots, epic
        /// (rank 6, standard 5) gets 5 standard and 1 special.
        /// </summary>
        static RarityDefinition R(string id,string name,int rank,int weight,string color,int standard=0,int special=0,int ultra=0)=>new RarityDefinition{Id=id,Name=name,Rank=rank,Weight=weight,Color=color,NegativeSlots=rank<0?-rank:0,StandardSlots=rank<0?0:(standard==0?rank:standard),SpecialSlots=special,UltraSlots=ultra};
        /// <summary>
        /// Bands cover scores 0 to 10000 without gaps, and their weights also sum to 10000, so the
        /// lowest band is drawn 80 percent of the time.
        /// </summary>
        public static List<StrengthBand> StrengthBands()=>new List<StrengthBand>{new StrengthBand{MinScore=0,MaxScore=999,Weight=8000},new StrengthBand{MinScore=1000,MaxScore=2499,Weight=1400},new StrengthBand{MinScore=2500,MaxScore=4999,Weight=450},new StrengthBand{MinScore=5000,MaxScore=7999,Weight=120},new StrengthBand{MinScore=8000,MaxScore=9499,Weight=28},new StrengthBand{MinScore=9500,MaxScore=10000,Weight=2}};
    } public static class EffectiveRange
    { public static PerkParameter ForRank(PerkParameter parameter,int rank)
        { if(parameter==null)throw new ArgumentNullException(nameof(parameter));
            // Returns a copy whose Max is replaced by the rank's entry in HighRankMaxima when one
            // exists; the copy's map is empty, so resolving it again for any rank leaves Max as it
            // is.
            double found;return new PerkParameter{Id=parameter.Id,Min=parameter.Min,Max=parameter.HighRankMaxima!=null&&parameter.HighRankMaxima.TryGetValue(rank,out found)?found:parameter.Max,Unit=parameter.Unit,Precision=parameter.Precision,HigherIsBetter=parameter.HigherIsBetter,HighRankMaxima=new Dictionary<int,double>()};
        }
    } public static class Expansion045
    { static readonly Lazy<IReadOnlyDictionary<string,ExpansionPerk>> Metadata=new Lazy<IReadOnlyDictionary<string,ExpansionPerk>>(()=>Create().ToDictionary(p=>p.Definition.Id,StringComparer.Ordinal));
        /// <summary>
        /// The lookup is built on first access and reused afterwards; it depends on Create passing
        /// its own count and uniqueness check.
        /// </summary>
        public static IReadOnlyDictionary<string,ExpansionPerk> Details=>Metadata.Value;
        public const int AddedCount=47; public const int CatalogueCount=248;
        public static List<ExpansionPerk> Create()
        { var result=MeleeExpansion045.Create();result.AddRange(RangedExpansion045.Create());result.AddRange(GuardExpansion045.Create());
            // Throws unless the three groups together yield exactly 47 entries with 47 distinct
            // ordinal ids, which also keeps the ToDictionary above from meeting a duplicate key.
            if(result.Count!=AddedCount || result.Select(p=>p.Definition.Id).Distinct(StringComparer.Ordinal).Count()!=AddedCount)throw new InvalidOperationException("The 0.4.5 expansion must contain exactly 47 distinct mechanics.");return result;
        }
        /// <summary>
        /// Builds a fresh list through Create on every call, so the same check runs again, and it
        /// appends without looking for ids already in definitions.
        /// </summary>
        public static void Add(List<PerkDefinition> definitions)=>definitions.AddRange(Create().Select(p=>p.Definition));
    } public sealed class ExpansionPerk
    { public PerkDefinition Definition {get;set;}=new PerkDefinition();public string Compact {get;set;}="";public string When {get;set;}="";public string Example {get;set;}="";public string Notes {get;set;}="";
        public string GuideMode {get;set;}="";public string GuideCategory {get;set;}="combat";
        /// <summary>
        /// Unless set, a perk scores at full weight and full uptime with a cap of 100000.
        /// </summary>
        public string ScoreTarget {get;set;}="";public string ScoreMode {get;set;}="";public string ScoreFamily {get;set;}="";public double ScoreWeight {get;set;}=1;public double ScoreUptime {get;set;}=1;public double ScoreCap {get;set;}=100000;public double ScoreEvery {get;set;}=1;public double ScoreEventSeconds {get;set;}=0;public double ScoreDuration {get;set;}=0;public bool ScoreLocal {get;set;}=true;
    } public sealed class FateGenerator
    { readonly GameplayConfig config;readonly IRandomSource rarityRandom,selectionRandom,cosmeticRandom;readonly StrengthSampler strength;readonly PerkSelector selector;readonly QualityProbability qualityProbability;readonly string configurationFingerprint;
        readonly Dictionary<string,Dictionary<string,double>> inclusionCache=new Dictionary<string,Dictionary<string,double>>(StringComparer.Ordinal);readonly Dictionary<string,List<string>> validationCache=new Dictionary<string,List<string>>(StringComparer.Ordinal);readonly object gate=new object();
        public FateGenerator(GameplayConfig config,IRandomSource rarityRng=null,IRandomSource selectionRng=null,IRandomSource strengthRng=null,IRandomSource cosmeticRng=null)
        { var errors=ConfigurationValidator.Validate(config,null,true);if(errors.Count>0)throw new ArgumentException(string.Join("\n",errors));
            // A JSON round trip gives the generator its own copy, so later edits to the caller's
            // config object do not change rolls or the fingerprint.
            this.config=JsonConvert.DeserializeObject<GameplayConfig>(JsonConvert.SerializeObject(config));
            // Each kind of draw has its own source, so fixing one of them, for example in a test,
            // does not shift the values the others produce.
            rarityRandom=rarityRng??new CryptoRandomSource();selectionRandom=selectionRng??new CryptoRandomSource();cosmeticRandom=cosmeticRng??new CryptoRandomSource();
            // The fingerprint is the SHA-256 of the copied configuration's JSON, written as 64
            // lowercase hex characters with the dashes removed.
            strength=new StrengthSampler(this.config.StrengthBands,strengthRng??new CryptoRandomSource());selector=new PerkSelector(this.config.Perks,this.config.PerkPlacementVersion);qualityProbability=new QualityProbability(this.config.StrengthBands);using(var sha=SHA256.Create())configurationFingerprint=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.config)))).Replace("-","").ToLowerInvariant();
        }
        public List<string> Validate(ItemProfile profile)
        { string key=JsonConvert.SerializeObject(new[]{profile.Prefab,profile.Category,string.Join("|",profile.Capabilities.OrderBy(s=>s,StringComparer.Ordinal)),string.Join("|",profile.NativeEffects.OrderBy(s=>s,StringComparer.Ordinal))});
            // The cached list is copied on return so that callers cannot alter what later lookups
            // see.
            lock(gate){List<string> cached;if(!validationCache.TryGetValue(key,out cached)){cached=ConfigurationValidator.ValidateProfile(config,profile,false);validationCache.Add(key,cached);}return new List<string>(cached);}
        }
        public Fateprint Roll(ItemProfile profile,string transactionId,string itemId,string crafterId,string crafterName)
        { if(string.IsNullOrWhiteSpace(transactionId)||string.IsNullOrWhiteSpace(itemId))throw new ArgumentException("Each committed craft requires transaction and item identifiers.");
            // Validation runs before the lock is taken; Validate locks on its own, so the two lock
            // sections follow one another.
            System.Collections.Generic.List<string> validation=Validate(profile);if(validation.Count>0)throw new InvalidOperationException(string.Join("\n",validation));
            lock(gate){var rarity=WeightedRandom.Select(config.Rarities,r=>r.Weight,rarityRandom);var steps=new Dictionary<string,PerkOdds>(StringComparer.Ordinal);
                // The callback records the selection step and its probability for each chosen perk
                // id; a second report for the same id would make Dictionary.Add throw.
                var selected=selector.Select(profile,rarity,selectionRandom,(p,step,probability)=>steps.Add(p.Id,new PerkOdds{SelectionStep=step,SelectionStepProbability=probability}));
                // Inclusion odds depend only on the rarity's slot layout and the ids of perks that
                // fit the profile, so items that agree on both reuse one calculated table.
                string cacheKey=JsonConvert.SerializeObject(new{slots=PerkSelector.Slots(rarity),perks=config.Perks.Where(p=>Compatibility.Supports(p,profile,config.PerkPlacementVersion)).Select(p=>p.Id).ToArray()});
                Dictionary<string,double> inclusion;if(!inclusionCache.TryGetValue(cacheKey,out inclusion)){inclusion=PerkInclusionProbability.Calculate(config.Perks,profile,rarity,4096,100000,config.PerkPlacementVersion);inclusionCache.Add(cacheKey,inclusion);}
                // Weights are summed as long so a large total cannot overflow int; with the
                // default table a rare roll reports 660/10000 = 0.066.
                var result=new Fateprint{ItemId=itemId,TransactionId=transactionId,RarityId=rarity.Id,Rank=rarity.Rank,CrafterId=crafterId??"",CrafterName=crafterName??"",CosmeticSeed=cosmeticRandom.NextInt(int.MaxValue),Perks=selected.Select(d=>strength.Roll(d,rarity.Rank)).ToList(),Odds=new FateOdds{RarityProbability=(double)rarity.Weight/config.Rarities.Sum(r=>(long)r.Weight),ConfigurationFingerprint=configurationFingerprint}};
                // Each rolled perk's id must match one recorded during selection, since steps is
                // indexed directly; inclusion probability is set only when the cached table has an
                // entry for that id.
                foreach(var perk in result.Perks){var odds=steps[perk.Id];odds.QualityOrBetterProbability=qualityProbability.DisplayedMeanOrBetter(perk.QualityScores.Values);foreach(var quality in perk.QualityScores)odds.ParameterQualityOrBetterProbabilities.Add(quality.Key,qualityProbability.AtLeast(quality.Value));double chance;if(inclusion!=null&&inclusion.TryGetValue(perk.Id,out chance))odds.InclusionProbability=chance;perk.Odds=odds;}result.Epithet=EpithetFor(selected);return result;}
        }
        /// <summary>
        /// Groups are tested in a fixed order and the first hit wins, so a set holding both
        /// stormspark and frostbound becomes Storm-Etched; with no match the epithet is empty.
        /// </summary>
        static string EpithetFor(IEnumerable<PerkDefinition> definitions){var ids=new HashSet<string>(definitions.Select(p=>p.Id),StringComparer.Ordinal);if(ids.Contains("thors_judgment")||ids.Contains("stormspark"))return "Storm-Etched";if(ids.Contains("winter_sovereign")||ids.Contains("frostbound"))return "Frost-Kissed";if(ids.Contains("earths_bounty")||ids.Contains("natures_favor"))return "Deepvein";if(ids.Contains("yggdrasils_shelter")||ids.Contains("emergency_ward"))return "Oathguard";return "";}
    } public sealed class ForgeRecord
    { public string TransactionId { get; set; } = ""; public ForgeKind Kind { get; set; } public ForgeState State { get; set; } = ForgeState.Prepared; public string OwnerId { get; set; } = ""; public string HostId { get; set; } = ""; public long Revision { get; set; } public string RequestFingerprint { get; set; } = ""; public string ItemFingerprint { get; set; } = ""; public ulong GenerationSeed { get; set; } public string OriginalPayload { get; set; } = ""; public string QuotePayload { get; set; } = ""; public string CandidatePayload { get; set; } = ""; public string TargetsPayload { get; set; } = ""; public string PayoutPayload { get; set; } = ""; public string PaymentProof { get; set; } = ""; public ForgeDecision Decision { get; set; } = ForgeDecision.None; [JsonIgnore] public bool IsFinal => State==ForgeState.Applied || State==ForgeState.Kept || State==ForgeState.Completed || State==ForgeState.Cancelled; }
}
