/*
 * Routes forge requests from a client to the authority over two routed RPCs, runs them against a
 * per-owner transaction journal kept as a primary file plus a backup, and hands each reply to the
 * caller's callback. Send stamps a request id, records a PendingCall with a deadline, and either
 * handles the request locally when this peer is the authority or sends JSON to the server peer. On
 * the authority, OnRequest calls Handle and answers on ReplyRpc; on the client, OnReply queues the
 * answer. Update must be called repeatedly: it re-registers handlers when the RPC instance
 * changes, fails expired calls, and drains Incoming through Deliver. Configure must run first, and
 * all of this static state is shared with no locking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Weldero.Core;
using Weldero.Items;
using Weldero.Networking;
using UnityEngine;
namespace Weldero.Forging
{
    public static class ForgeNetwork
    {
        /// <summary>
        /// Both peers register these exact names in Update, so a peer using any other names never
        /// receives the other's messages.
        /// </summary>
        private const string RequestRpc="Weldero.Forge.Request.v1",ReplyRpc="Weldero.Forge.Reply.v1";
        /// <summary>
        /// The request and reply limits are compared against string length, so they count
        /// characters, not bytes. MaximumItems also caps pending calls, salvage items, deliveries
        /// per Update and the length of Action.
        /// </summary>
        private const int MaximumRequest=512*1024,MaximumReply=2*1024*1024,MaximumItems=32;
        /// <summary>
        /// Bounds both item quality and world level in ValidateOrder.
        /// </summary>
        internal const int MaximumItemQuality=1000;
        /// <summary>
        /// TypeNameHandling.None stops JSON from choosing .NET types, MaxDepth limits nesting, and
        /// DateParseHandling.None keeps date-like text as plain strings. Every serialize and parse
        /// here uses these settings, so the JSON strings compared in Handle are produced the same
        /// way.
        /// </summary>
        private static readonly JsonSerializerSettings Settings=new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MaxDepth=32,DateParseHandling=DateParseHandling.None};
        /// <summary>
        /// Keyed by request id with ordinal comparison. An entry leaves only in Deliver, when a
        /// matching reply or queued failure is delivered.
        /// </summary>
        private static readonly Dictionary<string,PendingCall>Pending=new Dictionary<string,PendingCall>(StringComparer.Ordinal);
        /// <summary>
        /// Per sender: the start of the current one-minute window and the number of requests
        /// counted in it.
        /// </summary>
        private static readonly Dictionary<long,(DateTime Started,int Count)>Rates=new Dictionary<long,(DateTime Started,int Count)>();
        /// <summary>
        /// Replies waiting for the next Update. It is fed by local handling, OnReply, Send's
        /// failures, expiry and connection changes.
        /// </summary>
        private static readonly Queue<ForgeReply>Incoming=new Queue<ForgeReply>();
        /// <summary>
        /// An empty data directory means Configure has not run. Update then does nothing, and Send
        /// turns every call into a queued failure.
        /// </summary>
        private static string dataDirectory="",backupDirectory="";
        /// <summary>
        /// The RPC instance that currently holds our handlers. Update compares it by reference to
        /// detect a new connection.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Resolves both roots to full paths without trailing separators and refuses equal or
        /// nested directories. For example, data "/srv/forge" with backup "/srv/forge/bak" throws,
        /// because the backup starts with the data path plus a separator. Matching ignores case
        /// when the platform separator is a backslash. Pending calls are dropped without calling
        /// their callbacks.
        /// </summary>
        public static void Configure(string dataRoot,string backupRoot)
        {
            var preferred=Path.DirectorySeparatorChar;
            var first=Path.GetFullPath(dataRoot).TrimEnd(preferred,Path.AltDirectorySeparatorChar);
            var second=Path.GetFullPath(backupRoot).TrimEnd(preferred,Path.AltDirectorySeparatorChar);
            var comparison=preferred=='\\'?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
            if(first.Equals(second,comparison)||first.StartsWith(second+Path.DirectorySeparatorChar,comparison)||second.StartsWith(first+Path.DirectorySeparatorChar,comparison))throw new ArgumentException("Forge journals and backups require separate directories.");
            dataDirectory=first;backupDirectory=second;Pending.Clear();Incoming.Clear();Rates.Clear();
        }
        public static void Update()
        {
            if(dataDirectory.Length==0)return;
            // A replaced routed RPC instance means a new connection. Each pending call gets a
            // failure queued, which Deliver later matches and removes, and the handlers are
            // registered on the new instance.
            if(!ReferenceEquals(registered,ZRoutedRpc.instance))
            {
                foreach(var pending in Pending.Values)Incoming.Enqueue(Failure(pending.Request,"The connection changed. Reconnect and recover the saved forge transaction."));
                registered=ZRoutedRpc.instance;Rates.Clear();
                if(registered!=null)
                {
                    registered.Register<string>(RequestRpc,OnRequest);
                    registered.Register<string>(ReplyRpc,OnReply);
                }
            }
            // Uses unscaled time, so a time scale or pause does not stretch the 20-second window.
            // Only a failure is queued here. If a real reply is delivered first, it removes the
            // entry, and this failure or any repeat from later Updates is then dropped by Deliver.
            foreach(var expired in Pending.Values.Where(p=>Time.unscaledTime>=p.Deadline).ToList())Incoming.Enqueue(Failure(expired.Request,"The forge authority did not reply in time. The saved transaction can be recovered; no new attempt was created."));
            // The count is fixed before the loop, so at most MaximumItems replies are delivered
            // per Update. Replies queued during delivery, for example by a callback calling Send,
            // wait for the next Update.
            for(var i=Math.Min(Incoming.Count,MaximumItems);i-->0;)Deliver(Incoming.Dequeue());
        }
        public static void Send(ForgeRequest request,Action<ForgeReply>callback)
        {
            if(request==null||callback==null)throw new ArgumentNullException(request==null?"request":"callback");
            // At the limit, the callback runs synchronously with a failure, and the request is
            // neither stamped nor recorded.
            if(Pending.Count>=MaximumItems){callback(Failure(request,"Too many pending forge requests. Wait for the current operation."));return;}
            // Overwrites the caller's RequestId and Version on the object it passed in.
            request.RequestId=Guid.NewGuid().ToString("N");request.Version="0.5.4";
            // A JSON round trip yields a separate object, so the caller's later edits to its
            // request change neither what is sent nor what Deliver matches against.
            var safe=JsonConvert.DeserializeObject<ForgeRequest>(JsonConvert.SerializeObject(request,Settings),Settings);
            // Registered before any readiness check, so every outcome, errors included, reaches
            // the callback through Deliver on a later Update.
            Pending.Add(safe.RequestId,new PendingCall{Request=safe,Callback=callback,Deadline=Time.unscaledTime+20});
            try
            {
                if(dataDirectory.Length==0||!NetworkAuthority.Ready||ZNet.instance==null||registered==null)throw new InvalidOperationException("The forge authority is not ready. Wait for the connection and try again.");
                var json=JsonConvert.SerializeObject(safe,Settings);
                if(json.Length>MaximumRequest)throw new InvalidOperationException("Forge request is too large; use a smaller salvage batch.");
                // The authority handles its own request at once, using its own UID as sender, and
                // queues the reply without any RPC.
                if(NetworkAuthority.IsAuthority)Incoming.Enqueue(Handle(ZNet.GetUID(),safe));
                else
                {
                    var server=ZNet.instance.GetServerPeer()??throw new InvalidOperationException("The forge authority is disconnected.");
                    registered.InvokeRoutedRPC(server.m_uid,RequestRpc,json);
                }
            }
            catch(Exception error){Incoming.Enqueue(Failure(safe,error.Message));}
        }
        private static void OnRequest(long sender,string json)
        {
            // Dropped requests get no reply at all, so the client learns of them only when its
            // deadline expires.
            if(!NetworkAuthority.IsAuthority||json==null||json.Length>MaximumRequest||json.Length==0)return;
            ForgeRequest request=null;
            try
            {
                request=Deserialize<ForgeRequest>(json);
                // Handle turns its own errors into failure replies, so this catch mostly sees
                // parse and serialization errors.
                var jsonReply=JsonConvert.SerializeObject(Handle(sender,request),Settings);
                // Any journal change Handle made is already persisted; only the reply shrinks to a
                // failure.
                if(jsonReply.Length>MaximumReply)jsonReply=JsonConvert.SerializeObject(Failure(request,"Forge response exceeds its safe size limit. Preserve the transaction and contact the server administrator."),Settings);
                registered?.InvokeRoutedRPC(sender,ReplyRpc,jsonReply);
            }
            catch(Exception error)
            {
                NetworkAuthority.Log("Forge request rejected: "+error.Message);
                // A failure can only be addressed when parsing produced a request with a valid id;
                // otherwise the client's call times out.
                if(request!=null&&ValidId(request.RequestId))registered?.InvokeRoutedRPC(sender,ReplyRpc,JsonConvert.SerializeObject(Failure(request,error.Message),Settings));
            }
        }
        private static void OnReply(long sender,string json)
        {
            // Accepts replies only on a non-authority peer, only from the current server peer,
            // within the size limit, and while fewer than 128 replies are queued. Anything else is
            // dropped silently.
            if(!NetworkAuthority.IsAuthority&&ZNet.instance!=null&&sender==ZNet.instance.GetServerPeer()?.m_uid&&json!=null&&json.Length<=MaximumReply&&Incoming.Count<128)
            {
                try{Incoming.Enqueue(Deserialize<ForgeReply>(json));}
                catch(Exception error){NetworkAuthority.Log("Forge reply rejected: "+error.Message);}
            }
        }
        private static void Deliver(ForgeReply reply)
        {
            PendingCall pending;
            // Unknown or already delivered ids are ignored, which drops late replies and duplicate
            // failures.
            if(reply.RequestId==null||!Pending.TryGetValue(reply.RequestId,out pending))return;
            // Null and empty count as equal here. On a mismatch the call stays pending and later
            // expires.
            if((reply.Action??"")!=(pending.Request.Action??"")||(reply.TransactionId??"")!=(pending.Request.TransactionId??""))return;
            // When the request named a transaction, an attached record must belong to it. A
            // recover with an empty id accepts whatever record comes back.
            if(reply.Record!=null&&!string.IsNullOrEmpty(pending.Request.TransactionId)&&reply.Record.TransactionId!=pending.Request.TransactionId)return;
            Pending.Remove(reply.RequestId);
            // Handle already clears the seed on the authority; clearing it again keeps it from the
            // callback whatever the sender did.
            if(reply.Record!=null)reply.Record.GenerationSeed=0;
            // A failing callback is logged and swallowed, so the delivery loop in Update continues
            // with the next reply.
            try{pending.Callback(reply);}
            catch(Exception error){NetworkAuthority.Log("Forge client callback failed: "+error);}
        }
        /// <summary>
        /// Runs only on the authority. It validates, rate-limits, loads the owner's journal from
        /// disk, dispatches on Action, refreshes the backup and builds the reply. Every exception
        /// is logged and returned as a failure reply.
        /// </summary>
        private static ForgeReply Handle(long sender,ForgeRequest request)
        {
            try
            {
                if(!ValidId(request.RequestId)||request.Version!="0.5.4")throw new InvalidDataException("Forge protocol or mod version does not match the server.");
                if(!NetworkAuthority.IsAuthority||!NetworkAuthority.Ready)throw new InvalidOperationException("The forge authority is not ready.");
                // PaymentProof may be empty but not null. Action is limited to MaximumItems
                // characters.
                if(request.Action==null||request.Action.Length>MaximumItems||request.PaymentProof==null||request.PaymentProof.Length>8192)throw new InvalidDataException("Invalid forge request fields.");
                // Ids must be 32-digit GUID text. Only recover also accepts an empty id, meaning
                // the owner's pending transaction; a null id fails here.
                if((request.Action!="recover"||request.TransactionId!="")&&!ValidId(request.TransactionId))throw new InvalidDataException("Invalid forge transaction identifier.");
                var now=DateTime.UtcNow;
                // A fixed window starts at the first request after expiry. The count rises before
                // the check, so a request rejected for rate also counts. For example, the 181st
                // request within that minute is refused.
                if(!Rates.TryGetValue(sender,out var rate)||(now-rate.Started).TotalMinutes>=1)rate=(now,0);
                rate.Count++;Rates[sender]=rate;
                if(rate.Count>180)throw new InvalidOperationException("Too many forge requests. Wait a minute and recover the pending transaction.");
                NetworkAuthority.Identity(sender,out var ownerNumber,out var ownerName,out var host);
                var ownerId=ownerNumber.ToString(CultureInfo.InvariantCulture);
                var store=OpenStore(ownerId,host);
                var journal=store.Journal;ForgeRecord result;
                if(request.Action=="prepare-reforge"||request.Action=="prepare-reforge-immediate"||request.Action=="prepare-salvage")
                {
                    var salvage=request.Action=="prepare-salvage";
                    var immediate=request.Action=="prepare-reforge-immediate";
                    var kind=salvage?ForgeKind.Salvage:immediate?ForgeKind.ImmediateReforge:ForgeKind.Reforge;
                    ValidateOrder(request.Order,salvage);
                    // A saved record makes prepare repeatable. The same kind, items and materials
                    // return it unchanged; anything different is refused.
                    result=journal.Find(request.TransactionId,ownerId,host);
                    if(result!=null)
                    {
                        // A cancellation recorded for this id blocks any later preparation under
                        // it.
                        if(result.Kind==ForgeKind.Cancellation)throw new InvalidOperationException("This forge transaction was cancelled before preparation. Start a new transaction.");
                        var saved=ReadOrder(result);
                        if(result.Kind!=kind||ItemsJson(saved.Items)!=ItemsJson(request.Order.Items)||MaterialsJson(saved.Materials)!=MaterialsJson(request.Order.Materials))
                            throw new InvalidOperationException("The forge transaction is already bound to different equipment or materials.");
                    }
                    else
                    {
                        // New plain reforges are refused, so only salvage and immediate reforge
                        // can create records.
                        if(!salvage&&!immediate)throw new InvalidOperationException("This forge client uses the previous choice-based workflow. Install the current Weldero build before starting another roll.");
                        if(!string.IsNullOrEmpty(Plugin.ConfigurationProblem))throw new InvalidOperationException("Authority gameplay configuration is invalid: "+Plugin.ConfigurationProblem);
                        var config=NetworkAuthority.Config;
                        if(salvage?!config.Forge.SalvageEnabled:!config.Forge.ReforgeEnabled)throw new InvalidOperationException("This forge operation is disabled by the server.");
                        var materials=new List<ForgeIngredient>();ItemProfile profile=null;
                        foreach(var item in request.Order.Items)
                        {
                            var recipe=ForgeRules.Recipe(item);
                            CheckStation(sender,request,ForgeRecipeCost.CraftingRecipe(recipe));
                            ValidateOriginal(item);
                            // Ingredients accumulate per item and are merged once after the loop.
                            materials.AddRange(ForgeRules.Ingredients(item,salvage,config.Forge.SalvageReturnPercent));
                            if(!salvage)
                            {
                                // A reforge order has exactly one item (see ValidateOrder), so the
                                // profile is that item's.
                                profile=Classification.Describe(recipe.m_item.m_itemData)??throw new InvalidOperationException("This equipment has no supported reforge profile.");
                                profile.Prefab=item.Prefab;
                                // A generator without random sources is built only to check that
                                // this profile supports every configured outcome.
                                var issues=new FateGenerator(config,null,null,null,null).Validate(profile);
                                if(issues.Count!=0)throw new InvalidOperationException("This equipment cannot receive every configured outcome: "+string.Join("; ",issues));
                            }
                        }
                        materials=ForgeRules.Combine(materials);
                        // The authority recomputes the materials and requires an exact match with
                        // the client's preview. The && binds first, so a reforge also needs at
                        // least one material.
                        if(!salvage&&materials.Count==0||MaterialsJson(materials)!=MaterialsJson(request.Order.Materials))throw new InvalidOperationException("The material preview changed. Refresh the forge preview before confirming.");
                        // Stores a configuration snapshot id, so the later reveal rolls with the
                        // configuration from preparation time.
                        var stored=new StoredOrder{Configuration=NetworkAuthority.SaveConfigurationSnapshot(),Items=request.Order.Items.ToList(),Materials=materials,Profile=profile,CrafterName=ownerName};
                        // The fingerprint covers a kind tag plus the item and material JSON.
                        // ReadOrder later requires the record's RequestFingerprint to equal it.
                        stored.Fingerprint=ForgeRules.Hash((salvage?"salvage\n":"reforge-immediate\n")+ItemsJson(stored.Items)+"\n"+MaterialsJson(stored.Materials));
                        var payload=JsonConvert.SerializeObject(stored,Settings);
                        result=salvage?journal.PrepareSalvage(request.TransactionId,ownerId,host,stored.Fingerprint,ItemsJson(stored.Items),MaterialsJson(materials),payload,store.Persist):
                            journal.PrepareImmediateReforge(request.TransactionId,ownerId,host,stored.Fingerprint,ForgeRules.Identity(stored.Items[0]),
                                JsonConvert.SerializeObject(stored.Items[0].Original,Settings),payload,store.Persist);
                    }
                }
                else if(request.Action=="recover")
                {
                    // An empty id looks up the owner's pending transaction. A Paid record is
                    // advanced through MakeReady.
                    result=request.TransactionId.Length==0?journal.Pending(ownerId,host):journal.Find(request.TransactionId,ownerId,host);
                    if(result!=null&&result.State==ForgeState.Paid)result=MakeReady(store,result,ownerId,host);
                }
                else if(request.Action=="paid")
                {
                    result=journal.ConfirmPayment(request.TransactionId,ownerId,host,request.PaymentProof,store.Persist);
                    if(result.State==ForgeState.Paid)result=MakeReady(store,result,ownerId,host);
                }
                else if(request.Action=="decide")
                    result=journal.DecideReforge(request.TransactionId,ownerId,host,request.Decision??ForgeDecision.None,store.Persist);
                else if(request.Action=="complete")result=journal.CompleteSalvage(request.TransactionId,ownerId,host,store.Persist);
                else if(request.Action=="cancel")result=journal.Find(request.TransactionId,ownerId,host)==null?journal.CancelUnprepared(request.TransactionId,ownerId,host,store.Persist):journal.CancelPrepared(request.TransactionId,ownerId,host,store.Persist);
                else throw new InvalidDataException("Unknown forge operation.");
                // Runs after every successful action, lookups included, so the backup catches up
                // with the in-memory journal.
                store.BackupCurrent();
                // Cancellation records are never sent back, and the generation seed is always
                // cleared before replying.
                if(result!=null&&result.Kind==ForgeKind.Cancellation)result=null;
                else if(result!=null)result.GenerationSeed=0;
                return new ForgeReply{Success=true,RequestId=request.RequestId,Action=request.Action,TransactionId=request.TransactionId,Record=result};
            }
            catch(Exception error){NetworkAuthority.Log("Forge authority: "+error.Message);return Failure(request,error.Message);}
        }
        /// <summary>
        /// Salvage moves straight to ready. A reforge is revealed through a delegate that rebuilds
        /// the roll from the saved order and returns signed JSON for the journal.
        /// </summary>
        private static ForgeRecord MakeReady(Store store,ForgeRecord record,string owner,string host)
        {
            if(record.Kind==ForgeKind.Salvage)return store.Journal.ReadySalvage(record.TransactionId,owner,host,store.Persist);
            return store.Journal.RevealReforge(record.TransactionId,owner,host,pending=>
            {
                var order=ReadOrder(pending);
                // Uses the configuration saved at preparation, not the current one.
                var config=JsonConvert.DeserializeObject<GameplayConfig>(NetworkAuthority.ReadConfigurationSnapshot(order.Configuration),Settings)??throw new InvalidDataException("Missing saved forge configuration.");
                if(order.Profile==null||order.Items.Count!=1)throw new InvalidDataException("Missing saved forge item profile.");
                var seed=pending.GenerationSeed;
                // Four deterministic sources are derived from one seed by XOR with distinct fixed
                // constants, so a given seed and order always produce the same roll.
                var generator=new FateGenerator(config,new DeterministicRandomSource(seed^90440506889305UL),new DeterministicRandomSource(seed^91557097456468UL),new DeterministicRandomSource(seed^6004514660811232328UL),new DeterministicRandomSource(seed^4850186915042052419UL));
                // Empty original JSON means the item had no earlier Fateprint, so its key serves
                // as the original id.
                var item=order.Items[0];var old=item.Original.Json.Length==0?null:FateprintSerializer.Deserialize(item.Original.Json).Value;
                var originalId=old?.ItemId??item.Key;
                var fate=generator.Roll(order.Profile,pending.TransactionId,originalId,pending.OwnerId,order.CrafterName);
                return JsonConvert.SerializeObject(NetworkAuthority.Sign(fate,item.Prefab),Settings);
            },store.Persist);
        }
        /// <summary>
        /// The file name hashes the trust fingerprint, world UID, owner and host. Changing any of
        /// them selects a different journal file.
        /// </summary>
        private static Store OpenStore(string owner,string host)
        {
            var authority=NetworkAuthority.TrustFingerprint;
            // The fingerprint must be exactly 64 lowercase hex characters.
            if(authority.Length!=64||!authority.All(IsHex))throw new InvalidOperationException("The forge signing identity is unavailable.");
            var name=ForgeRules.Hash(authority+"\n"+ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)+"\n"+owner+"\n"+host)+".json";
            var primary=Path.Combine(dataDirectory,name);var backup=Path.Combine(backupDirectory,name);
            // Refuses to start an empty journal when only the backup survives.
            if(!File.Exists(primary)&&File.Exists(backup))throw new InvalidDataException("The primary forge journal is missing while its backup exists. Stop the server and restore matching data; an empty replacement was not created.");
            var snapshot=File.Exists(primary)?ReadBounded(primary):null;
            var journal=new ForgeTransactionJournal(snapshot);
            // A backup must never be ahead of the primary.
            if(snapshot!=null&&File.Exists(backup))ValidateForward(snapshot,ReadBounded(backup));
            return new Store{Primary=primary,Backup=backup,Journal=journal};
        }
        private static string ReadBounded(string path)
        {
            // The first limit checks file bytes before reading; the second checks the decoded
            // character count.
            if(new FileInfo(path).Length>512*1024*1024)throw new InvalidDataException("Forge journal exceeds its file size limit. Preserve it for manual recovery.");
            var text=File.ReadAllText(path);
            if(text.Length>128*1024*1024)throw new InvalidDataException("Forge journal exceeds its snapshot size limit. Preserve it for manual recovery.");
            return text;
        }
        /// <summary>
        /// Succeeds only when the primary equals or extends the backup record by record. Each
        /// backup record must exist in the primary with no lower Revision. Fields other than State,
        /// Revision and Decision must match, except that an empty CandidatePayload or PaymentProof
        /// may be filled in later. At equal revision, and for finalized states, whole records must
        /// be identical. For example, backup revision 3 against primary revision 2 throws. Records
        /// only in the primary are allowed.
        /// </summary>
        private static void ValidateForward(string primary,string backup)
        {
            if(primary==backup)return;
            // The journal built from the backup is discarded; any exception its constructor throws
            // for the backup text stops the check.
            new ForgeTransactionJournal(backup);
            // ToDictionary throws if the primary holds two records with one transaction id.
            var currentRecords=((JArray)JObject.Parse(primary)["Records"]).ToDictionary(entry=>(string)entry["TransactionId"],entry=>(JObject)entry);
            foreach(JObject old in (JArray)JObject.Parse(backup)["Records"])
            {
                var id=(string)old["TransactionId"];
                if(!currentRecords.TryGetValue(id,out var current)||(long)current["Revision"]<(long)old["Revision"])
                    throw new InvalidDataException("Forge journal is older than its backup. No rollback or automatic restore was attempted.");
                foreach(var field in old.Properties())
                {
                    if(field.Name=="State"||field.Name=="Revision"||field.Name=="Decision"||((field.Name=="CandidatePayload"||field.Name=="PaymentProof")&&(string)field.Value==""))continue;
                    if(!JToken.DeepEquals(field.Value,current[field.Name]))
                        throw new InvalidDataException("Forge journal and backup disagree about immutable transaction data.");
                }
                if((long)current["Revision"]==(long)old["Revision"]&&!JToken.DeepEquals(current,old))
                    throw new InvalidDataException("Forge journal and backup disagree at the same transaction revision.");
                var state=(ForgeState)(int)old["State"];
                if((state==ForgeState.Applied||state==ForgeState.Kept||state==ForgeState.Completed||state==ForgeState.Cancelled)&&!JToken.DeepEquals(current,old))
                    throw new InvalidDataException("A finalized forge transaction differs from its backup.");
            }
        }
        private static void ValidateOrder(ForgeOrder order,bool salvage)
        {
            // Salvage takes 1 to MaximumItems items and a reforge exactly one. A reforge needs at
            // least one material, and any order allows at most 128.
            if(order==null||order.Items==null||order.Materials==null||order.Items.Count<1||order.Items.Count>(salvage?MaximumItems:1)||(!salvage&&order.Materials.Count<1||order.Materials.Count>128))throw new InvalidDataException("Invalid forge selection or material list.");
            var keys=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in order.Items)
            {
                if(item==null||!ValidId(item.Key)||!keys.Add(item.Key)||!ValidText(item.Prefab,256)||!ValidText(item.Recipe,256)||item.Ingredient==null||item.Ingredient.Length>256||
                    item.Quality<1||item.Quality>MaximumItemQuality||item.Variant<0||item.WorldLevel<0||item.WorldLevel>MaximumItemQuality||item.Original==null)
                    throw new InvalidDataException("Invalid or duplicate equipment snapshot.");
                // Empty strings are allowed here for unsigned equipment; only null or oversize
                // values fail.
                if(item.Original.Json==null||item.Original.Json.Length>100000||item.Original.Signature==null||item.Original.Signature.Length>2048||item.Original.Issuer==null||item.Original.Issuer.Length>128)
                    throw new InvalidDataException("Invalid signed equipment metadata.");
            }
            // Each amount must be between 1 and 1,000,000.
            foreach(var material in order.Materials)if(material==null||!ValidText(material.Prefab,256)||material.Amount<1||material.Amount>1000000)throw new InvalidDataException("Invalid forge material amount.");
        }
        private static void ValidateOriginal(ForgeItem item)
        {
            var signed=item.Original;
            // With all three signed fields empty, the item counts as having no Fateprint.
            // Otherwise it must parse and verify against its prefab.
            if(signed.Json.Length==0&&signed.Signature.Length==0&&signed.Issuer.Length==0)return;
            if(!FateprintSerializer.Deserialize(signed.Json).IsValid||!NetworkAuthority.Verify(signed.Json,item.Prefab,signed.Signature,signed.Issuer))throw new InvalidOperationException("The original equipment Fateprint is not verified by this server.");
        }
        private static void CheckStation(long sender,ForgeRequest request,Recipe recipe)
        {
            // The station is identified by the ZDO id pair the client sent.
            if(request.StationUser==0||request.StationId==0||ZDOMan.instance==null||ZNetScene.instance==null)throw new InvalidOperationException("Open the forge from a valid crafting station.");
            var key=new ZDOID(request.StationUser,request.StationId);var zdo=ZDOMan.instance.GetZDO(key)??throw new InvalidOperationException("The crafting station is no longer present.");
            var stationObject=ZNetScene.instance.GetPrefab(zdo.GetPrefab());var station=stationObject?stationObject.GetComponent<CraftingStation>():null;
            var required=recipe.GetRequiredStation(1);
            // Upgrader pieces are refused, and the station must match the recipe's required
            // station name when one exists.
            if(station==null||station.m_upgrader||(required!=null&&station.m_name!=required.m_name))throw new InvalidOperationException("The selected equipment requires a different crafting station.");
            Vector3 playerPosition;Player user;
            // The authority's own player is read directly; remote players are located through
            // their peer's character ZDO.
            if(sender==ZNet.GetUID()&&Player.m_localPlayer){user=Player.m_localPlayer;playerPosition=user.transform.position;}
            else
            {
                var peer=ZNet.instance.GetPeer(sender)??throw new InvalidOperationException("The forging player disconnected.");
                playerPosition=(ZDOMan.instance.GetZDO(peer.m_characterID)??throw new InvalidOperationException("The forging player is not spawned.")).GetPosition();
                var playerObject=ZNetScene.instance.FindInstance(peer.m_characterID);user=playerObject?playerObject.GetComponent<Player>():null;
            }
            // NaN coordinates are refused outright. The reach is max(6, m_useDistance + 3): a use
            // distance of 2 gives 6 and 5 gives 8.
            if(float.IsNaN(playerPosition.x)||float.IsNaN(playerPosition.y)||float.IsNaN(playerPosition.z)||Vector3.Distance(playerPosition,zdo.GetPosition())>Math.Max(6,station.m_useDistance+3))throw new InvalidOperationException("Move back to the crafting station before preparing a forge operation.");
            var instance=ZNetScene.instance.FindInstance(key);var instantiated=instance?instance.GetComponent<CraftingStation>():null;
            // Level and usability are checked only when the station is loaded on the authority,
            // and usability only when the player object was found.
            if(instantiated&&(instantiated.GetLevel(true)<recipe.GetRequiredStationLevel(1)||(user&&!instantiated.CheckUsable(user,false))))
                throw new InvalidOperationException("The crafting station needs its required level, shelter or fire.");
            if(user&&user.IsDead())throw new InvalidOperationException("A dead player cannot prepare a forge transaction.");
        }
        private static StoredOrder ReadOrder(ForgeRecord record)
        {
            // QuotePayload holds the StoredOrder JSON written during preparation.
            var order=Deserialize<StoredOrder>(record.QuotePayload);
            if(order.Items==null||order.Materials==null||order.Items.Count<1||order.Items.Count>MaximumItems||
                order.Configuration==null||order.Configuration.Length!=64||!order.Configuration.All(IsHex)||order.Fingerprint!=record.RequestFingerprint)
                throw new InvalidDataException("The saved forge order is incomplete. Preserve the journal for manual recovery.");
            return order;
        }
        /// <summary>
        /// Sorting by key makes the comparison independent of the item order the client sent.
        /// </summary>
        private static string ItemsJson(IEnumerable<ForgeItem>items)=>JsonConvert.SerializeObject(items.OrderBy(i=>i.Key,StringComparer.Ordinal),Settings);
        /// <summary>
        /// Both the client list and the recomputed list pass through ForgeRules.Combine, so they
        /// are compared in the same form.
        /// </summary>
        private static string MaterialsJson(IEnumerable<ForgeIngredient>materials)=>JsonConvert.SerializeObject(ForgeRules.Combine(materials),Settings);
        private static bool ValidText(string value,int limit)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=limit&&value.IndexOf('\0')<0;
        /// <summary>
        /// Accepts exactly 32 hex digits with no hyphens or braces.
        /// </summary>
        private static bool ValidId(string value)=>value!=null&&Guid.TryParseExact(value,"N",out _);
        /// <summary>
        /// Only lowercase digits pass.
        /// </summary>
        private static bool IsHex(char c)=>(c>='0'&&c<='9')||(c>='a'&&c<='f');
        private static T Deserialize<T>(string json)where T:class
        {
            // Duplicate property names fail parsing, so a message cannot carry two values for one
            // field. A null result throws.
            return JObject.Parse(json,new JsonLoadSettings
            {
                DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error,
            }).ToObject<T>(JsonSerializer.Create(Settings))??throw new InvalidDataException("Empty forge message.");
        }
        /// <summary>
        /// Null fields become empty strings, and the error text is cut to 4096 characters. Success
        /// keeps its default value.
        /// </summary>
        private static ForgeReply Failure(ForgeRequest request,string error)=>new ForgeReply{RequestId=request.RequestId??"",Action=request.Action??"",TransactionId=request.TransactionId??"",Error=error.Length>4096?error.Substring(0,4096):error};
        private sealed class PendingCall
        {
            public ForgeRequest Request;
            public Action<ForgeReply>Callback;
            /// <summary>
            /// Seconds on Time.unscaledTime, 20 past the send.
            /// </summary>
            public float Deadline;
        }
        /// <summary>
        /// Serialized as the journal record's quote payload during preparation.
        /// </summary>
        private sealed class StoredOrder
        {
            public ItemProfile Profile;
            public string Configuration="";
            public string Fingerprint="";
            public string CrafterName="";
            public List<ForgeItem>Items=new List<ForgeItem>();
            public List<ForgeIngredient>Materials=new List<ForgeIngredient>();
        }
        private sealed class Store
        {
            public ForgeTransactionJournal Journal;
            public string Primary="";
            public string Backup="";
            /// <summary>
            /// Passed into journal operations as the write step. It checks the new snapshot against
            /// the existing backup before writing, then writes the primary first and the backup
            /// second.
            /// </summary>
            public void Persist(string snapshot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Primary));Directory.CreateDirectory(Path.GetDirectoryName(Backup));
                if(File.Exists(Backup))ValidateForward(snapshot,ReadBounded(Backup));
                NetworkAuthority.AtomicWrite(Primary,snapshot);NetworkAuthority.AtomicWrite(Backup,snapshot);
            }
            /// <summary>
            /// Copies the in-memory journal to the backup, but only when a primary exists. Nothing
            /// is written when the backup already matches, and any other change must pass
            /// ValidateForward.
            /// </summary>
            public void BackupCurrent()
            {
                if(File.Exists(Primary))
                {
                    var snapshot=Journal.Snapshot();
                    if(File.Exists(Backup))
                    {
                        var backup=ReadBounded(Backup);
                        if(backup==snapshot)return;
                        ValidateForward(snapshot,backup);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(Backup));
                    NetworkAuthority.AtomicWrite(Backup,snapshot);
                }
            }
        }
    }
}
