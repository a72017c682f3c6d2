using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>
/// A named extra price offered alongside Product.SellingPrice (bulk, wholesale, an old price).
/// </summary>
public class ProductPrice : SyncEntity
{
    public Guid ProductId { get; set; }
    public string Label { get; set; } = "";
    public decimal Price { get; set; }
    /// <summary>null = the product's MRP applies.</summary>
    public decimal? Mrp { get; set; }
    /// <summary>null = every branch.</summary>
    public Guid? BranchId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
