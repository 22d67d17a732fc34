/*
 * Turns an item into a base gear-score rating. Catalogued prefabs scale their catalogue rating by
 * quality, and all others are estimated from native stats by category.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    public sealed class GearScoreCatalogEntry
    {
        public string Prefab { get; }
        public int Tier { get; }
        public double Rating { get; }
        /// <summary>
        /// The constructor is internal, so only this assembly creates entries.
        /// </summary>
        internal GearScoreCatalogEntry(string prefab, int tier, double rating)
        {
            Prefab = prefab; Tier = tier; Rating = rating;
        }
    }

    public static class GearScoreBaseRatings
    {
        public static double Resolve(ItemProfile profile, GearScoreStats stats, int quality, out string source)
        {
            if (GearScoreCatalog.TryGet(profile.Prefab, out var authored))
            {
                source = "Catalogue tier " + authored.Tier + " · quality " + Math.Max(1, quality);
                // Each quality step above 1 adds 10% of the catalogue rating, with quality capped
                // at 100: rating 50 at quality 4 gives 50 × 1.3 = 65. This result is not clamped,
                // and the source text shows quality uncapped.
                return authored.Rating * (1.0 + 0.10 * Math.Max(0, Math.Min(100, quality) - 1));
            }
            // Prefabs without a catalogue entry are estimated from their native item data.
            source = "Native role estimate; no catalogue entry";
            var damage = Safe(stats.GenericDamage) + Safe(stats.PhysicalDamage) + Safe(stats.ElementalDamage);
            // Attack time is floored at 0.2 seconds, so the division below never uses zero.
            var attackSeconds = Math.Max(0.2, Safe(stats.AttackSeconds));
            double estimate;
            // Categories match exactly and case-sensitively. Unknown ones use the damage formula:
            // 40 damage at 2.5 s gives 10 × √16 = 40.
            switch (profile.Category)
            {
                case "shield": estimate = 10.0 + 1.2 * Safe(stats.BlockPower); break;
                case "helmet": case "chest": case "legs": case "cape":
                    estimate = 5.0 + 3.0 * Safe(stats.Armor); break;
                case "hammer": case "hoe": case "cultivator": case "fishing": estimate = 20.0 + 10.0 * Safe(stats.ToolTier); break;
                case "accessory": estimate = 20.0; break;
                case "pickaxe": estimate = 15.0 + 1.5 * Safe(stats.GatheringDamage) + 5.0 * Safe(stats.ToolTier); break;
                case "support_staff": estimate = 25.0 + 10.0 * Math.Sqrt(Safe(stats.SupportPower)); break;
                default: estimate = 10.0 * Math.Sqrt(damage / attackSeconds); break;
            }
            // Estimates are clamped to 1–10,000, so an item with all-zero stats still rates 1.
            return Math.Max(1.0, Math.Min(10_000.0, estimate));
        }

        /// <summary>
        /// NaN, infinite and negative stats count as zero.
        /// </summary>
        private static double Safe(double value)
            => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Max(0, value);
    }
}
