/*
 * Turns rolled perks into per-channel visual strengths and a tier. Evaluate skips any perk that
 * does not fully match a catalog definition. For each remaining perk it takes a 0–10000 quality
 * score for the amount parameter, either stored or estimated from the amount's place in its range.
 * Scores of 2500 or more become a power between about 0.126 and 1, and each channel keeps the
 * largest power it receives. Tier and the accessors read the state that Evaluate leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Core
{
    /// <summary>Quality-derived visual strength for the twelve supported perk dimensions.</summary>
    public sealed class PerkVisualPower
    {
        public const int FirstVisibleQualityScore = 2_500;

        /// <summary>
        /// Each entry holds the strongest power seen on that channel; a channel that receives none
        /// stays zero.
        /// </summary>
        readonly double[] strengths = new double[PerkVisualPalette.ChannelCount];

        public double Fire => strengths[(int)PerkVisualChannel.Fire];
        public double Frost => strengths[(int)PerkVisualChannel.Frost];
        public double Lightning => strengths[(int)PerkVisualChannel.Lightning];
        public double Poison => strengths[(int)PerkVisualChannel.Poison];
        public double Spirit => strengths[(int)PerkVisualChannel.Spirit];
        public double Neutral => strengths[(int)PerkVisualChannel.Steel];
        public double Defense => strengths[(int)PerkVisualChannel.Aegis];
        public double Nature => strengths[(int)PerkVisualChannel.Verdant];
        public double Gale => strengths[(int)PerkVisualChannel.Gale];
        public double Blood => strengths[(int)PerkVisualChannel.Blood];
        public double Rune => strengths[(int)PerkVisualChannel.Rune];
        public double Tidal => strengths[(int)PerkVisualChannel.Tidal];
        public PerkVisualComposition Composition => PerkVisualComposition.Select(Strength);
        public double PeakStrength { get; private set; }
        public int PeakQualityScore { get; private set; }
        public bool UsesEstimatedQuality { get; private set; }
        public bool IsVisible => PeakStrength > 0;

        /// <summary>
        /// Tier uses the peak score only once some power has been recorded: 2500–4999 gives 1,
        /// 5000–7999 gives 2, 8000–9499 gives 3, and 9500 or more gives 4.
        /// </summary>
        public int Tier
        {
            get
            {
                if (!IsVisible) return 0;
                if (PeakQualityScore >= 9_500) return 4;
                if (PeakQualityScore >= 8_000) return 3;
                return PeakQualityScore >= 5_000 ? 2 : 1;
            }
        }

        public string TierName
        {
            get
            {
                switch (Tier)
                {
                    case 1: return "Kindled";
                    case 2: return "Awakened";
                    case 3: return "Intense";
                    case 4: return "Exceptional";
                    default: return "Dormant";
                }
            }
        }

        public double Strength(int channel)
        {
            // A channel outside the array reads as zero instead of throwing.
            return channel >= 0 && channel < strengths.Length ? strengths[channel] : 0;
        }

        /// <summary>Returns zero for an absent dimension; positive values are offset by one.</summary>
        public int EncodedStrength(int channel)
        {
            var value = Strength(channel);
            // Scales to ten-thousandths and adds one, so a tiny positive strength never encodes as
            // zero. For example, 0.4709 becomes 4710 and full strength 1.0 becomes 10001.
            return value > 0
                ? 1 +
                    (int)Math.Round(value * 10000, MidpointRounding.AwayFromZero)
                : 0;
        }

        static readonly IReadOnlyDictionary<string, PerkDefinition> DefaultsById =
            Registry.CreateDefault(true).ToDictionary(p => p.Id, StringComparer.Ordinal);

        public static PerkVisualPower Evaluate(
            Fateprint fate,
            PerkVisualElements nativeElements = PerkVisualElements.None,
            IReadOnlyDictionary<string, PerkDefinition> definitions = null)
        {
            return Evaluate(fate?.Perks, nativeElements, definitions);
        }

        /// <summary>Evaluates raw perks against their authentic definitions without a selection pass.</summary>
        public static PerkVisualPower Evaluate(
            IEnumerable<RolledPerk> perks,
            PerkVisualElements nativeElements = PerkVisualElements.None,
            IReadOnlyDictionary<string, PerkDefinition> definitions = null)
        {
            var result = new PerkVisualPower();
            if (perks == null) return result;
            var catalog = definitions ?? DefaultsById;
            foreach (var perk in perks)
            {
                PerkDefinition definition;
                // A perk is ignored unless it matches a definition of the same version whose class
                // is not Negative, and supplies a finite value for exactly that definition's
                // parameters.
                if (perk == null || string.IsNullOrEmpty(perk.Id) ||
                    !catalog.TryGetValue(perk.Id, out definition) ||
                    definition.Class == PerkClass.Negative ||
                    definition.DefinitionVersion != perk.DefinitionVersion ||
                    perk.Values == null || perk.Values.Count != definition.Parameters.Count ||
                    definition.Parameters.Any(p => !perk.Values.TryGetValue(p.Id, out var value) || !Finite(value)))
                {
                    continue;
                }
                if (!PerkVisualPalette.TryGetChannel(perk.Id, out var identityChannel))
                    continue;
                // Only the parameter with Id amount drives the visuals, and its value must be
                // positive.
                var parameter = definition.Parameters.FirstOrDefault(p => p.Id == "amount");
                if (parameter == null || !perk.Values.TryGetValue(parameter.Id, out var amount) || amount <= 0)
                    continue;
                var storedScore = 0;
                // A stored score for amount takes precedence, and a stored score outside 0–10000
                // disqualifies the perk. Without one, the normalized amount times 10000 is used,
                // so 0.625 gives 6250.
                var hasStored = perk.QualityScores != null &&
                    perk.QualityScores.TryGetValue(parameter.Id, out storedScore);
                int score;
                if (!hasStored)
                {
                    score = (int)Math.Round(
                        PerkVisualPower.Normalize(amount, parameter) * 10_000,
                        MidpointRounding.AwayFromZero);
                }
                else if (storedScore < 0 || storedScore > 10_000)
                    continue;
                else
                    score = storedScore;
                // The peak score is recorded before the visibility cut, so scores below 2500 can
                // raise it, but Tier still reports 0 unless some perk reaches 2500.
                result.PeakQualityScore = Math.Max(result.PeakQualityScore, score);
                if (score < FirstVisibleQualityScore)
                    continue;

                // Rescales scores 2500–10000 to 0–1, applies a curve, and scales the result
                // slightly by the amount's place in its range. Example: score 6250 gives adjusted
                // 0.5 and 0.14 + 0.86 × 0.406 ≈ 0.489; with normalized amount 0.625 the factor
                // 0.9625 brings it to about 0.471.
                var adjusted = (score - FirstVisibleQualityScore) / 7_500.0;
                var power = (0.14 + 0.86 * Math.Pow(adjusted, 1.3)) *
                    (0.9 + 0.1 * PerkVisualPower.Normalize(amount, parameter));
                // When runic_potency has native elements set, its power goes to each flagged
                // channel among the first five, using the bit position as the channel index,
                // instead of to its identity channel.
                var mask = perk.Id == "runic_potency"
                    ? nativeElements & PerkVisualElements.NativeMask
                    : PerkVisualElements.None;
                if (mask != PerkVisualElements.None)
                {
                    for (var channel = 0; channel < 5; channel++)
                    {
                        if ((mask & (PerkVisualElements)(1 << channel)) != 0)
                            result.Add(channel, power);
                    }
                }
                else
                    result.Add(identityChannel, power);
                // This flag is set only for perks that passed the visibility threshold without a
                // stored score.
                result.UsesEstimatedQuality |= !hasStored;
            }
            return result;
        }

        void Add(int channel, double power)
        {
            // Taking the maximum means several perks on the same channel do not add together.
            strengths[channel] = Math.Max(strengths[channel], power);
            PeakStrength = Math.Max(PeakStrength, power);
        }

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        static double Normalize(double value, PerkParameter parameter)
        {
            // Non-finite or inverted bounds give 0. Example: with min 10 and max 30, a value of 25
            // gives 0.75, or 0.25 when lower is better; values outside the range clamp to 0 or 1.
            if (!Finite(parameter.Min) || !Finite(parameter.Max) || parameter.Max <= parameter.Min)
                return 0;
            var fraction = (value - parameter.Min) / (parameter.Max - parameter.Min);
            return Math.Max(0, Math.Min(1, parameter.HigherIsBetter ? fraction : 1 - fraction));
        }
    }
}
