/*
 * Carries one branch's stock on hand at a single moment, one row per product batch.
 */
namespace TelsaTia.Contracts;

public sealed record StockSnapshotResponse(
    Guid BranchId,
    DateTime AsOfUtc,
    IReadOnlyList<StockSnapshotRow> Rows);

public sealed record StockSnapshotRow(Guid ProductId, Guid BatchId, decimal OnHand);
