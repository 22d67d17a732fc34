using UnityEngine;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Host;
using Weldero.Items;
using Xunit;
using static Weldero.Tests.Plugin.Crafting;

namespace Weldero.Tests.Plugin;

/// <summary>
/// The arena of the combat tests: a crafted item re-signed with the perks under test, stand-in
/// creatures, swings and blows; everything is put back afterwards.
/// </summary>
public abstract class CombatArena : IDisposable
{
    protected readonly List<GameObject> spawned = new();
    readonly InventoryScope bag = new();
    protected static Player Me => HostWorld.LocalPlayer;

    readonly Vector3 home = Me.transform.position;
    readonly Player.Food meal = new() { m_name = "Sausages", m_time = 3000, m_eitr = 100 };
    static readonly Skills.SkillType[] Pinned = { Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Crossbows, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic };

    protected CombatArena()
    {
        // A clear field away from what other tests leave around the start.
        Me.transform.position = new Vector3(250, 0, 250);
        DamageTelemetry.Reset();
        // Skills at their top keep the swing's skill roll (and a cast's cost) in one range, so seeded swings match.
        foreach (var skill in Pinned) Me.GetSkills().GetSkill(skill).m_level = 100;
        // A meal that gives eitr, for the staves' casts.
        Me.m_foods.Add(meal);
        Me.m_maxEitr = Me.m_eitr = 100;
    }

    public void Dispose()
    {
        bag.Dispose();
        foreach (var go in spawned) if (go) UnityEngine.Object.Destroy(go);
        ClearCooldowns();
        foreach (var skill in Pinned) Me.GetSkills().m_skillData.Remove(skill);
        Me.m_foods.Remove(meal);
        Me.m_blocking = false;
        Me.transform.position = home;
        HostWorld.Frames(121);
        Me.SetHealth(Me.GetMaxHealth());
        Me.m_stamina = Me.m_maxStamina;
    }

    protected static double Max(string id) => Crafting.Definitions[id].Parameters.First(x => x.Id == "amount").Max;

    /// <summary>A greydwarf at an offset in the player's frame, already aware of the player (no backstab).</summary>
    protected Character Spawn(float right, float ahead)
    {
        var t = Me.transform;
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), t.position + t.right * right + t.forward * ahead, Quaternion.LookRotation(-t.forward));
        spawned.Add(go);
        HostWorld.Frames();
        var creature = go.GetComponent<Character>();
        creature.GetBaseAI().SetAlerted(true);
        return creature;
    }

    /// <summary>Swings the equipped weapon; the skill roll is seeded on the frame the hit lands.</summary>
    protected static void Swing(bool secondary = false, int seed = 7)
    {
        Me.m_stamina = Me.m_maxStamina; Me.m_eitr = Me.m_maxEitr;
        Assert.True(Me.StartAttack(null, secondary));
        var attack = Me.m_currentAttack;
        while (!attack.m_triggered) { UnityEngine.Random.InitState(seed); HostWorld.Frames(); }
        HostWorld.Frames(30);
    }

    /// <summary>
    /// Hands the creature to another peer, as when a remote player has it in range; the hits sent to
    /// that owner come back to the test as the owner receives them.
    /// </summary>
    protected static List<HitData> OwnedBy(Character c, long peer)
    {
        var received = new List<HitData>();
        var view = c.GetComponent<ZNetView>();
        view.GetZDO().SetOwner(peer);
        view.Register<HitData>("RPC_Damage", (_, hit) => received.Add(hit));
        return received;
    }

    /// <summary>A peer's routed call to the local player's object.</summary>
    protected static void FromPeer(long peer, string method, ZPackage parameter)
    {
        var call = new ZPackage(); call.Write(parameter);
        ZRoutedRpc.instance.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = peer, m_targetZDO = Me.GetZDOID(), m_methodHash = method.GetStableHashCode(), m_parameters = new ZPackage(call.GetArray()) });
    }

    protected static float Lost(Character c, Action act) { var before = c.GetHealth(); act(); return before - c.GetHealth(); }

    protected static HitData Blow(Character attacker, float slash, float pure = 0, bool ranged = false)
    {
        var hit = new HitData { m_point = Me.GetCenterPoint(), m_dir = (Me.transform.position - attacker.transform.position).normalized, m_blockable = true, m_dodgeable = true, m_ranged = ranged };
        hit.m_damage.m_slash = slash; hit.m_damage.m_damage = pure;
        hit.SetAttacker(attacker);
        return hit;
    }

}

