/*
 * Holds a perk's descriptive texts and category, each defaulting to empty, plus whether the perk
 * is known.
 */
namespace Weldero.Core
{
    public sealed class PerkGuide { public string Summary { get; internal set; } = ""; public string Trigger { get; internal set; } = ""; public string Example { get; internal set; } = ""; public string Notes { get; internal set; } = ""; public string Category { get; internal set; } = ""; public bool IsKnown { get; internal set; } }
}
