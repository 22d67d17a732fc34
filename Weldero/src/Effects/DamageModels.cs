/*
 * Data holders for damage reporting. A hit carries its position, actual and base damage, an event
 * id, a target name and per-source rows. A snapshot sums a time window into totals, DPS, a hit
 * count, base versus perk damage and per-source totals.
 */
namespace Weldero.Effects;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One contribution to a single hit. The defaults describe unattributed physical base damage.
/// </summary>
public sealed class DamageRow
{
    public double Damage { get; set; }
    public string SourceId { get; set; } = "base";
    public string Label { get; set; } = "Base damage";
    public string Element { get; set; } = "physical";
}

/// <summary>
/// Per-source aggregate within a snapshot, with the same default attribution as a row.
/// </summary>
public sealed class DamageSourceTotal
{
    public double Damage { get; set; }
    public string SourceId { get; set; } = "base";
    public string Label { get; set; } = "Base damage";
    public string Element { get; set; } = "physical";
}

public sealed class DamageSnapshot
{
    public double WindowSeconds { get; set; }
    public double TotalDamage { get; set; }
    public double Dps { get; set; }
    public double BaseDamage { get; set; }
    public double PerkDamage { get; set; }
    public int HitCount { get; set; }
    public bool CapacityLimited { get; set; }
    public List<DamageSourceTotal> Sources { get; set; } = new();
}

public sealed class DamageHit
{
    public Vector3 Position { get; set; }
    public bool IsDamageOverTime { get; set; }
    public double ActualDamage { get; set; }
    public double BaseDamage { get; set; }
    public string EventId { get; set; } = "";
    public string TargetName { get; set; } = "";
    public List<DamageRow> Rows { get; set; } = new();
}
