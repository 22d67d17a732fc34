/*
 * Adds shield and harpoon perks. Shield perks scale deflection force, give back part of a shield's
 * movement penalty, and cut stagger taken while blocking an enemy. A successful block also arms a
 * counterpoise bonus that the next qualifying melee hit consumes through StaggerBonus. Harpoon
 * perks depend on the throwing item's proof, which is recorded per projectile at launch, exposed
 * through thread-static fields while OnHit or DoAOE runs, copied onto the hit in Character.Damage,
 * and read back by BindTether when the harpoon effect attaches. Each thread-static scope saves the
 * previous value and restores it in a finalizer so that nested calls unwind correctly.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects
{
    internal static class GuardExpansionEffects
    {
        /// <summary>
        /// Counterpoise state per player: the shield that earned it, the Time.time when it lapses,
        /// and the stagger amount.
        /// </summary>
        internal sealed class Reply { internal ItemDrop.ItemData Shield; internal float Until, Amount; }
        internal sealed class Impact { internal Character Target; internal HitData Hit; }
        /// <summary>
        /// Set for the duration of Character.RPC_Damage so BindTether can see which hit caused the
        /// harpoon effect.
        /// </summary>
        [System.ThreadStatic] internal static Impact CurrentImpact;
        private static readonly ConditionalWeakTable<Player, Reply> Replies=new();
        /// <summary>
        /// Keyed by the status effect instance; holds its drain and break distance as first seen,
        /// so perk scaling never compounds.
        /// </summary>
        private static readonly ConditionalWeakTable<SE_Harpooned,TetherBaseline> Tethers=new();
        /// <summary>
        /// m_leftItem is read by reflection; EquippedShield returns it only when it is a shield and
        /// marked equipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LeftItem=AccessTools.Field(typeof(Humanoid),"m_leftItem");
        private sealed class TetherBaseline{internal float Drain,Break;}
        internal static Reply Get(Player player)=>Replies.GetOrCreateValue(player);
        /// <summary>
        /// A pending counterpoise is cancelled once its shield is no longer the equipped one.
        /// </summary>
        internal static void EquipmentChanged(Player player){var reply=Get(player);if(reply.Shield!=null&&EquippedShield(player)!=reply.Shield){reply.Shield=null;reply.Until=0;reply.Amount=0;}}
        internal static bool IsShield(ItemDrop.ItemData item)=>item?.m_shared?.m_itemType==ItemDrop.ItemData.ItemType.Shield;
        internal static ItemDrop.ItemData EquippedShield(Player player)=>LeftItem.GetValue(player) is ItemDrop.ItemData item&&IsShield(item)&&item.m_equipped?item:null;
        /// <summary>
        /// The perk is clamped to 0..150, so with a value of 50 a force of 40 becomes 60.
        /// </summary>
        internal static float Deflection(ItemDrop.ItemData item,float baseline)=>IsShield(item)?baseline*(1+Mathf.Clamp(EffectRuntime.Item(item,"deflecting_guard"),0,150)/100):baseline;
        /// <summary>
        /// Only a negative movement modifier is refunded: a shield at -0.1 with mobile_guard 50
        /// (capped at 75) gives back 0.05.
        /// </summary>
        internal static float MovementRefund(Player player){var item=EquippedShield(player);return item==null?0:Mathf.Max(0,-item.m_shared.m_movementModifier)*Mathf.Clamp(EffectRuntime.Item(item,"mobile_guard"),0,75)/100;}
        /// <summary>
        /// Applies only while the current block frame belongs to this player and uses a shield; the
        /// result is a percentage from 0 to 100.
        /// </summary>
        internal static float BlockCostPenalty(Player player){var frame=ArsenalPerks.Blocking;return frame?.Player==player&&IsShield(frame.Shield)?Mathf.Clamp(EffectRuntime.Item(frame.Shield,"strained_guard"),0,100):0;}
        /// <summary>
        /// Stagger is cut only during this player's shield block against an enemy; braced_guard 40
        /// turns 50 stagger damage into 30.
        /// </summary>
        internal static float BlockStagger(Character character,float damage){var frame=ArsenalPerks.Blocking;var attacker=frame?.Hit.GetAttacker();return frame==null||frame.Player!=character||!IsShield(frame.Shield)||!attacker||!CombatRuntime.Enemy(frame.Player,attacker)?damage:damage*(1-Mathf.Clamp(EffectRuntime.Item(frame.Shield,"braced_guard"),0,60)/100);}
        internal static void Blocked(ArsenalPerks.BlockFrame frame,Character attacker){
            // Only a block that absorbed damage from an enemy, on a hit that is not a proc, can
            // arm counterpoise.
            if(frame.Blocked<=0||!IsShield(frame.Shield)||!attacker||!CombatRuntime.Enemy(frame.Player,attacker)||CombatRuntime.Stamps.TryGetValue(frame.Hit,out var stamp)&&stamp.Proc)return;
            // The amount is clamped to 0..240 and stays available for 3 seconds, replacing any
            // earlier pending reply.
            var roll=EffectRuntime.Find(frame.Shield,"counterpoise");if(!EffectRuntime.Activate(frame.Player,roll))return;var reply=Get(frame.Player);reply.Shield=frame.Shield;reply.Amount=Mathf.Clamp(EffectRuntime.Value(roll,"amount"),0,240);reply.Until=Time.time+3;
        }
        internal static float StaggerBonus(CombatRuntime.ActionContext context,Character target,HitData hit){
            if(context.Player==null||context.Item==null||context.SuppressProcs||hit.m_ranged||!target||!CombatRuntime.Enemy(context.Player,target)||CombatRuntime.Stamps.TryGetValue(hit,out var stamp)&&stamp.Proc)return 0;
            var category=context.Item.Describe()?.Category;if(category!="melee"&&category!="axe"&&category!="pickaxe")return 0;
            // The reply must be unexpired and its shield must still be equipped.
            var reply=Get(context.Player);if(reply.Until<=Time.time||reply.Shield==null||EquippedShield(context.Player)!=reply.Shield)return 0;
            // Cleared on use, so one qualifying hit consumes the whole bonus.
            float result=reply.Amount;reply.Until=0;reply.Amount=0;reply.Shield=null;return result;
        }
        internal static void BindTether(SE_Harpooned effect,Character attacker){
            // The baseline is captured on the first call for this effect and restored on every
            // call, so repeated SetAttacker calls start from unmodified values.
            var baseline=Tethers.GetValue(effect,_=>new TetherBaseline{Drain=effect.m_staminaDrain,Break=effect.m_breakDistance});
            effect.m_staminaDrain=baseline.Drain;effect.m_breakDistance=baseline.Break;
            var impact=CurrentImpact;
            // Scaling applies only while this character's RPC_Damage is attaching the effect, and
            // only if the hit came from the same attacker and carries a stamp that is not a proc.
            if(impact==null||impact.Target!=effect.m_character||impact.Hit.GetAttacker()!=attacker||!CombatRuntime.Stamps.TryGetValue(impact.Hit,out var stamp)||stamp.Proc)return;
            var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(stamp.Prefab):null;
            var item=prefab?prefab.GetComponent<ItemDrop>()?.m_itemData:null;
            // The stamped prefab must be an item whose attack effect is a harpoon, and the hit
            // must carry that effect's hash.
            if(item?.m_shared.m_attackStatusEffect is not SE_Harpooned||impact.Hit.m_statusEffectHash!=item.m_shared.m_attackStatusEffect.name.GetStableHashCode())return;
            var proof=GatheringRuntime.Verified(stamp);if(proof==null)return;
            // tether_efficiency is capped at 60 and tether_slack at 100; with values of 30 and 50,
            // a drain of 10 becomes 7 and a break distance of 30 becomes 45.
            effect.m_staminaDrain*=1-Mathf.Clamp(ToolPerks.Value(proof,"tether_efficiency"),0,60)/100;
            effect.m_breakDistance*=1+Mathf.Clamp(ToolPerks.Value(proof,"tether_slack"),0,100)/100;
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData),"GetDeflectionForce",new[]{typeof(int)})] internal static class GuardDeflection {private static void Postfix(ItemDrop.ItemData __instance,ref float __result)=>__result=GuardExpansionEffects.Deflection(__instance,__result);}
    [HarmonyPatch(typeof(Player),"GetEquipmentMovementModifier")] internal static class GuardMovement {private static void Postfix(Player __instance,ref float __result)=>__result+=GuardExpansionEffects.MovementRefund(__instance);}
    [HarmonyPatch(typeof(Humanoid),"SetupEquipment")] internal static class GuardReplyEquipment {private static void Postfix(Humanoid __instance){if(__instance is Player player)GuardExpansionEffects.EquipmentChanged(player);}}
    [HarmonyPatch(typeof(Character),"AddStaggerDamage")] internal static class GuardBlockStagger {private static void Prefix(Character __instance,ref float damage)=>damage=GuardExpansionEffects.BlockStagger(__instance,damage);}
    [HarmonyPatch(typeof(SE_Harpooned),nameof(SE_Harpooned.SetAttacker))] internal static class GuardHarpoonAttach {private static void Prefix(SE_Harpooned __instance,Character attacker)=>GuardExpansionEffects.BindTether(__instance,attacker);}
    [HarmonyPatch(typeof(Character),"RPC_Damage")] internal static class GuardHarpoonImpact {
        /// <summary>
        /// The outer impact is saved as state and restored by the finalizer, even when damage
        /// throws.
        /// </summary>
        private static void Prefix(Character __instance,HitData hit,out GuardExpansionEffects.Impact __state){__state=GuardExpansionEffects.CurrentImpact;GuardExpansionEffects.CurrentImpact=new GuardExpansionEffects.Impact{Target=__instance,Hit=hit};}
        private static void Finalizer(GuardExpansionEffects.Impact __state)=>GuardExpansionEffects.CurrentImpact=__state;
    }
    internal static class GuardHarpoonProof {
        private sealed class Source{internal string Proof="";}
        private static readonly ConditionalWeakTable<Projectile,Source> Sources=new();
        [System.ThreadStatic] internal static string Current;
        [System.ThreadStatic] internal static Character Owner;
        internal static void Remember(Projectile projectile,ItemDrop.ItemData item){
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for the
            // projectile is removed first; items that are not harpoons leave no entry.
            Sources.Remove(projectile);
            if(item?.m_shared.m_attackStatusEffect is SE_Harpooned)Sources.Add(projectile,new Source{Proof=ToolPerks.Proof(item)});
        }
        internal static string For(Projectile projectile)=>Sources.TryGetValue(projectile,out var source)?source.Proof:null;
        internal static void Stamp(HitData hit){
            // Only hits from the owner of the projectile in scope are stamped.
            if(string.IsNullOrEmpty(Current)||Owner==null||hit.GetAttacker()!=Owner)return;
            // The proof holds four fields joined by the unit separator character. Split limited to
            // 4 keeps any further separators in the last field, and any other field count is
            // ignored.
            var fields=Current.Split('\u001f',4);if(fields.Length!=4)return;
            // A stamp already marked as a proc is left unchanged.
            var stamp=CombatRuntime.Stamps.GetOrCreateValue(hit);if(stamp.Proc)return;
            stamp.Prefab=fields[0];stamp.Issuer=fields[1];stamp.Signature=fields[2];stamp.FateJson=fields[3];
        }
    }
    [HarmonyPatch(typeof(Projectile),nameof(Projectile.Setup))] internal static class GuardHarpoonLaunch {private static void Postfix(Projectile __instance,ItemDrop.ItemData item)=>GuardHarpoonProof.Remember(__instance,item);}
    [HarmonyPatch] internal static class GuardHarpoonProjectileScope {
        private sealed class Scope{internal string Proof;internal Character Owner;}
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()=>new System.Reflection.MethodInfo[]{AccessTools.Method(typeof(Projectile),"OnHit"),AccessTools.Method(typeof(Projectile),"DoAOE")};
        private static void Prefix(Projectile __instance,Character ___m_owner,out Scope __state){
            // Current and Owner are switched to this projectile's proof and owner, and the outer
            // values are kept for the finalizer.
            __state=new Scope{Proof=GuardHarpoonProof.Current,Owner=GuardHarpoonProof.Owner};GuardHarpoonProof.Current=GuardHarpoonProof.For(__instance);GuardHarpoonProof.Owner=___m_owner;
        }
        private static void Finalizer(Scope __state){if(__state==null)return;GuardHarpoonProof.Current=__state.Proof;GuardHarpoonProof.Owner=__state.Owner;}
    }
    /// <summary>
    /// Last priority lets other Damage prefixes run first before the hit's stamp is filled from the
    /// projectile's proof.
    /// </summary>
    [HarmonyPatch(typeof(Character),"Damage")] internal static class GuardHarpoonStamp {[HarmonyPriority(Priority.Last)] private static void Prefix(HitData hit)=>GuardHarpoonProof.Stamp(hit);}
}
