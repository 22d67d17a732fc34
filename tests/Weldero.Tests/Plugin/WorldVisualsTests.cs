/*
 * Integration tests for the plug-in's world visual effects, run inside a live game host. WorldFx
 * crafts real items under a temporary gameplay configuration until one rolls a visible style, and
 * it changes plug-in settings in scopes that restore them. The tests then equip, drop or stand
 * those items and check glow components, particle systems, the character's LOD group and a
 * networked rank value. Each test waits frames after every change so the plug-in can react, and
 * undoes its changes in finally blocks or disposals. The last test checks the scoring of perk
 * visual power and channel order without any world objects.
 */
using Newtonsoft.Json;
using UnityEngine;
using Weldero.Core;
using Weldero.Host;
using Weldero.Items;
using Weldero.Visuals;
using Xunit;

namespace Weldero.Tests.Plugin;

/// <summary>Crafting through the game's crafting window, and the plug-in's settings, for the world effect tests.</summary>
internal static class WorldFx
{
    /// <summary>Rarity sounds that the last crafted item's reveal started.</summary>
    internal static AudioSource[] LastReveal = Array.Empty<AudioSource>();

    /// <summary>
    /// Only active sources with this exact name count, so disabled or inactive sounds are left out
    /// of the before and after snapshots.
    /// </summary>
    internal static AudioSource[] Sources(string name) =>
        UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(s => s.name == name).ToArray();

    /// <summary>
    /// Crafts until the item's perks qualify for world effects (and pass <paramref name="accept"/>), under a
    /// customised gameplay configuration whose strength bands roll every perk at 25% quality or more
    /// (and that <paramref name="tune"/> may steer further).
    /// </summary>
    internal static ItemDrop.ItemData CraftQualifying(string prefab, Func<FateVisualStyle, bool> accept = null, Action<GameplayConfig> tune = null)
    {
        var inventory = HostWorld.LocalPlayer.GetInventory();
        // The JSON round trip yields a separate copy of the live settings, so the edits below
        // leave Weldero.Plugin.Settings as it was.
        var custom = JsonConvert.DeserializeObject<GameplayConfig>(JsonConvert.SerializeObject(Weldero.Plugin.Settings));
        // The band from 0 to 2499 has zero weight, so every roll lands from 2500 (a quarter of
        // 10000) upward, which is the visibility threshold the last test checks.
        custom.StrengthBands = new() { new() { MinScore = 0, MaxScore = 2499, Weight = 0 }, new() { MinScore = 2500, MaxScore = 10000, Weight = 10000 } };
        // The tune step runs after the bands are set, so a caller can override them as well as
        // rarities and perks.
        tune?.Invoke(custom);
        using var settings = new SettingsScope(JsonConvert.SerializeObject(custom));
        // The flag is cleared in the finally block, so it is reset both on return and when an
        // exception propagates.
        HostWorld.LocalPlayer.m_noPlacementCost = true;
        try
        {
            // The loop makes at most 20 attempts. Each rejected item is removed from the
            // inventory, then five frames pass before the next craft.
            for (var i = 0; i < 20; i++)
            {
                // Sounds already playing are subtracted from the set after the craft, so
                // LastReveal holds only the sounds this craft started.
                var sounds = Sources("Weldero rarity sound");
                var item = Crafting.Craft(prefab);
                LastReveal = Sources("Weldero rarity sound").Except(sounds).ToArray();
                var style = Style(item);
                // An item is kept only when its style is visible, its fate rank is non-zero and
                // the optional accept filter agrees.
                if (style.IsVisible && ItemFate.Read(item).Rank != 0 && (accept == null || accept(style))) return item;
                // Craft can return null, and there is then nothing to remove.
                if (item != null) inventory.RemoveItem(item);
                HostWorld.Frames(5);
            }
        }
        finally { HostWorld.LocalPlayer.m_noPlacementCost = false; }
        // This throw sits outside the try, so the placement flag is already cleared. The HUD's
        // centre message is added because it may show why crafting failed.
        throw new Xunit.Sdk.XunitException("no qualifying " + prefab + " in 20 crafts; " + MessageHud.instance.m_messageCenterText.text);
    }

