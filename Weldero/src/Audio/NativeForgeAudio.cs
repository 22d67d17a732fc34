/*
 * Finds a hammer-like sound among the game's loaded sound effects and layers it under the
 * synthesized reveal steps. Hammer scores each loaded effect clip by name with Suitability, keeps
 * up to five clips that share the best score, and rescans at most every 10 s until a top-score
 * match is found. Variation picks one of these per step, Level works out a loudness correction per
 * clip, and AddHammer plays it on the caller's GameObject through Configure. Reset clears all of
 * this state so the next lookup starts over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Weldero.Audio;

/// <summary>Selects a native hammer sound from the game's loaded effects to layer under reveal steps.</summary>
internal static class NativeForgeAudio
{
    static AudioClip? hammer;
    static readonly List<AudioClip> Variants = [];
    static readonly Dictionary<int, float> Levels = new();
    static float nextLookup;
    /// <summary>
    /// Score of the current hammer; 140 is the highest score Suitability gives.
    /// </summary>
    static int priority;

    internal static AudioClip? Hammer()
    {
        // Once a top-score clip has been found, the scan is skipped for good.
        if (hammer && priority >= 140 && Variants.Count > 0) return hammer;
        if (Time.unscaledTime < nextLookup) return hammer;
        nextLookup = Time.unscaledTime + 10;
        // When a clip is already held, only clips that score at least as high can join or replace
        // it.
        int best = hammer ? priority : 0;
        foreach (ZSFX? effect in Resources.FindObjectsOfTypeAll<ZSFX>())
        {
            if (!effect || effect.m_audioClips == null) continue;
            var source = effect.GetComponent<AudioSource>();
            // Looping sources are skipped because the layer has to be a single hit.
            if (source && source.loop) continue;
            foreach (AudioClip? clip in effect.m_audioClips)
            {
                // Only one-shot lengths between 35 ms and 2.8 s are accepted.
                if (!clip || clip.length < .035f || clip.length > 2.8f || clip.samples <= 0) continue;
                int value = Suitability(effect.name, clip.name);
                if (value < best || value == 0) continue;
                // A higher score resets the variant set, and the cached levels with it.
                if (value > best) { Variants.Clear(); Levels.Clear(); best = value; priority = value; hammer = clip; }
                if (Variants.Count < 5 && Variants.IndexOf(clip) < 0) Variants.Add(clip);
            }
        }
        // Sorting by name makes the first variant, and each index-to-variant mapping, independent
        // of the order Unity returns objects in.
        Variants.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        if (Variants.Count > 0) hammer = Variants[0];
        return hammer;
    }

    internal static AudioClip? Variation(int index)
    {
        AudioClip? first = Hammer();
        if (Variants.Count == 0) return first;
        // The index is clamped to 0..11 and wrapped over the variants; with three variants, index
        // 7 picks variant 1.
        AudioClip variant = Variants[Math.Max(0, Math.Min(11, index)) % Variants.Count];
        return variant ? variant : first;
    }

    internal static float Level(AudioClip? clip)
    {
        if (!clip) return 0;
        int id = clip.GetInstanceID();
        if (Levels.TryGetValue(id, out float cached)) return cached;
        float value = .4f;
        try
        {
            long count = (long)clip.samples * clip.channels;
            // Buffers above 500,000 values are not read, and the default level of 0.4 is used.
            var data = new float[count > 0 && count <= 500_000 ? (int)count : 0];
            if (data.Length > 0 && clip.loadType == AudioClipLoadType.DecompressOnLoad &&
                clip.loadState == AudioDataLoadState.Loaded && clip.GetData(data, 0))
            {
                double sum = 0, peak = 0;
                foreach (float sample in data) { sum += sample * sample; peak = Math.Max(peak, Math.Abs(sample)); }
                double rms = Math.Sqrt(sum / Math.Max(1, data.Length));
                // The gain brings RMS to 0.08 or peak to 0.65, whichever is quieter, and never
                // boosts; RMS 0.2 and peak 0.9 give min(0.4, 0.72) = 0.4.
                value = (float)Math.Min(1, Math.Min(.08 / Math.Max(.0001, rms), .65 / Math.Max(.0001, peak)));
            }
        }
        catch (Exception) { value = .4f; }
        // At most five levels are cached, matching the five variants.
        if (Levels.Count < 5) Levels[id] = value;
        return value;
    }

    internal static int Suitability(string source, string clip)
    {
        source = source.ToLowerInvariant(); clip = clip.ToLowerInvariant();
        string all = source + " " + clip;
        // Exclusion words are checked before any match, so a clip named like a boss hammer still
        // scores 0.
        if (all.Contains("loop") || all.Contains("destroy") || all.Contains("attack") ||
            all.Contains("goblin") || all.Contains("troll") || all.Contains("boss")) return 0;
        if (clip.StartsWith("ui_build_metal_", StringComparison.Ordinal)) return 140;
        if (source.Contains("build_hammer_metal")) return 140;
        if (source.Contains("gui_repairitem_forge") || source.Contains("gui_craftitem_forge_end")) return 125;
        // Generic building-hammer effects score 100, or 120 when the clip name mentions metal.
        if (source.Contains("build_hammer") || source.Contains("hammer_build"))
            return 100 + (clip.Contains("metal") ? 20 : 0);
        if (source.Contains("anvil") || source.Contains("smith") || source.Contains("forge_craft")) return 90;
        if (clip.Contains("anvil") || clip.Contains("hammer_metal") || clip.Contains("hammermetal")) return 80;
        return 0;
    }

    internal static float AddHammer(GameObject root, float gain, float pitch, bool spatial, int index = 0)
    {
        AudioClip? clip = Variation(index);
        if (!clip) return 0;
        var hit = root.AddComponent<AudioSource>();
        Configure(hit, gain * Level(clip), spatial);
        // Pitch is clamped to 0.65-1.2; the return value is the clip's playback time at that
        // pitch.
        hit.clip = clip; hit.pitch = Mathf.Clamp(pitch, .65f, 1.2f);
        hit.Play(); return clip.length / hit.pitch;
    }

    internal static void Configure(AudioSource source, float gain, bool spatial)
    {
        source.playOnAwake = false; source.volume = Mathf.Clamp01(float.IsNaN(gain) ? 0 : gain);
        source.spatialBlend = spatial ? 1 : 0; source.minDistance = 2; source.maxDistance = 18;
        source.rolloffMode = AudioRolloffMode.Logarithmic; source.dopplerLevel = 0;
        // With the game's audio manager, output goes through its GUI mixer; otherwise the SFX
        // volume is applied directly to the source.
        if (AudioMan.instance) source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
        else source.volume *= Mathf.Clamp01(AudioMan.GetSFXVolume());
    }

    internal static void Reset() { hammer = null; nextLookup = 0; priority = 0; Variants.Clear(); Levels.Clear(); }
}
