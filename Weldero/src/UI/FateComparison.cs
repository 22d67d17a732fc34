/*
 * Enums for item comparison outcomes and for how each perk changed.
 */
using Weldero.Items;

namespace Weldero.UI;

public enum ComparisonStatus
{
    Compared, SameItem, NoBaseline, IncompatibleReference, Unsupported
}

public enum PerkChange { Gained, Lost, Changed, Unchanged }
