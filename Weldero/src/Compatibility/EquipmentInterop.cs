/*
 * Reads equipped items and ordinary-inventory bounds from the game's Humanoid fields and, through
 * reflection, from two optional plugins found by GUID. RefreshApi re-resolves every reflected
 * member when the assembly count or either plugin assembly changes; Equipped,
 * TryFindOrdinaryReturnSlot and UnavailableCells call it before reading. ReferencedEquipment
 * merges native slot fields with Equipped's plugin slots. TryFindOrdinaryReturnSlot and
 * WithInventorySlotRestrictions both rely on UnavailableCells to exclude extra rows and protected
 * equipment cells. Warn logs only the first failure: equipment reads swallow errors, while slot
 * and capacity reads rethrow them as InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Weldero.Networking;

namespace Weldero.Compatibility;

internal static class EquipmentInterop
{
    /// <summary>
    /// Keeps only ItemData fields with these names; a name absent from Humanoid is skipped, so the
    /// array can be shorter than the list.
    /// </summary>
    private static readonly FieldInfo[] NativeEquipmentFields = typeof(Humanoid).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(field => field.FieldType == typeof(ItemDrop.ItemData) && new[] {
            "m_rightItem", "m_leftItem", "m_hiddenLeftItem", "m_hiddenRightItem", "m_helmetItem", "m_chestItem",
            "m_legItem", "m_shoulderItem", "m_ammoItem", "m_utilityItem", "m_trinketItem" }.Contains(field.Name))
        .ToArray();
    private static MethodInfo GetSlots;
    private static PropertyInfo Getters;
    private static System.Type Api;
    private static System.Type ExtraApi;
    private static MethodInfo AzuHeight;
    private static MethodInfo ExtraHeight;
    private static MethodInfo ExtraEquipped;
    /// <summary>
    /// Starts at -1, which no assembly count equals, so the first RefreshApi always resolves.
    /// </summary>
    private static int AssemblyCount = -1;
    private static Assembly AzuAssembly;
    private static Assembly ExtraAssembly;
    private static MethodInfo ProtectSlots, HiddenCell, SlotIndex, SlotValidates;
    /// <summary>
    /// Latches after the first warning, so repeated read failures are logged once per process.
    /// </summary>
    private static bool Warned;

    internal static IEnumerable<ItemDrop.ItemData> ReferencedEquipment(Player player)
    {
        var result = new List<ItemDrop.ItemData>();
        // Unity's null check also treats a destroyed player as absent, giving an empty list.
        if (!player) return result;
        foreach (FieldInfo field in NativeEquipmentFields)
        {
            try { if (field.GetValue(player) is ItemDrop.ItemData item) result.Add(item); }
            catch (Exception ex) { Warn(ex); }
        }
        result.AddRange(Equipped(player));
        // Distinct drops an item that is reached both through a native field and through a plugin
        // slot.
        return result.Distinct().ToList();
    }

    internal static IEnumerable<ItemDrop.ItemData> Equipped(Player player)
    {
        var result = new List<ItemDrop.ItemData>();
        try
        {
            RefreshApi();
            // Extra-slot items are gathered first; if the other API is missing, they are returned
            // alone.
            if (ExtraEquipped != null && ExtraEquipped.Invoke(null, new object[] { player }) is IEnumerable<ItemDrop.ItemData> extra)
                result.AddRange(extra.Where(i => i != null));
            if (GetSlots == null || Getters == null) return result.Distinct().ToList();
            object table = GetSlots.Invoke(null, null);
            // If the getter property is not a Func array, the items gathered so far are returned
            // without Distinct.
            if (!(Getters.GetValue(table) is System.Func<Player, ItemDrop.ItemData>[] funcs)) return result;
            // At most 128 getters are called, and each call is guarded, so one throwing getter
            // does not lose the rest.
            foreach (var func in funcs.Take(128))
                if (func != null)
                    try { if (func(player) is ItemDrop.ItemData item) result.Add(item); } catch (Exception ex) { Warn(ex); }
        }
        catch (Exception ex) { Warn(ex); }
        return result.Distinct().ToList();
    }

    internal static bool TryFindOrdinaryReturnSlot(Inventory original, ItemDrop.ItemData returning, out Vector2i position)
    {
        position = new Vector2i(-1, -1);
        // Null arguments throw before the try, so they are neither logged nor wrapped.
        if (original == null) throw new ArgumentNullException(nameof(original));
        if (returning == null) throw new ArgumentNullException(nameof(returning));
        // Any failure inside, including the explicit bound checks, is logged once and rethrown
        // wrapped, so a caller never receives a guessed slot.
        try
        {
            RefreshApi();
            int width = original.GetWidth(), height = original.GetHeight();
            // Dimensions outside 1..256 are refused, which also bounds the scan below.
            if (width < 1 || height < 1 || width > 256 || height > 256) throw new InvalidOperationException("Unsupported ordinary inventory dimensions.");
            int rows = height;
            if (AzuAssembly != null)
            {
                // When that plugin is loaded, its row count must be readable and within 1..height,
                // or the method throws. rows takes the smallest limit: height 8, NormalRows 4 and
                // extra rows 5 give rows 4.
                if (Api == null || AzuHeight == null || AzuHeight.Invoke(null, new object[] { original }) is not int azuRows || azuRows < 1 || azuRows > height)
                    throw new InvalidOperationException("AzuEPI ordinary inventory bounds could not be read.");
                rows = Math.Min(rows, azuRows);
            }
            if (ExtraAssembly != null)
            {
                if (ExtraApi == null || ExtraHeight == null || ExtraHeight.Invoke(null, null) is not int slotRows || slotRows < 1 || slotRows > height)
                    throw new InvalidOperationException("Extra Slots ordinary inventory bounds could not be read.");
                rows = Math.Min(rows, slotRows);
            }
            HashSet<Vector2i> unavailable = new HashSet<Vector2i>(UnavailableCells(original, returning, width, height));
            // Scans row by row from the top-left, so the first empty, unblocked cell in the lowest
            // row index wins.
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < width; x++)
                {
                    Vector2i candidate = new Vector2i(x, y);
                    if (unavailable.Contains(candidate) || original.GetItemAt(x, y) != null) continue;
                    position = candidate;
                    return true;
                }
            return false;
        }
        catch (Exception ex) { Warn(ex); throw new InvalidOperationException("An ordinary inventory return slot could not be read safely.", ex); }
    }

    internal static void WithInventorySlotRestrictions(Inventory original, Inventory preview, ItemDrop.ItemData material, int width, int height, Action addMaterials)
    {
        // Placeholders are added to the preview's item list, so passing the real inventory as the
        // preview would put them into it.
        if (original == preview) throw new InvalidOperationException("Capacity previews require a separate inventory.");
        var restrictions = new List<ItemDrop.ItemData>();
        List<ItemDrop.ItemData> items = preview.GetAllItems();
        // The finally removes every placeholder even when addMaterials throws, restoring the list
        // that GetAllItems returned.
        try
        {
            foreach (Vector2i position in UnavailableCells(original, material, width, height))
            {
                // Cells already holding a preview item are left alone; only empty blocked cells
                // get a placeholder.
                if (items.Any(i => i.m_gridPos.x == position.x && i.m_gridPos.y == position.y)) continue;
                // A one-of-one placeholder with its own name fills the blocked cell while the
                // materials are added.
                var restriction = new ItemDrop.ItemData { m_gridPos = position, m_stack = 1,
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "weldero.capacity.reserved", m_maxStackSize = 1 } };
                restrictions.Add(restriction);
                items.Add(restriction);
            }
            addMaterials();
        }
        finally { foreach (ItemDrop.ItemData restriction in restrictions) items.Remove(restriction); }
    }

    private static IReadOnlyList<Vector2i> UnavailableCells(Inventory original, ItemDrop.ItemData material, int width, int height)
    {
        var cells = new List<Vector2i>();
        try
        {
            RefreshApi();
            // All cells from the extra-slot row count down to height are blocked; height 7 with
            // extraRows 4 blocks rows 4, 5 and 6.
            if (ExtraApi != null)
            {
                if (ExtraHeight == null || ExtraHeight.Invoke(null, null) is not int extraRows || extraRows < 1 || extraRows > height)
                    throw new InvalidOperationException("Extra Slots ordinary inventory bounds could not be read.");
                for (int y = extraRows; y < height; y++)
                    for (int x = 0; x < width; x++)
                        cells.Add(new Vector2i(x, y));
            }
            // Without the other API, only those extra rows are returned.
            if (Api == null) return cells;
            if (ProtectSlots == null) throw new InvalidOperationException("The equipment inventory protection API is unavailable.");
            if (ProtectSlots.Invoke(null, new object[] { original }) is not bool protect) throw new InvalidOperationException("Invalid equipment inventory protection response.");
            // When protection is off for this inventory, no equipment cells are added.
            if (!protect) return cells;
            if (HiddenCell == null || SlotIndex == null || SlotValidates == null) throw new InvalidOperationException("The equipment inventory slot validation API is unavailable.");
            if (width < 1 || height < 1 || width > 256 || height > 256) throw new InvalidOperationException("Unsupported capacity preview dimensions.");
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var cell = new Vector2i(x, y);
                    // Hidden cells are always blocked; any other cell mapped to an equipment slot
                    // is blocked only when that slot rejects this material.
                    if (HiddenCell.Invoke(null, new object[] { original, x, y }) is bool hidden && hidden) { cells.Add(cell); continue; }
                    // The third argument is a by-ref int, and reflection writes its result back
                    // into slotArguments[2] for the check below.
                    object[] slotArguments = { original, cell, -1 };
                    // A cell mapped to no slot stays available.
                    if (SlotIndex.Invoke(null, slotArguments) is not bool found || !found) continue;
                    if (SlotValidates.Invoke(null, new object[] { slotArguments[2], material }) is not bool valid) throw new InvalidOperationException("Invalid equipment slot response.");
                    if (!valid) cells.Add(cell);
                }
            return cells;
        }
        catch (Exception ex) { Warn(ex); throw new InvalidOperationException("Equipment slot capacity could not be read safely.", ex); }
    }

    private static void RefreshApi()
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        Assembly azu = PluginAssembly("Azumatt.AzuExtendedPlayerInventory"), extra = PluginAssembly("shudnal.ExtraSlots");
        // Returns early when the count and both plugin assemblies are unchanged; otherwise every
        // cached member is resolved again.
        if (AssemblyCount == assemblies.Length && AzuAssembly == azu && ExtraAssembly == extra) return;
        AssemblyCount = assemblies.Length;
        AzuAssembly = azu; ExtraAssembly = extra;
        // GetType with false returns null when the type is absent, and the later ?. lookups then
        // leave their dependent members null.
        Api = azu?.GetType("AzuEPI.API", false);
        ExtraApi = extra?.GetType("ExtraSlots.API", false);
        AzuHeight = azu?.GetType("AzuEPI.Core.InventoryHandlers.Layout", false)?.GetMethod("NormalRows", BindingFlags.Public | BindingFlags.Static, null,
            new System.Type[] { typeof(Inventory) }, null);
        ExtraHeight = ExtraApi?.GetMethod("GetInventoryHeightPlayer", BindingFlags.Public | BindingFlags.Static, null, System.Type.EmptyTypes, null);
        ExtraEquipped = extra?.GetType("ExtraSlots.ExtraUtilitySlots", false)?.GetMethod("GetEquippedItems", BindingFlags.Public | BindingFlags.Static, null,
            new System.Type[] { typeof(Humanoid) }, null);
        GetSlots = Api?.GetMethod("GetEquipmentSlots", BindingFlags.Public | BindingFlags.Static, null, System.Type.EmptyTypes, null);
        // The property is looked up on the declared return type of GetEquipmentSlots.
        Getters = GetSlots?.ReturnType.GetProperty("GetItemFuncs", BindingFlags.Public | BindingFlags.Instance);
        System.Type slots = Api?.Assembly.GetType("AzuEPI.Core.InventoryHandlers.InventoryExtensions", false);
        ProtectSlots = slots?.GetMethod("ShouldProtectInventorySlots", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
            new System.Type[] { typeof(Inventory) }, null);
        HiddenCell = slots?.GetMethod("IsHiddenCell", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
            new System.Type[] { typeof(Inventory), typeof(int), typeof(int) }, null);
        SlotIndex = Api?.GetMethod("TryGetSlotIndexAtGridPos", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
            new System.Type[] { typeof(Inventory), typeof(Vector2i), typeof(int).MakeByRefType() }, null);
        SlotValidates = Api?.GetMethod("SlotValidates", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
            new System.Type[] { typeof(int), typeof(ItemDrop.ItemData) }, null);
    }

    private static void Warn(Exception ex)
    {
        if (Warned) return;
        Warned = true;
        NetworkAuthority.Log("An active equipment inventory API could not be read; native equipped references remain supported: " + ex.GetBaseException().Message);
    }

    internal static Assembly PluginAssembly(string guid)
    {
        // Returns null unless the GUID is registered and its plugin instance is a live Unity
        // object.
        if (!Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) || !info.Instance) return null;
        return info.Instance.GetType().Assembly;
    }
}

/// <summary>
/// Immutable pairing of a container, its inventory, a wrapper object and the assembly that supplied
/// it.
/// </summary>
internal sealed class ForgeChestSource
{
    internal Container Container { get; }
    internal Inventory Inventory { get; }
    internal object Wrapper { get; }
    internal Assembly ProviderAssembly { get; }
    internal ForgeChestSource(Container container, Inventory inventory, object wrapper, Assembly providerAssembly) { Container = container; Inventory = inventory; Wrapper = wrapper; ProviderAssembly = providerAssembly; }
}

/// <summary>
/// Immutable chest-lookup settings; Sources keeps the reference passed in, not a copy.
/// </summary>
internal sealed class ForgeChestSnapshot
{
    internal bool Enabled { get; }
    internal float Range { get; }
    internal bool LeaveOne { get; }
    internal IReadOnlyList<ForgeChestSource> Sources { get; }
    internal ForgeChestSnapshot(bool enabled, float range, bool leaveOne, IReadOnlyList<ForgeChestSource> sources) { Enabled = enabled; Range = range; LeaveOne = leaveOne; Sources = sources; }
}