/// <summary>Combat perks on a crafted, signed item, against a stand-in creature.</summary>
[Collection("Plugin")]
public class CombatTests : CombatArena
{
    [Fact]
    public void MeleeHit_AddsThePerksRolledDamage_AndAConfirmedHitFiresItsProcOncePerCooldown()
    {
        var sword = Perks(Craft("SwordIron"), ("stormspark", 50));
        Assert.True(Me.EquipItem(sword));
        var bystander = Spawn(4, 1.2f);
        var first = Spawn(0, 1.2f);
        float sparked = 0, plain = Lost(first, () => sparked = Lost(bystander, () => Swing()));
        Assert.True(plain > 0);
        // The hit's owner confirmed the health lost; the chain lightning carried half of it to the bystander.
        Assert.Equal(plain * .5f, sparked, 3);

        Perks(sword, ("razor_edge", 20), ("stormspark", 50));
        var second = Spawn(0, 1.2f);
        UnityEngine.Object.Destroy(first.gameObject);
        float again = 0, boosted = Lost(second, () => again = Lost(bystander, () => Swing()));
        Assert.Equal(plain * 1.2f, boosted, 2);
        // Within the stormspark cooldown the second confirmed hit chains nothing.
        Assert.Equal(0f, again);
    }

    [Fact]
    public void AHitOnACreatureARemotePeerOwns_IsConfirmedOnlyByThatPeersReceipt_Once()
    {
        Me.EquipItem(Perks(Craft("SwordIron"), ("stormspark", 50)));
        var bystander = Spawn(4, 1.2f);
        var target = Spawn(0, 1.2f);
        const long owner = 7001, stranger = 7002;
        var sent = OwnedBy(target, owner);
        Swing();
        Assert.True(CombatRuntime.Stamps.TryGetValue(Assert.Single(sent), out var stamp));
        float Chain(long from, string token)
        {
            var receipt = new ZPackage();
            receipt.Write(token); receipt.Write(target.GetZDOID()); receipt.Write(20f); receipt.Write(false);
            return Lost(bystander, () => { FromPeer(from, "Weldero.ActualDamage", receipt); HostWorld.Frames(); });
        }
        Assert.Equal(0f, Chain(stranger, stamp.Token));
        Assert.Equal(0f, Chain(owner, Guid.NewGuid().ToString("N")));
        // The owner's receipt: the chain lightning carries half of the 20 it confirms.
        Assert.Equal(10f, Chain(owner, stamp.Token), 3);
        // Sent again, with the cooldown over, it confirms nothing more.
        ClearCooldowns();
        Assert.Equal(0f, Chain(owner, stamp.Token));
    }

    [Fact]
    public void IncomingDamage_WardsCutOnlyTheirElement_StackUpToTheReductionLimit_ThenABarrierAndEinherjarCatchLowAndLethalHits()
    {
        var chest = Perks(Craft("ArmorIronChest"), ("ward_fire", 10));
        var helmet = Perks(Craft("HelmetIron"), ("ward_fire", 10));
        Me.EquipItem(chest); Me.EquipItem(helmet);
        var brute = Spawn(0, 1.5f);
        float Take(float slash) { Me.SetMaxHealth(1000); Me.SetHealth(1000); return Lost(Me, () => Me.Damage(Blow(brute, slash))); }
        float plain = Take(100);
        Assert.True(plain > 0);
        Perks(chest, ("ward_slash", 5));
        Assert.Equal(plain * .95f, Take(100), 2);
        // Two top wards would cut 2 × max; the damage reduction limit (75%) holds.
        Perks(chest, ("ward_slash", Max("ward_slash"))); Perks(helmet, ("ward_slash", Max("ward_slash")));
        Assert.True(2 * Max("ward_slash") > 75);
        Assert.Equal(plain * .25f, Take(100), 2);

        Perks(chest, ("emergency_ward", 20), ("einherjars_return", 25));
        Me.SetMaxHealth(100); Me.SetHealth(100);
        // Armor-piercing blows. Left under 30% health, the emergency ward raises a barrier of 20% max health.
        Me.Damage(Blow(brute, 0, pure: 72));
        Me.Damage(Blow(brute, 0, pure: 32));
        Assert.Equal(100 - 72 - (32 - 20), Me.GetHealth(), 3);
        // A lethal blow: Einherjar's return restores 25% and ignores blows for two seconds.
        Me.Damage(Blow(brute, 0, pure: 500));
        Assert.Equal(25f, Me.GetHealth(), 3);
        Me.Damage(Blow(brute, 0, pure: 500));
        Assert.Equal(25f, Me.GetHealth(), 3);
    }