    /// <summary>Gives Common all the rarity weight and the perk nearly all the perk weight.</summary>
    internal static Action<GameplayConfig> OnePerk(string perk) => config =>
    {
        // Common gets 10000 and every other rarity 0, so every roll is Common.
        foreach (var rarity in config.Rarities) rarity.Weight = rarity.Id == "common" ? 10000 : 0;
        // A weight of one billion swamps the other perk weights. Single throws if the id is
        // missing or appears twice.
        config.Perks.Single(p => p.Id == perk).Weight = 1_000_000_000;
    };

    /// <summary>
    /// A null item still yields a style, built from a null fate.
    /// </summary>
    internal static FateVisualStyle Style(ItemDrop.ItemData item) => FateVisualStyle.FromFate(item == null ? null : ItemFate.Read(item), item);

    /// <summary>Sets a plug-in setting, lets the plug-in pick it up, and hands back a way to restore it.</summary>
    internal static IDisposable Setting<T>(string section, string key, T value)
    {
        // Bind takes the new value as its default, so for an entry that did not exist yet, old
        // equals value and the restore changes nothing.
        var entry = HostWorld.Plugin.Config.Bind(section, key, value);
        var old = entry.Value;
        entry.Value = value;
        // Two frames let the plug-in pick up the change before the caller asserts. The restore
        // waits the same two frames.
        HostWorld.Frames(2);
        return new Restore(() => { entry.Value = old; HostWorld.Frames(2); });
    }

    /// <summary>
    /// Each Dispose call runs the undo again, so a scope should be disposed once.
    /// </summary>
    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }
}

/// <summary>
/// The shared collection keeps these tests from running in parallel with others in it, since they
/// all use the same player and settings.
/// </summary>
[Collection("Plugin")]
public class WorldVisualsTests
{
    static Player Player => HostWorld.LocalPlayer;
    /// <summary>
    /// This is read fresh on each access, because equipping again replaces the right-hand model
    /// instance.
    /// </summary>
    static GameObject RightModel => Player.GetComponent<VisEquipment>().m_rightItemInstance;

