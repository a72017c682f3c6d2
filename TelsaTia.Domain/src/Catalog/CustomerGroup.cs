using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>Customers priced together: from the group's price list or a percentage off selling.</summary>
public class CustomerGroup : SyncEntity
{
    public string Name { get; set; } = "";
    public GroupPricing Mode { get; set; }
    /// <summary>Percent off the selling price, 0..100.</summary>
    public decimal Percent { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }
}
