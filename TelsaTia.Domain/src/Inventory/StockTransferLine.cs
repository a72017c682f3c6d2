using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>One product (and batch) of a transfer: what was sent and what arrived.</summary>
public class StockTransferLine : Entity
{
    public Guid StockTransferId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }
    public string Description { get; set; } = "";
    public decimal SentQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public string? DiscrepancyReason { get; set; }

    /// <summary>Arrived less sent: negative when less arrived.</summary>
    public decimal Discrepancy => ReceivedQuantity - SentQuantity;
}
