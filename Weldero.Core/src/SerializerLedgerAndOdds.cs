/*
 * Stores and checks the signed outcome records of crafted items and the probabilities behind them.
 * FateprintSerializer writes Fateprint values as JSON only after Validate passes. It reads them
 * back through a size guard, a schema-1 upgrade and the same Validate, reporting parse and
 * validation failures in a FateprintReadResult rather than throwing. CraftTransactionLedger uses
 * Clone, a write-then-read round trip, so each transaction's outcomes are generated once,
 * persisted as an ordered snapshot and handed out only as copies. QualityProbability turns
 * weighted score bands into tail probabilities for sums of scores by repeated convolution, caching
 * each table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    /// <summary>
    /// Versioned JSON used for item custom data.
    /// TypeNameHandling stays disabled.
    /// </summary>
    public static class FateprintSerializer
    {
        public const string CustomDataKey = "weldero.fate";
        /// <summary>
        /// Shared by Serialize, Deserialize and the ToObject binding step; TypeNameHandling.None
        /// keeps the JSON from choosing CLR types, and nesting deeper than 20 fails as a
        /// JsonException that Deserialize catches.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 20,
            Culture = CultureInfo.InvariantCulture,
            FloatParseHandling = FloatParseHandling.Double,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        /// <summary>
        /// Validate accepts only this version, so schema-1 input must be rewritten to it before
        /// binding.
        /// </summary>
        private const int CurrentSchemaVersion = Fateprint.CurrentSchema;

        /// <summary>
        /// Throws ArgumentException carrying Validate's message instead of writing a record that
        /// Deserialize would later reject.
        /// </summary>
        public static string Serialize(Fateprint fateprint)
        {
            var validationError = Validate(fateprint);
            if (validationError != null) throw new ArgumentException(validationError);
            return JsonConvert.SerializeObject(fateprint, Formatting.None, Settings);
        }

        /// <summary>
        /// For the caught exception types it returns a result whose Value is null and whose
        /// Diagnostic gives the cause, with OriginalJson kept so the caller can preserve the text
        /// unchanged.
        /// </summary>
        public static FateprintReadResult Deserialize(string json)
        {
            var result = new FateprintReadResult { OriginalJson = json ?? "" };
            if (string.IsNullOrWhiteSpace(json))
            {
                result.Diagnostic = "No Fateprint: equipment remains Unrated.";
                return result;
            }
            // The 131072 limit counts UTF-16 characters, not bytes, and is checked before any
            // parsing work.
            if (json.Length > 131072)
            {
                result.Diagnostic = "Oversized Fateprint disabled; original metadata preserved.";
                return result;
            }

            try
            {
                var root = JsonConvert.DeserializeObject<JObject>(json, Settings)
                    ?? throw new JsonException("Fateprint object is missing.");
                // A missing or null SchemaVersion reads as 0 and is rejected as unknown.
                var schemaVersion = root.Value<int?>("SchemaVersion") ?? 0;
                if (schemaVersion != 1 && schemaVersion != 2)
                    throw new JsonException($"Unknown Fateprint schema {schemaVersion}.");

                // Upgrades the JObject in place before binding: the schema number is raised and
                // absent perk DefinitionVersion, CosmeticSeed and Epithet get defaults, while
                // values already present, including rolled numbers, are left untouched.
                if (schemaVersion == 1)
                {
                    root["SchemaVersion"] = CurrentSchemaVersion;
                    foreach (var perk in (root["Perks"] as JArray ?? new JArray()).OfType<JObject>())
                        if (perk["DefinitionVersion"] == null) perk["DefinitionVersion"] = 1;
                    if (root["CosmeticSeed"] == null) root["CosmeticSeed"] = 0;
                    if (root["Epithet"] == null) root["Epithet"] = "";
                    result.Migrated = true;
                }

                // Binds with the same settings, so an odds member marked Required.Always that is
                // absent fails here as a JsonException.
                var fateprint = root.ToObject<Fateprint>(JsonSerializer.Create(Settings));
                var validationError = fateprint == null
                    ? "Missing Fateprint object."
                    : Validate(fateprint);
                if (validationError != null) throw new JsonException(validationError);
                result.Value = fateprint;
                result.Diagnostic = result.Migrated
                    ? "Migrated Fateprint schema 1 to 2 without changing rolled values."
                    : "";
            }
            catch (Exception ex) when (
                ex is JsonException || ex is ArgumentException || ex is InvalidOperationException ||
                ex is FormatException || ex is OverflowException)
            {
                result.Value = null;
                // Appending the message passes the cause, such as the failing Validate rule,
                // through to the caller.
                result.Diagnostic = "Fateprint effects disabled; base item and original metadata preserved: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns null when the record is acceptable, otherwise the message of the first failing
        /// rule; later checks rely on earlier ones, e.g. the perk loop assumes Perks is non-null.
        /// </summary>
        public static string Validate(Fateprint value)
        {
            if (value.SchemaVersion != CurrentSchemaVersion) return "Unsupported Fateprint schema.";
            if (string.IsNullOrWhiteSpace(value.ItemId) || value.ItemId.Length > 256 ||
                string.IsNullOrWhiteSpace(value.TransactionId) || value.TransactionId.Length > 256 ||
                string.IsNullOrWhiteSpace(value.RarityId))
                return "Fateprint item, transaction, and rarity identifiers are required.";
            if (value.CrafterId == null || value.CrafterName == null || value.Epithet == null)
                return "Fateprint optional text must be an empty string rather than null.";
            // The sign of Rank does not change the perk count: rank -3 and rank 3 both need
            // exactly three perks.
            if (value.Rank < -6 || value.Rank > 12 || value.Perks == null || value.Perks.Count != Math.Abs(value.Rank))
                return "Fateprint rank does not match its exact perk count.";
            // Compares two booleans, so rank 0 requires RarityId default and RarityId default
            // requires rank 0.
            if (value.Rank == 0 != (value.RarityId == "default"))
                return "Only a signed Default outcome may have rank zero and no perks.";
            // Record-level odds are optional, but when present the fingerprint must be exactly 64
            // hex digits in either case.
            if (value.Odds != null && (value.Odds.Version != 1 ||
                !ProbabilityText.Valid(value.Odds.RarityProbability) ||
                value.Odds.ConfigurationFingerprint == null || value.Odds.ConfigurationFingerprint.Length != 64 ||
                !value.Odds.ConfigurationFingerprint.All(Uri.IsHexDigit)))
                return "Fateprint contains invalid probability provenance.";
            // Ordinal set of perk ids seen so far; its size right after each Add is the 1-based
            // position of the current perk, used for the SelectionStep check.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var perk in value.Perks)
            {
                if (perk == null || string.IsNullOrWhiteSpace(perk.Id) || !ids.Add(perk.Id) ||
                    perk.DefinitionVersion < 1 || perk.Values == null || perk.QualityScores == null)
                    return "Fateprint contains invalid or duplicate perk definitions.";
                // Equal counts here plus the key lookup below force Values and QualityScores to
                // share the same key set, with 1 to 32 parameters per perk.
                if (perk.Values.Count == 0 || perk.Values.Count > 32 || perk.Values.Count != perk.QualityScores.Count)
                    return "Fateprint numerical parameters are incomplete.";
                foreach (var numeric in perk.Values)
                    if (string.IsNullOrWhiteSpace(numeric.Key) || double.IsNaN(numeric.Value) ||
                        double.IsInfinity(numeric.Value) ||
                        !perk.QualityScores.TryGetValue(numeric.Key, out var score) || score < 0 || score > 10000)
                        return "Fateprint contains an invalid numerical value or quality score.";
                // Odds are all or nothing: if the record carries odds every perk must, and if it
                // carries none no perk may.
                if ((value.Odds == null) != (perk.Odds == null)) return "Fateprint probability provenance is incomplete.";
                if (perk.Odds != null)
                {
                    var odds = perk.Odds;
                    // SelectionStep must equal the perk's position in the list, so the third perk
                    // needs step 3 and list order is significant.
                    if (odds.Version != 1 || odds.SelectionStep != ids.Count ||
                        !ProbabilityText.Valid(odds.QualityOrBetterProbability) ||
                        !ProbabilityText.Valid(odds.SelectionStepProbability) ||
                        (odds.InclusionProbability.HasValue && !ProbabilityText.Valid(odds.InclusionProbability.Value)))
                        return "Fateprint contains an invalid probability or selection step.";
                    // Exactly one probability per quality-scored parameter, under the same names.
                    if (odds.ParameterQualityOrBetterProbabilities == null ||
                        odds.ParameterQualityOrBetterProbabilities.Count != perk.QualityScores.Count ||
                        odds.ParameterQualityOrBetterProbabilities.Any(p =>
                            !perk.QualityScores.ContainsKey(p.Key) || !ProbabilityText.Valid(p.Value)))
                        return "Fateprint parameter probabilities are incomplete or invalid.";
                }
            }
            return null;
        }

        /// <summary>Independent deep copy; mutating it cannot affect the receipt or saved item.</summary>
        public static Fateprint Clone(Fateprint value)
        {
            // Deep copy by JSON round trip, so it shares no references with the input; an invalid
            // value makes Serialize throw ArgumentException.
            return Deserialize(Serialize(value)).Value;
        }
    }

    /// <summary>
    /// Stored outcomes of one craft transaction, keyed by its TransactionId.
    /// </summary>
    public sealed class TransactionReceipt
    {
        public string TransactionId { get; set; } = "";
        /// <summary>
        /// Compared verbatim by GetOrCommit to tell a retry of the same request from reuse of its
        /// id for another request.
        /// </summary>
        public string RequestFingerprint { get; set; } = "";
        /// <summary>
        /// Holds the ledger's own clones; callers only ever receive further clones.
        /// </summary>
        public List<Fateprint> Items { get; set; } = new List<Fateprint>();
    }

    /// <summary>
    /// Makes each craft transaction idempotent: the first call for an id generates and persists its
    /// outcomes, and later calls with the same fingerprint get copies of those same outcomes; every
    /// access to receipts goes through gate.
    /// </summary>
    public sealed class CraftTransactionLedger
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, TransactionReceipt> receipts =
            new Dictionary<string, TransactionReceipt>(StringComparer.Ordinal);

        /// <summary>
        /// Rebuilds from a Snapshot string; null or blank starts empty, while any bad receipt, or a
        /// repeated TransactionId through Dictionary.Add, throws instead of dropping data.
        /// </summary>
        public CraftTransactionLedger(string snapshot = null)
        {
            if (string.IsNullOrWhiteSpace(snapshot)) return;
            var values = JsonConvert.DeserializeObject<List<TransactionReceipt>>(snapshot)
                ?? throw new ArgumentException("Ledger is missing.");
            foreach (var receipt in values)
            {
                if (string.IsNullOrWhiteSpace(receipt.TransactionId) || string.IsNullOrWhiteSpace(receipt.RequestFingerprint) ||
                    receipt.Items == null || receipt.Items.Count == 0 ||
                    receipt.Items.Any(f => FateprintSerializer.Validate(f) != null || f.TransactionId != receipt.TransactionId))
                    throw new ArgumentException("Corrupt authority transaction ledger. Do not silently reset it.");
                receipts.Add(receipt.TransactionId, receipt);
            }
        }

        /// <summary>
        /// Both generate and persistSnapshot run while gate is held, so concurrent calls for any
        /// transaction wait until they finish; persistSnapshot receives the whole ledger, not just
        /// the new receipt.
        /// </summary>
        public List<Fateprint> GetOrCommit(string transactionId, string fingerprint,
            Func<List<Fateprint>> generate, Action<string> persistSnapshot)
        {
            if (string.IsNullOrWhiteSpace(transactionId) || string.IsNullOrWhiteSpace(fingerprint))
                throw new ArgumentException("Transaction ID and immutable request fingerprint are required.");
            lock (gate)
            {
                if (receipts.TryGetValue(transactionId, out var existing))
                {
                    // Same id with a different fingerprint is a conflict rather than a retry, so
                    // no outcomes are returned.
                    if (existing.RequestFingerprint != fingerprint)
                        throw new InvalidOperationException("Transaction identifier reused with a different request.");
                    // Clones so a caller changing its list or records cannot alter the stored
                    // outcome.
                    return existing.Items.Select(FateprintSerializer.Clone).ToList();
                }
                var generated = generate();
                // Every outcome must pass Validate, carry this transaction id and have an ItemId
                // unique in the batch; two items both with ItemId a make the whole batch fail.
                if (generated == null || generated.Count == 0 ||
                    generated.Any(f => FateprintSerializer.Validate(f) != null || f.TransactionId != transactionId) ||
                    generated.Select(f => f.ItemId).Distinct(StringComparer.Ordinal).Count() != generated.Count)
                    throw new InvalidOperationException("Generated transaction must contain valid, individually identified item outcomes.");
                // Stores clones so later changes to the generated list do not reach the receipt.
                var receipt = new TransactionReceipt
                {
                    TransactionId = transactionId,
                    RequestFingerprint = fingerprint,
                    Items = generated.Select(FateprintSerializer.Clone).ToList()
                };
                // Added before persisting because the snapshot is built from receipts; if
                // persisting throws, the receipt is removed and the exception rethrown, so memory
                // keeps no commit the store lacks.
                receipts.Add(transactionId, receipt);
                try { persistSnapshot(SnapshotUnsafe()); }
                catch { receipts.Remove(transactionId); throw; }
                return receipt.Items.Select(FateprintSerializer.Clone).ToList();
            }
        }

        public string Snapshot()
        {
            lock (gate) return SnapshotUnsafe();
        }

        /// <summary>
        /// Caller must hold gate; ordering by ordinal TransactionId makes the text independent of
        /// insertion order.
        /// </summary>
        private string SnapshotUnsafe()
        {
            return JsonConvert.SerializeObject(
                receipts.Values.OrderBy(r => r.TransactionId, StringComparer.Ordinal));
        }

        public int Count { get { lock (gate) return receipts.Count; } }
    }

    /// <summary>
    /// Record-level probability provenance; Required.Always makes a missing member fail
    /// deserialization, so the Version default of 1 never stands in for an absent field.
    /// </summary>
    public sealed class FateOdds
    {
        [JsonProperty(Required = Required.Always)] public double RarityProbability { get; set; }
        [JsonProperty(Required = Required.Always)] public int Version { get; set; } = 1;
        [JsonProperty(Required = Required.Always)] public string ConfigurationFingerprint { get; set; } = "";
    }

    public sealed class PerkOdds
    {
        [JsonProperty(Required = Required.Always)] public double QualityOrBetterProbability { get; set; }
        /// <summary>
        /// The only optional member: written only when it has a value, and may be absent when read.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double? InclusionProbability { get; set; }
        [JsonProperty(Required = Required.Always)] public int SelectionStep { get; set; }
        [JsonProperty(Required = Required.Always)] public double SelectionStepProbability { get; set; }
        [JsonProperty(Required = Required.Always)] public int Version { get; set; } = 1;
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, double> ParameterQualityOrBetterProbabilities { get; set; } =
            new Dictionary<string, double>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Score distribution given by strength bands, with tail probabilities for sums of independent scores.
    /// </summary>
    public sealed class QualityProbability
    {
        /// <summary>
        /// Copies of the positive-weight bands only, since zero-weight bands add nothing to any
        /// convolution.
        /// </summary>
        private readonly StrengthBand[] bands;
        /// <summary>
        /// Probability of each score sum for count parameters, indexed by the sum; its length is
        /// 10000 * count + 1 and it is replaced, not resized, at each step.
        /// </summary>
        private double[] distribution;
        /// <summary>
        /// At-least tables keyed by parameter count, filled from 1 up to the largest count
        /// requested so far.
        /// </summary>
        private readonly Dictionary<int, double[]> tails = new Dictionary<int, double[]>();
        private int count = 1;
        /// <summary>
        /// Guards distribution, count and tails, which SumAtLeast grows lazily.
        /// </summary>
        private readonly object gate = new object();

        public QualityProbability(IReadOnlyList<StrengthBand> source)
        {
            if (source == null || source.Count == 0 || source.Sum(b => b.Weight) != 10000L)
                throw new ArgumentException("Strength weights must total 10000.");
            var next = 0;
            foreach (var band in source)
            {
                // Bands must be listed in order and tile 0 to 10000 with no gap or overlap: 0-4999
                // then 5000-10000 passes, but 0-4999 then 5001-10000 fails because 5001 is not the
                // expected next score 5000.
                if (band.MinScore != next || band.MaxScore < band.MinScore || band.MaxScore > 10000 || band.Weight < 0)
                    throw new ArgumentException("Strength bands must cover every score exactly once.");
                next = band.MaxScore + 1;
            }
            if (next != 10001) throw new ArgumentException("Strength bands must include score 10000.");
            bands = source.Where(b => b.Weight > 0).Select(b => new StrengthBand
                { MinScore = b.MinScore, MaxScore = b.MaxScore, Weight = b.Weight }).ToArray();
            // Spreads each band's weight evenly over its scores: a band 0-99 with weight 5000
            // gives each score 5000 / (10000 * 100) = 0.005.
            distribution = new double[10001];
            foreach (var band in bands)
            {
                var length = band.MaxScore - band.MinScore + 1;
                for (var score = band.MinScore; score <= band.MaxScore; score++)
                    distribution[score] = band.Weight / (10000d * length);
            }
            tails.Add(1, Tail(distribution));
        }

        /// <summary>
        /// Probability that one score is at least the given score, read from the one-parameter
        /// table.
        /// </summary>
        public double AtLeast(int score)
        {
            if (score < 0 || score > 10000) throw new ArgumentOutOfRangeException(nameof(score));
            lock (gate) return tails[1][score];
        }

        /// <summary>
        /// Smallest score sum whose half-up rounded average reaches the half-up rounded average of the given scores.
        /// </summary>
        public static int DisplayedMeanThreshold(IReadOnlyCollection<int> scores)
        {
            if (scores == null || scores.Count < 1 || scores.Count > 32 || scores.Any(s => s < 0 || s > 10000))
                throw new ArgumentException("One through 32 bounded scores are required.");
            // Half-up rounded mean in integers, (2 * sum + n) / (2 * n); scores 3 and 4 give (14 +
            // 2) / 4 = 4.
            var mean = (2 * scores.Sum() + scores.Count) / (2 * scores.Count);
            // Smallest sum S with S / n at least mean - 0.5, the ceiling of n * (2 * mean - 1) /
            // 2; for n 2 and mean 4 this is 15 / 2 = 7, since 3.5 rounds up to 4 but 3 does not,
            // and mean 0 can go negative, hence the clamp.
            return Math.Max(0, (scores.Count * (2 * mean - 1) + 1) / 2);
        }

        /// <summary>
        /// Probability that the same number of independent scores from this distribution shows a
        /// rounded mean at least as high as these scores do.
        /// </summary>
        public double DisplayedMeanOrBetter(IReadOnlyCollection<int> scores) =>
            SumAtLeast(scores.Count, DisplayedMeanThreshold(scores));

        /// <summary>
        /// Probability that the score sum of independently rolled parameters is at least the given sum.
        /// </summary>
        public double SumAtLeast(int parameterCount, int sum)
        {
            // Bounds keep every requested sum inside the table for that parameter count.
            if (parameterCount < 1 || parameterCount > 32 ||
                sum < 0 || sum > parameterCount * 10000) throw new ArgumentOutOfRangeException();
            lock (gate)
            {
                // Each pass convolves the current sum distribution with one more single score,
                // growing the table by 10000 entries and caching its tail; earlier tables stay
                // cached.
                while (count < parameterCount)
                {
                    var next = new double[distribution.Length + 10000];
                    foreach (var band in bands)
                    {
                        var length = band.MaxScore - band.MinScore + 1;
                        var positiveWindow = new PositiveWindow(length);
                        var scale = band.Weight / (10000d * length);
                        // Within a band the added score is uniform, so next[c + MinScore] gets
                        // scale times the sum of distribution[c - length + 1 .. c]; the loop runs
                        // length - 1 extra steps pushing zeros to flush the end, and its highest
                        // write index stays inside next.
                        for (var combined = 0; combined < distribution.Length + length - 1; combined++)
                        {
                            positiveWindow.Push(combined < distribution.Length ? distribution[combined] : 0);
                            next[combined + band.MinScore] += scale * positiveWindow.Sum;
                        }
                    }
                    distribution = next;
                    count++;
                    tails.Add(count, Tail(distribution));
                }
                return tails[parameterCount][sum];
            }
        }

        /// <summary>
        /// Builds result[i] as the probability of a value at least i by summing from the top down
        /// with compensated (Kahan) summation; entries are capped at 1, and result[0] is set to 1
        /// because every value is at least 0.
        /// </summary>
        private static double[] Tail(double[] probabilities)
        {
            var result = new double[probabilities.Length];
            double suffix = 0, correction = 0;
            for (var i = probabilities.Length - 1; i >= 0; i--)
            {
                var adjusted = probabilities[i] - correction;
                var sum = suffix + adjusted;
                correction = sum - suffix - adjusted;
                suffix = sum;
                result[i] = Math.Min(1, suffix);
            }
            result[0] = 1;
            return result;
        }

        /// <summary>
        /// Running sum of the last capacity pushed values, kept as a two-stack queue whose stacks
        /// hold prefix sums, so values are only ever added and never subtracted out.
        /// </summary>
        private sealed class PositiveWindow
        {
            private readonly int capacity;
            private readonly double[] backValues;
            private readonly double[] backSums;
            private readonly double[] frontSums;
            private int backCount;
            private int frontCount;

            public PositiveWindow(int capacity)
            {
                this.capacity = capacity;
                // One spare slot because the back stack briefly holds one value too many before
                // the oldest is dropped.
                backValues = new double[capacity + 1];
                backSums = new double[capacity + 1];
                frontSums = new double[capacity + 1];
            }

            /// <summary>
            /// Back prefix total plus front prefix total; before capacity values have been pushed
            /// it covers all of them.
            /// </summary>
            public double Sum => (backCount == 0 ? 0 : backSums[backCount - 1]) +
                (frontCount == 0 ? 0 : frontSums[frontCount - 1]);

            public void Push(double value)
            {
                backValues[backCount] = value;
                backSums[backCount] = value + (backCount == 0 ? 0 : backSums[backCount - 1]);
                backCount++;
                if (frontCount + backCount <= capacity) return;
                // Moves the back stack to the front in reverse, rebuilding front prefix sums so
                // the oldest value ends on top; each value is moved at most once.
                if (frontCount == 0)
                    while (backCount > 0)
                    {
                        frontSums[frontCount] = backValues[--backCount] +
                            (frontCount == 0 ? 0 : frontSums[frontCount - 1]);
                        frontCount++;
                    }
                // Pops the oldest value; the prefix sums below the top never included it, so Sum
                // drops it at once.
                frontCount--;
            }
        }
    }
}
