/*
 * Builds mono float sample buffers at 32 kHz for the forge sounds: sized strikes, per-step reveal
 * impacts, an ignition, and a completion that is either a maximum seal or a failed attempt. Each
 * public entry point allocates a buffer, adds filtered noise or one or more strikes with
 * AddStrike, layers feed-forward echoes with AddRoom, then calls Finish to taper and
 * peak-normalize. All randomness comes from a fixed-seed Noise generator, so the same arguments
 * always produce the same samples. The reveal path also rescales the result to a fixed RMS
 * loudness for its step.
 */
using System;

namespace Weldero.Audio;

/// <summary>Original procedural forge-impact DSP shared by live playback and WAV export.</summary>
internal static class ForgeImpactSynthesis
{
    // Non-harmonic resonator modes.
    static readonly double[] Modes = { 137, 223, 349, 521, 769, 1093, 1549, 2113, 2861, 3821, 4993, 6373 };
    /// <summary>
    /// Seconds per stage for Create, indexed by the clamped stage 0..5.
    /// </summary>
    static readonly double[] Durations = { .53, .84, 1.18, 1.42, 1.69, 2.02 };
    /// <summary>
    /// Drum-layer gain per stage, used by AddStrike only when no reveal variation is given.
    /// </summary>
    static readonly double[] Drum = { .08, .82, 1.55, 1.75, 2.05, 2.4 };
    /// <summary>
    /// Start times in seconds of the four short crackle bursts in the seal sound.
    /// </summary>
    static readonly double[] CoalTimes = { .075, .173, .291, .433 };
    internal const int SampleRate = 32000;

    /// <summary>
    /// Maps a reveal index to one of six stages: 0-2 give 0, 3-6 give 1, 7 gives 2, 8 gives 3, 9-10
    /// give 4 and 11 gives 5; out-of-range indices are clamped first.
    /// </summary>
    internal static int Stage(int index)
    {
        index = Math.Max(0, Math.Min(11, index));
        return index < 3 ? 0 : index < 7 ? 1 : index == 7 ? 2 : index == 8 ? 3 : index < 11 ? 4 : 5;
    }

    internal static float[] Create(int stage, int quality, bool final,
        double durationExtra = 0, double peak = 0, bool dull = false)
    {
        stage = Math.Max(0, Math.Min(5, stage));
        quality = Math.Max(0, Math.Min(3, quality));
        // Buffer length in samples; for example stage 2, not final, no extra time: 1.18 × 32000 =
        // 37760 samples.
        int duration = (int)((Durations[stage] + durationExtra + (final ? .16 : 0)) * SampleRate);
        var samples = new float[duration];
        AddStrike(samples, 0, stage, quality, 1, 0x075d84e1, dull);
        // Stages 3 and up add a second, quieter strike at a lower stage (1 to 3), starting 0.175 s
        // in, or 0.255 s at stage 5.
        if (stage >= 3)
            AddStrike(samples, stage == 5 ? .255 : .175, Math.Max(1, stage - 2), quality,
                stage == 5 ? .68 : .4, 0x0214c763, dull);
        // Three single echoes at 928, 2272 and 3616 samples, which is 29, 71 and 113 ms at 32 kHz.
        AddRoom(samples, 928, .115);
        AddRoom(samples, 2272, .082);
        AddRoom(samples, 3616, .043);
        // The default peak grows with stage and quality; stage 5, quality 3, final gives 0.30 +
        // 0.515 + 0.042 + 0.022 = 0.879, and Finish caps any target at 0.9.
        Finish(samples, peak > 0 ? peak : .30 + stage * .103 + quality * .014 + (final ? .022 : 0));
        return samples;
    }

    /// <summary>
    /// Per-index tables for Reveal, each with 12 entries matching indices 0..11: length in seconds,
    /// target RMS level, and drum gain passed to AddStrike as the variation.
    /// </summary>
    static readonly double[] RevealDurations = { .55, .61, .68, .86, .96, 1.07, 1.19, 1.42, 1.64, 1.87, 2.12, 2.42 };
    static readonly double[] RevealRms = { .027, .032, .038, .050, .058, .067, .077, .100, .114, .130, .148, .169 };
    static readonly double[] RevealDrum = { .08, .17, .29, .86, 1.04, 1.25, 1.49, 2.02, 2.38, 2.79, 3.23, 3.73 };

