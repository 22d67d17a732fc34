// Stand-in for the ItemStacksItemWeights mod (shudnal.ItemStacksItemWeights); not the real mod.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ItemStacksItemWeights
{
    [BepInPlugin("shudnal.ItemStacksItemWeights", "Item Stacks Item Weights", "1.0.0")]
    public class ItemStacksItemWeightsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> stackSizeMultiplier, itemWeightMultiplier;
        Harmony _harmony;

        void Awake()
        {
            stackSizeMultiplier = Config.Bind("Item stacks", "Multiplier", 2f, "Maximum stack size of stackable items is multiplied by this.");
            itemWeightMultiplier = Config.Bind("Item weights", "Multiplier", 0.5f, "Item weight is multiplied by this.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(ItemProcessing)).Patch();
            if (ObjectDB.instance)
                foreach (var prefab in ObjectDB.instance.m_items)
                    if (prefab && prefab.GetComponent<ItemDrop>() is { } drop) ItemProcessing.PatchItem(drop.m_itemData);
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }

    // Every item that enters an inventory gets the configured stack size and weight.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    public static class ItemProcessing
    {
        static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Tuple<int, float>> Original = new();

        static void Prefix(ItemDrop.ItemData item) => PatchItem(item);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PatchItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || ItemStacksItemWeightsPlugin.stackSizeMultiplier == null) return;
            var shared = item.m_shared;
            var original = Original.GetValue(shared, s => Tuple.Create(s.m_maxStackSize, s.m_weight));
            if (original.Item1 > 1) shared.m_maxStackSize = Mathf.Max(1, Mathf.RoundToInt(original.Item1 * ItemStacksItemWeightsPlugin.stackSizeMultiplier.Value));
            shared.m_weight = original.Item2 * ItemStacksItemWeightsPlugin.itemWeightMultiplier.Value;
        }
    }
}