    [Fact]
    public void EquippingQualifyingCraftsBuildsTheirEffectsAPerkPulsesThemAndUnequippingRemovesThem()
    {
        // Steered to Common items whose one perk is (all but surely) a visual one, so the pulse below
        // does not rest on a lucky roll.
        var sword = WorldFx.CraftQualifying("SwordIron", tune: WorldFx.OnePerk("emberbound"));
        // The helmet is steered the same way, to a Common item whose one perk is lightweight.
        var helmet = WorldFx.CraftQualifying("HelmetIron", tune: WorldFx.OnePerk("lightweight"));
        var fate = ItemFate.Read(sword);
        try
        {
            Assert.True(Player.EquipItem(sword));
            HostWorld.Frames(30);
            Assert.True(Player.EquipItem(helmet));
            HostWorld.Frames(30);
            // The sword's rank is published on the player's network object under this key, and it
            // must drop back to 0 after the sword is unequipped.
            Assert.Equal(fate.Rank, Player.GetComponent<ZNetView>().GetZDO().GetInt("weldero.right.rank"));
            var glow = RightModel.GetComponent<WeaponSurfaceGlow>();
            Assert.True(glow?.HasSurface);
            Assert.Equal(fate.CosmeticSeed, glow.Seed);
            Assert.NotEmpty(glow.Attachments.SelectMany(a => a.Effect.Systems));
            Assert.Equal(1, glow.OverlayCount);
            Assert.True(glow.GlowLight);
            Assert.StartsWith("Authored VFX ready", AuthoredVfxAssets.Diagnostic);
            var worn = Player.GetComponentsInChildren<Transform>().Single(t => t.name == "Weldero worn helmet").GetComponent<FateGlow>();
            Assert.True(worn.HasVisual);
            Assert.Equal(ItemFate.Read(helmet).CosmeticSeed, worn.Seed);
            // Re-equipping refilled the character's LOD group: the sword's own mesh is in it, no effect renderer is.
            var lod = Player.GetComponent<LODGroup>().GetLODs()[0].renderers;
            Assert.Contains(RightModel.GetComponent<MeshRenderer>(), lod);
            Assert.DoesNotContain(lod, ElementalVfx.IsOwned);

            // The calm power is taken before the perk fires. The pulse must then exceed it by more
            // than 10%, for example 1.0 rising above 1.1.
            var calm = glow.EffectivePower;
            // The first perk with a palette channel is chosen. First throws if there is none,
            // which the one-perk steering makes unlikely.
            Weldero.Effects.EffectRuntime.Activated(Player, fate.Perks.First(p => PerkVisualPalette.TryGetChannel(p.Id, out _)).Id);
            Assert.True(glow.EffectivePower > calm * 1.1f);

            Player.UnequipItem(sword);
            HostWorld.Frames(30);
            // With only the helmet still worn, the sword's surface glow must be gone, while the
            // helmet's emitter must still pulse.
            Assert.Empty(Player.GetComponentsInChildren<WeaponSurfaceGlow>());
            var wornEmitter = worn.GetComponentInChildren<ElementalVfx>();
            calm = wornEmitter.EffectivePower;
            Weldero.Effects.EffectRuntime.Activated(Player, ItemFate.Read(helmet).Perks.First(p => PerkVisualPalette.TryGetChannel(p.Id, out _)).Id);
            Assert.True(wornEmitter.EffectivePower > calm * 1.1f);

            Player.UnequipItem(helmet);
            HostWorld.Frames(30);
            // With both items off, no particle system remains under the player and no anchor slot
            // is active.
            Assert.Empty(Player.GetComponentsInChildren<ParticleSystem>());
            Assert.Equal(0, Player.GetComponent<FateEquipmentAnchors>().ActiveSlots);
            Assert.Equal(0, Player.GetComponent<ZNetView>().GetZDO().GetInt("weldero.right.rank"));
        }
        finally
        {
            // Cleanup unequips and removes both items even if an assertion failed part way
            // through.
            foreach (var item in new[] { sword, helmet }) { Player.UnequipItem(item); Player.GetInventory().RemoveItem(item); }
            HostWorld.Frames();
        }
    }

    [Fact]
    public void ParticlesIntensityTrailsAndReducedEffectsSettingsTakeEffect()
    {
        // Fire, frost and lightning accents may leave world-space trails. The roll is steered to a Common
        // sword whose one perk is (all but surely) Emberbound, so the test does not rest on a lucky roll.
        var sword = WorldFx.CraftQualifying("SwordIron", s => s.VisibleChannels.Any(c => c < 3 && s.ElementStrength(c) >= .25f), WorldFx.OnePerk("emberbound"));
        // The settings this test starts from, whatever other tests left behind.
        using var trails = WorldFx.Setting("Visuals", "Trails", true);
        // These scopes fix a known starting state and are disposed in reverse order when the
        // method ends, after the finally block.
        using var particles = WorldFx.Setting("Visuals", "Particles", true);
        using var intensity = WorldFx.Setting("Visuals", "Intensity", .8f);
        using var reduced = WorldFx.Setting("Visuals", "ReducedEffects", false);
        try
        {
            Player.EquipItem(sword);
            HostWorld.Frames(30);
            var glow = RightModel.GetComponent<WeaponSurfaceGlow>();
            // Attachments without an effect add 0 to the sum. The value is read again after each
            // settings change, so it reflects the current particle budget.
            int Capacity() => glow.Attachments.Sum(a => a.Effect ? a.Effect.ParticleCapacity : 0);
            var full = Capacity();
            // World-space particle systems are the ones that leave trails, so this count is the
            // trail check.
            int Trailing() => Player.GetComponentsInChildren<ParticleSystem>().Count(p => p.main.simulationSpace == ParticleSystemSimulationSpace.World);
            Assert.True(Trailing() > 0);
            // Each nested scope restores its setting before the next begins, so only one setting
            // differs from the start at any time.
            using (WorldFx.Setting("Visuals", "Trails", false))
            {
                HostWorld.Frames(30);
                Assert.True(glow.HasSurface);
                Assert.Equal(0, Trailing());
            }
            using (WorldFx.Setting("Visuals", "Particles", false))
            {
                HostWorld.Frames(30);
                Assert.False(glow.HasSurface);
                Assert.Empty(Player.GetComponentsInChildren<ParticleSystem>());
            }
            // Once particles are back on, the surface must be rebuilt without a re-equip.
            HostWorld.Frames(30);
            Assert.True(glow.HasSurface);
            using (WorldFx.Setting("Visuals", "Intensity", 0f))
            {
                HostWorld.Frames(30);
                Assert.False(glow.HasSurface);
            }
            using (WorldFx.Setting("Visuals", "ReducedEffects", true))
            {
                HostWorld.Frames(30);
                Assert.True(glow.HasSurface);
                // Reduced effects must cut the capacity without removing it: with a full capacity
                // of 40, it must land from 1 to 39.
                Assert.InRange(Capacity(), 1, full - 1);
                var calm = glow.EffectivePower;
                Weldero.Effects.EffectRuntime.Activated(Player, ItemFate.Read(sword).Perks[0].Id);
                // Under reduced effects, a perk activation must not pulse the glow at all.
                Assert.Equal(calm, glow.EffectivePower);
            }
            HostWorld.Frames(30);
            // After restoring, the capacity must return exactly to its earlier value.
            Assert.Equal(full, Capacity());
        }
        finally { Player.UnequipItem(sword); Player.GetInventory().RemoveItem(sword); HostWorld.Frames(); }
    }