    internal static float[] Reveal(int index, int quality, bool final)
    {
        index = Math.Max(0, Math.Min(11, index));
        quality = Math.Max(0, Math.Min(3, quality));
        int stage = Stage(index);
        var samples = new float[(int)((RevealDurations[index] + (final ? .04 : 0)) * SampleRate)];
        // The seed is offset by the index, so each reveal step gets its own noise sequence while
        // staying deterministic.
        AddStrike(samples, 0, stage, quality, 1, 0x075d84e1 + (uint)index * 91771, false, index);
        // Indices 8-11 add a second strike, later and louder with each step; index 11 starts at
        // 0.178 + 3 × 0.028 = 0.262 s with gain 0.31 + 3 × 0.095 = 0.595 and variation 7.
        if (index >= 8)
            AddStrike(samples, .178 + (index - 8) * .028, Math.Max(1, stage - 2), quality,
                .31 + (index - 8) * .095, 0x0214c763 + (uint)index * 53113, false, Math.Max(0, index - 4));
        // Echo delays and gains grow with the index, so later steps sound like a larger room.
        AddRoom(samples, (int)(SampleRate * (.026 + index * .0017)), .11 + index * .005);
        AddRoom(samples, (int)(SampleRate * (.069 + index * .0031)), .070 + index * .004);
        AddRoom(samples, (int)(SampleRate * (.119 + index * .0043)), .032 + index * .0028);
        // The 0.90 peak is only a first pass; the RMS scaling below sets the final level.
        Finish(samples, .90);
        double sum = 0;
        foreach (float sample in samples) sum += sample * sample;
        // Distinct notes use different resonant patterns but a stable derived smithing loudness.
        double scale = RevealRms[index] / Math.Sqrt(Math.Max(1e-7, sum / samples.Length));
        for (int sample = 0; sample < samples.Length; sample++) samples[sample] = (float)(samples[sample] * scale);
        return samples;
    }

    /// <summary>
    /// Ignition: noise split into a slow and a fast one-pole filter, shaped by an envelope, with a
    /// dull strike at 0.115 s.
    /// </summary>
    internal static float[] Start()
    {
        var samples = new float[(int)(.92 * SampleRate)];
        uint random = 0x00f71329;
        double low = 0, high = 0;
        for (int sample = 0; sample < samples.Length; sample++)
        {
            double time = sample / (double)SampleRate;
            double noise = Noise(ref random);
            low += .035 * (noise - low); high += .17 * (noise - high);
            // The sine term rises to 1 at 0.22 s and falls back to 0 at 0.44 s, while the
            // exponential starts cutting the level after 0.22 s.
            double igniteEnvelope = Math.Sin(Math.PI * Math.Min(1, time / .44)) * Math.Exp(-Math.Max(0, time - .22) * 16);
            // high - low keeps the band between the two filter cutoffs, mixed under the low
            // rumble.
            samples[sample] = (float)(((low * 1.30) + ((high - low) * .32)) * igniteEnvelope);
        }
        AddStrike(samples, .115, 1, 0, .52, 0x0417dc91, true);
        AddRoom(samples, 1184, .12); Finish(samples, .46);
        return samples;
    }

    internal static float[] Completion(int revealedCount, bool maximum)
    {
        revealedCount = Math.Max(0, Math.Min(12, revealedCount));
        // The seal sound plays only at the maximum with all 12 steps revealed; every other case
        // returns the stage-scaled failed-attempt sound.
        bool seal = maximum && revealedCount == 12;
        int stage = Stage(Math.Max(0, revealedCount - 1));
        if (!seal) return FailedAttempt(stage);
        double duration = seal ? 1.42 : .64 + stage * .08;
        var samples = new float[(int)(SampleRate * duration)];
        uint random = 0x07134ed1;
        double low = 0, high = 0;
        for (int sample = 0; sample < samples.Length; sample++)
        {
            double time = sample / (double)SampleRate;
            double noise = Noise(ref random);
            low += .035 * (noise - low); high += .19 * (noise - high);
            double envelope = Math.Min(1, time / .045) * Math.Exp(-time * (seal ? 4.4 : 6.3));
            double coals = 0;
            foreach (double start in CoalTimes)
            {
                double age = time - start;
                // Each coal time adds a 28 ms burst of band-limited noise with a fast decay.
                if (age >= 0 && age < .028) coals += (high - low) * Math.Exp(-age * 270) * .12;
            }
            samples[sample] = (float)((low * .90 + (high - low) * .16) * envelope + coals);
        }
        // The seal layers a faint dull strike at 40 ms on top of the noise bed.
        if (seal) AddStrike(samples, .04, 2, 0, .16, 0x031723d1, true);
        AddRoom(samples, 1376, .11); Finish(samples, seal ? .48 : .145 + stage * .018);
        return samples;
    }

