/*
 * Immutable records for entering a purchase order with its item lines and for listing orders; they
 * hold data only.
 */
using TelsaTia.Domain.Purchasing;

namespace TelsaTia.Application.Purchasing;

public sealed record PoLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal FreeQuantity,
    decimal UnitCost,
    decimal Discount);

/// <summary>
/// Record equality compares Lines by reference, so identical lines in separate lists still differ.
/// </summary>
public sealed record PoRequest(
    Guid? Id,
    Guid BranchId,
    Guid SupplierId,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    string? Note,
    decimal? BillDiscountPercent,
    decimal? BillDiscountAmount,
    IReadOnlyList<PoLineInput> Lines);

public sealed record PoRow(
    Guid Id,
    string DocumentNo,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    string SupplierName,
    string BranchName,
    decimal GrandTotal,
    PurchaseOrderStatus Status,
    decimal ReceivedPercent);
