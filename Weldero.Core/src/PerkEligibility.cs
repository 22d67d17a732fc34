/*
 * Decides which perks may appear on which items. Stable perks are limited to worn categories and
 * need the "worn" capability, while retired perks get weight zero and never roll again. Matches
 * checks a definition against an item's category, capabilities and native effects, and two checks
 * compare an implemented definition with a configured one.
 */
#nullable disable
using System;
using System.Linq;
using System.Collections.Generic;

namespace Weldero.Core
{
    public static class PerkEligibility
    {
        public static readonly string[] WornCategories = { "helmet", "chest", "legs", "cape", "accessory" };
        static readonly HashSet<string> Stable = new(new[] { "haulers_strength", "vitality", "endurance", "runic_reservoir", "recovery", "second_wind", "runic_flow", "fleetfoot", "tireless", "nimble", "springstep", "riverstride", "quiet_steps", "calm_heart", "patient_recovery", "deep_breath", "travelers_vigor", "norns_respite", "second_breath", "fates_renewal", "einherjars_return", "burdened", "draining", "frail", "tiring", "slow_mending" }, StringComparer.Ordinal);
        static readonly HashSet<string> Retired = new(new[] { "work_reserve", "pack_frame", "steady_supplies", "overpacked" }, StringComparer.Ordinal);
        /// <summary>
        /// Built once on first use and keyed by id; duplicate ids make ToDictionary throw.
        /// </summary>
        static readonly System.Lazy<Dictionary<string, PerkDefinition>> BuiltIns = new(() => Registry.CreateDefault(false).ToDictionary(p => p.Id, StringComparer.Ordinal));

        public static bool RequiresStableEquipment(string id) => Stable.Contains(id);
        public static bool IsRetiredFromNewRolls(string id) => Retired.Contains(id);

        public static bool IsWorn(ItemProfile item) => WornCategories.Contains(item.Category, StringComparer.Ordinal);

        /// <summary>
        /// True when the implementation needs a capability the configuration lacks; a missing
        /// "worn" is tolerated only for stable perks.
        /// </summary>
        public static bool HasMissingExecutionCapabilities(PerkDefinition implemented, PerkDefinition configured)
            => implemented.RequiredCapabilities.Except(configured.RequiredCapabilities)
                .Any(cap => cap != "worn" || !Stable.Contains(implemented.Id));

        /// <summary>
        /// For non-stable perks with a fixed category list, an empty configured list, which means
        /// any category, or any extra category counts as widening.
        /// </summary>
        public static bool HasUnsupportedCategoryExpansion(PerkDefinition implemented, PerkDefinition configured)
            => !Stable.Contains(implemented.Id) && implemented.Categories.Count > 0 && (configured.Categories.Count == 0 || configured.Categories.Except(implemented.Categories).Any());

        public static bool AllowsNewRoll(PerkDefinition perk, ItemProfile item)
        {
            if (Retired.Contains(perk.Id)) return false;
            if (Stable.Contains(perk.Id) && !IsWorn(item)) return false;
            // Ids unknown to the built-ins pass; known ids are checked against the built-in
            // definition, not the passed perk.
            return !BuiltIns.Value.TryGetValue(perk.Id, out var definition) || Matches(definition, item);
        }

        /// <summary>
        /// An empty list or "*" accepts any category, and the item needs every required capability
        /// and none of the excluded native effects.
        /// </summary>
        internal static bool Matches(PerkDefinition perk, ItemProfile item)
            => (perk.Categories.Count == 0 || perk.Categories.Contains("*") || perk.Categories.Contains(item.Category)) &&
               perk.RequiredCapabilities.All(item.Capabilities.Contains) &&
               !perk.ExcludedNativeEffects.Any(item.NativeEffects.Contains);

        internal static void ApplyDefaultRestrictions(List<PerkDefinition> perks)
        {
            foreach (var perk in perks)
            {
                if (Stable.Contains(perk.Id))
                {
                    // Intersects with the worn categories, treating empty or "*" as all five, so
                    // ["helmet", "sword"] becomes ["helmet"].
                    perk.Categories = WornCategories.Where(c => perk.Categories.Count == 0 || perk.Categories.Contains("*") || perk.Categories.Contains(c)).ToList();
                    if (!perk.RequiredCapabilities.Contains("worn")) perk.RequiredCapabilities.Add("worn");
                }
                if (Retired.Contains(perk.Id)) perk.Weight = 0;
            }
        }
    }
}
