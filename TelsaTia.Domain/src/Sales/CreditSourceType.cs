/*
 * Where a credit came from: a receipt or a return.
 */
namespace TelsaTia.Domain.Sales;

public enum CreditSourceType
{
    Receipt,
    Return,
}
