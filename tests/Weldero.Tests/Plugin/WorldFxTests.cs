using UnityEngine;
using Weldero.Host;
using Weldero.Items;
using Xunit;
using Xunit.Abstractions;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class WorldFxTests
{
    readonly ITestOutputHelper output;
    public WorldFxTests(ITestOutputHelper output) => this.output = output;

    internal static ItemDrop.ItemData Craft(string prefab)
    {
        var player = HostWorld.LocalPlayer;
        var gui = InventoryGui.instance ? InventoryGui.instance : new GameObject("InventoryGui").AddComponent<InventoryGui>();
        if (!InventoryGui.IsVisible()) gui.Show(null);
        var before = player.GetInventory().GetAllItems().ToList();
        gui.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab);
        gui.m_craftUpgradeItem = null;
        player.m_noPlacementCost = true;
        try
        {
            gui.DoCrafting(player);
            for (var i = 0; i < 200; i++)
            {
                HostWorld.Frames();
                var made = player.GetInventory().GetAllItems().Except(before).FirstOrDefault(x => x.m_dropPrefab && x.m_dropPrefab.name == prefab);
                if (made != null && ItemFate.Read(made) != null) return made;
            }
        }
        finally { player.m_noPlacementCost = false; }
        return player.GetInventory().GetAllItems().Except(before).FirstOrDefault();
    }

    [Fact]
    public void Explore()
    {
        for (int k = 0; k < 5; k++)
        {
            var item = Craft("SwordIron");
            output.WriteLine(item == null ? "null" : item.m_shared.m_name + " " + string.Join(",", item.m_customData.Keys));
            var fate = item == null ? null : ItemFate.Read(item);
            if (fate != null)
            {
                output.WriteLine($"rank {fate.Rank} seed {fate.CosmeticSeed} perks {string.Join(";", fate.Perks.Select(p => p.Id + ":" + string.Join("/", p.QualityScores?.Select(q => q.Key + "=" + q.Value) ?? Array.Empty<string>())))}");
                var style = Weldero.Visuals.FateVisualStyle.FromFate(fate, item);
                output.WriteLine($"style {style.Signature} visible {style.IsVisible}");
            }
            output.WriteLine(string.Join(" | ", MessageHud.instance ? "" : ""));
        }
    }
}
