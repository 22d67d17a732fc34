/*
 * Runs the mod's plugin lifecycle. Awake binds the client preferences, then loads, upgrades and
 * applies the gameplay JSON. It then starts the networking, crafting and forge services, installs
 * the Harmony hooks and registers the console command. Update pushes the preference values into
 * static UI, visual and audio switches each frame and ticks every service. ApplyConfiguration is
 * the one path that replaces the shared Settings and Generator, and it swaps them only after every
 * check passes. OnDestroy shuts the subsystems down, unhooks events and patches, and clears
 * Current last.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using Newtonsoft.Json;
using Weldero.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Weldero
{
    // Soft dependencies only order loading when those plugins are present; the Jotunn dependency
    // is required, and the network attribute makes Jotunn reject peers whose copy of this mod
    // differs down to the patch version.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("Azumatt.AzuAreaRepair", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MagicMike.MyDirtyHoe", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.BuildCameraCHE", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuWorkbenchTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAutoStore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rossdwest.itemdrawers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ItemStacksItemWeights", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.ImpactfulSkills", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.0")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Also used as the Harmony instance id, so OnDestroy's UnpatchAll removes exactly the
        // patches this plugin installed.
        public const string PluginGuid = "peltafen.weldero";
        public const string PluginName = "Weldero — Fate at the Forge";
        public const string PluginVersion = "0.5.4";
        // Set first in Awake and cleared last in OnDestroy; the static Log helpers write nothing
        // while it is null.
        public static Plugin Current { get; private set; }
        private Harmony _harmony;
        private UI.NornPresentation _presentation;
        private ConfigEntry<float> _intensity;
        private ConfigEntry<bool> _trails, _particles, _reduced, _crafter;
        private ConfigEntry<bool> _inventoryAnimation;
        private ConfigEntry<bool> _sounds;
        private ConfigEntry<bool> _dropSounds;
        private ConfigEntry<bool> _perkAnimation, _scoreBadges, _scoreAnimation, _perkCounts;
        private ConfigEntry<float> _soundVolume;
        private ConfigEntry<bool> _equipmentSounds;
        private ConfigEntry<float> _equipmentSoundVolume;
        // Starts as the built-in defaults so Registry has definitions before any JSON is applied;
        // only a fully validated ApplyConfiguration replaces it.
        public static GameplayConfig Settings { get; private set; } = new GameplayConfig { Perks = Core.Registry.CreateDefault(true) };
        public static IReadOnlyList<PerkDefinition> Registry => Settings.Perks;
        // Stays null until a configuration applies successfully, which is why the validate command
        // checks it before use.
        public static FateGenerator Generator { get; private set; } = null;
        // An empty string means no problem; a non-empty value is shown to the local player in
        // Update and appended to the status command output.
        public static string ConfigurationProblem { get; private set; } = "";
        public static string SettingsPath => Path.Combine(Paths.ConfigPath, "Weldero", "gameplay.json");
        // The parent of the BepInEx config folder, so the journal and backup folders sit beside
        // the config tree; only the legacy journal path lies inside it.
        private static string DataRoot => Path.GetDirectoryName(Path.GetFullPath(Paths.ConfigPath));
        public static string JournalDirectory => Path.Combine(DataRoot, "WelderoData", "authority");
        public static string AuthorityBackupDirectory => Path.Combine(DataRoot, "WelderoBackups", "authority");
        public static string LegacyJournalDirectory => Path.Combine(Paths.ConfigPath, "Weldero", "authority");
        // No type names are honoured from the file, nesting is capped at 32 levels, and an unknown
        // property fails deserialization instead of being silently ignored.
        private static readonly JsonSerializerSettings JsonSettings = new()
        { TypeNameHandling = TypeNameHandling.None, MaxDepth = 32, MissingMemberHandling = MissingMemberHandling.Error };
        // The gameplay JSON as read, or as upgraded, at startup; Update applies it again whenever
        // this process starts hosting a new session.
        private string _startupConfig = "";
        // Remembers the last seen ZNet instance so Update can notice a session starting or ending.
        private ZNet _session;
        private float _nextDiagnostics;
        private void Awake()
        {
            Current = this;
            // These entries live in the BepInEx config file; Update copies their values out every
            // frame, so edits take effect without restarting.
            _intensity = Config.Bind("Visuals", "Intensity", .8f,
                new ConfigDescription("Client-only intensity for elemental weapon and armor effects on every equipment rank. Perks with at least 25.00% quality qualify; saved perk quality and amount determine each effect's strength. Zero hides world effects.", new AcceptableValueRange<float>(0f, 1f)));
            _trails = Config.Bind("Visuals", "Trails", true, "Allow short world-space ember, frost and lightning accent trails. Disabling keeps accents attached to equipment; teleports and hidden equipment clear old particles.");
            _particles = Config.Bind("Visuals", "Particles", true, "Show authored surfaces and motion on equipment with qualifying perks (25.00% PQS or higher), independent of rarity. The two strongest visual families define the effect. Disabling hides all added world effects; inventory icons are unchanged.");
            _reduced = Config.Bind("Visuals", "ReducedEffects", false, "Use fewer, slower elemental particles and disable activation pulses, UI shaking, animated perk-name mist and rolling effects. Static perk colours remain visible; forge results appear immediately.");
            _crafter = Config.Bind("Interface", "ShowCrafter", true, "Show the saved original crafter in F6 details. Compact tooltips retain Valheim's own crafter line without adding a duplicate.");
            _inventoryAnimation = Config.Bind("Interface", "AnimatedRarityBackgrounds", true, "Smooth rarity transitions on native item-slot backgrounds during a forge reveal. Native transparency is preserved. Independent of Gear Score badge animation.");
            _scoreBadges = Config.Bind("Interface", "ShowGearScoreBadges", true, "Show a compact framed Gear Score with up to two decimal places on inventory and quickslot equipment icons. Native hotkeys, quality and durability remain visible. No badges on materials, food, drag cursors or the forge socket.");
            _perkCounts = Config.Bind("Interface", "ShowPerkCounts", true, "Show a small signed perk count in rarity colour above the Gear Score on inventory and quickslot equipment icons. Independent of ShowGearScoreBadges. The forge socket shows only the revealed count; Default, untrusted items and drag cursors have no count.");
            _scoreAnimation = Config.Bind("Interface", "AnimatedGearScoreBadges", true,
                "Gently animate high-score icon light (500/750/1000) and the distinct Transcendent glints. Disable for static badges and light. ReducedEffects also disables this motion.");
            _perkAnimation = Config.Bind("Interface", "AnimatedPerkNames", true, "Show slow, subtle element-coloured mist behind perk names above 50.00% saved PQS. Name colour always blends from white at 0.00% to full element colour at 50.00%. This setting and ReducedEffects disable the mist, without changing the static colour or perk values.");
            _sounds = Config.Bind("Audio", "RaritySounds", true, "Play original rarity-tier chimes on a newly revealed Fateprint.");
            _dropSounds = Config.Bind("Audio", "GroundDropSounds", true, "Play a positional rarity sound when rolled equipment is actually dropped. Loading stored ground items is silent.");
            _soundVolume = Config.Bind("Audio", "Volume", .45f, new ConfigDescription("Rarity sound volume, also respecting the game's audio mixer.", new AcceptableValueRange<float>(0f, 1f)));
            _equipmentSounds = Config.Bind("Audio", "EquipmentSounds", true,
                "Add matching spatial swing and impact accents for weapons with qualifying perk VFX. Original weapon sounds remain. Independent of rarity sounds.");
            _equipmentSoundVolume = Config.Bind("Audio", "EquipmentVolume", .35f,
                new ConfigDescription("Volume of additional perk weapon sounds, respecting Valheim's SFX mixer. Zero mutes these accents.", new AcceptableValueRange<float>(0f, 1f)));
            // The Weldero folder has to exist before the default file can be written below.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            try
            {
                // On first run the current default Settings are written out, so the read that
                // follows always finds a file.
                if (!File.Exists(SettingsPath))
                    File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
                _startupConfig = File.ReadAllText(SettingsPath);
                var upgraded = GameplayConfigUpgrade.UpgradeUntouchedDefaults(_startupConfig);
                if (upgraded.Upgraded)
                {
                    string replacement = SettingsPath + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                    string backup = SettingsPath + "." + upgraded.FromVersion + "." + System.DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
                    // The upgraded text goes to a uniquely named temp file first; File.Replace
                    // then swaps it in and keeps the old file as a backup named after the previous
                    // version and a UTC timestamp, so a failed write leaves the original
                    // untouched.
                    File.WriteAllText(replacement, upgraded.Json);
                    File.Replace(replacement, SettingsPath, backup);
                    _startupConfig = upgraded.Json;
                    Logger.LogInfo(upgraded.Diagnostic + " Backup: " + backup);
                }
                else if (upgraded.FromVersion.Length == 0) Logger.LogInfo(upgraded.Diagnostic);
                // Any failure here is caught below; Settings then keeps the defaults, Generator
                // stays null, and the message is shown in game.
                ApplyConfiguration(_startupConfig);
            }
            catch (Exception ex)
            { ConfigurationProblem = "Invalid Weldero gameplay configuration: " + ex.Message; LogError(ConfigurationProblem); }
            // The authority receives a getter for the live Settings and ApplyConfiguration itself
            // as a callback that can apply JSON text.
            Networking.NetworkAuthority.Initialize(PluginVersion, JournalDirectory,
                () => Settings, ApplyConfiguration, LogWarning, AuthorityBackupDirectory, LegacyJournalDirectory);
            // When crafting finishes, the item is revealed and the local player's effects are
            // invalidated so the new equipment is picked up.
            Crafting.CraftingService.Initialize(item => { UI.FateUi.Reveal(item);
                if (Player.m_localPlayer) Effects.EffectRuntime.Invalidate(Player.m_localPlayer);});
            Forging.ForgeService.Initialize();
            // Unsubscribed in OnDestroy before the patches are removed.
            Effects.EffectRuntime.Activated += Visuals.FateVisuals.Activate;
            _harmony = new Harmony(PluginGuid);
            try
            {
                // Hook failures record a problem and then rethrow, so BepInEx sees the plugin fail
                // instead of running half-patched.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Compatibility.InventoryCompatibility.Install(_harmony,
                    message => LogInfo(message));
                Effects.ToolModInterop.Install(_harmony);
            }
            catch (Exception ex) { ConfigurationProblem = "Weldero game hooks did not initialize: " + ex.Message; LogError(ex.ToString()); throw; }
            RegisterCommands();
            // Created after the hooks and commands; Update and the console subcommands treat a
            // missing presentation as closed.
            _presentation = new UI.NornPresentation(Config);
            UI.ForgeController.Configure(Config);
            Logger.LogInfo("Weldero — Fate at the Forge " + PluginVersion + ". Tested: Valheim 1.0.16, BepInEx 5.4.23.5, Jotunn 2.30.2. Inventory: Fate forge; F6 Fateprint; F9 damage ledger.");
        }

        // Checks are layered: size cap, strict deserialization, placement version, the general
        // validator, and then a comparison of each perk against the built-in defaults. Problems
        // are collected and thrown as one message, and the shared state changes only at the end,
        // so a failure leaves the previous Settings and Generator in place.
        public static void ApplyConfiguration(string json)
        {
            // Measured in string characters; 2097152 is 2 × 1024 × 1024.
            if (json.Length > 2097152) throw new System.IO.InvalidDataException("Gameplay configuration exceeds 2 MiB.");
            var decoded = JsonConvert.DeserializeObject<GameplayConfig>(json, JsonSettings)
                ?? throw new InvalidDataException("Missing configuration object.");
            if (decoded.PerkPlacementVersion < 0 || decoded.PerkPlacementVersion > 1)
                throw new InvalidDataException("Unsupported perk placement policy version.");
            // Versions 0 and 1 are both accepted and stored as 1.
            decoded.PerkPlacementVersion = 1;
            var problems = ConfigurationValidator.Validate(decoded, Core.Registry.ValidationProfiles(), true);
            if (problems.Count > 0) throw new InvalidDataException(string.Join("\n", problems));
            // Built fresh for each call; ordinal ids make the lookup case-sensitive.
            var defaults = Core.Registry.CreateDefault(true).ToDictionary(d => d.Id, StringComparer.Ordinal);
            foreach (var perk in decoded.Perks)
            {
                // A perk must match a default by id, effect and definition version; otherwise the
                // remaining checks are skipped for it.
                if (!defaults.TryGetValue(perk.Id, out var trusted) || perk.Effect != trusted.Effect || perk.DefinitionVersion != trusted.DefinitionVersion) { problems.Add("Unsupported effect ID or definition version: " + perk.Id); continue; }
                // Both id lists are sorted before comparing, so only order may differ: trusted [a,
                // b] with configured [b, a] passes, while [a] or [a, c] fails.
                if (!perk.Parameters.Select(p => p.Id).OrderBy(x => x).SequenceEqual(trusted.Parameters.Select(p => p.Id).OrderBy(x => x)))
                    problems.Add("Effect parameters cannot be renamed or removed: " + perk.Id);
                if (perk.Class != trusted.Class) problems.Add("A perk's execution class cannot be changed: " + perk.Id);
                foreach (var p in perk.Parameters)
                {
                    var old = trusted.Parameters.FirstOrDefault(x => x.Id == p.Id);
                    // Min may never be negative, and Max is capped by unit: 86400 for "s", 32 for
                    // "m", 3000 for "%", 1000 otherwise. For example, a "%" parameter with Max
                    // 3500 fails.
                    if (p.Min < 0 || p.Max > (p.Unit == "s" ? 86400 : p.Unit == "m" ? 32 : p.Unit == "%" ? 3000 : 1000)) problems.Add("Parameter outside supported safety bounds: " + perk.Id + "." + p.Id);
                    if (old is not null && (p.Unit != old.Unit || p.HigherIsBetter != old.HigherIsBetter)) problems.Add("Parameter units/direction are execution contracts: " + perk.Id + "." + p.Id);
                    // Any parameter named chance, and every parameter of the three named perks, is
                    // capped at 100; every parameter of eternal_temper is capped at 99.
                    if (((p.Id == "chance" || perk.Id == "aegirs_favor" || perk.Id == "bait_keeper" || perk.Id == "hooked_fortune") && p.Max > 100) || (perk.Id == "eternal_temper" && p.Max > 99)) problems.Add("Trigger chance exceeds the fixed safety limit: " + perk.Id);
                }
                // Except yields trusted entries absent from the configured perk, so adding
                // exclusions or incompatibilities is allowed but removing one fails.
                if (PerkEligibility.HasMissingExecutionCapabilities(trusted, perk) || trusted.ExcludedNativeEffects.Except(perk.ExcludedNativeEffects).Any() || trusted.ExclusionGroups.Except(perk.ExclusionGroups).Any() || trusted.IncompatibleIds.Except(perk.IncompatibleIds).Any())
                    problems.Add("Required compatibility or exclusion rule removed: " + perk.Id);
                if (PerkEligibility.HasUnsupportedCategoryExpansion(trusted, perk))
                    problems.Add("Unsupported category expansion: " + perk.Id);
            }
            // Disabled overrides may name unknown categories; only enabled ones are rejected.
            foreach (var ov in decoded.ItemOverrides)
                if (!Core.Registry.Categories.Contains(ov.Category) && ov.Enabled)
                    problems.Add("Unknown item override category: " + ov.Category);
            if (problems.Count > 0) throw new InvalidDataException(string.Join("\n", problems));
            // The generator is built before anything is assigned, so if its constructor throws the
            // old state also survives.
            var generator = new FateGenerator(decoded);
            Settings = decoded; Generator = generator; ConfigurationProblem = "";
            // The lambda reads Settings at call time, so later swaps are seen without setting it
            // again.
            Items.Classification.ConfigProvider = () => Settings;
            // Forces the local player's effects to be recomputed against the new perk definitions.
            if (Player.m_localPlayer) Effects.EffectRuntime.Invalidate(Player.m_localPlayer);
        }

        private void Update()
        {
            // Comparing against the stored instance fires once per session change, including when
            // ZNet goes away.
            if (_session != ZNet.instance)
            {
                _session = ZNet.instance;
                // A host re-applies its local startup JSON, restoring the file's configuration in
                // case another one was applied since; an error is only recorded here, not
                // rethrown.
                if (_session && _session.IsServer())
                    try { ApplyConfiguration(_startupConfig); }
                    catch (Exception ex) { ConfigurationProblem = ex.Message; }
            }
            // Services tick every frame, even on a dedicated server or with no session.
            Networking.NetworkAuthority.Update();
            Crafting.ProcessorFateService.Update();
            Crafting.CraftingService.Update();
            Forging.ForgeService.Update();
            _presentation?.Tick();
            // Without a session, or on a dedicated server, the two controllers tick with true and
            // the client preferences and UI below are skipped.
            if (!ZNet.instance || ZNet.instance.IsDedicated())
            { UI.ForgeController.Tick(true); UI.FateHoverController.Tick(true); return; }
            // Copied every frame so config file edits apply live.
            Visuals.FateVisuals.Intensity = _intensity.Value;
            Visuals.FateVisuals.Trails = _trails.Value;
            Visuals.FateVisuals.Particles = _particles.Value;
            Visuals.FateVisuals.Reduced = _reduced.Value;
            UI.FateIcon.AnimatedBackgrounds = _inventoryAnimation.Value;
            UI.FateIcon.ReducedMotion = _reduced.Value;
            UI.GearScoreIcon.ShowBadges = _scoreBadges.Value;
            UI.GearScoreIcon.AnimateBadges = _scoreAnimation.Value;
            UI.GearScoreIcon.ShowPerkCounts = _perkCounts.Value;
            UI.FateHoverController.AnimatedQuality = _perkAnimation.Value;
            Audio.FateAudio.Enabled = _sounds.Value;
            Audio.FateAudio.GroundDrops = _dropSounds.Value;
            Audio.FateAudio.Volume = _soundVolume.Value;
            Audio.EquipmentAudio.Enabled = _equipmentSounds.Value;
            Audio.EquipmentAudio.Volume = _equipmentSoundVolume.Value;
            UI.FateUi.ShowCrafter = _crafter.Value;
            UI.ForgeController.Tick(_presentation?.IsOpen == true);
            // An open presentation or forge closes the Fate details window; otherwise it ticks.
            // The hover controller ticks in either case.
            if (_presentation?.IsOpen == true || UI.ForgeController.IsOpen) UI.FateUi.Close(); else UI.FateUi.Tick(); UI.FateHoverController.Tick(_presentation?.IsOpen == true);
            // Repeats at most every 30 seconds of unscaled time, so a paused or slowed game clock
            // does not stop it, and only while a local player exists.
            if (ConfigurationProblem.Length > 0 && Player.m_localPlayer && Time.unscaledTime > _nextDiagnostics)
            { _nextDiagnostics = Time.unscaledTime + 30; Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ConfigurationProblem); }
        }

        // The event is unhooked before the patches are removed, and Current is cleared last so log
        // calls made during shutdown still reach the logger.
        private void OnDestroy()
        {
            Audio.EquipmentAudio.Shutdown();
            UI.ForgeController.Shutdown(); UI.ForgeCraftCelebration.Shutdown();
            Forging.ForgeService.Shutdown(); _presentation?.Dispose(); UI.EquipmentComparisonController.Shutdown();
            UI.FateHoverController.Shutdown(); UI.GearScoreInventoryWidget.Shutdown();
            UI.GearScoreIcon.Shutdown();
            UI.FateIcon.Shutdown();
            Audio.FateAudio.Shutdown(); Audio.ForgeRevealAudio.Shutdown();
            Effects.EffectRuntime.Activated -= Visuals.FateVisuals.Activate;
            _harmony?.UnpatchAll(_harmony.Id); Visuals.FateVisuals.Shutdown(); UI.NornBrandAssets.Clear(); Current = null;
        }

        // Registers one "weldero" console command whose subcommand is matched case-insensitively;
        // with no argument it runs status.
        private void RegisterCommands()
        {
            new Terminal.ConsoleCommand("weldero",
                "Weldero: status | inspect | validate | simulate [count] | damage | welcome | forge | recover. No command awards equipment.",
                args =>
                {
                    string subcommand = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                    if (subcommand == "recover") { args.Context.AddString(Crafting.CraftingService.RecoverLegacyPending()); return; }
                    if (subcommand == "forge") { UI.ForgeController.RequestOpen(false); args.Context.AddString("Close the console and open your inventory to view the Fate forge. No action starts automatically."); return; }
                    if (subcommand == "welcome") { _presentation?.RequestWelcome(); args.Context.AddString("The Weldero guide opens in the current world."); return; }
                    if (subcommand == "damage") { _presentation?.OpenDetails(); return; }
                    // Journal and backup paths are printed only when this process holds authority.
                    if (subcommand == "status") { args.Context.AddString($"Weldero {PluginVersion}; authority ready={Networking.NetworkAuthority.Ready}; definitions={Registry.Count}; {ConfigurationProblem}"); args.Context.AddString(Networking.NetworkAuthority.StatusMessage); if (Networking.NetworkAuthority.IsAuthority) { args.Context.AddString("Authority data: " + JournalDirectory); args.Context.AddString("Authority backups: " + AuthorityBackupDirectory); } return; }
                    if (subcommand == "inspect")
                    {
                        // A hovered inspection item takes priority; otherwise the local player's
                        // current weapon is used.
                        var p = Player.m_localPlayer; var item = UI.FateUi.InspectionItem;
                        item ??= p ? p.GetCurrentWeapon() : null;
                        if (item is null) { args.Context.AddString("Hover equipment in an inventory or equip it first."); return; }
                        // A null read means the item's data could not be read, and Diagnose
                        // supplies the reason instead of a description.
                        var read = Items.ItemFate.Read(item);
                        args.Context.AddString(read is null ? Items.ItemFate.Diagnose(item).Message : UI.FateUi.Describe(read, true));
                        return;
                    }
                    if (subcommand == "validate")
                    {
                        // Starts with the same general validator ApplyConfiguration uses, then
                        // adds a per-recipe check against the live generator.
                        var problems = ConfigurationValidator.Validate(Settings, Core.Registry.ValidationProfiles(), true);
                        if (ObjectDB.instance)
                            foreach (Recipe r in ObjectDB.instance.m_recipes)
                            {
                                // Unity's overloaded bool check skips destroyed or empty recipe
                                // entries. Only items that Classification can describe are
                                // validated by the generator, which exists once a configuration applied.
                                var profile = !r || !r.m_item ? null : Items.Classification.Describe(r.m_item.m_itemData);
                                if (profile is not null && Generator is not null) problems.AddRange(Generator.Validate(profile));
                            }
                        args.Context.AddString(problems.Count == 0 ? "All configured and currently loaded craftable equipment pools validate." : string.Join("\n", problems));
                        return;
                    }
                    if (subcommand == "simulate")
                    {
                        // Defaults to 10000, falls back to 10000 on unparsable input, then is
                        // clamped to 1..1000000: "simulate 0" gives 1 and "simulate abc" gives
                        // 10000.
                        int count = 10000;
                        if (args.Length > 2) if (!int.TryParse(args[2], out count)) count = 10000;
                        count = Math.Max(1, Math.Min(1000000, count));
                        // A fixed seed makes the same count print the same table on every run
                        // without touching gameplay randomness.
                        var source = new DeterministicRandomSource(0x4E4F524EUL);
                        // Keyed by rarity id, so duplicate ids would make ToDictionary throw.
                        var outcomes = Settings.Rarities.ToDictionary(r => r.Id, _ => 0);
                        for (int i = 0; i < count; ++i) outcomes[WeightedRandom.Select(Settings.Rarities, r => r.Weight, source).Id]++;
                        args.Context.AddString("Isolated deterministic rarity simulation; does not consume gameplay RNG:");
                        foreach (var r in Settings.Rarities)
                            args.Context.AddString($"{r.Name}: {outcomes[r.Id]}/{count} = {PercentageText.Format(100.0 * outcomes[r.Id] / count, false)} (configured {PercentageText.Format(r.Weight / 100.0, false)})");
                        return;
                    }
                    args.Context.AddString("Use weldero status, inspect, validate, simulate [1..1000000], damage, welcome, or recover.");
                });
        }

        // These helpers return without logging when no plugin instance is current.
        public static void LogInfo(string message) => Current?.Logger.LogInfo(message);
        public static void LogWarning(string message) => Current?.Logger.LogWarning(message);
        public static void LogError(string message) => Current?.Logger.LogError(message);
    }
}
