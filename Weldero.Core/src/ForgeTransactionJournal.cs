/*
 * Keeps an in-memory map of forge transactions, keyed by transaction id, and moves each record
 * through a fixed chain of states, adding one revision per step, along the reforge, immediate
 * reforge, salvage or pre-preparation cancellation path. Each mutating method takes the shared
 * lock, looks up and checks the stored record, and builds a cloned successor. It then hands that
 * successor to Commit, which validates it, serializes the whole journal with the successor in
 * place, and stores it only after the caller's persistence callback returns. A snapshot from that
 * callback or from Snapshot is what the constructor reloads, running the same validation on every
 * record. Each step method returns the stored record when its step has already happened with
 * matching arguments, and throws on a conflicting repeat, so callers can retry after a crash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    /// <summary>
    /// Host-owned durable journal for the two irreversible orange Forge operations: reforging and salvage.
    /// Its callback receives the complete replacement JSON before a mutation is exposed. The caller must
    /// atomically and durably replace the previous snapshot; if that write fails, no mutated state escapes.
    /// Reforge cost, salvage targets and payout are bound at preparation and are never recalculated later.
    /// </summary>
    public sealed class ForgeTransactionJournal
    {
        /// <summary>
        /// Schema number written into every snapshot; the constructor rejects any other value.
        /// </summary>
        public const int CurrentSchema = 1;
        /// <summary>
        /// Cap on stored records. Prepare and CancelUnprepared refuse new ids at this count and the
        /// constructor rejects larger snapshots, so records are never evicted to make room.
        /// </summary>
        public const int MaximumRecords = 100_000;
        /// <summary>
        /// Upper bound in string characters (2 × 1024 × 1024) for each payload field, the payment
        /// proof and any generated candidate.
        /// </summary>
        public const int MaximumPayloadLength = 2_097_152;
        /// <summary>
        /// Upper bound on the serialized journal, 134,217,728 characters; checked when loading and
        /// again whenever a snapshot is produced.
        /// </summary>
        public const int MaximumSnapshotLength = 128 * 1_024 * 1_024;

        /// <summary>
        /// Used for both loading and saving. No type names are read or written, nesting deeper than
        /// 32 fails, and date-like strings stay strings. A record property with no matching
        /// ForgeRecord member fails deserialization instead of being dropped.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 32,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Error
        };

        /// <summary>
        /// Guards records; every public member that touches the dictionary takes it, and
        /// RequireRecord, Commit and SnapshotUnsafe assume it is already held.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Stored values enter and leave through Clone, so callers never receive a reference to a
        /// stored instance.
        /// </summary>
        private readonly Dictionary<string, ForgeRecord> records = new Dictionary<string, ForgeRecord>(StringComparer.Ordinal);

        /// <summary>
        /// A null snapshot starts an empty journal; any other input must load completely or the
        /// constructor throws, so a damaged snapshot never yields a partial or empty journal.
        /// </summary>
        public ForgeTransactionJournal(string snapshot = null)
        {
            if (snapshot == null) return;
            if (string.IsNullOrWhiteSpace(snapshot) || snapshot.Length > MaximumSnapshotLength)
                throw new ArgumentException("Corrupt forge journal. Preserve the file and repair it instead of silently resetting it.", nameof(snapshot));

            try
            {
                // Duplicate property names fail at parse time, so a second copy of a field cannot
                // silently override the first.
                var document = JObject.Parse(snapshot, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // The top level must hold exactly SchemaVersion and Records, which is what
                // SnapshotUnsafe writes; any extra property fails.
                if (document.Properties().Count() != 2 || document.Value<int?>("SchemaVersion") != CurrentSchema
                    || !(document["Records"] is JArray raw) || raw.Count > MaximumRecords)
                    throw new ArgumentException("Unsupported or corrupt forge journal schema.");

                // Applies on load the rule Prepare applies at run time: at most one unresolved
                // record per owner and host pair.
                var unresolvedOwners = new HashSet<string>(StringComparer.Ordinal);
                foreach (var token in raw)
                {
                    // A JSON null element deserializes to null and is rejected; unknown properties
                    // throw because of the shared settings.
                    var record = token.ToObject<ForgeRecord>(JsonSerializer.Create(Settings))
                        ?? throw new ArgumentException("Missing forge record.");
                    // Loaded records pass the same checks as newly committed ones, including
                    // state, revision and payment receipt consistency.
                    Validate(record);
                    if (records.ContainsKey(record.TransactionId))
                        throw new ArgumentException("Duplicate forge transaction identifier.");
                    // Final records are not counted, so an owner may have any number of finished
                    // transactions but only one open one per host.
                    if (!record.IsFinal && !unresolvedOwners.Add(OwnerKey(record.OwnerId, record.HostId)))
                        throw new ArgumentException("Multiple unresolved forge transactions for one player and host.");
                    records.Add(record.TransactionId, record);
                }
            }
            catch (Exception exception) when (
                exception is JsonException || exception is ArgumentException || exception is InvalidOperationException ||
                exception is FormatException || exception is OverflowException)
            {
                // Every parse, validation or conversion failure surfaces as one ArgumentException,
                // with the cause attached as its inner exception.
                throw new ArgumentException("Corrupt forge journal. Preserve the file and repair it instead of silently resetting it.", nameof(snapshot), exception);
            }
        }

        /// <summary>
        /// Opens a reforge that, once paid and revealed, waits at ChoiceReady for DecideReforge to
        /// keep or apply the candidate.
        /// </summary>
        public ForgeRecord PrepareReforge(
            string transactionId, string ownerId, string hostId, string requestFingerprint,
            string itemFingerprint, string originalPayload, string quotePayload, Action<string> persistSnapshot)
            => Prepare(new ForgeRecord
            {
                TransactionId = transactionId, OwnerId = ownerId, HostId = hostId, RequestFingerprint = requestFingerprint,
                Kind = ForgeKind.Reforge, State = ForgeState.Prepared, Revision = 1, ItemFingerprint = itemFingerprint,
                OriginalPayload = originalPayload, QuotePayload = quotePayload
            }, persistSnapshot);

        /// <summary>
        /// Opens a reforge that skips the choice. RevealReforge moves it straight from Paid to
        /// Applied with Decision Apply, and DecideReforge rejects it.
        /// </summary>
        public ForgeRecord PrepareImmediateReforge(
            string transactionId, string ownerId, string hostId, string requestFingerprint,
            string itemFingerprint, string originalPayload, string quotePayload, Action<string> persistSnapshot)
            => Prepare(new ForgeRecord
            {
                TransactionId = transactionId, OwnerId = ownerId, HostId = hostId, RequestFingerprint = requestFingerprint,
                Kind = ForgeKind.ImmediateReforge, State = ForgeState.Prepared, Revision = 1, ItemFingerprint = itemFingerprint,
                OriginalPayload = originalPayload, QuotePayload = quotePayload
            }, persistSnapshot);

        /// <summary>
        /// Salvage without a quote; the empty quote is stored as given and counts as part of the
        /// request when a retry is compared.
        /// </summary>
        public ForgeRecord PrepareSalvage(
            string transactionId, string ownerId, string hostId, string requestFingerprint,
            string targetsPayload, string payoutPayload, Action<string> persistSnapshot)
            => PrepareSalvage(transactionId, ownerId, hostId, requestFingerprint, targetsPayload, payoutPayload, "", persistSnapshot);

        /// <summary>
        /// Salvage needs non-empty targets and payout; its quote may be empty, and it never carries
        /// item, original or candidate values.
        /// </summary>
        public ForgeRecord PrepareSalvage(
            string transactionId, string ownerId, string hostId, string requestFingerprint,
            string targetsPayload, string payoutPayload, string quotePayload, Action<string> persistSnapshot)
            => Prepare(new ForgeRecord
            {
                TransactionId = transactionId, OwnerId = ownerId, HostId = hostId, RequestFingerprint = requestFingerprint,
                Kind = ForgeKind.Salvage, State = ForgeState.Prepared, Revision = 1, TargetsPayload = targetsPayload,
                PayoutPayload = payoutPayload, QuotePayload = quotePayload
            }, persistSnapshot);

        /// <summary>
        /// The seed is drawn before the lock and discarded when the id already exists, so a retried
        /// prepare never changes the seed that was persisted first.
        /// </summary>
        private ForgeRecord Prepare(ForgeRecord proposed, Action<string> persistSnapshot)
        {
            if (persistSnapshot == null) throw new ArgumentNullException(nameof(persistSnapshot));
            proposed.GenerationSeed = NewSeed();
            // Validation runs outside the lock because it only inspects the proposed record.
            Validate(proposed);
            lock (gate)
            {
                if (records.TryGetValue(proposed.TransactionId, out var existing))
                {
                    // SameRequest ignores state, seed and outcome fields, so an identical retry
                    // gets the current record even after it has been paid, decided or completed.
                    if (!SameRequest(existing, proposed))
                        throw new InvalidOperationException("Forge transaction identifier is already bound to a different request.");
                    return Clone(existing);
                }
                // Only new ids count against the cap; a retry of a known id has already been
                // answered above.
                if (records.Count >= MaximumRecords)
                    throw new InvalidOperationException("Forge journal is full; archive it with transaction replay protection before accepting more requests.");
                // One open transaction per owner and host, found by scanning every stored record.
                if (records.Values.Any(r => !r.IsFinal && r.OwnerId == proposed.OwnerId && r.HostId == proposed.HostId))
                    throw new InvalidOperationException("Resolve the existing forge transaction before starting another.");
                // Commit persists before storing, so a failed callback leaves no trace of the new
                // id.
                return Commit(proposed, persistSnapshot);
            }
        }

        /// <summary>
        /// Moves Prepared to Paid and records the proof once; from then on Validate requires the
        /// proof to be present.
        /// </summary>
        public ForgeRecord ConfirmPayment(string transactionId, string ownerId, string hostId, string proof, Action<string> persistSnapshot)
        {
            // The proof must be non-blank, at most MaximumPayloadLength and free of NUL
            // characters; this is checked before the lock.
            RequireText(proof, nameof(proof), MaximumPayloadLength);
            lock (gate)
            {
                var current = RequireRecord(transactionId, ownerId, hostId);
                if (current.State != ForgeState.Prepared)
                {
                    // A repeat with the same proof is accepted in any later state. A cancelled
                    // record holds a blank proof, so confirming it always throws here.
                    if (current.PaymentProof != proof) throw new InvalidOperationException("Forge payment acknowledgement conflicts with its durable receipt.");
                    return Clone(current);
                }
                var next = Advance(current, ForgeState.Paid);
                next.PaymentProof = proof;
                return Commit(next, persistSnapshot);
            }
        }

        /// <summary>
        /// Moves Prepared to Cancelled at revision 2; repeat calls on a cancelled record return it
        /// unchanged.
        /// </summary>
        public ForgeRecord CancelPrepared(string transactionId, string ownerId, string hostId, Action<string> persistSnapshot)
        {
            lock (gate)
            {
                var current = RequireRecord(transactionId, ownerId, hostId);
                if (current.State == ForgeState.Cancelled) return Clone(current);
                // Paid and later states cannot be cancelled, because payment has already been
                // recorded.
                if (current.State != ForgeState.Prepared)
                    throw new InvalidOperationException("Only an unpaid forge transaction can be cancelled.");
                return Commit(Advance(current, ForgeState.Cancelled), persistSnapshot);
            }
        }

        public ForgeRecord CancelUnprepared(string transactionId, string ownerId, string hostId, Action<string> persistSnapshot)
        {
            // No salvage/forge fingerprint exists before the client/server have agreed on the immutable
            // preparation request. This distinct revision-two record consumes only the transaction id, so a
            // retry is idempotent while an honest restart can later retry full-request preparation.
            var record = new ForgeRecord
            {
                TransactionId = transactionId, OwnerId = ownerId, HostId = hostId,
                RequestFingerprint = "cancelled-before-prepare", Kind = ForgeKind.Cancellation,
                State = ForgeState.Cancelled, Revision = 2, GenerationSeed = NewSeed()
            };
            // The record gets a seed only because Validate demands a non-zero one for every
            // record.
            Validate(record);
            lock (gate)
            {
                if (records.TryGetValue(transactionId, out var existing))
                {
                    // A retry must match owner, host and Cancellation kind; an id already used by
                    // a prepared request cannot be turned into an unprepared cancellation.
                    if (existing.OwnerId != ownerId || existing.HostId != hostId || existing.Kind != ForgeKind.Cancellation)
                        throw new InvalidOperationException("Forge transaction is already bound to another request.");
                    return Clone(existing);
                }
                // Unlike Prepare, no check is made here for an open transaction of the same owner
                // and host.
                if (records.Count >= MaximumRecords)
                    throw new InvalidOperationException("Forge journal is full; preserve its transaction replay protection before accepting more requests.");
                return Commit(record, persistSnapshot);
            }
        }

        /// <summary>
        /// Persists and returns a deterministic candidate using the transaction's durable generation seed.
        /// The generator receives an immutable snapshot of the paid transaction and must not mutate it.
        /// </summary>
        public ForgeRecord RevealReforge(string transactionId, string ownerId, string hostId, Func<ForgeRecord, string> generateCandidate, Action<string> persistSnapshot)
        {
            if (generateCandidate == null) throw new ArgumentNullException(nameof(generateCandidate));
            lock (gate)
            {
                var current = RequireRecord(transactionId, ownerId, hostId);
                if (current.Kind != ForgeKind.Reforge && current.Kind != ForgeKind.ImmediateReforge)
                    throw new InvalidOperationException("The transaction is not a reforge.");
                // Once a candidate has been committed, later calls return it without calling the
                // generator again.
                if (current.State == ForgeState.ChoiceReady || current.State == ForgeState.Applied || current.State == ForgeState.Kept)
                    return Clone(current);
                // Prepared and Cancelled reforges stop here; ConfirmPayment must come first.
                if (current.State != ForgeState.Paid)
                    throw new InvalidOperationException("Reforge payment must be durably acknowledged before generating a candidate.");

                // Immediate reforges jump to Applied at revision 3 with Decision Apply; ordinary
                // ones go to ChoiceReady at revision 3 and wait for DecideReforge.
                var next = Advance(current, current.Kind == ForgeKind.ImmediateReforge ? ForgeState.Applied : ForgeState.ChoiceReady);
                if (current.Kind == ForgeKind.ImmediateReforge) next.Decision = ForgeDecision.Apply;
                // The generator gets a copy of the Paid record, seed included. It runs while the
                // gate is held, so it blocks every other journal call until it returns; if it
                // throws, nothing is committed.
                next.CandidatePayload = generateCandidate(Clone(current));
                // A blank, oversized or NUL-containing candidate is rejected before anything is
                // persisted.
                RequireText(next.CandidatePayload, nameof(next.CandidatePayload), MaximumPayloadLength);
                return Commit(next, persistSnapshot);
            }
        }

        /// <summary>
        /// Finishes an ordinary reforge. Keep moves ChoiceReady to Kept and Apply moves it to
        /// Applied, both at revision 4, and the choice is stored in Decision.
        /// </summary>
        public ForgeRecord DecideReforge(string transactionId, string ownerId, string hostId, ForgeDecision decision, Action<string> persistSnapshot)
        {
            if (decision != ForgeDecision.Keep && decision != ForgeDecision.Apply)
                throw new ArgumentException("Choose Keep or Apply.", nameof(decision));
            lock (gate)
            {
                // Passing ForgeKind.Reforge makes immediate reforges and salvage fail the lookup.
                var current = RequireRecord(transactionId, ownerId, hostId, ForgeKind.Reforge);
                if (current.IsFinal)
                {
                    // A repeat with the same decision is answered from the record; the opposite
                    // decision throws, so a stored outcome cannot be flipped.
                    if (current.Decision != decision) throw new InvalidOperationException("A completed reforge decision cannot be changed.");
                    return Clone(current);
                }
                // Prepared and Paid reforges must first pass through ConfirmPayment and
                // RevealReforge.
                if (current.State != ForgeState.ChoiceReady)
                    throw new InvalidOperationException("The durable reforge candidate must be ready before choosing.");
                var next = Advance(current, decision == ForgeDecision.Keep ? ForgeState.Kept : ForgeState.Applied);
                next.Decision = decision;
                return Commit(next, persistSnapshot);
            }
        }

        /// <summary>
        /// Moves a paid salvage to SalvageReady at revision 3; repeats in SalvageReady or Completed
        /// return the stored record.
        /// </summary>
        public ForgeRecord ReadySalvage(string transactionId, string ownerId, string hostId, Action<string> persistSnapshot)
        {
            lock (gate)
            {
                var current = RequireRecord(transactionId, ownerId, hostId, ForgeKind.Salvage);
                if (current.State == ForgeState.SalvageReady || current.State == ForgeState.Completed) return Clone(current);
                if (current.State != ForgeState.Paid)
                    throw new InvalidOperationException("Salvage removal must be durably acknowledged before releasing its payout.");
                return Commit(Advance(current, ForgeState.SalvageReady), persistSnapshot);
            }
        }

        /// <summary>
        /// Last salvage step, from SalvageReady to Completed at revision 4, so the required order
        /// is ConfirmPayment, ReadySalvage, CompleteSalvage.
        /// </summary>
        public ForgeRecord CompleteSalvage(string transactionId, string ownerId, string hostId, Action<string> persistSnapshot)
        {
            lock (gate)
            {
                var current = RequireRecord(transactionId, ownerId, hostId, ForgeKind.Salvage);
                if (current.State == ForgeState.Completed) return Clone(current);
                if (current.State != ForgeState.SalvageReady)
                    throw new InvalidOperationException("Salvage payout must be ready before completion.");
                return Commit(Advance(current, ForgeState.Completed), persistSnapshot);
            }
        }

        /// <summary>
        /// Returns null only for an unknown id; a known id under a different owner or host throws
        /// instead.
        /// </summary>
        public ForgeRecord Find(string transactionId, string ownerId, string hostId)
        {
            lock (gate)
            {
                if (!records.ContainsKey(transactionId)) return null;
                return Clone(RequireRecord(transactionId, ownerId, hostId));
            }
        }

        /// <summary>
        /// Returns a copy of the open record for the pair, or null; SingleOrDefault throws if two
        /// open records match.
        /// </summary>
        public ForgeRecord Pending(string ownerId, string hostId)
        {
            RequireIdentity(ownerId, nameof(ownerId));
            RequireIdentity(hostId, nameof(hostId));
            lock (gate)
            {
                var match = records.Values.SingleOrDefault(r => r.OwnerId == ownerId && r.HostId == hostId && !r.IsFinal);
                return match == null ? null : Clone(match);
            }
        }

        /// <summary>
        /// Produces the same format the constructor accepts, reflecting only committed records.
        /// </summary>
        public string Snapshot()
        {
            lock (gate) return SnapshotUnsafe();
        }

        public int Count { get { lock (gate) return records.Count; } }

        /// <summary>
        /// Returns the stored instance itself, not a copy; callers pass it to Clone or Advance and
        /// must not change it directly.
        /// </summary>
        private ForgeRecord RequireRecord(string transactionId, string ownerId, string hostId, ForgeKind? kind = null)
        {
            // Identities are checked before the lookup, so null or blank ids throw
            // ArgumentException rather than reaching the dictionary.
            RequireIdentity(transactionId, nameof(transactionId));
            RequireIdentity(ownerId, nameof(ownerId));
            RequireIdentity(hostId, nameof(hostId));
            if (!records.TryGetValue(transactionId, out var record))
                throw new InvalidOperationException("Unknown forge transaction.");
            // A matching id is not enough: owner and host must also match, so a call naming
            // another owner or host fails even when the id exists.
            if (record.OwnerId != ownerId || record.HostId != hostId)
                throw new InvalidOperationException("Forge transaction belongs to another player or host.");
            if (kind.HasValue && record.Kind != kind.Value)
                throw new InvalidOperationException("Forge transaction has a different operation type.");
            return record;
        }

        /// <summary>
        /// Order matters: the record is validated, the callback receives the full replacement
        /// snapshot, and only after it returns is the in-memory map updated. If validation,
        /// serialization or the callback throws, memory stays at the previous state.
        /// </summary>
        private ForgeRecord Commit(ForgeRecord value, Action<string> persistSnapshot)
        {
            if (persistSnapshot == null) throw new ArgumentNullException(nameof(persistSnapshot));
            Validate(value);
            persistSnapshot(SnapshotUnsafe(value));
            // Stored and returned values are separate copies, so changes the caller makes to the
            // returned record do not reach the journal.
            records[value.TransactionId] = Clone(value);
            return Clone(value);
        }

        /// <summary>
        /// Must be called with the gate held. With a replacement, the snapshot shows the journal as
        /// it will be after the commit: the record with the same id is swapped out, or the new
        /// record is appended.
        /// </summary>
        private string SnapshotUnsafe(ForgeRecord replacement = null)
        {
            var projected = replacement == null ? records.Values.AsEnumerable()
                : records.Values.Where(r => r.TransactionId != replacement.TransactionId).Concat(new[] { replacement });
            // Records are sorted by id with ordinal comparison, so the same journal always
            // serializes to the same text regardless of dictionary order.
            var snapshot = JsonConvert.SerializeObject(new
            {
                SchemaVersion = CurrentSchema,
                Records = projected.OrderBy(r => r.TransactionId, StringComparer.Ordinal)
            }, Formatting.None, Settings);
            // In Commit this runs before the callback, so a commit that would push the journal
            // past the limit throws without persisting anything.
            if (snapshot.Length > MaximumSnapshotLength)
                throw new InvalidOperationException("Forge journal snapshot exceeds its size limit.");
            return snapshot;
        }

        /// <summary>
        /// Each transition adds exactly one to the revision, which is what lets Validate tie
        /// revision numbers to states.
        /// </summary>
        private static ForgeRecord Advance(ForgeRecord current, ForgeState state)
        {
            var next = Clone(current);
            next.State = state;
            // checked makes an int overflow throw instead of wrapping.
            next.Revision = checked(current.Revision + 1);
            return next;
        }

        /// <summary>
        /// Compares only the request-defining fields. State, revision, seed, candidate, proof and
        /// decision are left out, so a retry compares equal to a record that has since moved on.
        /// </summary>
        private static bool SameRequest(ForgeRecord a, ForgeRecord b)
            => a.OwnerId == b.OwnerId && a.HostId == b.HostId && a.Kind == b.Kind
            && a.RequestFingerprint == b.RequestFingerprint && a.ItemFingerprint == b.ItemFingerprint
            && a.OriginalPayload == b.OriginalPayload && a.QuotePayload == b.QuotePayload && a.TargetsPayload == b.TargetsPayload
            && a.PayoutPayload == b.PayoutPayload;

        /// <summary>
        /// Field-by-field copy. Commit stores only this copy, so a ForgeRecord member missing here
        /// is lost, and such a member may also belong in SameRequest and Validate.
        /// </summary>
        private static ForgeRecord Clone(ForgeRecord value) => new ForgeRecord
        {
            TransactionId = value.TransactionId, OwnerId = value.OwnerId, HostId = value.HostId,
            RequestFingerprint = value.RequestFingerprint, Kind = value.Kind, State = value.State, Revision = value.Revision,
            GenerationSeed = value.GenerationSeed, ItemFingerprint = value.ItemFingerprint, OriginalPayload = value.OriginalPayload,
            QuotePayload = value.QuotePayload, CandidatePayload = value.CandidatePayload,
            TargetsPayload = value.TargetsPayload, PayoutPayload = value.PayoutPayload,
            PaymentProof = value.PaymentProof, Decision = value.Decision
        };

        /// <summary>
        /// Holds the record invariants and is used both when loading and before every commit.
        /// </summary>
        private static void Validate(ForgeRecord value)
        {
            RequireIdentity(value.TransactionId, nameof(value.TransactionId));
            RequireIdentity(value.OwnerId, nameof(value.OwnerId));
            RequireIdentity(value.HostId, nameof(value.HostId));
            // Request fingerprints are limited to 16,384 characters; identities are limited to 512
            // through RequireIdentity.
            RequireText(value.RequestFingerprint, nameof(value.RequestFingerprint), 16 * 1_024);
            // Zero means no seed, which is why NewSeed redraws until it gets a non-zero value.
            if (value.GenerationSeed == 0) throw new ArgumentException("Forge transaction requires a durable generation seed.");
            // Every payload field must be non-null even when its kind leaves it unused, so unused
            // fields hold empty strings.
            foreach (var payload in new[] { value.ItemFingerprint, value.OriginalPayload, value.QuotePayload, value.CandidatePayload,
                value.TargetsPayload, value.PayoutPayload, value.PaymentProof })
            {
                if (payload == null || payload.Length > MaximumPayloadLength)
                    throw new ArgumentException("Invalid forge transaction payload.");
            }

            if (value.Kind == ForgeKind.Reforge || value.Kind == ForgeKind.ImmediateReforge)
            {
                RequireText(value.ItemFingerprint, nameof(value.ItemFingerprint), 16 * 1_024);
                RequireText(value.QuotePayload, nameof(value.QuotePayload), MaximumPayloadLength);
                // The check uses Length, so even a whitespace-only salvage field makes a reforge
                // invalid.
                if (value.TargetsPayload.Length != 0 || value.PayoutPayload.Length != 0)
                    throw new ArgumentException("Reforge cannot contain salvage targets or payout.");
                if (value.State != ForgeState.Prepared && value.State != ForgeState.Paid && value.State != ForgeState.ChoiceReady
                    && value.State != ForgeState.Applied && value.State != ForgeState.Kept && value.State != ForgeState.Cancelled)
                    throw new ArgumentException("Invalid reforge state.");
                if (value.Kind == ForgeKind.ImmediateReforge && (value.State == ForgeState.ChoiceReady || value.State == ForgeState.Kept))
                    throw new ArgumentException("Immediate reforges cannot offer or keep a candidate.");
                // A candidate must be present in ChoiceReady, Applied and Kept, and blank in every
                // earlier state and after cancellation.
                if ((value.State == ForgeState.ChoiceReady || value.State == ForgeState.Applied || value.State == ForgeState.Kept) != !string.IsNullOrWhiteSpace(value.CandidatePayload))
                    throw new ArgumentException("Reforge candidate does not match its state.");
                // Applied requires Apply, Kept requires Keep, and every other state requires None;
                // an immediate reforge reaches Applied with Apply already set by RevealReforge.
                var expectedDecision = value.State == ForgeState.Applied ? ForgeDecision.Apply
                    : (value.State == ForgeState.Kept ? ForgeDecision.Keep : ForgeDecision.None);
                if (value.Decision != expectedDecision)
                    throw new ArgumentException("Reforge decision does not match its state.");
            }
            else if (value.Kind == ForgeKind.Salvage)
            {
                RequireText(value.TargetsPayload, nameof(value.TargetsPayload), MaximumPayloadLength);
                RequireText(value.PayoutPayload, nameof(value.PayoutPayload), MaximumPayloadLength);
                // Salvage keeps reforge-only fields empty; its quote is not checked and may be
                // empty.
                if (value.ItemFingerprint.Length != 0 || value.OriginalPayload.Length != 0 || value.CandidatePayload.Length != 0
                    || value.Decision != ForgeDecision.None)
                    throw new ArgumentException("Salvage cannot contain reforge values.");
                if (value.State != ForgeState.Prepared && value.State != ForgeState.Paid && value.State != ForgeState.SalvageReady
                    && value.State != ForgeState.Completed && value.State != ForgeState.Cancelled)
                    throw new ArgumentException("Invalid salvage state.");
            }
            else if (value.Kind == ForgeKind.Cancellation)
            {
                // An unprepared cancellation is a marker only: fixed fingerprint, Cancelled state,
                // no decision and every payload empty.
                if (value.State != ForgeState.Cancelled || value.RequestFingerprint != "cancelled-before-prepare"
                    || value.Decision != ForgeDecision.None || value.ItemFingerprint.Length != 0 || value.OriginalPayload.Length != 0
                    || value.QuotePayload.Length != 0 || value.CandidatePayload.Length != 0 || value.TargetsPayload.Length != 0
                    || value.PayoutPayload.Length != 0)
                    throw new ArgumentException("An unprepared cancellation cannot contain equipment, costs or an outcome.");
            }
            else
            {
                throw new ArgumentException("Unknown forge transaction type.");
            }

            // Revision follows from state: Prepared 1, Paid or Cancelled 2, immediate Applied 3,
            // other final states 4, and any remaining state 3. For example, an ordinary reforge
            // runs Prepared 1, Paid 2, ChoiceReady 3, Kept 4, while an immediate one ends at
            // Applied 3.
            var expectedRevision = value.State == ForgeState.Prepared ? 1
                : value.State == ForgeState.Paid || value.State == ForgeState.Cancelled ? 2
                : value.Kind == ForgeKind.ImmediateReforge && value.State == ForgeState.Applied ? 3
                : value.IsFinal ? 4 : 3;
            if (value.Revision != expectedRevision) throw new ArgumentException("Forge revision does not match its state.");
            // A payment proof must be present exactly when the state is past Prepared and not
            // Cancelled.
            if ((value.State != ForgeState.Prepared && value.State != ForgeState.Cancelled) != !string.IsNullOrWhiteSpace(value.PaymentProof))
                throw new ArgumentException("Forge payment receipt does not match its state.");
        }

        private static void RequireIdentity(string value, string name) => RequireText(value, name, 512);

        private static void RequireText(string value, string name, int maximum)
        {
            // NUL characters are rejected along with blank and oversized values.
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.IndexOf('\0') >= 0)
                throw new ArgumentException($"A nonempty bounded {name} is required.", name);
        }

        /// <summary>
        /// The owner length prefix keeps pairs distinct: owner "ab" with host "c" gives "2:abc",
        /// while owner "a" with host "bc" gives "1:abc".
        /// </summary>
        private static string OwnerKey(string ownerId, string hostId)
            => ownerId.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + ownerId + hostId;

        /// <summary>
        /// Draws eight bytes from the system cryptographic generator and repeats while they form
        /// zero, because Validate treats a zero seed as missing.
        /// </summary>
        private static ulong NewSeed()
        {
            var bytes = new byte[sizeof(ulong)];
            using (var random = RandomNumberGenerator.Create())
                do random.GetBytes(bytes); while (BitConverter.ToUInt64(bytes, 0) == 0);
            return BitConverter.ToUInt64(bytes, 0);
        }
    }
}
