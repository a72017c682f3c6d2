using TelsaTia.Domain.Inventory;

namespace TelsaTia.Contracts;

/// <summary>Correction de stock.</summary>
public sealed record StockAdjustmentRequest(
    Guid BranchId,
    AdjustmentReason Reason,
    string? SupplierRef,
    string? Note,
    IReadOnlyList<StockAdjustmentLineRequest> Lines,
    Guid? SupplierId = null,
    Guid? SourceDocumentId = null);
