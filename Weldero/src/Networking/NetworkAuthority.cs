/*
 * Keeps equipment crafting rolls on the server: the server loads an RSA private key, records each
 * craft as a per-transaction receipt file, and signs every rolled item, while clients only request
 * and verify. Update re-registers the two routed RPCs whenever the RPC instance changes. On the
 * server it retries loading the signer every 10 seconds, and on clients it repeats a hello every 5
 * seconds until the reply installs the server's public key and configuration. Prepare, Commit and
 * FetchCommitted store a callback under the transaction id and send a request; Handle validates
 * and answers it, and Deliver passes the reply to that callback. All state is static, so
 * Initialize must run before Update does anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Weldero.Core;
using Weldero.Crafting;
using UnityEngine;

namespace Weldero.Networking
{
    /// <summary>
    /// Every client sends a hello, locks to the host key and cannot roll locally.
    /// Reconnects verify and reuse the original receipt.
    /// </summary>
    public static class NetworkAuthority
    {
        /// <summary>
        /// Both routed RPC names must match on server and client, or requests and replies are never
        /// received.
        /// </summary>
        private const string RequestRpc = "Weldero.Authority.Request.v1";
        private const string ReplyRpc = "Weldero.Authority.Reply.v1";
        /// <summary>
        /// Passed as the hash algorithm to both SignData and VerifyData, so signing and
        /// verification use the same digest.
        /// </summary>
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        public const string Version = Plugin.PluginVersion;

        /// <summary>
        /// Null until Initialize runs; Update returns immediately while it is null.
        /// </summary>
        private static Func<GameplayConfig> getConfig;
        private static Action<string> applyConfig;
        private static Action<string> logger;
        private static string version = "";
        /// <summary>
        /// Root of receipts and configuration snapshots; EnsureSigner replaces it with the
        /// directory the opened storage reports, so later paths follow the storage.
        /// </summary>
        private static string directory = "";
        private static string backupDirectory = "";
        private static string legacyDirectory = "";
        private static AuthorityStorage storage;
        /// <summary>
        /// Unscaled time before which the server will not retry loading its signer after a failure.
        /// </summary>
        private static float nextAuthorityRetry;
        /// <summary>
        /// Set after a failed backup, so that the next successful backup replaces the failure
        /// status message.
        /// </summary>
        private static bool backupFault;
        /// <summary>
        /// Public key XML sent in hello replies; its SHA-256 hex digest becomes the fingerprint
        /// that Sign writes as Issuer and Verify requires.
        /// </summary>
        private static string publicKey = "";
        private static string fingerprint = "";
        /// <summary>
        /// The RPC instance the handlers were registered on; a different instance makes Update
        /// reset all session state.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Only the server holds the private signer; both sides hold a verifier for the public key.
        /// </summary>
        private static RSACryptoServiceProvider signer;
        private static RSACryptoServiceProvider verifier;
        /// <summary>
        /// Pending completions keyed by transaction id; Deliver removes each one before invoking
        /// it, so a callback runs at most once per reply.
        /// </summary>
        private static readonly Dictionary<string, Action<AuthorityReply>> Callbacks = new Dictionary<string, Action<AuthorityReply>>(StringComparer.Ordinal);
        /// <summary>
        /// Per-sender window start and request count for the one-minute rate limit in Handle.
        /// </summary>
        private static readonly Dictionary<long, (DateTime Started, int Count)> Rates = new Dictionary<long, (DateTime, int)>();
        /// <summary>
        /// Cached verification results keyed by a hash of prefab, JSON and signature; cleared
        /// whenever the verifier changes.
        /// </summary>
        private static readonly Dictionary<string, bool> SignatureCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// OnReply ignores every reply until this client has sent at least one hello.
        /// </summary>
        private static bool helloSent;
        private static float nextHello;

        public static string StatusMessage { get; private set; } = "Waiting for the crafting authority.";
        /// <summary>
        /// On the server this becomes true once the signer loads; on a client, once a valid hello
        /// reply arrives.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool IsAuthority => ZNet.instance != null && ZNet.instance.IsServer();
        public static string TrustFingerprint => fingerprint;
        public static GameplayConfig Config => getConfig?.Invoke() ??
            throw new InvalidOperationException("Weldero configuration is not initialized.");

        /// <summary>
        /// Disposes any keys and resets every flag, cache and key string to the not-ready state, so
        /// calling it again starts over. Clearing registered makes the next Update register the RPC
        /// handlers again. Backup and legacy directories default to the journal directory with
        /// ".backups" and ".legacy" appended.
        /// </summary>
        public static void Initialize(
            string pluginVersion,
            string journalDirectory,
            Func<GameplayConfig> config,
            Action<string> acceptServerConfig,
            Action<string> log,
            string backups = null,
            string legacy = null)
        {
            version = pluginVersion;
            directory = journalDirectory;
            getConfig = config;
            applyConfig = acceptServerConfig;
            logger = log;
            backupDirectory = backups ?? journalDirectory + ".backups";
            legacyDirectory = legacy ?? journalDirectory + ".legacy";
            signer?.Dispose(); signer = null;
            verifier?.Dispose(); verifier = null;
            storage = null; registered = null;
            Ready = false; fingerprint = ""; publicKey = ""; backupFault = false;
            StatusMessage = "Waiting for the crafting authority.";
            Callbacks.Clear();
            SignatureCache.Clear();
            Rates.Clear();
            // Item classification reads the same configuration supplier, so both see the same live
            // settings.
            Items.Classification.ConfigProvider = config;
        }

        public static void Log(string message)
        {
            logger?.Invoke(message);
        }

        /// <summary>
        /// Called repeatedly; it does nothing until configuration, the routed RPC system and
        /// networking all exist.
        /// </summary>
        public static void Update()
        {
            if (getConfig == null || ZRoutedRpc.instance == null || ZNet.instance == null)
                return;

            // A new ZRoutedRpc instance means a new session. Keys, callbacks, caches and rate
            // windows from the old session are dropped before the handlers are registered on it.
            if (registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance;
                Ready = false;
                helloSent = false;
                nextHello = 0;
                nextAuthorityRetry = 0;
                Callbacks.Clear();
                SignatureCache.Clear();
                Rates.Clear();
                signer?.Dispose();
                signer = null;
                storage = null;
                backupFault = false;
                registered.Register<string>(RequestRpc, OnRequest);
                registered.Register<string>(ReplyRpc, OnReply);
                fingerprint = "";
                publicKey = "";
                verifier?.Dispose();
                verifier = null;
                StatusMessage = "Waiting for the crafting authority.";
            }

            // Server path: retries the signer load at most once every 10 seconds; on success the
            // status comes from the opened storage.
            if (IsAuthority && !Ready && Time.unscaledTime >= nextAuthorityRetry)
            {
                nextAuthorityRetry = Time.unscaledTime + 10f;
                try
                {
                    EnsureSigner();
                    Ready = true;
                    StatusMessage = storage.StatusMessage;
                    Log(StatusMessage);
                }
                catch (Exception exception)
                {
                    string message =
                        "Crafting authority unavailable: " + exception.Message +
                        " Preserve the authority data and backups; check the server log before restoring a matching backup.";
                    // The message is logged only when it changes, so a lasting failure appears
                    // once rather than every 10 seconds.
                    if (StatusMessage != message)
                        Log(message);
                    StatusMessage = message;
                }
            }

            // Client path: while not ready and a server peer exists, hello is resent every 5
            // seconds until a good reply sets Ready.
            if (!IsAuthority && !Ready && Time.unscaledTime >= nextHello && ZNet.instance.GetServerPeer() != null)
            {
                nextHello = Time.unscaledTime + 5f;
                helloSent = true;
                Send(new AuthorityRequest { Kind = "hello" });
            }
        }

        /// <summary>
        /// Asks the authority to validate and record a craft that may produce up to maximumCount
        /// items; an earlier callback for the same transaction is replaced.
        /// </summary>
        internal static void Prepare(string transaction, Recipe recipe, int multiplier, int maximumCount, Action<AuthorityReply> completed)
        {
            Callbacks[transaction] = completed;
            Send(new AuthorityRequest
            {
                Kind = "prepare",
                Transaction = transaction,
                Recipe = recipe.name,
                Prefab = recipe.m_item.gameObject.name,
                Multiplier = multiplier,
                Count = maximumCount
            });
        }

        /// <summary>
        /// Asks the authority to roll and sign count items for a prepared transaction; repeating it
        /// with the same count returns the stored items.
        /// </summary>
        internal static void Commit(string transaction, int count, Action<AuthorityReply> completed)
        {
            Callbacks[transaction] = completed;
            Send(new AuthorityRequest { Kind = "commit", Transaction = transaction, Count = count });
        }

        /// <summary>
        /// Fetches the items of a committed transaction without rolling; the reply kind is
        /// "uncommitted" if the transaction was only prepared.
        /// </summary>
        internal static void FetchCommitted(string transaction, int count, Action<AuthorityReply> completed)
        {
            Callbacks[transaction] = completed;
            Send(new AuthorityRequest { Kind = "lookup", Transaction = transaction, Count = count });
        }

        /// <summary>
        /// On the server, including a hosting player, the request is handled in process and the
        /// reply is delivered directly without any RPC. Clients send JSON over the RPC; before
        /// registration the request is dropped and its callback stays pending.
        /// </summary>
        private static void Send(AuthorityRequest request)
        {
            request.Version = version;
            if (IsAuthority)
                Deliver(Handle(ZNet.GetUID(), request));
            else
                registered?.InvokeRoutedRPC(RequestRpc, JsonConvert.SerializeObject(request));
        }

        /// <summary>
        /// Only the server answers. Payloads over 8192 characters get no reply at all, while any
        /// other failure, including malformed JSON, becomes an error reply to the same sender.
        /// </summary>
        private static void OnRequest(long sender, string json)
        {
            if (!IsAuthority || json.Length > 8192)
                return;

            // Created up front so the catch block can still read Kind and Transaction when
            // deserialization throws.
            AuthorityRequest request = new AuthorityRequest();
            AuthorityReply response;
            try
            {
                request = JsonConvert.DeserializeObject<AuthorityRequest>(json) ??
                    throw new InvalidDataException("Empty authority request.");
                response = Handle(sender, request);
            }
            catch (Exception exception)
            {
                response = new AuthorityReply { Kind = request.Kind, Transaction = request.Transaction, Error = exception.Message };
                Log("Rejected craft authority request: " + exception.Message);
            }
            registered?.InvokeRoutedRPC(sender, ReplyRpc, JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Always returns a reply: any exception becomes a reply with Error set and the request's
        /// Kind and Transaction, so the caller's callback still fires. The checks run in order:
        /// exact version, readiness, configuration problems, rate limit, then the request kind.
        /// </summary>
        private static AuthorityReply Handle(long sender, AuthorityRequest request)
        {
            try
            {
                if (request.Version != version)
                    throw new InvalidOperationException("Weldero versions must match exactly.");
                if (!Ready)
                    throw new InvalidOperationException(StatusMessage);
                if (!string.IsNullOrEmpty(Plugin.ConfigurationProblem))
                    throw new InvalidOperationException("Authority gameplay configuration is invalid: " + Plugin.ConfigurationProblem);

                // Enforce per-peer request rate
                DateTime now = DateTime.UtcNow;
                // Example: a sender's first request opens a window with count 1; the 181st request
                // inside that minute raises the count to 181 and is rejected, and rejected
                // requests still count. A request a full minute after the window start opens a new
                // window at 1.
                if (Rates.TryGetValue(sender, out var rate) && (now - rate.Started).TotalMinutes < 1)
                {
                    Rates[sender] = (rate.Started, rate.Count + 1);
                    if (rate.Count + 1 > 180)
                        throw new InvalidOperationException("Too many crafting requests; please wait a minute.");
                }
                else Rates[sender] = (now, 1);

                // Hello is answered before any player lookup, returning the version, public key
                // and full configuration JSON.
                if (request.Kind == "hello")
                {
                    return new AuthorityReply
                    {
                        Kind = "hello",
                        Version = version,
                        PublicKey = publicKey,
                        Config = JsonConvert.SerializeObject(Config)
                    };
                }

                // Every other kind needs a resolved player and a transaction id in Guid "N" form,
                // 32 hex digits without hyphens, which ReceiptPath then uses as the file name.
                Identity(sender, out long player, out string name, out string host);
                if (!Guid.TryParseExact(request.Transaction, "N", out _))
                    throw new InvalidDataException("Invalid transaction identifier.");
                string path = ReceiptPath(request.Transaction);
                Receipt receipt = File.Exists(path) ? JsonConvert.DeserializeObject<Receipt>(File.ReadAllText(path)) : null;
                // A prepare on an existing receipt, and any request on an uncommitted one, must
                // come from the same player id and host as the receipt; commit and lookup of a
                // committed receipt skip this check.
                if (receipt != null && (!receipt.Committed || request.Kind == "prepare") &&
                    (receipt.Player != player || receipt.Host != host))
                    throw new InvalidOperationException("This uncommitted transaction belongs to a different player.");
                if (request.Kind == "prepare")
                {
                    if (receipt == null)
                    {
                        // Range checks on the client's numbers run before the recipe is resolved.
                        if (request.Multiplier < 1 || request.Multiplier > 64 ||
                            request.Count < 1 || request.Count > 128)
                            throw new InvalidOperationException("Equipment craft output is outside the supported 1–128 item transaction limit.");
                        Recipe recipe = Crafting.EquipmentRecipeResolver.Resolve(request.Recipe, request.Prefab);
                        // Example: m_amount 1 and multiplier 3 give minimum 3; the requested count
                        // must lie between that and the computed maximum, and the requested count,
                        // not the computed maximum, is stored as MaximumCount.
                        int minimum = Math.Max(1, recipe.m_amount * request.Multiplier);
                        int maximum = MaximumRecipeOutput(recipe, request.Multiplier);
                        if (request.Count < minimum || request.Count > maximum)
                            throw new InvalidOperationException("Requested output limit is not possible for the authority's recipe.");
                        Core.ItemProfile profile = Items.Classification.Describe(recipe.m_item.m_itemData) ??
                            throw new InvalidOperationException("This recipe is not eligible equipment on the authority.");
                        profile.Prefab = recipe.m_item.gameObject.name;
                        // The perk pool is checked now so that a later commit does not fail on a
                        // rarity this item cannot receive.
                        List<string> perkProblems = new FateGenerator(Config).Validate(profile);
                        if (perkProblems.Count != 0)
                            throw new InvalidOperationException("This equipment cannot receive every configured rarity: " + string.Join("; ", perkProblems));
                        receipt = new Receipt
                        {
                            Transaction = request.Transaction,
                            Player = player,
                            Host = host,
                            CrafterName = name,
                            Recipe = request.Recipe,
                            Prefab = request.Prefab,
                            Multiplier = request.Multiplier,
                            MinimumCount = minimum,
                            MaximumCount = request.Count,
                            PreparedUtc = now,
                            Config = SaveConfigurationSnapshot(),
                            Profile = profile
                        };
                        // The receipt is written before the backup, so if the backup fails the
                        // request errors out but the prepared receipt stays on disk.
                        Save(path, receipt);
                    }
                    else if (receipt.Recipe != request.Recipe || receipt.Prefab != request.Prefab ||
                             receipt.Multiplier != request.Multiplier || receipt.MaximumCount != request.Count)
                        throw new InvalidOperationException("A transaction identifier cannot be reused for another craft.");
                    // Also runs for a repeated prepare, so retrying after a backup failure retries
                    // the backup.
                    BackupReceipt(path, receipt);
                    return new AuthorityReply { Kind = "prepared", Transaction = request.Transaction };
                }
                if (request.Kind == "lookup")
                {
                    // Lookup never creates a receipt or rolls items.
                    if (receipt == null)
                        throw new InvalidOperationException("Original craft transaction not found. Return to its original server or ask the admin to restore matching authority records from backup. No new roll was created.");
                    if (!receipt.Committed)
                        return new AuthorityReply { Kind = "uncommitted", Transaction = request.Transaction };
                    if (request.Count != receipt.Items.Count)
                        throw new InvalidOperationException("The saved output count does not match the committed craft.");
                    BackupReceipt(path, receipt);
                    return new AuthorityReply { Kind = "committed", Transaction = request.Transaction, Items = receipt.Items };
                }
                // After prepare and lookup only commit remains, so an unknown kind and a missing
                // receipt both produce the not-found error.
                if (request.Kind != "commit" || receipt == null)
                    throw new InvalidOperationException("Original craft transaction not found. Return to its original server or ask the admin to restore matching authority records from backup. No new roll was created.");
                if (!receipt.Committed)
                {
                    // Example: a receipt prepared with minimum 3 and maximum 5 accepts a commit of
                    // 3, 4 or 5 items.
                    if (request.Count < Math.Max(1, receipt.MinimumCount) || request.Count > receipt.MaximumCount)
                        throw new InvalidOperationException("Actual output does not match the prepared equipment craft.");
                    // Rolls with the configuration snapshot saved at prepare time, so
                    // configuration changes between prepare and commit do not affect the result.
                    FateGenerator generator = new FateGenerator(
                        JsonConvert.DeserializeObject<GameplayConfig>(ReadConfigurationSnapshot(receipt.Config)) ??
                            throw new InvalidDataException("Invalid saved generation configuration."));
                    // Each item's id is ItemId(transaction, index), so indexes 0 to count-1 give
                    // distinct ids that stay the same for this transaction.
                    for (int index = 0; index < request.Count; index++)
                    {
                        Fateprint fate = generator.Roll(
                            receipt.Profile,
                            receipt.Transaction,
                            ItemId(receipt.Transaction, index),
                            receipt.Player.ToString(CultureInfo.InvariantCulture),
                            receipt.CrafterName);
                        receipt.Items.Add(Sign(fate, receipt.Prefab));
                    }
                    // The receipt is marked committed and saved only after every item is signed;
                    // if signing throws midway nothing is saved and the file stays uncommitted.
                    receipt.Committed = true;
                    Save(path, receipt);
                }
                else if (request.Count != receipt.Items.Count)
                    throw new InvalidOperationException("A committed craft cannot change its output count.");
                BackupReceipt(path, receipt);
                return new AuthorityReply { Kind = "committed", Transaction = request.Transaction, Items = receipt.Items };
            }
            catch (Exception exception)
            {
                Log("Craft authority: " + exception.Message);
                return new AuthorityReply { Kind = request.Kind, Transaction = request.Transaction, Error = exception.Message };
            }
        }

        /// <summary>
        /// Computes the largest output a craft may claim, starting from the recipe's base amount.
        /// Example: m_amount 1, one ingredient with max quality 3 and a quality multiplier of 1.0
        /// gives ceil(2*1*1.0) = 2 extra, so 3; with craft multiplier 2 and a skill bonus of 3 the
        /// result is 3*2 + 3 plus the compatibility ingredient bonus.
        /// </summary>
        private static int MaximumRecipeOutput(Recipe recipe, int multiplier)
        {
            int maximum = recipe.m_amount;
            if (recipe.m_requireOnlyOneIngredient)
            {
                // Only recipes that use a single ingredient can gain a quality-based bonus; the
                // largest bonus over all ingredients counts.
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement.m_resItem == null)
                        continue;
                    int qualityBound = requirement.m_resItem.m_itemData.m_shared.m_maxQuality;
                    int qualityBonus =
                        (int)Math.Ceiling(Math.Max(0, qualityBound - 1) * recipe.m_amount * recipe.m_qualityResultAmountMultiplier) +
                        requirement.m_extraAmountOnlyOneIngredient;
                    maximum = Math.Max(maximum, recipe.m_amount + qualityBonus);
                }
            }

            // The skill bonus is 1+2+...+multiplier, for example 3 when the multiplier is 2, and
            // applies only when the station has a crafting skill and the item stacks.
            int skillBonus =
                recipe.m_craftingStation != null &&
                recipe.m_craftingStation.m_craftingSkill != Skills.SkillType.None &&
                recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1
                    ? multiplier * (multiplier + 1) / 2
                    : 0;
            // A non-null value from the compatibility bounds replaces the built-in skill bonus
            // entirely.
            skillBonus = Compatibility.ImpactfulCraftingBounds.MaximumSkillBonus(recipe, multiplier) ?? skillBonus;
            // checked makes an overflow throw, and Handle turns that into an error reply.
            return checked(
                maximum * multiplier +
                Compatibility.ImpactfulCraftingBounds.MaximumIngredientBonus(recipe, multiplier) +
                skillBonus);
        }

        /// <summary>
        /// Resolves the persistent player id, name and host for a sender. The host's own local
        /// player gets host "local", so its receipts bind to that value.
        /// </summary>
        internal static void Identity(long sender, out long player, out string name, out string host)
        {
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                player = Player.m_localPlayer.GetPlayerID();
                name = Player.m_localPlayer.GetPlayerName();
                host = "local";
                return;
            }

            // A remote sender must be a ready peer with a spawned character ZDO it owns and whose
            // prefab matches the player prefab hash. The player id is read from that ZDO, not from
            // the request.
            ZNetPeer peer = ZNet.instance.GetPeer(sender) ??
                throw new InvalidOperationException("Unknown connected player.");
            if (!peer.IsReady() || peer.m_characterID.IsNone() || ZDOMan.instance == null)
                throw new InvalidOperationException("The player character has not spawned yet.");

            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || character.GetOwner() != peer.m_uid ||
                    Game.instance == null || Game.instance.m_playerPrefab == null ||
                    character.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode())
                throw new InvalidOperationException("The announced player character is not valid for this connection.");
            player = character.GetLong(ZDOVars.s_playerID);
            if (player == 0)
                throw new InvalidOperationException("The player identity is not ready.");
            name = peer.m_playerName;
            // The socket host name, together with the player id, is what receipts are bound to.
            host = peer.m_socket.GetHostName();
        }

        /// <summary>
        /// Client only; replies not from the current server peer, arriving before any hello, or
        /// longer than 2,000,000 characters are dropped silently.
        /// </summary>
        private static void OnReply(long sender, string json)
        {
            if (IsAuthority || !helloSent || sender != ZNet.instance.GetServerPeer()?.m_uid || json.Length > 2_000_000)
                return;

            try
            {
                Deliver(JsonConvert.DeserializeObject<AuthorityReply>(json) ??
                    throw new InvalidDataException("Empty authority response."));
            }
            catch (Exception exception)
            {
                string message = "Authority response rejected: " + exception.Message;
                // Before Ready the rejection becomes the status and is logged only when it
                // changes; afterwards it is just logged.
                if (!Ready)
                {
                    if (StatusMessage != message)
                        Log(message);
                    StatusMessage = message;
                }
                else
                    Log(message);
            }
        }

        /// <summary>
        /// Hello replies configure this client; any other reply goes to the callback registered for
        /// its transaction, and replies with no callback are ignored.
        /// </summary>
        private static void Deliver(AuthorityReply response)
        {
            if (response.Kind == "hello")
            {
                // An error hello, such as a server whose signer is not loaded, becomes the status
                // and leaves the client not ready, so Update keeps sending hello.
                if (!string.IsNullOrEmpty(response.Error))
                {
                    if (StatusMessage != response.Error)
                        Log(response.Error);
                    StatusMessage = response.Error;
                    return;
                }
                if (response.Version != version)
                    throw new InvalidOperationException("Weldero authority version mismatch.");
                // The server configuration is applied before the verifier is installed and Ready
                // is set.
                applyConfig?.Invoke(response.Config);
                SetVerifier(response.PublicKey);
                Ready = true;
                // Only the first 12 hex characters of the fingerprint are shown.
                StatusMessage = "Connected to the crafting authority. Identity: " + fingerprint.Substring(0, 12) + ".";
            }
            else if (Callbacks.TryGetValue(response.Transaction, out Action<AuthorityReply> completed))
            {
                Callbacks.Remove(response.Transaction);
                completed(response);
            }
        }

        /// <summary>
        /// Loads the private key from storage once. Storage, directory and signer are assigned only
        /// after the key parses, so a failure leaves them unset for the next retry. The verifier is
        /// rebuilt from the signer's public half on every call, so the server publishes and
        /// verifies with its own key.
        /// </summary>
        private static void EnsureSigner()
        {
            if (signer == null)
            {
                AuthorityStorage loaded = AuthorityStorage.Open(directory, backupDirectory, legacyDirectory);
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
                try { key.FromXmlString(loaded.PrivateKeyXml); }
                catch { key.Dispose(); throw; }
                storage = loaded;
                directory = loaded.DirectoryPath;
                signer = key;
            }
            SetVerifier(signer.ToXmlString(false));
        }

        /// <summary>
        /// The new key is parsed before the old provider is disposed, so invalid XML throws and
        /// leaves the previous verifier in place.
        /// </summary>
        private static void SetVerifier(string key)
        {
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            provider.FromXmlString(key);
            verifier?.Dispose();
            verifier = provider;
            publicKey = key;
            fingerprint = Hash(key);
            SignatureCache.Clear();
        }

        /// <summary>
        /// The signature covers the prefab name, a newline and the serialized fate, so a fate
        /// verified for one prefab fails for another.
        /// </summary>
        public static SignedFate Sign(Fateprint fate, string prefab)
        {
            if (!IsAuthority || !Ready || signer == null)
                throw new InvalidOperationException("Only the ready connected authority can sign Fateprints.");
            string json = FateprintSerializer.Serialize(fate);
            return new SignedFate
            {
                Json = json,
                Signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(prefab + "\n" + json), Sha256Oid)),
                Issuer = fingerprint
            };
        }
        /// <summary>
        /// Returns false instead of throwing when there is no verifier, the issuer is not the
        /// current fingerprint, the input is oversized or the base64 is bad. Results are cached,
        /// and the whole cache is cleared once it exceeds 4096 entries.
        /// </summary>
        public static bool Verify(string json, string prefab, string signature, string issuer)
        {
            if (verifier == null || issuer != fingerprint || signature.Length > 2048 || json.Length > 100_000)
                return false;
            string key = Hash(prefab + "\n" + json + "\n" + signature);
            if (SignatureCache.TryGetValue(key, out bool cached))
                return cached;
            try { cached = verifier.VerifyData(Encoding.UTF8.GetBytes(prefab + "\n" + json), Sha256Oid, Convert.FromBase64String(signature)); }
            catch { cached = false; }
            if (SignatureCache.Count > 4096)
                SignatureCache.Clear();
            SignatureCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Deterministic: index 2 hashes "transaction:2" with SHA-256 and keeps the first 32 of the
        /// 64 hex characters.
        /// </summary>
        public static string ItemId(string transaction, int index)
        {
            return Hash(transaction + ":" + index.ToString(CultureInfo.InvariantCulture)).Substring(0, 32);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the same form that snapshot references are
        /// validated against.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Receipts live in one folder per world UID under the authority directory, created on
        /// demand.
        /// </summary>
        private static string ReceiptPath(string transaction)
        {
            string worldDirectory = Path.Combine(directory, ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(worldDirectory);
            return Path.Combine(worldDirectory, transaction + ".json");
        }

        private static void Save(string path, Receipt receipt)
        {
            AtomicWrite(path, JsonConvert.SerializeObject(receipt));
        }

        /// <summary>
        /// Backs up the configuration snapshot first when Config is a 64-character lowercase hex
        /// digest; inline JSON configurations have no separate file. Then it backs up the receipt
        /// by its path relative to the directory.
        /// </summary>
        private static void BackupReceipt(string path, Receipt receipt)
        {
            if (storage == null)
                throw new InvalidOperationException("Authority backup storage is not ready.");
            if (receipt.Config.Length == 64 && receipt.Config.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                BackupFile(Path.Combine("configurations", receipt.Config + ".json"));
            BackupFile(Path.GetRelativePath(directory, path));
        }

        /// <summary>
        /// Records success or failure in the status and rethrows failures, so the request that
        /// triggered the backup returns an error.
        /// </summary>
        private static void BackupFile(string relative)
        {
            try
            {
                storage.BackupFile(relative);
                if (backupFault)
                    StatusMessage = "Authority active; the latest backup operation succeeded. Identity: " + fingerprint.Substring(0, 12) + ".";
                backupFault = false;
            }
            catch (Exception exception)
            {
                backupFault = true;
                StatusMessage =
                    "Authority active, but its latest backup operation failed: " + exception.Message +
                    " Check storage access and free space. Existing item data is preserved; failed craft transactions remain recoverable after the backup issue is resolved.";
                throw;
            }
        }

        /// <summary>
        /// Snapshots are addressed by the hash of their JSON, so identical configurations share one
        /// file, written only if it is missing. The digest is stored in the receipt.
        /// </summary>
        internal static string SaveConfigurationSnapshot()
        {
            string json = JsonConvert.SerializeObject(Config);
            string digest = Hash(json);
            string snapshotDirectory = Path.Combine(directory, "configurations");
            Directory.CreateDirectory(snapshotDirectory);
            string path = Path.Combine(snapshotDirectory, digest + ".json");
            if (!File.Exists(path))
                AtomicWrite(path, json);
            if (storage == null)
                throw new InvalidOperationException("Authority backup storage is not ready.");
            BackupFile(Path.Combine("configurations", digest + ".json"));
            return digest;
        }

        /// <summary>
        /// A reference starting with "{" is treated as inline configuration JSON; otherwise it must
        /// be a 64-character lowercase hex digest, and the file's content must hash back to it.
        /// </summary>
        internal static string ReadConfigurationSnapshot(string reference)
        {
            if (reference.StartsWith("{", StringComparison.Ordinal))
                return reference;
            if (reference.Length != 64 || reference.Any(c => c is < '0' or > '9' and < 'a' or > 'f'))
                throw new InvalidDataException("Invalid authority configuration snapshot reference.");
            string json = File.ReadAllText(Path.Combine(directory, "configurations", reference + ".json"));
            if (Hash(json) != reference)
                throw new InvalidDataException("Authority configuration snapshot was modified.");
            return json;
        }

        /// <summary>
        /// Writes and flushes everything to a ".pending" file with write-through before replacing
        /// or moving it over the target, so the target is swapped only once the new content is
        /// complete on disk.
        /// </summary>
        internal static void AtomicWrite(string path, string contents)
        {
            string pending = path + ".pending";
            using (FileStream stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(true);
            }
            if (File.Exists(path))
                File.Replace(pending, path, null);
            else
                File.Move(pending, path);
        }

        /// <summary>
        /// Assigns a fate to a single foundry output that the sender owns. The transaction must be
        /// the one derived from the output's world identity. An existing receipt is returned as
        /// stored; otherwise the marker is checked and one item is rolled, or an exclusion record
        /// is signed for unclassified items, in which case null is returned.
        /// </summary>
        internal static SignedFate ProcessEquipmentOutput(long sender, ZDOID output, string transaction)
        {
            if (!IsAuthority || !Ready)
                throw new InvalidOperationException(StatusMessage);
            if (!string.IsNullOrEmpty(Plugin.ConfigurationProblem))
                throw new InvalidOperationException("Authority gameplay configuration is invalid.");
            if (sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender)?.IsReady() != true)
                throw new InvalidOperationException("Unknown foundry output owner.");

            // The output ZDO may not have reached the server yet; the error asks the caller to
            // wait and retry.
            if (ZDOMan.instance?.GetZDO(output) is not { } stored)
                throw new InvalidOperationException("Waiting for the foundry output to reach the server.");
            if (stored.GetOwner() != sender)
                throw new InvalidOperationException("Waiting for the current foundry output owner.");
            if (!Guid.TryParseExact(transaction, "N", out _) ||
                transaction != ProcessorFateService.TransactionFor(stored))
                throw new InvalidOperationException("Foundry output transaction does not match its world identity.");

            GameObject prefab = ZNetScene.instance.GetPrefab(stored.GetPrefab());
            ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!source)
                throw new InvalidOperationException("Foundry output is not an item.");
            // Prefab item data is cloned and then loaded from the ZDO, so stack, crafter and
            // metadata come from the world object.
            ItemDrop.ItemData item = source.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, stored);
            if (item.m_stack != 1)
                throw new InvalidOperationException("Foundry equipment must remain an individual output.");

            string path = ReceiptPath(transaction);
            Receipt existing = File.Exists(path) ? JsonConvert.DeserializeObject<Receipt>(File.ReadAllText(path)) : null;
            string identity = "processor:" + ProcessorFateService.WorldIdentity(output);
            if (existing != null)
            {
                // An existing receipt must be committed, match this identity and prefab, and hold
                // either exactly one item with no exclusion or no items with an exclusion.
                if (!existing.Committed || existing.Host != identity || existing.Prefab != prefab.name ||
                    !((existing.Items.Count == 1 && existing.OutputExclusion == null) ||
                      (existing.Items.Count == 0 && existing.OutputExclusion != null)))
                    throw new InvalidOperationException("Foundry receipt conflicts with this output. Original data was preserved.");
                BackupReceipt(path, existing);
                return existing.Items.Count == 1 ? existing.Items[0] : null;
            }

            // Completed metadata without a receipt is rejected instead of being rolled again.
            if (Items.ItemFate.HasCompletedMetadata(item))
                throw new InvalidOperationException("Completed foundry data has no matching original receipt; no replacement roll was created.");
            ProcessorOutput marker = ProcessorFateService.ReadMarker(item);
            // Every marker field must match this transaction, world, output, foundry station and
            // prefab.
            if (marker.Schema != 1 || marker.Transaction != transaction ||
                marker.World != ZNet.instance.GetWorldUID() ||
                new ZDOID(marker.OutputPeer, marker.OutputId) != output ||
                marker.Station != "piece_FrostFoundry" || marker.Output != prefab.name ||
                new ZDOID(marker.StationPeer, marker.StationId).IsNone())
                throw new InvalidOperationException("Foundry source identity does not match this output.");
            // The station prefab is checked only when its ZDO is loaded on the server.
            if (ZDOMan.instance.GetZDO(new ZDOID(marker.StationPeer, marker.StationId)) is { } station &&
                station.GetPrefab() != StringExtensionMethods.GetStableHashCode(marker.Station))
                throw new InvalidOperationException("Foundry source refers to a different station.");
            if (ProcessorFateService.Conversion(marker.Input, marker.Output) == null)
                throw new InvalidOperationException("The authority does not recognize this foundry equipment conversion.");

            Core.ItemProfile profile = Items.Classification.Describe(item);
            // An item with no classification profile gets an empty profile and no roll, only a
            // signed exclusion record.
            bool exclusion = profile == null;
            profile = profile ?? new Core.ItemProfile();
            profile.Prefab = prefab.name;
            FateGenerator generator = new FateGenerator(Config);
            List<string> perkProblems = exclusion ? new List<string>() : generator.Validate(profile);
            if (perkProblems.Count != 0)
                throw new InvalidOperationException("Foundry perk pool is invalid: " + string.Join("; ", perkProblems));

            Receipt receipt = new Receipt
            {
                Transaction = transaction,
                Player = item.m_crafterID,
                CrafterName = item.m_crafterName ?? "",
                Host = identity,
                Recipe = "processor:" + marker.Station + ":" + marker.Input,
                Prefab = marker.Output,
                Multiplier = 1,
                MinimumCount = 1,
                MaximumCount = 1,
                PreparedUtc = DateTime.UtcNow,
                Config = SaveConfigurationSnapshot(),
                Profile = profile,
                Committed = true
            };
            if (!exclusion)
            {
                Fateprint fate = generator.Roll(
                    profile,
                    transaction,
                    ItemId(transaction, 0),
                    item.m_crafterID.ToString(CultureInfo.InvariantCulture),
                    receipt.CrafterName);
                receipt.Items.Add(Sign(fate, marker.Output));
            }
            else
            {
                string exclusionJson = JsonConvert.SerializeObject(new {
                    Kind = "processor-exclusion-v1",
                    Transaction = transaction,
                    Prefab = marker.Output,
                    Host = identity,
                    Recipe = receipt.Recipe
                });
                // Signed in the same prefab-newline-JSON form that Sign uses, so Verify can check
                // it too.
                receipt.OutputExclusion = new SignedFate {
                    Json = exclusionJson,
                    Issuer = fingerprint,
                    Signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(marker.Output + "\n" + exclusionJson), Sha256Oid))
                };
            }
            // Saved before the backup, so a backup failure leaves the receipt on disk and a later
            // call returns it without rolling.
            Save(path, receipt);
            BackupReceipt(path, receipt);
            return receipt.Items.Count == 1 ? receipt.Items[0] : null;
        }
    }
}