    /// <summary>
    /// Failure sound: a low thud that bends upward in pitch, two higher partials, a noise click, a
    /// second crack at 0.137 s and a smothering noise tail that fades in from 40 ms; its length
    /// grows by 55 ms per stage.
    /// </summary>
    static float[] FailedAttempt(int stage)
    {
        int duration = (int)(SampleRate * (.86 + stage * .055));
        var samples = new float[duration];
        uint random = 0x09814de3;
        double low = 0, high = 0;
        for (int sample = 0; sample < duration; sample++)
        {
            double time = sample / (double)SampleRate;
            double noise = Noise(ref random);
            low += .023 * (noise - low); high += .21 * (noise - high);
            double thud = Math.Sin(2 * Math.PI * (89 * time +
                .78 * (1 - Math.Exp(-time * 35)))) * Math.Exp(-time * 22) * .55;
            thud += (Math.Sin(2 * Math.PI * 263 * time) + .51 * Math.Sin(2 * Math.PI * 417 * time)) *
                Math.Exp(-time * 30) * .16;
            thud += (high - low) * Math.Exp(-time * 145) * .80;
            double crack = time - .137;
            if (crack >= 0) thud += (Math.Sin(2 * Math.PI * 71 * crack) * .19 +
                (high - low) * .29) * Math.Exp(-crack * 39);
            double quench = Math.Max(0, time - .04);
            double smother = (high - low + low * .2) * Math.Min(1, quench / .035) *
                Math.Exp(-quench * 7.8) * .34;
            samples[sample] = (float)(thud + smother);
        }
        AddRoom(samples, 992, .065);
        Finish(samples, .32 + stage * .015);
        return samples;
    }

