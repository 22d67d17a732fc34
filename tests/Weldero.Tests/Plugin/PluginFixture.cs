using Weldero.Core;
using Weldero.Items;
using Weldero.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weldero.Tests.Plugin;

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

/// <summary>
/// Loads the plug-in once, through the host's own loading code, into a world whose gameplay file
/// is an untouched older default (so the start also runs the upgrade).
/// </summary>
public sealed class PluginFixture
{
    public string Data { get; } = Directory.CreateTempSubdirectory("weldero-host").FullName;
    public string SettingsPath => Path.Combine(Data, "BepInEx", "config", "Weldero", "gameplay.json");

    public PluginFixture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, GameplayConfigUpgrade.FrozenDefaultJson("0.4.4"));
        // The plug-in looks MyDirtyHoe and AzuAreaRepair up once, as it loads, so they are there
        // from the start. Left on they would change every test's terrain brushes and repairs: area
        // repair is turned off in its own config, and MyDirtyHoe is taken out again (the plug-in
        // checks for its patches on each use); InteropTests turn each on for their own run.
        HostWorld.Start(Data, "MagicMike.MyDirtyHoe", "Azumatt.AzuAreaRepair");
        AzuAreaRepair.AzuAreaRepairPlugin.EnableAreaRepair.Value = AzuAreaRepair.AzuAreaRepairPlugin.Toggle.Off;
        Weldero.StandIn.Mods.ModRegistry.Unregister("MagicMike.MyDirtyHoe");
        HostWorld.Frames(10);
    }
}

/// <summary>Crafting through the game's inventory window, and the perks a test gives what it crafted.</summary>
static class Crafting
{
    public static Recipe Recipe(string item) => ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + item);

    public static InventoryGui Gui()
    {
        if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        return InventoryGui.instance;
    }

    /// <summary>
    /// Presses Craft, lets the game's timer run out and returns the crafted item; the window is
    /// closed again when the craft opened it.
    /// </summary>
    public static ItemDrop.ItemData Craft(string item)
    {
        var before = HostWorld.LocalPlayer.GetInventory().GetAllItems().Select(i => (i, i.m_stack)).ToList();
        var open = InventoryGui.IsVisible();
        var gui = Gui();
        gui.SetRecipe(Recipe(item));
        gui.OnCraftPressed();
        HostWorld.Frames(130);
        if (!open) gui.Hide();
        return HostWorld.LocalPlayer.GetInventory().GetAllItems()
            .Single(i => Utils.GetPrefabName(i.m_dropPrefab) == item && !before.Contains((i, i.m_stack)));
    }

    internal static readonly Dictionary<string, PerkDefinition> Definitions = Registry.CreateDefault(true).ToDictionary(x => x.Id);

    /// <summary>
    /// Puts exactly these perks, at these amounts (every other parameter at its minimum), into the
    /// item's Fateprint and has the authority sign it again (ItemFate.Write → NetworkAuthority.Sign),
    /// as a reforge does.
    /// </summary>
    public static ItemDrop.ItemData Perks(ItemDrop.ItemData item, params (string Id, double Amount)[] perks)
    {
        var fate = ItemFate.Read(item);
        fate.Perks = perks.Select(p =>
        {
            var d = Definitions[p.Id];
            var values = d.Parameters.ToDictionary(x => x.Id, x => x.Id == "amount" ? p.Amount : x.Min);
            return new RolledPerk { Id = p.Id, DefinitionVersion = d.DefinitionVersion, Values = values, QualityScores = values.ToDictionary(x => x.Key, _ => 5000) };
        }).ToList();
        fate.Odds = null;
        fate.Rank = perks.Length;
        fate.RarityId = Defaults.Rarities().First(r => r.Rank == perks.Length).Id;
        ItemFate.Write(item, fate);
        return item;
    }

    /// <summary>Ends the player's perk cooldowns (kept in the player's custom data).</summary>
    public static void ClearCooldowns()
    {
        var data = HostWorld.LocalPlayer.m_customData;
        foreach (var key in data.Keys.Where(k => k.StartsWith("Weldero.Cooldown.")).ToList()) data.Remove(key);
    }
}