    [Fact]
    public void ShieldBlock_RefundsItsStamina_BracesTheStagger_AndRebukesTheAttackerWithFrost()
    {
        var shield = Perks(Craft("ShieldWood"), ("shield_breath", 50), ("shield_rebuke", 100), ("braced_guard", 40));
        Me.EquipItem(shield);
        var brute = Spawn(0, 1.5f);
        Me.m_blocking = true;
        HostWorld.Frames(20); // past the parry window: a plain block
        Me.m_stamina = 40; Me.m_staggerDamage = 0;
        float rebuked = Lost(brute, () => Me.Damage(Blow(brute, 20)));
        // Block power 20 against 20 slash: 15 blocked, 5 through; the block cost 10 × 15/20, half refunded.
        Assert.Equal(40 - 7.5f * .5f, Me.m_stamina, 3);
        // The 5 through the guard stagger the blocker twice: braced in the block, in full as damage.
        Assert.Equal(5 * .6f + 5, Me.m_staggerDamage, 3);
        Assert.Equal(15f, rebuked, 3);
        var lane = Assert.Single(DamageTelemetry.Snapshot().Sources, x => x.SourceId == "shield_rebuke");
        Assert.Equal("frost", lane.Element);
    }

    [Fact]
    public void BowPerks_LaunchTheArrowFaster_AndAddPointBlankDamageAtImpact()
    {
        var bow = Perks(Craft("BowFineWood"), ("trueflight", 20), ("point_blank", 10));
        Me.EquipItem(bow);
        var target = Spawn(0, 4f);
        Me.m_attackDrawTime = 1f; Me.m_stamina = Me.m_maxStamina;
        Assert.True(Me.StartAttack(null, false));
        Projectile arrow = null;
        for (var i = 0; i < 40 && !arrow; i++) { HostWorld.Frames(); arrow = UnityEngine.Object.FindObjectsOfType<Projectile>().FirstOrDefault(); }
        Assert.NotNull(arrow);
        spawned.Add(arrow.gameObject);
        Assert.Equal(bow.m_shared.m_attack.m_projectileVel * 1.2f, arrow.m_vel.magnitude, 2);
        // The arrow carries the bow's attribution from launch; point blank is judged from there at impact.
        Assert.True(Lost(target, () => HostWorld.Frames(30)) > 0);
        var ledger = DamageTelemetry.Snapshot();
        Assert.Equal(ledger.BaseDamage * .1, Assert.Single(ledger.Sources, x => x.SourceId == "point_blank").Damage, 2);
    }

    [Fact]
    public void SwordSecondary_LongpointReachesFartherForThatThrustOnly()
    {
        var sword = Perks(Craft("SwordIron"), ("longpoint", 20));
        Me.EquipItem(sword);
        var range = sword.m_shared.m_secondaryAttack.m_attackRange;
        // Just past the native reach (1.5 m from the swing's origin to the body's edge).
        var far = Spawn(0, range + .5f + .2f);
        Assert.Equal(0f, Lost(far, () => Swing()));
        Assert.True(Lost(far, () => Swing(secondary: true)) > 0);
        Assert.Equal(range, sword.m_shared.m_secondaryAttack.m_attackRange);
        Assert.Equal(range, Me.m_previousAttack.m_attackRange);
    }

    [Fact]
    public void StaffCast_WideSigilWidensItsDamagingArea_AndWardweaveStrengthensTheCastersShield()
    {
        var nova = Perks(Craft("StaffNova"), ("runic_potency", 10));
        Me.EquipItem(nova);
        // The body's near edge 4.3 m away: outside the nova's native 4 m, inside 4 × 1.2.
        var edge = Spawn(0, 4.8f);
        Assert.Equal(0f, Lost(edge, () => Swing()));
        Perks(nova, ("wide_sigil", 20));
        Assert.True(Lost(edge, () => Swing()) > 0);
        Assert.Equal(4f, nova.m_shared.m_attack.m_spawnOnTrigger.GetComponent<Aoe>().m_radius);

        Me.EquipItem(Perks(Craft("StaffShield"), ("wardweave", 20), ("lingering_ward", 30)));
        Swing();
        var shield = Assert.IsType<SE_Shield>(Me.GetSEMan().GetStatusEffect("Staff_shield".GetStableHashCode()));
        Me.GetSEMan().RemoveStatusEffect(shield.NameHash());
        Assert.Equal(100 * 1.2f, shield.m_totalAbsorbDamage, 3);
        Assert.Equal(60 * 1.3f, shield.m_ttl, 3);
    }
}
