// Stand-in for the AzuAntiArthriticCrafting mod (Azumatt.AzuAntiArthriticCrafting); not the real mod.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuAntiArthriticCrafting
{
    [BepInPlugin("Azumatt.AzuAntiArthriticCrafting", "AzuAntiArthriticCrafting", "1.1.0")]
    public class AzuAntiArthriticCraftingPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> MaxSequentialBonus;
        Harmony _harmony;

        void Awake()
        {
            MaxSequentialBonus = Config.Bind("1 - General", "Max Sequential Bonus", 3, "Largest bonus that crafting the same recipe in a row builds up to.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(Patches.SequentialSkillBonus)).Patch();
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}

namespace AzuAntiArthriticCrafting.Patches
{
    // Each craft of the same recipe in a row raises the bonus by one, up to the configured maximum:
    // stackable output gets that many extra items, other output that many quality levels.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    public static class SequentialSkillBonus
    {
        public sealed class Before { public Recipe Recipe; public int Count; public HashSet<ItemDrop.ItemData> Items; }
        static Recipe s_last;
        static int s_streak;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(InventoryGui __instance, Player player, out Before __state)
        {
            __state = null;
            var recipe = __instance.m_craftRecipe;
            if (!recipe || !recipe.m_item || !player || __instance.m_craftUpgradeItem != null) return;
            var inventory = player.GetInventory();
            __state = new Before { Recipe = recipe, Count = inventory.CountItems(recipe.m_item.m_itemData.m_shared.m_name), Items = new(inventory.GetAllItems()) };
        }

        // The InventoryGui comes first, as patches on this method bind it by position (__0).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(InventoryGui __instance, Player player, Before __state)
        {
            if (__state == null) return;
            var inventory = player.GetInventory();
            var output = __state.Recipe.m_item.m_itemData;
            if (inventory.CountItems(output.m_shared.m_name) <= __state.Count) return;
            s_streak = s_last == __state.Recipe ? s_streak + 1 : 1;
            s_last = __state.Recipe;
            int bonus = Mathf.Min(s_streak, Mathf.Max(0, AzuAntiArthriticCraftingPlugin.MaxSequentialBonus.Value));
            if (bonus == 0) return;
            if (output.m_shared.m_maxStackSize > 1)
            {
                inventory.AddItem(__state.Recipe.m_item.gameObject.name, bonus, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1));
                return;
            }
            foreach (var item in inventory.GetAllItems().Where(i => !__state.Items.Contains(i) && i.m_shared.m_name == output.m_shared.m_name))
                item.m_quality = Mathf.Min(item.m_quality + bonus, Mathf.Max(item.m_quality, item.m_shared.m_maxQuality));
            inventory.Changed();
        }
    }
}
