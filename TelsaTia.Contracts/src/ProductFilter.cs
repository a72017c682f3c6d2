/*
 * Top is zero, so an unset ProductFilter reads as Top.
 */
namespace TelsaTia.Contracts;

public enum ProductFilter
{
    Top = 0,
    All = 1,
    InStock = 2,
    LowStock = 3,
}
