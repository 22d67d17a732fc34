/*
 * Tests of perks that change a blow's stagger and push, a knife's backstab, a staff's eitr, regen
 * delay and health costs, and a crossbow's reload, aim and piercing. Each test crafts an item,
 * re-signs it with chosen perks through the statically imported Perks helper, and compares what it
 * measures against the same item with no perks. CombatArena sets up and restores the player around
 * each test. The Plugin collection keeps these tests from running in parallel with the rest of
 * that collection.
 */
using UnityEngine;
using Weldero.Host;
using Xunit;
using static Weldero.Tests.Plugin.Crafting;

namespace Weldero.Tests.Plugin;

/// <summary>Rules on crossbows, staff costs and the hit a melee blow lands with.</summary>
[Collection("Plugin")]
public class CombatRulesTests : CombatArena
{
    /// <summary>Keeps the hit the creature takes, as the game hands it to its status effects.</summary>
    public sealed class Witness : StatusEffect
    {
        /// <summary>
        /// Holds only the latest hit passed to OnDamaged.
        /// </summary>
        public HitData Hit;
        public override void OnDamaged(HitData hit, Character attacker) => Hit = hit;
    }

    // A craft rolls its own perks: every baseline below is re-signed without any (Perks with none).

    /// <summary>Swings at a fresh greydwarf in front and returns the hit it took and the health it lost.</summary>
    (HitData Hit, float Lost) Strike(bool alerted = true)
    {
        var target = Spawn(0, 1.2f);
        // Spawn alerts every creature, so passing false here is what lets a blow from behind count
        // as a backstab.
        target.GetBaseAI().SetAlerted(alerted);
        var template = ScriptableObject.CreateInstance<Witness>();
        template.name = "Witness";
        // The hit is read from the effect AddStatusEffect returns, not from the template.
        var witness = (Witness)target.GetSEMan().AddStatusEffect(template);
        var lost = Lost(target, () => Swing());
        // Every Strike uses a fresh greydwarf, so health and stagger from an earlier swing never
        // carry over. The HitData it kept outlives the object.
        UnityEngine.Object.Destroy(target.gameObject);
        return (witness.Hit, lost);
    }

    [Fact]
    public void MeleeHit_CrushingForceRaisesStagger_GroundedImpactRaisesPush_AMaceLowersIt_AndNeedleworkOnlyRaisesAKnifesBackstab()
    {
        var sword = Perks(Craft("SwordIron"));
        Me.EquipItem(sword);
        var plain = Strike().Hit;
        Assert.True(plain.m_pushForce > 0 && plain.m_staggerMultiplier > 0);
        // Each Perks call replaces the item's perks: crushing_force is gone when grounded_impact
        // is tested, so stagger is back at plain.
        Perks(sword, ("crushing_force", 50));
        var crushing = Strike().Hit;
        Assert.Equal(plain.m_staggerMultiplier * 1.5f, crushing.m_staggerMultiplier, 3);
        Assert.Equal(plain.m_pushForce, crushing.m_pushForce, 3);
        Perks(sword, ("grounded_impact", 50));
        var grounded = Strike().Hit;
        Assert.Equal(plain.m_pushForce * 1.5f, grounded.m_pushForce, 3);
        Assert.Equal(plain.m_staggerMultiplier, grounded.m_staggerMultiplier, 3);

        var mace = Perks(Craft("MaceIron"));
        Me.EquipItem(mace);
        var blunt = Strike().Hit;
        Perks(mace, ("controlled_impact", 65));
        // With controlled_impact at 65 the mace keeps 1 − 0.65 = 0.35 of its push.
        Assert.Equal(blunt.m_pushForce * .35f, Strike().Hit.m_pushForce, 3);

        var knife = Perks(Craft("KnifeFlint"));
        Me.EquipItem(knife);
        float aware = Strike().Lost, behind = Strike(alerted: false).Lost;
        Perks(knife, ("needlework", 40));
        // The 3× above 1 grows by 40%: 4 → 5.2; an alerted enemy takes no backstab at all.
        Assert.Equal(aware * 4f, behind, 2);
        Assert.Equal(aware * 5.2f, Strike(alerted: false).Lost, 2);
        // The same perk leaves hits on an alerted enemy unchanged.
        Assert.Equal(aware, Strike().Lost, 2);
    }
    [Fact]
    public void StaffCosts_EitrEfficiencyCutsTheEitr_RunicDragLengthensItsRegenDelay_AndBloodDebtOrBloodcraftMoveTheHealthCost()
    {
        (float Eitr, float Delay, float Health) Cast(ItemDrop.ItemData staff)
        {
            Me.EquipItem(staff);
            // Eitr, stamina and health are refilled before every cast so each cost is measured
            // from full.
            Me.m_eitr = Me.m_maxEitr; Me.m_stamina = Me.m_maxStamina; Me.SetHealth(Me.GetMaxHealth());
            Assert.True(Me.StartAttack(null, false));
            HostWorld.Frames(); // the frame the cast pays its costs
            var paid = (Me.m_maxEitr - Me.m_eitr, Me.m_eitrRegenTimer, Me.GetMaxHealth() - Me.GetHealth());
            // The 120 frames let the cast finish before the next one starts.
            HostWorld.Frames(120);
            return paid;
        }
        var nova = Perks(Craft("StaffNova"));
        var plain = Cast(nova);
        // 20 eitr at the top of the skill (a third off).
        Assert.Equal(20 * .67f, plain.Eitr, 3);
        Perks(nova, ("eitr_efficiency", 25), ("runic_drag", 20));
        var taxed = Cast(nova);
        // eitr_efficiency 25 keeps 75% of the eitr. runic_drag 20 adds 20% of the player's regen
        // delay to the timer.
        Assert.Equal(plain.Eitr * .75f, taxed.Eitr, 3);
        Assert.Equal(plain.Delay + .2f * Me.m_eitrRegenDelay, taxed.Delay, 3);
        Perks(nova, ("runic_afterglow", 20));
        // runic_afterglow replaces the two perks above and takes 20% of the regen delay off
        // instead.
        Assert.Equal(plain.Delay - .2f * Me.m_eitrRegenDelay, Cast(nova).Delay, 3);

        var ward = Perks(Craft("StaffShield"));
        float bled = Cast(ward).Health;
        // The shield staff costs 10 health, cut by the same third.
        Assert.Equal(10 * .67f, bled, 3);
        Perks(ward, ("blood_debt", 25));
        Assert.Equal(bled * 1.25f, Cast(ward).Health, 3);
        Perks(ward, ("bloodcraft", 20));
        // Again measured against the plain cost, since bloodcraft replaces blood_debt: 20% less
        // health.
        Assert.Equal(bled * .8f, Cast(ward).Health, 3);
        // Removes the shield the casts left on the player, so it does not soak later tests'
        // damage.
        Me.GetSEMan().RemoveStatusEffect("Staff_shield".GetStableHashCode());
    }

