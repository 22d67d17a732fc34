// Stand-in for the AzuExtendedPlayerInventory mod (Azumatt.AzuExtendedPlayerInventory); not the real mod.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace AzuEPI
{
    // Adds one equipment row below the player's ordinary rows; its first cells are the equipment slots.
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.4.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        internal static AzuExtendedPlayerInventoryPlugin Instance;

        void Awake() { Instance = this; Update(); }

        void Update()
        {
            if (Player.m_localPlayer) Core.InventoryHandlers.Layout.Extend(Player.m_localPlayer.GetInventory());
        }
    }

    public static class API
    {
        public sealed class EquipmentSlots
        {
            public Func<Player, ItemDrop.ItemData>[] GetItemFuncs { get; init; }
            public Func<ItemDrop.ItemData, bool>[] IsValidFuncs { get; init; }
        }

        internal static readonly (Func<Player, ItemDrop.ItemData> Get, Func<ItemDrop.ItemData, bool> Valid)[] Slots =
        {
            (p => p.m_helmetItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet),
            (p => p.m_chestItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest),
            (p => p.m_legItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs),
            (p => p.m_shoulderItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder),
            (p => p.m_utilityItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility),
            (p => p.m_trinketItem, i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket),
        };

        public static EquipmentSlots GetEquipmentSlots()
        {
            var live = AzuExtendedPlayerInventoryPlugin.Instance ? Slots : [];
            return new EquipmentSlots { GetItemFuncs = live.Select(s => s.Get).ToArray(), IsValidFuncs = live.Select(s => s.Valid).ToArray() };
        }

        public static bool TryGetSlotIndexAtGridPos(Inventory inventory, Vector2i pos, out int index)
        {
            index = Core.InventoryHandlers.Layout.Rows.TryGetValue(inventory, out var row) && pos.y == row.Value && pos.x >= 0 && pos.x < Slots.Length ? pos.x : -1;
            return index >= 0;
        }

        public static bool SlotValidates(int index, ItemDrop.ItemData item) => index >= 0 && index < Slots.Length && item != null && Slots[index].Valid(item);
    }
}

namespace AzuEPI.Core.InventoryHandlers
{
    public static class Layout
    {
        // Inventory -> index of the equipment row this mod added to it.
        internal static readonly ConditionalWeakTable<Inventory, StrongBox<int>> Rows = new();

        internal static void Extend(Inventory inventory)
        {
            if (inventory == null || Rows.TryGetValue(inventory, out _)) return;
            Rows.Add(inventory, new StrongBox<int>(inventory.m_height));
            inventory.m_height++;
            inventory.Changed();
        }

        public static int NormalRows(Inventory inventory) => Rows.TryGetValue(inventory, out var row) ? row.Value : inventory.GetHeight();
    }

    public static class InventoryExtensions
    {
        public static bool ShouldProtectInventorySlots(Inventory inventory) => Layout.Rows.TryGetValue(inventory, out _);

        // Cells of the equipment row that hold no slot are hidden.
        public static bool IsHiddenCell(Inventory inventory, int x, int y) =>
            Layout.Rows.TryGetValue(inventory, out var row) && y == row.Value && x >= API.Slots.Length;
    }
}

namespace AzuEPI.Game.Panels.Stats
{
    // The character stats panel shown beside the inventory; it scrolls its rows.
    public static class StatsPanelController
    {
        static ScrollRect s_scroll;
        public static Player ViewedPlayer;

        public static ScrollRect GetScrollRect()
        {
            if (!AzuExtendedPlayerInventoryPlugin.Instance || !InventoryGui.instance) return null;
            if (s_scroll && s_scroll.transform.parent == InventoryGui.instance.transform) return s_scroll;
            var panel = new GameObject("AzuEPI_StatsPanel", typeof(RectTransform));
            panel.transform.SetParent(InventoryGui.instance.transform, false);
            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.transform.SetParent(panel.transform, false);
            s_scroll = panel.AddComponent<ScrollRect>();
            s_scroll.content = (RectTransform)content.transform;
            return s_scroll;
        }

        public static bool IsViewingRemotePlayer() => ViewedPlayer && ViewedPlayer != Player.m_localPlayer;
    }
}
