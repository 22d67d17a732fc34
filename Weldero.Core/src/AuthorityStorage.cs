/*
 * Opens or creates a signing authority whose RSA private key, identity witness and transaction
 * records live in a data directory, with copies in a separate backup directory and an optional
 * legacy directory used only as a source. OpenCore checks that the witnesses and keys across the
 * directories name one fingerprint, picks the key, merges every valid record version, and writes
 * the result back to both trees. Each later file read or write goes through SafePath and
 * AssertNoLinks, which reject escapes and reparse points. Replaced or invalid content is first
 * copied into hash-named archive or quarantine files, so nothing is overwritten without a
 * preserved copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    /// <summary>
    /// Instances exist only through Open, so a live instance has already checked its key and
    /// records against the witness; BackupFile is the only public operation after that.
    /// </summary>
    public sealed class AuthorityStorage
    {
        public const string KeyFileName = "authority-private-key.xml";
        public const string IdentityFileName = "authority-identity.json";
        /// <summary>
        /// Key XML as read, its exported public XML, and the fingerprint, which is the lowercase
        /// SHA-256 hex of that public XML; ParseKey only builds one after the key has passed its
        /// checks.
        /// </summary>
        private sealed class KeyMaterial
        {
            public readonly string Xml;
            public readonly string PublicXml;
            public readonly string Fingerprint;

            public KeyMaterial(string xml, string publicXml, string fingerprint) { Xml = xml; PublicXml = publicXml; Fingerprint = fingerprint; }
        }

        /// <summary>
        /// Serializes BackupFile calls on one instance so two callers cannot interleave their
        /// compare, archive and replace steps on the same backup file.
        /// </summary>
        private readonly object gate = new object();
        private readonly string backupDirectory;

        public string DirectoryPath { get; }
        public string Fingerprint { get; }
        public string PrivateKeyXml { get; }
        public string StatusMessage { get; private set; }

        private AuthorityStorage(string directory, string backup, KeyMaterial key, string status)
        {
            DirectoryPath = directory;
            backupDirectory = backup;
            Fingerprint = key.Fingerprint;
            PrivateKeyXml = key.Xml;
            StatusMessage = status;
        }

        /// <summary>
        /// The thread-static directory cache is swapped for a fresh set just for this call and put
        /// back in the finally block, so the cache lives only while startup runs and a nested Open
        /// on the same thread keeps its caller's set.
        /// </summary>
        public static AuthorityStorage Open(string dataDirectory, string backupDirectory, string legacyDirectory)
        {
            HashSet<string> previous = startupDirectories;
            // Windows paths compare without case and other platforms compare exactly, matching how
            // the file system resolves names.
            startupDirectories = new HashSet<string>(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            try { return OpenCore(dataDirectory, backupDirectory, legacyDirectory); }
            finally { startupDirectories = previous; }
        }

        private static AuthorityStorage OpenCore(string dataDirectory, string backupDirectory, string legacyDirectory)
        {
            // Root rejects relative paths and filesystem roots, so the overlap test compares
            // normalized absolute paths.
            string data = Root(dataDirectory), backup = Root(backupDirectory), legacy = Root(legacyDirectory);
            // Nested or equal directories would let one tree's files show up in another's scan, or
            // let a write to one copy overwrite the other.
            if (Overlaps(data, backup) || Overlaps(data, legacy) || Overlaps(backup, legacy))
                throw new ArgumentException("Authority data, backup and legacy directories must be separate, non-nested directories.");
            // ReadWitness gives null for a missing or self-inconsistent witness, so only two
            // readable witnesses with different fingerprints count as a conflict here.
            string primaryWitness = ReadWitness(data), backupWitness = ReadWitness(backup);
            if (primaryWitness != null && backupWitness != null && primaryWitness != backupWitness)
                throw Failure("The data and backup identity witnesses disagree. Preserve both directories and restore the original matching authority backup while the server is stopped.");
            string witness = primaryWitness ?? backupWitness;

            // Besides the main key file, the backup holds immutable per-fingerprint copies under
            // keys; all of them must name one identity before any one is chosen.
            KeyMaterial primary = ReadKey(SafePath(data, KeyFileName)), backupKey = ReadKey(SafePath(backup, KeyFileName));
            List<KeyMaterial> backupKeys = SavedKeys(backup).ToList();
            if (backupKey != null) backupKeys.Add(backupKey);
            if (backupKeys.Select(k => k.Fingerprint).Distinct(StringComparer.Ordinal).Count() > 1)
                throw Failure("The backup contains different signing identities. No identity was selected automatically. Preserve all keys and restore a matching data/backup pair offline.");
            // When the backup's main key file is missing or unreadable, the first archived key
            // stands in, and the check above makes any archived key equivalent.
            backupKey = backupKey ?? backupKeys.FirstOrDefault();
            // These three checks run before any write, so a mismatch stops startup with all files
            // left as they are.
            if (primary != null && witness != null && primary.Fingerprint != witness) throw Failure("The primary signing key does not match the saved server identity. No key was overwritten. Restore the matching original key offline.");
            if (backupKey != null && witness != null && backupKey.Fingerprint != witness) throw Failure("The backup signing key does not match the saved server identity. No key was overwritten. Restore a matching original backup offline.");
            if (primary != null && backupKey != null && primary.Fingerprint != backupKey.Fingerprint) throw Failure("The primary and backup signing keys disagree. Preserve both keys and restore a matching authority backup offline.");

            // The primary key wins over the backup key; restoredFromBackup records that only the
            // backup key was found.
            KeyMaterial legacyKey = ReadKey(SafePath(legacy, KeyFileName)), selected = primary ?? backupKey;
            bool migrated = false, restoredFromBackup = primary == null && backupKey != null, generated = false;
            // The legacy key is used only when neither current tree has a usable key, and only if
            // it matches the witness; with no witness, any entry at all in the data directory
            // blocks it.
            if (selected == null && legacyKey != null)
            {
                if (witness != null && legacyKey.Fingerprint != witness) throw Failure("The legacy config key does not match the saved server identity. The original signing key is required; no replacement was generated.");
                if (witness == null && HasEvidence(data)) throw Failure("Authority data exists but its identity cannot be verified against the legacy config key. Restore the original key and matching backup offline.");
                selected = legacyKey; migrated = true;
            }
            // A new key is made only when all three directories are missing or empty; any leftover
            // entry means an earlier authority existed whose signatures a new key could not
            // verify.
            if (selected == null)
            {
                if (HasEvidence(data) || HasEvidence(backup) || HasEvidence(legacy))
                    throw Failure("An existing authority was detected but its signing key is missing or invalid. Existing item metadata is preserved. Restore the original authority backup; a new key cannot recover old signatures.");
                // The key is exported at once and the provider disposed; PersistKeyInCsp false
                // keeps it out of the machine key store.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }) selected = ParseKey(rsa.ToXmlString(true));
                generated = true;
            }
            // This check covers a generated key when a witness exists, for example a valid witness
            // next to otherwise empty directories.
            if (witness != null && selected.Fingerprint != witness) throw Failure("The signing key does not match the saved server identity. Restore the original key offline.");
            // Exactly one message is picked, in the order generated, migrated, restored, verified;
            // the legacy note below is added when a legacy key with another fingerprint was
            // present.
            string status = generated ? "New authority identity created and backed up outside the config folder." : migrated ? "Existing authority key and records migrated outside the config folder; the legacy originals were preserved." : restoredFromBackup ? "Original authority signing key restored automatically from its matching independent backup." : "Authority identity verified; independent backups are available.";
            if (legacyKey != null && legacyKey.Fingerprint != selected.Fingerprint) status += " The different legacy config key was ignored and preserved; this server continues using its established identity.";

            AuthorityStorage storage = new AuthorityStorage(data, backup, selected, status);
            // The validation cache is set only for the rest of startup and cleared in the finally
            // block, so later BackupFile calls validate every time.
            storage.startupValidation = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                // Order matters: SelectRecord keeps the later text when two versions are the same
                // JSON, so data text wins over backup text, and both win over legacy text.
                List<string> sources = new List<string> { backup, data };
                // Legacy records are read only when the legacy key is the selected identity, since
                // records signed by another key would fail validation.
                if (legacyKey != null && legacyKey.Fingerprint == selected.Fingerprint) sources.Insert(0, legacy);
                // Records are gathered and checked before anything is created, so a fatal conflict
                // leaves the directories untouched.
                Dictionary<string, string> merged = storage.CollectRecords(sources);
                Directory.CreateDirectory(data); Directory.CreateDirectory(backup);
                // The immutable fingerprint-named key copy is written first; WriteImmutable throws
                // if a file with that name holds different text.
                WriteImmutable(SafePath(backup, Path.Combine("keys", selected.Fingerprint + ".xml")), selected.Xml);
                // The backup gets its key and witness before the data tree does.
                storage.SaveKeyAndWitness(backup, selected);
                storage.SaveKeyAndWitness(data, selected);
                // Each merged record is written into the data tree, then BackupFile reads it back
                // and promotes it into the backup, archiving any older version it replaces.
                foreach (KeyValuePair<string, string> pair in merged)
                {
                    storage.RestoreRecord(data, pair.Key, pair.Value);
                    storage.BackupFile(pair.Key);
                }
                return storage;
            }
            finally { storage.startupValidation = null; }
        }
        /// <summary>
        /// Per-thread set of directories already found to contain no reparse points; non-null only
        /// inside Open, where AssertNoLinks stops climbing when it reaches one.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> startupDirectories;
        /// <summary>
        /// Maps a record path plus content hash to its validation result, so a record seen in
        /// several roots or history copies is parsed and signature-checked only once during
        /// startup.
        /// </summary>
        private Dictionary<string, bool> startupValidation;
        /// <summary>
        /// 16 MiB; ReadText refuses larger files before reading them.
        /// </summary>
        private const int MaximumFileBytes = 16777216;
        /// <summary>
        /// Caps both startup caches; once full, results are still computed but no longer stored.
        /// </summary>
        private const int MaximumStartupValidationEntries = 65536;

        /// <summary>
        /// Copies one record from the data tree to the backup; the relative path must pass
        /// ValidateRecordPath and the data copy must validate, or nothing is written.
        /// </summary>
        public void BackupFile(string relativePath)
        {
            lock (gate)
            {
                ValidateRecordPath(relativePath);
                string contents = ReadText(SafePath(DirectoryPath, relativePath));
                if (!ValidRecord(relativePath, contents)) throw Failure("An authority record is invalid; its original file was preserved and no backup was overwritten.");
                string target = SafePath(backupDirectory, relativePath);
                // An identical backup ends the call; a valid different backup may only be replaced
                // when SelectRecord prefers the new text, for example an uncommitted record with
                // empty Items replaced by its committed form, and it is archived before the write.
                if (File.Exists(target))
                {
                    string previous = ReadText(target);
                    if (previous == contents) return;
                    // The reverse case, a committed backup meeting an uncommitted data copy, makes
                    // SelectRecord return the backup text and throws rather than downgrading it.
                    if (ValidRecord(relativePath, previous)) { if (SelectRecord(relativePath, previous, contents) != contents) throw Failure("A committed authority backup cannot be replaced by an older prepared transaction."); Archive(relativePath, previous); }
                    else Quarantine(target, backupDirectory);
                }
                // The new contents are archived in history before the mutable backup file is
                // replaced, so an interrupted replace still leaves a checksummed copy.
                Archive(relativePath, contents);
                AtomicWrite(target, contents, true);
            }
        }

        /// <summary>
        /// Merges record versions from each root in order, then from the backup history archive,
        /// into one map keyed by relative path; paths compare without case.
        /// </summary>
        private Dictionary<string, string> CollectRecords(IEnumerable<string> roots)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                foreach (string relative in RecordPaths(root))
                {
                    string contents = ReadText(SafePath(root, relative));
                    // An invalid copy is only remembered here, because another root or the history
                    // may hold a valid version of the same path.
                    if (!ValidRecord(relative, contents)) { broken.Add(relative); continue; }
                    string existing;
                    // Each later valid version is merged with the one already held; SelectRecord
                    // throws when two versions truly conflict.
                    result[relative] = result.TryGetValue(relative, out existing) ? SelectRecord(relative, existing, contents) : contents;
                }
            }
            // History versions are merged last, so an archived committed version can restore a
            // record whose current copies were lost or left uncommitted.
            foreach (KeyValuePair<string, string> pair in HistoryRecords())
            {
                if (!ValidRecord(pair.Key, pair.Value)) { broken.Add(pair.Key); continue; }
                string existing;
                result[pair.Key] = result.TryGetValue(pair.Key, out existing) ? SelectRecord(pair.Key, existing, pair.Value) : pair.Value;
            }
            // Startup fails only for a path that has no valid version anywhere.
            if (broken.Any(path => !result.ContainsKey(path))) throw Failure("An authority receipt or configuration snapshot is invalid and has no valid matching backup. Originals were preserved; restore a matching authority backup offline.");
            // Each transaction record whose Config is a 64-character lowercase hash needs a
            // configuration snapshot with that name in the merged set; an empty or missing Config
            // skips the check.
            foreach (KeyValuePair<string, string> pair in result.Where(pair => !pair.Key.Replace('\\', '/').StartsWith("configurations/", StringComparison.Ordinal)))
            {
                string config = JObject.Parse(pair.Value).Value<string>("Config") ?? "";
                if (IsHash(config) && !result.ContainsKey(Path.Combine("configurations", config + ".json"))) throw Failure("A saved craft refers to a missing configuration snapshot. Restore the complete original authority backup, including its configurations directory.");
            }
            return result;
        }

        /// <summary>
        /// Yields archived versions from backup/history/&lt;group&gt;/&lt;record file
        /// name&gt;/&lt;hash&gt;.bak, where Archive names each folder after the record's relative
        /// path; items are produced lazily while CollectRecords iterates.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> HistoryRecords()
        {
            string history = SafePath(backupDirectory, "history");
            if (!Directory.Exists(history)) yield break;
            foreach (string group in Directory.GetDirectories(history))
            {
                AssertNoLinks(group);
                string groupName = Path.GetFileName(group); long id;
                // Only numeric world folders and the configurations folder are scanned; other
                // folders are skipped, not rejected.
                if (groupName != "configurations" && !long.TryParse(groupName, out id)) continue;
                foreach (string transactionDir in Directory.GetDirectories(group))
                {
                    AssertNoLinks(transactionDir);
                    // The transaction folder name is itself the record file name, such as 42/<32
                    // hex digits>.json, so it must pass the same path rules as a live record.
                    string relative = Path.Combine(groupName, Path.GetFileName(transactionDir));
                    ValidateRecordPath(relative);
                    foreach (string file in Directory.GetFiles(transactionDir))
                    {
                        AssertNoLinks(file);
                        if (!file.EndsWith(".bak", StringComparison.Ordinal)) continue;
                        string contents = ReadText(file);
                        // A .bak file whose content hash differs from its name stops startup
                        // instead of being treated as an invalid version.
                        if (Hash(contents) != Path.GetFileNameWithoutExtension(file)) throw Failure("An immutable authority record archive failed its checksum. Preserve the backup and restore its matching original copy offline.");
                        yield return new KeyValuePair<string, string>(relative, contents);
                    }
                }
            }
        }

        /// <summary>Selects a valid view. Conflicting committed records are never guessed.</summary>
        private string SelectRecord(string relative, string first, string second)
        {
            // Text-identical versions return at once; versions that differ only in JSON formatting
            // or property order return the second, later text.
            if (first == second) return first;
            JObject a = JObject.Parse(first), b = JObject.Parse(second);
            if (JToken.DeepEquals(a, b)) return second;
            // A configuration name is the hash of its text, so two differing texts under one name
            // cannot both be genuine and neither is picked.
            if (relative.Replace('\\', '/').StartsWith("configurations/", StringComparison.Ordinal))
                throw Failure("Different configuration snapshots share the same identity; originals were preserved.");
            // The one allowed difference is committed against uncommitted with all fields equal
            // except Committed and Items, and then the committed version wins; two committed or
            // two uncommitted versions that differ always throw.
            bool firstCommitted = a.Value<bool?>("Committed") == true, secondCommitted = b.Value<bool?>("Committed") == true;
            if (firstCommitted != secondCommitted)
            {
                a.Remove("Committed"); b.Remove("Committed"); a.Remove("Items"); b.Remove("Items");
                if (JToken.DeepEquals(a, b)) return firstCommitted ? first : second;
            }
            throw Failure("Different authority records share a transaction ID. No record was overwritten; restore the matching original receipt offline.");
        }

        /// <summary>
        /// Without the startup cache every call runs full validation, signature checks included;
        /// with it, the key is the path, a newline, and the content hash.
        /// </summary>
        private bool ValidRecord(string relative, string text)
        {
            Dictionary<string, bool> cache = startupValidation;
            if (cache == null) return ValidateRecordContents(relative, text);
            string key = relative + "\n" + Hash(text);
            bool cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            cached = ValidateRecordContents(relative, text);
            if (cache.Count < MaximumStartupValidationEntries) cache.Add(key, cached);
            return cached;
        }

        /// <summary>
        /// Parse, type and signature errors of the kinds listed in the catch clause make the record
        /// invalid instead of throwing.
        /// </summary>
        private bool ValidateRecordContents(string relative, string text)
        {
            try {
                // A snapshot is valid when its file name is the SHA-256 of its exact text and the
                // text parses as a JSON object.
                if (relative.Replace('\\', '/').StartsWith("configurations/", StringComparison.Ordinal))
                    return Hash(text) == Path.GetFileNameWithoutExtension(relative) && JObject.Parse(text) != null;
                JObject record = JObject.Parse(text);
                // Transaction must be a string equal to the file name stem, Config is optional but
                // must be a string when present, Committed must be a real boolean, and Items must
                // be an array.
                if (record["Transaction"] == null || record["Transaction"].Type != JTokenType.String) return false;
                if (record.Value<string>("Transaction") != Path.GetFileNameWithoutExtension(relative)) return false;
                if (record["Config"] != null && record["Config"].Type != JTokenType.String) return false;
                if (record["Committed"] == null || record["Committed"].Type != JTokenType.Boolean) return false;
                JArray envelopes;
                if ((envelopes = record["Items"] as JArray) == null) return false;
                JToken exclusionValue = record["OutputExclusion"];
                // An OutputExclusion holding JSON null counts as absent.
                bool exclusionPresent = exclusionValue != null && exclusionValue.Type != JTokenType.Null;
                // A committed record needs a string Prefab and holds either 1 to 128 signed item
                // envelopes or none with a signed exclusion, never both; an uncommitted record may
                // hold neither.
                if (record.Value<bool>("Committed"))
                {
                    if (record["Prefab"] == null || record["Prefab"].Type != JTokenType.String || envelopes.Count > 128 || envelopes.Count != 0 && exclusionPresent) return false;
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                    {
                        // Only the public part of this authority's key is used here, to verify
                        // signatures.
                        rsa.FromXmlString(PrivateKeyXml);
                        // With no items, the exclusion envelope must verify, and its signed JSON
                        // must have Kind processor-exclusion-v1 and the same Transaction, Prefab,
                        // Host and Recipe strings as the record.
                        if (envelopes.Count == 0)
                        {
                            if (!exclusionPresent || !ValidSignedEnvelope(exclusionValue, record.Value<string>("Prefab"), rsa)) return false;
                            JObject exclusion = JObject.Parse(exclusionValue.Value<string>("Json")); JToken kindToken = exclusion["Kind"];
                            if (kindToken == null || kindToken.Type != JTokenType.String || exclusion.Value<string>("Kind") != "processor-exclusion-v1") return false;
                            foreach (string name in new[] { "Transaction", "Prefab", "Host", "Recipe" })
                            {
                                JToken recordToken = record[name], exclusionToken = exclusion[name];
                                if (recordToken == null || recordToken.Type != JTokenType.String || exclusionToken == null || exclusionToken.Type != JTokenType.String || record.Value<string>(name) != exclusion.Value<string>(name)) return false;
                            }
                            // Host and Recipe must also begin with the fixed prefixes compared
                            // here.
                            if (!record.Value<string>("Host").StartsWith("processor:", StringComparison.Ordinal) || !record.Value<string>("Recipe").StartsWith("processor:piece_FrostFoundry:", StringComparison.Ordinal)) return false;
                        }
                        foreach (JToken envelope in envelopes) if (!ValidSignedEnvelope(envelope, record.Value<string>("Prefab"), rsa)) return false;
                    }
                }
                else if (envelopes.Count != 0 || exclusionPresent) return false;
                return true;
            } catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException || ex is OverflowException) { return false; }
        }

        /// <summary>
        /// An envelope needs string Issuer, Json and Signature; Issuer must equal this authority's
        /// fingerprint, so envelopes from other keys fail before any signature check.
        /// </summary>
        private bool ValidSignedEnvelope(JToken envelope, string prefab, RSACryptoServiceProvider rsa)
        {
            if (envelope == null || envelope.Type != JTokenType.Object || envelope["Issuer"] == null || envelope["Issuer"].Type != JTokenType.String || envelope["Json"] == null || envelope["Json"].Type != JTokenType.String || envelope["Signature"] == null || envelope["Signature"].Type != JTokenType.String) return false;
            if (envelope.Value<string>("Issuer") != Fingerprint) return false;
            // The signed bytes are the UTF-8 of the prefab, a newline and the Json string, checked
            // as an RSA SHA-256 signature; Base64 that will not decode throws FormatException,
            // which the caller treats as invalid.
            string signed = prefab + "\n" + envelope.Value<string>("Json");
            return rsa.VerifyData(Encoding.UTF8.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Value<string>("Signature") ?? ""));
        }

        /// <summary>
        /// Puts merged contents into a tree, leaving identical files alone; a differing current
        /// file is archived when valid and quarantined when not, so its old text is kept before
        /// replacement.
        /// </summary>
        private void RestoreRecord(string root, string relative, string contents)
        {
            string target = SafePath(root, relative);
            if (File.Exists(target))
            {
                string current = ReadText(target);
                if (current == contents) return;
                // Archive writes into the backup history even when root is the data tree.
                if (!ValidRecord(relative, current)) Quarantine(target, root);
                else Archive(relative, current);
            }
            AtomicWrite(target, contents, true);
        }

        /// <summary>
        /// Versions are stored under history/&lt;relative path&gt;/&lt;content hash&gt;.bak, the
        /// layout HistoryRecords reads back.
        /// </summary>
        private void Archive(string relative, string contents)
        {
            // Content-addressed and immutable; this part survives even if promoting
            // a new copy of a mutable backup file is interrupted.
            WriteImmutable(SafePath(backupDirectory, Path.Combine("history", relative, Hash(contents) + ".bak")), contents);
        }

        /// <summary>
        /// An unreadable key file is quarantined and replaced, a different valid key throws, and a
        /// matching key is kept as is; the witness is then created, or replaced after quarantine
        /// when ReadWitness rejects it.
        /// </summary>
        private void SaveKeyAndWitness(string root, KeyMaterial key)
        {
            string keyPath = SafePath(root, KeyFileName);
            if (File.Exists(keyPath))
            {
                KeyMaterial existing = ReadKey(keyPath);
                if (existing == null) { Quarantine(keyPath, root); AtomicWrite(keyPath, key.Xml, true); }
                else if (existing.Fingerprint != key.Fingerprint) throw Failure("Refusing to replace a different signing key.");
            }
            if (!File.Exists(keyPath)) AtomicWrite(keyPath, key.Xml, true);
            string identity = SafePath(root, IdentityFileName);
            string witness = JsonConvert.SerializeObject(new { Schema = 1, Fingerprint = key.Fingerprint, PublicKey = key.PublicXml }, Newtonsoft.Json.Formatting.Indented);
            // A valid existing witness is left alone; OpenCore has already confirmed it names the
            // selected fingerprint.
            if (File.Exists(identity) && ReadWitness(root) == null) { Quarantine(identity, root); AtomicWrite(identity, witness, true); }
            if (!File.Exists(identity)) AtomicWrite(identity, witness, true);
        }

        /// <summary>
        /// Lists record files one level under numeric or configurations folders; files in deeper
        /// folders are not returned.
        /// </summary>
        private static IEnumerable<string> RecordPaths(string root)
        {
            if (!Directory.Exists(root)) yield break;
            foreach (string group in Directory.GetDirectories(root))
            {
                AssertNoLinks(group);
                string groupName = Path.GetFileName(group);
                long ignored;
                // Other folders, such as keys, history and quarantine, fail both tests and are
                // skipped.
                if (groupName != "configurations" && !long.TryParse(groupName, out ignored)) continue;
                foreach (string file in Directory.GetFiles(group))
                {
                    AssertNoLinks(file);
                    // The extension test here ignores case, but ValidateRecordPath needs lowercase
                    // .json, so a file such as x.JSON throws instead of being skipped.
                    if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    string relative = Path.Combine(groupName, Path.GetFileName(file));
                    ValidateRecordPath(relative); yield return relative;
                }
            }
        }

        /// <summary>
        /// Accepts exactly two segments, such as configurations/&lt;64 lowercase hex&gt;.json or
        /// 42/&lt;32 hex digits&gt;.json, where the world folder parses as a long and the stem
        /// parses as a Guid in N format.
        /// </summary>
        private static void ValidateRecordPath(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new ArgumentException("A relative authority record path is required.");
            string[] parts = relative.Replace('\\', '/').Split('/');
            if (parts.Length != 2 || parts.Any(p => p == "" || p == "." || p == ".." || p.IndexOf(':') >= 0) || !parts[1].EndsWith(".json", StringComparison.Ordinal))
                throw new ArgumentException("Only world transaction JSON and configuration snapshots may be backed up.");
            string name = Path.GetFileNameWithoutExtension(parts[1]);
            // The configuration stem must match IsHash, which allows only lowercase hex, so
            // uppercase names are rejected.
            if (parts[0] == "configurations") { if (!IsHash(name)) throw new ArgumentException("Configuration snapshots require their SHA-256 filename."); }
            else { long ignored; Guid guid; if (!long.TryParse(parts[0], out ignored) || !Guid.TryParseExact(name, "N", out guid)) throw new ArgumentException("A valid world and transaction identifier is required."); }
        }

        private static IEnumerable<KeyMaterial> SavedKeys(string root)
        {
            string directory = SafePath(root, "keys");
            if (!Directory.Exists(directory)) yield break;
            foreach (string file in Directory.GetFiles(directory))
            {
                AssertNoLinks(file);
                if (!file.EndsWith(".xml", StringComparison.Ordinal)) continue;
                KeyMaterial saved = ReadKey(file);
                if (saved == null || Path.GetFileNameWithoutExtension(file) != saved.Fingerprint) throw Failure("An immutable authority key backup is invalid. Preserve it and restore the matching original backup offline.");
                yield return saved;
            }
        }

        /// <summary>
        /// Returns the fingerprint only when Schema is 1, the fingerprint is a lowercase hash, and
        /// hashing the re-exported public key gives the same value; any other failure returns null.
        /// </summary>
        private static string ReadWitness(string root)
        {
            string path = SafePath(root, IdentityFileName); if (!File.Exists(path)) return null;
            try
            {
                JObject witness = JObject.Parse(ReadText(path)); string fingerprint = witness.Value<string>("Fingerprint"), publicXml = witness.Value<string>("PublicKey");
                if (witness.Value<int?>("Schema") != 1 || !IsHash(fingerprint) || string.IsNullOrWhiteSpace(publicXml)) return null;
                // Re-exporting with ToXmlString(false) gives the same form ParseKey hashes, so
                // formatting changes to the stored XML do not alter the fingerprint.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) { rsa.FromXmlString(publicXml); return Hash(rsa.ToXmlString(false)) == fingerprint ? fingerprint : null; }
            }
            catch (Exception ex) when (ex is JsonException || ex is CryptographicException || ex is ArgumentException || ex is FormatException || ex is XmlException || ex.GetType().FullName == "System.Security.XmlSyntaxException") { return null; }
        }

        /// <summary>
        /// A missing file returns null, the same as an invalid one.
        /// </summary>
        private static KeyMaterial ReadKey(string path)
        {
            if (!File.Exists(path)) return null;
            return ParseKey(ReadText(path));
        }

        /// <summary>
        /// Returns null for XML that will not load, public-only keys, keys under 2048 bits, or keys
        /// whose sign-and-verify probe fails, so a key with broken private parts is never selected.
        /// </summary>
        private static KeyMaterial ParseKey(string xml)
        {
            try { using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) {
                rsa.FromXmlString(xml); if (rsa.PublicOnly || rsa.KeySize < 2048) return null;
                byte[] probe = Encoding.UTF8.GetBytes("Weldero authority key check"); if (!rsa.VerifyData(probe, CryptoConfig.MapNameToOID("SHA256"), rsa.SignData(probe, CryptoConfig.MapNameToOID("SHA256")))) return null;
                // The original XML is kept for writing back, while the fingerprint comes from the
                // exported public XML.
                string publicXml = rsa.ToXmlString(false); return new KeyMaterial(xml, publicXml, Hash(publicXml)); } }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException || ex is FormatException || ex is XmlException || ex.GetType().FullName == "System.Security.XmlSyntaxException") { return null; }
        }

        /// <summary>
        /// Any file or folder counts, including one left empty; a missing directory counts as no
        /// evidence.
        /// </summary>
        private static bool HasEvidence(string root) { return Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any(); }
        /// <summary>
        /// Exactly 64 characters of 0-9 or a-f.
        /// </summary>
        private static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f'); }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters, the form IsHash accepts.
        /// </summary>
        private static string Hash(string text) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Every recovery failure is an InvalidOperationException with a shared prefix.
        /// </summary>
        private static InvalidOperationException Failure(string message) { return new InvalidOperationException("Weldero authority recovery required: " + message); }
        /// <summary>
        /// Gives a full path with no trailing separator; on Windows it gains the extended prefix,
        /// so C:\Data\ becomes \\?\C:\Data and \\server\share\x becomes \\?\UNC\server\share\x.
        /// </summary>
        private static string Root(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new ArgumentException("Authority directories must use absolute paths.");
            if (Path.DirectorySeparatorChar == '\\') path = path.Replace('/', '\\');
            string result = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // C:\ trims to C:, which equals its trimmed root, so a drive or share root is
            // rejected.
            if (string.Equals(result, Path.GetPathRoot(result)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("A filesystem root cannot be an authority directory.");
            if (Path.DirectorySeparatorChar == '\\' && !result.StartsWith(@"\\?\", StringComparison.Ordinal)) result = result.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + result.Substring(2) : @"\\?\" + result;
            AssertNoLinks(result); return result;
        }
        /// <summary>
        /// The separator suffix keeps sibling names from matching: C:\a and C:\ab do not overlap,
        /// while C:\a and C:\a\b do.
        /// </summary>
        private static bool Overlaps(string first, string second) { return string.Equals(first, second, StringComparison.OrdinalIgnoreCase) || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Rejects rooted paths and dot, dot-dot or colon segments, resolves the rest under root,
        /// and insists the result lies strictly below root, so root itself is refused.
        /// </summary>
        private static string SafePath(string root, string relative)
        {
            if (Path.IsPathRooted(relative) || relative.Replace('\\', '/').Split('/').Any(s => s == ".." || s == "." || s.IndexOf(':') >= 0)) throw new ArgumentException("Unsafe authority path.");
            relative = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(root, relative));
            // The prefix test ignores case even off Windows.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Authority path escaped its directory.");
            AssertNoLinks(target); return target;
        }
        /// <summary>
        /// Climbs from path toward the volume root, failing on any existing part marked as a
        /// reparse point; missing parts are skipped so not-yet-created targets can be checked.
        /// </summary>
        private static void AssertNoLinks(string path)
        {
            HashSet<string> trustedParents = startupDirectories;
            List<string> validatedDirectories = trustedParents == null ? null : new List<string>();
            int depth = 0;
            for (string current = path; !string.IsNullOrEmpty(current); current = ParentPath(current))
            {
                // A 1024-level limit bounds the climb even if the parent chain never ends.
                if (++depth > 1024) throw new IOException("Authority directory nesting exceeds the supported limit.");
                // At startup the climb stops at a directory already checked on this thread, since
                // everything above it was also checked.
                if (trustedParents != null && trustedParents.Contains(current)) break;
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Authority data paths cannot contain symbolic links or junctions.");
                if ((attributes & FileAttributes.Directory) != 0 && validatedDirectories != null) validatedDirectories.Add(current);
            }
            // Directories are added to the cache only after the whole chain passed, and only while
            // the cache is under its cap.
            if (trustedParents != null && validatedDirectories != null)
                foreach (string directory in validatedDirectories)
                {
                    if (trustedParents.Count >= MaximumStartupValidationEntries) break;
                    trustedParents.Add(directory);
                }
        }
        /// <summary>
        /// Returns null at the top of the chain, when there is no parent or the parent is the same
        /// path apart from trailing separators.
        /// </summary>
        private static string ParentPath(string path)
        {
            string parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent) || string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return null;
            return parent;
        }
        /// <summary>
        /// The size check comes before the read, so an oversized file throws without being loaded.
        /// </summary>
        private static string ReadText(string path) { AssertNoLinks(path); if (new FileInfo(path).Length > MaximumFileBytes) throw Failure("Authority file exceeds the supported size; its original content was preserved."); return File.ReadAllText(path, Encoding.UTF8); }
        /// <summary>
        /// Copies bad data to quarantine/&lt;name&gt;.&lt;content hash&gt;.invalid under the same
        /// root and reads it back to confirm it; the original stays in place for the caller to
        /// overwrite.
        /// </summary>
        private static void Quarantine(string path, string root) { string invalid = ReadText(path); string target = SafePath(root, Path.Combine("quarantine", Path.GetFileName(path) + "." + Hash(invalid) + ".invalid")); WriteImmutable(target, invalid); if (ReadText(target) != invalid) throw new IOException("Failed to preserve invalid authority data."); }
        /// <summary>
        /// A file with the same name and same text counts as done; different text throws, and new
        /// files are created without replace.
        /// </summary>
        private static void WriteImmutable(string path, string contents) { if (File.Exists(path)) { if (ReadText(path) != contents) throw Failure("An immutable authority archive already exists with different contents; it was not overwritten."); return; } AtomicWrite(path, contents, false); }
        /// <summary>
        /// Writes a temporary file in the target folder, flushes it to disk, then swaps it in by
        /// rename, so readers see either the old or the complete new content.
        /// </summary>
        private static void AtomicWrite(string path, string contents, bool replaceExisting = true)
        {
            AssertNoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the same directory, so the final rename stays on one
            // volume.
            string temporary = Path.Combine(Path.GetDirectoryName(path), ".nf-" + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails instead of reusing an existing file, WriteThrough plus Flush(true)
            // push the bytes to disk before the rename, and the encoding writes UTF-8 without a
            // byte order mark.
            using (FileStream file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (StreamWriter writer = new StreamWriter(file, new UTF8Encoding(false))) { writer.Write(contents); writer.Flush(); file.Flush(true); }
            // File.Replace swaps onto an existing target without keeping a backup; otherwise
            // File.Move, which fails if the target appeared meanwhile, so immutable files are
            // never replaced.
            if (replaceExisting && File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
    }
}
