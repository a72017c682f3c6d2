/*
 * One stock adjustment line; expiry and batch id are nullable.
 */
namespace TelsaTia.Contracts;

public sealed record StockAdjustmentLineRequest(Guid ProductId, decimal Quantity, decimal UnitCost,
    string? BatchNo = null, DateOnly? ExpiryDate = null, Guid? BatchId = null);
