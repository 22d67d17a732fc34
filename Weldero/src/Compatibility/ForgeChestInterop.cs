/*
 * Reads nearby chests from the AzuCraftyBoxes plugin through reflection, so crafting can count and
 * later spend their materials. Current finds the loaded plugin and builds or reuses a Contract
 * that binds every plugin type, method and field used, throwing if any signature differs. Snapshot
 * collects accessible vanilla-container wrappers into a ForgeChestSnapshot. Allows, ValidateSource
 * and Save each take one of those sources later and recheck the provider assembly, container and
 * inventory identity before acting. Exceptions inside these entry points surface as
 * InvalidOperationException messages prefixed with the plugin name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace Weldero.Compatibility;

/// <summary>Adapts AzuCraftyBoxes containers to Weldero crafting accessors across update changes.</summary>
internal static class ForgeChestInterop
{
    private const string Guid = "Azumatt.AzuCraftyBoxes";
    private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Shared result for plugin absent, non-local player or prevented pulling: disabled, zero
    /// range, no leave-one, no sources.
    /// </summary>
    private static readonly ForgeChestSnapshot Disabled = new(false, 0, false, []);
    /// <summary>
    /// Contract for the most recently seen plugin assembly; Current rebuilds it only when that
    /// assembly changes, so reflection lookups run once per assembly.
    /// </summary>
    private static Contract Cached;
    /// <summary>
    /// Resolved during type initialization, so a Container without m_wagon, or a wagon type without
    /// a parameterless InUse, makes first use of this class fail with a TypeInitializationException
    /// before any entry point's catch runs.
    /// </summary>
    private static readonly FieldInfo Wagon = typeof(Container).GetField("m_wagon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? throw Failure("Container wagon API changed");
    private static readonly MethodInfo WagonInUse = Wagon.FieldType.GetMethod("InUse", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) ?? throw Failure("Container wagon access API changed");


    /// <summary>Takes one deliberate, revalidatable nearby-chest snapshot for a crafting attempt.</summary>
    internal static ForgeChestSnapshot Snapshot(Player player)
    {
        try
        {
            Contract contract = Current();
            // A null contract means the plugin is not loaded, and Prevented reads the plugin's own
            // pulling toggle; these cases return the disabled snapshot instead of throwing.
            if (contract is null || player == null || player != Player.m_localPlayer || contract.Prevented) return Disabled;
            float range = contract.Range;
            bool leaveOne = contract.LeaveOne;
            List<ForgeChestSource> sources = [];
            HashSet<Container> ownedContainers = [];
            HashSet<Inventory> ownedInventories = [];
            // The same range goes to the plugin's query and to Accessible, so both filters agree.
            foreach (object wrapper in contract.Query(player, range))
            {
                // Exact type comparison: only wrappers whose runtime type is the plugin's
                // VanillaContainer are used, derived types included in the skip.
                if (wrapper.GetType() == contract.Vanilla)
                {
                    Container container = contract.Native(wrapper);
                    if (container && Accessible(contract, player, container, range, false))
                    {
                        Inventory inventory = contract.Inventory(wrapper);
                        // A wrapper whose inventory is not the very object the game container
                        // holds throws and aborts the whole snapshot rather than skipping this
                        // chest.
                        if (inventory is null || !ReferenceEquals(container.GetInventory(), inventory)) throw Failure("Container inventory identity changed");
                        // Short-circuiting && means a repeated container never touches the
                        // inventory set, while a new container sharing a seen inventory is
                        // recorded but not added. The provider assembly is kept so later calls can
                        // reject sources from another plugin load.
                        if (ownedContainers.Add(container) && ownedInventories.Add(inventory)) sources.Add(new(container, inventory, wrapper, contract.Assembly));
                    }
                }
            }
            return new(true, range, leaveOne, sources);
        }
        catch (Exception error)
        {
            // Wraps every failure, including Failure exceptions from below; the message ends with
            // the innermost exception's message.
            throw Failure("Nearby chest materials could not be read safely", error);
        }
    }
    /// <summary>Checks AzuCraftyBoxes' per-container item restriction before counting that container.</summary>
    internal static bool Allows(ForgeChestSource source, string itemPrefab, string stationPrefab)
    {
        try
        {
            Contract contract = Current();
            // Stale or foreign sources return false rather than throw: another plugin assembly,
            // prevented pulling, a blank item prefab, a destroyed container or a replaced
            // inventory object.
            if (contract is null || contract.Assembly != source.ProviderAssembly || contract.Prevented || string.IsNullOrWhiteSpace(itemPrefab) ||
                !source.Container || !ReferenceEquals(source.Container.GetInventory(), source.Inventory)) return false;
            string containerPrefab = contract.Prefab(source.Wrapper);
            // A null station prefab is passed as an empty string; a reply that is not a bool
            // throws.
            return Bool(contract.CanPull.Invoke(null, [containerPrefab, itemPrefab, stationPrefab ?? ""]), "item restriction response");
        }
        catch (Exception error)
        {
            throw Failure("Nearby chest item restrictions could not be verified", error);
        }
    }
    /// <summary>
    /// Rechecks a snapshot source before use, returning false if anything changed; with
    /// requireOwnership set, the container's network view must also be locally owned.
    /// </summary>
    internal static bool ValidateSource(Player player, ForgeChestSource source, bool requireOwnership = false)
    {
        try
        {
            Contract contract = Current();
            if (contract is null || contract.Assembly != source.ProviderAssembly || player == null || player != Player.m_localPlayer || contract.Prevented) return false;
            float range = contract.Range;
            // Both the game container and a fresh GetInventory call on the stored wrapper must
            // still return the inventory captured at snapshot time.
            if (!Accessible(contract, player, source.Container, range, requireOwnership) ||
                !ReferenceEquals(source.Container.GetInventory(), source.Inventory) ||
                !ReferenceEquals(contract.Inventory(source.Wrapper), source.Inventory)) return false;
            // A fresh query must still return a vanilla wrapper for the same container and
            // inventory; it need not be the stored wrapper object.
            foreach (object wrapper in contract.Query(player, range))
                if (wrapper.GetType() == contract.Vanilla && contract.Native(wrapper) == source.Container && ReferenceEquals(contract.Inventory(wrapper), source.Inventory)) return true;
            return false;
        }
        catch (Exception error)
        {
            throw Failure("Nearby chest access could not be verified", error);
        }
    }
    /// <summary>
    /// Unlike ValidateSource, any ownership or identity mismatch here throws instead of returning
    /// false.
    /// </summary>
    internal static void Save(ForgeChestSource source)
    {
        try
        {
            Contract contract = Current();
            ZNetView view = source.Container ? source.Container.GetComponent<ZNetView>() : null;
            if (contract is null || contract.Assembly != source.ProviderAssembly || !view || !view.IsValid() || !view.IsOwner() ||
                !ReferenceEquals(source.Container.GetInventory(), source.Inventory) || !ReferenceEquals(contract.Inventory(source.Wrapper), source.Inventory))
                throw Failure("Chest ownership or inventory changed before saving");
            contract.Save.Invoke(source.Wrapper, null);
        }
        catch (Exception error)
        {
            throw Failure("Nearby chest materials could not be saved safely", error);
        }
    }
    /// <summary>
    /// Runs game-side checks before the plugin's reflected checks; the first failing one returns
    /// false, and a non-bool reflected reply throws.
    /// </summary>
    private static bool Accessible(Contract contract, Player player, Container container, float range, bool requireOwnership)
    {
        if (!container) return false;
        ZNetView view = container.GetComponent<ZNetView>();
        // && binds tighter than ||, so ownership is demanded only when requireOwnership is true.
        if (!view || !view.IsValid() || requireOwnership && !view.IsOwner()) return false;
        Player owner = container.GetComponentInParent<Player>();
        // A container parented under a Player is usable only by that same player.
        if (owner && owner != player) return false;
        float distanceSqr = (container.transform.position - player.transform.position).sqrMagnitude;
        // Squared distance against squared range: with range 20 the limit is 400, so a chest 21
        // units away (441) is rejected; NaN or infinite distances are rejected too.
        if (float.IsNaN(distanceSqr) || float.IsInfinity(distanceSqr) || distanceSqr > range * range) return false;
        // An open container is still allowed when this client owns its view.
        if (container.IsInUse() && !view.IsOwner()) return false;
        object wagon = Wagon.GetValue(container);
        // A null or destroyed wagon is ignored; a live wagon reporting InUse blocks the container.
        if (wagon is UnityEngine.Object unityWagon && unityWagon && Bool(WagonInUse.Invoke(wagon, null), "wagon access response")) return false;
        // The plugin's skip rule must answer false and its access rule true.
        if (Bool(contract.Skip.Invoke(null, [container]), "container availability response") || !Bool(contract.Access.Invoke(null, [container]), "container access response")) return false;
        // Crafty and PullMode are null when the plugin lacks its toggle API, and these checks are
        // then skipped.
        if (contract.Crafty is not null && !Bool(contract.Crafty.Invoke(null, [container]), "container toggle response")) return false;
        return contract.PullMode is null || Bool(contract.PullMode.Invoke(null, [view]), "pull mode response");
    }
    private static Contract Current()
    {
        // Null when the plugin is unregistered or its instance destroyed; otherwise the cached
        // contract, rebuilt if the instance's assembly differs.
        return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) && info.Instance
            ? (Cached?.Assembly != info.Instance.GetType().Assembly ? Cached = new(info.Instance.GetType().Assembly) : Cached)
            : null;
    }
    /// <summary>Snapshots the exact reference-assembly types and members this adapter uses.</summary>
    private sealed class Contract
    {
        internal readonly Assembly Assembly;
        internal readonly Type Vanilla;
        internal readonly MethodInfo Skip;
        internal readonly MethodInfo Access;
        internal readonly MethodInfo CanPull;
        private readonly MethodInfo Nearby;
        private readonly MethodInfo Prevent;
        private readonly MethodInfo GetInventory;
        private readonly MethodInfo GetPrefab;
        internal readonly MethodInfo Save;
        internal readonly MethodInfo Crafty;
        internal readonly MethodInfo PullMode;
        private readonly FieldInfo ContainerField;
        private readonly FieldInfo RangeField;
        private readonly FieldInfo LeaveOneField;
        /// <summary>
        /// Resolves every member up front; a missing type or a member whose parameters or return
        /// type differ throws, and Cached stays unchanged because the assignment never happens.
        /// </summary>
        internal Contract(Assembly assembly)
        {
            Type ApiType(string name) { return assembly.GetType(name, false) ?? throw Failure("Missing API type " + name); }
            MethodInfo Method(Type type, string name, Type result, params Type[] arguments)
            {
                // Static methods must match the exact parameter types and exact return type.
                return type.GetMethod(name, StaticFlags, null, arguments, null) is MethodInfo method && method.ReturnType == result ? method : throw Failure("API contract changed at " + type.FullName + "." + name);
            }
            MethodInfo InstanceMethod(Type type, string name, Type result)
            {
                return type.GetMethod(name, InstanceFlags, null, Type.EmptyTypes, null) is MethodInfo method && method.ReturnType == result ? method : throw Failure("API contract changed at " + type.FullName + "." + name);
            }
            Assembly = assembly;
            Type api = ApiType("AzuCraftyBoxes.API"), boxes = ApiType("AzuCraftyBoxes.Util.Functions.Boxes"), misc = ApiType("AzuCraftyBoxes.Util.Functions.MiscFunctions"), plugin = ApiType("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
            Type iface = ApiType("AzuCraftyBoxes.IContainers.IContainer");
            Vanilla = ApiType("AzuCraftyBoxes.IContainers.VanillaContainer");
            if (!iface.IsAssignableFrom(Vanilla)) throw Failure("Vanilla container interface changed");
            // Zero matches leave query null and throw below; more than one makes SingleOrDefault
            // throw.
            MethodInfo query = api.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).SingleOrDefault(m => m.Name == "GetNearbyContainers" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsGenericParameter && m.GetParameters()[1].ParameterType == typeof(float));
            if (query is null || !typeof(IEnumerable).IsAssignableFrom(query.ReturnType)) throw Failure("Nearby container query API changed");
            Nearby = query.MakeGenericMethod(typeof(Player));
            Prevent = Method(misc, "ShouldPrevent", typeof(bool));
            Skip = Method(misc, "ShouldSkipContainer", typeof(bool), typeof(Container));
            Access = Method(misc, "HasAccessToContainer", typeof(bool), typeof(Container));
            CanPull = Method(boxes, "CanItemBePulled", typeof(bool), typeof(string), typeof(string), typeof(string));
            GetInventory = InstanceMethod(iface, "GetInventory", typeof(Inventory));
            GetPrefab = InstanceMethod(iface, "GetPrefabName", typeof(string));
            Save = InstanceMethod(iface, "Save", typeof(void));
            // The native Container is read from the wrapper's only Container-typed instance field;
            // several such fields make SingleOrDefault throw.
            ContainerField = Vanilla.GetFields(InstanceFlags).SingleOrDefault(f => f.FieldType == typeof(Container)) ?? throw Failure("Native container reference API changed");
            RangeField = plugin.GetField("mRange", StaticFlags) ?? throw Failure("Container range setting API changed");
            LeaveOneField = plugin.GetField("leaveOne", StaticFlags) ?? throw Failure("Leave One Item setting API changed");
            Type crafty = assembly.GetType("AzuCraftyBoxes.Patches.CraftyToggle", false), extensions = assembly.GetType("AzuCraftyBoxes.Patches.ContainerExtensions", false);
            // The two toggle types must appear together; if both are absent, plugin versions at or
            // above the one in the else branch throw, while older ones run without Crafty and
            // PullMode.
            if (crafty is not null || extensions is not null)
            {
                if (crafty is null || extensions is null) throw Failure("Container toggle API changed");
                Crafty = Method(extensions, "IsCraftyContainer", typeof(bool), typeof(Container));
                PullMode = Method(crafty, "PullModeAllows", typeof(bool), typeof(ZNetView));
            }
            else if (assembly.GetName().Version is System.Version version && version >= new System.Version(1, 8, 26)) throw Failure("Container toggle API is missing");
        }
        /// <summary>
        /// Invoked on every access, so a change to the plugin's toggle applies on the next call.
        /// </summary>
        internal bool Prevented => Bool(Prevent.Invoke(null, null), "pulling toggle response");
        internal float Range
        {
            get
            {
                // Re-read each time; NaN, infinities and negatives throw rather than being
                // clamped.
                return RangeField.GetValue(null) is BepInEx.Configuration.ConfigEntry<float> entry && !float.IsNaN(entry.Value) && !float.IsInfinity(entry.Value) && entry.Value >= 0
                    ? entry.Value
                    : throw Failure("Invalid container range setting");
            }
        }
        internal bool LeaveOne
        {
            get
            {
                // Only an enum value named On or Off is accepted; any other name throws instead of
                // being read as off.
                return LeaveOneField.GetValue(null) is BepInEx.Configuration.ConfigEntryBase entry && entry.BoxedValue is Enum mode
                    ? (mode.ToString() is "On" or "Off" ? mode.ToString() == "On" : throw Failure("Unknown Leave One Item setting " + mode))
                    : throw Failure("Invalid Leave One Item setting");
            }
        }
        internal object[] Query(Player player, float range)
        {
            // ToArray enumerates the plugin's result once; a null element throws rather than being
            // skipped.
            return Nearby.Invoke(null, [player, range]) is IEnumerable values ? values.Cast<object>().Select(wrapper => wrapper ?? throw Failure("Null nearby container response")).ToArray() : throw Failure("Invalid nearby container query response");
        }
        internal Container Native(object wrapper)
        {
            return ContainerField.GetValue(wrapper) as Container;
        }
        internal Inventory Inventory(object wrapper)
        {
            return GetInventory.Invoke(wrapper, null) as Inventory;
        }
        internal string Prefab(object wrapper)
        {
            return GetPrefab.Invoke(wrapper, null) as string ?? throw Failure("Invalid container prefab response");
        }
    }
    /// <summary>
    /// Reflected calls return object; anything but a boxed bool throws with the response name in
    /// the message.
    /// </summary>
    private static bool Bool(object value, string name)
    {
        return value is bool answer ? answer : throw Failure("Invalid " + name);
    }
    /// <summary>
    /// Builds without throwing: Failure("X") yields "AzuCraftyBoxes: X.", and with an inner
    /// exception the text ends in ": " plus the innermost message.
    /// </summary>
    private static InvalidOperationException Failure(string message, Exception inner = null)
    {
        return new("AzuCraftyBoxes: " + message + (inner == null ? "." : ": " + inner.GetBaseException().Message), inner);
    }
}
