// Stand-in for the AzuAutoStore mod (Azumatt.AzuAutoStore); not the real mod.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuAutoStore
{
    // The store key puts the player's items into nearby chests that already hold that kind of item.
    [BepInPlugin("Azumatt.AzuAutoStore", "AzuAutoStore", "2.1.0")]
    public class AzuAutoStorePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> storeKey;
        public static ConfigEntry<float> storeRange;

        void Awake()
        {
            storeKey = Config.Bind("General", "StoreKey", KeyCode.L, "Key that stores items into nearby chests.");
            storeRange = Config.Bind("General", "StoreRange", 10f, "Range in metres of the chests stored into.");
        }

        void Update()
        {
            if (Player.m_localPlayer && Input.GetKeyDown(storeKey.Value)) Util.Functions.StoreNearby(Player.m_localPlayer, storeRange.Value);
        }
    }
}

namespace AzuAutoStore.Interfaces
{
    public static class VanillaContainers
    {
        // Worn items are the player's favourites and stay with the player.
        public static bool CantStoreFavorite(ItemDrop.ItemData item, Player player) => item.m_equipped || player.IsItemEquiped(item);
    }
}

namespace AzuAutoStore.Util
{
    public static class Functions
    {
        public static int StoreNearby(Player player, float range)
        {
            int stored = 0;
            var inventory = player.GetInventory();
            foreach (var container in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                if (!container.m_nview || !container.m_nview.IsValid() || container.GetComponentInParent<Player>()
                    || (container.transform.position - player.transform.position).sqrMagnitude > range * range) continue;
                foreach (var item in inventory.GetAllItems().ToList())
                    if (!Interfaces.VanillaContainers.CantStoreFavorite(item, player) && TryStore(inventory, item, container, true)) stored++;
            }
            return stored;
        }

        public static bool TryStore(Inventory source, ItemDrop.ItemData item, Container container, bool onlyExisting)
        {
            var target = container.GetInventory();
            if (onlyExisting && !target.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name)) return false;
            int moved = container.m_nview.IsOwner() ? InventoryMove.MoveStack(target, item) : TryStoreToOtherOwner(container, item);
            if (moved > 0) source.RemoveItem(item, moved);
            return moved > 0;
        }

        // A chest owned by another peer receives the items as a package, the way they travel to its owner.
        public static int TryStoreToOtherOwner(Container container, ItemDrop.ItemData item)
        {
            int fits = InventoryMove.HowMuchFits(container.GetInventory(), item);
            if (fits <= 0) return 0;
            var part = item.Clone();
            part.m_stack = fits;
            var package = new ZPackage();
            APIs.MUC.MUCSrc.Helper.InventoryHelper.ClampStackSize(part).Save(package);
            return APIs.MUC.MUCSrc.Helper.InventoryHelper.LoadItemFromPackage(new ZPackage(package.GetArray())) is { } received
                ? InventoryMove.MoveStack(container.GetInventory(), received) : 0;
        }
    }

    public static class InventoryMove
    {
        public static int HowMuchFits(Inventory inventory, ItemDrop.ItemData item)
        {
            int room = inventory.GetAllItems().Where(i => APIs.MUC.MUCSrc.Helper.InventoryHelper.CanStack(item, i)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
                + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
            return Mathf.Min(item.m_stack, room);
        }

        // Adds what fits of the item to the inventory, topping up stacks first; the source is left to the caller.
        public static int MoveStack(Inventory inventory, ItemDrop.ItemData item)
        {
            int left = HowMuchFits(inventory, item), moved = left;
            foreach (var stack in inventory.GetAllItems().Where(i => APIs.MUC.MUCSrc.Helper.InventoryHelper.CanStack(item, i)).ToList())
            {
                int add = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += add;
                left -= add;
            }
            for (int y = 0; y < inventory.GetHeight() && left > 0; y++)
                for (int x = 0; x < inventory.GetWidth() && left > 0; x++)
                {
                    if (inventory.GetItemAt(x, y) != null) continue;
                    var part = item.Clone();
                    part.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
                    left -= part.m_stack;
                    inventory.AddItem(part, part.m_stack, x, y);
                }
            inventory.Changed();
            return moved - left;
        }
    }
}

namespace AzuAutoStore.APIs.MUC.MUCSrc.Helper
{
    public static class InventoryHelper
    {
        public static ItemDrop.ItemData ClampStackSize(ItemDrop.ItemData item)
        {
            item.m_stack = Mathf.Clamp(item.m_stack, 0, item.m_shared.m_maxStackSize);
            return item;
        }

        public static bool CanStack(ItemDrop.ItemData item, ItemDrop.ItemData stack) =>
            item != stack && stack.m_shared.m_maxStackSize > 1 && stack.m_stack < stack.m_shared.m_maxStackSize
            && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality && stack.m_variant == item.m_variant;

        public static ItemDrop.ItemData LoadItemFromPackage(ZPackage pkg)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, Version.Item.Current);
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (!prefab) return null;
            item.m_dropPrefab = prefab;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            return item;
        }
    }
}
