/*
 * Shows fate visuals on items placed on item stands and armor stands, driven by Harmony postfixes
 * on the game's visual-update methods. Each postfix calls Bind, which puts a StandFateVisuals
 * component on the stand, records the stand's network view and refreshes it at once. After that,
 * LateUpdate refreshes every half second of unscaled time. A refresh reads item data from the
 * stand's ZDO only when the stored item hash matches the visible model, rebuilding the ItemData
 * through a per-slot byte cache. It then applies or clears glows on each model, and disabling,
 * destroying or Shutdown clears them again.
 */
using HarmonyLib;
using Weldero.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Weldero.Visuals {
[HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
internal static class ItemStandFateVisualPatch {
    /// <summary>
    /// The triple-underscore parameters are Harmony's injection of the stand's private fields with
    /// those names.
    /// </summary>
    private static void Postfix(ItemStand __instance,ZNetView ___m_nview,GameObject ___m_visualItem,int ___m_visualHash){
        StandFateVisuals.Bind(__instance,___m_nview,___m_visualItem,___m_visualHash);
    }
}
[HarmonyPatch(typeof(ArmorStand), "SetVisualItem")]
internal static class ArmorStandFateVisualPatch {
    private static void Postfix(ArmorStand __instance,ZNetView ___m_nview){ StandFateVisuals.Bind(__instance,___m_nview); }
}
// Backstop for armor-stand changes: Valheim calls this after its visible
// equipment model has changed.
[HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
internal static class ArmorStandEquipmentFateVisualPatch {
    private static void Postfix(VisEquipment __instance){
        // Runs for every VisEquipment update, so anything that is not an armor stand returns
        // early.
        if(!__instance.m_isArmorStand||!FateVisuals.Available)return;
        var stand=__instance.GetComponentInParent<ArmorStand>();
        var view=stand?(stand.m_netViewOverride?stand.m_netViewOverride:stand.GetComponent<ZNetView>()):null;
        // force is false here, so these frequent calls refresh only when the half-second throttle
        // has elapsed.
        if(view)StandFateVisuals.Bind(stand,view,false);
    }
}
public sealed class StandFateVisuals : MonoBehaviour {
    /// <summary>
    /// Tracks every bound component so Shutdown can reach them; entries leave in OnDestroy.
    /// </summary>
    private static readonly HashSet<StandFateVisuals> Live=new();
    private sealed class SavedItem {
        private int hash;private byte[] bytes;private ItemDrop.ItemData item;
        /// <summary>
        /// Cached per slot index: when the prefab hash and the byte contents match the previous
        /// call, the previous result is returned without parsing. index -1 reads the single
        /// item-stand key, and any other index reads "&lt;index&gt;_itemData".
        /// </summary>
        internal ItemDrop.ItemData Read(ZDO zdo,int prefabHash,int index){
            if(!ObjectDB.instance)return null;
            byte[] current=zdo.GetByteArray(index<0?ZDOVars.s_itemData:
                StringExtensionMethods.GetStableHashCode(index+"_itemData"),null);
            if(hash==prefabHash&&(bytes==current||
                (bytes!=null&&current!=null&&bytes.AsSpan().SequenceEqual(current))))return item;
            // The cache is updated before validation, so data that fails to parse yields null
            // until the bytes change, without being parsed again.
            hash=prefabHash;bytes=current;item=null;
            // ZDO data is hostile/untrusted: validate its fixed header before
            // even inspecting it, and require a real ItemDrop prefab below.
            if(prefabHash==0||current==null||current.Length<3||current.Length>1_048_576)return null;
            var prefab=ObjectDB.instance.GetItemPrefab(prefabHash);
            var drop=prefab?prefab.GetComponent<ItemDrop>():null;
            // Resetting the hash makes the next call retry the lookup instead of returning the
            // cached null.
            if(!drop){hash=0;bytes=null;return null;}
            try{
                // Works on a clone of the prefab's item data so loading from the ZDO never changes
                // the prefab's own data.
                var clone=drop.m_itemData.Clone();clone.m_dropPrefab=prefab;
                ItemDrop.LoadFromZDO(clone,zdo,index);item=clone;
            }catch(Exception){item=null;}
            return item;
        }
    }
    private readonly Dictionary<int,SavedItem> records=new();
    private ItemStand itemStand;private ArmorStand armorStand;private ZNetView view;private GameObject itemModel;
    private int itemHash;private float nextRefresh;
    internal static void Bind(ItemStand stand,ZNetView nativeView,GameObject model,int hash){
        if(!stand||!nativeView||!nativeView.IsValid()||!FateVisuals.Available)return;
        var binding=stand.GetComponent<StandFateVisuals>()??stand.gameObject.AddComponent<StandFateVisuals>();
        // A stand that now shows a different model has its glow removed from the old one first.
        if(binding.itemModel&&binding.itemModel!=model)Clear(binding.itemModel);
        binding.itemStand=stand;binding.armorStand=null;binding.view=nativeView;binding.itemModel=model;
        // Hash 0 also represents an empty stand; never reveal a different item's
        // retained ZDO data merely because a late visual notification has v=0.
        binding.itemHash=hash;Live.Add(binding);binding.RefreshNow();
    }
    /// <summary>
    /// force defaults to true; passing false lets the call skip the refresh until nextRefresh.
    /// </summary>
    internal static void Bind(ArmorStand stand,ZNetView nativeView,bool force=true){
        if(!stand||!nativeView||!nativeView.IsValid()||!FateVisuals.Available)return;
        var binding=stand.GetComponent<StandFateVisuals>()??stand.gameObject.AddComponent<StandFateVisuals>();
        binding.armorStand=stand;binding.itemStand=null;binding.view=nativeView;
        Live.Add(binding);if(force||Time.unscaledTime>=binding.nextRefresh)binding.RefreshNow();
    }
    private ItemDrop.ItemData Read(int index,int hash){
        if(!view||!view.IsValid())return null;
        if(!records.TryGetValue(index,out var saved))records[index]=saved=new SavedItem();
        return saved.Read(view.GetZDO(),hash,index);
    }
    public void RefreshNow(){
        // Scheduled first, so even the early returns below hold the next periodic refresh back by
        // half a second.
        nextRefresh=Time.unscaledTime+.5f;
        if(!FateVisuals.Available||!view||!view.IsValid()){ClearVisuals();return;}
        if(itemStand){
            if(!itemModel)return;
            // Example: the model was bound with hash H and the ZDO says H, so data is read; if the
            // ZDO says 0 or another hash, the glow is cleared instead.
            int byHash=view.GetZDO().GetInt(ZDOVars.s_item,0);
            // Do not infer an item from the -1 slot index when the hashes
            // differ. Different prefabs can have incompatible item data.
            if(byHash==0||byHash!=itemHash){Clear(itemModel);return;}
            var item=Read(-1,byHash);
            var fate=ItemFate.Read(item);
            var style=FateVisualStyle.FromFate(fate,item);
            if(item==null||!style.IsVisible){Clear(itemModel);return;}
            // Stamps the model with the item it now represents.
            var identity=itemModel.GetComponent<FateVisualModelIdentity>()?? itemModel.AddComponent<FateVisualModelIdentity>();
            identity.PrefabHash=byHash;identity.Quality=item.m_quality;identity.Variant=item.m_variant;
            if(Classification.Describe(item)?.Capabilities.Contains("worn")==true){
                // One effect only: worn equipment must stay anchored to its body.
                itemModel.GetComponent<WeaponSurfaceGlow>()?.ClearSurface();
                var glow=FateVisuals.Attach(itemModel,fate.Rank,fate.CosmeticSeed,true,false,style,false);
                // If Attach returns nothing, the method returns with no glow at all rather than
                // falling back to a surface glow.
                if(glow){glow.FollowSurfaces(EquipmentVfxGeometry.Discover(itemModel.transform,8),null,true);return;}
            } else WeaponSurfaceGlow.Attach(itemModel,fate.Rank,fate.CosmeticSeed,style);
            return;
        }
        if(!armorStand||!armorStand.m_visEquipment)return;
        var vis=armorStand.m_visEquipment;
        var equipment=vis.GetComponent<FateEquipmentAnchors>()??vis.gameObject.AddComponent<FateEquipmentAnchors>();
        // Model index 7 is skipped, and no VisSlot maps to it in Target.
        for(int index=0;index<EquipmentFateVisualPatch.Models.Length;++index){
            if(index==7)continue;
            int bySlot=-1,byHash=0;
            int native=EquipmentFateVisualPatch.ModelHashes[index]?.GetValue(vis) is int hashValue?hashValue:0;
            // A slot is accepted only when it maps to this model index, its visual hash equals the
            // model's, and its ZDO item hash agrees; if several match, the last one wins.
            if(native!=0)for(int i=0;i<armorStand.m_slots.Count;++i){
                var slot=armorStand.m_slots[i];
                if(Target(slot.m_slot)==index&&slot.m_visualHash==native){
                    int itemHash=view.GetZDO().GetInt(
                        StringExtensionMethods.GetStableHashCode(i+"_item"),0);
                    // Visual model and item ZDO data can arrive independently.
                    // Treat mismatched hashes as unresolved, not as permission
                    // to borrow slot i's item from another prefab.
                    if(itemHash==native){bySlot=i;byHash=itemHash;}
                }
            }
            var item=bySlot>=0?Read(bySlot,byHash):null;
            var fate=ItemFate.Read(item);var style=FateVisualStyle.FromFate(fate,item);
            var model=EquipmentFateVisualPatch.Models[index]?.GetValue(vis);
            // Indices 2 to 6 go through the equipment anchors, and index 6 uses the "accessory"
            // slot name. The model may be a single object or a collection.
            if(index>=2&&index<8){
                equipment.Apply(index==6?"accessory":PublishEquipmentFate.Slots[index],
                    fate?.Rank??0,fate?.CosmeticSeed??0,style,null,false,
                    model is GameObject one?new[]{one}:model as IEnumerable<GameObject>);
            } else if(model is GameObject weapon){
                if(item!=null)WeaponVisualBinding.TryApply(weapon,byHash,
                    WeaponVisualBinding.Encode(byHash,fate?.Rank??0,fate?.CosmeticSeed??0,style),null);
                else Clear(weapon);
            }
        }
    }
    /// <summary>
    /// Maps a stand slot to the model index used above; for example Chest gives 3, and unlisted
    /// slots give -1, which matches no index.
    /// </summary>
    private static int Target(VisSlot slot){
        switch(slot){case VisSlot.HandRight:return 0;case VisSlot.HandLeft:return 1;case VisSlot.Helmet:return 2;
            case VisSlot.Chest:return 3;case VisSlot.Legs:return 4;case VisSlot.Shoulder:return 5;
            case VisSlot.Utility:return 6;case VisSlot.BackRight:return 8;case VisSlot.BackLeft:return 9;}
        return -1;
    }
    private static void Clear(GameObject model){model.GetComponent<WeaponSurfaceGlow>()?.ClearSurface();model.GetComponent<FateGlow>()?.ClearVisual();}
    private void ClearVisuals(){
        if(itemModel)Clear(itemModel);
        if(!armorStand||!armorStand.m_visEquipment)return;
        var vis=armorStand.m_visEquipment;
        vis.GetComponent<FateEquipmentAnchors>()?.ClearAll();
        foreach(var field in EquipmentFateVisualPatch.Models)
            if(field?.GetValue(vis) is GameObject model)Clear(model);
    }
    private void LateUpdate(){if(Time.unscaledTime>=nextRefresh)RefreshNow();}
    private void OnDisable(){ClearVisuals();}
    private void OnDestroy(){ClearVisuals();Live.Remove(this);}
    public static void Shutdown(){
        // A copy is iterated because destroying a binding removes it from Live in OnDestroy.
        foreach(var binding in Live.ToArray()){
            if(!binding)continue;binding.enabled=false;binding.ClearVisuals();UnityEngine.Object.Destroy(binding);
        }
        Live.Clear();
    }
}
}
