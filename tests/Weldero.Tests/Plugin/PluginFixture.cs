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
        HostWorld.Start(Data);
        HostWorld.Frames(10);
    }
}
