/*
 * Checks how the plug-in loads, applies and refuses gameplay settings, and how its console command
 * answers, all against the one shared host world of the fixture. Every test reads or replaces the
 * process-wide Weldero.Plugin.Settings and Generator, so each one that changes them applies the
 * defaults again or restores the file before it ends. The "Plugin" collection keeps these tests
 * from running in parallel with the other plug-in tests that use the same world. Edits are made on
 * a JObject parsed from Defaults(), so each case differs from the shipped configuration in only
 * the field it names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Weldero.Core;
using Weldero.Host;
using Xunit;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class ConfigurationAndCommandTests(PluginFixture world)
{
    /// <summary>
    /// Serialises a fresh GameplayConfig whose perks come from Registry.CreateDefault(true).
    /// Applying this text unchanged is how tests return to the defaults, for example
    /// MovementSpeedPercent back to 65.
    /// </summary>
    static string Defaults() => JsonConvert.SerializeObject(new GameplayConfig { Perks = Registry.CreateDefault(true) });

    [Fact]
    public void StartBindsConfigAndUpgradesTheUntouchedOlderDefault()
    {
        // The BepInEx .cfg file named after PluginGuid, which the plug-in's start wrote under the
        // fixture's data folder.
        var cfg = File.ReadAllText(Path.Combine(world.Data, "BepInEx", "config", Weldero.Plugin.PluginGuid + ".cfg"));
        Assert.Contains("[Visuals]", cfg);
        Assert.Contains("Intensity = 0.8", cfg);
        // Upgrading the untouched older default is expected to leave exactly one backup of the
        // 0.5.3 file beside the gameplay settings.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(world.SettingsPath)!, "gameplay.json.0.5.3.*.bak"));
        // Running the upgrade again over the file now on disk should report it as already 0.5.4.
        Assert.True(GameplayConfigUpgrade.UpgradeUntouchedDefaults(File.ReadAllText(world.SettingsPath)).FromVersion == "0.5.4");
        Assert.NotNull(Weldero.Plugin.Generator);
        Assert.Equal(1, Weldero.Plugin.Settings.PerkPlacementVersion);

        var config = Weldero.Plugin.Current.Config;
        // Changes only the Intensity line on disk and reloads it. One frame lets the visuals pick
        // up the new value, which is then compared to three decimal places.
        File.WriteAllText(config.ConfigFilePath, cfg.Replace("Intensity = 0.8", "Intensity = 0.3"));
        config.Reload();
        HostWorld.Frames();
        Assert.Equal(0.3f, Weldero.Visuals.FateVisuals.Intensity, 3);
        // Puts the original text back and reloads it, so later tests see 0.8 again.
        File.WriteAllText(config.ConfigFilePath, cfg);
        config.Reload();
    }

    [Fact]
    public void CustomisedFileIsAppliedAndABrokenOneLeavesTheSettings()
    {
        var custom = JObject.Parse(Defaults());
        custom["Limits"]["MovementSpeedPercent"] = 40;
        Weldero.Plugin.ApplyConfiguration(custom.ToString());
        Assert.Equal(40, Weldero.Plugin.Settings.Limits.MovementSpeedPercent);
        var generator = Weldero.Plugin.Generator;
        // Malformed JSON must throw, and the generator must stay the very same instance: a failed
        // apply replaces nothing.
        Assert.ThrowsAny<Exception>(() => Weldero.Plugin.ApplyConfiguration("{\"Perks\": [ }"));
        Assert.Same(generator, Weldero.Plugin.Generator);
        Weldero.Plugin.ApplyConfiguration(Defaults());
        Assert.Equal(65, Weldero.Plugin.Settings.Limits.MovementSpeedPercent);
    }

    [Fact]
    public void ANewServerSessionAppliesTheStartupFileAgain()
    {
        var custom = JObject.Parse(Defaults());
        custom["Limits"]["MovementSpeedPercent"] = 40;
        Weldero.Plugin.ApplyConfiguration(custom.ToString());
        // A new ZNet component stands for the next server session. After a frame the startup file
        // is applied again, so the 40 set above is back to the default 65.
        var world = ZNet.instance;
        var session = new GameObject("NextSession").AddComponent<ZNet>();
        try
        {
            HostWorld.Frames();
            Assert.Equal(65, Weldero.Plugin.Settings.Limits.MovementSpeedPercent);
        }
        finally
        {
            UnityEngine.Object.Destroy(session.gameObject);
            // Points the ZNet, ZDOMan and ZRoutedRpc singletons back at the earlier session's
            // objects, so later tests run against the original world.
            ZNet.instance = world; ZDOMan.instance = world.m_zdoMan; ZRoutedRpc.instance = world.m_routedRpc;
            HostWorld.Frames();
        }
    }

    [Theory]
    [InlineData("Class", "A perk's execution class cannot be changed")]
    [InlineData("Effect", "Unsupported effect ID or definition version")]
    [InlineData("Parameter", "Effect parameters cannot be renamed or removed")]
    [InlineData("Bound", "Parameter outside supported safety bounds")]
    [InlineData("Unit", "Parameter units/direction are execution contracts")]
    [InlineData("Exclusion", "Required compatibility or exclusion rule removed")]
    [InlineData("Override", "Unknown item override category")]
    public void TrustedDefinitionChecksRejectAChangedPerk(string change, string reason)
    {
        var config = JObject.Parse(Defaults());
        // Picks the first perk that has both an exclusion group and a parameter, so every change
        // below has something to alter.
        var perk = (JObject)config["Perks"].First(p => ((JArray)p["ExclusionGroups"]).Count > 0 && ((JArray)p["Parameters"]).Count > 0);
        var parameter = (JObject)perk["Parameters"][0];
        switch (change)
        {
            // Flips the execution class: 0 becomes 1 and any other value becomes 0.
            case "Class": perk["Class"] = perk["Class"].Value<int>() == 0 ? 1 : 0; break;
            case "Effect": perk["DefinitionVersion"] = 99; break;
            case "Parameter": parameter["Id"] = "renamed"; break;
            case "Bound": parameter["Max"] = 5000000; break;
            case "Unit": parameter["HigherIsBetter"] = !parameter["HigherIsBetter"].Value<bool>(); break;
            case "Exclusion": perk["ExclusionGroups"] = new JArray(); break;
            case "Override": config["ItemOverrides"] = JArray.FromObject(new[] { new ItemOverride { Prefab = "X", Category = "nonsense" } }); break;
        }
        var before = Weldero.Plugin.Settings;
        var error = Assert.ThrowsAny<Exception>(() => Weldero.Plugin.ApplyConfiguration(config.ToString()));
        Assert.Contains(reason, error.Message);
        // The rejected configuration must leave the same Settings object in place, not a partly
        // applied copy.
        Assert.Same(before, Weldero.Plugin.Settings);
    }

    [Fact]
    public void AnInvalidFileReadAtTheStart_IsNamedByStatusAndTopLeftEveryThirtySeconds_AndTheDefaultsStay()
    {
        var valid = File.ReadAllText(world.SettingsPath);
        var settings = Weldero.Plugin.Settings;
        var hud = MessageHud.instance;
        // Gathers the top-left HUD text and the queued messages, drops empty ones, then clears
        // both. Each call therefore returns only what appeared since the previous call.
        string[] Shown() { var shown = hud.m_msgQeue.Select(m => m.m_text).Prepend(hud.m_messageText.text).Where(t => t.Length > 0).ToArray(); hud.m_messageText.text = ""; hud.m_msgQeue.Clear(); return shown; }
        Shown();
        // The plug-in loaded again, as at a start, over a gameplay file with a syntax error.
        File.WriteAllText(world.SettingsPath, "{\"Perks\": [ }");
        // Stops the plug-in and loads it again, as at a game start, so the broken file is read by
        // the startup path.
        HostWorld.Stop();
        HostWorld.LoadPlugin();
        try
        {
            HostWorld.Frames(1);
            // Exactly one message is expected, and it must name the broken Perks section. The
            // status command's first line must repeat it.
            var problem = Assert.Single(Shown());
            Assert.Contains("Perks", problem);
            Assert.Contains(problem, HostWorld.Command("weldero status")[0]);
            Assert.Same(settings, Weldero.Plugin.Settings);
            Assert.Equal("All configured and currently loaded craftable equipment pools validate.", HostWorld.Command("weldero validate").Last());
            Shown();
            // 29 seconds' worth of frames at 60 per second: the problem must not be shown again
            // yet. Two more seconds cross the thirty-second mark, and the same text appears once
            // more.
            HostWorld.Frames(60 * 29);
            Assert.Empty(Shown());
            HostWorld.Frames(60 * 2);
            Assert.Equal(problem, Assert.Single(Shown()));
        }
        finally
        {
            // Restores the valid file and restarts the plug-in. Ten frames let it settle before
            // the next test.
            File.WriteAllText(world.SettingsPath, valid);
            HostWorld.Stop();
            HostWorld.LoadPlugin();
            HostWorld.Frames(10);
        }
    }

    [Fact]
    public void WelderoCommandAnswersEachSubCommand()
    {
        Assert.StartsWith("Weldero 0.5.4; authority ready=True; definitions=", HostWorld.Command("weldero status")[0]);
        // The simulate histogram is expected to have a "Default: " line counted out of the
        // requested 2000 rolls.
        var histogram = HostWorld.Command("weldero simulate 2000");
        Assert.Contains(histogram, l => l.StartsWith("Default: ") && l.Contains("/2000 = "));
        // A count that is not a number falls back to 10000 rolls, and 0 is raised to 1.
        Assert.Contains(HostWorld.Command("weldero simulate lots"), l => l.Contains("/10000 = "));
        Assert.Contains(HostWorld.Command("weldero simulate 0"), l => l.Contains("/1 = "));
        Assert.StartsWith("Use weldero status", HostWorld.Command("weldero bogus").Last());
        Assert.Equal("All configured and currently loaded craftable equipment pools validate.", HostWorld.Command("weldero validate").Last());
        Assert.Equal("Hover equipment in an inventory or equip it first.", HostWorld.Command("weldero inspect").Last());
        Assert.Contains("guide", HostWorld.Command("weldero welcome").Last());
        Assert.Contains("Fate forge", HostWorld.Command("weldero forge").Last());
    }
}
