/*
 * Estimates the weighted share of hits that land above or below a strict health threshold across a
 * fixed mix of encounters. Each encounter's duration is divided by the stats' attack cycle to get
 * a hit count. EligibleHits then counts how many of those evenly spaced health steps pass the
 * threshold. The per-encounter fractions are summed by weight, and the public share methods only
 * fix the threshold and direction.
 */
using System;
using System.Collections.Generic;

namespace Weldero.Core
{
    /// <summary>
    /// Fixed encounter profile used to estimate the share of hits that land
    /// above or below given health thresholds.  The durations and weights are
    /// assumptions: they do not change with rolled Strength/PQS, rarity or
    /// perks, and they are not measured player behavior or a time-to-kill
    /// simulation.
    /// </summary>
    public static class GearScoreCombatBenchmark
    {
        /// <summary>
        /// The weights sum to 1.0, so every share this class returns lies between 0 and 1.
        /// </summary>
        public static IReadOnlyList<GearScoreCombatEncounter> Encounters { get; } = Array.AsReadOnly(new GearScoreCombatEncounter[] {
            new GearScoreCombatEncounter("Short", 3.0, 0.45),
            new GearScoreCombatEncounter("Regular", 6.0, 0.35),
            new GearScoreCombatEncounter("Elite", 12.0, 0.15),
            new GearScoreCombatEncounter("Extended", 40.0, 0.05)
        });

        public const string Description = "Benchmark encounter mix: 45% short (3 s), 35% regular (6 s), 15% elite (12 s), 5% extended (40 s). Native baseline attack cycles determine the number of evenly spaced pre-hit health steps. Health thresholds are strict. These fixed opportunities are assumptions, not measured player behavior or a time-to-kill simulation; they do not change with rolled strength, PQS, rarity or other perks.";

        public static double OpeningHitShare(GearScoreStats stats)
        {
            return HealthHitShare(stats, 90, true);
        }

        public static double ExecutionHitShare(GearScoreStats stats)
        {
            return LowHealthHitShare(stats, 20);
        }

        public static double LowHealthHitShare(GearScoreStats stats, int healthPercent)
        {
            return HealthHitShare(stats, healthPercent, false);
        }

        public static int EligibleHits(int totalHits, int healthPercent, bool above)
        {
            if (totalHits <= 0) return 0;
            // Out-of-range percentages are clamped, so 0 or less gives no hits below and all hits
            // above.
            int health = Math.Max(0, Math.Min(100, healthPercent));
            long scaled = (long)totalHits * health;
            // Counts steps strictly under the threshold: 10 hits at 20% gives scaled 200, and 199
            // / 100 = 1 hit, the one at 10% health.
            if (!above) return scaled <= 0 ? 0 : (int)((scaled - 1) / 100);
            // 10 hits at 90% leaves 10 - 9 = 1 hit, the one taken at full health.
            return totalHits - (int)(scaled / 100);
        }

        private static double HealthHitShare(GearScoreStats stats, int healthPercent, bool above)
        {
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            double cycle = stats.AttackSeconds;
            // Non-finite or non-positive attack times fall back to one second before clamping to
            // 0.15–30 s.
            if (double.IsNaN(cycle) || double.IsInfinity(cycle) || cycle <= 0) cycle = 1;
            cycle = Math.Max(0.15, Math.Min(30, cycle));
            double share = 0;
            for (int i = 0; i < Encounters.Count; i++)
            {
                GearScoreCombatEncounter encounter = Encounters[i];
                // A 1.5 s cycle gives 2 hits in the 3 s encounter and 27 in the 40 s one; at least
                // one hit is counted, so the division below never sees zero.
                int totalHits = Math.Max(1, (int)Math.Ceiling(encounter.DurationSeconds / cycle));
                share += encounter.Weight * EligibleHits(totalHits, healthPercent, above) / totalHits;
            }
            return share;
        }
    }
}
