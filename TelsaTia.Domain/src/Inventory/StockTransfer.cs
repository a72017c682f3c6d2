/*
 * A transfer of stock between two branches, with per-line sent and received quantities and derived
 * values at unit cost. The sent and received values sum over the lines at any status, while the
 * discrepancy figures count only once Status is Received.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>Stock sent from one branch to another: drafted, sent (in transit) and received.</summary>
public class StockTransfer : SyncEntity
{
    public string DocumentNo { get; set; } = "";
    public Guid FromBranchId { get; set; }
    public Guid ToBranchId { get; set; }
    public DateOnly TransferDate { get; set; }
    public TransferStatus Status { get; set; }
    public string? Note { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public Guid? SentById { get; set; }
    public Guid? OutAdjustmentId { get; set; }
    public DateOnly? ReceivedDate { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    public Guid? ReceivedById { get; set; }
    public Guid? InAdjustmentId { get; set; }
    public string? DiscrepancyNote { get; set; }
    public List<StockTransferLine> Lines { get; set; } = new();

    /// <summary>
    /// Example: lines of 10 at 2.00 and 4 at 5.00 give 40.00.
    /// </summary>
    public decimal SentValue => Lines.Sum(l => l.SentQuantity * l.UnitCost);
    /// <summary>
    /// Example: a line sent 10 and received 8 at 2.50 gives 20.00 here and a DiscrepancyValue of
    /// -5.00 once received.
    /// </summary>
    public decimal ReceivedValue => Lines.Sum(l => l.ReceivedQuantity * l.UnitCost);
    /// <summary>Arrived less sent, at cost, once received; zero before.</summary>
    public decimal DiscrepancyValue => Status == TransferStatus.Received ? Lines.Sum(l => l.Discrepancy * l.UnitCost) : 0m;
    /// <summary>
    /// Posted is the same value as Received, so a posted transfer counts too.
    /// </summary>
    public bool HasDiscrepancy => Status == TransferStatus.Received && Lines.Any(l => l.Discrepancy != 0);
}
