using Weldero.Core;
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
