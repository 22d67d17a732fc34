/*
 * Keeps one piece of equipment in a forge socket by removing it from the local player's inventory
 * and saving it, Base64-encoded through a ZPackage, in the player's m_customData. The saved string
 * is authoritative: Read rebuilds the cached item whenever the local player or that string
 * changes, and Item, Store, Return and Flush all go through it. Store and Return re-check state
 * and move the item inside ForgeService.SocketCheckpoint; a thrown exception invalidates the cache
 * and propagates. Refusals return false with a localized message in Error.
 */
using System;
using System.IO;
using System.Linq;
using Weldero.Items;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Forging
{
    public static class ForgeItemEscrow
    {
        /// <summary>
        /// The presence of this key alone marks the socket as occupied, even when its value cannot
        /// be decoded.
        /// </summary>
        private const string Key = "weldero.forge.escrow";
        /// <summary>
        /// Serialize always writes Format first, and Deserialize rejects any other value.
        /// </summary>
        private const int Format = 1;
        private const int CurrentItemVersion = 109;
        private const int OldestItemVersion = 108;
        /// <summary>
        /// Read builds this cache from a player and the saved string it read, together with the
        /// item decoded from them; loaded false forces the next Read to rebuild.
        /// </summary>
        private static Player owner;
        private static string serialized;
        private static ItemDrop.ItemData item;
        private static bool loaded;

        public static string Error { get; private set; } = "";
        /// <summary>
        /// Reads the saved data directly, so this is true even when the stored item failed to load.
        /// </summary>
        public static bool HasStoredItem => Player.m_localPlayer && Player.m_localPlayer.m_customData.ContainsKey(Key);
        public static ItemDrop.ItemData Item { get { Read(); return item; } }
        /// <summary>
        /// Compares identity, not content, so a decoded copy with identical data does not count as
        /// owned.
        /// </summary>
        public static bool Owns(ItemDrop.ItemData candidate) => candidate != null && ReferenceEquals(Item, candidate);

        /// <summary>
        /// Returns true when the item moved into the socket or this exact instance is already
        /// there. Returns false with Error set on a refusal. Rethrows a transfer failure after
        /// clearing the cache.
        /// </summary>
        public static bool Store(ItemDrop.ItemData candidate)
        {
            Read();
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !NetworkAuthority.Ready || ForgeService.Busy || ForgeService.HasPending || ForgeService.Mutating)
                return Reject(ForgeRules.T("Finish the pending forge operation first.", "Schließe zuerst den offenen Schmiedevorgang ab."));
            if (HasStoredItem)
                return ReferenceEquals(item, candidate) || Reject(ForgeRules.T("Return the socketed item first.", "Nimm zuerst das Item aus dem Sockel zurück."));
            if (candidate == null || !player.GetInventory().ContainsItem(candidate) || candidate.m_stack != 1 || candidate.m_shared.m_maxStackSize != 1 || Classification.Describe(candidate) == null || !candidate.m_dropPrefab)
                return Reject(ForgeRules.T("Select individual equipment from your inventory.", "Wähle ein einzelnes Ausrüstungsteil aus deinem Inventar."));
            // Rejects items that already carry the forge lock key, items with any custom data key
            // that starts with weldero.test in any letter case, and items whose fate metadata
            // ItemFate cannot read.
            if (candidate.m_customData.ContainsKey("weldero.forge.lock") || candidate.m_customData.Keys.Any(key => key.StartsWith("weldero.test", StringComparison.OrdinalIgnoreCase)) || (ItemFate.HasMetadata(candidate) && ItemFate.Read(candidate) == null))
                return Reject(ForgeRules.T("Test, pending or unverified items cannot enter the forge socket.", "Testitems, ausstehende oder ungeprüfte Items können nicht in den Schmiedesockel gelegt werden."));
            if (ItemFate.HasMetadata(candidate))
            {
                // Items with fate metadata also need fate, signature and issuer entries that
                // NetworkAuthority verifies against the item's prefab name.
                if (!candidate.m_customData.TryGetValue("weldero.fate", out string fate) || !candidate.m_customData.TryGetValue("weldero.signature", out string signature) ||
                    !candidate.m_customData.TryGetValue("weldero.issuer", out string issuer) ||
                    !NetworkAuthority.Verify(fate, Classification.PrefabName(candidate), signature, issuer))
                    return Reject(ForgeRules.T("Only this server's verified equipment can enter the forge socket.", "Nur von diesem Server verifizierte Ausrüstung kann in den Schmiedesockel gelegt werden."));
            }
            try
            {
                // State can change between the checks above and the checkpoint, so the callback
                // re-checks the player, the empty socket and the item's presence before it moves
                // anything.
                ForgeService.SocketCheckpoint(() =>
                {
                    if (!ReferenceEquals(player, Player.m_localPlayer) || player.m_customData.ContainsKey(Key) || !player.GetInventory().ContainsItem(candidate))
                        throw new InvalidOperationException("The forge socket or inventory changed before transfer.");
                    player.RemoveEquipAction(candidate);
                    player.UnequipItem(candidate, false);
                    if (candidate.m_equipped || Compatibility.EquipmentInterop.ReferencedEquipment(player).Contains(candidate))
                        throw new InvalidOperationException("The equipment integration could not release the item. Unequip it before trying again.");
                    // Serializing before removal means a serialization failure leaves the item in
                    // the inventory.
                    string serializedItem = Serialize(candidate);
                    if (!player.GetInventory().RemoveItem(candidate))
                        throw new InvalidOperationException("The inventory item could not be transferred into the forge.");
                    // Saved data and cache are set together, so the next Read finds serialized
                    // equal to the saved string and keeps this same instance, which makes
                    // Owns(candidate) true.
                    player.m_customData[Key] = serializedItem;
                    owner = player;
                    serialized = serializedItem;
                    item = candidate;
                    loaded = true;
                    Error = "";
                });
                return true;
            }
            catch
            {
                // Dropping the cache makes the next Read rebuild from whatever the player's data
                // holds after the failure.
                Invalidate();
                throw;
            }
        }

        /// <summary>
        /// An empty socket counts as success. A missing or dead player, or an item that failed to
        /// load, returns false and keeps any load message from Read in Error.
        /// </summary>
        public static bool Return()
        {
            Read();
            Player player = Player.m_localPlayer;
            if (!HasStoredItem)
            {
                Error = "";
                return true;
            }
            if (!player || player.IsDead() || item == null) return false;
            if (ForgeService.Busy || ForgeService.HasPending || ForgeService.Mutating)
                return Reject(ForgeRules.T("Finish the pending forge operation first.", "Schließe zuerst den offenen Schmiedevorgang ab."));
            ItemDrop.ItemData returning = item;
            Inventory inventory = player.GetInventory();
            // An item that is both socketed and in the inventory is treated as corrupt data, not
            // as a refusal.
            if (inventory.ContainsItem(returning)) throw new InvalidDataException("The socketed item is also present in the inventory.");
            // Checking for a slot first turns a full inventory into a soft refusal that leaves the
            // item stored.
            if (!Compatibility.EquipmentInterop.TryFindOrdinaryReturnSlot(inventory, returning, out Vector2i slot))
                return Reject(ForgeRules.T("Free a normal inventory slot to take this item back. It remains safe in the forge socket.", "Mache einen normalen Inventarplatz frei, um das Item zurückzunehmen. Es bleibt sicher im Schmiedesockel."));
            try
            {
                ForgeService.SocketCheckpoint(() =>
                {
                    if (!ReferenceEquals(player, Player.m_localPlayer) || !Owns(returning))
                        throw new InvalidOperationException("The forge socket changed before return.");
                    DetachOrphanedEquipment(player, inventory, returning);
                    // The slot is looked up again inside the checkpoint. The item must then be in
                    // the inventory as a single, unequipped, unreferenced stack, or the return
                    // aborts.
                    if (!Compatibility.EquipmentInterop.TryFindOrdinaryReturnSlot(inventory, returning, out Vector2i lockedSlot) || !inventory.AddItem(returning, lockedSlot) || !inventory.ContainsItem(returning) || returning.m_stack != 1 || returning.m_equipped || Compatibility.EquipmentInterop.ReferencedEquipment(player).Contains(returning))
                        throw new InvalidOperationException("The socketed item could not be returned to the inventory.");
                    ClearConsumed();
                });
                Error = "";
                return true;
            }
            catch
            {
                Invalidate();
                throw;
            }
        }

        /// <summary>
        /// Re-saves the cached instance into its owner's data so changes made to the live socketed
        /// item persist. Does nothing when the socket is empty or its item failed to load.
        /// </summary>
        public static void Flush()
        {
            Read();
            if (!owner || item == null || !owner.m_customData.ContainsKey(Key)) return;
            string value = Serialize(item);
            owner.m_customData[Key] = value;
            serialized = value;
        }

        /// <summary>
        /// Leaves the cache marked loaded with a null string that matches the now-missing key, so
        /// Read does not rebuild.
        /// </summary>
        public static void ClearConsumed()
        {
            Player player = Player.m_localPlayer;
            if (player) player.m_customData.Remove(Key);
            owner = player;
            serialized = null;
            item = null;
            loaded = true;
            Error = "";
        }

        /// <summary>
        /// Unlike ClearConsumed, this leaves the saved data untouched; loaded false makes the next
        /// Read decode it again.
        /// </summary>
        public static void Invalidate()
        {
            owner = null;
            serialized = null;
            item = null;
            loaded = false;
            Error = "";
        }

        private static void Read()
        {
            Player player = Player.m_localPlayer;
            string value = null;
            if (player) player.m_customData.TryGetValue(Key, out value);
            // The same player and the same saved string keep the existing item instance, so
            // references handed out earlier stay owned.
            if (loaded && ReferenceEquals(owner, player) && serialized == value) return;
            owner = player;
            serialized = value;
            item = null;
            loaded = true;
            Error = "";
            if (!player || value == null) return;
            // Prefabs cannot be resolved without ObjectDB, so loaded stays false and a later Read
            // tries again.
            if (!ObjectDB.instance) { loaded = false; return; }
            // A decode failure leaves item null and the saved string untouched, and appends the
            // exception message to Error.
            try { item = Deserialize(value); }
            catch (Exception ex) { Error = ForgeRules.T("The stored forge item cannot be loaded. Its saved data has been preserved. ", "Das gespeicherte Schmiede-Item kann nicht geladen werden. Seine Daten bleiben erhalten. ") + ex.Message; }
        }

        /// <summary>
        /// Unequips equipment that the player still references but that is not in the inventory and
        /// has the returning item's prefab, when it has the same signed fate or the same comparable
        /// content. Throws if a reference survives. Works over an array snapshot of the references.
        /// </summary>
        private static void DetachOrphanedEquipment(Player player, Inventory inventory, ItemDrop.ItemData returning)
        {
            string returningContent = ComparableItem(returning);
            foreach (ItemDrop.ItemData equipment in Compatibility.EquipmentInterop.ReferencedEquipment(player).ToArray())
            {
                if (inventory.ContainsItem(equipment) || !equipment.m_dropPrefab || Classification.PrefabName(equipment) != Classification.PrefabName(returning)) continue;
                if (!SameSavedFate(equipment, returning) && ComparableItem(equipment) != returningContent) continue;
                player.UnequipItem(equipment, false);
                if (Compatibility.EquipmentInterop.ReferencedEquipment(player).Contains(equipment))
                    throw new InvalidOperationException("The equipment integration could not release the stored item's stale equipped reference.");
            }
        }

        /// <summary>
        /// True only when all three fate keys are present in both items with ordinal-equal values;
        /// an empty value in the first item fails the match.
        /// </summary>
        private static bool SameSavedFate(ItemDrop.ItemData first, ItemDrop.ItemData second)
        {
            foreach (string key in new[] { "weldero.fate", "weldero.signature", "weldero.issuer" })
            {
                if (!first.m_customData.TryGetValue(key, out string firstValue) || string.IsNullOrEmpty(firstValue) ||
                    !second.m_customData.TryGetValue(key, out string secondValue) || !string.Equals(firstValue, secondValue, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes equipped state, grid position and custom data key order on a clone, so two
        /// copies that differ only there serialize to the same string.
        /// </summary>
        private static string ComparableItem(ItemDrop.ItemData source)
        {
            ItemDrop.ItemData comparable = source.Clone();
            comparable.m_equipped = false;
            comparable.m_gridPos = new Vector2i(0, 0);
            comparable.m_customData = comparable.m_customData.OrderBy(pair => pair.Key, System.StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value);
            return Serialize(comparable);
        }

        private static bool Reject(string message) { Error = message; return false; }
        private static string Serialize(ItemDrop.ItemData value)
        {
            ZPackage package = new ZPackage();
            package.Write(Format); package.Write(CurrentItemVersion); value.Save(package);
            return Convert.ToBase64String(package.GetArray());
        }
        private static ItemDrop.ItemData Deserialize(string value)
        {
            ZPackage package = new ZPackage(Convert.FromBase64String(value));
            if (package.ReadInt() != Format) throw new InvalidDataException("Unsupported forge socket format.");
            int version = package.ReadInt();
            if (version > CurrentItemVersion || version < OldestItemVersion) throw new InvalidDataException("Unsupported native item format.");
            (int hash, ItemDrop.ItemData restored) = ItemDrop.ItemData.Load(package, (Version.Item)version);
            // The prefab comes from the hash stored in the item data, and the restored item takes
            // its drop prefab and shared data from that prefab's ItemDrop.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop.ItemData prototype = prefab && prefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData : null;
            if (prototype == null) throw new InvalidDataException("The stored equipment prefab is unavailable.");
            if (restored.m_stack != 1 || restored.m_equipped) throw new InvalidDataException("Invalid forge socket item state.");
            restored.m_dropPrefab = prefab;
            restored.m_shared = prototype.m_shared;
            return restored;
        }
    }
}
