namespace TelsaTia.Domain.Catalog;

/// <summary>How a customer group is priced: not at all, from its own price list, or a percent off selling.</summary>
public enum GroupPricing
{
    None,
    UsePrices,
    DiscountOffSelling,
}
