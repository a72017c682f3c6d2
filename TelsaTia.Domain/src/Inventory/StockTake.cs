using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>A count of stock at one branch and the adjustment that books its variances.</summary>
public class StockTake : TenantEntity
{
    public string DocumentNo { get; set; } = "";
    public Guid BranchId { get; set; }
    public StockTakeKind Kind { get; set; }
    public string? Note { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public Guid? StockAdjustmentId { get; set; }
    public int LineCount { get; set; }
    public int VarianceLineCount { get; set; }
    public decimal VarianceValue { get; set; }
    public List<StockTakeLine> Lines { get; set; } = new();
}
