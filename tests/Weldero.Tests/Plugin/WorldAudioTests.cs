/*
 * Checks the plugin's world sounds against settings: the forge reveal when a weapon is crafted,
 * swing and impact accents, accents relayed from another player's avatar, rarity sounds on dropped
 * items, the switches that silence them, a bow's accents and the synthesized reveal steps. Each
 * helper snapshots the named audio sources before an action and returns the voices that are new or
 * whose play count rose afterwards. Settings are changed inside using scopes that end with their
 * block. The tests share one host world, so every test that spawns or crafts removes its objects
 * and items in a finally block.
 */
using UnityEngine;
using Weldero.Audio;
using Weldero.Host;
using Weldero.Items;
using Weldero.Visuals;
using Xunit;

namespace Weldero.Tests.Plugin;

/// <summary>
/// xUnit runs tests of one collection one after another, so these never overlap with other tests
/// touching the same host world and local player.
/// </summary>
[Collection("Plugin")]
public class WorldAudioTests
{
    static Player Player => HostWorld.LocalPlayer;

    /// <summary>A qualifying sword whose look includes the Steel family, whose accents are the sword's own sounds.</summary>
    static ItemDrop.ItemData SteelSword() => WorldFx.CraftQualifying("SwordIron", s => s.VisibleChannels.Contains(5));

    /// <summary>
    /// Expected reveal or drop volume: the configured volume times the reveal gain for a positive
    /// rank, or .5 for rank 0 and below, times .68 when the object carries more than one
    /// AudioSource. Example: rank 0, volume .3, one source gives .3 × .5 = .15.
    /// </summary>
    static float RevealVolume(AudioSource source, float volume, int rank) =>
        volume * (rank > 0 ? ForgeRevealAudio.Gain(.35f, rank - 1, true) : .5f) * (source.GetComponents<AudioSource>().Length > 1 ? .68f : 1f);

    /// <summary>
    /// Returns null when no new rarity source appeared, which the silencing test relies on; more
    /// than one new source throws.
    /// </summary>
    static AudioSource NewRaritySound(Action act)
    {
        var before = WorldFx.Sources("Weldero rarity sound");
        act();
        HostWorld.Frames();
        return WorldFx.Sources("Weldero rarity sound").Except(before).SingleOrDefault();
    }

    /// <summary>Swings the equipped weapon and hands back the accent voices that played.</summary>
    static AudioSource[] Accents()
    {
        // A reused source counts only if its play count rose, and a source missing from the
        // snapshot counts as new, so both pooled and fresh voices are caught.
        var before = WorldFx.Sources("Weldero equipment audio").ToDictionary(s => s, s => s.playCount);
        // Tops up stamina so the attack below is never refused for lack of it.
        Player.AddStamina(1000);
        Assert.True(Player.StartAttack(null, false));
        HostWorld.Frames(45);
        return WorldFx.Sources("Weldero equipment audio").Where(s => !before.TryGetValue(s, out var count) || s.playCount > count).ToArray();
    }

    /// <summary>
    /// Null when nothing played; a swing that also hits something yields two accents and throws, so
    /// this is used only with no target in reach.
    /// </summary>
    static AudioSource Swing() => Accents().SingleOrDefault();

    [Fact]
    public void ARevealADropAndASwingPlayClipsAtTheConfiguredVolumeAndTheSwingIsRelayed()
    {
        using var volume = WorldFx.Setting("Audio", "Volume", .3f);
        using var weaponVolume = WorldFx.Setting("Audio", "EquipmentVolume", .6f);
        var sword = SteelSword();
        var rank = ItemFate.Read(sword).Rank;
        GameObject remoteAvatar = null, greydwarf = null;
        try
        {
            // Crafting the qualifying sword already played its reveal; the clip name uses the rank
            // clamped to -6..12, so rank 15 would name clip 12.
            var reveal = Assert.Single(WorldFx.LastReveal);
            Assert.Equal("Weldero forge impact " + Mathf.Clamp(rank, -6, 12), reveal.lastPlayedClip.name);
            Assert.Equal(RevealVolume(reveal, .3f, rank), reveal.lastPlayedVolume, 4);

            Assert.True(Player.EquipItem(sword));
            HostWorld.Frames(5);
            // A swing that lands on a greydwarf: a swing accent, and an impact accent a little louder.
            var t = Player.transform;
            greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), t.position + t.forward * 1.2f, Quaternion.LookRotation(-t.forward));
            HostWorld.Frames();
            var accents = Accents();
            var swing = accents.Single(s => s.lastPlayedClip.name == "sfx_sword_swing");
            var loud = swing.lastPlayedVolume;
            // The swing stays at or below .8 of the equipment volume, and the hit accent is the
            // swing divided by .8. Example: a .4 swing means a .5 hit.
            Assert.InRange(loud, .01f, .6f * .8f);
            Assert.Equal(loud / .8f, accents.Single(s => s.lastPlayedClip.name == "sfx_sword_hit").lastPlayedVolume, 4);
            UnityEngine.Object.Destroy(greydwarf);
            HostWorld.Frames();
            // Halving the equipment volume from .6 to .3 must halve the same swing accent, showing
            // the volume scales linearly.
            using (WorldFx.Setting("Audio", "EquipmentVolume", .3f))
                Assert.Equal(loud / 2, Swing().lastPlayedVolume, 4);

