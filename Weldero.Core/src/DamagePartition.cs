/*
 * Splits the damage of a hit among contributing owners, sources and elements, and keeps a rolling
 * per-hit ledger for damage-per-second reports. Reconcile apportions each element's observed
 * damage among the sources of that element and rescales the result to the actual damage. Merge
 * combines parts that share owner, source and element, and RoundPartition turns amounts into
 * thousandths that add up to a given total. DamageLedger stores each accepted hit, already scaled
 * to its actual damage, under one lock, and Snapshot sums the hits inside a time window.
 */
namespace Weldero.Core;

public sealed class DamageContribution
{
    public string OwnerId { get; set; } = ""; public string OriginId { get; set; } = ""; public string SourceId { get; set; } = "base";
    public string Element { get; set; } = "damage"; public double Amount { get; set; }
    /// <summary>
    /// Passing an amount replaces Amount in the copy; null keeps the original.
    /// </summary>
    public DamageContribution Copy(double? amount = null) => new() { OwnerId = OwnerId, OriginId = OriginId, SourceId = SourceId, Element = Element, Amount = amount ?? Amount };
}

public static class DamagePartition
{
    public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Example: sources fire A 10 and fire B 30 with typedDamage fire 30 give A 7.5 and B 22.5;
    /// with actualDamage 60 both are doubled to 15 and 45. Sources whose element has no positive
    /// typed entry contribute nothing.
    /// </summary>
    public static List<DamageContribution> Reconcile(IEnumerable<DamageContribution> sources,
        IReadOnlyDictionary<string, double> typedDamage, double actualDamage, string fallbackOwner = "", string fallbackOrigin = "")
    {
        if (!Finite(actualDamage) || actualDamage <= 0) return new();
        var known = sources.Where(x => Finite(x.Amount) && x.Amount > 0).ToList();
        var apportioned = new List<DamageContribution>();
        foreach (var pair in typedDamage.Where(x => Finite(x.Value) && x.Value > 0))
        {
            var matching = known.Where(x => x.Element == pair.Key).ToList();
            double expected = matching.Sum(x => x.Amount);
            // An element with no matching source is credited whole to the fallback owner and
            // origin.
            if (expected <= 0) { apportioned.Add(new() { OwnerId = fallbackOwner, OriginId = fallbackOrigin, Element = pair.Key, Amount = pair.Value }); continue; }
            apportioned.AddRange(matching.Select(x => x.Copy(pair.Value * x.Amount / expected)));
        }
        double observed = apportioned.Sum(x => x.Amount);
        // With nothing apportioned, the full actual damage goes to the fallback as a single part
        // with the default source and element.
        if (observed <= 0) return new() { new() { OwnerId = fallbackOwner, OriginId = fallbackOrigin, Amount = actualDamage } };
        foreach (var part in apportioned) part.Amount *= actualDamage / observed;
        // The largest part absorbs the floating-point residue so the parts sum to the actual damage.
        apportioned.OrderByDescending(x => x.Amount).First().Amount += actualDamage - apportioned.Sum(x => x.Amount);
        return Merge(apportioned);
    }

    public static List<DamageContribution> Merge(IEnumerable<DamageContribution> values)
    {
        // The three fields are joined with the U+001F control character so pairs like "ab","c" and
        // "a","bc" give different keys; OriginId is not in the key, and a merged part takes the
        // origin of the last item in its group.
        return values.Where(x => Finite(x.Amount) && x.Amount > 0)
            .GroupBy(x => x.OwnerId + "\u001F" + x.SourceId + "\u001F" + x.Element)
            .Select(g => { var merged = g.Last().Copy(); merged.Amount = g.Sum(x => x.Amount); return merged; }).ToList();
    }

    public static List<DamageContribution> RoundPartition(IEnumerable<DamageContribution> values, double total)
    {
        var parts = Merge(values);
        if (parts.Count == 0) return parts;
        // Works in whole thousandths; a negative total becomes 0 units, so every part rounds to 0.
        long units = (long)Math.Round(Math.Max(0, total) * 1000, MidpointRounding.AwayFromZero);
        double mergedTotal = parts.Sum(x => x.Amount);
        if (mergedTotal <= 0) return new();
        var remainders = new List<(int Index, double Remainder)>();
        long assigned = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            // Each part first gets the floor of its share; for total 1 split three equal ways,
            // each floor is 333 of 1000 units, and the one leftover unit goes to index 0, giving
            // 0.334, 0.333, 0.333.
            double exact = parts[i].Amount / mergedTotal * units;
            long floor = (long)Math.Floor(exact);
            parts[i].Amount = floor / 1000.0;
            assigned += floor;
            remainders.Add((i, exact - floor));
        }
        // Largest remainders receive the leftover thousandths; ties follow stable contribution order.
        foreach (var extra in remainders.OrderByDescending(x => x.Remainder).ThenBy(x => x.Index).Take((int)Math.Max(0, units - assigned)))
            parts[extra.Index].Amount += 0.001;
        return parts;
    }
}

