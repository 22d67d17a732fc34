/*
 * Checks that damage telemetry splits each hit into its base share and per-perk shares. These
 * shares are checked against the target's real health loss, the on-screen meter, the floating
 * numbers and the F9 breakdown. Each test equips a crafted sword with a chosen perk and
 * percentage, spawns a target through the CombatArena base, and measures what the swing took with
 * Lost. It then compares that with DamageTelemetry.Snapshot(). Hits on a target owned by another
 * peer are counted only when that owner's receipt arrives over RPC.
 */
using System.Globalization;
using UnityEngine;
using Weldero.Effects;
using Weldero.Host;
using Xunit;
using static Weldero.Tests.Plugin.Crafting;

namespace Weldero.Tests.Plugin;

/// <summary>Each hit and damage-over-time tick attributed per perk, and shown.</summary>
[Collection("Plugin")]
public class DamageTelemetryTests : CombatArena
{
    /// <summary>The overlay's texts by "parent/name".</summary>
    static TMPro.TextMeshProUGUI[] Texts(string path, bool shown = false) =>
        UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(true).Where(t => t.transform.parent && t.transform.parent.name + "/" + t.name == path && (!shown || t.gameObject.activeInHierarchy)).ToArray();

    /// <summary>
    /// Holds the key for one frame, then releases it and waits two frames for the UI to react.
    /// </summary>
    static void Press(KeyCode key) { Input.SetKey(key, true); HostWorld.Frames(); Input.SetKey(key, false); HostWorld.Frames(2); }

    /// <summary>
    /// Three decimals with invariant group separators, the format the meter and breakdown use.
    /// </summary>
    static string N3(double value) => value.ToString("N3", CultureInfo.InvariantCulture);

    [Fact]
    public void AHitsPerkShare_IsInTheLedger_TheMeter_TheFloatingNumbers_AndTheF9Ledger()
    {
        Me.EquipItem(Perks(Craft("SwordIron"), ("razor_edge", 25)));
        var target = Spawn(0, 1.2f);
        float lost = Lost(target, () => Swing());
        var ledger = DamageTelemetry.Snapshot();
        Assert.Equal(lost, ledger.TotalDamage, 2);
        var razor = Assert.Single(ledger.Sources, x => x.SourceId == "razor_edge");
        // A 25% razor_edge share is a quarter of the base damage: with a base of 40, for example,
        // it is 10.
        Assert.Equal(ledger.BaseDamage * .25, razor.Damage, 2);
        Assert.Equal("Razor Edge", razor.Label);

        Assert.Equal(N3(ledger.TotalDamage), Assert.Single(Texts("DamageMeter/Total")).text);
        // The floating number is "+" plus the share in F3 format, two spaces, and the perk's
        // label.
        Assert.Contains(Texts("PerkDamageNumbers/PerkDamage", shown: true), t => t.text == "+" + razor.Damage.ToString("F3", CultureInfo.InvariantCulture) + "  Razor Edge");
        Press(KeyCode.F9);
        var breakdown = Assert.Single(Texts("Content/Breakdown", shown: true)).text;
        // Each breakdown row gives the perk's label, its damage type and its share in bold.
        Assert.Contains("Razor Edge</color>  ·  slash    <b>" + N3(razor.Damage) + "</b>", breakdown);
        Assert.Contains("<b>Perk damage</b>    " + N3(razor.Damage), breakdown);
        // A second F9 press hides the breakdown again.
        Press(KeyCode.F9);
        Assert.Empty(Texts("Content/Breakdown", shown: true));
    }

    [Fact]
    public void ATelemetryReceiptFromACreaturesRemoteOwner_AddsThePerksLaneToTheLedger()
    {
        Me.EquipItem(Perks(Craft("SwordIron"), ("razor_edge", 25)));
        var target = Spawn(0, 1.2f);
        const long owner = 7001;
        // Makes the target owned by peer 7001 and collects the stamps the hit sends to that owner.
        // Until the owner replies, nothing is counted locally.
        var sent = OwnedBy(target, owner);
        Swing();
        Assert.True(CombatRuntime.Stamps.TryGetValue(Assert.Single(sent), out var stamp));
        Assert.Equal(0, DamageTelemetry.Snapshot().HitCount);
        // The owner's receipt of what the hit took, lane by lane as the hit carried them.
        var receipt = new ZPackage();
        // The receipt fields in the order they are written: a key of the stamp token and target
        // ID, the target ID, its centre, its name and a flag. Then comes the part count, and for
        // each part its origin, source, element and amount.
        receipt.Write(stamp.Token + ":" + target.GetZDOID()); receipt.Write(target.GetZDOID()); receipt.Write(target.GetCenterPoint()); receipt.Write(target.m_name); receipt.Write(false);
        receipt.Write(stamp.Parts.Count);
        foreach (var part in stamp.Parts) { receipt.Write(part.OriginId); receipt.Write(part.SourceId); receipt.Write(part.Element); receipt.Write(part.Amount); }
        FromPeer(owner, "Weldero.Telemetry.v2", receipt);
        var ledger = DamageTelemetry.Snapshot();
        // The ledger must total exactly what the receipt reports, and razor_edge must keep its
        // quarter share.
        Assert.Equal(stamp.Parts.Sum(x => x.Amount), ledger.TotalDamage, 3);
        Assert.Equal(ledger.BaseDamage * .25, Assert.Single(ledger.Sources, x => x.SourceId == "razor_edge").Damage, 2);
    }

    [Fact]
    public void BurningTicks_AreCreditedToThePerkThatAddedTheFire()
    {
        var ticks = new List<DamageHit>();
        void Seen(DamageHit hit) { if (hit.IsDamageOverTime) ticks.Add(hit); }
        // Collects only damage-over-time hits. The handler is removed in finally so that later
        // tests don't keep collecting.
        DamageTelemetry.HitRecorded += Seen;
        try
        {
            Me.EquipItem(Perks(Craft("SwordIron"), ("emberbound", 10)));
            var target = Spawn(0, 1.2f);
            // Six seconds of frames after the swing lets the burning run out.
            float lost = Lost(target, () => { Swing(); HostWorld.Frames(6 * 60); });
            var ledger = DamageTelemetry.Snapshot();
            Assert.Equal(lost, ledger.TotalDamage, 2);
            // The fire is a tenth of the swing's own damage; it lands only as burning ticks.
            Assert.Equal(ledger.BaseDamage * .1, Assert.Single(ledger.Sources, x => x.SourceId == "emberbound" && x.Element == "fire").Damage, 2);
            // The fire must arrive as five ticks, each with a single row credited to emberbound.
            Assert.Equal(5, ticks.Count);
            Assert.All(ticks, t => Assert.Equal("emberbound", Assert.Single(t.Rows).SourceId));
        }
        finally { DamageTelemetry.HitRecorded -= Seen; }
    }

    [Fact]
    public void ARepeatedDamageRpcOfOneHit_LandsAndIsCountedOnce()
    {
        Me.EquipItem(Perks(Craft("SwordIron"), ("razor_edge", 25)));
        var target = Spawn(0, 1.2f);
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Me.transform.forward };
        hit.m_damage.m_slash = 30;
        hit.SetAttacker(Me);
        // The same HitData delivered twice must cost 30 health the first time and nothing the
        // second. The ledger records it as one hit.
        Assert.Equal(30f, Lost(target, () => target.Damage(hit)));
        Assert.Equal(0f, Lost(target, () => target.Damage(hit)));
        var ledger = DamageTelemetry.Snapshot();
        Assert.Equal(1, ledger.HitCount);
        Assert.Equal(30, ledger.TotalDamage, 3);
    }
}
