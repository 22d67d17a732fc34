// Stand-in for the ExtraSlots mod (shudnal.ExtraSlots); not the real mod.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace ExtraSlots
{
    // Adds one slot row below the player's rows; its first cells are extra utility slots whose items are worn.
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlotsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> extraUtilitySlotsAmount;

        void Awake()
        {
            extraUtilitySlotsAmount = Config.Bind("Extra utility slots", "Amount", 2, "Number of extra utility slots.");
            Update();
        }

        void Update()
        {
            var inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            if (inventory == null || API.Rows.TryGetValue(inventory, out _)) return;
            API.Rows.Add(inventory, new StrongBox<int>(inventory.m_height));
            API.InventoryHeightPlayer = inventory.m_height;
            inventory.m_height++;
            inventory.Changed();
        }
    }

    public static class API
    {
        internal static readonly ConditionalWeakTable<Inventory, StrongBox<int>> Rows = new();
        // Rows of the player's inventory above the slot row; the game's 4 until the row is added.
        internal static int InventoryHeightPlayer = 4;

        public static int GetInventoryHeightPlayer() => InventoryHeightPlayer;
    }

    public static class ExtraUtilitySlots
    {
        public static List<ItemDrop.ItemData> GetEquippedItems(Humanoid human)
        {
            var inventory = human ? human.GetInventory() : null;
            if (inventory == null || ExtraSlotsPlugin.extraUtilitySlotsAmount == null || !API.Rows.TryGetValue(inventory, out var row)) return new();
            return inventory.GetAllItems().Where(item => item.m_gridPos.y == row.Value && item.m_gridPos.x < ExtraSlotsPlugin.extraUtilitySlotsAmount.Value
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility).ToList();
        }
    }
}
