/*
 * Enumerates forge operation kinds, forge states and the keep-or-apply decision. Only
 * ForgeDecision has a named zero value, None.
 */
namespace Weldero.Core;

public enum ForgeKind
{
    Reforge = 1,
    Salvage = 2,
    Cancellation = 3,
    ImmediateReforge = 4
}

public enum ForgeState
{
    Prepared = 1,
    Paid = 2,
    ChoiceReady = 3,
    Applied = 4,
    Kept = 5,
    SalvageReady = 6,
    Completed = 7,
    Cancelled = 8
}

public enum ForgeDecision
{
    None = 0,
    Keep = 1,
    Apply = 2
}
