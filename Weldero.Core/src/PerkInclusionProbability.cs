/*
 * Computes, for each perk that can appear on an item with this profile and rarity, the probability
 * that it ends up on the item, given that a complete allocation exists. Calculate first keeps only
 * perks whose class has slots at this rarity and that the profile supports. If every pair of those
 * perks can combine, it tries a closed form for each class. Otherwise InclusionSearch handles the
 * classes in slot order, branches on each feasible candidate in proportion to its weight, and
 * recurses into the compatible remainder, caching results by the remaining slots and pool subset.
 * Running out of either budget, or finding no allocation, raises an InvalidOperationException that
 * Calculate turns into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Core;

/// <summary>
/// Exact conditional perk inclusion probabilities for an item profile and rarity.
/// Returns null when no complete allocation exists or the exact search budget is exhausted.
/// </summary>
public static class PerkInclusionProbability
{
    public static Dictionary<string, double>? Calculate(
        IReadOnlyList<PerkDefinition> registry,
        ItemProfile profile,
        RarityDefinition rarity,
        int stateBudget = 4096,
        int searchBudget = 100_000,
        int placementVersion = 1)
    {
        // Both budgets must be at least one, because zero would make the search fail before it
        // reaches its first state.
        if (stateBudget < 1 || searchBudget < 1) throw new ArgumentOutOfRangeException();
        var slots = PerkSelector.Slots(rarity);
        // A perk whose class gets no slots at this rarity can never be placed, so it is dropped
        // here together with perks the profile does not support.
        var pool = registry.Where(p => slots[(int)p.Class] > 0
            && Compatibility.Supports(p, profile, placementVersion)).ToList();
        var result = new Dictionary<string, double>(StringComparer.Ordinal);

        // When every eligible pair combines, each class is resolved independently in closed form.
        var allCombine = true;
        // Each unordered pair is checked once, and the outer condition stops the scan at the first
        // pair that cannot combine.
        for (var i = 0; i < pool.Count && allCombine; i++)
            for (var j = i + 1; j < pool.Count; j++)
                if (!Compatibility.CanCombine(pool[i], pool[j])) { allCombine = false; break; }
        if (allCombine)
        {
            var closedForm = true;
            for (var cls = 0; cls < slots.Length; cls++)
            {
                var members = pool.Where(p => (int)p.Class == cls).ToList();
                // A class with fewer eligible members than slots means no complete item exists.
                if (members.Count < slots[cls]) return null;
                if (slots[cls] == 0) continue;
                var total = members.Sum(p => (long)p.Weight);
                // Several slots filled from unequal weights have no simple formula here, so the
                // whole calculation falls back to the search, which builds its own result from
                // scratch.
                if (slots[cls] != 1 && slots[cls] != members.Count && members.Any(p => p.Weight != members[0].Weight))
                { closedForm = false; break; }
                // A full class gives 1 to each member. A single slot gives weight over the class
                // total, so weights 3 and 1 give 0.75 and 0.25. Equal weights give slots over
                // members, so 2 slots among 4 members give 0.5 each.
                foreach (var p in members)
                    result.Add(p.Id, slots[cls] == members.Count ? 1d
                        : slots[cls] == 1 ? (double)p.Weight / total : (double)slots[cls] / members.Count);
            }
            if (closedForm) return result;
        }
        // Search exceptions mean either no allocation or an exhausted budget, and both are
        // reported as null.
        try { return new InclusionSearch(pool, stateBudget, searchBudget).Run(pool, slots); }
        catch (InvalidOperationException) { return null; }
    }

    private sealed class InclusionSearch
    {
        /// <summary>
        /// Maps each perk id to its position in the full filtered pool, so any subset gets stable
        /// numbers for its cache key.
        /// </summary>
        private readonly Dictionary<string, int> indices;
        private readonly Dictionary<string, Dictionary<string, double>>
            cache = new(StringComparer.Ordinal);
        /// <summary>
        /// Every recursive call on this instance shares both counters, and searchBudget is also
        /// passed to PerkSelector.Complete by reference.
        /// </summary>
        private int stateBudget, searchBudget;

        public InclusionSearch(List<PerkDefinition> pool, int stateBudget, int searchBudget)
        {
            indices = pool.Select((p, i) => new { p.Id, i })
                .ToDictionary(p => p.Id, p => p.i, StringComparer.Ordinal);
            this.stateBudget = stateBudget; this.searchBudget = searchBudget;
        }

        public Dictionary<string, double> Run(List<PerkDefinition> pool, int[] slots)
        {
            // Resolve classes in slot order; the cache key records the remaining
            // slots and the pool subset.
            var cls = Array.FindIndex(slots, n => n > 0);
            if (cls < 0) return new Dictionary<string, double>(StringComparer.Ordinal);
            // For example, slots [0,2,1] with pool positions 0, 3 and 4 give the key
            // "0,2,1:0,3,4".
            var key = string.Join(",", slots) + ":" + string.Join(",", pool.Select(p => indices[p.Id]));
            if (cache.TryGetValue(key, out var cached)) return cached;
            // Only states that are not already cached spend the state budget.
            if (--stateBudget < 0) throw new InvalidOperationException("Exact inclusion state budget exhausted.");
            var members = pool.Where(p => (int)p.Class == cls).ToList();
            if (members.Count < slots[cls]) throw new InvalidOperationException("No complete allocation.");
            // Single-slot, full or equal-weight classes admit closed-form inclusion
            // when every member combines with the whole pool.
            if (slots[cls] == 1 || slots[cls] == members.Count
                || members.All(p => p.Weight == members[0].Weight))
            {
                // The closed form holds only if picking from this class cannot rule out anything
                // else still in the pool.
                if (members.All(member => pool.All(other => member.Id == other.Id
                    || Compatibility.CanCombine(member, other))))
                {
                    var closed = (int[])slots.Clone(); closed[cls] = 0;
                    var remaining = pool.Where(p => (int)p.Class != cls).ToList();
                    // The child result is copied because that dictionary is cached and must not
                    // gain this class's entries.
                    var childProbabilities = new Dictionary<string, double>(
                        Run(remaining, closed), StringComparer.Ordinal);
                    var totalWeight = members.Sum(p => (long)p.Weight);
                    foreach (var p in members) childProbabilities.Add(p.Id,
                        slots[cls] == members.Count ? 1d
                        : slots[cls] == 1 ? (double)p.Weight / totalWeight
                        : (double)slots[cls] / members.Count);
                    cache.Add(key, childProbabilities);
                    return childProbabilities;
                }
            }
            // Each branch takes one slot of the current class, and any further picks from the same
            // class happen in the recursive call.
            var remainingSlots = (int[])slots.Clone(); remainingSlots[cls]--;
            var branches = new List<(PerkDefinition Candidate, List<PerkDefinition> Compatible)>();
            foreach (var candidate in members)
            {
                var compatible = pool.Where(p => remainingSlots[(int)p.Class] > 0
                    && Compatibility.CanCombine(candidate, p)).ToList();
                // Candidates whose compatible remainder cannot complete the item are discarded, so
                // the probabilities are conditioned on a complete allocation. The slots are cloned
                // so this check cannot change remainingSlots.
                if (PerkSelector.Complete(compatible, (int[])remainingSlots.Clone(), ref searchBudget))
                    branches.Add((candidate, compatible));
            }
            if (branches.Count == 0) throw new InvalidOperationException("No complete allocation.");
            // The weights are renormalized over feasible candidates only. Weights 2 and 3 give
            // branch probabilities 0.4 and 0.6 even if a third candidate was dropped.
            var denominator = branches.Sum(p => (long)p.Candidate.Weight);
            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var branch in branches)
            {
                var branchProbability = (double)branch.Candidate.Weight / denominator;
                Add(values, branch.Candidate.Id, branchProbability);
                // A perk reached through several branches collects each branch's probability
                // multiplied by its conditional child probability.
                foreach (var child in Run(branch.Compatible, remainingSlots))
                    Add(values, child.Key, branchProbability * child.Value);
            }
            // Caps each accumulated sum at 1.
            foreach (var id in values.Keys.ToArray()) values[id] = Math.Min(1, values[id]);
            cache.Add(key, values);
            return values;
        }

        /// <summary>
        /// Treats a missing id as zero before adding the amount.
        /// </summary>
        private static void Add(Dictionary<string, double> values, string id, double amount)
        { values.TryGetValue(id, out var old); values[id] = old + amount; }
    }
}
