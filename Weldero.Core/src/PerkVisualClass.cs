/*
 * Enumerates perk visual channels, layer roles and a combinable bit-flag set of elements.
 */
namespace Weldero.Core;

using System;

public enum PerkVisualChannel
{
    Fire,
    Frost,
    Lightning,
    Poison,
    Spirit,
    Steel,
    Aegis,
    Verdant,
    Gale,
    Blood,
    Rune,
    Tidal
}

[Flags]
public enum PerkVisualElements
{
    None = 0,
    Fire = 1 << 0,
    Frost = 1 << 1,
    Lightning = 1 << 2,
    Poison = 1 << 3,
    Spirit = 1 << 4,
    /// <summary>
    /// Holds all five element bits (value 31); channels such as Steel or Tidal have no flag in this
    /// set.
    /// </summary>
    NativeMask = Fire | Frost | Lightning | Poison | Spirit
}

public enum PerkVisualLayerRole
{
    Body,
    Accent
}
