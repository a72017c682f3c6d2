/*
 * What a licence limit counts; Sku is another name for Products.
 */
namespace TelsaTia.Domain.Licensing;

public enum LimitKind
{
    Branches,
    Terminals,
    Users,
    Products,
    SalesPerMonth,
    Sku = Products,
}
