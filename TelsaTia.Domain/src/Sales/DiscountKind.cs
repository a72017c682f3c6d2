/*
 * Whether a discount is a percentage or a fixed amount.
 */
namespace TelsaTia.Domain.Sales;

public enum DiscountKind
{
    Percent,
    Amount,
}
