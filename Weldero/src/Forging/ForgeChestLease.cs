/*
 * Reserves a set of nearby containers for a forge by asking each container's network owner, one
 * container at a time, to hand over ownership and a serialized copy of its inventory. Acquire
 * creates the single pending lease. Update is then called repeatedly: it sends the request RPC,
 * waits until Response has stored the granted bytes and ownership has arrived locally, loads the
 * inventory, marks the container in use and moves on to the next one. On the owning peer, Request
 * checks the requester's identity, range, access rules and ward rules before it transfers
 * ownership. Harmony patches block native open, stack and take-all requests while a container is
 * reserved, and native responses that arrive during that time are queued and replayed later by
 * DrainNativeResponses. Dispose and Reset release the in-use flags that the leases set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Forging;

internal sealed class ForgeChestLease : IDisposable
{
    /// <summary>
    /// Both peers register and call these two RPC names on each container's view, so the strings
    /// must match on both sides.
    /// </summary>
    private const string RequestRpc = "Weldero_ForgeChestRequest";
    private const string ResponseRpc = "Weldero_ForgeChestResponse";
    /// <summary>
    /// Seconds of unscaled time, counted from construction, after which Update fails the pending
    /// lease.
    /// </summary>
    private const float Timeout = 8f;
    /// <summary>
    /// Upper bound on a serialized inventory, 2097152 bytes (2 MiB). The owner checks it before
    /// sending and the requester checks it again on receipt.
    /// </summary>
    private const int MaximumInventoryBytes = 2097152;
    /// <summary>
    /// At most this many deferred native responses are replayed in one DrainNativeResponses call;
    /// the rest wait for the next call.
    /// </summary>
    private const int NativeResponseBudget = 16;
    /// <summary>
    /// The owner truncates denial text to this many characters, and Response discards any longer
    /// text.
    /// </summary>
    private const int MaximumDenialLength = 384;
    /// <summary>
    /// Reflection handles to private members of Container and PrivateArea, resolved once when the
    /// type is first used.
    /// </summary>
    private static readonly FieldInfo ViewField = AccessTools.Field(typeof(Container), "m_nview");
    private static readonly FieldInfo InUseField = AccessTools.Field(typeof(Container), "m_inUse");
    private static readonly FieldInfo LoadingField = AccessTools.Field(typeof(Container), "m_loading");
    private static readonly FieldInfo RevisionField = AccessTools.Field(typeof(Container), "m_lastRevision");
    private static readonly MethodInfo LoadMethod = AccessTools.Method(typeof(Container), "Load");
    private static readonly MethodInfo RowsMethod = AccessTools.Method(typeof(Container), "UpdateRows");
    private static readonly MethodInfo AccessMethod = AccessTools.Method(typeof(Container), "CheckAccess");
    private static readonly FieldInfo AreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly MethodInfo AreaEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    private static readonly MethodInfo AreaInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
    private static readonly MethodInfo AreaPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
    private static readonly FieldInfo LastTakeAllField = AccessTools.Field(typeof(Container), "m_lastTakeAllTime");
    /// <summary>
    /// Views that already have both RPCs registered, so that EnsureRegistered registers each view
    /// only once; Reset prunes destroyed views.
    /// </summary>
    private static readonly HashSet<ZNetView> Registered = [];
    /// <summary>
    /// Maps each container that is currently held to the lease holding it. Update adds an entry
    /// once the container's inventory is loaded, and Dispose removes it.
    /// </summary>
    private static readonly Dictionary<Container, ForgeChestLease> Held = [];
    /// <summary>
    /// Take-all grants that this peer, as owner, gave to another peer. These containers count as
    /// busy until NativeTakeAllPending finds the grant stale.
    /// </summary>
    private static readonly Dictionary<Container, NativeTakeAllGrant> NativeGrants = [];
    /// <summary>
    /// Native RPC responses that arrived while their container was reserved or already had a queued
    /// response, kept in arrival order for replay.
    /// </summary>
    private static readonly List<DeferredNativeResponse> NativeResponses = [];
    /// <summary>
    /// The response being replayed, so that HandleNativeResponse lets that one matching call
    /// through instead of deferring it again.
    /// </summary>
    private static DeferredNativeResponse? replaying;
    private static bool drainingResponses;
    /// <summary>
    /// The one lease still being acquired, or null. Acquire refuses to start a second one while
    /// this is set.
    /// </summary>
    private static ForgeChestLease? acquiring;
    /// <summary>
    /// Captured by the take-all prefix and compared by the postfix. The default value has Owner 0,
    /// which RecordNativeTakeAll treats as nothing to record.
    /// </summary>
    internal readonly struct NativeTakeAllSnapshot
    {
        internal readonly float LastTime;
        internal readonly long Owner;

        internal NativeTakeAllSnapshot(float lastTime, long owner)
        {
            LastTime = lastTime;
            Owner = owner;
        }
    }

    /// <summary>
    /// Identity of a take-all grant: the owner uid at grant time plus the receiving peer and its
    /// character, rechecked by NativeTakeAllPending.
    /// </summary>
    private sealed class NativeTakeAllGrant
    {
        internal long Owner;
        internal long Sender;
        internal long PlayerID;
        internal ZDOID Character;
    }

    /// <summary>
    /// Holds everything needed to replay a native response, plus the session, player, character and
    /// container IDs used to check that replay still applies.
    /// </summary>
    private sealed class DeferredNativeResponse
    {
        internal Container Container = null!;
        internal MethodInfo Method = null!;
        internal Player Player = null!;
        internal long Session;
        internal long PlayerID;
        internal long Sender;
        internal ZDOID Character;
        internal ZDOID ContainerID;
        internal bool Granted;
    }

    private readonly Player? player;
    private readonly Container[] containers;
    /// <summary>
    /// Containers loaded so far, mapped to the Inventory instance captured at load. ValidateHeld
    /// requires the container to still return that same instance, and the count equals
    /// containers.Length once acquisition is complete.
    /// </summary>
    private readonly Dictionary<Container, Inventory?> inventories = [];
    /// <summary>
    /// A random token, 32 hex digits with no dashes. The owner requires exactly this format, and
    /// Response ignores replies that carry a different token.
    /// </summary>
    private readonly string token = Guid.NewGuid().ToString("N");
    private readonly float deadline;
    private readonly Action<ForgeChestLease> completed;
    private readonly Action<Exception> failed;
    /// <summary>
    /// Position in containers of the next container to request.
    /// </summary>
    private int index;
    /// <summary>
    /// Container whose reply is awaited. It is cleared once that container's inventory is loaded.
    /// </summary>
    private Container? waiting;
    /// <summary>
    /// Owner uid the request was sent to; Response accepts a reply only from this sender.
    /// </summary>
    private long expectedOwner;
    /// <summary>
    /// Inventory bytes from a granted reply. Response sets it and Update consumes it, so it is
    /// non-null only between those two steps.
    /// </summary>
    private byte[]? grantedInventory;
    /// <summary>
    /// Error recorded by Response or HandleNativeResponse and thrown by the next Update, which
    /// fails the lease.
    /// </summary>
    private Exception? error;
    private bool disposed;

    private ForgeChestLease(Container[] requested, Action<ForgeChestLease> success, Action<Exception> failure)
    {
        player = Player.m_localPlayer;
        containers = requested;
        completed = success;
        failed = failure;
        // The deadline uses unscaled time, so game time scaling does not change the timeout.
        deadline = Time.unscaledTime + Timeout;
    }

    /// <summary>
    /// Starts a lease for the given containers. Invalid input makes it throw instead of calling
    /// failure, and the callbacks only run later from Update.
    /// </summary>
    internal static void Acquire(IReadOnlyList<Container> requested, Action<ForgeChestLease> success,
        Action<Exception> failure)
    {
        // Draining first lets queued native responses for these containers replay before the
        // HasNativeResponse check below.
        DrainNativeResponses();
        if (acquiring is not null)
        {
            throw new InvalidOperationException("Nearby chest access is already pending.");
        }
        // Rejects the request when there is no local player, the list is null, it has more than 64
        // entries, or any entry is destroyed.
        if (!Player.m_localPlayer || requested is null || requested.Count > 64 ||
            requested.Any(c => !c))
        {
            throw new InvalidOperationException("The nearby chests are no longer available.");
        }
        if (requested.Any(HasNativeResponse))
        {
            throw new InvalidOperationException("A native chest action is finishing. Use Retry request once it completes.");
        }
        // Removes duplicates and sorts by network uid, UserID first and then ID, so containers are
        // requested in a fixed order. View throws here for a container with an invalid view or a
        // root override, before any lease exists.
        Container[] ordered = requested.Distinct().OrderBy(c => View(c).GetZDO().m_uid.UserID)
            .ThenBy(c => View(c).GetZDO().m_uid.ID).ToArray();
        acquiring = new ForgeChestLease(ordered, success, failure);
    }

    /// <summary>
    /// Advances the pending lease by at most one container per call. Any exception clears the
    /// lease, disposes it and passes the exception to the failure callback.
    /// </summary>
    internal static void Update()
    {
        DrainNativeResponses();
        ForgeChestLease? current = acquiring;
        if (current is null)
        {
            return;
        }
        try
        {
            // The lease is tied to the player captured at construction. A respawned or replaced
            // local player fails it.
            if (current.disposed || !ReferenceEquals(current.player, Player.m_localPlayer) ||
                !current.player || current.player!.IsDead())
            {
                throw new InvalidOperationException("The forging player is no longer available.");
            }
            if (current.error is not null)
            {
                throw current.error;
            }
            if (Time.unscaledTime >= current.deadline)
            {
                throw new TimeoutException("Nearby chest access timed out. No forge payment was made; use Retry request to try again.");
            }
            // Rechecks every container already held, so a change to an earlier container fails the
            // lease while later ones are still being requested.
            current.ValidateHeld();
            if (current.waiting != null)
            {
                ZNetView currentView = View(current.waiting);
                // Waits until both the granted bytes and the ZDO ownership transferred by the
                // owner have arrived.
                if (current.grantedInventory is null || !currentView.IsOwner())
                {
                    return;
                }
                if (current.waiting.IsInUse() || WagonBusy(current.waiting))
                {
                    throw new InvalidOperationException("A nearby chest is now in use.");
                }
                Inventory? currentInventory = current.waiting.GetInventory();
                if (currentInventory is null)
                {
                    throw new InvalidOperationException("A nearby chest inventory is unavailable.");
                }
                // A copy of the current item list, restored if loading the granted bytes throws,
                // so the local inventory is not left half-replaced.
                ItemDrop.ItemData[] snapshot = currentInventory.GetAllItems().ToArray();
                // The loading flag is set only while the granted bytes are loaded, and the finally
                // block clears it again on failure too.
                LoadingField.SetValue(current.waiting, true);
                try
                {
                    currentInventory.Load(new ZPackage(current.grantedInventory));
                    RowsMethod.Invoke(current.waiting, null);
                }
                catch
                {
                    currentInventory.GetAllItems().Clear();
                    currentInventory.GetAllItems().AddRange(snapshot);
                    RevisionField.SetValue(current.waiting, uint.MaxValue);
                    throw;
                }
                finally
                {
                    LoadingField.SetValue(current.waiting, false);
                }
                // Ownership is checked again because it could have moved while the inventory was
                // being loaded.
                if (!currentView.IsOwner())
                {
                    throw new InvalidOperationException("Nearby chest ownership changed before payment.");
                }
                // Marking the container in use, together with the Held entry, makes ValidateHeld,
                // Busy and the native patches treat it as reserved.
                RevisionField.SetValue(current.waiting, uint.MaxValue);
                InUseField.SetValue(current.waiting, true);
                Held.Add(current.waiting, current);
                current.inventories.Add(current.waiting, currentInventory);
                current.waiting = null;
                current.grantedInventory = null;
                ++current.index;
            }
            // Every container is held. The lease is cleared before the final check so that a
            // throwing Validate or callback still reaches the catch with acquiring already null.
            if (current.index == current.containers.Length)
            {
                acquiring = null;
                current.Validate();
                current.completed(current);
                return;
            }
            Container next = current.containers[current.index];
            ZNetView nextView = View(next);
            // The in-use check here runs before any request is sent, so a chest another player has
            // open fails fast.
            if (next.IsInUse() || WagonBusy(next))
            {
                throw new InvalidOperationException("A nearby chest is in use. Close it, then use Retry request.");
            }
            // Registers the RPCs in case this view was not registered at Awake.
            EnsureRegistered(next);
            current.waiting = next;
            current.expectedOwner = nextView.GetZDO().GetOwner();
            // An owner of 0 means no peer owns the container's data, so there is nobody to send
            // the request to.
            if (current.expectedOwner == 0)
            {
                throw new InvalidOperationException("A nearby chest has no active owner yet. Use Retry request to try again.");
            }
            // OwnerRange(float.NaN) returns the locally installed range plugin's value and throws
            // when none is readable, which fails the lease.
            nextView.InvokeRPC(
                current.expectedOwner,
                RequestRpc,
                current.token,
                current.player.GetPlayerID(),
                OwnerRange(float.NaN));
        }
        catch (Exception exception)
        {
            // The lease is cleared only if it is still this one. Dispose runs before the callback,
            // so containers are already released when failure is reported.
            if (ReferenceEquals(acquiring, current))
            {
                acquiring = null;
            }
            current.Dispose();
            current.failed(exception);
        }
    }

    /// <summary>
    /// Drops the pending lease, disposes every holding lease once, prunes stale take-all grants and
    /// destroyed views, then replays whatever native responses are now allowed.
    /// </summary>
    internal static void Reset()
    {
        ForgeChestLease? pending = acquiring;
        acquiring = null;
        pending?.Dispose();
        foreach (ForgeChestLease lease in Held.Values.Distinct().ToArray())
        {
            lease.Dispose();
        }
        foreach (Container container in NativeGrants.Keys.ToArray())
        {
            // NativeTakeAllPending removes a grant whose owner or character no longer matches, so
            // calling it on each key prunes the map.
            NativeTakeAllPending(container);
        }
        Registered.RemoveWhere(view => !view);
        DrainNativeResponses();
    }

    /// <summary>
    /// Final check before payment: the lease is live, the player is unchanged, every container is
    /// loaded and each one is still validly held.
    /// </summary>
    internal void Validate()
    {
        if (disposed || !ReferenceEquals(player, Player.m_localPlayer) || !player || player!.IsDead() ||
            inventories.Count != containers.Length)
        {
            throw new InvalidOperationException("Nearby chest access expired before payment.");
        }
        ValidateHeld();
    }

    /// <summary>
    /// For each held container, requires that it still exists, Held still maps it to this lease,
    /// this peer owns it, it is in use, its inventory is the captured instance, and no wagon is
    /// using it.
    /// </summary>
    private void ValidateHeld()
    {
        foreach (KeyValuePair<Container, Inventory?> pair in inventories)
        {
            if (!pair.Key || !Held.TryGetValue(pair.Key, out ForgeChestLease? owner) ||
                !ReferenceEquals(owner, this) ||
                !View(pair.Key).IsOwner() ||
                !pair.Key.IsInUse() || !ReferenceEquals(pair.Key.GetInventory(), pair.Value) ||
                WagonBusy(pair.Key))
            {
                throw new InvalidOperationException("Nearby chest ownership or inventory changed before payment.");
            }
        }
    }

    /// <summary>
    /// Safe to call more than once. It clears in-use only on containers this lease still owns in
    /// Held, then drains so responses deferred for those containers can replay.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        if (ReferenceEquals(acquiring, this))
        {
            acquiring = null;
        }
        foreach (Container container in inventories.Keys)
        {
            if (Held.TryGetValue(container, out ForgeChestLease? owner) && ReferenceEquals(owner, this))
            {
                Held.Remove(container);
                if (container)
                {
                    InUseField.SetValue(container, false);
                }
            }
        }
        DrainNativeResponses();
    }

    /// <summary>
    /// True while a lease reserves the container, a deferred native response for it is queued, or a
    /// take-all grant to another peer is still live. The native request patch uses it to refuse
    /// requests.
    /// </summary>
    internal static bool Busy(Container container) =>
        LocallyReserved(container) || HasNativeResponse(container) || NativeTakeAllPending(container);

    private static bool LocallyReserved(Container container) =>
        Held.ContainsKey(container) ||
        (acquiring?.containers.Contains(container) ?? false);

    private static bool HasNativeResponse(Container container) =>
        NativeResponses.Any(response => response.Container == container);

    /// <summary>
    /// Returns true when the native response should run now and false when it is suppressed. A
    /// suppressed response is either queued for replay or, if its identity cannot be captured,
    /// dropped.
    /// </summary>
    internal static bool HandleNativeResponse(Container container, MethodBase method, long sender, bool granted)
    {
        // A replayed call matches on container, method, sender and granted flag, and passes
        // through exactly once.
        if (replaying is not null && replaying.Container == container && replaying.Method == method &&
            replaying.Sender == sender && replaying.Granted == granted)
        {
            replaying = null;
            return true;
        }
        // Once a response for this container is queued, later ones for it are queued too, so they
        // replay in arrival order.
        if (!LocallyReserved(container) && !HasNativeResponse(container))
        {
            return true;
        }
        Player? currentPlayer = Player.m_localPlayer;
        ZNetView? view = container && ViewField.GetValue(container) is ZNetView current ? current : null;
        if (!ZNet.instance || !currentPlayer || !view || !view!.IsValid() ||
            method is not MethodInfo callableMethod)
        {
            return false;
        }
        DeferredNativeResponse response = new()
        {
            Container = container,
            ContainerID = view.GetZDO().m_uid,
            Method = callableMethod,
            Player = currentPlayer,
            PlayerID = currentPlayer.GetPlayerID(),
            Character = currentPlayer.GetZDOID(),
            Session = ZNet.GetUID(),
            Sender = sender,
            Granted = granted
        };
        // A zero session or player ID, or an empty character or container ID, would make the
        // replay check meaningless, so such a response is dropped rather than queued.
        if (response.Session == 0 || response.PlayerID == 0 || response.Character.IsNone() ||
            response.ContainerID.IsNone())
        {
            return false;
        }
        NativeResponses.Add(response);
        // A native action on a container the pending lease still needs fails that lease at the
        // next Update.
        if (acquiring?.containers.Contains(container) ?? false)
        {
            acquiring.error = new InvalidOperationException("A native chest action was already pending. No forge payment was made; let that action finish, then use Retry request.");
        }
        return false;
    }

    /// <summary>
    /// Replay is allowed only in the same network session, for the same local player instance,
    /// player ID and character, and for a container whose view still has the same uid.
    /// </summary>
    private static bool NativeResponseStillValid(DeferredNativeResponse response)
    {
        if (!ZNet.instance || !response.Player || !ReferenceEquals(Player.m_localPlayer, response.Player) ||
            ZNet.GetUID() != response.Session || response.Player.GetPlayerID() != response.PlayerID ||
            response.Player.GetZDOID() != response.Character || !response.Container ||
            ViewField.GetValue(response.Container) is not ZNetView view || !view || !view.IsValid() ||
            view.GetZDO().m_uid != response.ContainerID)
        {
            return false;
        }
        // On a client, replay also needs a ready connection to the server.
        if (!ZNet.instance.IsServer())
        {
            ZNetPeer? server = ZNet.instance.GetServerPeer();
            if (server is null || !server.IsReady())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Invalid entries are dropped first. Replay then walks the queue, skipping containers that are
    /// still reserved without spending budget. For example, with 20 unreserved entries, 16 are
    /// replayed and 4 remain queued.
    /// </summary>
    private static void DrainNativeResponses()
    {
        // The method does nothing while a drain is already running or while ForgeService reports
        // Mutating.
        if (drainingResponses || ForgeService.Mutating)
        {
            return;
        }
        drainingResponses = true;
        try
        {
            NativeResponses.RemoveAll(response => !NativeResponseStillValid(response));
            int budget = NativeResponseBudget;
            for (int index = 0; index < NativeResponses.Count && budget > 0;)
            {
                DeferredNativeResponse response = NativeResponses[index];
                if (LocallyReserved(response.Container))
                {
                    ++index;
                    continue;
                }
                // The index is not advanced after RemoveAt, because the next entry has shifted
                // into this slot.
                NativeResponses.RemoveAt(index);
                --budget;
                // Marking the response as replaying lets HandleNativeResponse, when the native
                // method calls back, let it through instead of queuing it again.
                replaying = response;
                try
                {
                    response.Method.Invoke(response.Container, [response.Sender, response.Granted]);
                }
                catch (Exception exception)
                {
                    NetworkAuthority.Log("Deferred native chest response: " + exception.GetBaseException().Message);
                }
                finally
                {
                    replaying = null;
                }
            }
        }
        finally
        {
            drainingResponses = false;
        }
    }

    /// <summary>
    /// The snapshot is captured only when this peer owns the container; otherwise the default
    /// snapshot with Owner 0 is returned.
    /// </summary>
    internal static NativeTakeAllSnapshot CaptureNativeTakeAll(Container container)
    {
        if (ViewField.GetValue(container) is not ZNetView view || !view || !view.IsValid() || !view.IsOwner())
        {
            return default;
        }
        return new NativeTakeAllSnapshot((float)LastTakeAllField.GetValue(container), view.GetZDO().GetOwner());
    }

    /// <summary>
    /// A grant is recorded only when this peer owned the container before the call, the sender was
    /// another peer, the last take-all time changed during the call, and ownership has not moved
    /// since.
    /// </summary>
    internal static void RecordNativeTakeAll(Container container, long sender,
        NativeTakeAllSnapshot before)
    {
        if (before.Owner == 0 || before.Owner == sender ||
            (float)LastTakeAllField.GetValue(container) == before.LastTime ||
            ViewField.GetValue(container) is not ZNetView view || !view || !view.IsValid() ||
            view.GetZDO().GetOwner() != before.Owner)
        {
            return;
        }
        try
        {
            // Passing 0 as the player ID accepts any valid player character owned by the sender.
            ZDO character = SenderCharacter(sender, 0);
            NativeGrants[container] = new NativeTakeAllGrant
            {
                Owner = before.Owner,
                Sender = sender,
                PlayerID = character.GetLong(ZDOVars.s_playerID),
                Character = character.m_uid
            };
        }
        catch (Exception exception)
        {
            NetworkAuthority.Log("Forge native chest reservation: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// A grant stays pending while the container's owner is still the recorded owner, that owner is
    /// this peer, and the sender's character is unchanged. Any mismatch or exception removes the
    /// grant and reports false.
    /// </summary>
    private static bool NativeTakeAllPending(Container container)
    {
        if (!NativeGrants.TryGetValue(container, out NativeTakeAllGrant grant))
        {
            return false;
        }
        try
        {
            if (container && ViewField.GetValue(container) is ZNetView view && view && view.IsValid() &&
                view.GetZDO().GetOwner() == grant.Owner && grant.Owner == ZNet.GetUID() &&
                SenderCharacter(grant.Sender, grant.PlayerID).m_uid == grant.Character)
            {
                return true;
            }
        }
        catch
        {
        }
        NativeGrants.Remove(container);
        return false;
    }

    /// <summary>
    /// Called from the Awake patch and before each request. Containers without an inventory or a
    /// valid view are skipped, and each view is registered once.
    /// </summary>
    internal static void EnsureRegistered(Container container)
    {
        if (!container || container.GetInventory() is null)
        {
            return;
        }
        ZNetView? view = container && ViewField.GetValue(container) is ZNetView current ? current : null;
        if (!view || !view!.IsValid() || Registered.Contains(view))
        {
            return;
        }
        // The lambdas capture the container, so the handlers act on the container whose view
        // received the RPC.
        view.Register<string, long, float>(
            RequestRpc,
            (sender, request, playerID, range) => Request(container, sender, request, playerID, range));
        view.Register<string, bool, ZPackage>(
            ResponseRpc,
            (sender, request, granted, data) => Response(container, sender, request, granted, data));
        Registered.Add(view);
    }

    /// <summary>
    /// Runs on the owning peer. Before each check, denial is set to the text that matches that
    /// step, so a throw sends back the reason that applies.
    /// </summary>
    private static void Request(Container container, long sender, string request, long playerID,
        float requestedRange)
    {
        if (ViewField.GetValue(container) is not ZNetView view || !view || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        bool granted = false;
        ZPackage payload = new();
        string denial = "The nearby chest request was invalid.";
        try
        {
            // The token must be 32 hex digits, the player ID must be non-zero, and the range must
            // be finite and not negative.
            if (!Guid.TryParseExact(request, "N", out _) || playerID == 0 ||
                float.IsNaN(requestedRange) || float.IsInfinity(requestedRange) || requestedRange < 0)
            {
                throw new InvalidOperationException("Invalid chest request.");
            }
            denial = "A nearby chest is busy with another chest action. Close it or finish that action, then use Retry request.";
            // When this same peer both owns the container and is waiting on it, its own
            // reservation would make Busy true, so that one case is excused. A queued native
            // response, a live take-all grant, an open chest or a busy wagon still deny it.
            bool grantedLocally = acquiring is not null && ReferenceEquals(acquiring.waiting, container) &&
                acquiring.token == request && sender == ZNet.GetUID();
            if (NativeTakeAllPending(container) || HasNativeResponse(container) ||
                Busy(container) && !grantedLocally || container.IsInUse() || WagonBusy(container))
            {
                throw new InvalidOperationException("Chest is already in use.");
            }
            denial = "The chest owner could not verify your current character. Reconnect to the world, then use Retry request.";
            Vector3 senderPosition = SenderPosition(sender, playerID);
            denial = "The chest owner's configured material range could not be read. Check the owner's AzuCraftyBoxes configuration, then use Retry request.";
            // A range setting from the owner's plugin overrides the requester's value; without
            // one, the requester's range is used.
            float range = OwnerRange(requestedRange);
            denial = "A nearby chest is outside its owner's allowed material range. Move closer, then use Retry request.";
            // For example, with a range of 20 a requester 25 units away is denied.
            if (Vector3.Distance(senderPosition, container.transform.position) > range)
            {
                throw new InvalidOperationException("Chest is outside the owner's configured range.");
            }
            denial = "The chest owner's container access rules do not permit this character to use it.";
            // Runs the container's own access check with the requester's player ID.
            if (!(bool)AccessMethod.Invoke(container, [playerID]))
            {
                throw new InvalidOperationException("Chest access is not permitted.");
            }
            denial = "The chest owner's ward permissions do not permit this character to use it.";
            if (!WardAccess(container.transform.position, playerID))
            {
                throw new InvalidOperationException("Chest ward access is not permitted.");
            }
            denial = "The chest owner could not prepare its inventory safely. Check the owner's log, then use Retry request.";
            // The inventory is reloaded from stored data and then serialized. Its bytes are
            // size-checked and rewrapped as a single byte array before ownership moves to the
            // requester and the ZDO is pushed to it.
            LoadMethod.Invoke(container, null);
            container.GetInventory().Save(payload);
            byte[] inventory = payload.GetArray();
            if (inventory.Length > MaximumInventoryBytes)
            {
                throw new InvalidOperationException("Chest inventory is too large.");
            }
            payload = new ZPackage();
            payload.Write(inventory);
            view.GetZDO().SetOwner(sender);
            ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
            granted = true;
        }
        catch (Exception exception)
        {
            NetworkAuthority.Log("Forge chest access: " + exception.GetBaseException().Message);
            payload = new ZPackage();
            // The denial text is written as a string, truncated to MaximumDenialLength characters.
            payload.Write(denial.Length <= MaximumDenialLength
                ? denial
                : denial[..MaximumDenialLength]);
        }
        // A reply is sent to the requester whether the request was granted or denied.
        view.InvokeRPC(sender, ResponseRpc, request, granted, payload);
    }

    /// <summary>
    /// Runs on the requester. Replies that do not match the pending lease's waiting container,
    /// token and expected owner, or that arrive after the inventory is already stored, are ignored.
    /// </summary>
    private static void Response(Container container, long sender, string request, bool granted, ZPackage package)
    {
        ForgeChestLease? current = acquiring;
        if (current is null || current.disposed || !ReferenceEquals(current.waiting, container) ||
            current.token != request || current.expectedOwner != sender ||
            current.grantedInventory is not null)
        {
            return;
        }
        try
        {
            if (!granted)
            {
                string detail = "A nearby chest is busy or inaccessible. Use Retry request to try again.";
                try
                {
                    byte[] bytes = package.GetArray();
                    // Denial text is read only when the package is between 1 and 384 * 4 + 8 =
                    // 1544 bytes. The text is used only if it is non-blank, within the length
                    // limit and free of control characters; otherwise the generic message is kept.
                    if (bytes.Length is > 0 and <= MaximumDenialLength * 4 + 8)
                    {
                        string message = package.ReadString();
                        if (!string.IsNullOrWhiteSpace(message) && message.Length <= MaximumDenialLength &&
                            !message.Any(char.IsControl))
                        {
                            detail = message;
                        }
                    }
                }
                catch
                {
                }
                throw new InvalidOperationException(detail + " No forge payment was made.");
            }
            // A granted reply must carry a non-empty byte array no larger than
            // MaximumInventoryBytes.
            byte[]? inventory = package.ReadByteArray();
            if (inventory is null || inventory.Length is 0 or > MaximumInventoryBytes)
            {
                throw new InvalidOperationException("The chest owner returned an invalid inventory.");
            }
            current.grantedInventory = inventory;
        }
        catch (Exception exception)
        {
            current.error = exception;
        }
    }

    /// <summary>
    /// Throws for a destroyed container, an invalid view, or a container that uses a root object
    /// override.
    /// </summary>
    private static ZNetView View(Container container)
    {
        ZNetView? view = container && ViewField.GetValue(container) is ZNetView current ? current : null;
        if (!view || !view!.IsValid() || container.m_rootObjectOverride)
        {
            throw new InvalidOperationException("A nearby chest is no longer a supported native container.");
        }
        return view;
    }

    private static bool WagonBusy(Container container) => container.m_wagon && container.m_wagon.InUse();

    /// <summary>
    /// For the local player the live transform position is used; other senders are resolved through
    /// their character data.
    /// </summary>
    private static Vector3 SenderPosition(long sender, long playerID)
    {
        if (!ZNet.instance || ZDOMan.instance is null || !Game.instance || !Game.instance.m_playerPrefab)
        {
            throw new InvalidOperationException("Player identity is unavailable.");
        }
        if (sender == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == playerID &&
            !Player.m_localPlayer.IsDead())
        {
            return Player.m_localPlayer.transform.position;
        }
        return SenderCharacter(sender, playerID).GetPosition();
    }

    /// <summary>
    /// Finds the character ZDO for the sender in the player list. It must be owned by the sender,
    /// be the player prefab and carry a non-zero player ID that matches playerID unless that is 0.
    /// On the server the peer's own character ID must also match, and a match with a NaN or
    /// infinite position fails.
    /// </summary>
    private static ZDO SenderCharacter(long sender, long playerID)
    {
        if (!ZNet.instance || ZDOMan.instance is null || !Game.instance || !Game.instance.m_playerPrefab)
        {
            throw new InvalidOperationException("Player identity is unavailable.");
        }
        ZNetPeer? peer = ZNet.instance.GetPeer(sender);
        // A peer that is known but not ready is rejected, and on the server an unknown non-local
        // sender is rejected as well.
        if (peer is not null && !peer.IsReady())
        {
            throw new InvalidOperationException("The requesting peer is not ready.");
        }
        bool server = ZNet.instance.IsServer();
        if (server && sender != ZNet.GetUID() && peer is null)
        {
            throw new InvalidOperationException("The requesting peer is not connected.");
        }
        if (!server)
        {
            ZNetPeer? serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer is null || !serverPeer.IsReady())
            {
                throw new InvalidOperationException("The server connection is not ready.");
            }
        }
        foreach (ZNet.PlayerInfo listed in ZNet.instance.GetPlayerList())
        {
            if (listed.m_characterID.IsNone() || server && peer is not null && peer.m_characterID != listed.m_characterID)
            {
                continue;
            }
            ZDO? character = ZDOMan.instance.GetZDO(listed.m_characterID);
            if (character is not null && character.GetOwner() == sender &&
                character.GetLong(ZDOVars.s_playerID) != 0 &&
                (playerID == 0 || character.GetLong(ZDOVars.s_playerID) == playerID) &&
                character.GetPrefab() == Game.instance.m_playerPrefab.name.GetStableHashCode())
            {
                Vector3 position = character.GetPosition();
                if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z) ||
                    float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z))
                {
                    break;
                }
                return character;
            }
        }
        throw new InvalidOperationException("The requesting player is not authenticated or nearby.");
    }

    /// <summary>
    /// Returns the range plugin's setting when that plugin is loaded, and throws if the setting
    /// cannot be read or is not a finite non-negative value. Without the plugin, requestedRange is
    /// returned after the same validity check.
    /// </summary>
    private static float OwnerRange(float requestedRange)
    {
        if (BepInEx.Bootstrap.Chainloader.PluginInfos
                .TryGetValue("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo? crafty) &&
            crafty.Instance)
        {
            BepInEx.Configuration.ConfigEntry<float>? range = crafty.Instance.GetType().Assembly
                .GetType("AzuCraftyBoxes.AzuCraftyBoxesPlugin", false)?
                .GetField("mRange", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
            if (range is null || float.IsNaN(range.Value) || float.IsInfinity(range.Value) || range.Value < 0)
            {
                throw new InvalidOperationException("The chest owner's configured range is unavailable.");
            }
            return range.Value;
        }
        if (float.IsNaN(requestedRange) || float.IsInfinity(requestedRange) || requestedRange < 0)
        {
            throw new InvalidOperationException("The configured nearby chest range is unavailable.");
        }
        return requestedRange;
    }

    /// <summary>
    /// Denies access when any enabled area that covers the position was not created by this player
    /// and does not permit them. An area without a Piece component counts as not created by them.
    /// </summary>
    private static bool WardAccess(Vector3 position, long playerID)
    {
        if (AreasField.GetValue(null) is not IEnumerable<PrivateArea> areas)
        {
            throw new InvalidOperationException("Native ward permissions are unavailable.");
        }
        foreach (PrivateArea area in areas)
        {
            if (area && (bool)AreaEnabled.Invoke(area, null) && (bool)AreaInside.Invoke(area, [position, 0f]) &&
                (!area.GetComponent<Piece>() || area.GetComponent<Piece>().GetCreator() != playerID) &&
                !(bool)AreaPermitted.Invoke(area, [playerID]))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Brackets the native take-all handler: the prefix captures owner and time, and the postfix
/// records a grant when they show the take-all went to another peer. __0 is the sender argument.
/// </summary>
[HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
internal static class ForgeChestLeaseNativeTakeAllGrantPatch
{
    private static void Prefix(Container __instance, out ForgeChestLease.NativeTakeAllSnapshot __state) =>
        __state = ForgeChestLease.CaptureNativeTakeAll(__instance);

    private static void Postfix(Container __instance, long __0, ForgeChestLease.NativeTakeAllSnapshot __state) =>
        ForgeChestLease.RecordNativeTakeAll(__instance, __0, __state);
}

/// <summary>
/// Registers the lease RPCs on every container as it wakes.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class ForgeChestLeaseAwakePatch
{
    private static void Postfix(Container __instance) => ForgeChestLease.EnsureRegistered(__instance);
}

/// <summary>
/// Returning false from the prefix skips the native open, stack and take-all request handlers while
/// Busy reports the container reserved.
/// </summary>
[HarmonyPatch]
internal static class ForgeChestLeaseNativeRequestPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
        yield return AccessTools.Method(typeof(Container), "RPC_RequestStack");
        yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
    }

    private static bool Prefix(Container __instance) => !ForgeChestLease.Busy(__instance);
}
