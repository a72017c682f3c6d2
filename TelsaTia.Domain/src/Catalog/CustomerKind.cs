/*
 * Kind on Customer and CustomerEdit; unset, a customer defaults to Retail.
 */
namespace TelsaTia.Domain.Catalog;

public enum CustomerKind
{
    Retail,
    Trade,
}
