/*
 * Gives classified crafted equipment an individual outcome from a network authority and keeps
 * pending items recoverable until that outcome arrives. For a new classified craft, Begin refuses
 * the first press and sends a prepare request under a fresh transaction id. When the reply
 * arrives, Update runs it, re-invokes the game's crafting, and Begin lets it through with an
 * Active context. Insert then splits the output into single tagged items, and Finish either marks
 * them aborted or asks the authority to commit. Commit's reply is checked against every slot
 * before the signed values are written, and RecoverPending retries unfinished transactions on a
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Weldero.Core;
using Weldero.Compatibility;
using Weldero.Forging;
using Weldero.Items;
using Weldero.Networking;

namespace Weldero.Crafting;
public static class CraftingService
{
    /// <summary>
    /// State for one crafting attempt; new crafts go through waiting, then Active, and upgrades go
    /// straight to Active.
    /// </summary>
    internal sealed class CraftContext
    {
        public InventoryGui Gui;
        public Player Player;
        public Recipe Recipe;
        public ItemDrop.ItemData Upgrade;
        /// <summary>
        /// Items that Insert placed for a new craft; Finish and RollbackInserted join these with
        /// items found on the player.
        /// </summary>
        public readonly List<ItemDrop.ItemData> Created = new();
        public int Multiplier;
        /// <summary>
        /// Base output plus the possible skill bonus; it is sent with the prepare request and caps
        /// the stack that Insert accepts.
        /// </summary>
        public int MaximumCount;
        /// <summary>
        /// Set only after a prepare reply without error; Begin reuses a waiting context on the
        /// second pass only when this is true.
        /// </summary>
        public bool Authorized;
        /// <summary>
        /// Unscaled time of the last prepare send; Update resends after four seconds under the same
        /// transaction.
        /// </summary>
        public float LastRequest;
        /// <summary>
        /// Empty for upgrade contexts, which is why Finish's abort filter requires a non-empty
        /// transaction before matching items.
        /// </summary>
        public string Transaction = "";
    }

    /// <summary>
    /// Player custom-data key prefix; with the transaction appended, it marks a craft whose outputs
    /// must be committed rather than only looked up.
    /// </summary>
    private const string CompletionPrefix = "weldero.craftCompleted.";
    /// <summary>
    /// Reflection handles into private InventoryGui state, read to learn the selected recipe,
    /// upgrade target, multi-craft amount and skill bonus.
    /// </summary>
    private static readonly FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    private static readonly FieldInfo UpgradeField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    private static readonly FieldInfo MultiField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    private static readonly FieldInfo MultiAmountField = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
    private static readonly FieldInfo BonusAmountField = AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount");
    private static readonly MethodInfo DoCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed));
    /// <summary>
    /// Authority callbacks are queued here so that their effects run inside Update rather than in
    /// the network callback.
    /// </summary>
    private static readonly Queue<Action> Deferred = new();
    /// <summary>
    /// Transaction id to the unscaled time of its last commit or lookup, used to throttle recovery
    /// to once per five seconds per transaction.
    /// </summary>
    private static readonly Dictionary<string, float> Recovering = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak references, so tracking a pending item or inventory never keeps it alive; dead entries
    /// are pruned when the list is scanned.
    /// </summary>
    private static readonly List<WeakReference<ItemDrop.ItemData>> ObservedItems = new();
    private static readonly List<WeakReference<Inventory>> ObservedInventories = new();
    private static System.Action<ItemDrop.ItemData> reveal;
    private static Player lastPlayer;
    /// <summary>
    /// A new craft that is awaiting or holding prepare authorization; at most one exists, and Begin
    /// refuses other new crafts while it is set.
    /// </summary>
    private static CraftContext waiting;
    /// <summary>
    /// Context that the next Insert and Finish act on; it is set only while Begin lets the game's
    /// crafting proceed.
    /// </summary>
    internal static CraftContext Active;
    /// <summary>
    /// Starts true so that the first Update with a player and a ready authority runs recovery at
    /// once.
    /// </summary>
    private static bool inventoryDirty = true;
    private static float nextRecovery;

    public static void Initialize(Action<ItemDrop.ItemData> resultNotification)
    {
        reveal = resultNotification;
    }

    public static void MarkInventoryDirty()
    {
        // Forces RecoverPending on the next ready Update instead of waiting up to five seconds.
        inventoryDirty = true;
    }

    internal static void CancelWaiting()
    {
        waiting = null;
    }

    public static void Update()
    {
        // A player change, such as leaving the world, drops every tracked item, the timers and any
        // waiting request, so nothing carries over to the next character.
        if (Player.m_localPlayer != lastPlayer)
        {
            lastPlayer = Player.m_localPlayer;
            waiting = null;
            Recovering.Clear();
            ObservedItems.Clear();
            ObservedInventories.Clear();
            inventoryDirty = true;
            nextRecovery = 0;
        }
        // Only one queued callback runs per Update, so a burst of replies is spread over several
        // frames.
        if (Deferred.Count > 0) Deferred.Dequeue()();
        if (waiting != null)
        {
            // If the GUI no longer shows the same recipe and multiplier, the request is dropped;
            // otherwise an unanswered one is resent every four seconds.
            if (!Matches(waiting))
                waiting = null;
            else if (Time.unscaledTime - waiting.LastRequest >= 4)
                SendPrepare(waiting);
        }
        if (lastPlayer == null || !NetworkAuthority.Ready) return;
        if (inventoryDirty || Time.unscaledTime >= nextRecovery)
        {
            inventoryDirty = false;
            nextRecovery = Time.unscaledTime + 5;
            RecoverPending(lastPlayer);
            // RecoverPending goes through ObserveInventory, which sets the flag again whenever
            // pending items exist; clearing it here leaves the five-second timer in charge instead
            // of rerunning every frame.
            inventoryDirty = false;
        }
    }

    /// <summary>
    /// Returns true to let the game's crafting go on and false to stop it. A new classified craft
    /// is stopped on the first press and only goes on when the authorized retry returns here.
    /// </summary>
    internal static bool Begin(InventoryGui gui, Player player, out CraftContext context)
    {
        context = null;
        var recipe = RecipeField.GetValue(gui) as Recipe;
        if (recipe == null) return true;
        var upgrade = UpgradeField.GetValue(gui) as ItemDrop.ItemData;
        // An upgrade target locked by the forge service cannot be crafted on.
        if (ForgeService.IsLocked(upgrade))
        {
            Tell(player, "Finish the pending forge operation before upgrading this item.");
            return false;
        }
        // The material block check applies to upgrades of items that already carry metadata and to
        // any recipe whose output is classified.
        if ((upgrade != null && ItemFate.HasMetadata(upgrade)) ||
         Classification.Describe(recipe.m_item.m_itemData) != null)
        {
            var blockReason = CraftingMaterialInterop.BlockReason(recipe, player);
            if (blockReason.Length > 0) { Tell(player, blockReason); return false; }
        }
        // Upgrades need no prepare round trip; Insert keeps the existing authority values on the
        // new copy.
        if (upgrade != null)
        {
            context = new CraftContext { Gui = gui, Player = player, Recipe = recipe, Upgrade = upgrade };
            Active = context;
            return true;
        }
        var profile = Classification.Describe(recipe.m_item.m_itemData);
        if (profile == null) return true;
        if (!string.IsNullOrEmpty(Plugin.ConfigurationProblem))
        { Tell(player, "Weldero crafting configuration is invalid: " + Plugin.ConfigurationProblem); return false; }
        if (!NetworkAuthority.Ready)
        {
            Tell(player, "Weldero is waiting for the server's crafting configuration. Try again in a moment.");
            return false;
        }
        // Multi-craft amount when multi-crafting is on, otherwise 1; Matches compares it in the
        // same way.
        var multiplier = MultiField.GetValue(gui) is true ? (int)MultiAmountField.GetValue(gui) : 1;
        // Second pass after authorization: the waiting context is taken over and cleared, so a
        // later press starts a new request.
        var retry = waiting != null && waiting.Authorized && Matches(waiting) ? waiting : null;
        if (retry != null) waiting = null;
        try
        {
            // Validation runs against the server-supplied configuration before any material or
            // request is spent.
            var validation = new FateGenerator(NetworkAuthority.Config, null, null, null, null).Validate(profile);
            if (validation.Count > 0)
            {
                Tell(player, "Weldero cannot safely roll this equipment: " + string.Join("; ", validation));
                return false;
            }
            // Unmet requirements stop the craft silently unless a no-cost cheat or global key
            // applies.
            if (!player.HaveRequirements(recipe, false, 1, multiplier) && !player.NoCostCheat()
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return false;
            int output = recipe.GetAmount(1, out var quality, out var qualityItem, multiplier);
            if (recipe.m_requireOnlyOneIngredient && qualityItem == null) return false;
            // Every output unit becomes its own stack of one in Insert, so there must be one empty
            // slot per unit; zero or negative output is refused.
            if (output <= 0 || player.GetInventory().GetEmptySlots() < output) return false;
            if (recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0 &&
                !DLCMan.instance.IsDLCInstalled(recipe.m_item.m_itemData.m_shared.m_dlc)) return true;
            if (retry != null) { context = retry; Active = context; return true; }
            if (waiting != null)
            {
                Tell(player, "Weldero is finishing the previous crafting request.");
                return false;
            }
            var station = player.GetCurrentCraftingStation();
            // The skill bonus for multi-crafting grows as a triangular number. For example, a GUI
            // bonus of 2 with a multiplier of 3 gives 2 × 3 × 4 / 2 = 12 extra units. It applies
            // only to stackable items from a skilled station.
            var bonus = recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1 && station &&
                station.m_craftingSkill != Skills.SkillType.None
                ? Math.Max(0, (int)BonusAmountField.GetValue(gui)) * multiplier * (multiplier + 1) / 2 : 0;
            // A non-null bound from the interop replaces the computed bonus.
            bonus = ImpactfulCraftingBounds.MaximumSkillBonus(recipe, multiplier) ?? bonus;
            // Overflow throws here and is caught below, so the craft stops before materials are
            // used.
            var maximum = checked(output + bonus);
            // Bound authority work per button press; users can craft multiple separate batches.
            if (maximum > 128)
            {
                Tell(player, "Weldero supports at most 128 individual equipment outputs in one crafting action. Craft a smaller batch.");
                return false;
            }
            // The GUID in N format (32 hex digits) is the transaction identity that Commit later
            // insists on.
            waiting = new CraftContext { Gui = gui, Player = player, Recipe = recipe,
                Multiplier = multiplier, MaximumCount = maximum,
                Transaction = Guid.NewGuid().ToString("N") };
            SendPrepare(waiting);
            // Nothing is crafted now; the prepare reply re-invokes DoCrafting, which re-enters
            // Begin through the retry path.
            return false;
        }
        catch (Exception error)
        {
            Tell(player, "Weldero stopped crafting before materials were consumed: " + error.Message);
            NetworkAuthority.Log(error.ToString());
            return false;
        }
    }

    private static bool Matches(CraftContext context)
    {
        // A context stays valid only while the same local player has the GUI open on the same
        // recipe, with no upgrade selected and the same multiplier.
        return context.Player != null && context.Player == Player.m_localPlayer &&
            context.Gui != null && InventoryGui.IsVisible() &&
            RecipeField.GetValue(context.Gui) == context.Recipe &&
            UpgradeField.GetValue(context.Gui) == null &&
            (MultiField.GetValue(context.Gui) is true ? (int)MultiAmountField.GetValue(context.Gui) : 1)
                == context.Multiplier;
    }

    private static void SendPrepare(CraftContext context)
    {
        context.LastRequest = Time.unscaledTime;
        NetworkAuthority.Prepare(context.Transaction, context.Recipe, context.Multiplier,
            context.MaximumCount,
            reply => Deferred.Enqueue(() =>
            {
                // A reply for a context that is no longer waiting, because it was replaced,
                // cancelled or dropped, is ignored.
                if (!ReferenceEquals(waiting, context)) return;
                if (!string.IsNullOrEmpty(reply.Error))
                {
                    waiting = null;
                    Tell(context.Player, "Weldero: " + reply.Error);
                    return;
                }
                if (!Matches(context))
                {
                    waiting = null;
                    return;
                }
                // Authorized must be set before DoCrafting, because the re-entered Begin checks it
                // to reuse this context. The context stays in waiting until Begin takes it.
                context.Authorized = true;
                try { DoCrafting.Invoke(context.Gui, new object[] { context.Player }); }
                catch (Exception error)
                {
                    Active = null;
                    waiting = null;
                    NetworkAuthority.Log("Crafting callback failed: " + error);
                }
            }));
    }

    /// <summary>
    /// Called with the crafting outcome. On an error, every item tagged with this transaction is
    /// marked aborted and loses its commit flag, so recovery never commits it.
    /// </summary>
    internal static void Finish(CraftContext context, Exception error)
    {
        if (context == null) return;
        Active = null;
        if (error != null)
        {
            var transaction = context.Transaction;
            foreach (var item in KnownItems(context.Player).Concat(context.Created)
                .Where(x => transaction.Length > 0 && PendingTransaction(x) == transaction).Distinct())
            {
                item.m_customData["weldero.craftAborted"] = "1";
                item.m_customData.Remove("weldero.commitReady");
            }
            context.Player.m_customData.Remove(CompletionPrefix + context.Transaction);
            NetworkAuthority.Log("Vanilla crafting did not finish; no result disclosed: " + error);
            return;
        }
        // Upgrades and crafts that inserted nothing have no transaction to commit.
        if (context.Upgrade != null || context.Created.Count == 0) return;
        var requested = KnownItems(context.Player)
            .Concat(context.Created).Where(x => PendingTransaction(x) == context.Transaction).Distinct().ToList();
        // Durable until authority returns every sealed output.
        context.Player.m_customData[CompletionPrefix + context.Transaction] = "1";
        foreach (var item in requested) item.m_customData["weldero.commitReady"] = "1";
        Commit(context.Transaction, requested, context.Player, false);
    }

    private static string PendingTransaction(ItemDrop.ItemData item)
    {
        // Items without the pending key give an empty string, which callers treat as not pending.
        return item.m_customData.TryGetValue("weldero.pending", out var value) ? value : "";
    }

    /// <summary>
    /// Only copies that carry a pending transaction are tracked; both copies are kept because
    /// either may end up holding the result.
    /// </summary>
    internal static void ObserveClone(ItemDrop.ItemData original, ItemDrop.ItemData copy)
    {
        if (PendingTransaction(copy).Length == 0) return;
        ObserveItem(original); ObserveItem(copy); inventoryDirty = true;
    }

    /// <summary>
    /// Deduplicates by reference while pruning dead entries. Past 4096 entries the oldest are
    /// discarded first.
    /// </summary>
    private static void ObserveItem(ItemDrop.ItemData item)
    {
        if (PendingTransaction(item).Length == 0) return;
        for (var i = ObservedItems.Count - 1; i >= 0; i--)
        {
            if (!ObservedItems[i].TryGetTarget(out var observed)) ObservedItems.RemoveAt(i);
            else if (ReferenceEquals(observed, item)) return;
        }
        ObservedItems.Add(new WeakReference<ItemDrop.ItemData>(item));
        if (ObservedItems.Count > 4096) ObservedItems.RemoveRange(0, ObservedItems.Count - 4096);
    }

    /// <summary>
    /// Only inventories that hold at least one pending item are tracked, capped at the 256 most
    /// recent, and finding one schedules recovery.
    /// </summary>
    internal static void ObserveInventory(Inventory inventory)
    {
        var pending = false;
        foreach (var item in inventory.GetAllItems())
            if (PendingTransaction(item).Length > 0) { pending = true; ObserveItem(item); }
        if (!pending) return;
        var known = false;
        for (var i = ObservedInventories.Count - 1; i >= 0; i--)
        {
            if (!ObservedInventories[i].TryGetTarget(out var observed)) ObservedInventories.RemoveAt(i);
            else if (ReferenceEquals(observed, inventory)) known = true;
        }
        if (!known) ObservedInventories.Add(new WeakReference<Inventory>(inventory));
        if (ObservedInventories.Count > 256) ObservedInventories.RemoveRange(0, ObservedInventories.Count - 256);
        inventoryDirty = true;
    }

    /// <summary>
    /// Yields the main inventory, the equipped items, and every item-typed or inventory-typed
    /// instance field found by reflection across the player's type hierarchy. The same item can be
    /// yielded more than once.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> HeldItems(Player player)
    {
        foreach (var item in player.GetInventory().GetAllItems()) yield return item;
        foreach (var item in EquipmentInterop.Equipped(player))
            yield return item;
        for (var type = player.GetType(); type != null; type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType) &&
                    field.GetValue(player) is ItemDrop.ItemData item) yield return item;
                if (typeof(Inventory).IsAssignableFrom(field.FieldType) &&
                    field.GetValue(player) is Inventory inventory)
                    foreach (var contained in inventory.GetAllItems()) yield return contained;
            }
    }

    /// <summary>
    /// Registering the main inventory first means it is tracked whenever it holds pending items.
    /// Every found item is re-observed, so items that move stay tracked, and the result is distinct
    /// by reference.
    /// </summary>
    private static List<ItemDrop.ItemData> KnownItems(Player player)
    {
        ObserveInventory(player.GetInventory());
        var result = HeldItems(player).ToList();
        foreach (var reference in ObservedInventories.ToArray())
            if (reference.TryGetTarget(out var inventory)) result.AddRange(inventory.GetAllItems());
        foreach (var reference in ObservedItems.ToArray())
            // Wear can unequip or move an item into another live inventory; retain its provenance.
            if (reference.TryGetTarget(out var item)) result.Add(item);
        foreach (var item in result) ObserveItem(item);
        return result.Distinct().ToList();
    }
    /// <summary>
    /// All requested items must agree on one output count from 1 to 128, and the transaction must
    /// be a 32-hex GUID. Otherwise nothing is sent and the items stay pending. With lookupOnly, the
    /// authority is only asked for an existing commit.
    /// </summary>
    private static void Commit(string transaction, List<ItemDrop.ItemData> requested,
        Player player, bool lookupOnly, Action<string> notifyError = null)
    {
        var outputCounts = requested.Select(x => x.m_customData.TryGetValue("weldero.outputCount", out var raw)
            && int.TryParse(raw, out var value) ? value : 0)
            .Distinct().ToList();
        if (outputCounts.Count != 1 || outputCounts[0] < 1 || outputCounts[0] > 128 || !Guid.TryParseExact(transaction, "N", out _))
        { NetworkAuthority.Log("Pending craft has invalid identity/count; preserved without effects."); notifyError?.Invoke("Pending craft has invalid identity/count; preserved without effects."); return; }
        Recovering[transaction] = Time.unscaledTime;
        if (lookupOnly)
            NetworkAuthority.FetchCommitted(transaction, outputCounts[0], reply => Deferred.Enqueue(() => Apply(reply)));
        else
            NetworkAuthority.Commit(transaction, outputCounts[0], reply => Deferred.Enqueue(() => Apply(reply)));
        return;
        // Runs from Update through Deferred. An error or an uncommitted reply leaves every item
        // pending for a later retry.
        void Apply(AuthorityReply reply)
        {
            if (player != Player.m_localPlayer) return;
            if (!string.IsNullOrEmpty(reply.Error))
            { NetworkAuthority.Log("Craft result pending: " + reply.Error); notifyError?.Invoke(reply.Error); return; }
            if (reply.Kind == "uncommitted") return;
            try
            {
                // The number of items returned must equal the output count recorded on the items,
                // so a partial reply changes nothing.
                if (reply.Items.Count != outputCounts[0]) throw new InvalidOperationException("Authority output count does not match the transaction.");
                // Includes copies found anywhere that still carry this transaction, leaving out
                // aborted items and those already completed.
                var affected = KnownItems(player).Concat(requested)
                    .Where(x => PendingTransaction(x) == transaction &&
                    !x.m_customData.ContainsKey("weldero.craftAborted") && !ItemFate.HasCompletedMetadata(x)).Distinct().ToList();
                // Verify every slot before changing any inventory item.
                foreach (var item in affected)
                {
                    if (!item.m_customData.TryGetValue("weldero.outputCount", out var raw) || !int.TryParse(raw, out var count) || count != outputCounts[0] ||
                        !item.m_customData.TryGetValue("weldero.output", out var index) || !int.TryParse(index, out var output) || output < 0 || output >= reply.Items.Count) throw new InvalidOperationException("Pending item output identity is invalid.");
                    // Each slot's signed item must name this transaction, the item id derived from
                    // the transaction and output index, and verify for this item's prefab; any
                    // single failure aborts the whole batch.
                    var signed = reply.Items[output];
                    var parsed = FateprintSerializer.Deserialize(signed.Json);
                    if (!parsed.IsValid || parsed.Value?.TransactionId != transaction
                        || parsed.Value.ItemId != NetworkAuthority.ItemId(transaction, output)
                        || !NetworkAuthority.Verify(signed.Json,
                            Classification.PrefabName(item), signed.Signature, signed.Issuer)) throw new InvalidOperationException("Authority returned a result for a different item.");
                }
                var revealed = new HashSet<int>();
                // Disclose the original carried piece first while preserving the authority's value for its sealed index.
                var carried = new HashSet<ItemDrop.ItemData>(HeldItems(player));
                // Carried items sort first, so when a clone shares an output index, the carried
                // one triggers the reveal; the revealed set fires at most once per index.
                foreach (var item in affected.OrderByDescending(carried.Contains))
                {
                    var index = int.Parse(item.m_customData["weldero.output"], CultureInfo.InvariantCulture);
                    // Durability keeps its ratio across the new maximum: 60 of 100 becomes 90 if
                    // the signed values raise the maximum to 150. Items with no maximum count as
                    // full.
                    var ratio = item.GetMaxDurability() is > 0 and var max ? Mathf.Clamp01(item.m_durability / max) : 1;
                    ItemFate.WriteSigned(item, reply.Items[index]);
                    item.m_durability = ratio * item.GetMaxDurability();
                    if (revealed.Add(index)) reveal?.Invoke(item);
                }
                player.m_customData.Remove(CompletionPrefix + transaction);
                Recovering.Remove(transaction);
                var inventories = new HashSet<Inventory> { player.GetInventory() };
                foreach (var reference in ObservedInventories)
                    if (reference.TryGetTarget(out var inventory)) inventories.Add(inventory);
                // Every tracked live inventory is notified, because copies may have been rewritten
                // outside the main one.
                foreach (var inventory in inventories) Changed.Invoke(inventory, new object[] { false, false });
                inventoryDirty = false;
            }
            catch (Exception error)
            {
                NetworkAuthority.Log("Preserved pending crafted equipment: " + error.Message);
                notifyError?.Invoke(error.Message);
            }
        }
    }

    /// <summary>
    /// Groups unfinished, non-aborted items by transaction and skips any touched in the last five
    /// seconds. A group is committed only if the player marker or any item's commit flag says
    /// crafting finished; otherwise it is only looked up, so an interrupted craft is never
    /// committed here.
    /// </summary>
    private static void RecoverPending(Player player)
    {
        foreach (var group in KnownItems(player).Where(x => PendingTransaction(x).Length > 0 &&
                     !x.m_customData.ContainsKey("weldero.craftAborted") && !ItemFate.HasCompletedMetadata(x))
                 .GroupBy(PendingTransaction).ToList())
        {
            if (Recovering.TryGetValue(group.Key, out var last) && Time.unscaledTime - last < 5) continue;
            var items = group.ToList();
            var finishing = player.m_customData.ContainsKey(CompletionPrefix + group.Key) ||
                items.Any(x => x.m_customData.ContainsKey("weldero.commitReady"));
            // Preserve each exact transaction and output. Recovery never regenerates or rerolls.
            if (finishing) foreach (var item in items) item.m_customData["weldero.commitReady"] = "1";
            Commit(group.Key, items, player, !finishing);
        }
    }

    /// <summary>
    /// Manual recovery over held items only. It forces a full commit for each pending transaction
    /// whose items this character crafted and builds a status message.
    /// </summary>
    public static string RecoverLegacyPending()
    {
        var player = Player.m_localPlayer;
        if (player == null) return "Weldero: join the original crafting world first.";
        if (!NetworkAuthority.Ready) return "Weldero: " + NetworkAuthority.StatusMessage;
        // Distinct matters because HeldItems can yield the same item through both the inventory
        // and a field.
        var held = HeldItems(player).Distinct().ToList();
        var diagnostics = held.Where(ItemFate.HasCompletedMetadata).Select(ItemFate.Diagnose).ToList();
        var pending = held.Where(x => PendingTransaction(x).Length > 0 && !ItemFate.HasCompletedMetadata(x)).ToList();
        var skipped = pending.Count(x => x.m_customData.ContainsKey("weldero.craftAborted"));
        var recoverable = pending.Where(x => !x.m_customData.ContainsKey("weldero.craftAborted")
            && x.m_crafterID == player.GetPlayerID()).ToList();
        var errors = new List<string>();
        foreach (var group in recoverable.GroupBy(PendingTransaction).ToList())
        {
            foreach (var item in group) item.m_customData["weldero.commitReady"] = "1";
            player.m_customData[CompletionPrefix + group.Key] = "1";
            // errors receives only failures reported before Commit returns, such as an invalid
            // identity; failures in the later reply reach the player through Tell.
            Commit(group.Key, group.ToList(), player, false, error => { errors.Add(error); Tell(player, "Weldero recovery: " + error); });
        }
        var result = errors.Count > 0
            ? "Recovery left affected items pending: " + string.Join("; ", errors.Distinct())
            : recoverable.Count > 0 ? "Recovery requested for " + recoverable.Count +
                " pending item(s). The original transaction is reused; existing outcomes cannot reroll."
            : "No eligible pending items found in your inventory or equipped slots.";
        // Pending items that are neither aborted nor recoverable are those whose crafter ID
        // differs from this character.
        var otherCharacters = pending.Count - skipped - recoverable.Count;
        if (otherCharacters > 0)
        result += " " + otherCharacters + " pending item(s) require the original crafting character on the original server.";
        if (skipped > 0) result += " " + skipped + " aborted output(s) were left unchanged.";
        var mismatched = diagnostics.Count(x => x.Status == FateStatus.DifferentAuthority);
        var invalid = diagnostics.Count(x => x.Status is FateStatus.InvalidData or FateStatus.MissingProof or FateStatus.InvalidSignature);
        if (mismatched > 0)
            result += " " + mismatched + " completed item(s) use a different authority; their perk data is preserved. " +
                "If this started after an update, the admin must restore the original authority key from backup, restart the server, then players reconnect. " +
                "Pending recovery cannot repair a changed signing key.";
        if (invalid > 0)
            result += " " + invalid + " completed item(s) have invalid data or missing/invalid signatures. " +
                "Check their tooltip and restore a valid item or character backup; completed items are not rerolled.";
        // The verified summary is added only when nothing was mismatched, invalid or recovered.
        if (diagnostics.Count > 0 && mismatched == 0 && invalid == 0 && recoverable.Count == 0)
            result += " " + diagnostics.Count + " completed Fateprint(s) are verified, including any Default outcomes.";
        return result;
    }

    /// <summary>
    /// Marks every copy aborted, then unequips and removes this transaction's items from each
    /// tracked inventory, and drops the completion marker.
    /// </summary>
    private static void RollbackInserted(CraftContext context, IEnumerable<ItemDrop.ItemData> staged)
    {
        var pending = KnownItems(context.Player).Concat(staged)
            .Where(x => PendingTransaction(x) == context.Transaction).Distinct().ToList();
        // Simple inventory removal can leave a pending item equipped.
        foreach (var item in pending)
        {
            item.m_customData["weldero.craftAborted"] = "1";
            item.m_customData.Remove("weldero.commitReady");
        }
        foreach (var item in pending) context.Player.UnequipItem(item, false);
        var inventories = new HashSet<Inventory> { context.Player.GetInventory() };
        foreach (var reference in ObservedInventories.ToArray())
            if (reference.TryGetTarget(out var inventory)) inventories.Add(inventory);
        foreach (var inventory in inventories)
            foreach (var item in inventory.GetAllItems().Where(x =>
                         PendingTransaction(x) == context.Transaction).ToArray())
            {
                item.m_customData["weldero.craftAborted"] = "1";
                inventory.RemoveItem(item);
            }
        context.Player.m_customData.Remove(CompletionPrefix + context.Transaction);
    }

    /// <summary>
    /// Takes over item insertion only for the Active context on the crafting player's own inventory
    /// and the recipe's prefab; returns true to leave other insertions unchanged. Once handled it
    /// returns false, with result set to the last inserted item or null.
    /// </summary>
    internal static bool Insert(Inventory inventory, string name, int stack, int quality, int variant,
        long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, ref ItemDrop.ItemData result)
    {
        var context = Active;
        if (context == null || ReferenceEquals(context.Player.GetInventory(), inventory) == false ||
            name != context.Recipe.m_item.gameObject.name) return true;
        // Upgrades of items without metadata need no individual handling.
        if (context.Upgrade != null && !ItemFate.HasMetadata(context.Upgrade)) return true;
        // New crafts may not exceed the prepared maximum or the free slots; upgrades skip that
        // bound.
        if (stack < 1 || (context.Upgrade == null && (stack > context.MaximumCount || inventory.GetEmptySlots() < stack)))
        { result = null; return false; }
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) { result = null; return false; }
        var staged = new List<ItemDrop.ItemData>();
        for (var i = 0; i < stack; i++)
        {
            // Each unit is cloned separately so that it carries its own metadata, for example a
            // stack of 3 gives items with output 0, 1 and 2, each with outputCount 3.
            var item = (context.Upgrade ?? prefab.GetComponent<ItemDrop>().m_itemData).Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_equipped = false;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated;
            item.m_pickedUp = pickedUp;
            ItemFate.EnsureIndividual(item);
            if (context.Upgrade != null)
            {
                // Keep the authority allocation and signed values on enhanced gear.
                ItemFate.Preserve(context.Upgrade, item);
            }
            else
            {
                // Clearing inherited weldero keys first stops prefab data from leaking a stale
                // transaction or result into the new item.
                foreach (var key in item.m_customData.Keys.Where(x => x.StartsWith("weldero.", StringComparison.Ordinal)).ToArray())
                    item.m_customData.Remove(key);
                item.m_customData["weldero.craftProtocol"] = "2";
                item.m_customData["weldero.pending"] = context.Transaction;
                item.m_customData["weldero.output"] = i.ToString(CultureInfo.InvariantCulture);
                item.m_customData["weldero.outputCount"] = stack.ToString(CultureInfo.InvariantCulture);
            }
            item.m_durability = item.GetMaxDurability();
            staged.Add(item);
            ObserveItem(item);
        }
        var inserted = new List<ItemDrop.ItemData>();
        foreach (var item in staged)
        {
            // Only the first unit uses the requested grid position when it is valid; the rest go
            // to any free slot.
            if (!(inserted.Count == 0 && position.x >= 0 && position.y >= 0
                ? inventory.AddItem(item, position) : inventory.AddItem(item)))
            {
                // On a failed add, new crafts are marked aborted and removed everywhere; any units
                // already added are also removed directly.
                if (context.Upgrade == null) RollbackInserted(context, staged);
                foreach (var added in inserted) inventory.RemoveItem(added);
                result = null;
                return false;
            }
            inserted.Add(item);
        }
        if (context.Upgrade == null) context.Created.AddRange(inserted);
        result = inserted.LastOrDefault();
        return false;
    }

    private static void Tell(Player player, string text)
    {
        if (player != null) player.Message(MessageHud.MessageType.Center, text);
    }
}
