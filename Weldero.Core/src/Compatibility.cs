/*
 * Fills a rarity's per-class slot counts with perks that an item supports and that can all
 * coexist. Select walks the classes in index order. For each slot it keeps only the candidates
 * that still let the backtracking Complete search fill every later slot, draws one of them by
 * weight, and then removes everything that conflicts with it from the pool. CanComplete runs the
 * same search once, so a craft can be refused before Select would throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Core
{
    public static class Compatibility
    {
        /// <summary>
        /// Placement version 0 skips the AllowsNewRoll check. Any other value, including the
        /// default 1, requires it in addition to positive weight and eligibility.
        /// </summary>
        public static bool Supports(
            PerkDefinition perk,
            ItemProfile item,
            int placementVersion = 1)
        {
            return perk.Weight > 0 &&
                PerkEligibility.Matches(perk, item) &&
                (placementVersion == 0 ||
                    PerkEligibility.AllowsNewRoll(perk, item));
        }

        /// <summary>
        /// Incompatibility is checked in both directions, so a listing on only one side still
        /// blocks the pair. Equal Ids fail, so pruning a pool by CanCombine with a perk also
        /// removes that perk itself.
        /// </summary>
        public static bool CanCombine(
            PerkDefinition left,
            PerkDefinition right)
        {
            return left.Id != right.Id &&
                !left.IncompatibleIds.Contains(right.Id) &&
                !right.IncompatibleIds.Contains(left.Id) &&
                !left.ExclusionGroups.Intersect(right.ExclusionGroups, StringComparer.Ordinal).Any();
        }
    }

    public sealed class PerkSelector
    {
        readonly IReadOnlyList<PerkDefinition> registry;
        readonly int placementVersion;

        public PerkSelector(
            IReadOnlyList<PerkDefinition> registry,
            int placementVersion = 1)
        {
            this.registry = registry;
            this.placementVersion = placementVersion;
        }

        /// <summary>
        /// Index i is matched against perks whose Class casts to i, so this order must follow the
        /// numeric values of the class enum.
        /// </summary>
        public static int[] Slots(RarityDefinition rarity)
        {
            return new[]
            {
                rarity.StandardSlots,
                rarity.SpecialSlots,
                rarity.UltraSlots,
                rarity.NegativeSlots
            };
        }

        public bool CanComplete(ItemProfile profile, RarityDefinition rarity)
        {
            var pool = registry.Where(p => Compatibility.Supports(p, profile, placementVersion)).ToList();
            var remaining = Slots(rarity);
            var budget = 250000;
            return Complete(pool, remaining, ref budget);
        }

        public List<PerkDefinition> Select(
            ItemProfile profile,
            RarityDefinition rarity,
            IRandomSource random,
            Action<PerkDefinition, int, double> onSelected = null)
        {
            var pool = registry
                .Where(p => Compatibility.Supports(p, profile, placementVersion))
                .ToList();
            var remaining = Slots(rarity);
            var output = new List<PerkDefinition>();

            for (var cls = 0; cls < remaining.Length; cls++)
            {
                while (remaining[cls] > 0)
                {
                    // The slot is counted as taken before candidates are tested, so each Complete
                    // check below asks whether the slots after this one can still be filled.
                    remaining[cls]--;
                    var legal = new List<PerkDefinition>();
                    foreach (var candidate in pool.Where(p => (int)p.Class == cls))
                    {
                        var futurePool = pool.Where(p => Compatibility.CanCombine(candidate, p)).ToList();
                        var budget = 250000;
                        if (Complete(futurePool, remaining, ref budget))
                            legal.Add(candidate);
                    }

                    if (legal.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "Cannot complete " + rarity.Name + " allocation for " +
                            profile.Prefab + ". Craft must be blocked before materials are consumed.");
                    }

                    var winner = WeightedRandom.Select(legal, p => p.Weight, random);
                    output.Add(winner);
                    // Passes the 1-based pick position and the winner's chance among the legal
                    // candidates. Weights are summed as long so large weights cannot overflow int.
                    onSelected?.Invoke(
                        winner,
                        output.Count,
                        (double)winner.Weight / legal.Sum(p => (long)p.Weight));
                    pool.RemoveAll(p => !Compatibility.CanCombine(winner, p));
                }
            }

            return output;
        }

        internal static bool Complete(
            List<PerkDefinition> pool,
            int[] remaining,
            ref int budget)
        {
            // The budget is shared by reference across the whole recursion. Starting from 250000,
            // the 250000th call throws instead of searching.
            budget--;
            if (budget <= 0)
            {
                throw new InvalidOperationException(
                    "Perk compatibility search exceeded its safety budget; simplify exclusions. Configuration is not approved for crafting.");
            }
            var chosenClass = -1;
            var fewestChoices = int.MaxValue;
            // Branches on the class with the least slack (candidates minus open slots) and returns
            // false at once if any class has too few candidates. Example: 4 candidates for 2 slots
            // is slack 2 and 3 for 3 is slack 0, so the second class is tried first.
            for (var cls = 0; cls < remaining.Length; cls++)
            {
                if (remaining[cls] == 0)
                    continue;
                var count = pool.Count(p => (int)p.Class == cls);
                if (count < remaining[cls])
                    return false;
                var flexibility = count - remaining[cls];
                if (flexibility < fewestChoices)
                {
                    fewestChoices = flexibility;
                    chosenClass = cls;
                }
            }
            if (chosenClass < 0)
                return true;

            var candidates = pool.Where(p => (int)p.Class == chosenClass).ToList();
            // The current candidate and all earlier ones are left out of the next pool, so each
            // combination is tried once rather than once per ordering. The bound leaves enough
            // later candidates for the other open slots, so 5 candidates for 2 slots try offsets 0
            // to 3.
            for (var offset = 0; offset <= candidates.Count - remaining[chosenClass]; offset++)
            {
                var candidate = candidates[offset];
                var earlier = new HashSet<string>(
                    candidates.Take(offset + 1).Select(p => p.Id),
                    StringComparer.Ordinal);
                var next = pool
                    .Where(p => !earlier.Contains(p.Id) && Compatibility.CanCombine(candidate, p))
                    .ToList();
                remaining[chosenClass]--;
                var complete = Complete(next, remaining, ref budget);
                // Restoring the count keeps the shared array unchanged for the next offset and for
                // Select's live slot counter.
                remaining[chosenClass]++;
                if (complete)
                    return true;
            }

            return false;
        }
    }
}
