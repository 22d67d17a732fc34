/*
 * Keeps a signed Fateprint record in an item's custom data under fixed keys, checks it against
 * NetworkAuthority when read, and turns its state into a player-facing message. Read parses and
 * verifies the stored JSON, signature and issuer, and caches the result per item instance.
 * Diagnose relies on that cache to explain why a print was rejected. Write and WriteSigned verify
 * first, then store the record and clear in-progress craft keys. Any item carrying fate keys gets
 * its own copy of shared data with stacking off, and the Harmony patches apply this on ground load
 * and inventory add, and stop such items from comparing as the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Items
{
    /// <summary>
    /// Pairs a FateStatus with the message Diagnose shows for it.
    /// </summary>
    public readonly struct FateDiagnostic
    {
        public FateStatus Status { get; }
        public string Message { get; }
        public FateDiagnostic(FateStatus status, string message) { Status = status; Message = message; }
    }

    public static class ItemFate
    {
        public const string DataKey = "weldero.fate";
        public const string SignatureKey = "weldero.signature";
        public const string IssuerKey = "weldero.issuer";
        public const string PendingKey = "weldero.pending";
        public const string ProcessorKey = "weldero.processor";
        public const string OutputKey = "weldero.output";
        public const string OutputCountKey = "weldero.outputCount";
        public const string CommitReadyKey = "weldero.commitReady";
        public const string CraftProtocolKey = "weldero.craftProtocol";
        public const string AbortedKey = "weldero.craftAborted";
        /// <summary>
        /// Remembers the exact inputs of the last verification (JSON, signature, issuer, trusted
        /// fingerprint) so Read can skip re-verifying. Status keeps the reason for a rejection,
        /// which Diagnose reports.
        /// </summary>
        private sealed class Cache { public Fateprint Value; public FateStatus Status; public bool Loaded; public string Source=""; public string Signature=""; public string Issuer=""; public string Trusted=""; }
        /// <summary>
        /// Keyed weakly by item instance, so an entry disappears once its item is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cache> Cached = new ConditionalWeakTable<ItemDrop.ItemData, Cache>();
        /// <summary>
        /// Records the SharedData clone made for each item, so EnsureIndividual can tell whether
        /// item.m_shared is already that item's own copy.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> Isolated = new ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// MemberwiseClone gives a shallow copy: reference-typed fields of SharedData still point
        /// at the same objects as the source.
        /// </summary>
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static Fateprint Read(this ItemDrop.ItemData item)
        {
            // A null item, missing custom data or no DataKey returns null without creating a cache
            // entry.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(DataKey, out string json)) return null;
            item.m_customData.TryGetValue(SignatureKey, out string signature);
            item.m_customData.TryGetValue(IssuerKey, out string issuer);
            signature ??= ""; issuer ??= "";
            Cache cache = Cached.GetValue(item, _ => new Cache());
            string trusted = NetworkAuthority.TrustFingerprint;
            // Reuses the cache only when all four inputs match. A change in the trusted
            // fingerprint, for example once the authority becomes ready, forces a fresh
            // verification. A cached failure returns null again without logging.
            if (cache.Loaded && cache.Source == json && cache.Signature == signature && cache.Issuer == issuer && cache.Trusted == trusted) return cache.Value;
            // The cache is marked loaded with InvalidData before parsing, so a parse failure is
            // remembered and is not logged again for the same inputs.
            cache.Source = json; cache.Signature = signature ?? ""; cache.Issuer = issuer ?? ""; cache.Trusted = trusted; cache.Value = null; cache.Status = FateStatus.InvalidData; cache.Loaded = true;
            FateprintReadResult parsed = FateprintSerializer.Deserialize(json);
            if (!parsed.IsValid || parsed.Value == null) { NetworkAuthority.Log("Preserved invalid Fateprint on " + Classification.PrefabName(item) + ": " + parsed.Diagnostic); return null; }
            // Sets the rejection reason before Verify runs, checked in this order: blank signature
            // or issuer gives MissingProof, no trusted fingerprint gives WaitingForAuthority, an
            // issuer other than the trusted one gives DifferentAuthority, otherwise
            // InvalidSignature. For example, an item with both values and issuer "B" under trusted
            // "A" records DifferentAuthority if Verify fails.
            cache.Status = string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(issuer) ? FateStatus.MissingProof : string.IsNullOrEmpty(trusted) ? FateStatus.WaitingForAuthority : issuer != trusted ? FateStatus.DifferentAuthority : FateStatus.InvalidSignature;
            if (!NetworkAuthority.Verify(json, Classification.PrefabName(item), signature ?? "", issuer ?? "")) { NetworkAuthority.Log("Preserved untrusted Fateprint on " + Classification.PrefabName(item) + "; effects disabled in this authority."); return null; }
            cache.Value = parsed.Value;
            // Rank 0 with no perks counts as Default rather than Active.
            cache.Status = parsed.Value.Rank == 0 && parsed.Value.Perks.Count == 0 ? FateStatus.Default : FateStatus.Active;
            // A verified print makes the item non-stackable.
            EnsureIndividual(item);
            return cache.Value;
        }
        public static FateDiagnostic Diagnose(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return new FateDiagnostic(FateStatus.Unrated, "Unrated — no Fateprint is stored on this item.");
            if (item.m_customData.ContainsKey(DataKey))
            {
                // Read runs first so the cache is current. When it returns null, the status comes
                // from the cache, falling back to InvalidSignature if no loaded entry exists.
                Fateprint valid = Read(item); bool cached = Cached.TryGetValue(item, out Cache cache) && cache.Loaded; FateStatus status = valid == null ? (cached ? cache.Status : FateStatus.InvalidSignature) : FateStatus.Active;
                if (valid != null)
                {
                    // A verified print is still reported as waiting while the authority is not
                    // ready.
                    if (!NetworkAuthority.Ready) return Waiting();
                    FateStatus active = valid.Rank == 0 && valid.Perks.Count == 0 ? FateStatus.Default : FateStatus.Active;
                    // True when the returned print is this item's cached value, which selects the
                    // "original signature verified" wording.
                    bool original = cached && cache.Value == valid;
                    return new FateDiagnostic(active, active == FateStatus.Default
                        ? (original ? "Default — this craft rolled no perks. Its original signature is verified." : "Default — no perks. Accepted by the active item authority.")
                        : (original ? "Fateprint active — original signature verified." : "Fateprint active — accepted by the active item authority."));
                }
                // A rejected read never reports Active or Default.
                if (status == FateStatus.Active || status == FateStatus.Default) status = FateStatus.InvalidSignature;
                // InvalidData and MissingProof do not depend on the authority key, so they are
                // reported right away. Other reasons wait for the authority.
                if (!NetworkAuthority.Ready && status != FateStatus.InvalidData && status != FateStatus.MissingProof) return Waiting();
                switch (status)
                {
                    case FateStatus.InvalidData:
                        return new FateDiagnostic(status, "Fateprint inactive — stored item data is invalid or unsupported. Data is preserved. Ask the admin to check the server log and restore a valid item or character backup.");
                    case FateStatus.MissingProof:
                        return new FateDiagnostic(status, "Fateprint inactive — the saved signature or authority ID is missing. Perk data is preserved. Restore a valid item or character backup; pending recovery cannot recreate a completed signature.");
                    case FateStatus.DifferentAuthority:
                        return new FateDiagnostic(status, "Fateprint inactive — signed by a different authority. Perk data is preserved. Return to its original server. If this began after an update, ask the admin to restore that server's original authority key from backup, restart, and reconnect.");
                    case FateStatus.WaitingForAuthority:
                        return Waiting();
                    default:
                        return new FateDiagnostic(FateStatus.InvalidSignature, "Fateprint inactive — its signature cannot be verified. Data is preserved. Ask the admin to check the item and restore a valid item or character backup; pending recovery does not reroll completed items.");
                }
            }
            // Without DataKey, the checks run in a fixed order: leftover signature or issuer, then
            // aborted, then foundry processor, then pending transaction, then unrated. An aborted
            // output therefore shows as aborted even if a processor key remains.
            if (HasCompletedMetadata(item)) return new FateDiagnostic(FateStatus.InvalidData, "Fateprint inactive — saved perk data is missing, but signature metadata remains. Restore a valid item or character backup; pending recovery cannot recreate the original perks.");
            if (item.m_customData.ContainsKey(AbortedKey)) return new FateDiagnostic(FateStatus.Aborted, "Craft aborted — this output was not completed successfully. Recovery cannot award it perks.");
            if (item.m_customData.ContainsKey(ProcessorKey)) return new FateDiagnostic(FateStatus.Pending, "Foundry result pending — waiting for the original server to finish signing this output. It will become available automatically; no new roll is required.");
            // A blank pending transaction value counts as absent.
            if (item.m_customData.TryGetValue(PendingKey, out string txn) && !string.IsNullOrWhiteSpace(txn)) return NetworkAuthority.Ready ? new FateDiagnostic(FateStatus.Pending, "Fateprint pending — the original craft transaction needs recovery. Use Recover pending items with the crafting character on the original server. The server needs its original transaction records.") : Waiting();
            return new FateDiagnostic(FateStatus.Unrated, "Unrated — no Fateprint is stored on this item. Recovery cannot invent a previous roll.");
        }
        private static FateDiagnostic Waiting() => new FateDiagnostic(FateStatus.WaitingForAuthority, "Fateprint waiting — saved data is preserved. " + NetworkAuthority.StatusMessage);

        public static void Write(ItemDrop.ItemData item, Fateprint fate)
        {
            // Signs with the current authority using the item's prefab name, then stores the
            // result through WriteSigned, which verifies it again.
            WriteSigned(item, NetworkAuthority.Sign(fate, Classification.PrefabName(item)));
        }

        public static void WriteSigned(ItemDrop.ItemData item, SignedFate signed)
        {
            // Verification happens before any write, so a mismatched signature, including one made
            // for a different prefab, throws and leaves the item unchanged.
            if (!NetworkAuthority.Verify(signed.Json, Classification.PrefabName(item), signed.Signature, signed.Issuer)) throw new InvalidOperationException("Authority signature does not match the crafted item.");
            item.m_customData[DataKey] = signed.Json;
            item.m_customData[SignatureKey] = signed.Signature;
            item.m_customData[IssuerKey] = signed.Issuer;
            // Clearing in-progress keys means Diagnose no longer reports pending or aborted, and
            // HasMetadata now rests only on the completed keys.
            item.m_customData.Remove(PendingKey);
            item.m_customData.Remove(OutputKey);
            item.m_customData.Remove(OutputCountKey);
            item.m_customData.Remove(CommitReadyKey);
            item.m_customData.Remove(CraftProtocolKey);
            item.m_customData.Remove(AbortedKey);
            EnsureIndividual(item);
            // Drops the cache entry so the next Read rebuilds it from the new data.
            Cached.Remove(item);
        }

        /// <summary>
        /// Completed keys are the data, signature and issuer. HasMetadata adds the pending and
        /// processor keys used while a craft is in progress.
        /// </summary>
        public static bool HasCompletedMetadata(ItemDrop.ItemData item) => item.m_customData.ContainsKey(DataKey) || item.m_customData.ContainsKey(SignatureKey) || item.m_customData.ContainsKey(IssuerKey);
        public static bool HasMetadata(ItemDrop.ItemData item) => HasCompletedMetadata(item) || item.m_customData.ContainsKey(PendingKey) || item.m_customData.ContainsKey(ProcessorKey);

        /// Copies the original's custom data onto a private copy of the
        /// replacement's custom data, overwriting entries with the same key.
        public static void Preserve(ItemDrop.ItemData original, ItemDrop.ItemData replacement)
        {
            replacement.m_customData = new Dictionary<string, string>(replacement.m_customData);
            foreach (var entry in original.m_customData)
                replacement.m_customData[entry.Key] = entry.Value;
            // The copy is isolated only when the merged data carries any fate key.
            if (HasMetadata(replacement)) EnsureIndividual(replacement);
        }

        public static void EnsureIndividual(ItemDrop.ItemData item)
        {
            // Clones only when no copy is recorded or m_shared has since been replaced. For
            // example, the first call clones S into S' and records S'. A second call finds S' and
            // skips. If m_shared is later set back to S, it clones again.
            if (!Isolated.TryGetValue(item, out var isolatedShared) || isolatedShared != item.m_shared)
            {
                item.m_shared = (ItemDrop.ItemData.SharedData)Memberwise.Invoke(item.m_shared, null);
                // The entry is removed first because ConditionalWeakTable.Add throws when the key
                // already exists.
                Isolated.Remove(item);
                Isolated.Add(item, item.m_shared);
            }
            // Reapplied on every call. A stack size of 1 with auto-stack off keeps the item in its
            // own slot.
            item.m_shared.m_maxStackSize = 1;
            item.m_shared.m_autoStack = false;
        }
    }

    /// <summary>
    /// Isolates a dropped item once ItemDrop loads its item data, so it cannot merge with others on
    /// pickup.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Load")]
    internal static class GroundItemIsolationPatch { private static void Postfix(ItemDrop __instance) { if (ItemFate.HasMetadata(__instance.m_itemData)) ItemFate.EnsureIndividual(__instance.m_itemData); } }

    [HarmonyPatch]
    internal static class InventoryIsolationPatch
    {
        /// <summary>
        /// Patches the three AddItem overloads that take an item, so each path isolates it before
        /// insertion.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
            yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        }
        /// <summary>
        /// Very high priority runs this prefix ahead of lower-priority prefixes, so they already
        /// see the isolated copy.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(ItemDrop.ItemData item) { if (ItemFate.HasMetadata(item)) ItemFate.EnsureIndividual(item); }
    }

    /// Metadata-carrying foundry results must never be stacked.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
    internal static class FateStackComparisonPatch
    {
        /// <summary>
        /// Only ever turns a true result into false. If either item carries fate keys, the two
        /// never compare as the same type.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            if (__result && (ItemFate.HasMetadata(__instance) || ItemFate.HasMetadata(other))) __result = false;
        }
    }
}
