/*
 * Holds a stock correction at one branch as a header with signed lines, and maps each adjustment
 * reason to the ledger movement type it posts. MovementFor groups reasons: for example Expired
 * posts Wastage, Found posts AdjustmentIn and GoodsReceipt posts Receipt, while any reason the
 * switch does not name, such as Theft, posts AdjustmentOut.
 */
using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>A stock correction at one branch: each line gains or loses stock for one reason.</summary>
public class StockAdjustment : TenantEntity
{
    public string DocumentNo { get; set; } = "";
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public AdjustmentReason Reason { get; set; }
    /// <summary>
    /// Supplier fields are optional; a ReturnToSupplier reason maps to SupplierReturn.
    /// </summary>
    public Guid? SupplierId { get; set; }
    public string? SupplierRef { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public string? Note { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    /// <summary>
    /// Each line points back to this header through StockAdjustmentId.
    /// </summary>
    public List<StockAdjustmentLine> Lines { get; set; } = new();

    /// <summary>The ledger movement type an adjustment of this reason posts.</summary>
    public static MovementType MovementFor(AdjustmentReason reason) => reason switch
    {
        AdjustmentReason.OpeningStock or AdjustmentReason.OpeningReversal => MovementType.OpeningBalance,
        AdjustmentReason.GoodsReceipt or AdjustmentReason.Received or AdjustmentReason.Production => MovementType.Receipt,
        AdjustmentReason.ReturnToSupplier => MovementType.SupplierReturn,
        AdjustmentReason.Return => MovementType.SalesReturn,
        AdjustmentReason.TransferOut => MovementType.TransferOut,
        AdjustmentReason.Damage or AdjustmentReason.Breakage or AdjustmentReason.Expired
            or AdjustmentReason.WriteOff or AdjustmentReason.Wastage => MovementType.Wastage,
        AdjustmentReason.Found or AdjustmentReason.StockCount => MovementType.AdjustmentIn,
        _ => MovementType.AdjustmentOut,
    };
}

/// <summary>One product (and batch) of an adjustment, with its signed quantity.</summary>
public class StockAdjustmentLine : Entity
{
    public Guid StockAdjustmentId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }
    /// <summary>
    /// Positive gains stock and negative loses it, for example -3 for three broken units.
    /// </summary>
    public decimal QuantityDelta { get; set; }
    public decimal UnitCost { get; set; }
}