    [Fact]
    public void GroundDropsItemStandsAndArmourStandSlotsGetTheirItemsEffects()
    {
        var sword = WorldFx.CraftQualifying("SwordIron");
        var helmet = WorldFx.CraftQualifying("HelmetIron");
        var built = new List<GameObject>();
        try
        {
            Assert.True(Player.DropItem(Player.GetInventory(), sword, 1));
            // 150 frames give the dropped item time to spawn in the world.
            HostWorld.Frames(150);
            // The drop is matched by fate item id. Single fails if none or more than one ground
            // item carries it.
            var drop = ItemDrop.s_instances.Single(d => ItemFate.Read(d.m_itemData)?.ItemId == ItemFate.Read(sword).ItemId);
            built.Add(drop.gameObject);
            Assert.True(drop.GetComponent<WeaponSurfaceGlow>().HasSurface);

            // The stand is built in code, with a network view added because the stand requires
            // one.
            var itemStand = new GameObject("itemstand", typeof(ZNetView)).AddComponent<ItemStand>();
            built.Add(itemStand.gameObject);
            itemStand.SetItem(drop.m_itemData);
            HostWorld.Frames(2);
            Assert.True(itemStand.m_visualItem.GetComponent<WeaponSurfaceGlow>().HasSurface);

            // The stand's slots in the game's own order: a sword in the right hand, a helmet on the head.
            var armourStand = new GameObject("armorstand", typeof(ZNetView)).AddComponent<ArmorStand>();
            built.Add(armourStand.gameObject);
            armourStand.m_visEquipment = new GameObject("pose", typeof(VisEquipment)).GetComponent<VisEquipment>();
            armourStand.m_visEquipment.m_isArmorStand = true;
            armourStand.m_visEquipment.transform.SetParent(armourStand.transform, false);
            // The slot indices are 0 for the left hand, 1 for the right hand and 2 for the helmet,
            // which the SetItem calls below rely on.
            armourStand.m_slots.AddRange(new[] { VisSlot.HandLeft, VisSlot.HandRight, VisSlot.Helmet }.Select(s => new ArmorStand.ArmorStandSlot { m_slot = s }));
            armourStand.SetItem(1, drop.m_itemData);
            armourStand.SetItem(2, helmet);
            HostWorld.Frames(60);
            var pose = armourStand.m_visEquipment;
            Assert.True(pose.m_rightItemInstance.GetComponent<WeaponSurfaceGlow>()?.HasSurface);
            // The left-hand slot was never filled, so no instance must exist there.
            Assert.Null(pose.m_leftItemInstance);
            var anchors = pose.GetComponent<FateEquipmentAnchors>();
            // The sword and the helmet are both placed, yet exactly one anchor slot is expected to
            // be active.
            Assert.Equal(1, anchors.ActiveSlots);
            Assert.True(pose.GetComponentsInChildren<Transform>().SingleOrDefault(t => t.name == "Weldero worn helmet")?.GetComponent<FateGlow>().HasVisual);
        }
        finally
        {
            // The stands and the ground drop are destroyed here. The inventory removals below
            // cover items that are still held.
            foreach (var go in built) UnityEngine.Object.Destroy(go);
            Player.GetInventory().RemoveItem(sword);
            Player.GetInventory().RemoveItem(helmet);
            HostWorld.Frames();
        }
    }