public sealed class DamageLedgerSnapshot
{
    public double WindowSeconds { get; set; } public double TotalDamage { get; set; }
    /// <summary>
    /// Snapshot always sets a positive window, so Dps from a snapshot is damage per second over
    /// that possibly clamped window.
    /// </summary>
    public double Dps => TotalDamage / WindowSeconds;
    public int HitCount { get; set; } public bool CapacityLimited { get; set; }
    public List<DamageContribution> Sources { get; set; } = new();
}

public sealed class DamageLedger
{
    /// <summary>
    /// Add refuses hits whose merged contributions exceed this count.
    /// </summary>
    public const int MaximumEventSources = 256;
    readonly int capacity; readonly double retention;
    readonly LinkedList<Entry> entries = new(); readonly Dictionary<string, double> ids = new(StringComparer.Ordinal);
    readonly Queue<(string Id, double Time)> idOrder = new(); readonly object gate = new();
    /// <summary>
    /// Time of the newest entry dropped for capacity rather than age; Snapshot compares it with the
    /// window start.
    /// </summary>
    double lastEviction = double.NegativeInfinity;

    public DamageLedger(int capacity = 60000, double retentionSeconds = 1800)
    { if (capacity < 1 || retentionSeconds < 1) throw new ArgumentOutOfRangeException(); this.capacity = capacity; retention = retentionSeconds; }

    public bool Add(string id,double now,double actual,IEnumerable<DamageContribution> contributions)
    {
        if(string.IsNullOrWhiteSpace(id)||!DamagePartition.Finite(now)||!DamagePartition.Finite(actual)||actual<=0) return false;
        // Pruning by age comes first, so an ID older than the retention period can be added again,
        // while a still-known ID is refused as a duplicate.
        lock(gate){ Prune(now); if(ids.ContainsKey(id))return false; var parts=DamagePartition.Merge(contributions); var total=parts.Sum(x=>x.Amount);
            if(parts.Count==0||parts.Count>MaximumEventSources||!DamagePartition.Finite(total)||total<=0)return false;
            // Parts are rescaled so they sum to actual; contributions of 2 and 6 with actual 4 are
            // stored as 1 and 3.
            foreach(var p in parts)p.Amount*=actual/total; ids[id]=now; idOrder.Enqueue((id,now));
            entries.AddLast(new Entry{Id=id,Time=now,Actual=actual,Parts=parts});
            // Entries are capped at capacity, but duplicate-detection IDs are kept up to twice
            // that, so IDs outlive their evicted entries.
            while(entries.Count>capacity){lastEviction=entries.First!.Value.Time;entries.RemoveFirst();} while(ids.Count>capacity*2){var evicted=idOrder.Dequeue();ids.Remove(evicted.Id);} return true; }
    }
    void Prune(double now)
    { while(entries.First!=null){ if(!(entries.First.Value.Time<=now-retention))break; entries.RemoveFirst(); } while(idOrder.Count>0&&idOrder.Peek().Time<=now-retention) { var evicted=idOrder.Dequeue(); ids.Remove(evicted.Id); } }

    public DamageLedgerSnapshot Snapshot(double now,double windowSeconds)
    {
        if(!DamagePartition.Finite(now)||!DamagePartition.Finite(windowSeconds)||windowSeconds<=0) throw new ArgumentOutOfRangeException();
        // The window is clamped to retention because older hits have already been pruned; visible
        // hits fall in (now − window, now].
        lock(gate){ Prune(now); windowSeconds=Math.Min(retention,windowSeconds); var visible=entries.Where(x=>x.Time>now-windowSeconds&&x.Time<=now).ToList();
            // CapacityLimited is set when a capacity eviction happened inside the window, so some
            // hits in it are missing from the totals; for now 100, window 10 and lastEviction 95
            // it is true.
            return new DamageLedgerSnapshot{WindowSeconds=windowSeconds,TotalDamage=visible.Sum(x=>x.Actual),HitCount=visible.Count,CapacityLimited=lastEviction>now-windowSeconds,Sources=DamagePartition.Merge(visible.SelectMany(x=>x.Parts))}; }
    }
    public int RetainedEvents { get { lock(gate)return entries.Count; } }
    public int RetainedIds { get { lock(gate)return ids.Count; } }
    /// <summary>
    /// Resets eviction tracking too, so later snapshots are not marked capacity limited by hits
    /// from before the clear.
    /// </summary>
    public void Clear(){lock(gate){entries.Clear();ids.Clear();idOrder.Clear();lastEviction=double.NegativeInfinity;}}

    sealed class Entry
    {
        public string Id="";
        public double Time,Actual;
        public List<DamageContribution> Parts=new();
    }
}
