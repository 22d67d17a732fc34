/*
 * Runs the client side of reforge and salvage as a state machine saved with the character and
 * driven by a server authority. Begin checks a quote, saves a session with item locks, and asks
 * the server to prepare. Replies are queued and handled one per Update, and Receive moves on by
 * receipt state to payment, delivery and completion. Every local change runs inside
 * CheckpointWithChests, which snapshots inventory, equipment, chests and session, applies the
 * change, then saves and re-reads the profile, and rolls back when a step fails before the save.
 * An epoch counter drops stale callbacks, and a corrupt flag blocks further actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Weldero.Compatibility;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Items;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Forging;

public static partial class ForgeService
{
    /// <summary>
    /// Reflection handles: the inventory's Changed notification refreshes the inventory after a
    /// change, and the profile's cached player-data bytes are used to verify a save.
    /// </summary>
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
    private static readonly FieldInfo SavedPlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
    /// <summary>
    /// Player custom-data keys for the serialized pending session and for the id of the last
    /// completed session.
    /// </summary>
    private const string SessionKey = "weldero.forge.session";
    private const string CompletedKey = "weldero.forge.completed";
    /// <summary>
    /// The network callback only enqueues here; Update runs one entry per frame, so state changes
    /// happen on the update loop.
    /// </summary>
    private static readonly global::System.Collections.Generic.Queue<Action> Replies = new();
    private static Player? player;
    internal static bool Mutating { get; private set; }
    /// <summary>
    /// Session is the locally saved operation; record is the latest server receipt for it, which
    /// stays null until one arrives in this run.
    /// </summary>
    private static Session? session;
    private static ForgeRecord? record;
    /// <summary>
    /// Incremented on a change of local player and on shutdown. Callbacks capture it and do nothing
    /// if it has moved.
    /// </summary>
    private static int epoch;
    /// <summary>
    /// Set when the saved session cannot be read or when the outcome of a checkpoint is uncertain.
    /// While it is set, Try refuses every action and checkpoints refuse to start, until the local
    /// player changes.
    /// </summary>
    private static bool corrupt;
    /// <summary>
    /// True only while a checkpoint runs, so a nested checkpoint throws.
    /// </summary>
    private static bool saving;
    /// <summary>
    /// Unscaled time before which the automatic recovery in Update will not fire.
    /// </summary>
    private static float nextRecovery;
    public static bool Busy { get; private set; }
    public static string Status { get; private set; } = "";
    public static long FailureVersion { get; private set; }
    public static bool HasPending => session != null || corrupt;
    public static bool HasChoice => session is { Paid: true } && record?.State == ForgeState.ChoiceReady && CandidateItem != null;
    /// <summary>
    /// Unpaid and cancellable only before any server state past Prepared.
    /// </summary>
    public static bool PendingUnpaid => !corrupt && session != null && !session.Paid && record is null or { State: ForgeState.Prepared };
    public static bool PendingPaid => !corrupt && session is { Paid: true };
    public static bool PendingSalvage => session is { Kind: ForgeKind.Salvage };
    public static bool CanCancel => !Busy && PendingUnpaid;
    /// <summary>
    /// Only reforge sessions have a current item: the first ordered item, found by forge key and
    /// prefab in the inventory and escrow. It is null when that item is missing or ambiguous.
    /// </summary>
    public static ItemDrop.ItemData? CurrentItem =>
        session is null || !IsReforge(session.Kind) ? null :
        Find(session.Order.Items.FirstOrDefault());

    public static ItemDrop.ItemData? CandidateItem { get; private set; }
    public static event Action<ItemDrop.ItemData, Fateprint>? Reforged;
    public static ItemDrop.ItemData? LastReforgedItem { get; private set; }
    public static Fateprint? LastReforgedFate { get; private set; }
    // Quick Reforge deliberately reuses the paid, saved state machine but never persists or
    // offers an undecided candidate. Its deferred notification belongs to the presentation API.
    private static bool IsReforge(ForgeKind kind) => kind == ForgeKind.Reforge || kind == ForgeKind.ImmediateReforge;

    /// <summary>
    /// Puts the forge journal and the authority backup in a directory named forge, placed beside
    /// the plugin's journal and backup directories.
    /// </summary>
    public static void Initialize()
    {
        ForgeNetwork.Configure(Path.Combine(Path.GetDirectoryName(Plugin.JournalDirectory)!, "forge"),
            Path.Combine(Path.GetDirectoryName(Plugin.AuthorityBackupDirectory)!, "forge"));
    }

    /// <summary>
    /// Per-frame driver. When the local player changes, it clears all per-character state, delays
    /// recovery by two seconds and reloads any saved session. It then runs at most one queued reply
    /// and, while idle with a session but no record, retries recovery every 15 seconds once the
    /// authority is ready.
    /// </summary>
    public static void Update()
    {
        ForgeNetwork.Update();
        if (player != Player.m_localPlayer)
        {
            ForgeChestLease.Reset();
            // Bumping the epoch makes replies and chest leases still in flight for the previous
            // character discard themselves.
            epoch++; player = Player.m_localPlayer; session = null; record = null;
            corrupt = false; CandidateItem = null; Busy = false; Replies.Clear();
            Status = ""; nextRecovery = Time.unscaledTime + 2f; LastReforgedItem = null;
            LastReforgedFate = null; ForgeItemEscrow.Invalidate();
            if (player && player.m_customData.TryGetValue(SessionKey, out var pending))
            {
                try
                {
                    session = JsonConvert.DeserializeObject<Session>(pending) ?? throw new InvalidDataException("Missing forge session.");
                    // A saved session needs an id in the 32-digit Guid format N, an order and 1 to
                    // 32 items. Anything else marks the state corrupt, and the saved key stays in
                    // custom data because no checkpoint runs.
                    if (!Guid.TryParseExact(session.Id, "N", out _) || session.Order == null || session.Order.Items.Count is < 1 or > 32)
                    { throw new InvalidDataException("Invalid saved forge session."); }
                }
                catch (Exception exception) { session = null; corrupt = true; Fail(exception); }
            }
        }
        ForgeChestLease.Update();
        // A reply that sends a follow-up request has its own reply handled in a later frame.
        if (Replies.Count > 0) { Replies.Dequeue()(); }
        // A null record means no receipt has been seen in this run, for example after a saved
        // session was loaded, so recovery asks the server where the operation stands.
        if (player && session != null && !Busy && record is null && NetworkAuthority.Ready && Time.unscaledTime >= nextRecovery)
        { nextRecovery = Time.unscaledTime + 15f; Recover(); }
    }

    /// <summary>
    /// Like the player-change reset, but corrupt and Status keep their values and no saved session
    /// is loaded.
    /// </summary>
    public static void Shutdown()
    {
        ForgeChestLease.Reset(); epoch++; Replies.Clear(); player = null; session = null; record = null;
        Busy = false; CandidateItem = null; LastReforgedItem = null; LastReforgedFate = null;
        ForgeItemEscrow.Invalidate();
    }

    /// <summary>
    /// Lazily yields the inventory items plus the escrowed item, if any, so it reflects their state
    /// at iteration time.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> OwnedItems()
    {
        if (!Player.m_localPlayer) { yield break; }

        foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
        { yield return item; }

        if (ForgeItemEscrow.Item is { } pending)
        { yield return pending; }
    }

    /// <summary>
    /// Offers single, classifiable inventory items; the escrowed item is not included here.
    /// </summary>
    public static IReadOnlyList<ItemDrop.ItemData> Items() =>
        !Player.m_localPlayer ? Array.Empty<ItemDrop.ItemData>() :
        Player.m_localPlayer.GetInventory().GetAllItems()
              .Where(i => i.m_stack == 1 && Classification.Describe(i) is not null).ToArray();

    public static bool IsFavorite(ItemDrop.ItemData? item) =>
        item?.m_customData != null && item.m_customData.ContainsKey("weldero.forge.favorite");

    /// <summary>
    /// Flips the favorite marker inside a checkpoint so the change is saved with the character.
    /// Items that are locked or not owned, and calls while busy, are ignored silently.
    /// </summary>
    public static void ToggleFavorite(ItemDrop.ItemData item) => Try(() =>
    {
        if (!Player.m_localPlayer || !OwnedItems().Contains(item) || IsLocked(item) || Busy) { return; }

        Checkpoint(() =>
        {
            if (!item.m_customData.Remove("weldero.forge.favorite"))
            { item.m_customData["weldero.forge.favorite"] = "1"; }
        });
    });

    public static ForgeQuote QuoteReforge(ItemDrop.ItemData item) => Quote(new[] { item }, false);
    public static ForgeQuote QuoteSalvage(IReadOnlyList<ItemDrop.ItemData> items) => Quote(items, true);

    /// <summary>
    /// Builds a preview; any rule that fails becomes the quote's Error and leaves Allowed false.
    /// Reforge checks the cost against ForgeMaterials; salvage simulates whether the returned
    /// materials fit once the selected items are gone.
    /// </summary>
    private static ForgeQuote Quote(IReadOnlyList<ItemDrop.ItemData> items, bool salvage)
    {
        var result = new ForgeQuote();
        try
        {
            // A pending or corrupt session blocks new quotes, so only one operation exists at a
            // time.
            if (HasPending || Busy) { throw new InvalidOperationException(ForgeRules.T("Finish or recover the pending operation first.", "Schließe den offenen Vorgang ab oder stelle ihn wieder her.")); }
            CheckEnabled(salvage);
            var order = Order(items, salvage, false);
            // Salvage pays out to the inventory, so no material source is consulted. Reforge
            // builds ForgeMaterials without fixed containers to count what is available and to get
            // the source hint.
            var chestMaterials = salvage ? null : new ForgeMaterials(Player.m_localPlayer!, null);
            result.MaterialSource = chestMaterials?.Hint ?? "Materials return to your inventory";
            result.Materials = ForgeRules.Display(order.Materials, chestMaterials);
            result.Explanation = salvage
                ? ForgeRules.T(
                    PercentageText.Format(NetworkAuthority.Config.Forge.SalvageReturnPercent, false) + " of base recipe materials, rounded down per item. Upgrades and reforges are not refunded.",
                    PercentageText.Format(NetworkAuthority.Config.Forge.SalvageReturnPercent, true) + " der Grundrezept-Materialien, pro Item abgerundet. Upgrades und Umschmieden werden nicht erstattet.")
                : "75.00% of base crafting materials, rounded up per material. Equipment ingredients are priced as their base crafting materials. One paid roll replaces rarity and perks immediately; upgrades and durability stay unchanged. " + chestMaterials!.Hint + ".";
            if (!salvage)
            {
                if (result.Materials.Any(m => m.Available < m.Amount))
                { throw new InvalidOperationException(chestMaterials!.UsesChests ? "Not enough materials in your inventory and accessible nearby chests." : "Put the required materials in your inventory, or enable nearby chest pulling in AzuCraftyBoxes."); }
            }
            // The selected items are left out of the capacity simulation, because salvage removes
            // them before the payout.
            if (salvage && !CanReceive(order, items)) { throw new InvalidOperationException(ForgeRules.T("Make room for all returned materials first.", "Schaffe zuerst Platz für alle zurückgegebenen Materialien.")); }
            result.Allowed = true;
            // Rounding down can leave zero materials. The action is still allowed, but the
            // explanation is replaced by a warning that the items are simply removed.
            if (salvage && order.Materials.Count == 0)
            { result.Explanation = ForgeRules.T("This selection returns NO materials after rounding. Confirmation permanently removes the selected equipment.", "Diese Auswahl gibt nach dem Abrunden KEINE Materialien zurück. Die Bestätigung entfernt die ausgewählte Ausrüstung endgültig."); }
        }
        catch (Exception exception) { result.Error = exception.Message; }
        return result;
    }

    private static void CheckEnabled(bool salvage)
    {
        if (salvage ? !NetworkAuthority.Config.Forge.SalvageEnabled : !NetworkAuthority.Config.Forge.ReforgeEnabled)
        { throw new InvalidOperationException(ForgeRules.T("This feature is disabled by the server.", "Diese Funktion wurde vom Server deaktiviert.")); }
    }

    /// <summary>
    /// Reforge takes exactly one item and salvage takes 1 to 32 distinct items. Each item is
    /// checked for eligibility, described and priced; when assign is true the resulting keys must
    /// be unique. The materials of all items are combined at the end.
    /// </summary>
    private static ForgeOrder Order(IReadOnlyList<ItemDrop.ItemData> items, bool salvage, bool assign)
    {
        if (items is not { Count: >= 1 } || items.Count > (salvage ? 32 : 1) || items.Distinct().Count() != items.Count)
        { throw new InvalidOperationException(ForgeRules.T("Select between 1 and 32 different items.", "Wähle zwischen 1 und 32 unterschiedliche Items.")); }

        var order = new ForgeOrder();
        foreach (var item in items)
        {
            ForgeRules.Eligible(item, false);
            var description = ForgeRules.Describe(item, assign);
            order.Items.Add(description);
            order.Materials.AddRange(ForgeRules.Ingredients(description, salvage, NetworkAuthority.Config.Forge.SalvageReturnPercent));
        }
        if (assign && order.Items.Select(i => i.Key).Distinct().Count() != order.Items.Count)
        { throw new InvalidOperationException("Duplicate equipment identity. These items cannot be processed together."); }
        order.Materials = ForgeRules.Combine(order.Materials);
        return order;
    }

    public static void BeginReforge(ItemDrop.ItemData item) => Begin(new[] { item }, false);
    public static void BeginSalvage(IReadOnlyList<ItemDrop.ItemData> items) => Begin(items, true);

    /// <summary>
    /// Re-quotes first, so an outdated preview cannot start an operation. In one checkpoint it then
    /// builds the final order, creates the session with a fresh id and payment proof, and locks
    /// each item with the session id. After that it asks the server to prepare. Reforge always
    /// starts as ImmediateReforge.
    /// </summary>
    private static void Begin(IReadOnlyList<ItemDrop.ItemData> items, bool salvage) => Try(() =>
    {
        var quote = Quote(items, salvage);
        if (!quote.Allowed) { throw new InvalidOperationException(quote.Error); }
        // The session and the item locks are saved together, and both are rolled back if the step
        // fails before the save is attempted.
        Checkpoint(() =>
        {
            var order = Order(items, salvage, true);
            session = new Session
            {
                Id = Guid.NewGuid().ToString("N"),
                Authority = NetworkAuthority.TrustFingerprint,
                World = World(),
                Kind = salvage ? ForgeKind.Salvage : ForgeKind.ImmediateReforge,
                Order = order,
                Proof = Guid.NewGuid().ToString("N")
            };
            foreach (var item in items) { item.m_customData["weldero.forge.lock"] = session.Id; }
        });
        // Sent only after the checkpoint, so a session that is saved but never reached the server
        // is picked up by the recovery in Update.
        SendPrepare();
    });

    /// <summary>
    /// The world UID as invariant text, or an empty string without a ZNet instance.
    /// </summary>
    private static string World() => ZNet.instance
        ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
        : "";

    /// <summary>
    /// Guard for every request and payment: the session must belong to the server fingerprint and
    /// world it was started on, and the player must be alive.
    /// </summary>
    private static void CheckSession()
    {
        if (!Player.m_localPlayer || !NetworkAuthority.Ready || session is null)
        { throw new InvalidOperationException(ForgeRules.T("Wait for your character and the server.", "Warte auf deinen Charakter und den Server.")); }
        if (session.Authority != NetworkAuthority.TrustFingerprint || session.World != World())
        { throw new InvalidOperationException(ForgeRules.T("Return to the original server and world to finish this forge operation.", "Kehre zum ursprünglichen Server und zur ursprünglichen Welt zurück, um diesen Schmiedevorgang abzuschließen.")); }
        if (Player.m_localPlayer.IsDead()) { throw new InvalidOperationException(ForgeRules.T("Recover your equipment after respawning first.", "Hole nach dem Wiederbeleben zuerst deine Ausrüstung zurück.")); }
    }

    /// <summary>
    /// The prepare request names the crafting station in use by its ZDO id, and the action string
    /// encodes the session kind.
    /// </summary>
    private static void SendPrepare()
    {
        CheckSession();
        var station = Player.m_localPlayer!.GetCurrentCraftingStation();
        var zdo = station ? station.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo is null) { throw new InvalidOperationException(ForgeRules.T("Open a crafting station to start the operation.", "Öffne eine Werkstation, um den Vorgang zu starten.")); }
        Send(new ForgeRequest
        {
            Action = session!.Kind == ForgeKind.ImmediateReforge
                ? "prepare-reforge-immediate"
                : session.Kind == ForgeKind.Reforge ? "prepare-reforge" : "prepare-salvage",
            Order = session.Order, StationUser = zdo.m_uid.UserID, StationId = zdo.m_uid.ID
        });
    }

    /// <summary>
    /// Asks the server for its record of the current transaction; the reply handler in Send decides
    /// what follows.
    /// </summary>
    public static void Recover() => Try(() =>
    {
        if (Busy) { return; }
        if (session is null) { Status = ForgeRules.T("No saved forge operation is pending.", "Es ist kein gespeicherter Schmiedevorgang offen."); return; }
        CheckSession();
        Send(new ForgeRequest { Action = "recover" });
    });

    /// <summary>
    /// Only unpaid sessions with no server record past Prepared can be cancelled.
    /// </summary>
    public static void Cancel() => Try(() =>
    {
        if (!CanCancel) { return; }
        CheckSession();
        Send(new ForgeRequest { Action = "cancel" });
    });

    public static void Keep() => Decide(ForgeDecision.Keep);
    public static void Apply() => Decide(ForgeDecision.Apply);

    /// <summary>
    /// Needs a choice on offer and the original item still findable.
    /// </summary>
    private static void Decide(ForgeDecision decision) => Try(() =>
    {
        if (Busy || !HasChoice) { return; }
        CheckSession();
        if (CurrentItem is null) { throw new InvalidOperationException(ForgeRules.T("Return the original item to your inventory first.", "Lege zuerst das ursprüngliche Item zurück in dein Inventar.")); }
        Send(new ForgeRequest { Action = "decide", Decision = decision });
    });

    /// <summary>
    /// Each request carries the session id as its transaction id and keeps Busy set until its reply
    /// runs. When the queued reply runs, it is ignored if the epoch or the session changed in the
    /// meantime.
    /// </summary>
    private static void Send(ForgeRequest request)
    {
        // A request made while another is outstanding is dropped without notice.
        if (Busy || session is null) { return; }
        CheckSession();
        var expected = epoch;
        var sessionId = session.Id;
        request.TransactionId = sessionId;
        Busy = true;
        Status = ForgeRules.T("Waiting for the forge authority…", "Warte auf die Schmiede-Autorität…");
        ForgeNetwork.Send(request, response => Replies.Enqueue(() =>
        {
            if (expected != epoch || session?.Id != sessionId) { return; }
            // Busy is cleared before handling, so a follow-up Send from this handler can go out.
            Busy = false;
            Try(() =>
            {
                CheckSession();
                if (!response.Success) { throw new InvalidOperationException(response.Error); }
                // A success without a record means the server holds nothing for this transaction.
                // That is fatal for a paid session. For an unpaid one, a cancel finishes locally,
                // and a recover cancels a plain Reforge session and prepares again for other
                // kinds.
                if (response.Record is null)
                {
                    if (session.Paid) { throw new InvalidDataException("The server is missing the paid forge receipt. Restore the server's forge journal before recovery."); }
                    // Pending cancel/recover operations have not debited anything.
                    if (request.Action == "cancel") { Finish(ForgeRules.T("Unpaid operation cancelled.", "Unbezahlter Vorgang abgebrochen.")); return; }
                    if (request.Action == "recover")
                    {
                        if (session.Kind == ForgeKind.Reforge) { Send(new ForgeRequest { Action = "cancel" }); return; }
                        SendPrepare(); return;
                    }
                    throw new InvalidDataException("The server returned no forge receipt.");
                }
                Receive(response.Record);
            });
        }));
    }

    /// <summary>
    /// Accepts a receipt only for the pending transaction and kind, and only when the server's
    /// quoted items and materials match the saved order. It then dispatches by state: Cancelled
    /// finishes an unpaid session, Prepared pays locally or reports an existing payment, and later
    /// states require a local payment and lead to delivery or the next request.
    /// </summary>
    private static void Receive(ForgeRecord next)
    {
        if (session is null || next.TransactionId != session.Id || next.Kind != session.Kind)
        { throw new InvalidDataException("Forge response does not match the pending operation."); }
        var quote = JsonConvert.DeserializeObject<ForgeOrder>(next.QuotePayload) ?? throw new InvalidDataException("Missing forge quote.");
        // Compared as JSON strings, so every field of every item and material must serialize
        // identically.
        if (JsonConvert.SerializeObject(quote.Items) != JsonConvert.SerializeObject(session.Order.Items) ||
            JsonConvert.SerializeObject(quote.Materials) != JsonConvert.SerializeObject(session.Order.Materials))
        { throw new InvalidDataException(ForgeRules.T("The server quote changed. Cancel this unpaid operation and preview it again.", "Das Serverangebot hat sich geändert. Brich diesen unbezahlten Vorgang ab und prüfe die Vorschau erneut.")); }
        // Record is set before the state checks, so it holds this receipt even when a check below
        // throws.
        record = next;
        // Cancel receipts only apply before the item or materials have been touched.
        if (next.State is ForgeState.Cancelled)
        {
            if (session.Paid) { throw new InvalidDataException("Paid forge operation cannot be cancelled."); }
            Finish(ForgeRules.T("Unpaid operation cancelled.", "Unbezahlter Vorgang abgebrochen."));
            return;
        }
        if (next.State is ForgeState.Prepared)
        {
            // An unpaid session of plain Reforge kind is cancelled instead of paid;
            // ImmediateReforge and Salvage pay at this point.
            if (session.Kind == ForgeKind.Reforge && !session.Paid) { Send(new ForgeRequest { Action = "cancel" }); return; }
            if (!session.Paid) { Pay(); return; }
            // Prepared together with a saved payment means the paid report did not take effect, so
            // it is sent again with the same proof.
            Send(new ForgeRequest { Action = "paid", PaymentProof = session.Proof }); return;
        }
        // Every state beyond Prepared or Cancelled implies the server holds payment. Without a saved
        // local payment, continuing could deliver items or materials that were never debited.
        if (!session.Paid) { throw new InvalidDataException("The paid server receipt has no matching saved character payment. Recovery stopped to prevent item or material duplication."); }
        if (next.State == ForgeState.Paid)
        { Send(new ForgeRequest { Action = "paid", PaymentProof = session.Proof }); return; }
        if (IsReforge(next.Kind))
        {
            if (next.State == ForgeState.ChoiceReady)
            {
                if (next.Kind != ForgeKind.Reforge) { throw new InvalidDataException("An immediate reforge cannot offer a choice."); }
                // A choice on a Reforge session is answered with Keep automatically.
                Send(new ForgeRequest { Action = "decide", Decision = ForgeDecision.Keep }); return;
            }
            if (next.State is ForgeState.Kept or ForgeState.Applied) { DeliverReforge(next); return; }
            throw new InvalidDataException("Unexpected reforge receipt state.");
        }
        if (next.State is ForgeState.SalvageReady or ForgeState.Completed)
        { DeliverSalvage(next); return; }
        throw new InvalidDataException("Unexpected salvage receipt state.");
    }

    /// <summary>
    /// Salvage pays at once by removing the items. Reforge first plans the material debit: with no
    /// chest sources it debits the inventory directly; otherwise it leases the planned containers,
    /// validates the lease, plans again against exactly those containers and debits. Each
    /// successful debit is followed by the paid report with the session's proof.
    /// </summary>
    private static void Pay()
    {
        if (session is null || session.Paid) { return; }
        if (IsReforge(session.Kind))
        {
            var probe = new ForgeMaterials(Player.m_localPlayer!, null);
            var planned = probe.Plan(session.Order.Materials);
            if (planned.Sources.Count == 0)
            {
                PayNow(planned);
                Send(new ForgeRequest { Action = "paid", PaymentProof = session.Proof });
                return;
            }

            var requestedEpoch = epoch;
            var requestedSession = session.Id;
            Busy = true;
            Status = planned.Sources.Count > 0 ? "Checking nearby chest materials..." : "Paying for this roll...";
            ForgeChestLease.Acquire(planned.Containers, lease =>
            {
                using (lease)
                {
                    // The using block disposes the lease on every path, including when the epoch
                    // or the session changed while waiting.
                    if (requestedEpoch != epoch || session?.Id != requestedSession) { return; }
                    Busy = false;
                    Try(() =>
                    {
                        lease.Validate();
                        // Planned again after the lease, against only the leased containers,
                        // because chest contents may have changed since the probe.
                        PayNow(new ForgeMaterials(Player.m_localPlayer!, planned.Containers).Plan(session.Order.Materials));
                        Send(new ForgeRequest { Action = "paid", PaymentProof = session.Proof });
                    });
                }
            }, error =>
            {
                if (requestedEpoch != epoch || session?.Id != requestedSession) { return; }
                Busy = false;
                Fail(error);
            });
            return;
        }
        PayNow(null);
        Send(new ForgeRequest { Action = "paid", PaymentProof = session.Proof });
    }

    /// <summary>
    /// Every check runs before the checkpoint: each target must be found and eligible and must
    /// match its saved identity in order, and a salvage must still fit its refund. Inside the
    /// checkpoint, reforge applies the material plan and salvage removes each item from the
    /// inventory or clears it from escrow.
    /// </summary>
    private static void PayNow(ForgeMaterials.Payment? payment)
    {
        CheckSession();
        // Every construction step may throw without touching any live item or state.
        var targets = Targets();
        foreach (var item in targets) { ForgeRules.Eligible(item, true); }
        // Compared by index, which works because Targets keeps the order of the saved items.
        if (targets.Where((item, index) => ForgeRules.Identity(ForgeRules.Describe(item, false)) != ForgeRules.Identity(session!.Order.Items[index])).Any())
        { throw new InvalidDataException(ForgeRules.T("The selected equipment changed. Cancel and select it again.", "Die ausgewählte Ausrüstung hat sich geändert. Brich ab und wähle sie erneut.")); }
        if (session!.Kind == ForgeKind.Salvage && !CanReceive(session.Order, targets))
        { throw new InvalidOperationException(ForgeRules.T("Make room for the returned materials, then recover.", "Schaffe Platz für die Materialien und stelle den Vorgang dann wieder her.")); }

        CheckpointWithChests(() =>
        {
            var inventory = Player.m_localPlayer!.GetInventory();
            if (IsReforge(session!.Kind))
            {
                (payment ?? throw new InvalidOperationException("Missing material payment plan.")).Apply();
            }
            else
            {
                foreach (var item in targets)
                {
                    // An escrowed item is not in the inventory list, so its escrow entry is
                    // cleared instead.
                    if (ForgeItemEscrow.Owns(item)) { ForgeItemEscrow.ClearConsumed(); }
                    else if (!inventory.GetAllItems().Remove(item))
                    {
                        throw new InvalidOperationException("The selected equipment is no longer available.");
                    }
                }
            }
            // Paid is set inside the change, so it is saved together with the debit or rolled back
            // with it.
            session.Paid = true;
        }, payment?.Sources);
    }

    /// <summary>
    /// Builds the candidate shown for a choice on a clone that has its own copy of custom data and
    /// no lock. The signed candidate fate is written to the clone, and durability keeps the same
    /// fraction: 60 of 100 is 0.6, so a new maximum of 120 gives 72. An item with zero maximum
    /// durability counts as full.
    /// </summary>
    private static void Preview(ForgeRecord receipt)
    {
        var item = CurrentItem;
        if (item is null)
        {
            CandidateItem = null;
            throw new InvalidOperationException(ForgeRules.T("Return the original item to your inventory, then recover.", "Lege das ursprüngliche Item ins Inventar zurück und stelle den Vorgang wieder her."));
        }
        var preview = item.Clone();
        preview.m_customData = new Dictionary<string, string>(item.m_customData);
        preview.m_customData.Remove("weldero.forge.lock");
        var signed = JsonConvert.DeserializeObject<SignedFate>(receipt.CandidatePayload) ?? throw new InvalidDataException("Missing candidate signature.");
        var oldFraction = item.GetMaxDurability() > 0 ? Mathf.Clamp01(item.m_durability / item.GetMaxDurability()) : 1;
        ItemFate.WriteSigned(preview, signed);
        preview.m_durability = oldFraction * preview.GetMaxDurability();
        CandidateItem = preview;
    }

    /// <summary>
    /// Applies the server's outcome once. For Applied the signed fate is written to the original
    /// and durability is rescaled by fraction; Kept leaves the item untouched. An immediate reforge
    /// that ends as Applied completes the session in the same checkpoint and then notifies Reforged
    /// subscribers. Every other case records Delivered and the decision, and Finish then completes
    /// the session in a second checkpoint.
    /// </summary>
    private static void DeliverReforge(ForgeRecord receipt)
    {
        if (session is null) { return; }
        var notifyCompletion = !session.Delivered &&
                               session.Kind == ForgeKind.ImmediateReforge &&
                               receipt.Kind == ForgeKind.ImmediateReforge &&
                               receipt.State == ForgeState.Applied;
        // Captured before the checkpoint for the notification; it is the same instance that
        // receives the new fate.
        var original = CurrentItem;
        Fateprint? completedFate = null;
        if (!session.Delivered)
        {
            var item = CurrentItem ?? throw new InvalidOperationException(ForgeRules.T("Return the original item to your inventory, then recover.", "Lege das ursprüngliche Item ins Inventar zurück und stelle den Vorgang wieder her."));
            Checkpoint(() =>
            {
                if (receipt.State == ForgeState.Applied)
                {
                    var old = item.GetMaxDurability() > 0 ? Mathf.Clamp01(item.m_durability / item.GetMaxDurability()) : 1;
                    var signed = JsonConvert.DeserializeObject<SignedFate>(receipt.CandidatePayload) ?? throw new InvalidDataException("Missing candidate.");
                    ItemFate.WriteSigned(item, signed);
                    completedFate = FateprintSerializer.Deserialize(signed.Json).Value;
                    item.m_durability = old * item.GetMaxDurability();
                }
                if (notifyCompletion) { CompleteSession(); }
                else
                {
                    session.Delivered = true;
                    session.Decision = receipt.State == ForgeState.Applied
                        ? ForgeDecision.Apply
                        : ForgeDecision.Keep;
                }
            });
        }
        var message = receipt.State == ForgeState.Applied
            ? ForgeRules.T("New Fateprint applied. Item level preserved.", "Neuer Fateprint übernommen. Item-Stufe beibehalten.")
            : ForgeRules.T("Original kept. This roll's materials were consumed.", "Original behalten. Die Materialien dieses Wurfs wurden verbraucht.");
        if (notifyCompletion) { Finished(message); } else { Finish(message); }
        if (notifyCompletion && original is not null && completedFate is not null)
        {
            // The item's fate is already checkpointed and touched. Presentation code
            // may observe it, but its failure must not reopen or interrupt the flow.
            LastReforgedItem = original;
            LastReforgedFate = completedFate;
            // Each subscriber is invoked on its own, so a handler that throws is logged and the
            // rest still run.
            foreach (var subscriber in Reforged?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((Action<ItemDrop.ItemData, Fateprint>)subscriber)(original, completedFate); }
                catch (Exception exception) { NetworkAuthority.Log("Reforge presentation: " + exception); }
            }
        }
    }

    /// <summary>
    /// Pays out the saved refund only once. The server payout must equal the confirmed order's
    /// materials and must fit the inventory, and it is added with Delivered in one checkpoint. The
    /// server is then told to complete, and its Completed receipt finishes the session.
    /// </summary>
    private static void DeliverSalvage(ForgeRecord receipt)
    {
        if (session is null) { return; }
        if (!session.Delivered)
        {
            if (receipt.State == ForgeState.Completed)
            {
                // The paid checkpoint persists in the same save that finalizes it.  If the
                // server has Completed but the saved checkpoint carries no payout, this
                // character was restored and its consumed equipment stays gone; granting
                // materials again would mint items.  Refuse rather than duplicate.
                throw new InvalidDataException("A completed salvage receipt has no matching saved payout. Restore the character checkpoint; refusing a duplicate payout.");
            }
            var payout = JsonConvert.DeserializeObject<List<ForgeIngredient>>(receipt.PayoutPayload) ?? throw new InvalidDataException("Missing salvage payout.");
            if (JsonConvert.SerializeObject(payout) != JsonConvert.SerializeObject(session.Order.Materials))
            { throw new InvalidDataException("Salvage payout differs from the confirmed quote."); }
            if (!CanReceive(session.Order, Array.Empty<ItemDrop.ItemData>()))
            { throw new InvalidOperationException(ForgeRules.T("The refund is saved. Free inventory slots, then press Recover.", "Die Rückgabe ist gespeichert. Schaffe Inventarplatz und drücke Wiederherstellen.")); }
            Checkpoint(() => { AddMaterials(Player.m_localPlayer!.GetInventory(), payout); session.Delivered = true; });
        }
        // When the Completed receipt arrives, Delivered is already saved, so the payout is skipped
        // and only Finish runs.
        if (receipt.State != ForgeState.Completed) { Send(new ForgeRequest { Action = "complete" }); return; }
        Finish(ForgeRules.T("Equipment salvaged. Materials returned to your inventory.", "Ausrüstung verwertet. Materialien wurden deinem Inventar hinzugefügt."));
    }

    /// <summary>
    /// Clears the locks and the session in a saved checkpoint, then resets record, candidate and
    /// status.
    /// </summary>
    private static void Finish(string message)
    {
        Checkpoint(CompleteSession);
        Finished(message);
    }

    /// <summary>
    /// Removes only the locks that carry this session's id and records the id under the completed
    /// key. Dropping the session makes the surrounding checkpoint remove the session key from
    /// custom data.
    /// </summary>
    private static void CompleteSession()
    {
        var id = session!.Id;
        foreach (var item in OwnedItems())
            if (item.m_customData.TryGetValue("weldero.forge.lock", out var held) && held == id)
                item.m_customData.Remove("weldero.forge.lock");
        Player.m_localPlayer!.m_customData[CompletedKey] = id;
        session = null;
    }

    private static void Finished(string message)
    {
        record = null;
        CandidateItem = null; Status = message;
    }

    /// <summary>
    /// Exactly one owned item with a matching forge key and prefab counts as found; zero or several
    /// matches give null.
    /// </summary>
    private static ItemDrop.ItemData? Find(ForgeItem? description)
    {
        if (!Player.m_localPlayer || description is null) { return null; }
        var matches = OwnedItems().Where(i => i.m_customData.TryGetValue("weldero.forge.item", out var key) && key == description.Key && Classification.PrefabName(i) == description.Prefab).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Resolves the saved items in order and throws if any of them is missing or ambiguous.
    /// </summary>
    private static List<ItemDrop.ItemData> Targets() => session!.Order.Items.Select(i => Find(i) ??
        throw new InvalidOperationException(ForgeRules.T("Return every selected item to your inventory first.", "Lege zuerst alle ausgewählten Items zurück in dein Inventar."))).ToList();

    internal static bool IsLocked(ItemDrop.ItemData? item) => item?.m_customData != null && item.m_customData.ContainsKey("weldero.forge.lock");

    // Validate capacity against a clone in the same update frame immediately before the
    // atomic removal checkpoint; no mutation occurs when a simulated stack overflows.
    private sealed class InventoryCapacityException : InvalidOperationException
    {
        internal InventoryCapacityException() : base("Not enough inventory space for the returned materials.") { }
    }

    /// <summary>
    /// Builds a throwaway Inventory with the live size and background and clones every item except
    /// the removed ones into it. Each material is then added under the slot restrictions applied by
    /// EquipmentInterop. A capacity failure returns false, while a material unknown to ObjectDB
    /// throws.
    /// </summary>
    private static bool CanReceive(ForgeOrder order, IReadOnlyList<ItemDrop.ItemData> removed)
    {
        var source = Player.m_localPlayer!.GetInventory();
        var inventory = new Inventory("Weldero capacity preview", source.GetBkg(), source.GetWidth(), source.GetHeight());
        foreach (var item in source.GetAllItems()) { if (!removed.Contains(item)) { inventory.GetAllItems().Add(item.Clone()); } }
        try
        {
            foreach (var material in order.Materials)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(material.Prefab);
                var data = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (data is null) { throw new InvalidOperationException(ForgeRules.T("A returned material is not available in this game session.", "Ein Rückgabematerial ist in dieser Spielsitzung nicht verfügbar.")); }
                EquipmentInterop.WithInventorySlotRestrictions(source, inventory, data, source.GetWidth(), source.GetHeight(), () =>
                    AddMaterials(inventory, new[] { material }));
            }
            return true;
        }
        catch (InventoryCapacityException) { return false; }
    }

    /// <summary>
    /// Adds each material in stacks no larger than its maximum stack size, with a minimum of 1,
    /// stamped with the current world level: 130 with a maximum of 50 becomes 50, 50 and 30. A
    /// failed AddItem throws InventoryCapacityException. CanReceive turns that into false, and on
    /// the live inventory it aborts the surrounding checkpoint, whose rollback also removes any
    /// stacks already added.
    /// </summary>
    private static void AddMaterials(Inventory inventory, IEnumerable<ForgeIngredient> materials)
    {
        foreach (var material in materials)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(material.Prefab);
            var data = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (data is null || material.Amount <= 0) { throw new InvalidOperationException("Invalid returned material."); }
            var remaining = material.Amount;
            while (remaining > 0)
            {
                var stack = data.Clone(); stack.m_dropPrefab = prefab;
                stack.m_stack = Math.Min(remaining, Math.Max(1, stack.m_shared.m_maxStackSize));
                var added = stack.m_stack; stack.m_worldLevel = Game.m_worldLevel;
                if (!inventory.AddItem(stack)) { throw new InventoryCapacityException(); }
                remaining -= added;
            }
        }
    }

    /// <summary>
    /// Durable checkpoint without chest sources.
    /// </summary>
    internal static void Checkpoint(Action change)
    {
        CheckpointWithChests(change, null);
    }

    /// <summary>
    /// Applies the change, writes the session key and notifies the inventory, but skips writing and
    /// verifying the profile; effects are invalidated right away.
    /// </summary>
    internal static void SocketCheckpoint(Action change)
    {
        CheckpointWithChests(change, null, false);
    }

    /// <summary>
    /// Runs one change as a single step. It first snapshots the inventory items' stack, durability,
    /// grid position, custom data and shared data, plus equipment, player custom data, the
    /// serialized session and the chest items with their stacks. After the change it saves the
    /// chests, flushes escrow, writes or removes the session key and notifies the inventory. A
    /// durable checkpoint then saves the profile and the map and reloads the file to compare bytes.
    /// </summary>
    private static void CheckpointWithChests(Action change, IReadOnlyList<ForgeChestSource>? chests, bool durable = true)
    {
        // Refuses to start while corrupt, while another checkpoint runs, without a player or game
        // instance, or while save imports are running.
        if (corrupt || saving || !Player.m_localPlayer || !Game.instance || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.RunningImports))
        { throw new InvalidOperationException(ForgeRules.T("Character saving is unavailable. No forge action can start.", "Charakter-Speicherung ist nicht verfügbar. Kein Schmiedevorgang kann starten.")); }
        var player = Player.m_localPlayer!;
        var inventory = player.GetInventory();
        var equipment = new EquipmentSnapshot(player);
        var snapshot = inventory.GetAllItems().Select(i => new ItemSnapshot
        {
            Item = i, Stack = i.m_stack, Durability = i.m_durability, Position = i.m_gridPos,
            Data = new Dictionary<string, string>(i.m_customData), Shared = i.m_shared
        }).ToArray();
        var extensionData = new Dictionary<string, string>(player.m_customData);
        var sessionJson = session is null ? null : JsonConvert.SerializeObject(session);
        var chestSnapshots = (chests ?? Array.Empty<ForgeChestSource>())
            .Select(source => (Source: source, Items: source.Inventory.GetAllItems().ToArray(),
                Stacks: source.Inventory.GetAllItems().Select(i => i.m_stack).ToArray())).ToArray();
        // Becomes true once the profile write has started. From then on the disk may already hold
        // the new state, so failures mark the state corrupt instead of rolling back; a Save that
        // reports false is rolled back like any earlier error.
        var saveAttempted = false;
        saving = true;
        Mutating = true;
        try
        {
            change();
            foreach (var chest in chestSnapshots) { ForgeChestInterop.Save(chest.Source); }
            // Escrowed item rows are part of this checkpoint: commit them to their
            // container only now, atomically with the debit, and never earlier.
            ForgeItemEscrow.Flush();
            if (session is null) { player.m_customData.Remove(SessionKey); }
            else { player.m_customData[SessionKey] = JsonConvert.SerializeObject(session); }
            Changed.Invoke(inventory, new object[] { false, false });
            if (!durable) { EffectRuntime.Invalidate(player); return; }
            var profile = Game.instance.GetPlayerProfile();
            profile.SavePlayerData(player);
            if (Minimap.instance)
            {
                using var clientOnly = ForgeMapSerialization.Scope();
                Minimap.instance.SaveMapData();
            }
            saveAttempted = true;
            if (!profile.Save()) { saveAttempted = false; throw new IOException("The character profile could not be saved."); }
            // A fresh profile is loaded from the same file and source, and its raw player-data
            // bytes must equal the bytes just written. A failed load or any difference counts as
            // unverified.
            var verification = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
            if (verification.Load())
            {
                var expected = SavedPlayerData.GetValue(profile) as byte[];
                var actual = SavedPlayerData.GetValue(verification) as byte[];
                if (expected is not null && actual is not null && expected.AsSpan().SequenceEqual(actual)) { }
                else { throw new IOException("The saved character checkpoint could not be verified. Check local/cloud save health before recovering."); }
            }
            else
            { throw new IOException("The saved character checkpoint could not be verified. Check local/cloud save health before recovering."); }
            EffectRuntime.Invalidate(player);
        }
        catch
        {
            if (!saveAttempted)
            {
                // Put back the existing instances (no cloning), their original order and flags.
                inventory.GetAllItems().Clear();
                foreach (var save in snapshot)
                {
                    save.Item.m_stack = save.Stack;
                    save.Item.m_durability = save.Durability;
                    save.Item.m_gridPos = save.Position;
                    save.Item.m_customData = save.Data;
                    save.Item.m_shared = save.Shared;
                    inventory.GetAllItems().Add(save.Item);
                }
                // Restoring the custom-data copy also brings back the previous session key; the
                // session object is rebuilt from its JSON, and the escrow is invalidated.
                player.m_customData = extensionData;
                ForgeItemEscrow.Invalidate();
                session = sessionJson is null ? null : JsonConvert.DeserializeObject<Session>(sessionJson);
                foreach (var chest in chestSnapshots)
                {
                    chest.Source.Inventory.GetAllItems().Clear();
                    for (var i = 0; i < chest.Items.Length; i++) { chest.Items[i].m_stack = chest.Stacks[i]; chest.Source.Inventory.GetAllItems().Add(chest.Items[i]); }
                }
                // The restored chests are saved again. If that or the equipment restore fails, the
                // state is marked corrupt and an IOException replaces the original error.
                try { foreach (var chest in chestSnapshots) { ForgeChestInterop.Save(chest.Source); } }
                catch (Exception exception) { corrupt = true; throw new IOException("Chest payment rollback could not be verified. Reconnect before recovering this forge operation.", exception); }
                Changed.Invoke(inventory, new object[] { false, false });
                try { equipment.Restore(player); }
                catch (Exception exception) { corrupt = true; throw new IOException("Equipment rollback could not be verified. Reconnect before recovering this forge operation.", exception); }
                // Only the in-memory player data is refreshed; Save is not called, so nothing from
                // the rollback is written to disk here.
                Game.instance.GetPlayerProfile().SavePlayerData(player);
            }
            else
            {
                corrupt = true;
                throw new IOException("Character save completion is uncertain. Forge is blocked for this session. Reconnect and recover from the saved checkpoint before continuing.");
            }
            // After a complete rollback the original failure is rethrown to the caller.
            throw;
        }
        finally { saving = false; Mutating = false; }
    }

    /// <summary>
    /// Wrapper for every public action: it refuses everything while corrupt and turns any exception
    /// into a failure status with Busy cleared.
    /// </summary>
    private static void Try(Action action)
    {
        try
        {
            if (corrupt) { throw new InvalidDataException("The character forge checkpoint needs recovery. Reconnect or restore a valid character backup; saved data is preserved."); }
            action();
        }
        catch (Exception exception)
        {
            Busy = false;
            Fail(exception);
        }
    }

    /// <summary>
    /// FailureVersion grows on each failure, so a repeated message can still be told apart from the
    /// previous one.
    /// </summary>
    private static void Fail(Exception exception)
    {
        FailureVersion++;
        Status = exception.Message;
        NetworkAuthority.Log("Forge: " + exception);
    }

    /// <summary>
    /// Serialized with Json.NET into player custom data. Proof is a second random id sent as
    /// payment proof, and Paid and Delivered record which local steps are already done.
    /// </summary>
    private sealed class Session
    {
        public ForgeKind Kind;
        public bool Paid;
        public bool Delivered;
        public ForgeDecision Decision;
        public string Id = "";
        public string Authority = "";
        public string World = "";
        public string Proof = "";
        public ForgeOrder Order = new ForgeOrder();
    }

    /// <summary>
    /// The item instance is kept alongside its field values, so rollback restores the same objects.
    /// </summary>
    private sealed class ItemSnapshot
    {
        internal ItemDrop.ItemData Item = null!;
        internal int Stack;
        internal float Durability;
        internal Vector2i Position;
        internal Dictionary<string, string> Data = null!;
        internal ItemDrop.ItemData.SharedData Shared = null!;
    }

    private sealed partial class EquipmentSnapshot
    {
        /// <summary>
        /// Every instance field of Humanoid typed ItemData, public or not, is treated as an
        /// equipment slot.
        /// </summary>
        private static readonly FieldInfo[] NativeSlots = typeof(Humanoid).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(field => field.FieldType == typeof(ItemDrop.ItemData))
            .ToArray();
        private static readonly MethodInfo Setup = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
        private readonly Dictionary<FieldInfo, ItemDrop.ItemData?> slots;
        private readonly Dictionary<ItemDrop.ItemData, bool> flags;
        private readonly ItemDrop.ItemData?[] references;
        private readonly ItemDrop.ItemData[] extra;

        /// <summary>
        /// Captures the slots, the equipment EquipmentInterop reports as referenced, the equipped
        /// items outside the native slots, and the equipped flag of every inventory or referenced
        /// item.
        /// </summary>
        internal EquipmentSnapshot(Player owner)
        {
            slots = NativeSlots.ToDictionary(field => field, field => field.GetValue(owner) as ItemDrop.ItemData);
            references = EquipmentInterop.ReferencedEquipment(owner).ToArray();
            // Restore only checks that these extra items are still equipped; it does not equip
            // them again.
            extra = EquipmentInterop.Equipped(owner).Except(slots.Values.OfType<ItemDrop.ItemData>()).ToArray();
            // Distinct prevents a duplicate-key exception when a referenced item is also in the
            // inventory.
            flags = owner.GetInventory().GetAllItems().Concat(references)
                .Distinct()
                .ToDictionary(item => item, item => item.m_equipped);
        }

        /// <summary>
        /// Writes the slots and flags back and reruns SetupEquipment on the owner.
        /// </summary>
        internal void Restore(Player owner)
        {
            foreach (var slot in slots) { slot.Key.SetValue(owner, slot.Value); }
            foreach (var flag in flags) { flag.Key.m_equipped = flag.Value; }
            Setup.Invoke(owner, null);
            // The rollback counts only when the slots, flags and interop equipment read back as captured.
            if (slots.Any(slot => slot.Key.GetValue(owner) != slot.Value) || flags.Any(flag => flag.Key.m_equipped != flag.Value) || extra.Except(EquipmentInterop.Equipped(owner)).Any() ||
                !new HashSet<ItemDrop.ItemData>(EquipmentInterop.ReferencedEquipment(owner)).SetEquals(references.OfType<ItemDrop.ItemData>()))
            { throw new InvalidOperationException("The equipped items did not return to their saved state."); }
        }
    }
}