    /// <summary>
    /// Every parameter of the perk gets the same quality score, with its value interpolated from
    /// that score. The version comes from the current definition, so the perk is not stale.
    /// </summary>
    static RolledPerk Perk(string id, int score)
    {
        var definition = Registry.CreateDefault(true).First(d => d.Id == id);
        var perk = new RolledPerk { Id = id, DefinitionVersion = definition.DefinitionVersion };
        foreach (var p in definition.Parameters) { perk.QualityScores[p.Id] = score; perk.Values[p.Id] = StrengthSampler.Interpolate(p, score); }
        return perk;
    }

    [Fact]
    public void PerksQualifyFromAQuarterQualityAndTheStrongestTwoFamiliesMakeTheLook()
    {
        // 2499 and 2500 sit on either side of the quarter-quality threshold.
        Assert.False(PerkVisualPower.Evaluate(new[] { Perk("crushing_force", 2499) }).IsVisible);
        var quarter = PerkVisualPower.Evaluate(new[] { Perk("crushing_force", 2500) });
        Assert.True(quarter.IsVisible);
        Assert.Equal(1, quarter.Tier);
        Assert.InRange(quarter.Neutral, .12, .15);
        var negative = Registry.CreateDefault(true).ToDictionary(d => d.Id);
        // The registry copy marks the perk as negative, which keeps it invisible even at full
        // score.
        negative["crushing_force"].Class = PerkClass.Negative;
        Assert.False(PerkVisualPower.Evaluate(new[] { Perk("crushing_force", 10000) }, PerkVisualElements.None, negative).IsVisible);
        var stale = Perk("crushing_force", 9000);
        // Bumping the version past the definition's makes the perk stale, and a stale perk adds no
        // visual power.
        stale.DefinitionVersion++;
        Assert.False(PerkVisualPower.Evaluate(new[] { stale }).IsVisible);

        // Steel, Aegis and Gale: the two strongest make the look, the stronger is the body.
        var style = FateVisualStyle.FromFate(new Fateprint { Perks = { Perk("crushing_force", 6000), Perk("ward_blunt", 9000), Perk("quickstrike", 4000) } });
        // Only the two strongest families appear, with the stronger one first.
        Assert.Equal(new[] { 6, 5 }, style.VisibleChannels);
        Assert.Equal(new[] { 6, 5 }, AuthoredVfxAssets.DominantChannels(style));
        Assert.Equal("Oathsteel", style.Composition.Name);
        // The stronger family takes over two thirds of the look's weight.
        Assert.True(style.Composition.PrimaryWeight > .66 && style.Composition.SecondaryWeight < .34);
        // Runic potency takes the colour of the item's own elements.
        var fiery = new ItemDrop.ItemData { m_shared = new() { m_damages = new() { m_fire = 10 } } };
        // Without an item, runic potency maps to channel 10. With an item that deals fire damage,
        // it maps to channel 0.
        Assert.Equal(new[] { 10 }, FateVisualStyle.FromFate(new Fateprint { Perks = { Perk("runic_potency", 8000) } }).VisibleChannels);
        Assert.Equal(new[] { 0 }, FateVisualStyle.FromFate(new Fateprint { Perks = { Perk("runic_potency", 8000) } }, fiery).VisibleChannels);
        // A tie keeps the earlier family first.
        var tie = FateVisualStyle.FromChannels(0, 0, 0, 0, 0, 5001, 5001, 5001);
        Assert.Equal(new[] { 5, 6 }, tie.VisibleChannels);
    }
}
