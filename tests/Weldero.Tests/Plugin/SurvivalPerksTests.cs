using Weldero.Host;
using UnityEngine;
using Xunit;
using static Weldero.Tests.Plugin.Crafting;

namespace Weldero.Tests.Plugin;

/// <summary>
/// Hooked fortune and the old fish pickup; jump, fall, stealth, parry and dodge perks,
/// each against the same action without the perk (setup helpers in WorkPerksTests.cs).
/// </summary>
public partial class WorkPerksTests
{
    /// <summary>A jump from the ground, then two tries of a jump in the air; the velocities each gave (0 when refused), and the stamina the ground and first air jump cost.</summary>
    static (float Ground, float Air, float Again, float GroundCost, float AirCost) Leap(float z)
    {
        Stand(20, z);
        var stamina = P.m_stamina; P.Jump(); var ground = P.m_currentVel.y; var groundCost = stamina - P.m_stamina;
        float Air() { HostWorld.Frames(5); ClearCooldowns(); var before = P.m_currentVel.y; stamina = P.m_stamina; P.Jump(); return P.m_currentVel.y > before ? P.m_currentVel.y : 0f; }
        var air = Air(); var airCost = stamina - P.m_stamina; var again = Air();
        HostWorld.Frames(180);
        Assert.True(P.IsOnGround());
        return (ground, air, again, groundCost, airCost);
    }

    // featherbound raises the jump by the square root of its height bonus, skyward_leap adds
    // one air jump per landing at the ground jump's stamina cost, and both share the 150% height cap.
    [Fact]
    public void Jump_perks_raise_the_jump_and_add_one_air_jump_within_the_height_cap()
    {
        using var scope = new Scope();
        var legs = Perks(Craft("ArmorIronLegs")); var cape = Perks(Craft("CapeLinen"));
        P.EquipItem(legs); P.EquipItem(cape);
        var plain = Leap(100);
        Perks(legs, ("featherbound", 50)); Perks(cape, ("skyward_leap", 40));
        var perked = Leap(110);
        Perks(legs, ("featherbound", 100)); Perks(cape, ("featherbound", 100), ("skyward_leap", 100));
        var capped = Leap(120);
        Assert.Equal((0f, 0f), (plain.Air, plain.Again));
        Assert.Equal((1.225f, 1.378f, 0f), (R(perked.Ground / plain.Ground), R(perked.Air / plain.Ground), perked.Again));
        Assert.True(perked.GroundCost > 0);
        Assert.Equal(perked.GroundCost, perked.AirCost, 3);
        Assert.Equal((1.581f, 1.581f), (R(capped.Ground / plain.Ground), R(capped.Air / plain.Ground)));
        static float R(float ratio) => MathF.Round(ratio, 3);
    }

    /// <summary>Drops the player 8 m (25 fall damage natively) at 20 stamina; the health lost and stamina gained.</summary>
    static (float Lost, float Stamina) Fall(float z)
    {
        Stand(20, z); HostWorld.Frames(61);
        P.SetHealth(P.GetMaxHealth()); P.m_stamina = 20;
        P.transform.position += Vector3.up * 8; P.m_groundContact = false; P.m_currentVel = Vector3.zero;
        HostWorld.Frames(90);
        Assert.True(P.IsOnGround());
        var result = (P.GetMaxHealth() - P.GetHealth(), P.m_stamina - 20);
        P.SetHealth(P.GetMaxHealth());
        return result;
    }

    // valkyrie_poise cuts fall damage and refunds 30% of what it prevented as stamina; the
    // configured cost-reduction limit bounds the cut.
    [Fact]
    public void Valkyrie_poise_softens_a_fall_refunds_stamina_and_stays_within_the_reduction_limit()
    {
        using var scope = new Scope();
        var legs = Perks(Craft("ArmorIronLegs"));
        P.EquipItem(legs);
        var plain = Fall(130);
        Perks(legs, ("valkyrie_poise", 50));
        var perked = Fall(140);
        var limits = global::Weldero.Plugin.Settings.Limits;
        var cap = limits.CostReductionPercent;
        limits.CostReductionPercent = 20;
        try
        {
            var capped = Fall(150);
            Assert.Equal(25f, plain.Lost, 2);
            Assert.Equal(12.5f, perked.Lost, 2);
            Assert.Equal(3.75f, perked.Stamina - plain.Stamina, 2);
            Assert.Equal(20f, capped.Lost, 2);
        }
        finally { limits.CostReductionPercent = cap; }
    }

    /// <summary>The game's stealth factor while sneaking forward.</summary>
    static float Sneak(float z)
    {
        Stand(20, z);
        P.m_crouchToggled = true; P.m_moveDir = Vector3.forward;
        try { HostWorld.Frames(5); return P.m_stealthFactor; }
        finally { P.m_crouchToggled = false; P.m_moveDir = Vector3.zero; HostWorld.Frames(1); }
    }

