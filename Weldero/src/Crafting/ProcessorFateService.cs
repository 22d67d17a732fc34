/*
 * Tags equipment spawned by the foundry cooking station and holds each tagged drop until the
 * network authority returns a signed fate for it. SpawnItem and DropAllItems are bracketed by
 * Begin and End, which push a thread-local context listing the finished equipment conversions.
 * Each ItemDrop created inside that bracket consumes one conversion and gets a JSON marker in its
 * custom data. Update sends throttled requests for marked drops over routed RPCs, or handles them
 * directly on the authority, and Apply matches replies back to drops, writes the signature and
 * removes the marker. Marked drops cannot be picked up or despawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Weldero.Core;
using Weldero.Items;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Crafting;

/// <summary>
/// Marker stored as JSON under the item's "weldero.processor" key; ZDOIDs are split into user and
/// id parts, and FullDurability copies the station's spawn-full-durability setting.
/// </summary>
internal sealed class ProcessorOutput
{
    public int Schema = 1;
    public string Transaction = "";
    public long World;
    public string Station = "";
    public string Input = "";
    public string Output = "";
    public long OutputPeer;
    public uint OutputId;
    public long StationPeer;
    public uint StationId;
    public bool FullDurability;
}

/// <summary>
/// Shared by request and reply: a request fills Peer, Id and Transaction, and Handle echoes them
/// and sets exactly one of Result, Excluded or Error. Version defaults to the local build, so
/// mismatches are rejected by Handle and ignored by OnReply.
/// </summary>
internal sealed class ProcessorMessage
{
    public string Version = NetworkAuthority.Version;
    public string Transaction = "";
    public long Peer;
    public uint Id;
    public SignedFate? Result;
    public bool Excluded;
    public string Error = "";
}

public static class ProcessorFateService
{
    internal const string Foundry = "piece_FrostFoundry";
    private const string RequestRpc = "Weldero.Processor.Request.v1";
    private const string ReplyRpc = "Weldero.Processor.Reply.v1";
    private static readonly FieldInfo ViewField = AccessTools.Field(typeof(ItemDrop), "m_nview");
    /// <summary>
    /// Maps each marked drop to the unscaled time before which no new request is sent; 0 means the
    /// next pass.
    /// </summary>
    private static readonly Dictionary<ItemDrop, float> Pending = new();
    /// <summary>
    /// Last logged error per key, so Report can suppress repeats.
    /// </summary>
    private static readonly Dictionary<string, string> LastErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-sender window start and request count, enforced in OnRequest.
    /// </summary>
    private static readonly Dictionary<long, (float Window, int Count)> Rates = new();
    /// <summary>
    /// RPC instance the handlers were registered on; a different instance triggers re-registration.
    /// </summary>
    private static ZRoutedRpc? registered;
    private static float nextUpdate;
    /// <summary>
    /// Innermost active context on this thread; each context keeps the one it replaced in Previous,
    /// so End restores them in reverse order.
    /// </summary>
    [ThreadStatic] private static OutputContext? current;

    internal sealed class OutputContext
    {
        internal OutputContext? Previous;
        internal CookingStation Station = null!;
        internal ZDO Source = null!;
        internal bool RecordCrafter;
        /// <summary>
        /// Expected conversions per output prefab name, one per finished slot, dequeued as matching
        /// drops are created.
        /// </summary>
        internal readonly Dictionary<string, Queue<CookingStation.ItemConversion>> Outputs
            = new(StringComparer.Ordinal);
        internal readonly List<ItemDrop> Created = new();
    }

    /// <summary>
    /// Reads the drop's private network view by reflection; null for a destroyed or missing drop.
    /// </summary>
    internal static ZNetView? View(ItemDrop drop)
    {
        return drop ? ViewField.GetValue(drop) as ZNetView : null;
    }

    internal static string WorldIdentity(ZDOID id)
    {
        return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Built from the world UID and the output's ZDOID; Apply recomputes it from the drop's current
    /// ZDO and skips replies whose transaction differs.
    /// </summary>
    internal static string TransactionFor(ZDO output)
    {
        return NetworkAuthority.ItemId("processor:" + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ":" + WorldIdentity(output.m_uid), 0);
    }

    /// <summary>
    /// Uses the foundry prefab's conversions rather than the placed station's. Only the first
    /// input/output match is checked, and it counts only if its output is equipment; null when the
    /// scene, prefab or station is unavailable.
    /// </summary>
    internal static CookingStation.ItemConversion? Conversion(string input, string output)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Foundry) : null;
        var station = prefab ? prefab.GetComponent<CookingStation>() : null;
        if (!station)
        {
            return null;
        }
        var match = station.m_conversion
            .Where(c => c.m_from && c.m_to && c.m_from.name == input && c.m_to.name == output)
            .ToArray();
        return match.Length == 0 || !IsEquipment(match[0].m_to.m_itemData)
            ? null
            : match[0];
    }

    /// <summary>
    /// Item types not listed here, such as materials or consumables, are never tagged.
    /// </summary>
    private static bool IsEquipment(ItemDrop.ItemData item)
    {
        return item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Torch
            or ItemDrop.ItemData.ItemType.Shoulder
            or ItemDrop.ItemData.ItemType.Utility
            or ItemDrop.ItemData.ItemType.Tool
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Trinket;
    }

    internal static OutputContext? Begin(CookingStation station, int slot = -1, string? output = null)
    {
        var view = station.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // Only the owner of a foundry ZDO tags outputs; other stations and non-owned copies get
        // null, which makes End a no-op.
        if (zdo is null || !view.IsOwner() || zdo.GetPrefab() != Foundry.GetStableHashCode())
        {
            return null;
        }
        var context = new OutputContext { Previous = current, Station = station,
            Source = zdo, RecordCrafter = station.m_recordCrafter };
        // slot limits the scan to one slot (-1 means all) and output to one item name. Each slot
        // must be Done in the ZDO and adds at most one conversion, the first whose output matches
        // and passes Conversion; two finished slots with the same output give a queue of two.
        for (var candidate = 0; candidate < station.m_slots.Length; candidate++)
        {
            if (slot >= 0 && slot != candidate)
            {
                continue;
            }
            var item = zdo.GetString("slot" + candidate.ToString(CultureInfo.InvariantCulture), "");
            if (zdo.GetInt("slotstatus" + candidate.ToString(CultureInfo.InvariantCulture), 0) != (int)CookingStation.Status.Done)
            {
                continue;
            }
            if (output != null && output != item)
            {
                continue;
            }
            foreach (var conversion in station.m_conversion)
            {
                if (!conversion.m_from || !conversion.m_to || conversion.m_to.name != item
                    || Conversion(conversion.m_from.name, item) is null)
                {
                    continue;
                }
                if (!context.Outputs.TryGetValue(item, out var queue))
                {
                    context.Outputs[item] = queue = new Queue<CookingStation.ItemConversion>();
                }
                queue.Enqueue(conversion);
                break;
            }
        }
        if (context.Outputs.Count == 0)
        {
            return null;
        }
        // Without a local player there is no crafter name to record, so do not
        // allow vanilla to persist an empty PlayerName.
        if (!Player.m_localPlayer)
        {
            station.m_recordCrafter = false;
        }
        // Pushed only when something will be tagged, so stations with no equipment output leave
        // current untouched.
        current = context;
        return context;
    }

    internal static void Created(ItemDrop drop)
    {
        var context = current;
        // Drops that already carry fate metadata, or that are created outside a Begin/End bracket,
        // are left alone.
        if (context is null || !drop || ItemFate.HasMetadata(drop.m_itemData))
        {
            return;
        }
        var item = Classification.PrefabName(drop.m_itemData);
        // Each matching drop consumes one queued conversion; extra drops of the same prefab beyond
        // the finished slots stay unmarked.
        if (!context.Outputs.TryGetValue(item, out var queue) || queue.Count == 0)
        {
            return;
        }
        var view = View(drop);
        var zdo = view ? view.GetZDO() : null;
        if (zdo is null || !view!.IsOwner())
        {
            return;
        }
        var conversion = queue.Dequeue();
        var marker = new ProcessorOutput
        {
            Transaction = TransactionFor(zdo),
            World = ZNet.instance.GetWorldUID(),
            OutputPeer = zdo.m_uid.UserID,
            OutputId = zdo.m_uid.ID,
            StationPeer = context.Source.m_uid.UserID,
            StationId = context.Source.m_uid.ID,
            Station = Foundry,
            Input = conversion.m_from.name,
            Output = item,
            FullDurability = context.Station.m_spawnFullDurability,
        };
        // Written and saved to the ZDO before Observe, so the Load in Update still finds the
        // marker instead of dropping the item from Pending.
        drop.m_itemData.m_customData["weldero.processor"] = JsonConvert.SerializeObject(marker);
        ItemFate.EnsureIndividual(drop.m_itemData);
        ItemDrop.SaveToZDO(drop.m_itemData, zdo);
        context.Created.Add(drop);
        Observe(drop);
    }

    internal static void End(OutputContext? context)
    {
        if (context is null)
        {
            return;
        }
        // Restores the outer context before the saves below, and puts back the crafter flag
        // captured before Begin changed it.
        current = context.Previous;
        if (context.Station)
        {
            context.Station.m_recordCrafter = context.RecordCrafter;
        }
        // Save the completed objects explicitly when this code owns them.
        foreach (var drop in context.Created)
        {
            var view = View(drop);
            if (view && view.IsValid() && view.IsOwner())
            {
                ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
            }
        }
    }

    internal static bool Unresolved(ItemDrop drop)
    {
        return drop && drop.m_itemData.m_customData.ContainsKey("weldero.processor");
    }

    /// <summary>
    /// Called on creation and after every Load; a drop that is already pending keeps its current
    /// retry time.
    /// </summary>
    internal static void Observe(ItemDrop drop)
    {
        if (!Unresolved(drop))
        {
            return;
        }
        ItemFate.EnsureIndividual(drop.m_itemData);
        if (!Pending.ContainsKey(drop))
        {
            Pending.Add(drop, 0f);
        }
    }

    public static void Update()
    {
        if (ZRoutedRpc.instance is null || !ZNet.instance)
        {
            return;
        }
        // When ZRoutedRpc.instance changes, handlers are registered on the new instance and rate
        // limits, logged errors and the throttle are reset.
        if (!ReferenceEquals(registered, ZRoutedRpc.instance))
        {
            registered = ZRoutedRpc.instance;
            registered.Register<string>(RequestRpc, OnRequest);
            registered.Register<string>(ReplyRpc, OnReply);
            Rates.Clear();
            LastErrors.Clear();
            nextUpdate = 0f;
        }
        if (Time.unscaledTime < nextUpdate)
        {
            return;
        }
        // A pass runs at most every 0.2 s and sends at most 4 requests. Each drop then waits 2 s
        // before it is asked again, so a lost reply is retried.
        nextUpdate = Time.unscaledTime + 0.2f;
        var sent = 0;
        foreach (var pair in Pending.ToArray())
        {
            var drop = pair.Key;
            // Destroyed drops and drops whose marker is gone leave Pending; drops owned elsewhere
            // stay listed but are not requested from here.
            if (!drop || !Unresolved(drop))
            {
                Pending.Remove(drop);
                continue;
            }
            var view = View(drop);
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                continue;
            }
            // Reloads from the ZDO so a marker already cleared there is noticed before a request
            // goes out.
            drop.Load();
            if (!Unresolved(drop))
            {
                Pending.Remove(drop);
                continue;
            }
            if (!NetworkAuthority.Ready || Time.unscaledTime < pair.Value || sent >= 4)
            {
                continue;
            }
            Pending[drop] = Time.unscaledTime + 2f;
            try
            {
                var marker = ReadMarker(drop.m_itemData);
                var zdo = view.GetZDO();
                var request = new ProcessorMessage
                {
                    Peer = zdo.m_uid.UserID,
                    Id = zdo.m_uid.ID,
                    Transaction = marker.Transaction,
                };
                sent++;
                // On the authority the request is handled in-process and applied at once, with
                // this peer's own UID as sender.
                if (NetworkAuthority.IsAuthority)
                {
                    Apply(Handle(ZNet.GetUID(), request));
                }
                else
                {
                    registered.InvokeRoutedRPC(RequestRpc, JsonConvert.SerializeObject(request));
                }
            }
            catch (Exception exception)
            {
                // Failures such as an unreadable marker are logged once per drop instance, and the
                // drop is retried after its 2 s wait.
                Report(drop.GetInstanceID().ToString(CultureInfo.InvariantCulture), exception.Message);
            }
        }
    }

    internal static ProcessorOutput ReadMarker(ItemDrop.ItemData item)
    {
        // Markers longer than 4096 characters are refused before deserialising.
        if (!item.m_customData.TryGetValue("weldero.processor", out var json) || json.Length > 4096)
        {
            throw new InvalidOperationException("Missing or oversized foundry output identity.");
        }
        return JsonConvert.DeserializeObject<ProcessorOutput>(json)
            ?? throw new InvalidOperationException("Invalid foundry output identity.");
    }

    private static ProcessorMessage Handle(long sender, ProcessorMessage request)
    {
        var result = new ProcessorMessage
        {
            Peer = request.Peer,
            Id = request.Id,
            Transaction = request.Transaction,
        };
        try
        {
            if (request.Version != NetworkAuthority.Version)
            {
                throw new InvalidOperationException("Weldero versions must match exactly.");
            }
            result.Result = NetworkAuthority.ProcessEquipmentOutput(
                sender, new ZDOID(request.Peer, request.Id), request.Transaction);
            // A null result is sent back as Excluded, which makes Apply remove the marker without
            // writing a signature.
            result.Excluded = result.Result is null;
        }
        catch (Exception exception)
        {
            result.Error = exception.Message;
        }
        return result;
    }

    private static void OnRequest(long sender, string json)
    {
        if (!NetworkAuthority.IsAuthority || json.Length > 4096)
        {
            return;
        }
        // Fixed 60 s window per sender. The count read here is the value before this request, so
        // requests 1 to 180 in a window are handled and later ones are dropped until 60 s after
        // the window began.
        if (!Rates.TryGetValue(sender, out var window)
            || Time.unscaledTime - window.Window >= 60)
        {
            window = (Time.unscaledTime, 0);
        }
        Rates[sender] = (window.Window, window.Count + 1);
        if (window.Count >= 180)
        {
            return;
        }
        try
        {
            if (JsonConvert.DeserializeObject<ProcessorMessage>(json) is { } request)
            {
                registered?.InvokeRoutedRPC(sender, ReplyRpc,
                    JsonConvert.SerializeObject(Handle(sender, request)));
            }
        }
        catch (Exception exception)
        {
            Report("request:" + sender, exception.Message);
        }
    }

    private static void OnReply(long sender, string json)
    {
        // Replies are taken only by a ready non-authority peer, only from the server peer and only
        // up to 200000 characters; a version mismatch is silently ignored.
        if (NetworkAuthority.IsAuthority || !NetworkAuthority.Ready || json.Length > 200000
            || sender != ZNet.instance.GetServerPeer()?.m_uid)
        {
            return;
        }
        try
        {
            if (JsonConvert.DeserializeObject<ProcessorMessage>(json) is { Version: NetworkAuthority.Version } response)
            {
                Apply(response);
            }
        }
        catch (Exception exception)
        {
            Report("reply", exception.Message);
        }
    }

    private static void Apply(ProcessorMessage response)
    {
        if (!string.IsNullOrEmpty(response.Error))
        {
            Report(response.Transaction, response.Error);
            return;
        }
        if (response.Result is null && !response.Excluded)
        {
            return;
        }
        // A reply names a ZDOID rather than a drop, so all pending drops are scanned. A drop must
        // match that ZDOID, its marker's transaction and the transaction recomputed from its ZDO.
        foreach (var drop in Pending.Keys.ToArray())
        {
            var view = View(drop);
            if (!view || !view.IsValid() || !view.IsOwner() || !Unresolved(drop))
            {
                continue;
            }
            // Reload before matching so a copy that received its data late is
            // still recognised.
            drop.Load();
            if (!view.IsValid() || !view.IsOwner() || !Unresolved(drop))
            {
                continue;
            }
            var zdo = view.GetZDO();
            if (zdo.m_uid != new ZDOID(response.Peer, response.Id))
            {
                continue;
            }
            var marker = ReadMarker(drop.m_itemData);
            if (marker.Transaction != response.Transaction
                || response.Transaction != TransactionFor(zdo))
            {
                continue;
            }
            if (response.Excluded)
            {
                drop.m_itemData.m_customData.Remove("weldero.processor");
                ItemDrop.SaveToZDO(drop.m_itemData, zdo);
                Pending.Remove(drop);
                LastErrors.Remove(response.Transaction);
                continue;
            }
            // The signed record must name this transaction and the item id derived from it.
            // Otherwise the throw aborts the scan and reaches the caller's catch, leaving the drop
            // pending.
            var read = FateprintSerializer.Deserialize(response.Result!.Json);
            if (!read.IsValid || read.Value?.TransactionId != response.Transaction
                || read.Value.ItemId != NetworkAuthority.ItemId(response.Transaction, 0))
            {
                throw new InvalidOperationException("The foundry receipt belongs to a different output.");
            }
            // preserve vanilla durability by ratio without creating a healthy
            // copy of a damaged input; balance may opt into a fresh item.
            var maximum = drop.m_itemData.GetMaxDurability();
            // Example: durability 50 of max 200 gives ratio 0.25; if the max after WriteSigned is
            // 240, durability becomes 60, or 240 when FullDurability is set. A max of zero or less
            // counts as ratio 1.
            var ratio = maximum <= 0f ? 1f : Mathf.Clamp01(drop.m_itemData.m_durability / maximum);
            ItemFate.WriteSigned(drop.m_itemData, response.Result!);
            drop.m_itemData.m_durability = (marker.FullDurability ? 1f : ratio) * drop.m_itemData.GetMaxDurability();
            drop.m_itemData.m_customData.Remove("weldero.processor");
            ItemDrop.SaveToZDO(drop.m_itemData, zdo);
            Pending.Remove(drop);
            LastErrors.Remove(response.Transaction);
        }
    }

    private static void Report(string key, string error)
    {
        // An identical repeat for a key is not logged again; the table is emptied once it passes
        // 512 entries to bound its size.
        if (LastErrors.TryGetValue(key, out var previous) && previous == error)
        {
            return;
        }
        if (LastErrors.Count > 512)
        {
            LastErrors.Clear();
        }
        LastErrors[key] = error;
        NetworkAuthority.Log("Foundry output preserved pending: " + error);
    }
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SpawnItem))]
internal static class ProcessorSpawnPatch
{
    /// <summary>
    /// Passes the slot and item name so only that slot's output is tagged.
    /// </summary>
    private static void Prefix(CookingStation __instance, string name, int slot, out ProcessorFateService.OutputContext? __state)
    {
        __state = ProcessorFateService.Begin(__instance, slot, name);
    }

    /// <summary>
    /// End runs even when SpawnItem throws, and the exception is rethrown unchanged.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception, ProcessorFateService.OutputContext? __state)
    {
        ProcessorFateService.End(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.DropAllItems))]
internal static class ProcessorDestructionPatch
{
    /// <summary>
    /// Default arguments make Begin consider every finished slot before they are all dropped.
    /// </summary>
    private static void Prefix(CookingStation __instance, out ProcessorFateService.OutputContext? __state)
    {
        __state = ProcessorFateService.Begin(__instance);
    }

    private static Exception? Finalizer(Exception? __exception, ProcessorFateService.OutputContext? __state)
    {
        ProcessorFateService.End(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), typeof(ItemDrop), typeof(bool))]
internal static class ProcessorCreatedPatch
{
    private static void Postfix(ItemDrop item) => ProcessorFateService.Created(item);
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
internal static class ProcessorLoadedPatch
{
    private static void Postfix(ItemDrop __instance) => ProcessorFateService.Observe(__instance);
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
internal static class ProcessorPickupPatch
{
    private static void Postfix(ItemDrop __instance, ref bool __result)
    {
        // Loads first so the marker state in the ZDO is current; marked drops cannot be picked up
        // until resolved.
        __instance.Load();
        if (ProcessorFateService.Unresolved(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
internal static class ProcessorPendingDespawnPatch
{
    /// <summary>
    /// Returning false skips the timed despawn while the marker remains.
    /// </summary>
    private static bool Prefix(ItemDrop __instance)
    {
        __instance.Load();
        return !ProcessorFateService.Unresolved(__instance);
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
internal static class ProcessorPendingHoverPatch
{
    private static void Postfix(ItemDrop __instance, ref string __result)
    {
        if (ProcessorFateService.Unresolved(__instance))
        {
            __result += "\n<color=#E6B75C>Waiting for the server to finish this item's Fateprint.</color>";
        }
    }
}
