/*
 * What a discount applies to: the bill, a category or a product.
 */
namespace TelsaTia.Domain.Sales;

public enum DiscountScope
{
    Bill,
    Category,
    Product,
}
