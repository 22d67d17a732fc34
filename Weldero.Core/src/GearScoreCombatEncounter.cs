namespace Weldero.Core;

/// <summary>
/// Immutable once built, since all three properties are set only in the constructor.
/// </summary>
public readonly struct GearScoreCombatEncounter
{
    public string Name { get; }
    public double DurationSeconds { get; }
    public double Weight { get; }

    /// <summary>
    /// Arguments are stored as given, and only code in this assembly can create one.
    /// </summary>
    internal GearScoreCombatEncounter(string name, double durationSeconds, double weight)
    {
        Name = name;
        DurationSeconds = durationSeconds;
        Weight = weight;
    }
}