    [Fact]
    public void Crossbow_RapidReloadAndReserveCrankCutTheReload_LooseStockTiltsBoltsUpTo3Degrees_ThroughShotPassesPierceBehind()
    {
        var crossbow = Perks(Craft("CrossbowArbalest"));
        Me.EquipItem(crossbow);
        var bolts = Me.GetInventory().AddItem("BoltIron", 20, 1, 0, 0, "", new Vector2i(7, 3));
        Me.EquipItem(bolts);
        // The finally block takes the bolts away and clears the action queue even when an assert
        // fails.
        try
        {
            Player.MinorActionData Reload()
            {
                // Unloading and emptying the queue makes the player queue exactly one reload on
                // the next frame.
                Me.m_weaponLoaded = false; Me.m_actionQueue.Clear();
                HostWorld.Frames();
                return Assert.Single(Me.m_actionQueue, a => a.m_type == Player.MinorActionData.ActionType.Reload);
            }
            var plain = Reload();
            Assert.Equal((2f, 2f), (plain.m_duration, plain.m_staminaDrain));
            Perks(crossbow, ("rapid_reload", 20), ("reserve_crank", 30));
            var quick = Reload();
            // rapid_reload 20 gives 2 × 0.8 = 1.6 s, and reserve_crank 30 gives 2 × 0.7 = 1.4
            // stamina. The pair is compared within 1e-3.
            Assert.Equal((1.6f, 1.4f), (quick.m_duration, quick.m_staminaDrain), new Near());

            float Shoot()
            {
                // Waits up to 300 frames for the reload started earlier to load the weapon.
                for (var i = 0; i < 300 && !Me.m_weaponLoaded; i++) HostWorld.Frames();
                // Projectiles already in the scene are recorded so the new bolt is found by set
                // difference.
                var before = UnityEngine.Object.FindObjectsOfType<Projectile>().ToList();
                Me.m_stamina = Me.m_maxStamina;
                Assert.True(Me.StartAttack(null, false));
                Projectile bolt = null;
                for (var i = 0; i < 60 && !bolt; i++) { HostWorld.Frames(); bolt = UnityEngine.Object.FindObjectsOfType<Projectile>().Except(before).FirstOrDefault(); }
                Assert.NotNull(bolt);
                // Registered in spawned so Dispose destroys the bolt.
                spawned.Add(bolt.gameObject);
                // Measured as the angle between the bolt's velocity and the eye's forward
                // direction.
                return Vector3.Angle(bolt.m_vel, Me.m_eye.forward);
            }
            Assert.Equal(0f, Shoot(), 3);
            Perks(crossbow, ("loose_stock", 3));
            var tilts = Enumerable.Range(0, 4).Select(_ => Shoot()).ToList();
            // Every one of four shots stays within 3 degrees, with a small float allowance. At
            // least one must tilt past 0.3, so a tilt that is always zero fails.
            Assert.All(tilts, t => Assert.InRange(t, 0f, 3.001f));
            Assert.Contains(tilts, t => t > .3f);

            Perks(crossbow, ("through_shot", 50));
            var front = Spawn(0, 5f);
            var back = Spawn(0, 7f);
            // The two greydwarves stand 5 m and 7 m straight ahead. The nested Lost calls measure
            // both for one shot, and with through_shot 50 the one behind loses half.
            float behind = 0, hit = Lost(front, () => behind = Lost(back, () => { Shoot(); HostWorld.Frames(30); }));
            Assert.True(hit > 0);
            Assert.Equal(hit * .5f, behind, 2);
        }
        finally { Me.UnequipItem(bolts); Me.GetInventory().RemoveItem(bolts); Me.m_actionQueue.Clear(); }
    }

    sealed class Near : IEqualityComparer<(float, float)>
    {
        /// <summary>
        /// Each component of the pair may differ by less than 1e-3.
        /// </summary>
        public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-3 && Math.Abs(a.Item2 - b.Item2) < 1e-3;
        /// <summary>
        /// A constant hash can never disagree with the tolerant Equals, since nearby pairs would
        /// otherwise hash apart.
        /// </summary>
        public int GetHashCode((float, float) x) => 0;
    }
}
