using TelsaTia.Domain.Common;

namespace TelsaTia.Domain.Inventory;

/// <summary>One counted product (and batch) of a stock take.</summary>
public class StockTakeLine : Entity
{
    public Guid StockTakeId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? BatchId { get; set; }
    public decimal SystemQty { get; set; }
    public decimal CountedQty { get; set; }
    public decimal UnitCost { get; set; }

    /// <summary>Counted less expected: negative when stock is missing.</summary>
    public decimal Variance => CountedQty - SystemQty;
}
