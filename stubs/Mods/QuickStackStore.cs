// Stand-in for the Quick Stack - Store - Sort - Trash - Restock mod (goldenrevolver.quick_stack_store); not the real mod.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace QuickStackStore
{
    // Quick stack tops up nearby chests that already hold an item kind; store all fills the nearest chest.
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack - Store - Sort - Trash - Restock", "1.4.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> quickStackKey, storeAllKey;
        public static ConfigEntry<float> range;
        public static ConfigEntry<bool> includeHotbar, includeEquipped;

        void Awake()
        {
            quickStackKey = Config.Bind("Quick stack", "Hotkey", KeyCode.P, "Quick stack to nearby chests.");
            storeAllKey = Config.Bind("Store all", "Hotkey", KeyCode.O, "Store everything into the nearest chest.");
            range = Config.Bind("General", "Range", 10f, "Range in metres of the chests used.");
            includeHotbar = Config.Bind("General", "IncludeHotbar", false, "Hotbar items take part.");
            includeEquipped = Config.Bind("General", "IncludeEquipped", false, "Equipped items take part.");
        }

        void Update()
        {
            var player = Player.m_localPlayer;
            if (!player) return;
            if (Input.GetKeyDown(quickStackKey.Value)) foreach (var container in Nearby(player)) QuickStackModule.QuickStack(player, container);
            if (Input.GetKeyDown(storeAllKey.Value) && Nearby(player).FirstOrDefault() is { } nearest) StoreTakeAllModule.StoreAll(player, nearest);
        }

        internal static IEnumerable<Container> Nearby(Player player) => UnityEngine.Object.FindObjectsOfType<Container>()
            .Where(c => c.m_nview && c.m_nview.IsValid() && !c.GetComponentInParent<Player>() && (c.transform.position - player.transform.position).sqrMagnitude <= range.Value * range.Value)
            .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude);

        internal static void Move(Inventory from, ItemDrop.ItemData item, Inventory to)
        {
            if (to.AddItem(item)) from.RemoveItem(item);
            else from.Changed();
        }
    }

    public static class QuickStackModule
    {
        public static bool ShouldQuickStackItem(ItemDrop.ItemData item, Inventory target, int hotbarRow, bool includeHotbar, bool includeEquipped) =>
            (includeEquipped || !item.m_equipped) && (includeHotbar || item.m_gridPos.y != hotbarRow) && target.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name);

        public static void QuickStack(Player player, Container container)
        {
            var inventory = player.GetInventory();
            foreach (var item in inventory.GetAllItems().ToList())
                if (ShouldQuickStackItem(item, container.GetInventory(), 0, QuickStackStorePlugin.includeHotbar.Value, QuickStackStorePlugin.includeEquipped.Value))
                    QuickStackStorePlugin.Move(inventory, item, container.GetInventory());
        }
    }

    public static class StoreTakeAllModule
    {
        public static bool ShouldStoreItem(ItemDrop.ItemData item, Inventory target, int hotbarRow, bool includeHotbar, bool includeEquipped) =>
            (includeEquipped || !item.m_equipped) && (includeHotbar || item.m_gridPos.y != hotbarRow) && target.CanAddItem(item);

        public static void StoreAll(Player player, Container container)
        {
            var inventory = player.GetInventory();
            foreach (var item in inventory.GetAllItems().ToList())
                if (ShouldStoreItem(item, container.GetInventory(), 0, QuickStackStorePlugin.includeHotbar.Value, QuickStackStorePlugin.includeEquipped.Value))
                    QuickStackStorePlugin.Move(inventory, item, container.GetInventory());
        }
    }
}
