namespace TelsaTia.Application.Inventory;

/// <summary>
/// One line of a stock-take session, as used by the variance report.
/// </summary>
/// <param name="Sku">Stock-take item SKU.</param>
/// <param name="Name">Item description.</param>
/// <param name="BatchNo">Batch / lot identifier.</param>
/// <param name="SystemQty">Qty on the book.</param>
/// <param name="CountedQty">Qty the counter recorded.</param>
/// <param name="Variance">Difference between counted and system qty.</param>
/// <param name="UnitCost">Cost per unit.</param>
public sealed record StockTakeLineRow(
    string Sku,
    string Name,
    string BatchNo,
    decimal SystemQty,
    decimal CountedQty,
    decimal Variance,
    decimal UnitCost);
