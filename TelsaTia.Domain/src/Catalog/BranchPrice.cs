using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Catalog;

/// <summary>A branch's own selling price for a product, in place of Product.SellingPrice.</summary>
public class BranchPrice : SyncEntity
{
    public Guid ProductId { get; set; }
    public Guid BranchId { get; set; }
    public decimal Price { get; set; }
}
