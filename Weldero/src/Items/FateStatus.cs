/*
 * Ten named status values for an item's fate rating, without explicit numbers.
 */
using Weldero.Core;

namespace Weldero.Items;

public enum FateStatus
{
    Unrated, Active, Default, Pending, Aborted, WaitingForAuthority,
    InvalidData, MissingProof, DifferentAuthority, InvalidSignature
}
