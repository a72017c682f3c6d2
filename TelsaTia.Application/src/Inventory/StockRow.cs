/*
 * Defines an immutable positional record for one inventory report row.
 */
namespace TelsaTia.Application.Inventory;

public sealed record StockRow(
    Guid ProductId, string Sku, string Name, string? BatchNo,
    DateOnly? Expiry, decimal OnHand, decimal ReorderLevel, decimal CostValue);
