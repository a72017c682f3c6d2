/*
 * Read models of IPurchaseReturnService: a summary row per return and the full document with its
 * lines.
 */
using TelsaTia.Domain.Purchasing;

namespace TelsaTia.Application.Purchasing;

/// <summary>Summary of one purchase return.</summary>
public sealed record PurchaseReturnDto(
    Guid Id, string DocumentNo, DateOnly ReturnDate, Guid SupplierId, string SupplierName,
    Guid? GoodsReceiptId, string? GrnNo, PurchaseReturnStatus Status, decimal Total, string? Reason);

/// <summary>One returned line.</summary>
public sealed record PurchaseReturnLineDto(
    Guid Id, Guid ProductId, string Sku, string ProductName, Guid? BatchId, decimal Quantity, decimal UnitCost,
    decimal LineTotal, Guid? GoodsReceiptLineId);

/// <summary>A purchase return with its lines.</summary>
public sealed record PurchaseReturnDetailDto(
    Guid Id, string DocumentNo, DateOnly ReturnDate, Guid BranchId, Guid SupplierId, string SupplierName,
    Guid? GoodsReceiptId, string? GrnNo, PurchaseReturnStatus Status, decimal Total, string? Reason,
    IReadOnlyList<PurchaseReturnLineDto> Lines);
