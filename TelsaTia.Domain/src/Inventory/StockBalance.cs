using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>On hand of one product (and batch; Guid.Empty for none) at one branch.</summary>
public class StockBalance : SyncEntity
{
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public Guid BatchId { get; set; }
    public decimal OnHand { get; set; }
}
