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

    internal static ItemDrop.ItemData CraftQualifying(string prefab, Func<Weldero.Visuals.FateVisualStyle, bool> accept = null)
    {
        var inventory = HostWorld.LocalPlayer.GetInventory();
        for (var i = 0; i < 80; i++)
        {
            var item = Craft(prefab);
            var fate = item == null ? null : ItemFate.Read(item);
            var style = Weldero.Visuals.FateVisualStyle.FromFate(fate, item);
            if (style.IsVisible && (accept == null || accept(style))) return item;
            if (item != null) inventory.RemoveItem(item);
        }
        throw new Xunit.Sdk.XunitException("no qualifying " + prefab + " in 80 crafts");
    }

    static string Tree(Transform t, string indent = "")
    {
        var line = indent + t.name + " [" + string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name)) + "]\n";
        for (int i = 0; i < t.childCount; i++) line += Tree(t.GetChild(i), indent + "  ");
        return line;
    }

    [Fact]
    public void Explore()
    {
        var player = HostWorld.LocalPlayer;
        var item = CraftQualifying("SwordIron");
        var fate = ItemFate.Read(item);
        var style = Weldero.Visuals.FateVisualStyle.FromFate(fate, item);
        output.WriteLine($"style {style.Signature} {style.Composition.Name}");
        output.WriteLine("equip " + player.EquipItem(item));
        HostWorld.Frames(30);
        output.WriteLine(Tree(player.transform));
        output.WriteLine(Weldero.Visuals.AuthoredVfxAssets.Diagnostic);
        player.UnequipItem(item);
        HostWorld.Frames(30);
        output.WriteLine(Tree(player.transform));
        player.GetInventory().RemoveItem(item);
    }
}
