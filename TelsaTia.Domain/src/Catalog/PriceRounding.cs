/*
 * Price rounding choices; None is the zero, default value.
 */
namespace TelsaTia.Domain.Catalog;

public enum PriceRounding
{
    None,
    To50p,
    ToRupee,
    ToFive,
    Minus001,
}
