namespace TelsaTia.Application.Purchasing;

/// <summary>One product line to return to the supplier.</summary>
/// <param name="ProductId">The product being returned.</param>
/// <param name="Quantity">Quantity to return.</param>
/// <param name="UnitCost">Optional cost override.</param>
/// <param name="BatchId">Optional batch the line is returned from.</param>
/// <param name="GoodsReceiptLineId">Set for a return against a specific goods-receipt line; null otherwise.</param>
public sealed record PurchaseReturnLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitCost = null,
    Guid? BatchId = null,
    Guid? GoodsReceiptLineId = null);

/// <summary>
/// Create request for a purchase return, optionally against a goods receipt
/// (<see cref="GoodsReceiptId"/>).
/// </summary>
/// <param name="ReturnDate">Return date.</param>
public sealed record PurchaseReturnRequest(
    Guid BranchId,
    Guid SupplierId,
    Guid? GoodsReceiptId,
    DateOnly ReturnDate,
    string? Reason,
    IReadOnlyList<PurchaseReturnLineInput> Lines);

/// <summary>Summary row for a purchase return (list view).</summary>
public sealed record PurchaseReturnRow(
    Guid Id,
    string DocumentNo,
    DateOnly ReturnDate,
    string SupplierName,
    string GrnNo,
    decimal Total,
    string? Reason);
