/*
 * Provides random integers through one interface, from either the system cryptographic generator
 * or a seeded SplitMix64 sequence. Weighted choice and perk rolling are built on top of that
 * interface. StrengthSampler picks a weighted score band, draws a uniform score inside it, and
 * maps that 0 to 10000 score onto each parameter's rank-adjusted range.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Weldero.Core;

public sealed class CryptoRandomSource : IRandomSource
{
    public int NextInt(int exclusiveUpperBound)
    {
        if (exclusiveUpperBound <= 0) throw new ArgumentOutOfRangeException(nameof(exclusiveUpperBound));
        return RandomNumberGenerator.GetInt32(exclusiveUpperBound);
    }
}

/// <summary>SplitMix64 source for repeatable sequences.</summary>
public sealed class DeterministicRandomSource : IRandomSource
{
    private ulong state;
    public DeterministicRandomSource(ulong seed) => state = seed;

    private ulong Next()
    {
        // Advances the state by a fixed odd increment, then mixes it with two
        // xor-shift-and-multiply rounds and a final xor-shift.
        var z = state += 0x9E3779B97F4A7C15UL;
        z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ z >> 27) * 0x94D049BB133111EBUL;
        return z ^ z >> 31;
    }

    public int NextInt(int exclusiveUpperBound)
    {
        if (exclusiveUpperBound <= 0) throw new ArgumentOutOfRangeException(nameof(exclusiveUpperBound));
        var bound = (ulong)exclusiveUpperBound;
        // Unsigned wraparound makes this 2^64 mod bound. Rejecting draws below it leaves a range
        // whose length is a multiple of bound, so the modulo is unbiased. For bound 3 the limit is
        // 1, so only a draw of 0 is retried.
        var rejectionLimit = (0UL - bound) % bound;
        ulong draw;
        do draw = Next(); while (draw < rejectionLimit);
        return (int)(draw % bound);
    }
}

/// <summary>Integer weighted selection.</summary>
public static class WeightedRandom
{
    public static T Select<T>(IReadOnlyList<T> choices, Func<T, int> weight, IRandomSource random)
    {
        long total = 0;
        foreach (var choice in choices)
        {
            var entry = weight(choice);
            if (entry < 0) throw new ArgumentException("Weights must not be negative.");
            total += entry;
        }
        // The total must fit in an int because NextInt takes an int bound.
        if (total <= 0 || total > int.MaxValue) throw new ArgumentException("Weight total must be positive and fit in a signed integer.");
        // For weights 2, 0 and 3 with ticket 2, the running ticket goes to 0, then 0, then -3, so
        // the third choice is returned, and a zero-weight choice can never be returned. The weight
        // function is called twice per choice and must give the same value both times.
        var ticket = random.NextInt((int)total);
        foreach (var choice in choices)
        {
            ticket -= weight(choice);
            if (ticket < 0) return choice;
        }
        throw new InvalidOperationException("Random source returned an out-of-bounds ticket.");
    }
}

/// <summary>Two-roll quality sampling and penalty-aware parameter interpolation.</summary>
public sealed class StrengthSampler
{
    private readonly IReadOnlyList<StrengthBand> bands;
    private readonly IRandomSource random;

    public StrengthSampler(IReadOnlyList<StrengthBand> bands, IRandomSource random) { this.bands = bands; this.random = random; }

    /// <summary>Samples a score with two rolls: a weighted band, then a uniform value within it.</summary>
    public int SampleScore()
    {
        var band = WeightedRandom.Select(bands, b => b.Weight, random);
        // The maximum score is inclusive, hence the plus one.
        return band.MinScore + random.NextInt(band.MaxScore - band.MinScore + 1);
    }

    /// <summary>Interpolates on the existing 0-10000 backing score. Higher score
    /// is better for beneficial parameters; penalties reverse the orientation.</summary>
    public static double Interpolate(PerkParameter parameter, int score)
    {
        if (score < 0 || score > 10_000) throw new ArgumentOutOfRangeException(nameof(score));
        var normalized = score / 10_000d;
        // With Min 10, Max 20 and score 2500, this gives 12.5 when higher is better and 17.5 for a
        // penalty.
        var raw = parameter.HigherIsBetter
            ? parameter.Min + normalized * (parameter.Max - parameter.Min)
            : parameter.Max - normalized * (parameter.Max - parameter.Min);
        return Math.Round(raw, parameter.Precision, MidpointRounding.AwayFromZero);
    }

    public RolledPerk Roll(PerkDefinition definition, int rank = 0)
    {
        var rolled = new RolledPerk { Id = definition.Id, DefinitionVersion = definition.DefinitionVersion };
        foreach (var parameter in definition.Parameters)
        {
            // Each parameter gets its own independent score.
            var score = SampleScore();
            rolled.QualityScores.Add(parameter.Id, score);
            rolled.Values.Add(parameter.Id, Interpolate(EffectiveRange.ForRank(parameter, rank), score));
        }
        return rolled;
    }
}