            // Another player's avatar, owned by peer 42, swings the same weapon: its accent arrives over the network.
            var remote = new GameObject("Remote player", typeof(Rigidbody), typeof(ZNetView)).AddComponent<Player>();
            remote.transform.position = Player.transform.position + Player.transform.right * 2f;
            remoteAvatar = remote.gameObject;
            var zdo = remote.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(42);
            // Sent as peer 42, the avatar's owner, so the relay accepts it and plays it at the
            // same volume as the local swing.
            var relayed = Relay(42, zdo, Accent(1, remote.GetCenterPoint(), WorldFx.Style(sword)));
            Assert.Equal("sfx_sword_swing", relayed.lastPlayedClip.name);
            Assert.Equal(loud, relayed.lastPlayedVolume, 4);

            Player.UnequipItem(sword);
            // The drop sound is fully 3D (spatial blend 1) and follows the same volume rule as the
            // reveal.
            var drop = NewRaritySound(() => Player.DropItem(Player.GetInventory(), sword, 1));
            Assert.Equal(1f, drop.spatialBlend);
            Assert.Equal(RevealVolume(drop, .3f, rank), drop.lastPlayedVolume, 4);
        }
        finally
        {
            if (remoteAvatar) UnityEngine.Object.Destroy(remoteAvatar);
            if (greydwarf) UnityEngine.Object.Destroy(greydwarf);
            Player.UnequipItem(sword);
            Player.GetInventory().RemoveItem(sword);
            // Removes every ground copy of this sword by its ItemId so later tests don't find it
            // lying in the world.
            foreach (var d in ItemDrop.s_instances.Where(d => ItemFate.Read(d.m_itemData)?.ItemId == ItemFate.Read(sword).ItemId).ToList()) UnityEngine.Object.Destroy(d.gameObject);
            HostWorld.Frames();
        }
    }

    /// <summary>The accent message as the sending peer packs it.</summary>
    static ZPackage Accent(int sequence, Vector3 position, FateVisualStyle style)
    {
        // Field order must match what the receiver reads; the tests vary only the sequence, the
        // position and the style signature.
        var package = new ZPackage();
        package.Write(1);
        package.Write(sequence);
        package.Write(ZNet.instance.GetTime().Ticks);
        package.Write(false);
        package.Write(position);
        package.Write(7);
        package.Write(1f);
        package.Write(style.Signature);
        return package;
    }

    /// <summary>
    /// The accent is nested as the single parameter of a routed RPC and handed to the router as if
    /// it came from the sender; returns the first newly played equipment voice, or null if the
    /// relay refused it.
    /// </summary>
    static AudioSource Relay(long sender, ZDO avatar, ZPackage accent)
    {
        var before = WorldFx.Sources("Weldero equipment audio").ToDictionary(s => s, s => s.playCount);
        var parameters = new ZPackage();
        parameters.Write(accent);
        ZRoutedRpc.instance.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData
        {
            m_senderPeerID = sender, m_targetZDO = avatar.m_uid, m_methodHash = "Weldero.EquipmentAccent050".GetStableHashCode(),
            m_parameters = new ZPackage(parameters.GetArray())
        });
        HostWorld.Frames(10);
        return WorldFx.Sources("Weldero equipment audio").FirstOrDefault(s => !before.TryGetValue(s, out var count) || s.playCount > count);
    }

    [Fact]
    public void RelayedAccentsPlayOnlyFromTheAvatarsOwnerInOrderAndNearIt()
    {
        var remote = new GameObject("Remote player", typeof(Rigidbody), typeof(ZNetView)).AddComponent<Player>();
        remote.transform.position = Player.transform.position + Player.transform.right * 2f;
        try
        {
            var zdo = remote.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(42);
            var style = FateVisualStyle.FromChannels(0, 0, 0, 0, 0, 8001);
            var near = remote.GetCenterPoint();
            // Refused in turn: a sender who doesn't own the avatar, and a position 20 m from it.
            // Sequence 5 plays, a repeat of 5 and an older 4 are dropped, 6 plays again, and a
            // style with no channels plays nothing.
            Assert.Null(Relay(43, zdo, Accent(1, near, style)));
            Assert.Null(Relay(42, zdo, Accent(1, near + Vector3.forward * 20, style)));
            Assert.NotNull(Relay(42, zdo, Accent(5, near, style)));
            Assert.Null(Relay(42, zdo, Accent(5, near, style)));
            Assert.Null(Relay(42, zdo, Accent(4, near, style)));
            Assert.NotNull(Relay(42, zdo, Accent(6, near, style)));
            Assert.Null(Relay(42, zdo, Accent(7, near, FateVisualStyle.FromChannels())));
        }
        finally { UnityEngine.Object.Destroy(remote.gameObject); HostWorld.Frames(); }
    }

    [Fact]
    public void SoundSwitchesAndZeroVolumesSilenceTheirSounds()
    {
        var sword = SteelSword();
        try
        {
            Player.EquipItem(sword);
            HostWorld.Frames(5);
            using (WorldFx.Setting("Audio", "EquipmentSounds", false))
                Assert.Null(Swing());
            using (WorldFx.Setting("Audio", "EquipmentVolume", 0f))
                Assert.Null(Swing());
            // With the defaults back, the swing sounds again, so the two nulls above came from the
            // settings and not from the swing.
            Assert.NotNull(Swing());
            Player.UnequipItem(sword);
            using (WorldFx.Setting("Audio", "GroundDropSounds", false))
                Assert.Null(NewRaritySound(() => Player.DropItem(Player.GetInventory(), sword, 1)));
            var drop = ItemDrop.s_instances.Single(d => ItemFate.Read(d.m_itemData)?.ItemId == ItemFate.Read(sword).ItemId);
            // Picks the sword back up so it can be dropped once more under the second switch.
            Assert.True(Player.Pickup(drop.gameObject, false, false));
            using (WorldFx.Setting("Audio", "RaritySounds", false))
                Assert.Null(NewRaritySound(() => Player.DropItem(Player.GetInventory(), sword, 1)));
        }
        finally
        {
            Player.UnequipItem(sword);
            Player.GetInventory().RemoveItem(sword);
            foreach (var d in ItemDrop.s_instances.Where(d => ItemFate.Read(d.m_itemData)?.ItemId == ItemFate.Read(sword).ItemId).ToList()) UnityEngine.Object.Destroy(d.gameObject);
            HostWorld.Frames();
        }
    }

    [Fact]
    public void ABowShotSoundsItsAccentsAtLaunchAndAtImpact()
    {
        var bow = WorldFx.CraftQualifying("BowFineWood", s => s.VisibleChannels.Contains(5));
        var t = Player.transform;
        var greydwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), t.position + t.forward * 4f, Quaternion.LookRotation(-t.forward));
        try
        {
            Player.EquipItem(bow);
            HostWorld.Frames();
            Player.m_attackDrawTime = 1f;
            var accents = Accents();
            var launch = accents.Single(s => s.lastPlayedClip.name == "sfx_sword_swing");
            var impact = accents.Single(s => s.lastPlayedClip.name == "sfx_sword_hit");
            Assert.Equal(launch.lastPlayedVolume / .8f, impact.lastPlayedVolume, 4);
            // The greydwarf's lost health confirms the arrow landed, so the hit accent came from
            // the impact and not from the launch.
            Assert.True(greydwarf.GetComponent<Character>().GetHealth() < 200f);
        }
        finally
        {
            UnityEngine.Object.Destroy(greydwarf);
            foreach (var arrow in UnityEngine.Object.FindObjectsOfType<Projectile>()) UnityEngine.Object.Destroy(arrow.gameObject);
            Player.UnequipItem(bow);
            Player.GetInventory().RemoveItem(bow);
            HostWorld.Frames();
        }
    }

    [Fact]
    public void ForgeRevealStepsGrowLouderAndLowerAndReducedEffectsFoldThem()
    {
        using var volume = WorldFx.Setting("Audio", "Volume", .5f);
        AudioSource Step(float quality, int index)
        {
            var before = WorldFx.Sources("Weldero perk reveal sound");
            ForgeRevealAudio.PlayStep(quality, index, false);
            HostWorld.Frames(6);
            return WorldFx.Sources("Weldero perk reveal sound").Except(before).Single();
        }
        // Each step's clip is numbered 3 + index × 8, so index 0 uses clip 3 and index 5 uses clip
        // 43; later steps play louder and at a lower pitch.
        ForgeRevealAudio.PrepareReveal(new[] { .9f, .2f, .6f, .4f, .3f, .8f });
        var first = Step(.9f, 0);
        var sixth = Step(.8f, 5);
        Assert.Equal("Weldero forge reveal impact " + (3 + 0 * 8), first.clip.name);
        Assert.Equal("Weldero forge reveal impact " + (3 + 5 * 8), sixth.clip.name);
        Assert.True(first.clip.samples > 0 && first.clip.length > .05f);
        Assert.True(sixth.lastPlayedVolume > first.lastPlayedVolume && sixth.pitch < first.pitch);
        using (WorldFx.Setting("Visuals", "ReducedEffects", true))
        {
            // With reduced effects the step folds to clip 1 and plays quieter than the first full
            // step.
            var reduced = Step(.9f, 5);
            Assert.Equal("Weldero forge reveal impact 1", reduced.clip.name);
            Assert.True(reduced.lastPlayedVolume < first.lastPlayedVolume);
        }
    }
}
