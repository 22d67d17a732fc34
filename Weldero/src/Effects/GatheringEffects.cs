/*
 * Adds perk effects to chopping and mining. When a gathering tool damages a tree, log or rock,
 * GatheringOutgoing gives the hit a fresh token and the item's proof, may boost every sixth
 * stroke, and records the unboosted hit in GatheringRuntime.PendingHits. The peer that owns the
 * target accepts each token and area index once. While the original RPC runs, it publishes a
 * ResourceContext through GatheringRuntime.Current so ResourceYield can add material drops.
 * Afterwards it sends a work receipt back to the attacker if the target lost health, and
 * ResourceMagnet separately pulls listed resource drops in from beyond normal pickup range.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects
{
    [HarmonyPatch(typeof(Player), "Awake")] internal static class GatheringRpcRegistration {
        /// <summary>
        /// Registered on every Player instance, so a receipt RPC sent to a player's network view
        /// reaches GatheringRuntime.Receive together with the sending peer.
        /// </summary>
        private static void Postfix(Player __instance) { var player=__instance; var view=player.GetComponent<ZNetView>(); if(view&&view.IsValid()) view.Register<ZPackage>("Weldero.WorkReceipt",(sender,package)=>GatheringRuntime.Receive(player,sender,package)); }
    }
    [HarmonyPatch] internal static class GatheringOutgoing {
        /// <summary>
        /// Damage is the attacking side's entry point on these four resource types, before the hit
        /// travels to the owner as an RPC.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()=>new System.Type[]{typeof(TreeBase),typeof(TreeLog),typeof(MineRock),typeof(MineRock5)}.Select(t=>AccessTools.Method(t,"Damage"));
        private static void Prefix(Component __instance,HitData hit){
            // A hit that already carries a token was stamped earlier and is left as is rather than
            // given a second token.
            if(CombatRuntime.Stamps.TryGetValue(hit,out var stamp)&&stamp.Token.Length>0)return;
            // Only hits dealt by the player of the current combat action count; anything that is
            // part of a built Piece is skipped.
            var context=CombatRuntime.Current;if(context?.Player==null||context.Item==null||hit.GetAttacker()!=context.Player||__instance.GetComponentInParent<Piece>())return;
            if(context.Item.Read()==null||!(context.Item.Describe()?.Capabilities.Contains("gathering")is true))return;
            var target=__instance.GetComponent<ZNetView>();if(!target||!target.IsValid())return;
            // The token is a GUID in 32 hex digits and keys both the pending record and the
            // owner-side deduplication.
            stamp=CombatRuntime.Stamps.GetOrCreateValue(hit);stamp.Token=System.Guid.NewGuid().ToString("N");
            GatheringRuntime.CopyProof(stamp,context.Item);
            // The clone is taken before the veinbreaker boost, so the pending record keeps the
            // unboosted damage. The counter is only read here; a count of 5 makes this the sixth
            // stroke.
            var original=hit.Clone();var effect=EffectRuntime.Get(context.Player);effect.Counters.TryGetValue("gathering",out int strokes);
            // With a bonus of 25, chop and pickaxe damage are both multiplied by 1.25, and other
            // damage types are unchanged.
            if((strokes+1)%6==0){float bonus=EffectRuntime.Item(context.Item,"veinbreaker");hit.m_damage.m_chop*=1+bonus/100;hit.m_damage.m_pickaxe*=1+bonus/100;}
            // Pruning runs only above 1024 entries and removes those older than 30 seconds, so
            // younger entries can keep the table above that size.
            if(GatheringRuntime.PendingHits.Count>1024)foreach(var key in GatheringRuntime.PendingHits.Where(x=>Time.time-x.Value.Created>30).Select(x=>x.Key).ToArray())GatheringRuntime.PendingHits.Remove(key);
            GatheringRuntime.PendingHits[stamp.Token]=new GatheringRuntime.Pending{Player=context.Player,Item=context.Item,Hit=original,Target=target.GetZDO().m_uid,Owner=target.GetZDO().GetOwner(),Position=hit.m_point,Created=Time.time,Stamina=context.SpentStamina,WorkToken=context.WorkToken};
        }
    }
    [HarmonyPatch] internal static class GatheringOwner {
        private static readonly EffectEventDeduplicator Events=new(8192);
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(TreeBase),"RPC_Damage");yield return AccessTools.Method(typeof(TreeLog),"RPC_Damage");yield return AccessTools.Method(typeof(MineRock),"RPC_Hit");yield return AccessTools.Method(typeof(MineRock5),"RPC_Damage");}
        private static bool Prefix(Component __instance,HitData hit,object[] __args,out GatheringRuntime.ResourceContext __state){
            __state=null;
            // MineRock5 passes an area index among its arguments; for the other targets no int is
            // found and the index is 0.
            var target=__instance.GetComponent<ZNetView>();var areaIndex=__args.OfType<int>().FirstOrDefault();
            // Hits on non-owners or pieces, or hits without a token, run the original method with
            // no perk handling.
            if(!target||!target.IsValid()||!target.IsOwner()||__instance.GetComponentInParent<Piece>()||!CombatRuntime.Stamps.TryGetValue(hit,out var stamp)||stamp.Token.Length==0)return true;
            // The same token and area-index pair on one target is accepted once, so a repeated RPC
            // neither applies damage nor yields drops again.
            if(!Events.TryAccept(target.GetZDO().m_uid.ToString(),"resource",$"{stamp.Token}:{areaIndex}"))return false;
            // If the proof or a health reader is missing, the damage still applies, but no context
            // is set and no receipt follows.
            var proof=GatheringRuntime.Verified(stamp);if(proof==null)return true;
            var reader=GatheringRuntime.Health(__instance,__args);if(reader==null)return true;
            // Yield is the sum of the natures_favor and earths_bounty amounts, capped at
            // ResourceBonusPercent. Before records health so the finalizer can tell whether the
            // hit did work, and Previous keeps any outer context for nested calls.
            __state=new GatheringRuntime.ResourceContext{Previous=GatheringRuntime.Current,Yield=Mathf.Min((float)EffectRuntime.Limits.ResourceBonusPercent,EffectRuntime.Value(proof.Perks.FirstOrDefault(x=>x.Id=="natures_favor"&&EffectRuntime.IsImplemented(x)),"amount")+EffectRuntime.Value(proof.Perks.FirstOrDefault(x=>x.Id=="earths_bounty"&&EffectRuntime.IsImplemented(x)),"amount")),Health=reader,Before=reader(),Player=hit.GetAttacker() as Player,Stamp=stamp,Owner=target.GetZDO().GetOwner(),Target=target.GetZDO().m_uid};
            GatheringRuntime.Current=__state;return true;
        }
        /// <summary>
        /// Runs even when the original throws, so Current is restored to the outer context.
        /// </summary>
        private static void Finalizer(GatheringRuntime.ResourceContext __state,System.Exception __exception){
            if(__state==null)return;GatheringRuntime.Current=__state.Previous;
            // A receipt goes out only when nothing threw, the stamp is not a proc, and health fell
            // from a positive value.
            if(__exception!=null||__state.Stamp==null||__state.Stamp.Proc||__state.Player==null||__state.Health==null||__state.Health()>=__state.Before||__state.Before<=0)return;
            var player=__state.Player;var receipt=new ZPackage();receipt.Write(__state.Stamp.Token);receipt.Write(__state.Target);
            // The receipt is rebuilt from its bytes so Receive reads from the start; a remote
            // attacker gets it through the RPC registered in Player.Awake.
            if(player.IsOwner())GatheringRuntime.Receive(player,__state.Owner,new ZPackage(receipt.GetArray()));
            else player.GetComponent<ZNetView>().InvokeRPC("Weldero.WorkReceipt",receipt);
        }
    }
    [HarmonyPatch(typeof(DropTable),nameof(DropTable.GetDropList),new System.Type[]{})] internal static class ResourceYield {
        // Iterates a snapshot so that added copies are not multiplied again. With Yield 130, each
        // material drop gains one copy plus another decided by EffectRuntime.Chance(30);
        // non-material drops are untouched.
        private static void Postfix(ref List<GameObject> __result){var context=GatheringRuntime.Current;if(context==null||context.Yield<=0)return;foreach(var drop in __result.ToArray()){var item=drop.GetComponent<ItemDrop>();if(!item||item.m_itemData.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Material)continue;int whole=Mathf.FloorToInt(context.Yield/100);for(int i=0;i<whole;i++)__result.Add(drop);if(EffectRuntime.Chance(context.Yield-whole*100))__result.Add(drop);}}
    }
    [HarmonyPatch(typeof(Player),"AutoPickup")] internal static class ResourceMagnet {
        /// <summary>
        /// Shared by all players, it limits the scan to once every 0.25 seconds.
        /// </summary>
        private static float Next;
        private static readonly HashSet<string> Resources=new(new[]{"Wood","FineWood","RoundLog","YggdrasilWood","Stone","BlackMarble","CopperOre","TinOre","SilverOre","IronScrap","FlametalOre","FlametalOreNew","Obsidian","CopperScrap","Blackwood"},System.StringComparer.OrdinalIgnoreCase);
        private static void Postfix(Player __instance,bool ___m_enableAutoPickup){
            if(!___m_enableAutoPickup||!__instance.IsOwner()||Time.time<Next||__instance.IsTeleporting())return;Next=Time.time+0.25f;
            float magnet=EffectRuntime.Item(__instance.RightItem,"resource_magnet");if(magnet<=0)return;
            // With a pickup range of 2 and magnet 50, the scan radius is 3, centred one unit above
            // the player's feet.
            float range=__instance.m_autoPickupRange*(1+magnet/100);Vector3 center=__instance.transform.position+Vector3.up;
            foreach(var collider in Physics.OverlapSphere(center,range,LayerMask.GetMask("item"))){
                var drop=collider.attachedRigidbody?collider.attachedRigidbody.GetComponent<ItemDrop>():null;
                // Drops already within normal pickup range are left to the game's own auto-pickup.
                // Only listed resource prefabs are pulled, matched without regard to case.
                if(!drop||!drop.m_autoPickup||drop.IsPiece()||!Resources.Contains(drop.m_itemData.PrefabName())||drop.InTar()||Vector3.Distance(drop.transform.position,center)<=__instance.m_autoPickupRange)continue;
                // An unowned drop is asked for ownership and retried on a later scan. Each scan
                // moves a drop at most 3.75 units toward the player until it falls inside normal
                // pickup range.
                if(!drop.CanPickup(true)){drop.RequestOwn();continue;}if(!__instance.GetInventory().CanAddItem(drop.m_itemData)||__instance.GetInventory().GetTotalWeight()+drop.m_itemData.GetWeight()>__instance.GetMaxCarryWeight())continue;drop.transform.position=Vector3.MoveTowards(drop.transform.position,center,3.75f);
            }
        }
    }
}
