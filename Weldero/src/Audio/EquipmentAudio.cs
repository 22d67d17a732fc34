/*
 * Turns a player's own attacks with fate-styled items into short positional sounds and weapon-glow
 * pulses. Attack calls push thread-local Scope frames through Begin and End, and projectile hits
 * push ImpactScope frames through BeginImpact and EndImpact; later calls read these frames to find
 * which Cue a launch or hit belongs to. Cues are cached per Attack and per Projectile in weak
 * tables, so they go away with those objects. A cue sounds at most one swing and one impact. Emit
 * applies a per-player rate gate, then Play picks clips and takes pooled AudioSources, and the
 * event is sent over the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Items;
using Weldero.Visuals;
using UnityEngine;
using UnityEngine.Audio;
using Object=UnityEngine.Object;

namespace Weldero.Audio;

public static class EquipmentAudio
{
    /// <summary>
    /// Last unscaled times this player's swing and hit sounds played; starting at -100 lets the
    /// first event pass the 0.13 or 0.30 second gate in Emit.
    /// </summary>
    private sealed class Rate{internal float Swing=-100;internal float Hit=-100;}
    /// <summary>
    /// Sound identity for one attack or projectile: Serial drives clip and pitch variation in Play,
    /// Seed selects matching WeaponSurfaceGlow components, and Swing and Hit are the once-only
    /// flags set by Take.
    /// </summary>
    internal sealed class Cue{internal Player Player;internal FateVisualStyle Style=new(0,0,0,0,0,0,0);internal int Seed,Serial;internal float Pitch=1;internal bool Swing,Hit;}
    /// <summary>
    /// Linked through Previous so that End on a nested attack restores the outer scope; Cue stays
    /// null when the attacker is not the owning player or the item has no visible style.
    /// </summary>
    internal sealed class Scope{internal Scope Previous;internal Cue Cue;internal Attack Attack;}
    internal sealed class ImpactScope{internal ImpactScope Previous;internal Cue Cue;internal bool WasHit;}
    internal const int MaximumVoices=12;internal const float AudibleDistance=28;
    public static bool Enabled=true;public static float Volume=.35f;
    private static readonly List<AudioSource> Voices=new();
    /// <summary>
    /// Weak keys keep each cached cue alive only as long as its Attack, Projectile or Player.
    /// </summary>
    private static ConditionalWeakTable<Attack,Cue> Attacks=new();
    private static ConditionalWeakTable<Projectile,Cue> Projectiles=new();
    private static ConditionalWeakTable<Player,Rate> Rates=new();
    /// <summary>
    /// Thread-static, so each thread keeps its own chain of nested attack and impact scopes.
    /// </summary>
    [ThreadStatic]internal static Scope Current;[ThreadStatic]internal static ImpactScope CurrentImpact;
    private static int serial;private static float nextWarning;
    /// <summary>
    /// Logs at most one warning per 30 unscaled seconds; errors in between are dropped.
    /// </summary>
    internal static void Failure(Exception error){if(Time.unscaledTime<nextWarning)return;nextWarning=Time.unscaledTime+30;Plugin.LogWarning("Equipment audio skipped a cosmetic event: "+error.Message);}
    internal static Cue Capture(Player player,ItemDrop.ItemData item)
    {
        // Non-owned player copies get no cue here, so only the owner's client emits from its own
        // attacks.
        if(!player||!player.IsOwner()||item?.m_shared==null)return null;
        Core.Fateprint fate=ItemFate.Read(item);if(fate==null)return null;
        FateVisualStyle style=FateVisualStyle.FromFate(fate,item);if(!style.IsVisible)return null;
        // Two-handed weapons lower pitch to 0.94 and knives raise it to 1.07; the two-handed check
        // is tested first.
        float pitch=item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.TwoHandedWeapon?.94f:item.m_shared.m_skillType==Skills.SkillType.Knives?1.07f:1f;
        return new Cue{Player=player,Style=style,Seed=fate.CosmeticSeed,Serial=++serial,Pitch=pitch};
    }
    internal static Scope Begin(Attack attack,Humanoid owner,bool projectileBurst)
    {
        Scope frame=new(){Previous=Current,Attack=attack};Current=frame;
        if(owner is not Player player||!player.IsOwner())return frame;
        // A second Begin on the same Attack reuses its cached cue, so the swing flag already set
        // by Take stops a repeat.
        if(!Attacks.TryGetValue(attack,out Cue cue)){cue=Capture(player,attack.GetWeapon());if(cue==null)return frame;Attacks.Add(attack,cue);}
        // Projectile bursts skip the swing here; ProjectileReady emits it at the projectile's
        // position instead.
        frame.Cue=cue;if(!projectileBurst)Emit(cue,false,player.GetCenterPoint());
        return frame;
    }
    internal static void End(Scope frame){if(frame!=null)Current=frame.Previous;}
    internal static void ProjectileReady(Projectile projectile,Character owner,ItemDrop.ItemData item)
    {
        if(!projectile||owner is not Player player||!player.IsOwner())return;
        // A projectile created during another projectile's OnHit reuses that projectile's cue when
        // both belong to the same player.
        Cue cue=CurrentImpact?.Cue?.Player==player?CurrentImpact.Cue:null;
        if(cue==null)
        {
            cue=Current?.Cue;
            // The attack's cue is reused only for the weapon that attack holds; any other item
            // gets a fresh cue with its own flags.
            if(cue==null||cue.Player!=player||Current?.Attack.GetWeapon()!=item)cue=Capture(player,item);
        }
        // Removing first keeps Add from throwing when the same projectile is set up again.
        Projectiles.Remove(projectile);if(cue==null)return;Projectiles.Add(projectile,cue);
        Emit(cue,false,projectile.transform.position);
    }
    internal static void ProjectileImpact(Projectile projectile,Vector3 position){if(Projectiles.TryGetValue(projectile,out Cue cue))Emit(cue,true,position);}
    internal static ImpactScope BeginImpact(Projectile projectile,bool wasHit)
    {
        Projectiles.TryGetValue(projectile,out Cue cue);ImpactScope frame=new(){Previous=CurrentImpact,Cue=cue,WasHit=wasHit};
        CurrentImpact=frame;return frame;
    }
    internal static void EndImpact(ImpactScope frame){if(frame!=null)CurrentImpact=frame.Previous;}
    internal static void MeleeImpact(EffectList list,Vector3 position)
    {
        Scope frame=Current;Cue cue=frame?.Cue;if(cue==null)return;
        ItemDrop.ItemData.SharedData data=frame.Attack.GetWeapon()?.m_shared;
        // Only the attack's or its weapon's hit and terrain-hit effect lists count, so other
        // effects created during the attack make no sound.
        if(list==frame.Attack.m_hitEffect||list==frame.Attack.m_hitTerrainEffect||list==data?.m_hitEffect||list==data?.m_hitTerrainEffect)Emit(cue,true,position);
    }
    internal static bool Take(Cue cue,bool impact)
    {
        // The first call of each kind sets its flag and returns true; later calls of that kind
        // return false.
        if(impact?cue.Hit:cue.Swing)return false;
        if(impact)cue.Hit=true;else cue.Swing=true;return true;
    }
    private static void Emit(Cue cue,bool impact,Vector3 position)
    {
        // Take runs before the rate gate, so an event dropped by the gate still uses up the cue's
        // flag.
        if(!Take(cue,impact)||!cue.Player)return;
        Pulse(cue.Player,cue.Seed);
        if(!FateVisuals.Available)return;
        Rate rate=Rates.GetValue(cue.Player,_=>new Rate());
        // Example: a swing 0.10 s after the last one is dropped in normal mode (0.13 s gate); one
        // 0.20 s after is dropped only in reduced mode (0.30 s).
        float previous=impact?rate.Hit:rate.Swing;if(Time.unscaledTime-previous<(FateVisuals.Reduced?.30f:.13f))return;
        if(impact)rate.Hit=Time.unscaledTime;else rate.Swing=Time.unscaledTime;
        Play(cue.Style,position,impact,cue.Serial,cue.Pitch);
        EquipmentAudioNetwork.Send(cue,impact,position);
    }
    public static void Pulse(Player player,int cosmeticSeed)
    {
        if(!player||!FateVisuals.Available||FateVisuals.Reduced||FateVisuals.Intensity<=0)return;
        // Only glows whose Seed matches pulse, so separate styled items on one player react
        // separately.
        foreach(WeaponSurfaceGlow glow in player.GetComponentsInChildren<WeaponSurfaceGlow>())if(glow.Seed==cosmeticSeed)glow.Pulse();
    }
    internal static int[] Channels(FateVisualStyle style)=>AuthoredVfxAssets.DominantChannels(style);
    /// <summary>
    /// An index outside the composition's layers gives zero gain, which silences that layer.
    /// </summary>
    internal static float LayerGain(FateVisualStyle style,int index)=>index<0||index>=style.Composition.Layers.Count?0:(float)style.Composition.Layers[index].Weight;
    internal static bool Finite(Vector3 position)=>float.IsFinite(position.x)&&float.IsFinite(position.y)&&float.IsFinite(position.z);
    internal static void Play(FateVisualStyle style,Vector3 position,bool impact,int variation,float weaponPitch)
    {
        if(!Enabled||!FateVisuals.Available||Volume<=0||!float.IsFinite(Volume)||!style.IsVisible||!Finite(position))return;
        // Compares squared distances; sources farther than 28 units from the camera play nothing.
        Camera camera=Utils.GetMainCamera();if(!camera||(position-camera.transform.position).sqrMagnitude>AudibleDistance*AudibleDistance)return;
        int[] channels=Channels(style);if(channels.Length==0)return;
        AudioClip accepted=null;
        for(int layer=0;layer<channels.Length;layer++)
        {
            var samples=EquipmentNativeAudio.Resolve(channels[layer],impact);if(samples.Length==0)continue;
            // Masking the sign bit keeps the modulo non-negative; serial 7 with 3 samples picks
            // index 1. A layer that resolves to the clip just accepted is skipped rather than
            // doubled.
            int chosen=(variation&int.MaxValue)%samples.Length;var sample=samples[chosen];if(sample.Clip==accepted)continue;
            // When no voice is free, all remaining layers are dropped, not just this one.
            AudioSource audio=Voice();if(!audio)break;accepted=sample.Clip;
            audio.transform.position=position;
            audio.clip=sample.Clip;
            float strength=Mathf.Clamp01(style.ElementStrength(channels[layer]));
            // Example: Volume 0.35, layer weight 1, strength 0.5, a swing in normal mode at level
            // 1 gives 0.35 × 0.75 × 0.8 = 0.21.
            float gain=Mathf.Clamp01(Volume)*LayerGain(style,layer)*(.50f+.50f*strength)*(impact?1f:.80f)*(FateVisuals.Reduced?.6f:1)*sample.Level;
            audio.outputAudioMixerGroup=sample.Mixer;
            // Without a mixer group the game's SFX volume is applied here by hand; with a group,
            // that scaling is left to the mixer.
            audio.volume=gain*(sample.Mixer?1:Mathf.Clamp01(AudioMan.GetSFXVolume()));
            // The low three bits give a ±2.1% spread: 0 gives 0.979 and 7 gives 1.021.
            float authoredVariation=1+(((variation&7)-3.5f)*.006f);
            // Layers after the first are lowered 2%, and the result is clamped to the range 0.87
            // to 1.12.
            audio.pitch=Mathf.Clamp(weaponPitch*authoredVariation*(layer>0?.98f:1),.87f,1.12f);
            audio.Play();
        }
    }
    private static AudioSource Voice()
    {
        // Destroyed sources are pruned, and an idle source is reused before a new one is made;
        // with 12 sources all playing, the call returns null.
        Voices.RemoveAll(x=>!x);AudioSource reusable=Voices.FirstOrDefault(x=>!x.isPlaying);if(reusable)return reusable;
        if(Voices.Count>=MaximumVoices)return null;
        // Pooled sources survive scene loads; only Shutdown destroys them.
        GameObject owner=new("Weldero equipment audio");Object.DontDestroyOnLoad(owner);
        AudioSource source=owner.AddComponent<AudioSource>();
        // Fully 3D with linear rolloff that ends at the same 28-unit distance Play uses for
        // culling.
        source.playOnAwake=false;source.loop=false;source.spatialBlend=1;source.minDistance=2;source.maxDistance=AudibleDistance;
        source.rolloffMode=AudioRolloffMode.Linear;source.dopplerLevel=0;source.priority=160;source.reverbZoneMix=1;source.spread=0;
        Voices.Add(source);return source;
    }
    public static void WarmUp(){if(FateVisuals.Available)EquipmentNativeAudio.WarmUp();}
    public static void Shutdown()
    {
        foreach(AudioSource source in Voices)if(source){source.Stop();Object.Destroy(source.gameObject);}
        Voices.Clear();EquipmentNativeAudio.Reset();EquipmentAudioNetwork.Reset();
        // New weak tables drop every cached cue, and resetting serial restarts the variation
        // numbering.
        Attacks=new();Projectiles=new();Rates=new();Current=null;CurrentImpact=null;serial=0;
    }
}
