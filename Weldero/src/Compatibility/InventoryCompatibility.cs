/*
 * Protects fate-marked items inside optional inventory mods, which are found by type name when
 * Install runs. Each guard patches one target method with a prefix at priority 800, a postfix at
 * priority 0, or both. The callbacks first make each protected item individual through Isolate.
 * They then either let the mod's method run or supply a result that keeps protected or pending
 * items out of stacking, auto-storing, quick-stacking and drawers. Protected means any "weldero."
 * custom-data key, and pending means a pending or processor key or a forge lock.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Weldero.Forging;

namespace Weldero.Compatibility;

public static class InventoryCompatibility
{
    private const string AutoHelper = "AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper";
    private static readonly FieldInfo GroundDrops=AccessTools.Field(typeof(ItemDrop),"s_instances");
    /// <summary>
    /// Counts the targets patched by the last Install; mods that are not loaded add nothing.
    /// </summary>
    public static int InstalledGuards{get;private set;}
    /// <summary>
    /// An item counts as protected when any custom-data key starts with "weldero." under an
    /// ordinal comparison, whatever its value.
    /// </summary>
    public static bool Protected(ItemDrop.ItemData item)=>item?.m_customData!=null
        &&item.m_customData.Keys.Any(key=>key.StartsWith("weldero.",StringComparison.Ordinal));
    /// <summary>
    /// A null custom-data map returns false before the forge lock is checked.
    /// </summary>
    public static bool Pending(ItemDrop.ItemData item)=>item?.m_customData!=null
        &&(item.m_customData.ContainsKey("weldero.pending")||item.m_customData.ContainsKey("weldero.processor")||ForgeService.IsLocked(item));
    /// <summary>
    /// Only protected items that have shared data are made individual; other items pass through
    /// unchanged.
    /// </summary>
    public static void Isolate(ItemDrop.ItemData item){if(item?.m_shared!=null&&Protected(item))Items.ItemFate.EnsureIndividual(item);}
    public static void Install(Harmony harmony,Action<string>log=null)
    {
        // Reset so that a repeated Install counts only its own patches.
        InstalledGuards=0;
        Patch("ItemStacksItemWeights.ItemProcessing","PatchItem","StackBefore","StackAfter",1);
        Patch(AutoHelper,"ClampStackSize","ClampBefore",null,1);
        Patch(AutoHelper,"CanStack","CanStackBefore",null,2);
        Patch(AutoHelper,"LoadItemFromPackage",null,"LoadedAfter",1);
        Patch("AzuAutoStore.Util.InventoryMove","HowMuchFits","MoveBefore",null,2);
        Patch("AzuAutoStore.Util.InventoryMove","MoveStack","MoveBefore",null,2);
        Patch("AzuAutoStore.Util.Functions","TryStore","StoreBefore",null,4);
        Patch("AzuAutoStore.Util.Functions","TryStoreToOtherOwner","MoveBefore",null,2);
        // These container kinds get a favorite answer only for pending items, while the drawer
        // kinds below get one for every protected item.
        foreach(string owner in new[]{"VanillaContainers","BackpackContainer"})Patch("AzuAutoStore.Interfaces."+owner,"CantStoreFavorite","PendingFavoriteBefore",null,2);
        foreach(string owner in new[]{"kgDrawer","mkzDrawer"})Patch("AzuAutoStore.Interfaces."+owner,"CantStoreFavorite","ProtectedFavoriteBefore",null,2);
        Patch("QuickStackStore.QuickStackModule","ShouldQuickStackItem","QuickStackBefore",null,5);
        Patch("QuickStackStore.StoreTakeAllModule","ShouldStoreItem","QuickStoreBefore",null,5);
        Patch("ItemDrawers.Game.ItemFacts","PrefabNameOf","DrawerNameBefore",null,1);
        Patch("ItemDrawers.Game.DrawerComponent","UseItem","DrawerUseBefore",null,2);
        // Zero-parameter target; its prefix makes every ground drop individual before the original
        // runs.
        Patch("ItemDrawers.Game.DrawerManager","RunAutoPickup","DrawerGroundBefore",null,0);
        log?.Invoke("Optional inventory compatibility: "+InstalledGuards+" guards installed.");

        void Patch(string typeName,string methodName,string prefix,string postfix,int arguments)
        {
            // Takes the first loaded assembly that defines the type; if none does, this guard is
            // skipped.
            Type type=AppDomain.CurrentDomain.GetAssemblies().Select(assembly=>assembly.GetType(typeName,false)).FirstOrDefault(found=>found!=null);
            if(type==null)return;
            MethodInfo[] candidates=type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)
                .Where(target=>target.Name==methodName&&target.GetParameters().Length==arguments)
                .ToArray();
            // Exactly one declared method with that name and parameter count must match; zero or
            // several throws, which also stops the patches after it.
            if(candidates.Length!=1)
                throw new System.InvalidOperationException("Installed inventory compatibility target changed: "+typeName+"."+methodName+" (declared matching methods: "+candidates.Length+")");
            MethodInfo target=candidates[0];
            // Priority 800 is Harmony's First, so prefixes run ahead of others; priority 0 is
            // Last, so postfixes run after them.
            harmony.Patch(target,prefix==null?null:Callback(prefix,800),postfix==null?null:Callback(postfix,0));
            InstalledGuards++;
        }
    }
    /// <summary>
    /// Finds the callback by name among this class's non-public static methods.
    /// </summary>
    private static HarmonyMethod Callback(string method,int priority)=>
        new(typeof(InventoryCompatibility).GetMethod(method,BindingFlags.NonPublic|BindingFlags.Static)){priority=priority};
    static void StackBefore(ItemDrop.ItemData __0)=>Isolate(__0);
    static void StackAfter(ItemDrop.ItemData __0)=>Isolate(__0);
    static void LoadedAfter(ItemDrop.ItemData __result)=>Isolate(__result);
    /// <summary>
    /// For protected items the original is skipped and the same item is returned, so the clamp does
    /// not change its stack size.
    /// </summary>
    static bool ClampBefore(ItemDrop.ItemData __0,ref ItemDrop.ItemData __result)
    {if(!Protected(__0))return true;Isolate(__0);__result=__0;return false;}
    /// <summary>
    /// If either item is protected, both are made individual and stacking is refused.
    /// </summary>
    static bool CanStackBefore(ItemDrop.ItemData __0,ItemDrop.ItemData __1,ref bool __result)
    {if(!Protected(__0)&&!Protected(__1))return true;Isolate(__0);Isolate(__1);__result=false;return false;}
    /// <summary>
    /// Makes the moved item and, when the target is an Inventory, every item already in it
    /// individual, then returns zero for pending items so none of them moves.
    /// </summary>
    static bool MoveBefore(object __0,ItemDrop.ItemData __1,ref int __result)
    {Isolate(__1);if(__0 is Inventory inventory)foreach(ItemDrop.ItemData item in inventory.GetAllItems())Isolate(item);if(!Pending(__1))return true;__result=0;return false;}
    /// <summary>
    /// Pending items return false and the original is skipped.
    /// </summary>
    static bool StoreBefore(ItemDrop.ItemData __1,ref bool __result)
    {Isolate(__1);if(!Pending(__1))return true;__result=false;return false;}
    /// <summary>
    /// Returns the favorite answer (true) only for pending items.
    /// </summary>
    static bool PendingFavoriteBefore(ItemDrop.ItemData __0,ref bool __result)
    {Isolate(__0);if(!Pending(__0))return true;__result=true;return false;}
    static bool ProtectedFavoriteBefore(ItemDrop.ItemData __0,ref bool __result)
    {if(!Protected(__0))return true;Isolate(__0);__result=true;return false;}
    static bool QuickStackBefore(ItemDrop.ItemData __0,ref bool __result)
    {if(!Protected(__0))return true;Isolate(__0);__result=false;return false;}
    static bool QuickStoreBefore(ItemDrop.ItemData __0,ref bool __result){Isolate(__0);if(!Pending(__0))return true;__result=false;return false;}
    /// <summary>
    /// Returns a null prefab name for protected items instead of running the original lookup.
    /// </summary>
    static bool DrawerNameBefore(ItemDrop.ItemData __0,ref string __result)
    {if(!Protected(__0))return true;Isolate(__0);__result=null;return false;}
    static bool DrawerUseBefore(Humanoid __0,ItemDrop.ItemData __1,ref bool __result)
    {
        if(!Protected(__1))return true;
        // Only players see the message; other humanoids are refused without one.
        if(__0 is Player player)player.Message(MessageHud.MessageType.TopLeft,"Use a normal chest for Weldero equipment.");
        Isolate(__1);__result=false;return false;
    }
    static void DrawerGroundBefore()
    {
        // Reads the game's private static drop list by reflection; if the value is not a list,
        // nothing is made individual.
        if(GroundDrops.GetValue(null) is not System.Collections.Generic.List<ItemDrop> drops)return;
        foreach(ItemDrop drop in drops)if(drop)Isolate(drop.m_itemData);
    }
}
