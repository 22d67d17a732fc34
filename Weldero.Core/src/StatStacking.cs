/*
 * Combines percentage contributions into one bounded multiplier, then optionally scales a baseline
 * by it.
 */
namespace Weldero.Core
{
    using System;
    using System.Collections.Generic;

    public static class StatStacking {
        public static double AdditiveMultiplier(IEnumerable<double> contributionsPercent, double minMultiplier, double maxBonusPercent, out bool capped) {
            var total = 0.0;
            // NaN and infinite contributions are skipped, so an empty or all-invalid sequence
            // gives a raw multiplier of 1.0.
            foreach (var contribution in contributionsPercent) if (!double.IsNaN(contribution) && !double.IsInfinity(contribution)) total += contribution;
            var raw = 1.0 + total / 100.0;
            // The floor is applied last, so minMultiplier wins if it exceeds the ceiling. Example:
            // 30 and 50 with maxBonusPercent 60 give raw 1.8, clamped to 1.6.
            var bounded = Math.Max(minMultiplier, Math.Min(1.0 + maxBonusPercent / 100.0, raw));
            capped = bounded != raw;
            return bounded;
        }
        public static double ApplyBaseline(double baseline, IEnumerable<double> contributionsPercent, double minMultiplier, double maxBonusPercent, out bool capped) => baseline * AdditiveMultiplier(contributionsPercent, minMultiplier, maxBonusPercent, out capped);
    }
}
