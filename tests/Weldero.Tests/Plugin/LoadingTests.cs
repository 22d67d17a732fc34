/*
 * Checks, after the shared fixture has loaded the plug-in, that its instance exists, that Harmony
 * has patched the crafting and damage methods among more than a hundred, and that its console
 * command is registered.
 */
using HarmonyLib;
using Weldero.Host;
using Xunit;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class LoadingTests
{
    [Fact]
    public void PluginLoadsAndPatchesTheGame()
    {
        Assert.NotNull(Weldero.Plugin.Current);
        var patched = Harmony.GetAllPatchedMethods().ToList();
        Assert.Contains(patched, m => m.DeclaringType == typeof(InventoryGui) && m.Name == nameof(InventoryGui.DoCrafting));
        Assert.Contains(patched, m => m.DeclaringType == typeof(Character) && m.Name == "ApplyDamage");
        Assert.True(patched.Count > 100);
        Assert.True(Terminal.commands.ContainsKey("weldero"));
    }
}
