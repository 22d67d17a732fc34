/*
 * Harmony patches that feed the game's attack, projectile, effect, player and session events into
 * EquipmentAudio. Melee, area and burst attacks wrap the original in a Scope opened by Prefix and
 * closed by Finalizer, and Projectile.OnHit does the same with an ImpactScope, so the scope chain
 * is restored even when the original throws. Projectile.Setup and EffectList.Create read those
 * scopes while they are open. Caught errors go to EquipmentAudio.Failure rather than to the game,
 * and ZNet shutdown clears all audio state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Weldero.Audio;

namespace Weldero.Audio;

[HarmonyPatch]
internal static class EquipmentMeleeAudioHook
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Attack),"DoMeleeAttack");yield return AccessTools.Method(typeof(Attack),"DoAreaAttack");}
    /// <summary>
    /// If Begin throws, Current is put back and an empty frame pointing at the saved scope is
    /// passed on, so End in the Finalizer restores that same value.
    /// </summary>
    static void Prefix(Attack __instance,Humanoid ___m_character,out EquipmentAudio.Scope __state){Weldero.Audio.EquipmentAudio.Scope previous=EquipmentAudio.Current;try{__state=EquipmentAudio.Begin(__instance,___m_character,false);}catch(Exception error){EquipmentAudio.Current=previous;__state=new(){Previous=previous};EquipmentAudio.Failure(error);}}
    /// <summary>
    /// Hands back the original exception unchanged, so the finalizer only pops the scope and never
    /// hides an error from the attack.
    /// </summary>
    static System.Exception Finalizer(System.Exception __exception,EquipmentAudio.Scope __state){EquipmentAudio.End(__state);return __exception;}
}
[HarmonyPatch(typeof(Attack),"FireProjectileBurst")]
internal static class EquipmentProjectileBurstAudioHook
{
    /// <summary>
    /// Passing true makes Begin skip the swing sound; ProjectileReady plays it for each launched
    /// projectile instead.
    /// </summary>
    static void Prefix(Attack __instance,Humanoid ___m_character,out EquipmentAudio.Scope __state){Weldero.Audio.EquipmentAudio.Scope previous=EquipmentAudio.Current;try{__state=EquipmentAudio.Begin(__instance,___m_character,true);}catch(Exception error){EquipmentAudio.Current=previous;__state=new(){Previous=previous};EquipmentAudio.Failure(error);}}
    static System.Exception Finalizer(System.Exception __exception,EquipmentAudio.Scope __state){EquipmentAudio.End(__state);return __exception;}
}
[HarmonyPatch(typeof(Projectile),"Setup")]
internal static class EquipmentProjectileAudioHook
{
    static void Postfix(Projectile __instance,Character owner,ItemDrop.ItemData item){try{EquipmentAudio.ProjectileReady(__instance,owner,item);}catch(Exception error){EquipmentAudio.Failure(error);}}
}
[HarmonyPatch(typeof(Projectile),"OnHit")]
internal static class EquipmentProjectileImpactAudioHook
{
    /// <summary>
    /// Records m_didHit before the original runs, so the postfix can compare it with the value
    /// afterward.
    /// </summary>
    private static void Prefix(Projectile __instance,bool ___m_didHit,out EquipmentAudio.ImpactScope __state){__state=EquipmentAudio.BeginImpact(__instance,___m_didHit);}
    /// <summary>
    /// Sounds an impact only on the call where m_didHit changes from false to true, so later OnHit
    /// calls on the same projectile stay silent.
    /// </summary>
    private static void Postfix(Projectile __instance,bool ___m_didHit,UnityEngine.Vector3 hitPoint,EquipmentAudio.ImpactScope __state)
    {try{if(!__state.WasHit&&___m_didHit)EquipmentAudio.ProjectileImpact(__instance,hitPoint);}catch(Exception error){EquipmentAudio.Failure(error);}}
    private static System.Exception Finalizer(System.Exception __exception,EquipmentAudio.ImpactScope __state){EquipmentAudio.EndImpact(__state);return __exception;}
}
[HarmonyPatch(typeof(EffectList),"Create")]
internal static class EquipmentNativeImpactAudioHook
{
    /// <summary>
    /// Effects created outside any attack scope are ignored without a lookup.
    /// </summary>
    static void Postfix(EffectList __instance,UnityEngine.Vector3 basePos){try{if(EquipmentAudio.Current!=null)EquipmentAudio.MeleeImpact(__instance,basePos);}catch(Exception error){EquipmentAudio.Failure(error);}}
}
[HarmonyPatch(typeof(Player),"Awake")]
internal static class EquipmentAudioNetworkHook
{
    static void Postfix(Player __instance){try{EquipmentAudioNetwork.Register(__instance);}catch(Exception error){EquipmentAudio.Failure(error);}}
}
[HarmonyPatch]
internal static class EquipmentAudioWarmUpHook
{
    /// <summary>
    /// Warm-up runs after either ObjectDB path that loads item data.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(ObjectDB),"Awake");yield return AccessTools.Method(typeof(ObjectDB),"CopyOtherDB");}
    static void Postfix(){try{EquipmentAudio.WarmUp();}catch(Exception error){EquipmentAudio.Failure(error);}}
}
[HarmonyPatch(typeof(ZNet),"Shutdown")]
internal static class EquipmentAudioSessionCleanupHook
{
    /// <summary>
    /// Runs before the network session stops, so pooled sources and cached cues from one session do
    /// not carry into the next.
    /// </summary>
    private static void Prefix(){EquipmentAudio.Shutdown();}
}