    // variation: -1 keeps the base recipe, otherwise one of the twelve reveal-step variants.
    static void AddStrike(float[] samples, double start, int stage, int quality, double gain, uint random, bool dull, int variation = -1)
    {
        // start is in seconds; the strike is mixed into the existing samples from this offset to
        // the end of the buffer.
        int offset = (int)(start * SampleRate);
        double low = 0, high = 0, integrated = 0;
        // Scales every resonator frequency; the base recipe lowers it by 0.055 per stage (1.15 at
        // stage 0, 0.875 at stage 5).
        double ratio = variation < 0 ? 1.15 - stage * .055 :
            1.22 - variation * .031 + Math.Sin(variation * 2.17) * .012;
        var angular = new double[Modes.Length]; var decay = new double[Modes.Length]; var amplitude = new double[Modes.Length]; var phase = new double[Modes.Length];
        for (int index = 0; index < Modes.Length; index++)
        {
            angular[index] = 2 * Math.PI * (Modes[index] * ratio);
            // Higher modes decay faster and higher stages ring slightly longer.
            decay[index] = 10 + index * 3.8 - stage * .45;
            amplitude[index] = (index < 2 ? .09 : .24) / (1 + index * .26);
            if (variation >= 0) amplitude[index] *= 1 + .26 * Math.Sin(variation * .93 + index * 1.17);
            // dull keeps only the four lowest modes at full level and cuts the rest to 20%.
            if (dull && index > 3) amplitude[index] *= .2;
            phase[index] = Math.Sin(index * 7.21) * .65;
        }
        for (int sample = offset; sample < samples.Length; sample++)
        {
            double time = (sample - offset) / (double)SampleRate;
            double noise = Noise(ref random);
            // Three one-pole filters over the same noise stream; their differences give bands for
            // the raw hit, the crackle and the grit.
            low += .018 * (noise - low); high += .24 * (noise - high); integrated += .075 * (noise - integrated);
            double raw = (high * 2.5 + (noise - high) * (dull ? .16 : .62)) * Math.Exp(-time * (variation < 0 ? 195 : 215 - variation * 6));
            raw += (high - low) * .42 * Math.Exp(-time * 50) * (.7 + .3 * Math.Sin(time * (1570 + Math.Max(0, variation) * 113)));
            double resonators = 0;
            for (int index = 0; index < Modes.Length; index++)
            {
                double angle = angular[index] * time + phase[index];
                resonators += amplitude[index] * Math.Sin(angle) * Math.Exp(-time * decay[index]);
            }
            double baseHz = variation < 0 ? 45 : 59 - variation * 1.35;
            double glideHz = variation < 0 ? 28 : 33 - variation * .7;
            // The drum phase glides upward from baseHz over a 26 ms time constant, giving the
            // pitch drop of a struck body.
            double drumPhase = 2 * Math.PI * (baseHz * time + glideHz * .026 * (1 - Math.Exp(-time / .026)));
            double drum = (Math.Sin(drumPhase) * Math.Exp(-time * (variation < 0 ? 9.8 : 9.8 - variation * .18)) +
                .37 * Math.Sin(drumPhase * 1.593) * Math.Exp(-time * 16) +
                .18 * Math.Sin(drumPhase * 2.177) * Math.Exp(-time * 24)) *
                (variation < 0 ? Drum[stage] : RevealDrum[variation]);
            double click = low * (stage == 0 ? .22 : .75) * Math.Exp(-time * 20);
            double gritInstant = (integrated - low) * (stage * .15 + quality * .006) *
                Math.Min(1, time / .027) * Math.Exp(-time * (stage >= 2 ? 4.8 : 11));
            // A 1.6 ms linear fade-in (about 51 samples) keeps the onset from clicking.
            double attack = Math.Min(1, time / .0016);
            double value = (raw + resonators * (1 + quality * (variation < 0 ? .09 : .025)) +
                drum + click + gritInstant) * attack * gain;
            // Each strike is soft-clipped with tanh before it is summed, so overlapping strikes
            // can still add past ±1 before Finish rescales them.
            samples[sample] += (float)Math.Tanh(value * .78);
        }
    }

    /// <summary>Deterministic noise with stable samples across future runtimes.</summary>
    static double Noise(ref uint state)
    {
        // xorshift32 step with shifts 13, 17 and 5; the state is updated in place, so each call
        // advances the caller's sequence.
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        // Maps the 32-bit state to the range -1..1.
        return (state / (double)uint.MaxValue) * 2 - 1;
    }

    /// <summary>Inherently stable room response; every delayed tap is attenuated.</summary>
    static void AddRoom(float[] samples, int delay, double gain)
    {
        // Iterating from the end means every read uses a sample that has not been changed yet, so
        // each call adds exactly one echo rather than feedback.
        for (int sample = samples.Length - 1; sample >= delay; sample--)
            samples[sample] += (float)(samples[sample - delay] * gain);
    }

    /// <summary>Peak-normalizes, tapers the final 65ms and keeps both edges at zero.</summary>
    static void Finish(float[] samples, double target)
    {
        // The small floor stops a silent buffer from dividing by zero.
        double peak = 1e-5;
        // 0.065 s is 2080 samples; the taper multiplier reaches 0 on the last sample.
        int release = (int)(.065 * SampleRate);
        for (int sample = 0; sample < samples.Length; sample++)
        {
            samples[sample] *= (float)Math.Min(1, (samples.Length - 1 - sample) / (double)release);
            peak = Math.Max(peak, Math.Abs(samples[sample]));
        }
        // Targets above 0.9 are capped, so the output peak never exceeds 0.9.
        double scale = Math.Min(.9, target) / peak;
        for (int sample = 0; sample < samples.Length; sample++) samples[sample] = (float)(samples[sample] * scale);
        samples[0] = samples[samples.Length - 1] = 0;
    }
}
