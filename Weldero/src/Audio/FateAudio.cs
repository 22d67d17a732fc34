/*
 * Plays a synthesized impact sound, sized by rank, when an item with a Fateprint is revealed or
 * dropped into the world. Play checks settings, throttles repeats per item and overall, and limits
 * itself to four voices. It caches one generated clip per clamped rank and plays it from a
 * temporary object at the position, layering a native hammer sound when one is available. Shutdown
 * stops the voices, destroys the clips and clears all state. RarityDropSound calls Play after
 * ItemDrop.DropItem with worldDrop set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Weldero.Core;
using Weldero.Items;
using Weldero.UI;
using UnityEngine;

namespace Weldero.Audio;

public static class FateAudio
{
    public static bool Enabled = true;
    public static bool GroundDrops = true;
    public static float Volume = .45f;
    private static readonly Dictionary<int, AudioClip> Clips = new();
    private static readonly Dictionary<string, float> Recent = new();
    private static readonly List<AudioSource> Voices = new();
    private static float _nextVoice;

    /// <summary>
    /// Rank is clamped to −6..12. Non-positive ranks pass |rank| * 0.018 as the fourth Create
    /// argument, e.g. −5 gives 0.09. Positive ranks reveal rank − 1, then scale so the peak equals
    /// 0.24 + rank * 0.048, e.g. 0.48 at rank 5; the Max guards against silent output.
    /// </summary>
    public static float[] Synthesize(int rank, out int sampleRate)
    {
        sampleRate = ForgeImpactSynthesis.SampleRate;
        rank = Mathf.Clamp(rank, -6, 12);
        if (rank <= 0)
            return ForgeImpactSynthesis.Create(0, 0, false, Math.Abs(rank) * .018, .22, true);

        float[] data = ForgeImpactSynthesis.Reveal(rank - 1, 1, true);
        double peak = 0;
        foreach (float sample in data) peak = Math.Max(peak, Math.Abs(sample));
        double gain = (.24 + rank * .048) / Math.Max(.00001, peak);
        for (int i = 0; i < data.Length; i++) data[i] = (float)(data[i] * gain);
        return data;
    }

    public static void Play(Fateprint fate, Vector3 position, bool worldDrop = false)
    {
        // Rank 0, a NaN or non-positive volume, ground drops turned off, and dedicated servers all
        // produce no sound.
        if (fate == null || fate.Rank == 0 || !Enabled || float.IsNaN(Volume) || Volume <= 0
            || (worldDrop && !GroundDrops)
            || (ZNet.instance && ZNet.instance.IsDedicated())) return;

        // Drops and reveals of the same item use separate keys. A repeat within 2 s is ignored,
        // and any sound within 0.07 s of the previous one is skipped. Both stamps update only
        // after both checks pass.
        string key = (worldDrop ? "drop:" : "reveal:") + fate.ItemId;
        if (Recent.TryGetValue(key, out float seen) && Time.unscaledTime - seen < 2f) return;
        if (Time.unscaledTime < _nextVoice) return;
        Recent[key] = Time.unscaledTime;
        _nextVoice = Time.unscaledTime + .07f;

        // Above 2048 entries, keys older than 10 s go first; if none qualify, only the single
        // oldest is removed.
        if (Recent.Count > 2048)
        {
            foreach (string stale in Recent.Where(x => Time.unscaledTime - x.Value > 10).Select(x => x.Key).ToArray())
                Recent.Remove(stale);
            if (Recent.Count > 2048) Recent.Remove(Recent.OrderBy(x => x.Value).First().Key);
        }
        Voices.RemoveAll(v => !v);
        // Destroyed sources are dropped first, then the oldest voices are stopped, so at most four
        // play once this one starts.
        while (Voices.Count >= 4)
        {
            StopVoice(Voices[0]);
            Voices.RemoveAt(0);
        }
        bool reduced = FateIcon.ReducedMotion || Visuals.FateVisuals.Reduced;
        // Reduced motion caps rank at 2; clips are cached by the clamped rank, so ranks up to 2
        // share clips in both modes.
        int rank = Mathf.Clamp(fate.Rank, -6, reduced ? 2 : 12);
        if (!Clips.TryGetValue(rank, out AudioClip clip))
        {
            float[] data = Synthesize(rank, out int rate);
            clip = AudioClip.Create("Weldero forge impact " + rank, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            Clips.Add(rank, clip);
        }

        var anchor = new GameObject("Weldero rarity sound").transform;
        anchor.position = position;
        var audio = anchor.gameObject.AddComponent<AudioSource>();
        audio.clip = clip;
        // Positive ranks take their gain from ForgeRevealAudio; non-positive ranks use half
        // volume.
        float level = Mathf.Clamp01(Volume) * (rank > 0
            ? ForgeRevealAudio.Gain(.35f, rank - 1, true, reduced) : .5f);
        // When the native hammer plays, the synthesized voice drops to 0.68 of level while the
        // hammer gets 0.8.
        bool nativeHammer = rank > 0 && NativeForgeAudio.Hammer();
        NativeForgeAudio.Configure(audio, level * (nativeHammer ? .68f : 1f), worldDrop);
        Voices.Add(audio);
        audio.Play();
        float hammerLength = nativeHammer
            ? NativeForgeAudio.AddHammer(anchor.gameObject, level * .8f,
                ForgeRevealAudio.Pitch(Math.Max(0, rank - 1), true), worldDrop, Math.Max(0, rank - 1))
            : 0f;
        // The anchor lives for the longer of the clip and the hammer, plus 0.15 s.
        UnityEngine.Object.Destroy(anchor.gameObject, Math.Max(clip.length, hammerLength) + .15f);
    }

    private static void StopVoice(AudioSource voice)
    {
        if (!voice) return;
        // Deactivating stops playback at once, because Destroy takes effect only later in the
        // frame.
        voice.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(voice.gameObject);
    }

    public static void Shutdown()
    {
        foreach (AudioSource source in Voices) StopVoice(source);
        Voices.Clear();
        foreach (AudioClip clip in Clips.Values)
            if (clip) UnityEngine.Object.Destroy(clip);
        Clips.Clear();
        Recent.Clear();
        _nextVoice = 0;
        NativeForgeAudio.Reset();
    }
}

/// <summary>
/// Covers tools, weapons and ordinary gear dropping into the world.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
internal static class RarityDropSound
{
    /// <summary>
    /// Does nothing unless the dropped item carries a Fateprint.
    /// </summary>
    private static void Postfix(ItemDrop __result)
    {
        if (!__result) return;
        Fateprint fate = ItemFate.Read(__result.m_itemData);
        if (fate != null) FateAudio.Play(fate, __result.transform.position, true);
    }
}
