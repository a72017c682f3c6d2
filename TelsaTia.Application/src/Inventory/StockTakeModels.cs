/*
 * Immutable records that move stock-take data between layers: one sheet row per product and
 * optional batch, a branch's counted lines grouped into one request, and a summary row for each
 * finished count.
 */
using TelsaTia.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace TelsaTia.Application.Inventory;

/// <summary>
/// BatchId and BatchNo are nullable, so a sheet row can stand for a product with no batch.
/// </summary>
public sealed record StockTakeSheetRow(
    Guid ProductId,
    string Sku,
    string Name,
    Guid? BatchId,
    string? BatchNo,
    decimal SystemQty,
    decimal UnitCost,
    bool AllowDecimalQty);

public sealed record StockTakeLineRequest(Guid ProductId, Guid? BatchId, decimal CountedQty);
/// <summary>
/// Kind and Note apply to the whole count.
/// </summary>
public sealed record StockTakeRequest(
    Guid BranchId,
    StockTakeKind Kind,
    string? Note,
    IReadOnlyList<StockTakeLineRequest> Lines);

public sealed record StockTakeRow(
    Guid Id,
    string DocumentNo,
    DateTime OccurredAtUtc,
    string BranchName,
    StockTakeKind Kind,
    int LineCount,
    int VarianceLineCount,
    decimal VarianceValue,
    string CreatedBy,
    string? Note,
    string? AdjustmentDocumentNo);
