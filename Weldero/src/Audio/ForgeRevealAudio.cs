/*
 * Plays the forge reveal sounds in the game through Unity AudioSources, and exposes the same
 * synthesis for offline export. PrepareReveal queues synthesis of every clip a reveal can need as
 * a chain of background tasks. PlayStart, PlayStep and PlayFinish then look up a cached AudioClip
 * by key, or build one from a finished task or by synthesizing on the spot. They share a 75 ms
 * throttle and a pool of at most four voices. Shutdown cancels pending work and releases all clips
 * and voices.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Weldero.Audio;

/// <summary>Audible performance of the forge's perk reveal.</summary>
public static class ForgeRevealAudio
{
    /// <summary>
    /// Incremented by Shutdown; queued tasks compare it to the value they captured and return empty
    /// samples when it has changed.
    /// </summary>
    static int generation;
    /// <summary>
    /// Unscaled time before which any further play request is dropped; every accepted request
    /// pushes it 75 ms ahead.
    /// </summary>
    static float nextStep;
    /// <summary>
    /// Key layout: -1 is the ignition, 0..95 are reveal steps (tier + 4 if final + index × 8), and
    /// 128..141 are completions (128 + stage, plus 8 for the seal).
    /// </summary>
    static readonly Dictionary<int, AudioClip> Clips = new();
    static readonly Dictionary<int, Task<float[]>> Prepared = new();
    // Later steps are progressively louder and lower.
    static readonly float[] StepGain =
        { .280f, .320f, .370f, .490f, .540f, .600f, .670f, .790f, .840f, .890f, .945f, 1.000f };
    static readonly float[] StepPitch =
        { 1.080f, 1.050f, 1.020f, .975f, .951f, .925f, .903f, .867f, .843f, .819f, .793f, .767f };
    /// <summary>
    /// Tail of the task chain; each new task waits on it, so synthesis jobs run one after another
    /// in queue order.
    /// </summary>
    static Task preparation = Task.CompletedTask;

    static bool CanPlay() => FateAudio.Enabled && !float.IsNaN(FateAudio.Volume) && FateAudio.Volume > 0
        && (!ZNet.instance || !ZNet.instance.IsDedicated());

    static bool Reduced => UI.FateIcon.ReducedMotion || Visuals.FateVisuals.Reduced;

    static readonly List<AudioSource> Voices = new();

    /// <summary>Warms every reachable forge rating and completion tier without modifying audible timing.</summary>
    public static void PrepareReveal(System.Collections.Generic.IReadOnlyList<float> qualities)
    {
        if (!CanPlay()) return;
        bool reduced = Reduced;
        Prepare(-1, ForgeImpactSynthesis.Start);
        int count = Math.Min(12, qualities.Count);
        for (int step = 0; step < count; step++)
        {
            float quality = float.IsNaN(qualities[step]) ? 0 : Mathf.Clamp01(qualities[step]);
            // Tier is quality × 4, capped at 3 (1 when motion is reduced); quality 0.8 gives tier
            // 3. Reduced mode uses only index 0.
            int safeIndex = reduced ? 0 : step, tier = Mathf.Min(reduced ? 1 : 3, (int)(quality * 4));
            // These keys leave out the final offset of 4, so they serve non-final steps; a final
            // step synthesizes on demand.
            Prepare(tier + safeIndex * 8, () => ForgeImpactSynthesis.Reveal(safeIndex, tier, false));
        }
        bool seal = count == 12;
        int stage = reduced ? 0 : ForgeImpactSynthesis.Stage(Math.Max(0, count - 1));
        // Uses the same key and argument rules as PlayFinish, so its clip is ready when the reveal
        // ends.
        Prepare(128 + stage + (seal ? 8 : 0), () => ForgeImpactSynthesis.Completion(seal ? 12 : reduced ? 0 : count, seal));
    }

    static void Prepare(int key, Func<float[]> synthesize)
    {
        // Keys that are already cached or queued are skipped, so calling PrepareReveal again adds
        // no duplicate work.
        if (Clips.ContainsKey(key) || Prepared.ContainsKey(key)) return;
        Task preceding = preparation;
        int currentGeneration = generation;
        Task<float[]> task = Task.Run(async () =>
        {
            await preceding.ConfigureAwait(false);
            // Work queued before a Shutdown finds the generation changed and returns no samples.
            if (Volatile.Read(ref generation) != currentGeneration) return Array.Empty<float>();
            try { return synthesize(); }
            catch (Exception) { return Array.Empty<float>(); }
        });
        Prepared[key] = task; preparation = task;
    }

    static float[] Samples(int key, Func<float[]> synthesize)
    {
        // The task is removed whether or not it has finished; if it is not done yet, the sound is
        // synthesized synchronously on this thread instead of waiting for it.
        if (Prepared.TryGetValue(key, out Task<float[]> task))
        {
            Prepared.Remove(key);
            if (task.Status == TaskStatus.RanToCompletion && task.Result.Length > 0) return task.Result;
        }
        return synthesize();
    }

    public static void PlayStart()
    {
        if (!CanPlay() || Time.unscaledTime < nextStep) return;
        nextStep = Time.unscaledTime + .075f;
        if (!Clips.TryGetValue(-1, out AudioClip? clip))
        {
            float[] samples = Samples(-1, ForgeImpactSynthesis.Start);
            clip = AudioClip.Create("Weldero forge ignition", samples.Length, 1,
                ForgeImpactSynthesis.SampleRate, false);
            clip.SetData(samples, 0); Clips.Add(-1, clip);
        }
        // Played without the native hammer layer, at a slightly lowered pitch.
        Play(clip, .65f * (Reduced ? .65f : 1), .970f, false);
    }

    public static void PlayFinish(int revealedCount, bool maximum)
    {
        if (!CanPlay() || Time.unscaledTime < nextStep) return;
        nextStep = Time.unscaledTime + .075f;
        int count = Math.Max(0, Math.Min(12, revealedCount));
        bool seal = maximum && count == 12;
        int stage = Reduced ? 0 : ForgeImpactSynthesis.Stage(Math.Max(0, count - 1));
        int key = 128 + stage + (seal ? 8 : 0);
        if (!Clips.TryGetValue(key, out AudioClip? clip))
        {
            int audibleCount = seal ? 12 : Reduced ? 0 : count;
            float[] samples = Samples(key, () => ForgeImpactSynthesis.Completion(audibleCount, seal));
            clip = AudioClip.Create((seal ? "Weldero forge maximum seal " :
                "Weldero forge attempt failed ") + key, samples.Length, 1,
                ForgeImpactSynthesis.SampleRate, false);
            clip.SetData(samples, 0); Clips.Add(key, clip);
        }
        // The seal plays at 0.74; a failure plays from 0.48 up to 0.68 by stage, and both are
        // scaled by 0.65 when motion is reduced.
        Play(clip, (seal ? .74f : .48f + stage * .04f) * (Reduced ? .65f : 1), 1, false);
    }

    public static void PlayStep(float quality, int index, bool final)
    {
        if (!CanPlay() || Time.unscaledTime < nextStep) return;
        nextStep = Time.unscaledTime + .075f;
        quality = float.IsNaN(quality) ? 0f : Mathf.Clamp01(quality);
        bool reduced = Reduced;
        int safeIndex = reduced ? 0 : Math.Max(0, Math.Min(11, index));
        int tier = Mathf.Min(reduced ? 1 : 3, (int)(quality * 4));
        int key = tier + (final ? 4 : 0) + safeIndex * 8;
        if (!Clips.TryGetValue(key, out AudioClip? clip))
        {
            float[] samples = Samples(key, () => ForgeImpactSynthesis.Reveal(safeIndex, tier, final));
            clip = AudioClip.Create("Weldero forge reveal impact " + key, samples.Length, 1,
                ForgeImpactSynthesis.SampleRate, false);
            clip.SetData(samples, 0);
            Clips.Add(key, clip);
        }
        Play(clip, Gain(quality, index, final, reduced), Pitch(safeIndex, final), true, safeIndex);
    }

    static void Play(AudioClip clip, float gain, float pitch, bool nativeHammer, int index = 0)
    {
        // Voices are bounded: a new step replaces the oldest voice rather than overlapping the transition.
        Voices.RemoveAll(voice => !voice);
        // Removes from the oldest end until at most three voices remain, so the new one keeps the
        // pool at four.
        while (Voices.Count >= 4) { StopVoice(Voices[0]); Voices.RemoveAt(0); }
        var go = new GameObject("Weldero perk reveal sound");
        var source = go.AddComponent<AudioSource>();
        source.clip = clip; source.pitch = pitch;
        // The hammer layer is used only when the caller asks for it and a suitable game clip was
        // found; the synthesized part then drops to 68%.
        bool native = nativeHammer && NativeForgeAudio.Hammer();
        float volume = Mathf.Clamp01(FateAudio.Volume) * gain;
        NativeForgeAudio.Configure(source, volume * (native ? .68f : 1), false);
        Voices.Add(source); source.Play();
        float hammerLength = native ? NativeForgeAudio.AddHammer(go, volume * .85f, pitch, false, index) : 0;
        // The lifetime covers the longer of the two layers at their pitched length; at pitch 0.767
        // a 1 s clip lasts about 1.30 s, plus 0.15 s.
        UnityEngine.Object.Destroy(go, Math.Max(clip.length / pitch, hammerLength) + .15f);
    }

    public static float Pitch(int index, bool final)
    {
        int safeIndex = Math.Max(0, Math.Min(11, index));
        return StepPitch[safeIndex];
    }

    public static float Gain(float quality, int index, bool final, bool reduced = false)
    {
        int safeIndex = reduced ? 0 : Math.Max(0, Math.Min(11, index));
        // Reduced mode always uses the first gain, 0.280 × 0.65 = 0.182.
        return StepGain[safeIndex] * (reduced ? .65f : 1f);
    }

    /// <summary>Synthesizes the forge ignition outside live playback.</summary>
    public static float[] SynthesizeStart(out int sampleRate)
    { sampleRate = ForgeImpactSynthesis.SampleRate; return ForgeImpactSynthesis.Start(); }

    public static float[] SynthesizeFinish(int revealedCount, bool maximum, out int sampleRate)
    { sampleRate = ForgeImpactSynthesis.SampleRate; return ForgeImpactSynthesis.Completion(revealedCount, maximum); }

    /// <summary>Synthesized reveal impact, the same samples the live playback uses.</summary>
    public static float[] Synthesize(int tier, bool final, out int sampleRate)
    { return Synthesize(tier, 0, final, out sampleRate); }

    /// <summary>
    /// tier is passed to Reveal as its quality; Reveal clamps both arguments.
    /// </summary>
    public static float[] Synthesize(int tier, int index, bool final, out int sampleRate)
    {
        sampleRate = ForgeImpactSynthesis.SampleRate;
        return ForgeImpactSynthesis.Reveal(index, tier, final);
    }

    public static void Shutdown()
    {
        // Invalidate the generation before clearing the queue, so tasks already running discard
        // their results.
        Interlocked.Increment(ref generation); Prepared.Clear(); preparation = Task.CompletedTask;
        foreach (AudioSource voice in Voices) StopVoice(voice); Voices.Clear();
        foreach (var clip in Clips.Values) if (clip) UnityEngine.Object.Destroy(clip); Clips.Clear();
        nextStep = 0;
        NativeForgeAudio.Reset();
    }

    /// <summary>Unity AudioSource destruction is deferred by one frame; deactivate a second-step
    /// cancellation in the same tick rather than leaving prior and final impacts overlapping.</summary>
    static void StopVoice(AudioSource voice)
    {
        // Voices whose object was already destroyed are ignored.
        if (!voice) return;
        voice.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(voice.gameObject);
    }
}
