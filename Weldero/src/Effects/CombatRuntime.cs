/*
 * Adds weapon perks to Valheim combat and reports the real damage of each stamped hit back to the
 * attacker. When the local player attacks, a thread-static ActionContext is set; projectiles store
 * a copy of it and restore it when they hit. The outgoing Character.Damage prefix then tags the
 * HitData with a token, adds perk damage and records a Pending entry under that token. The stamp
 * travels with the hit through Serialize, Deserialize and Clone. The target's owner reports the
 * health damage over an RPC, and Receive checks that report against Pending before it fires
 * confirmed-hit and proc effects.
 */
using HarmonyLib;
using Weldero.Core;
using System;
using System.Linq;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Weldero.Effects
{
 internal static class CombatRuntime
 {
  /// <summary>
  /// Side data attached to one HitData. Proc marks damage that this code created itself, so that
  /// damage never sends a report of its own. Parts holds the damage contributions used by the
  /// telemetry code.
  /// </summary>
  internal sealed class Stamp
  {
   internal bool Proc;
   internal string Token="",FateJson="",Signature="",Issuer="",Prefab="";
   internal double ActualHealthDamage;
   internal List<DamageContribution> Parts=new List<DamageContribution>();
  }
  /// <summary>
  /// Attacker-side record of an unconfirmed hit, stored under its stamp token. Owner is the
  /// target's owner at the time of the hit; Receive accepts reports from that owner or from whoever
  /// owns the target now.
  /// </summary>
  internal sealed class Pending
  {
   internal Player Player; internal ItemDrop.ItemData Item; internal Character Target; internal ZDOID TargetId; internal Vector3 Position,ImpactPosition,ImpactDirection; internal Vector3? LaunchPosition; internal long Owner; internal float Created,SpentStamina; internal bool Echo,BloodstarUsed,Ranged; internal HitData.DamageTypes Composition; internal string CastToken="";
  }
  /// <summary>
  /// A weak table, so each stamp lives only as long as its HitData.
  /// </summary>
  internal static readonly ConditionalWeakTable<HitData,Stamp> Stamps=new ConditionalWeakTable<HitData,Stamp>();
  internal static readonly Dictionary<string,Pending> PendingHits=new Dictionary<string,Pending>();
  private static readonly EffectEventDeduplicator Received=new EffectEventDeduplicator(8192);
  /// <summary>
  /// Data about the action in progress. The Damage prefix reads it to learn which item and player
  /// caused a hit.
  /// </summary>
  internal sealed class ActionContext
  {
   internal ItemDrop.ItemData Item; internal Player Player; internal bool Echo,SuppressProcs; internal float Stamina,Eitr,SpentStamina; internal List<DamageContribution> Attribution; internal Vector3? LaunchPosition; internal string WorkToken="";
  }
  /// <summary>
  /// Each patch saves the previous value in its Prefix and puts it back in its Finalizer, so nested
  /// calls restore the outer context even if the original throws.
  /// </summary>
  [ThreadStatic] internal static ActionContext Current;
  /// <summary>
  /// Excludes the player itself, other players, tamed creatures and dead targets before asking
  /// BaseAI about faction hostility.
  /// </summary>
  internal static bool Enemy(Player player,Character target)
  {
   return target!=player&&!target.IsPlayer()&&!target.IsTamed()&&!target.IsDead()&&BaseAI.IsEnemy(player,target);
  }

  /// <summary>
  /// Deals extra damage from the player to an enemy. The hit is stamped Proc with a new token, so
  /// the Damage prefix leaves it alone and no report or further proc comes from it.
  /// </summary>
  internal static void SendProc(Player p,Character target,float damage,HitData.DamageType type,HitData.DamageTypes? composition=null,string sourceId="base")
  {
   if(target==null||damage<=0||!Enemy(p,target))return;
   HitData h=new HitData{m_point=target.GetCenterPoint(),m_dir=(target.transform.position-p.transform.position).normalized,m_dodgeable=true,m_blockable=true,m_ranged=true,m_hitType=HitData.HitType.PlayerHit};
   h.SetAttacker(p);
   // Spreads the proc amount over the damage mix of the hit that triggered it. For example, slash
   // 30 and fire 10 with damage 20 gives a factor of 20/40 = 0.5, so the proc deals slash 15 and
   // fire 5.
   if(composition!=null&&composition.Value.GetTotalDamage()>0)
   {
    h.m_damage=composition.Value; h.m_damage.m_chop=0; h.m_damage.m_pickaxe=0;
    h.m_damage.Modify(damage/h.m_damage.GetTotalDamage());
   }
   else
    switch(type)
    {
     case HitData.DamageType.Frost: h.m_damage.m_frost=damage; break;
     case HitData.DamageType.Lightning: h.m_damage.m_lightning=damage; break;
     default: h.m_damage.m_blunt=damage; break;
    }
   Stamp s=Stamps.GetOrCreateValue(h); s.Proc=true; s.Token=Guid.NewGuid().ToString("N");
   DamageTelemetry.TagProc(h,sourceId);
   target.Damage(h);
  }

  /// <summary>
  /// Runs on the attacker's client. It accepts a report only if every check passes: a Pending entry
  /// exists for the token, belongs to this player, is at most 30 s old and names the same target;
  /// the sender is the recorded owner or the target's current owner; and the reported damage is
  /// finite and positive.
  /// </summary>
  internal static void Receive(Player p,long sender,ZPackage package)
  {
   if(!p.IsOwner())return;
   string token=package.ReadString(); ZDOID id=package.ReadZDOID(); float actual=package.ReadSingle(); bool killed=package.ReadBool();
   Pending x; if(!PendingHits.TryGetValue(token,out x)||x.Player!=p||Time.time-x.Created>30||x.TargetId!=id||(sender!=x.Owner&&(!x.Target||sender!=x.Target.GetOwner()))||!float.IsFinite(actual)||actual<=0)return;
   // The token and target id are tracked together, so a repeated report is ignored even after the
   // Pending entry is gone.
   if(!Receipts.TryAccept(p.GetPlayerID().ToString(),"direct",token+id,false))return;
   PendingHits.Remove(token);
   CombatPerks.Confirmed(p,x.Item,x.TargetId,killed,x.BloodstarUsed,x.CastToken);
   ArsenalPerks.Confirmed(p,x,killed);
   MeleeExpansionEffects.Confirmed(p,x);
   RangedExpansionEffects.Confirmed(p,x,actual,killed);
   // The confirmed-hit handlers run before Execute and use the same Pending data.
   Execute(p,x.Item,x.Target,actual,x.Echo,x.Composition,x.Position,x.CastToken);
  }

  private static readonly EffectEventDeduplicator Receipts=new EffectEventDeduplicator(8192);
  /// <summary>
  /// Fires proc effects scaled by the confirmed damage. Each amount is a percentage; for example,
  /// 40 damage with amount 25 gives a 10-damage proc.
  /// </summary>
  private static void Execute(Player p,ItemDrop.ItemData item,Character target,float damage,bool echo,HitData.DamageTypes composition,Vector3 position,string castToken)
  {
   if(target&&(target.IsPlayer()||target.IsTamed()))return;
   EffectRuntime.HealCapped(p,damage*EffectRuntime.Value(EffectRuntime.Find(item,"fenrirs_hunger"),"amount")/100);
   // n decides the periodic perks. Thor's judgment is tried only when n is a multiple of 6 (n = 12
   // passes, 13 does not), and winter sovereign only when n is a multiple of 8. An n of 0 passes
   // both checks.
   int n=EffectRuntime.Count(p,"offensive_direct");

   RolledPerk stormspark=EffectRuntime.Find(item,"stormspark");
   // Chains to the single nearest other enemy within 8 units of the target's recorded position.
   // The original target is removed after sorting, so it can never be the one picked.
   if(EffectRuntime.Activate(p,stormspark))
    foreach(Character nearest in Character.GetAllCharacters().Where(c=>c&&Enemy(p,c)&&Vector3.Distance(c.transform.position,position)<=8).OrderBy(c=>Vector3.SqrMagnitude(c.transform.position-position)).Where(c=>c!=target).Take(1))
     SendProc(p,nearest,damage*EffectRuntime.Value(stormspark,"amount")/100,HitData.DamageType.Lightning,null,"stormspark");

   RolledPerk judgment=EffectRuntime.Find(item,"thors_judgment");
   if(n%6==0&&EffectRuntime.Activate(p,judgment))foreach(Character other in Character.GetAllCharacters().Where(c=>c&&Enemy(p,c)&&Vector3.Distance(c.transform.position,position)<=8).OrderBy(c=>Vector3.SqrMagnitude(c.transform.position-position)).Take(3))SendProc(p,other,damage*EffectRuntime.Value(judgment,"amount")/100,HitData.DamageType.Lightning,null,"thors_judgment");

   RolledPerk phantom=EffectRuntime.Find(item,"phantom_strike");
   if(phantom!=null&&EffectRuntime.Chance(EffectRuntime.Value(phantom,"chance"))&&EffectRuntime.Activate(p,phantom))SendProc(p,target,damage*EffectRuntime.Value(phantom,"amount")/100,HitData.DamageType.Blunt,composition,"phantom_strike");

   RolledPerk winter=EffectRuntime.Find(item,"winter_sovereign");
   // Hits every enemy within 5 units, the original target included.
   if(n%8==0&&EffectRuntime.Activate(p,winter))foreach(Character victim in Character.GetAllCharacters().Where(c=>c&&Enemy(p,c)&&Vector3.Distance(c.transform.position,position)<=5).OrderBy(c=>Vector3.SqrMagnitude(c.transform.position-position)))SendProc(p,victim,damage*EffectRuntime.Value(winter,"amount")/100,HitData.DamageType.Frost,null,"winter_sovereign");

   RolledPerk echoPerk=EffectRuntime.Find(item,"runic_echo");
   // All hits from one cast share one activation result for runic echo. The first hit decides it,
   // and later hits with the same cast token reuse that result.
   if(echo&&echoPerk!=null&&castToken.Length>0)
   {
    EffectRuntime.State state=EffectRuntime.Get(p); bool allowed;
    if(!state.EchoCasts.TryGetValue(castToken,out allowed))
    {
     allowed=EffectRuntime.Activate(p,echoPerk);
     state.EchoCasts[castToken]=allowed; state.EchoOrder.Enqueue(castToken);
     while(state.EchoOrder.Count>128)state.EchoCasts.Remove(state.EchoOrder.Dequeue());
    }
    if(allowed)
     SendProc(p,target,damage*EffectRuntime.Value(echoPerk,"amount")/100,HitData.DamageType.Blunt,composition,"runic_echo");
   }
  }
 }

 [HarmonyPatch(typeof(Player),"Awake")] static class CombatRpcRegistration
 {
  static void Postfix(Player __instance)
  {
   Player p=__instance; ZNetView view=p.GetComponent<ZNetView>();
   // The closure captures this Player, so reports sent to its view reach Receive for that player.
   if(view&&view.IsValid())view.Register<ZPackage>("Weldero.ActualDamage",(sender,pkg)=>CombatRuntime.Receive(p,sender,pkg));
  }
 }

 [HarmonyPatch(typeof(HitData),"Serialize")] static class HitStampWrite
 {
  static void Postfix(HitData __instance,ref ZPackage pkg)
  {
   // Writes empty values when the hit has no stamp, so every serialized hit carries the same
   // fields. The fields must stay in the order that HitStampRead reads them.
   CombatRuntime.Stamps.TryGetValue(__instance,out CombatRuntime.Stamp s);pkg.Write(s?.Token??"");pkg.Write(s?.Proc??false);pkg.Write(s?.FateJson??"");pkg.Write(s?.Signature??"");pkg.Write(s?.Issuer??"");pkg.Write(s?.Prefab??"");
   DamageTelemetry.Write(__instance,pkg);
  }
 }
 [HarmonyPatch(typeof(HitData),"Deserialize")] static class HitStampRead
 {
  static void Postfix(HitData __instance,ref ZPackage pkg)
  {
   // Each received hit gets a stamp, empty or not, read in the same order as HitStampWrite.
   CombatRuntime.Stamp s=CombatRuntime.Stamps.GetOrCreateValue(__instance);s.Token=pkg.ReadString();s.Proc=pkg.ReadBool();s.FateJson=pkg.ReadString();s.Signature=pkg.ReadString();s.Issuer=pkg.ReadString();s.Prefab=pkg.ReadString();
   DamageTelemetry.Read(__instance,pkg);
  }
 }
 [HarmonyPatch(typeof(HitData),"Clone")] static class HitStampClone
 {
  static void Postfix(HitData __instance,HitData __result)
  {
   if(CombatRuntime.Stamps.TryGetValue(__instance,out CombatRuntime.Stamp old))
   {
    CombatRuntime.Stamp copy=CombatRuntime.Stamps.GetOrCreateValue(__result);
    copy.Token=old.Token;copy.Proc=old.Proc;copy.FateJson=old.FateJson;copy.Signature=old.Signature;
    copy.Issuer=old.Issuer;copy.Prefab=old.Prefab;
    // Parts are deep-copied so the clone and the source can change independently.
    // ActualHealthDamage is not copied.
    copy.Parts=old.Parts.Select(x=>x.Copy()).ToList();
   }
  }
 }

 [HarmonyPatch(typeof(Attack),"OnAttackTrigger")] static class ManualAction
 {
  /// <summary>
  /// Sets a context only for the local owner's player. Otherwise the saved value comes back
  /// unchanged in the Finalizer.
  /// </summary>
  static void Prefix(Attack __instance,Humanoid ___m_character,out CombatRuntime.ActionContext __state)
  {
   __state=CombatRuntime.Current; ItemDrop.ItemData weapon=__instance.GetWeapon();
   if(!(___m_character is Player p)||!p.IsOwner())return;
   CombatRuntime.Current=new CombatRuntime.ActionContext{Item=weapon,Player=p,Echo=SpellEffects.EchoFor(__instance),
    Stamina=p.GetStamina(),Eitr=p.GetEitr(),SpentStamina=SpellEffects.StaminaFor(__instance),WorkToken=SpellEffects.WorkTokenFor(__instance)};
  }
  static void Finalizer(CombatRuntime.ActionContext __state){CombatRuntime.Current=__state;}
 }

 [HarmonyPatch] static class ProjectileAction
 {
  private static readonly ConditionalWeakTable<Projectile,Meta> MetaData=new ConditionalWeakTable<Projectile,Meta>();
  private sealed class Meta{internal bool Echo;internal List<DamageContribution> Parts;internal Vector3 Launch;internal string WorkToken="";}
  /// <summary>
  /// One Prefix and Finalizer pair wraps both the direct hit and the area-of-effect path.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods()
  {
   yield return AccessTools.Method(typeof(Projectile),"OnHit");
   yield return AccessTools.Method(typeof(Projectile),"DoAOE");
  }
  static void Prefix(Projectile __instance,ItemDrop.ItemData ___m_weapon,Character ___m_owner,out CombatRuntime.ActionContext __state)
  {
   __state=CombatRuntime.Current;
   if(___m_owner is Player p&&p.IsOwner())
   {
    MetaData.TryGetValue(__instance,out Meta m);
    // When Setup never stored meta for this projectile, the context has no echo, no work token and
    // no attribution, and LaunchPosition is null.
    CombatRuntime.Current=new CombatRuntime.ActionContext{Item=___m_weapon,Player=p,Echo=m?.Echo??false,WorkToken=m?.WorkToken??"",Attribution=m?.Parts,LaunchPosition=m?.Launch};
   }
  }
  static void Finalizer(CombatRuntime.ActionContext __state){CombatRuntime.Current=__state;}
  /// <summary>
  /// Called from the Setup postfix while the launching attack's context is still current. It stores
  /// echo, work token and launch position for later hits; the projectile's own position is the
  /// fallback launch point.
  /// </summary>
  internal static void Remember(Projectile projectile,HitData hit,ItemDrop.ItemData item)
  {
   Meta m=MetaData.GetOrCreateValue(projectile); m.Echo=CombatRuntime.Current?.Echo??false; m.WorkToken=CombatRuntime.Current?.WorkToken??""; m.Launch=CombatRuntime.Current?.LaunchPosition??projectile.transform.position;
   if(hit!=null)
   {
    DamageTelemetry.Attach(hit,item,null);
    m.Parts=CombatRuntime.Stamps.GetOrCreateValue(hit).Parts.Select(x=>x.Copy()).ToList();
   }
  }
 }
 [HarmonyPatch(typeof(Projectile),"Setup")] static class ProjectileRemember
 {
  static void Postfix(Projectile __instance,HitData hitData,ItemDrop.ItemData item){ProjectileAction.Remember(__instance,hitData,item);}
 }

 [HarmonyPatch(typeof(Character),"Damage")] static class OutgoingDamage
 {
  /// <summary>
  /// Runs on the attacker's side before damage is sent.
  /// </summary>
  static void Prefix(Character __instance,HitData hit)
  {
   // Hits that already have a token, such as procs or hits processed earlier, are left unchanged.
   if(CombatRuntime.Stamps.TryGetValue(hit,out CombatRuntime.Stamp stamp)&&!string.IsNullOrEmpty(stamp.Token))return;
   CombatRuntime.ActionContext context=CombatRuntime.Current;
   if(context?.Player==null||context.Item==null||hit.GetAttacker()!=context.Player||!CombatRuntime.Enemy(context.Player,__instance))return;
   Player p=context.Player;ItemDrop.ItemData item=context.Item;
   stamp=CombatRuntime.Stamps.GetOrCreateValue(hit);
   if(context.Attribution!=null){stamp.Parts=context.Attribution.Select(x=>x.Copy()).ToList();DamageTelemetry.Synchronize(hit);}
   else DamageTelemetry.Attach(hit,item,null);
   // Attribution is still attached to suppressed actions, but they get no token, no perk bonus and
   // no Pending entry, so they never produce a report.
   if(context.SuppressProcs)return;
   stamp.Token=Guid.NewGuid().ToString("N"); float add=0;
   // Collects each perk's flat bonus into add and records it per perk for attribution. The total
   // is added to the hit together with the arsenal bonus.
   Action<string,float> contribution=(id,amount)=>{add+=amount;ArsenalPerks.AddDirectContribution(hit,id,amount);};
   MeleeExpansionEffects.Outgoing(context,__instance,hit);
   if(__instance.IsStaggering())contribution("punishing_blows",EffectRuntime.Item(item,"punishing_blows"));
   if(__instance.GetHealthPercentage()<0.2f)contribution("executioner",EffectRuntime.Item(item,"executioner"));
   RolledPerk fatebreaker=EffectRuntime.Find(item,"fatebreaker");
   if(__instance.GetHealthPercentage()<0.3f&&EffectRuntime.Activate(p,fatebreaker))contribution("fatebreaker",EffectRuntime.Value(fatebreaker,__instance.IsBoss()?"boss":"amount"));
   var state=EffectRuntime.Get(p);
   if(!hit.m_ranged&&state.WrathUntil>Time.time){contribution("guardians_wrath",state.Wrath);state.WrathUntil=0;}
   bool usedBloodstar=CombatPerks.Apply(context,__instance,hit,contribution);
   var before=hit.m_damage;float arsenal=ArsenalPerks.Apply(context,__instance,hit);ArsenalPerks.AddDirectDamage(ref hit.m_damage,before,add+arsenal);
   hit.m_staggerMultiplier*=EffectRuntime.Multiplier(EffectRuntime.Item(item,"crushing_force")+ArsenalPerks.StaggerBonus(context,hit)+GuardExpansionEffects.StaggerBonus(context,__instance,hit),float.PositiveInfinity);
   // Pruning starts only above 2048 entries and removes only entries older than 30 s, so the count
   // can stay above 2048 while all entries are young.
   if(CombatRuntime.PendingHits.Count>2048)foreach(string k in CombatRuntime.PendingHits.Where(x=>Time.time-x.Value.Created>30).Select(x=>x.Key).ToArray())CombatRuntime.PendingHits.Remove(k);
   // Composition stores the final damage mix, with all bonuses included, so later procs can use
   // it.
   CombatRuntime.PendingHits[stamp.Token]=new CombatRuntime.Pending{Player=p,Item=item,Target=__instance,TargetId=__instance.GetZDOID(),Position=__instance.transform.position,LaunchPosition=context.LaunchPosition,ImpactPosition=hit.m_point,ImpactDirection=hit.m_dir,Owner=__instance.GetOwner(),Created=Time.time,Echo=context.Echo,BloodstarUsed=usedBloodstar,CastToken=context.WorkToken,SpentStamina=context.SpentStamina,Ranged=hit.m_ranged,Composition=hit.m_damage};
  }
 }

 [HarmonyPatch(typeof(Character),"RPC_Damage")] static class ActualDamageReceipt
 {
  static readonly EffectEventDeduplicator Events=new EffectEventDeduplicator(8192);
  /// <summary>
  /// Runs on the target's owner. __state is the health before the hit, or -1 when the Postfix
  /// should do nothing. A token already seen for this target skips the original method, so a hit
  /// that arrives twice does no damage twice.
  /// </summary>
  static bool Prefix(Character __instance,HitData hit,out float __state)
  {
   __state=-1;
   if(!__instance.IsOwner())return true;
   if(CombatRuntime.Stamps.TryGetValue(hit,out CombatRuntime.Stamp stamp)&&stamp.Token.Length>0)
    if(!Events.TryAccept(__instance.GetZDOID().ToString(),"damage",stamp.Token,false))return false;
   // Cleared before the original runs. If it is still zero or below afterwards, no report is sent.
   if(stamp!=null)stamp.ActualHealthDamage=0;
   __state=__instance.GetHealth();return true;
  }
  static void Postfix(Character __instance,HitData hit,float __state,bool __runOriginal)
  {
   if(!__runOriginal||__state<0||!__instance.IsOwner()||!CombatRuntime.Stamps.TryGetValue(hit,out CombatRuntime.Stamp s))return;
   // Procs and untagged hits are never reported, so a proc cannot start another round of procs.
   float actual=(float)s.ActualHealthDamage; if(actual<=0||!(hit.GetAttacker() is Player p)||s.Proc||s.Token.Length==0)return;
   ZPackage package=new ZPackage();package.Write(s.Token);package.Write(__instance.GetZDOID());package.Write(actual);package.Write(__instance.GetHealth()<=0);
   // A local attacker gets a fresh package built from the bytes, so reading starts at the
   // beginning. The target's owner is passed as sender so that the owner check in Receive passes.
   if(p.IsOwner())CombatRuntime.Receive(p,__instance.GetOwner(),new ZPackage(package.GetArray()));
   else p.GetComponent<ZNetView>().InvokeRPC("Weldero.ActualDamage",package);
  }
 }
 [HarmonyPatch(typeof(Character),"ApplyDamage")] static class IncomingDamage
 {
  /// <summary>
  /// Applies defensive perks to damage the local player takes. Returning false cancels the hit.
  /// </summary>
  static bool Prefix(Character __instance,HitData hit,out float __state)
  {
   __state=__instance.GetHealth();
   if(!(__instance is Player p)||!p.IsOwner())return true;
   var s=EffectRuntime.Get(p);
   if(s.ProtectedUntil>Time.time)return false;
   float Ward(string element)=>EffectRuntime.Sum(p,"ward_"+element)+(s.ResolveUntil>Time.time?s.Resolve:0);
   // The physical types add vulnerable; each ward is capped at the damage-reduction limit. For
   // example, a ward of 80 with a limit of 60 counts as 60.
   float Hit(float damage,string element,bool physical=false)=>damage*EffectRuntime.Multiplier((physical?EffectRuntime.Sum(p,"vulnerable"):0)-Mathf.Min((float)EffectRuntime.Limits.DamageReductionPercent,Ward(element)),float.PositiveInfinity);
   var d=hit.m_damage;
   d.m_blunt=Hit(d.m_blunt,"blunt",true);d.m_slash=Hit(d.m_slash,"slash",true);d.m_pierce=Hit(d.m_pierce,"pierce",true);
   d.m_fire=Hit(d.m_fire,"fire");d.m_frost=Hit(d.m_frost,"frost");d.m_lightning=Hit(d.m_lightning,"lightning");d.m_poison=Hit(d.m_poison,"poison");d.m_spirit=Hit(d.m_spirit,"spirit");d.m_damage=Hit(d.m_damage,"");
   hit.m_damage=d;
   // Foothold and undying tenacity reduce stagger only, with the same cap.
   float defence=(s.FootholdUntil>Time.time?s.Foothold:0)+(p.GetHealthPercentage()<0.3f?EffectRuntime.Value(EffectRuntime.Strongest(p,"undying_tenacity"),"amount"):0);
   hit.m_staggerMultiplier*=EffectRuntime.Multiplier(-Mathf.Min((float)EffectRuntime.Limits.DamageReductionPercent,defence),float.PositiveInfinity);
   float total=hit.GetTotalDamage()*Game.m_localDamgeTakenRate;
   // For example, 50 incoming damage against a 20 barrier absorbs 20, scales the damage by 30/50 =
   // 0.6 and leaves 30.
   if(s.BarrierUntil>Time.time&&s.Barrier>0&&total>0)
   {float absorbed=Mathf.Min(total,s.Barrier);s.Barrier-=absorbed;hit.m_damage.Modify((total-absorbed)/total);total-=absorbed;}
   // Lethal damage can trigger Einherjar's return. With amount 25 and max health 200, health is
   // set to 50, the hit is cancelled and 2 s of protection follow.
   if(total>=p.GetHealth()&&p.GetHealth()>0)
   {
    RolledPerk einherjar=EffectRuntime.Strongest(p,"einherjars_return");
    if(EffectRuntime.Activate(p,einherjar))
    {p.SetHealth(p.GetMaxHealth()*EffectRuntime.Value(einherjar,"amount")/100);s.ProtectedUntil=Time.time+2;return false;}
   }
   return true;
  }
  static void Postfix(Character __instance,float __state)
  {
   if(__instance is Player p&&p.IsOwner())
   {
    DamageTelemetry.DamageFrame damage=DamageTelemetry.CurrentDamage;
    // Prefers the telemetry frame's actual damage when it belongs to this player. Otherwise it
    // uses the health drop, which is never negative.
    EffectRuntime.AfterDamage(p,damage?.Target==p?(float)damage.Actual:Mathf.Max(0,__state-p.GetHealth()));
   }
  }
 }

 [HarmonyPatch(typeof(Character),"ApplyPushback",new Type[]{typeof(Vector3),typeof(float)})] static class KnockbackStats
 {
  static void Prefix(Character __instance,ref float pushForce)
  {
   // Unbalanced increases pushback; firm grip reduces it, but only while blocking.
   if(__instance is Player p)pushForce*=EffectRuntime.Multiplier(EffectRuntime.Sum(p,"unbalanced")-(p.IsBlocking()?EffectRuntime.Sum(p,"firm_grip"):0),float.PositiveInfinity);
  }
 }
}