    /// <summary>Health a 40 blunt blow takes from the front, parried in the first frame of the block.</summary>
    static float Parry()
    {
        Stand(20, 160); HostWorld.Frames(61);
        P.SetHealth(P.GetMaxHealth());
        var skill = P.GetSkills().GetSkill(Skills.SkillType.Blocking);
        var level = skill.m_level; skill.m_level = 0;
        P.m_blocking = true; HostWorld.Frames(1);
        var hit = new HitData { m_dir = -P.transform.forward, m_point = P.transform.position + Vector3.up, m_blockable = true };
        hit.m_damage.m_blunt = 40;
        P.Damage(hit); HostWorld.Frames(1);
        P.m_blocking = false; HostWorld.Frames(1);
        skill.m_level = level;
        var lost = P.GetMaxHealth() - P.GetHealth();
        P.SetHealth(P.GetMaxHealth());
        return lost;
    }

    // shadowweave lowers the sneaking stealth factor (stacked, up to 75%); measured_parry
    // multiplies the shield's timed-block bonus (up to 80%), so a parried blow takes less.
    [Fact]
    public void Shadowweave_and_measured_parry_change_stealth_and_parry_within_their_caps()
    {
        using var scope = new Scope();
        var legs = Perks(Craft("ArmorIronLegs")); var cape = Perks(Craft("CapeLinen")); var shield = Perks(Craft("ShieldWood"));
        P.EquipItem(legs); P.EquipItem(cape); P.EquipItem(shield);
        var stealth = new List<float> { Sneak(170) };
        var parried = new List<float> { Parry() };
        Perks(legs, ("shadowweave", 45)); Perks(shield, ("measured_parry", 60));
        stealth.Add(Sneak(180)); parried.Add(Parry());
        Perks(cape, ("shadowweave", 45)); Perks(shield, ("measured_parry", 100));
        stealth.Add(Sneak(190)); parried.Add(Parry());
        // A blow of at most twice the block power takes damage² / (4 × power), so the loss falls as the bonus rises.
        Assert.Equal(new[] { 1f, .55f, .25f }, stealth.Select(s => MathF.Round(s / stealth[0], 3)));
        Assert.Equal(new[] { 1f, 1.6f, 1.8f }, parried.Select(p => MathF.Round(parried[0] / p, 3)));
    }

    /// <summary>Stamina regained in the 3.5 s after a dodge from 20, then in the second after the next one.</summary>
    static (float During, float After) Regen(float z)
    {
        Stand(20, z);
        P.m_stamina = 20;
        P.Dodge(Vector3.forward); HostWorld.Frames(1);
        Assert.True(P.InDodge());
        var start = P.m_stamina; HostWorld.Frames(210);
        var during = P.m_stamina - start;
        HostWorld.Frames(60); start = P.m_stamina; HostWorld.Frames(60);
        return (during, P.m_stamina - start);
    }

    // storm_step, started by the dodge (UpdateDodge), raises stamina regeneration for 4 s only.
    [Fact]
    public void Storm_step_raises_stamina_regeneration_for_four_seconds_after_a_dodge()
    {
        using var scope = new Scope();
        var legs = Perks(Craft("ArmorIronLegs"));
        P.EquipItem(legs);
        var plain = Regen(200);
        Perks(legs, ("storm_step", 100));
        var perked = Regen(210);
        Assert.Equal(2f, perked.During / plain.During, 1);
        Assert.Equal(plain.After, perked.After, 1);
    }

    // hooked_fortune hooks a correct-bait nibble with no pull; the fish (one without an item
    // of its own) comes in through Fish.RPC_Pickup, where the catch claim pays the extra fish.
    [Fact]
    public void Hooked_fortune_hooks_without_a_pull_and_the_old_pickup_pays_the_catch_claim()
    {
        using var scope = new Scope();
        var (rod, bait) = Rod();
        var results = new List<(bool Hooked, int Fish)>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("hooked_fortune", 100.0), ("aegirs_favor", 100.0) } })
        {
            Perks(rod, perks);
            Stand(-60, 200 + 40 * results.Count);
            var before = P.GetInventory().CountItems("$item_fish2");
            var lure = Cast();
            var fish = Spawn("Fish2Legacy", lure.transform.position + new Vector3(2, 0, 2)).GetComponent<Fish>();
            for (var i = 0; i < 600 && !lure.m_nibbler && !fish.IsHooked(); i++) HostWorld.Frames(1);
            HostWorld.Frames(40);
            var hooked = fish.IsHooked();
            if (hooked) { P.m_blocking = true; for (var i = 0; i < 600 && lure; i++) HostWorld.Frames(1); P.m_blocking = false; }
            else { ZNetScene.instance.Destroy(lure.gameObject); ZNetScene.instance.Destroy(fish.gameObject); HostWorld.Frames(1); }
            results.Add((hooked, P.GetInventory().CountItems("$item_fish2") - before));
        }
        Assert.Equal(new[] { (false, 0), (true, 2) }, results);
    }
}
