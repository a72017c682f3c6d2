/*
 * One ledger entry for a product, with an optional batch, at a branch, tagged with its movement
 * type and optionally its source document and till.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>One signed entry of the stock ledger.</summary>
public class StockMovement : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// Null when there is no batch, whereas StockBalance uses Guid.Empty for that case.
    /// </summary>
    public Guid? BatchId { get; set; }
    public MovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public string? SourceDocumentNo { get; set; }
    public Guid? TerminalId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}
