namespace TelsaTia.Domain.Catalog;

/// <summary>Stock is counted for Standard goods; a Service sells with no stock.</summary>
public enum ProductKind
{
    Standard = 0,
    Stock = Standard,
    Stocked = Standard,
    Goods = Standard,
    Service = 1,
}
