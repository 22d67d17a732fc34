/*
 * Groups perks into standard, special, ultra and negative classes; Standard is the default value.
 */
namespace Weldero.Core;

public enum PerkClass
{
    Standard,
    Special,
    Ultra,
    Negative
}
